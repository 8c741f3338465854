/*
 * Defines the contract for features the AI model can call, the normalized call record handed to
 * them, and the context through which they reach app components. A caller passes an
 * AssistantFunctionCall and an AssistantFunctionContext to ExecuteAsync, then reads back the
 * ResponseJson that the feature set. The context holds only delegates supplied by its creator, so
 * each resolver may return null and each main-thread hook does nothing when its delegate is null.
 * Features route Unity work through EnqueueMain, which returns nothing, or through
 * RunOnMainThreadAsync, which returns a Task the caller can await.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// AI が呼び出せる機能の基底契約。
/// </summary>
public abstract class AssistantFunction
{
    public abstract string Name { get; }

    /// <summary>
    /// 設定メニューの機能 ON/OFF。OFF なら宣言送信から外し、実行しない。
    /// </summary>
    public abstract bool IsEnabled { get; }

    /// <summary>
    /// functionDeclarations に載せる JSON オブジェクト文字列。宣言を持たない機能は空文字。
    /// </summary>
    public abstract string BuildDeclarationJson();

    /// <summary>
    /// 宣言引数のキー（引数の正規化に使う）。
    /// </summary>
    public virtual IReadOnlyList<string> ArgumentKeys
    {
        // Features without arguments share one empty array instead of allocating a new one.
        get { return System.Array.Empty<string>(); }
    }

    /// <summary>
    /// 送信直前に挿入するフェーズヒント（モデルが状況に合わせた具体案を返しやすくする）。
    /// </summary>
    public virtual string BuildUsageHint()
    {
        return string.Empty;
    }

    /// <summary>
    /// 実行例外時に送り返す functionResponses.response。
    /// </summary>
    public virtual string BuildDefaultResponseJson()
    {
        // A fixed error object used whenever a feature's execution throws; overrides can supply a
        // feature-specific one.
        return "{\"result\":\"error\",\"message\":\"unknown function\"}";
    }

    /// <summary>
    /// 機能固有の処理。Unity API はコンテキスト経由でメインスレッドへ。
    /// </summary>
    public abstract Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call);
}

/// <summary>
/// 正規化済みの 1 回の functionCall。
/// </summary>
public sealed class AssistantFunctionCall
{
    /// <summary>
    /// Id and Name start as empty strings and Args as an empty dictionary, so a partly filled call
    /// needs no null checks.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Dictionary<string, string> Args { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// 機能側が設定する functionResponses.response の JSON。
    /// </summary>
    public string ResponseJson { get; set; }
}

/// <summary>
/// 機能本体が依存するアプリ側コンポーネントの解決と、メインスレッド境界。
/// </summary>
public sealed class AssistantFunctionContext
{
    /// <summary>
    /// Resolvers are stored as delegates, so each component is looked up again on every Resolve
    /// call and may come back null.
    /// </summary>
    private readonly System.Func<PosePhotoController> _resolvePose;
    private readonly System.Func<DanceController> _resolveDance;
    private readonly System.Func<VrmExpressionController> _resolveExpression;
    private readonly System.Func<AivisSpeechPlayer> _resolveAivis;
    private readonly System.Action<string> _scheduleQueryToolSpeechFallback;
    private readonly System.Action<System.Action> _enqueueMain;
    private readonly System.Func<System.Action, Task> _runOnMainThreadAsync;

    public AssistantFunctionContext(
        MonoBehaviour host,
        System.Func<PosePhotoController> resolvePose,
        System.Func<DanceController> resolveDance,
        System.Func<VrmExpressionController> resolveExpression,
        System.Func<AivisSpeechPlayer> resolveAivis,
        System.Action<string> scheduleQueryToolSpeechFallback,
        System.Action<System.Action> enqueueMain,
        System.Func<System.Action, Task> runOnMainThreadAsync)
    {
        // No argument is checked; any delegate, and the host, may be null.
        Host = host;
        _resolvePose = resolvePose;
        _resolveDance = resolveDance;
        _resolveExpression = resolveExpression;
        _resolveAivis = resolveAivis;
        _scheduleQueryToolSpeechFallback = scheduleQueryToolSpeechFallback;
        _enqueueMain = enqueueMain;
        _runOnMainThreadAsync = runOnMainThreadAsync;
    }

    public MonoBehaviour Host { get; }

    public PosePhotoController ResolvePosePhotoController()
    {
        // A missing delegate yields null, as does a resolver that finds nothing, so callers must
        // check the result.
        return _resolvePose?.Invoke();
    }

    public DanceController ResolveDanceController()
    {
        return _resolveDance?.Invoke();
    }

    public VrmExpressionController ResolveExpressionController()
    {
        return _resolveExpression?.Invoke();
    }

    public AivisSpeechPlayer ResolveAivisSpeechPlayer()
    {
        return _resolveAivis?.Invoke();
    }

    /// <summary>
    /// モデルの functionResponse に読み上げテキストが無いとき、短い補完を試す（QueryAssistant 用）。
    /// </summary>
    public void ScheduleQueryToolSpeechFallback(string phrase)
    {
        // Does nothing when no fallback delegate was supplied.
        _scheduleQueryToolSpeechFallback?.Invoke(phrase);
    }

    /// <summary>
    /// 表情・ポーズ等に追従する短いブリッジ音声をメインスレッドで読み上げキューへ積む。
    /// </summary>
    public void SpeakBridgePhrase(string phrase)
    {
        // Blank or whitespace-only phrases are dropped before anything is queued.
        if (string.IsNullOrWhiteSpace(phrase))
        {
            return;
        }

        // The phrase is trimmed on the calling thread and captured by the closure; the player is
        // resolved only when the action runs, so the phrase is dropped if no player exists at that
        // moment.
        var trimmed = phrase.Trim();
        EnqueueMain(() =>
        {
            var aivis = ResolveAivisSpeechPlayer();
            if (aivis != null)
            {
                aivis.EnqueueSentence(trimmed);
            }
        });
    }

    /// <summary>
    /// GameObject.SetActive・UI 等 Unity API をメインスレッドで実行する。
    /// </summary>
    public void EnqueueMain(System.Action action)
    {
        // Without a delegate the action is never run.
        _enqueueMain?.Invoke(action);
    }

    public Task RunOnMainThreadAsync(System.Action action)
    {
        // With no delegate this returns an already completed task without running the action, so
        // awaiting callers do not hang, but the work is skipped.
        if (_runOnMainThreadAsync == null)
        {
            return Task.CompletedTask;
        }
        return _runOnMainThreadAsync(action);
    }
}
