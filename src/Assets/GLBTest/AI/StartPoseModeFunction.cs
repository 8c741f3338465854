/*
 * Handles start_pose_mode by starting the pose photo sequence on PosePhotoController. The default
 * ok response is set at once and the controller call is queued with EnqueueMain. The returned task
 * is therefore complete before the pose starts, and the model gets ok even if no controller is
 * found.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// ポーズ依頼時に <see cref="PosePhotoController.StartPoseMode"/>（Pキーと同一）を呼ぶ。
/// </summary>
public sealed class StartPoseModeFunction : AssistantFunction
{
    public const string FunctionName = "start_pose_mode";

    private readonly Func<bool> _isEnabled;

    public StartPoseModeFunction(Func<bool> isEnabled = null)
    {
        // Disabled unless a delegate is supplied.
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();

    public override string BuildDeclarationJson()
    {
        return
            "{" +
            "\"name\":\"start_pose_mode\"," +
            "\"description\":\"ユーザーがポーズを取るよう依頼したときに呼び出す。Pキーと同じポーズ撮影シーケンス（Resources/Animations/Poses）を開始する。\"" +
            "}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが「ポーズして」「ポーズとって」「写真用のポーズをして」等と言ったら、会話で答える前に必ず start_pose_mode 関数を呼び出してください。口頭で「ポーズをとるね」だけでは不十分です。ダンス中でも start_pose_mode だけでよい（ダンスは自動で止まる）。ポーズとダンスを同時に行わないでください。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"ok\",\"message\":\"pose mode started\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        call.ResponseJson = BuildDefaultResponseJson();
        ctx.EnqueueMain(() =>
        {
            // The controller is resolved inside the queued action on the main thread, not when the
            // call arrives.
            var photo = ctx.ResolvePosePhotoController();
            if (photo == null)
            {
                Debug.LogWarning("StartPoseModeFunction: PosePhotoController が見つかりません。");
                return;
            }

            Debug.Log("<color=lime>[Function Calling] start_pose_mode → ポーズ撮影モード開始</color>");
            photo.StartPoseMode();
        });
        return Task.CompletedTask;
    }
}
