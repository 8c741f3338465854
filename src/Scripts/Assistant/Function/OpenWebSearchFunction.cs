/*
 * Opens a Google search for a query in the default browser and reports back without reading the
 * page. The query is trimmed, capped at 200 characters and URL-escaped before Application.OpenURL.
 * Each outcome (missing query, open failure, success) both writes call.ResponseJson and hands a
 * Japanese sentence to ctx.ScheduleQueryToolSpeechFallback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Web 検索結果を既定ブラウザで開く（ページ内容の要約はしない）。
/// </summary>
public sealed class OpenWebSearchFunction : AssistantFunction
{
    public const string FunctionName = "open_web_search";

    private readonly Func<bool> _isEnabled;

    public OpenWebSearchFunction(Func<bool> isEnabled)
    {
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    /// <summary>
    /// query is the only argument read.
    /// </summary>
    private static readonly string[] ArgKeys = { "query" };

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"open_web_search\"," +
            "\"description\":\"Web 検索結果を既定ブラウザで開く。" +
            "ユーザーが明示的に『〇〇を開いて』『〇〇をブラウザで開いて』等と言ったときだけ呼ぶ。" +
            "『調べて』『知っていますか』は lookup_wikipedia を使い、この関数では呼ばない。" +
            "『教えて』『って何？』だけの質問や、会話で答えられる内容では呼ばない。" +
            "単なる『ブラウザを開いて』（検索語なし）は launch_app の browser を使う。" +
            "天気・ニュース見出し・許可アプリの起動には使わない。" +
            "検索ページを開くだけで、ページ内容の読み上げや要約はしない。" +
            "\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{" +
            "\"query\":{\"type\":\"string\"," +
            "\"description\":\"Google で検索する語句\"}" +
            "},\"required\":[\"query\"]}}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが明示的に「〇〇を開いて」「〇〇をブラウザで開いて」などと言ったときだけ" +
            "open_web_search を呼び出してください（query に検索語）。" +
            "「調べて」「知っていますか」は lookup_wikipedia を使い、open_web_search は呼ばないでください。" +
            "「教えて」「って何？」だけの質問や、会話で答えられる話題では呼ばないでください。" +
            "「ブラウザを開いて」だけなら launch_app（app_id=browser）。" +
            "天気は get_weather_forecast、ニュース見出しは get_yahoo_news、許可アプリ起動は launch_app を使ってください。" +
            "検索結果の本文をアプリ内で読んで答えることはしないでください。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"search_open_failed\"}";
    }

    public override System.Threading.Tasks.Task ExecuteAsync(
        AssistantFunctionContext ctx,
        AssistantFunctionCall call)
    {
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    /// <summary>
    /// Static because it uses no instance state; ctx supplies the speech fallback.
    /// </summary>
    private static void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        string id = call.Id ?? string.Empty;
        // A missing or whitespace-only query returns query_required with summary_ja, and the same
        // sentence goes to the speech fallback so the user is asked what to open.
        if (!call.Args.TryGetValue("query", out var rawQuery) ||
            string.IsNullOrWhiteSpace(rawQuery))
        {
            call.ResponseJson =
                "{\"result\":\"error\",\"message\":\"query_required\"," +
                "\"summary_ja\":\"何を開くか教えてください。\"}";
            ctx.ScheduleQueryToolSpeechFallback("何を開くか教えてください。");
            Debug.LogWarning($"[Function Calling] open_web_search 失敗 id={id} → query なし");
            return;
        }

        string query = rawQuery.Trim();
        // Longer queries are cut to their first 200 characters, and the cut text is also what the
        // response and summary contain.
        if (query.Length > 200)
        {
            query = query.Substring(0, 200);
        }

        // EscapeDataString percent-encodes the whole query, e.g. "cats & dogs" becomes
        // "cats%20%26%20dogs", so spaces and ampersands cannot split the q parameter.
        string url = "https://www.google.com/search?q=" + Uri.EscapeDataString(query);
        // Exceptions from OpenURL are caught and turned into an open_failed response instead of
        // escaping the task.
        try
        {
            Application.OpenURL(url);
        }
        catch (Exception ex)
        {
            call.ResponseJson =
                "{\"result\":\"error\",\"message\":\"open_failed\"," +
                "\"summary_ja\":\"検索ページを開けませんでした。\"}";
            ctx.ScheduleQueryToolSpeechFallback("検索ページを開けませんでした。");
            Debug.LogWarning($"[Function Calling] open_web_search 失敗 id={id} → {ex.Message}");
            return;
        }

        // The success sentence begins with the possibly truncated query; it is escaped only where
        // it enters JSON, and the speech fallback gets it unescaped.
        string summary = query + "で Google 検索を開きました。";
        call.ResponseJson =
            "{\"result\":\"ok\"," +
            $"\"query\":\"{AssistantFunctionJson.Escape(query)}\"," +
            $"\"summary_ja\":\"{AssistantFunctionJson.Escape(summary)}\"}}";
        ctx.ScheduleQueryToolSpeechFallback(summary);

        Debug.Log(
            $"<color=lime>[Function Calling] open_web_search 応答 id={id} → query='{query}'</color>");
    }
}
