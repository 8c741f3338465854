/*
 * Exposes a function-calling tool that lets the assistant read the character's speech volume or
 * change it, either to an absolute level or up or down by a fixed step. ExecuteAsync queues the
 * work on the main thread, where ExecuteOnMainThread normalizes the "action" argument, parses the
 * optional "volume" argument and dispatches to one branch. Each branch writes its outcome to
 * call.ResponseJson, with an "ok" or "error" result. The relative actions share RespondAdjust, and
 * TryParseVolumePercent turns the raw volume string into a clamped integer or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 声（Aivis Speech）の音量を取得・変更する Function Calling ツール。
/// </summary>
public sealed class ControlSpeechVolumeFunction : AssistantFunction
{
    public const string FunctionName = "control_speech_volume";

    /// <summary>
    /// Lists exactly the two keys that ExecuteOnMainThread reads from call.Args.
    /// </summary>
    private static readonly string[] ArgKeys = { "action", "volume" };

    private readonly Func<bool> _isEnabled;

    public ControlSpeechVolumeFunction(Func<bool> isEnabled)
    {
        // A null delegate is replaced by one returning false, so the tool then reports itself
        // disabled instead of throwing.
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    /// <summary>
    /// The JSON is concatenated by hand. Its enum lists only the four canonical actions, while
    /// execution also accepts the aliases get_volume, set_volume, up and down.
    /// </summary>
    public override string BuildDeclarationJson()
    {
        return "{" +
               "\"name\":\"" + FunctionName + "\"," +
               "\"description\":\"キャラクターの声（Aivis Speech 再生）の音量を操作する。音楽やシステムの音量ではない。「声の音量いくつ？」「あなたの声は今いくつ？」では action=get。「声を大きく」「あなたの音量を50に」では set / volume_up / volume_down。推測で答えず、この関数の結果の volume（0〜100）を伝えること。\"," +
               "\"parameters\":{" +
                 "\"type\":\"object\"," +
                 "\"properties\":{" +
                   "\"action\":{" +
                     "\"type\":\"string\"," +
                     "\"enum\":[\"get\",\"set\",\"volume_up\",\"volume_down\"]," +
                     "\"description\":\"get=現在値 / set=絶対指定 / volume_up・volume_down=相対\"" +
                   "}," +
                   "\"volume\":{" +
                     "\"type\":\"integer\"," +
                     "\"minimum\":0," +
                     "\"maximum\":100," +
                     "\"description\":\"action=set のときの音量（0〜100）\"" +
                   "}" +
                 "}," +
                 "\"required\":[\"action\"]" +
               "}" +
               "}";
    }

    public override string BuildUsageHint()
    {
        return "\n- 「声の音量」「あなたの声」「キャラの声」「Aivisの音量」を聞かれたら control_speech_volume の action=get を使い、返ってきた volume をそのまま伝えてください（推測禁止）。声を大きく／小さく／数値指定するときは set / volume_up / volume_down。音楽の音量には control_media を使います（control_speech_volume ではない）。";
    }

    /// <summary>
    /// A fixed error payload with the same result/message shape as the failure responses written
    /// during execution.
    /// </summary>
    public override string BuildDefaultResponseJson()
        => "{\"result\":\"error\",\"message\":\"speech_volume_failed\"}";

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        // Everything, including the volume reads and writes and the logging, runs through the
        // context's main-thread dispatcher.
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        // A null Id becomes an empty string, so the log lines below still format cleanly.
        string callId = call.Id ?? string.Empty;
        // A missing key leaves the variable null, which the normalization and parsing below
        // accept.
        call.Args.TryGetValue("action", out var action);
        call.Args.TryGetValue("volume", out var volumeRaw);

        // Input such as " SET " becomes "set", so matching ignores case and surrounding spaces.
        string normalizedAction = (action ?? string.Empty).Trim().ToLowerInvariant();
        // This is parsed before the action is known, so a volume sent with get or the relative
        // actions is ignored.
        int? requestedPercent = TryParseVolumePercent(volumeRaw);

        Debug.Log($"<color=cyan>[Function Calling] control_speech_volume 呼び出し " +
                  $"id={callId} action='{action}' volume='{volumeRaw}'</color>");

        if (normalizedAction == "get" || normalizedAction == "get_volume")
        {
            int current = AivisSpeechVolumeControl.GetVolumePercent();
            call.ResponseJson = "{\"result\":\"ok\",\"action\":\"get\"," +
                                $"\"volume\":{current}," +
                                $"\"message\":\"{AssistantFunctionJson.Escape($"speech volume {current}")}\"}}";
            // Only the get branch schedules a spoken fallback that states the current value.
            ctx?.ScheduleQueryToolSpeechFallback($"声の音量は{current}です。");
            Debug.Log($"<color=lime>[Function Calling] control_speech_volume 実行 id={callId} → get ({current})</color>");
            return;
        }

        if (normalizedAction == "set" || normalizedAction == "set_volume")
        {
            // An absent value and an unparseable one such as "loud" both end here, because the
            // parser returns null for either.
            if (!requestedPercent.HasValue)
            {
                call.ResponseJson = "{\"result\":\"error\",\"message\":\"volume (0-100) is required for set\"}";
                Debug.LogWarning($"[Function Calling] control_speech_volume 失敗 id={callId} → set without volume");
                return;
            }

            // Read before the change so the message can show the before and after values.
            int previous = AivisSpeechVolumeControl.GetVolumePercent();
            // The response reports the applied value that comes back from the setter, not the
            // requested one.
            if (!AivisSpeechVolumeControl.TrySetVolumePercent(requestedPercent.Value, out int applied, out var error))
            {
                call.ResponseJson = "{\"result\":\"error\",\"message\":\"" +
                                    AssistantFunctionJson.Escape(error ?? "speech volume set failed") + "\"}";
                return;
            }

            call.ResponseJson = "{\"result\":\"ok\",\"action\":\"set\"," +
                                $"\"volume\":{applied}," +
                                $"\"message\":\"{AssistantFunctionJson.Escape($"speech volume {previous} -> {applied}")}\"}}";
            Debug.Log($"<color=lime>[Function Calling] control_speech_volume 実行 id={callId} → set {previous}->{applied}</color>");
            return;
        }

        if (normalizedAction == "volume_up" || normalizedAction == "up")
        {
            // The step size comes from the control's StepPercent. The down branch below passes the
            // same step negated.
            RespondAdjust(ctx, call, callId, AivisSpeechVolumeControl.StepPercent, "volume_up");
            return;
        }

        if (normalizedAction == "volume_down" || normalizedAction == "down")
        {
            RespondAdjust(ctx, call, callId, -AivisSpeechVolumeControl.StepPercent, "volume_down");
            return;
        }

        // Empty, missing or unrecognized actions all fall through to this error.
        call.ResponseJson = "{\"result\":\"error\",\"message\":\"action is required or invalid\"}";
        Debug.LogWarning($"[Function Calling] control_speech_volume 失敗 id={callId} → invalid action");
    }

    private static void RespondAdjust(
        AssistantFunctionContext ctx,
        AssistantFunctionCall call,
        string callId,
        int delta,
        string actionName)
    {
        // Both previous and applied come from the adjust call itself, so the message shows the
        // change as that call saw it.
        if (!AivisSpeechVolumeControl.TryAdjustVolumePercent(delta, out int previous, out int applied, out var error))
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"" +
                                AssistantFunctionJson.Escape(error ?? "speech volume adjust failed") + "\"}";
            return;
        }

        call.ResponseJson = "{\"result\":\"ok\",\"action\":\"" + actionName + "\"," +
                            $"\"volume\":{applied}," +
                            $"\"message\":\"{AssistantFunctionJson.Escape($"speech volume {previous} -> {applied}")}\"}}";
        Debug.Log($"<color=lime>[Function Calling] control_speech_volume 実行 id={callId} → {actionName} {previous}->{applied}</color>");
    }

    private static int? TryParseVolumePercent(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // A trailing percent sign is dropped, so "75%" parses as 75.
        string trimmed = raw.Trim().TrimEnd('%');

        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int asInt))
            return AivisSpeechVolumeStore.Clamp(asInt);

        // A second integer attempt uses Japanese culture rules when the invariant parse fails.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.GetCultureInfo("ja-JP"), out int asIntJa))
            return AivisSpeechVolumeStore.Clamp(asIntJa);

        // Decimal input is rounded, so "42.6" becomes 43 before clamping.
        if (float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out float asFloat))
            return AivisSpeechVolumeStore.Clamp(Mathf.RoundToInt(asFloat));

        // A null result makes the set branch reply with its "volume required" error.
        return null;
    }
}
