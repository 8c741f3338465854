/*
 * Opens in the browser an article from the headlines last presented by get_yahoo_news, chosen by
 * number or by words from its title. The query is trimmed, NFKC-normalized and matched against a
 * number pattern. A match opens by index; anything else goes to the service as a title search.
 * Either way the service reports success, the title and any error text, which become the JSON
 * response and the spoken fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 直前に get_yahoo_news で伝えた見出しの記事を、見出しの言葉または番号でブラウザに開く。
/// </summary>
public sealed class OpenYahooNewsArticleFunction : AssistantFunction
{
    public const string FunctionName = "open_yahoo_news_article";

    private static readonly string[] ArgKeys = { "title_query" };
    /// <summary>
    /// Anchored match for a number, optionally followed by 番目, 番, 件目 or つ目 and then の記事. For
    /// example, 3番目の記事 or plain 3 gives 3. Any other text around the number makes the whole query a
    /// title search.
    /// </summary>
    private static readonly Regex IndexPattern = new Regex(@"^(\d+)\s*(番目|番|件目|つ目)?(の記事)?$");

    private readonly Func<bool> _isEnabled;

    public OpenYahooNewsArticleFunction(Func<bool> isEnabled)
    {
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"open_yahoo_news_article\",\"description\":\"直前に get_yahoo_news で伝えた見出しの記事をブラウザで開く。見出しの言葉か番号で指定する。任意の URL は開けない。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{" +
            "\"title_query\":{\"type\":\"string\",\"description\":\"開きたい記事の見出しの一部、または見出しの番号（例: 3）\"}" +
            "},\"required\":[\"title_query\"]}}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- get_yahoo_news で伝えた見出しについて「それ詳しく」「3番の記事開いて」等と言われたら open_yahoo_news_article を呼び出す（title_query に見出しの言葉か番号）。" +
            "記事本文は読めないので、開いたことだけを伝えてください。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"open_article_failed\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private static void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        call.Args.TryGetValue("title_query", out string query);
        // NFKC turns full-width digits into ASCII, so ３番 matches the pattern the same way as 3番.
        string normalized = (query ?? string.Empty).Trim().Normalize(NormalizationForm.FormKC);
        var indexMatch = IndexPattern.Match(normalized);

        bool opened;
        string title;
        string error;
        int index;
        // A digit run too large for int fails TryParse and falls through to the title search.
        if (indexMatch.Success && int.TryParse(indexMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
        {
            opened = YahooNewsService.Instance.TryOpenPresentedArticle(index, out title, out error);
        }
        else
        {
            // The title search also reports the index of the article it chose, which goes into the
            // ok response.
            opened = YahooNewsService.Instance.TryOpenPresentedArticleByTitleQuery(normalized, out title, out index, out error);
        }

        // On failure, the service's error text serves as both the message and the spoken summary.
        string summary = opened ? $"「{title}」の記事をブラウザで開きました。" : error;
        string escaped = AssistantFunctionJson.Escape(summary);
        call.ResponseJson = opened
            ? "{\"result\":\"ok\",\"index\":" + index.ToString(CultureInfo.InvariantCulture) +
              ",\"title\":\"" + AssistantFunctionJson.Escape(title) + "\",\"summary_ja\":\"" + escaped + "\"}"
            : "{\"result\":\"error\",\"message\":\"" + escaped + "\",\"summary_ja\":\"" + escaped + "\"}";
        ctx.ScheduleQueryToolSpeechFallback(summary);
        Debug.Log($"<color=cyan>[Function Calling] open_yahoo_news_article 応答 id={call.Id} → {call.ResponseJson}</color>");
    }
}
