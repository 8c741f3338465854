/*
 * Fetches news headlines for a category as an assistant tool. The category argument is parsed,
 * falling back to top when missing or unknown. The request is started on the main thread with a
 * cap of eight items and awaited afterwards. Success yields JSON with the category, a summary and
 * an indexed list of titles, and failure an error object; in both cases the summary becomes the
 * spoken fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Yahoo!ニュースのトピックス RSS から最新見出しを返す。
/// </summary>
public sealed class GetYahooNewsFunction : AssistantFunction
{
    public const string FunctionName = "get_yahoo_news";

    /// <summary>
    /// Upper bound on the number of headlines, passed to the service.
    /// </summary>
    private const int MaxItems = 8;
    private static readonly string[] ArgKeys = { "category" };

    private readonly Func<bool> _isEnabled;

    public GetYahooNewsFunction(Func<bool> isEnabled)
    {
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"get_yahoo_news\",\"description\":\"Yahoo!ニュースの最新見出しを取得する。見出しには番号（index）が付く。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{" +
            "\"category\":{\"type\":\"string\",\"enum\":[\"top\",\"domestic\",\"world\",\"business\",\"entertainment\",\"sports\",\"it\",\"local\"]," +
            "\"description\":\"top=主要, domestic=国内, world=国際, business=経済, entertainment=エンタメ, sports=スポーツ, it=IT・科学, local=地域。省略時は top\"}" +
            "},\"required\":[]}}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが「ニュース」「最近のニュース」「国際ニュース」「スポーツのニュース」等と言ったら get_yahoo_news を呼び出してください（category を選ぶ）。" +
            "summary_ja の見出しをもとに短く伝え、見出しを作らないこと。特定の記事を詳しく見たいと言われたら open_yahoo_news_article（title_query に見出しの言葉か番号）を使ってください。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"news_failed\"}";
    }

    public override async Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        call.Args.TryGetValue("category", out string rawCategory);
        if (!YahooNewsRssParser.TryParseCategory(rawCategory, out YahooNewsCategory category))
        {
            category = YahooNewsCategory.Top;
        }

        Task<YahooNewsResult> pending = null;
        // If the callback did not produce a task, a Network failure with a fixed message is used
        // instead.
        await ctx.RunOnMainThreadAsync(() => pending = YahooNewsService.Instance.GetHeadlinesAsync(category, MaxItems));
        YahooNewsResult result = pending != null
            ? await pending
            : YahooNewsResult.Fail(YahooNewsErrorKind.Network, "ニュースの取得に失敗しました。");

        if (!result.Ok)
        {
            string escaped = AssistantFunctionJson.Escape(result.SummaryJa);
            // error_kind is the error enum's name, and message and summary_ja repeat the same
            // escaped text.
            call.ResponseJson = "{\"result\":\"error\",\"error_kind\":\"" + result.Error + "\",\"message\":\"" + escaped + "\",\"summary_ja\":\"" + escaped + "\"}";
        }
        else
        {
            var sb = new StringBuilder(1024);
            sb.Append("{\"result\":\"ok\",\"category\":\"").Append(YahooNewsRssParser.GetCategoryId(category));
            sb.Append("\",\"category_ja\":\"").Append(AssistantFunctionJson.Escape(result.CategoryJa));
            sb.Append("\",\"summary_ja\":\"").Append(AssistantFunctionJson.Escape(result.SummaryJa)).Append("\",\"items\":[");
            // Each item keeps the service's Index, the number a user can later pass to
            // open_yahoo_news_article. A comma precedes every item after the first.
            for (int i = 0; i < result.Items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"index\":").Append(result.Items[i].Index.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"title\":\"").Append(AssistantFunctionJson.Escape(result.Items[i].Title)).Append("\"}");
            }

            sb.Append("]}");
            call.ResponseJson = sb.ToString();
        }

        // The spoken fallback is scheduled for success and failure alike.
        ctx.ScheduleQueryToolSpeechFallback(result.SummaryJa);
        Debug.Log($"<color=cyan>[Function Calling] get_yahoo_news 応答 id={call.Id} → {call.ResponseJson}</color>");
    }
}
