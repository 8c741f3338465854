/*
 * Handles stop_activity by stopping pose, dance and media in one main-thread pass through
 * ActivityStopRunner.StopAll, then reporting which of them were actually stopped. The response is
 * written inside the main-thread action after the stop has run, so its flags reflect the real
 * outcome. The result is always ok; a call with nothing to stop returns all three flags false.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// ダンス・ポーズ撮影・音楽/動画をまとめて停止する。
/// </summary>
public sealed class StopActivityFunction : AssistantFunction
{
    public const string FunctionName = "stop_activity";

    private readonly Func<bool> _isEnabled;

    public StopActivityFunction(Func<bool> isEnabled = null)
    {
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();

    public override string BuildDeclarationJson()
    {
        return
            "{" +
            "\"name\":\"stop_activity\"," +
            "\"description\":\"ダンス・ポーズ・音楽の再生中に、ユーザーが停止を求めたときに呼び出す。「ストップ」「停止」「やめて」「中止」「音楽停止」「ミュージック停止」等。実行中のポーズ撮影・ダンス・再生中の音楽／動画をすべて停止する。\"" +
            "}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ダンス・ポーズ・音楽の再生中にユーザーが「ストップ」「停止」「やめて」「中止」「止めて」、「音楽停止」「ミュージック停止」「曲を止めて」等と言ったら、会話で答える前に必ず stop_activity 関数を呼び出してください。ポーズ・ダンス・再生中の音楽／動画をまとめて停止します。音楽だけ止めたいときも stop_activity を使ってください（control_media の pause よりこちらを優先）。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"ok\",\"message\":\"activity stopped\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        return ctx.RunOnMainThreadAsync(() =>
        {
            // Both controllers are passed to StopAll as resolved, without null checks here.
            var poseController = ctx.ResolvePosePhotoController();
            var danceController = ctx.ResolveDanceController();
            var result = ActivityStopRunner.StopAll(poseController, danceController, null, true);

            // Each flag is written as a JSON literal taken from the matching StopAll result field.
            call.ResponseJson =
                "{\"result\":\"ok\",\"stopped_pose\":" + (result.StoppedPose ? "true" : "false") +
                ",\"stopped_dance\":" + (result.StoppedDance ? "true" : "false") +
                ",\"stopped_media\":" + (result.StoppedMedia ? "true" : "false") +
                ",\"message\":\"activity stopped\"}";

            // result.Any only chooses between the two log lines; the reply has the same shape
            // either way.
            if (result.Any)
            {
                Debug.Log($"<color=lime>[Function Calling] stop_activity → " +
                          $"ポーズ={(result.StoppedPose ? "停止" : "—")} " +
                          $"ダンス={(result.StoppedDance ? "停止" : "—")} " +
                          $"メディア={(result.StoppedMedia ? "停止" : "—")}</color>");
            }
            else
            {
                Debug.Log("<color=lime>[Function Calling] stop_activity → 停止対象なし</color>");
            }
        });
    }
}
