/*
 * Handles quit_app as a two-step exit. A call without confirmed=true only returns
 * needs_confirmation, so that the model asks the user first. A confirmed call sets a farewell
 * response and a spoken fallback, then hands the exit to
 * LiveVoiceConversationController.BeginConfirmedAppQuit. All work runs on the main thread through
 * RunOnMainThreadAsync.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// ユーザーが「バイバイ」等で終了を希望したとき、確認のうえアプリを終了する。
/// </summary>
public sealed class QuitAppFunction : AssistantFunction
{
    public const string FunctionName = "quit_app";
    private static readonly string[] ArgKeys = { "confirmed" };
    public override System.Collections.Generic.IReadOnlyList<string> ArgumentKeys => ArgKeys;

    private readonly Func<bool> _isEnabled;

    public QuitAppFunction(Func<bool> isEnabled = null)
    {
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();

    public override string BuildDeclarationJson()
    {
        return
            "{" +
            "\"name\":\"quit_app\"," +
            "\"description\":\"デスクトップアプリ VrmAiFriend を終了する。ユーザーがバイバイ・さようなら・おつかれ・終了・アプリ閉じて等で別れや終了を望んだときに使う。必ず一度、本当に終了していいか短く確認してから、ユーザーが同意したときに confirmed=true で呼ぶ。ダンスや音楽を止めるだけの「やめて／ストップ」には使わない（それは stop_activity）。\",\"parameters\":{" +
            "\"type\":\"object\"," +
            "\"properties\":{" +
            "\"confirmed\":{\"type\":\"boolean\",\"description\":\"ユーザーが終了に同意したあとだけ true。確認前は false または省略\"}" +
            "}," +
            "\"required\":[]" +
            "}" +
            "}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが「バイバイ」「さようなら」「さよなら」「またね」「おつかれ」「終了」「アプリ終了」「閉じて」「終わろう」等でアプリを終えたいと言ったら、まず本当に終了していいか短く確認する。" +
            "同意（うん／いいよ／よろしく／バイバイ 等）を得たら、短い別れの挨拶をしてから quit_app を confirmed=true で呼び出す。" +
            "確認前に confirmed=true で呼ばない。拒否・迷っているときは quit_app を呼ばず会話を続ける。" +
            "ポーズ・ダンス・音楽の停止だけなら stop_activity を使う（quit_app ではない）。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"needs_confirmation\",\"message\":\"ask user to confirm quit\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private static void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        var id = call.Id ?? string.Empty;
        // Missing, empty or unparseable confirmed counts as not confirmed, so a bare call never
        // reaches the quit path.
        var confirmed = IsConfirmedTrue(call);
        Debug.Log($"<color=cyan>[Function Calling] quit_app 受信 id={id} confirmed={confirmed}</color>");

        if (!confirmed)
        {
            // The guidance tells the model to ask and not to quit yet, and a short spoken question
            // is scheduled as the fallback.
            const string guidance = "本当にアプリを終了していいか、やさしく短く確認してください。まだ終了しないでください。";
            call.ResponseJson = "{\"result\":\"needs_confirmation\",\"speak_guidance\":\"" +
                                AssistantFunctionJson.Escape(guidance) + "\"}";
            ctx.ScheduleQueryToolSpeechFallback("本当に終了する？");
            return;
        }

        const string farewellGuidance = "短い別れの挨拶をしてください。このあとアプリが終了します。";
        call.ResponseJson = "{\"result\":\"ok\",\"speak_guidance\":\"" +
                            AssistantFunctionJson.Escape(farewellGuidance) + "\"}";
        // The ok response and the farewell fallback are set before the controller lookup, so both
        // are already in place when BeginConfirmedAppQuit runs.
        ctx.ScheduleQueryToolSpeechFallback("じゃあね。また話そうね。");

        var controller = LiveVoiceConversationController.Instance;
        if (controller == null)
        {
            controller = UnityEngine.Object.FindAnyObjectByType<LiveVoiceConversationController>();
        }

        if (controller != null)
        {
            controller.BeginConfirmedAppQuit();
            Debug.Log("<color=lime>[Function Calling] quit_app → 確認済み。別れの発話後に終了します</color>");
            return;
        }

        // Without a controller the ok response is replaced by an error, although the farewell
        // fallback has already been scheduled.
        call.ResponseJson = "{\"result\":\"error\",\"message\":\"LiveVoiceConversationController not found\"}";
        Debug.LogWarning("[Function Calling] quit_app 失敗 → LiveVoiceConversationController がありません");
    }

    private static bool IsConfirmedTrue(AssistantFunctionCall call)
    {
        // A null call or a null argument map is treated as unconfirmed.
        if (call?.Args == null)
        {
            return false;
        }

        if (!call.Args.TryGetValue("confirmed", out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // After trimming, bool.TryParse accepts "true" or "false" in any case, so "false" returns
        // false here. Any other text is compared with "1", "yes" and "true", ignoring case.
        // Example: " Yes " trims to "Yes", fails TryParse, matches "yes" and yields true; "0"
        // matches nothing and yields false.
        raw = raw.Trim();
        if (bool.TryParse(raw, out var parsed))
        {
            return parsed;
        }

        return string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase)
               || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
    }
}
