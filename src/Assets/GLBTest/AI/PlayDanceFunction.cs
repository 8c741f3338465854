/*
 * Handles play_dance by matching the model's dance_name against the dance catalog loaded from
 * Resources, then starting the matched folder on the dance controller. Argument checks, catalog
 * loading and name matching run directly in ExecuteAsync, which writes the JSON response and
 * returns an already-completed task. Logging and playback are queued with EnqueueMain, so the
 * response reports ok before playback is attempted. The instance keeps the last accepted folder
 * and time across calls, so a quick repeat of the same dance is dropped.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 「踊って」と依頼されたときに <see cref="DanceCatalog"/> から一致するダンスを再生する。
/// </summary>
public sealed class PlayDanceFunction : AssistantFunction
{
    public const string FunctionName = "play_dance";
    private static readonly string[] ArgKeys = { "dance_name" };
    public override System.Collections.Generic.IReadOnlyList<string> ArgumentKeys => ArgKeys;

    private readonly Func<bool> _isEnabled;
    /// <summary>
    /// Reloaded on every call and read again later by the queued miss-logging lambda.
    /// </summary>
    private DanceCatalog _danceCatalog;
    /// <summary>
    /// Realtime of the last accepted play; used together with _lastPlayDanceFolderId by the
    /// duplicate check.
    /// </summary>
    private float _lastPlayDanceRealtime;
    private string _lastPlayDanceFolderId;

    public PlayDanceFunction(Func<bool> isEnabled = null)
    {
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();

    public override string BuildDeclarationJson()
    {
        return
            "{" +
            "\"name\":\"play_dance\"," +
            "\"description\":\"ユーザーがダンスを踊るよう依頼したときに呼び出す。Resources/Dances 内のフォルダからアニメと内蔵 BGM を再生する。BGM はアプリ内再生のため control_media や外部音楽プレイヤーは不要。\"," +
            "\"parameters\":{" +
            "\"type\":\"object\"," +
            "\"properties\":{" +
            "\"dance_name\":{\"type\":\"string\",\"description\":\"ユーザーが言ったダンス名（例: ウマウマダンス、コンコンダンス）\"}" +
            "}," +
            "\"required\":[\"dance_name\"]" +
            "}" +
            "}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが「〜ダンス」「踊って」等とダンスを依頼したら、会話で答える前に必ず play_dance 関数を呼び出してください。dance_name にはユーザーが言ったダンス名をそのまま渡してください。ダンスの音楽は play_dance が内蔵 BGM として再生するので、control_media を同時に呼ばないでください（Apple Music 等を開かない）。ポーズ中でも play_dance だけでよい（ポーズは自動で止まる）。\n" +
            "- play_dance が dance_not_found を返したら、「ごめんね、そのダンスはないよ」等とユーザーに伝えてください。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"dance_not_found\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        if (!call.Args.TryGetValue("dance_name", out var danceName) || string.IsNullOrWhiteSpace(danceName))
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"dance_name is required\"}";
            return Task.CompletedTask;
        }

        // The catalog is loaded per call rather than kept. An empty resolved list is answered the
        // same way as a missing asset.
        _danceCatalog = Resources.Load<DanceCatalog>("Dances/DanceCatalog");
        if (_danceCatalog == null || _danceCatalog.GetResolvedEntries().Count == 0)
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"dance_not_found\",\"user_message\":\"ごめんね、そのダンスは用意されていないみたい。\"}";
            return Task.CompletedTask;
        }

        // The same 35f value is passed to every matcher call here, so the logged debug info is
        // computed with the same setting as the match itself.
        if (!DanceNameMatcher.TryMatch(_danceCatalog.GetResolvedEntries(), danceName, out var matchedFolder, 35f))
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"dance_not_found\",\"user_message\":\"ごめんね、そのダンスはないよ。別のダンスなら踊れるかも。\"}";
            ctx.EnqueueMain(() =>
            {
                if (DanceNameMatcher.TryGetMatchDebugInfo(_danceCatalog.GetResolvedEntries(), danceName, out var missDebug, 35f))
                {
                    Debug.LogWarning($"PlayDanceFunction: play_dance マッチ失敗 → {missDebug}");
                }
                else
                {
                    Debug.LogWarning($"PlayDanceFunction: play_dance マッチ失敗 → '{danceName}'");
                }
            });
            return Task.CompletedTask;
        }

        // The success log is written only if debug info can be built; the match result does not
        // depend on it.
        if (DanceNameMatcher.TryGetMatchDebugInfo(_danceCatalog.GetResolvedEntries(), danceName, out var debug, 35f))
        {
            ctx.EnqueueMain(() => Debug.Log($"PlayDanceFunction: play_dance マッチ → {debug}"));
        }

        call.ResponseJson =
            "{\"result\":\"ok\",\"message\":\"dance started\",\"matched_folder\":\"" +
            AssistantFunctionJson.Escape(matchedFolder) + "\"}";

        var folderToPlay = matchedFolder;
        ctx.EnqueueMain(() =>
        {
            // If no controller resolves, the model has already been told ok and only a warning is
            // logged.
            var controller = ctx.ResolveDanceController();
            if (controller == null)
            {
                Debug.LogWarning("PlayDanceFunction: DanceController が見つかりません。");
                return;
            }

            // A request is ignored only when the controller is still dancing that folder, it was
            // also the last accepted request, and less than 1.5 s of realtime has passed. Example:
            // play at 10.0 s, then a repeat at 10.8 s while dancing is ignored; a repeat at 11.6 s
            // plays again. Ignored requests do not refresh the timestamp, so the window counts
            // from the last accepted play.
            var now = Time.realtimeSinceStartup;
            if (controller.IsDanceActive
                && folderToPlay == controller.CurrentFolderId
                && _lastPlayDanceFolderId == folderToPlay
                && now - _lastPlayDanceRealtime < 1.5f)
            {
                Debug.Log($"<color=yellow>[Function Calling] play_dance 重複を無視 → {folderToPlay}</color>");
                return;
            }

            _lastPlayDanceRealtime = now;
            _lastPlayDanceFolderId = folderToPlay;
            Debug.Log($"<color=lime>[Function Calling] play_dance → {folderToPlay} (入力: '{danceName}')</color>");

            controller.PlayDanceByFolderId(folderToPlay);
        });

        return Task.CompletedTask;
    }
}
