/*
 * Exposes the parameterless assistant tool list_timers, which reports the active one-shot timers.
 * ExecuteAsync moves to the main thread and resolves the OneShotTimerService through the injected
 * delegate at call time. It then writes a hand-built JSON reply into call.ResponseJson with a
 * count, a Japanese summary, and one entry per timer carrying its ID, label and fire time in Japan
 * time. The same summary is passed to the context as a speech fallback.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 設定中のタイマー／アラームを一覧で返す。
/// </summary>
public sealed class ListTimersFunction : AssistantFunction
{
    public const string FunctionName = "list_timers";

    private readonly Func<bool> _isEnabled;
    private readonly Func<OneShotTimerService> _resolveTimerService;

    public ListTimersFunction(Func<bool> isEnabled, Func<OneShotTimerService> resolveTimerService)
    {
        // A null enable delegate makes the tool permanently disabled.
        _isEnabled = isEnabled ?? (() => false);
        _resolveTimerService = resolveTimerService;
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"list_timers\",\"description\":\"設定中のタイマー／アラームの一覧を取得する。「タイマー何個？」「アラームは何時？」など。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{},\"required\":[]}}";
    }

    public override string BuildUsageHint()
    {
        return "\n- ユーザーが「タイマーある？」「アラーム何時だっけ」等と聞いたら list_timers を呼び、summary_ja をそのまま伝えてください（推測禁止）。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"list_timers_failed\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        // Keeps reads of the timer list on the same thread as the service's Update, which removes
        // fired timers.
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        OneShotTimerService svc = _resolveTimerService?.Invoke();
        if (svc == null)
        {
            // A missing service yields an error reply, and no speech fallback is scheduled.
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"timer service unavailable\"}";
            return;
        }

        var timers = svc.GetActiveTimers();
        string summary = TimerJapanTime.BuildListSummaryJa(timers);
        var sb = new StringBuilder(256);
        // Invariant culture keeps the JSON number free of locale formatting.
        sb.Append("{\"result\":\"ok\",\"count\":").Append(timers.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"summary_ja\":\"").Append(AssistantFunctionJson.Escape(summary)).Append("\",\"timers\":[");
        for (int i = 0; i < timers.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            sb.Append("{\"timer_id\":\"").Append(AssistantFunctionJson.Escape(timers[i].Id));
            sb.Append("\",\"label\":\"").Append(AssistantFunctionJson.Escape(timers[i].Label));
            // The timestamp carries no offset suffix, so a reader must know it is Japan local time
            // from TimerJapanTime.ToJapan.
            sb.Append("\",\"fire_at_jst\":\"").Append(TimerJapanTime.ToJapan(timers[i].FireAtUtc)
                .ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)).Append("\"}");
        }

        sb.Append("]}");
        call.ResponseJson = sb.ToString();
        ctx.ScheduleQueryToolSpeechFallback(summary);
        Debug.Log($"<color=cyan>[Function Calling] list_timers 応答 id={call.Id} → {call.ResponseJson}</color>");
    }
}
