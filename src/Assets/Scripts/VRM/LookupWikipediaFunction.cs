/*
 * Looks up an article as an assistant tool, optionally narrowed to a focus such as a person or
 * thing, or to a section. Arguments are normalized first and used as the key for
 * WikipediaLookupRecentCache. On a miss, the lookup is started on the main thread, awaited, and
 * its result stored in the cache. The result is then turned into JSON whose extra fields depend on
 * its status, and its summary is handed to the context as the spoken fallback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 「〇〇を調べて」「〇〇って知ってる？」で日本語 Wikipedia の本文を先読みして返す。
/// </summary>
public sealed class LookupWikipediaFunction : AssistantFunction
{
    public const string FunctionName = "lookup_wikipedia";

    private static readonly string[] ArgKeys = { "query", "focus", "section" };

    private readonly Func<bool> _isEnabled;

    public LookupWikipediaFunction(Func<bool> isEnabled)
    {
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"lookup_wikipedia\",\"description\":\"日本語 Wikipedia で調べて本文の抜粋を返す。ユーザーが『〇〇を調べて』『〇〇って知ってる？』と言ったときに呼ぶ。ブラウザは開かない。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{" +
            "\"query\":{\"type\":\"string\",\"description\":\"調べる記事名・語句（例: 鬼滅の刃、東京タワー）\"}," +
            "\"focus\":{\"type\":\"string\",\"description\":\"記事の中で知りたい人物・物（例: 登場人物の名前）。任意\"}," +
            "\"section\":{\"type\":\"string\",\"description\":\"知りたい節の見出し（例: あらすじ、歴史、登場人物）。任意\"}" +
            "},\"required\":[\"query\"]}}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが「〇〇を調べて」「〇〇って知ってる？」「〇〇の〇〇について教えて」等と言ったら lookup_wikipedia を呼び出してください。" +
            "query に記事名、作品の登場人物など記事の一部なら focus に名前、あらすじ・歴史など節なら section に見出しを渡す。" +
            "extract の内容だけをもとに短く話し、書かれていないことは推測しないでください。not_found や error のときは見つからなかったと伝えてください。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"lookup_failed\"}";
    }

    public override async Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        call.Args.TryGetValue("query", out string query);
        call.Args.TryGetValue("focus", out string focus);
        call.Args.TryGetValue("section", out string section);
        // Normalizing before the cache check means the cache and the service see the same query,
        // focus and section values.
        query = WikipediaLookupRecentCache.NormalizeQuery(query);
        focus = WikipediaLookupRecentCache.NormalizeOptional(focus);
        section = WikipediaLookupRecentCache.NormalizeOptional(section);

        // A cache hit skips the lookup entirely, including the main-thread hop.
        if (!WikipediaLookupRecentCache.TryGet(query, focus, section, out WikipediaLookupResult result))
        {
            Task<WikipediaLookupResult> pending = null;
            await ctx.RunOnMainThreadAsync(() => pending = WikipediaLookupService.Instance.LookupAsync(query, focus, section));
            // Without a task, an Error result with message lookup_unavailable is built so the rest
            // of the method runs the same way.
            result = pending != null
                ? await pending
                : new WikipediaLookupResult { Status = WikipediaLookupStatus.Error, Query = query, SummaryJa = "調べられませんでした。", Message = "lookup_unavailable" };
            // Results are stored whatever their status, so not_found and error results are cached
            // too.
            WikipediaLookupRecentCache.Store(query, focus, section, result);
        }

        var sb = new StringBuilder(1536);
        // Any status besides Ok and NotFound maps to error.
        string status = result.Status == WikipediaLookupStatus.Ok ? "ok"
            : result.Status == WikipediaLookupStatus.NotFound ? "not_found" : "error";
        sb.Append("{\"result\":\"").Append(status).Append("\",\"message\":\"").Append(AssistantFunctionJson.Escape(result.Message)).Append('"');
        // title, extract and, when there is one, the matched section are written only for ok.
        // not_found and error carry just result, message and summary_ja.
        if (result.Status == WikipediaLookupStatus.Ok)
        {
            sb.Append(",\"title\":\"").Append(AssistantFunctionJson.Escape(result.Title)).Append('"');
            if (!string.IsNullOrEmpty(result.MatchedSectionTitle))
            {
                sb.Append(",\"section\":\"").Append(AssistantFunctionJson.Escape(result.MatchedSectionTitle)).Append('"');
            }

            sb.Append(",\"extract\":\"").Append(AssistantFunctionJson.Escape(result.Extract)).Append('"');
        }

        sb.Append(",\"summary_ja\":\"").Append(AssistantFunctionJson.Escape(result.SummaryJa)).Append("\"}");
        call.ResponseJson = sb.ToString();
        ctx.ScheduleQueryToolSpeechFallback(result.SummaryJa);
        Debug.Log($"<color=cyan>[Function Calling] lookup_wikipedia 応答 id={call.Id} → {call.ResponseJson}</color>");
    }
}
