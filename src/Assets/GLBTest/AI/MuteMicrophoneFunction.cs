/*
 * Handles the model's mute_microphone tool call by muting the user's microphone through
 * LiveVoiceConversationController. ExecuteAsync moves the work onto the main thread. There the
 * controller is looked up and muted only if it is not already muted, and a JSON result and a short
 * spoken fallback are produced. The code only ever passes true to the setter, and the declaration
 * and hint tell the model not to use this call for unmuting.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// ユーザーが「ミュート」と言ったときにマイク入力をミュートする。
/// </summary>
public sealed class MuteMicrophoneFunction : AssistantFunction
{
    public const string FunctionName = "mute_microphone";

    private readonly Func<bool> _isEnabled;

    public MuteMicrophoneFunction(Func<bool> isEnabled = null)
    {
        // Without a delegate the function reports itself disabled, because the fallback always
        // returns false.
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();

    public override string BuildDeclarationJson()
    {
        return
            "{" +
            "\"name\":\"mute_microphone\"," +
            "\"description\":\"マイク入力をミュートする。ユーザーが「ミュート」「ミュートして」「ミュートにして」「マイクオフ」等と言ったら呼ぶ。ミュート解除は別操作（キーやタッチ）。解除の指示には使わない。\"" +
            "}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが「ミュート」「ミュートして」「ミュートにして」「マイクオフ」「マイク切って」「マイクをミュート」等と言ったら、会話で答える前に必ず mute_microphone を呼び出してください。呼び出し後は短く「ミュートにしたよ」等と伝えてください。「ミュート解除」「ミュートやめて」等の解除指示には mute_microphone を使わないでください。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"mute_failed\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        // The controller singleton, the scene search and the mute flag are all touched in
        // ExecuteOnMainThread, so the whole body goes through the context's main-thread helper.
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private static void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        var id = call.Id ?? string.Empty;
        var controller = LiveVoiceConversationController.Instance;
        if (controller == null)
        {
            // Falls back to a scene search when the singleton is not set.
            controller = UnityEngine.Object.FindAnyObjectByType<LiveVoiceConversationController>();
        }
        if (controller == null)
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"controller_not_found\",\"summary_ja\":\"ミュートできませんでした。\"}";
            ctx.ScheduleQueryToolSpeechFallback("ミュートできませんでした。");
            Debug.LogWarning($"[Function Calling] mute_microphone 失敗 id={id} → LiveVoiceConversationController なし");
            return;
        }

        // Reading the flag first lets an already-muted state report already_muted=true without
        // calling the setter again.
        var alreadyMuted = controller.IsMicrophoneMutedByUser;
        if (!alreadyMuted)
        {
            controller.SetMicrophoneMutedByUser(true);
        }

        var summary = alreadyMuted ? "すでにミュートです。" : "ミュートにしました。";
        call.ResponseJson =
            "{\"result\":\"ok\",\"already_muted\":" + (alreadyMuted ? "true" : "false") +
            ",\"summary_ja\":\"" + AssistantFunctionJson.Escape(summary) + "\"}";
        // The same summary text that goes into the JSON is queued as the spoken fallback, as the
        // not-found path does with its own text.
        ctx.ScheduleQueryToolSpeechFallback(summary);
        Debug.Log($"<color=lime>[Function Calling] mute_microphone 応答 id={id} → already_muted={alreadyMuted}</color>");
    }
}
