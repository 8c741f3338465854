/*
 * Implements the cancel_timer assistant function. It gives the model its JSON schema and a usage
 * hint, and when called it moves to the main thread and picks active timers from the
 * OneShotTimerService. A timer is picked by timer_id, by a label substring, by all=true, or
 * implicitly when exactly one timer exists. The picked timers are cancelled and a JSON response is
 * written. Every response built by Respond also schedules a spoken fallback with the Japanese
 * summary; the path where no timer service is available writes its JSON directly without it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 設定中のタイマー／アラームを取り消す（timer_id・ラベル・すべて）。
/// </summary>
public sealed class CancelTimerFunction : AssistantFunction
{
    public const string FunctionName = "cancel_timer";

    private static readonly string[] ArgKeys = { "timer_id", "label", "all" };

    private readonly Func<bool> _isEnabled;
    private readonly Func<OneShotTimerService> _resolveTimerService;

    public CancelTimerFunction(Func<bool> isEnabled, Func<OneShotTimerService> resolveTimerService)
    {
        // A null delegate makes the function report itself as disabled.
        _isEnabled = isEnabled ?? (() => false);
        _resolveTimerService = resolveTimerService;
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"cancel_timer\",\"description\":\"設定中のタイマー／アラームを取り消す。timer_id（list_timers の値）か label（一部一致）で指定する。全部消すときは all=true。設定が 1 つだけなら指定なしでよい。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{" +
            "\"timer_id\":{\"type\":\"string\",\"description\":\"list_timers で得た timer_id\"}," +
            "\"label\":{\"type\":\"string\",\"description\":\"タイマーのラベル（一部一致でも可）\"}," +
            "\"all\":{\"type\":\"boolean\",\"description\":\"true ならすべて取り消す\"}},\"required\":[]}}";
    }

    public override string BuildUsageHint()
    {
        return "\n- 「タイマー消して」「アラームやめて」等なら cancel_timer。どれか分からないときは list_timers で確認してから timer_id を渡す。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"cancel_timer_failed\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        // The service is resolved on each call, so the function still works if the service appears
        // after construction.
        OneShotTimerService svc = _resolveTimerService?.Invoke();
        if (svc == null)
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"timer service unavailable\"}";
            return;
        }

        var timers = svc.GetActiveTimers();
        if (timers.Count == 0)
        {
            Respond(ctx, call, "error", "no_active_timers", "設定中のアラームはありません。");
            return;
        }

        call.Args.TryGetValue("timer_id", out string timerId);
        call.Args.TryGetValue("label", out string label);
        call.Args.TryGetValue("all", out string all);
        // Arguments arrive as strings, so only "true" in any letter case cancels all timers; any
        // other value or a missing key means false.
        bool cancelAll = string.Equals(all, "true", StringComparison.OrdinalIgnoreCase);
        // The implicit target applies only when neither an id nor a label was given and exactly
        // one timer is active.
        bool single = string.IsNullOrWhiteSpace(timerId) && string.IsNullOrWhiteSpace(label) && timers.Count == 1;

        var cancelled = new List<OneShotTimerService.TimerSnapshot>();
        foreach (var timer in timers)
        {
            // A non-blank timer_id takes precedence and must match exactly after trimming; a label
            // is used only when timer_id is blank. For example, label "朝" matches the timer
            // labelled "朝のアラーム", ignoring case.
            bool match = cancelAll || single
                || (!string.IsNullOrWhiteSpace(timerId) && timer.Id == timerId.Trim())
                || (string.IsNullOrWhiteSpace(timerId) && !string.IsNullOrWhiteSpace(label)
                    && timer.Label.IndexOf(label.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            // A timer is reported as cancelled only if TryCancel succeeds, so a timer that fires
            // during the loop is not counted.
            if (match && svc.TryCancel(timer.Id))
            {
                cancelled.Add(timer);
            }
        }

        if (cancelled.Count == 0)
        {
            Respond(ctx, call, "error", "timer_not_found", "該当するアラームが見つかりませんでした。");
            return;
        }

        // One cancellation names its fire time as a Japanese clock time; several cancellations
        // report only the count.
        string summary = cancelled.Count == 1
            ? $"{TimerJapanTime.FormatClockJa(cancelled[0].FireAtUtc)}のアラームを取り消しました。"
            : $"アラームを{cancelled.Count}つ取り消しました。";
        // The extra fields start with a comma because Respond splices them between message and
        // summary_ja.
        Respond(ctx, call, "ok", "cancelled", summary,
            ",\"cancelled_count\":" + cancelled.Count.ToString(CultureInfo.InvariantCulture) +
            ",\"active_count\":" + svc.ActiveCount.ToString(CultureInfo.InvariantCulture));
    }

    private static void Respond(AssistantFunctionContext ctx, AssistantFunctionCall call, string result, string message, string summary, string extra = "")
    {
        call.ResponseJson =
            "{\"result\":\"" + result + "\",\"message\":\"" + message + "\"" + extra +
            ",\"summary_ja\":\"" + AssistantFunctionJson.Escape(summary) + "\"}";
        // The summary is also handed to the context as speech, so the user hears a result even if
        // the model does not speak one.
        ctx.ScheduleQueryToolSpeechFallback(summary);
        Debug.Log($"<color=cyan>[Function Calling] cancel_timer 応答 id={call.Id} → {call.ResponseJson}</color>");
    }
}
