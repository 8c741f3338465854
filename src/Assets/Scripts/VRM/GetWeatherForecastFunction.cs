/*
 * Answers weather questions as an assistant tool taking a region and an optional day. ExecuteAsync
 * validates the arguments and turns day into a WeatherDaySpec that defaults to today. It then
 * starts either the weekly or the daily request on the main thread and awaits it afterwards. Every
 * outcome, argument errors included, ends in Respond, which stores the JSON on the call, hands the
 * summary to the context as spoken fallback and logs it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 気象庁の予報から、日本国内の地域の天気（今日・明日・明後日・日付・週間）を返す。
/// </summary>
public sealed class GetWeatherForecastFunction : AssistantFunction
{
    public const string FunctionName = "get_weather_forecast";

    /// <summary>
    /// Argument names reported through ArgumentKeys; they match the property names in the
    /// declaration.
    /// </summary>
    private static readonly string[] ArgKeys = { "region", "day" };

    private readonly Func<bool> _isEnabled;

    public GetWeatherForecastFunction(Func<bool> isEnabled)
    {
        // A null delegate makes the tool report itself as disabled.
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"get_weather_forecast\",\"description\":\"日本国内の天気予報を気象庁のデータから取得する。過去の天気（実況）には対応しない。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{" +
            "\"region\":{\"type\":\"string\",\"description\":\"地域名（都道府県・市区町村など。例: 東京、大阪市、札幌）\"}," +
            "\"day\":{\"type\":\"string\",\"description\":\"today / tomorrow / day_after_tomorrow / week、または日付（例: 2026-07-21、7/21）。省略時は today\"}" +
            "},\"required\":[\"region\"]}}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが「天気」「天気予報」「雨降る？」「週間予報」等と聞いたら、ブラウザを開かず get_weather_forecast を呼び出してください。" +
            "region に地域名、day に today / tomorrow / day_after_tomorrow / week か日付を渡す。地域が分からないときは先に聞く。" +
            "結果の summary_ja をもとに答え、エラーなら message の内容を伝えてください（推測で天気を言わない）。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"weather_failed\"}";
    }

    public override async Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        call.Args.TryGetValue("region", out string region);
        call.Args.TryGetValue("day", out string day);
        // A missing or blank region is rejected before any request, with the same text used as
        // both message and spoken summary.
        if (string.IsNullOrWhiteSpace(region))
        {
            Respond(ctx, call, ErrorJson("InvalidArgument", "どの地域の天気か教えてください。"), "どの地域の天気か教えてください。");
            return;
        }

        WeatherDaySpec daySpec = WeatherDaySpec.Today();
        // A blank day keeps today. Otherwise the parser's out value replaces it, and an
        // unparseable day is rejected.
        if (!string.IsNullOrWhiteSpace(day) && !WeatherDateResolver.TryParseDayKeyword(day, out daySpec))
        {
            Respond(ctx, call, ErrorJson("InvalidArgument", "日付が読み取れませんでした。"), "日付が読み取れませんでした。");
            return;
        }

        Task<WeatherForecastResult> dailyTask = null;
        Task<WeatherWeeklyForecastResult> weeklyTask = null;
        // Only the request is started inside the main-thread callback. It is awaited outside, so
        // the main thread is not held while the request runs.
        await ctx.RunOnMainThreadAsync(() =>
        {
            if (daySpec.Kind == WeatherDayKind.Week)
                weeklyTask = WeatherForecastService.Instance.GetWeeklyForecastAsync(region.Trim());
            else
                dailyTask = WeatherForecastService.Instance.GetForecastAsync(region.Trim(), daySpec);
        });

        if (weeklyTask != null)
        {
            var weekly = await weeklyTask;
            // Weekly success reports the area, the number of days and the summary. Failure uses
            // the error enum's name as error_kind.
            Respond(ctx, call, weekly.Ok
                ? "{\"result\":\"ok\",\"area\":\"" + AssistantFunctionJson.Escape(weekly.ResolvedAreaName) +
                  "\",\"days\":" + weekly.Days.Count.ToString(CultureInfo.InvariantCulture) +
                  ",\"summary_ja\":\"" + AssistantFunctionJson.Escape(weekly.SummaryJa) + "\"}"
                : ErrorJson(weekly.Error.ToString(), weekly.SummaryJa), weekly.SummaryJa);
            return;
        }

        // Reached when the callback assigned neither task.
        if (dailyTask == null)
        {
            Respond(ctx, call, ErrorJson("Unavailable", "天気予報を取得できませんでした。"), "天気予報を取得できませんでした。");
            return;
        }

        var daily = await dailyTask;
        Respond(ctx, call, daily.Ok ? BuildDailyJson(daily) : ErrorJson(daily.Error.ToString(), daily.SummaryJa), daily.SummaryJa);
    }

    /// <summary>
    /// Optional precipitation and temperature fields are left out when absent rather than written
    /// as null. Numbers use invariant culture, so decimals keep a dot.
    /// </summary>
    private static string BuildDailyJson(WeatherForecastResult r)
    {
        var sb = new StringBuilder(256);
        sb.Append("{\"result\":\"ok\",\"area\":\"").Append(AssistantFunctionJson.Escape(r.ResolvedAreaName));
        sb.Append("\",\"date\":\"").Append(r.DateJst.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        sb.Append("\",\"weather\":\"").Append(AssistantFunctionJson.Escape(r.WeatherText)).Append('"');
        if (r.PopPercent.HasValue) sb.Append(",\"pop_percent\":").Append(r.PopPercent.Value.ToString(CultureInfo.InvariantCulture));
        if (r.TempMinC.HasValue) sb.Append(",\"temp_min_c\":").Append(r.TempMinC.Value.ToString(CultureInfo.InvariantCulture));
        if (r.TempMaxC.HasValue) sb.Append(",\"temp_max_c\":").Append(r.TempMaxC.Value.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"summary_ja\":\"").Append(AssistantFunctionJson.Escape(r.SummaryJa)).Append("\"}");
        return sb.ToString();
    }

    private static string ErrorJson(string kind, string message)
    {
        string escaped = AssistantFunctionJson.Escape(message);
        // message and summary_ja carry the same escaped text, while kind is inserted as given.
        return "{\"result\":\"error\",\"error_kind\":\"" + kind + "\",\"message\":\"" + escaped + "\",\"summary_ja\":\"" + escaped + "\"}";
    }

    /// <summary>
    /// Single exit for every path, so each response also schedules the spoken fallback and is
    /// logged.
    /// </summary>
    private static void Respond(AssistantFunctionContext ctx, AssistantFunctionCall call, string json, string summary)
    {
        call.ResponseJson = json;
        ctx.ScheduleQueryToolSpeechFallback(summary);
        Debug.Log($"<color=cyan>[Function Calling] get_weather_forecast 応答 id={call.Id} → {json}</color>");
    }
}
