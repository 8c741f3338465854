/*
 * Exposes the PC battery reading as an assistant tool with no parameters. Each call moves to the
 * main thread, resolves the BatteryMonitorService through the injected delegate and reads it. It
 * then writes either an ok result (percent, charging and a Japanese summary) or an error result
 * into the call's ResponseJson. Finally it hands the summary to the context as the spoken
 * fallback.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 「バッテリー残量は？」で PC の電池残量と充電状態を返す。
/// </summary>
public sealed class GetBatteryStatusFunction : AssistantFunction
{
    public const string FunctionName = "get_battery_status";

    private readonly Func<bool> _isEnabled;
    private readonly Func<BatteryMonitorService> _resolveBatteryService;

    public GetBatteryStatusFunction(Func<bool> isEnabled, Func<BatteryMonitorService> resolveBatteryService)
    {
        // A null delegate makes the tool report itself as disabled.
        _isEnabled = isEnabled ?? (() => false);
        _resolveBatteryService = resolveBatteryService;
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"get_battery_status\",\"description\":\"この PC のバッテリー残量（%）と充電中かどうかを取得する。「バッテリーどれくらい？」「電池残量は？」など。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{},\"required\":[]}}";
    }

    public override string BuildUsageHint()
    {
        return "\n- ユーザーが「バッテリー」「電池残量」「充電」について聞いたら get_battery_status を呼び、summary_ja をもとに答えてください（推測禁止）。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"battery_status_failed\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        // The read goes through Unity's platform and SystemInfo APIs, so the whole execution runs
        // on the main thread.
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        BatteryMonitorService svc = _resolveBatteryService?.Invoke();
        string summary;
        int percent = 0;
        bool charging = false;
        // This text is kept only when no service resolves, because the null check short-circuits.
        // A failed TryReadBattery overwrites it with its own reason, such as no_battery.
        string error = "battery service unavailable";
        if (svc == null || !svc.TryReadBattery(out percent, out charging, out error))
        {
            summary = "このパソコンではバッテリー残量を取得できませんでした。";
            call.ResponseJson =
                "{\"result\":\"error\",\"message\":\"" + AssistantFunctionJson.Escape(error) +
                "\",\"summary_ja\":\"" + summary + "\"}";
        }
        else
        {
            // For example, 45 percent while unplugged gives バッテリーは残り45パーセントで、充電していません。
            summary = $"バッテリーは残り{percent}パーセントで、" + (charging ? "電源につながっています。" : "充電していません。");
            call.ResponseJson =
                "{\"result\":\"ok\",\"percent\":" + percent.ToString(CultureInfo.InvariantCulture) +
                ",\"charging\":" + (charging ? "true" : "false") +
                ",\"summary_ja\":\"" + AssistantFunctionJson.Escape(summary) + "\"}";
        }

        // The summary is scheduled as spoken fallback on both the success and error paths.
        ctx.ScheduleQueryToolSpeechFallback(summary);
        Debug.Log($"<color=cyan>[Function Calling] get_battery_status 応答 id={call.Id} → {call.ResponseJson}</color>");
    }
}
