/*
 * Receives tool-call messages from a live conversation connection, turns them into
 * AssistantFunctionCall objects, runs each through an AssistantFunctionRegistry and sends back one
 * combined tool response. Bind must supply the connection check, the main-thread queue and the
 * send delegate; without them, logs are dropped and no response is sent. The registry is built
 * lazily on first use. Building it attaches timer and battery services to the same GameObject and
 * pairs each function with an enable predicate over the inspector toggles and
 * AssistantFunctionSettingsStore. Parsing happens on the caller's thread, logging goes through the
 * main-thread queue, and calls in a batch run one after another, with a delayed bridge phrase for
 * slow lookups.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Looks up its pose, dance, expression and speech components on its own GameObject with
/// GetComponent, so those are expected there unless they are assigned in the inspector.
/// </summary>
public sealed class AssistantFunctionHost : MonoBehaviour
{
    /// <summary>
    /// How long to wait before speaking a bridge phrase: 0.6 s rounds to 600 ms in
    /// SpeakBridgePhraseAfterDelayAsync, so a tool that finishes sooner never triggers the phrase.
    /// </summary>
    private const float BridgePhraseDelaySeconds = 0.6f;

    [Header("Function Calling")]
    [Tooltip("ON: 「ポーズして」で start_pose_mode を呼び出す")]
    [SerializeField] private bool enablePoseFunctionCalling = true;
    [Tooltip("ON: 「〜ダンス踊って」で play_dance を呼び出す")]
    [SerializeField] private bool enableDanceFunctionCalling = true;
    [Tooltip("ON: 会話の感情に合わせて set_expression を呼び出す")]
    [SerializeField] private bool enableExpressionFunctionCalling = true;
    [Tooltip("ON: 「相談したい」「作業中」等で set_situation_mode を呼び出す")]
    [SerializeField] private bool enableSituationModeFunctionCalling = true;
    [Tooltip("ON: 「テストを実行して」で run_test（デバッグ用）。通常は OFF")]
    [SerializeField] private bool enableRunTestFunctionCalling;
    [Tooltip("ON: 「〇分後に」「タイマー」等で start_timer を呼び出す")]
    [SerializeField] private bool enableTimerFunctionCalling = true;
    [Tooltip("ON: lookup_wikipedia（日本語 Wikipedia 調べもの）を呼び出す")]
    [SerializeField] private bool enableWebSearchFunctionCalling = true;
    [Tooltip("ON: launch_app（許可リスト）と open_web_search（ブラウザで開く）を呼び出す")]
    [SerializeField] private bool enableLauncherFunctionCalling = true;
    [Tooltip("launch_app で起動できるデスクトップアプリ（追加・削除可）。mac / Windows の起動先を各行で指定。空ならコード既定を使う")]
    [SerializeField] private List<LauncherAppEntry> launcherApps = AllowedAppCatalog.CreateDefaultLauncherApps();
    [Tooltip("launch_app で開けるサイト（名前→URL）。id を AI に渡す。任意 URL は不可")]
    [SerializeField] private List<LauncherBookmark> launcherBookmarks = new List<LauncherBookmark>
    {
        new LauncherBookmark { id = "note", displayName = "ノート", aliases = "ノート,note.com", url = "https://note.com" },
        new LauncherBookmark { id = "yahoo_news", displayName = "Yahooニュース", aliases = "Yahooニュース,yahooニュース,yahoo news", url = "https://news.yahoo.co.jp/topics" }
    };
    [Tooltip("ON: 「バッテリー」「電池残量」等で get_battery_status を呼び出す")]
    [SerializeField] private bool enableBatteryFunctionCalling = true;
    [Tooltip("ON: 「天気」「天気予報」等で get_weather_forecast を呼び出す（日本国内）")]
    [SerializeField] private bool enableWeatherFunctionCalling = true;
    [Tooltip("ON: 「ニュース」「国際ニュース」等で get_yahoo_news を呼び出す")]
    [SerializeField] private bool enableYahooNewsFunctionCalling = true;
    [Tooltip("ON: PC／マウス／キーボードの残量がしきい値以下ならアバターが声で知らせる")]
    [SerializeField] private bool enableBatteryMonitor = true;
    [Tooltip("ON: 「再生して」「次の曲」「音量上げて」等で control_media を呼び出す")]
    [SerializeField] private bool enableMediaFunctionCalling = true;
		[Tooltip("アプリ終了（quit_app）の Function Calling を有効にする")]
		[SerializeField] private bool enableQuitFunctionCalling = true;
    [Tooltip("ON: 「ミュート」「ミュートして」等で mute_microphone を呼び出す")]
    [SerializeField] private bool enableMuteFunctionCalling = true;

    /// <summary>
    /// These may be left empty in the inspector: ResolveControllerReferences and the context
    /// getters fill them from the same GameObject, and the speech player can also be found anywhere
    /// in the scene.
    /// </summary>
    [SerializeField] private PosePhotoController posePhotoController;
    [SerializeField] private DanceController danceController;
    [SerializeField] private VrmExpressionController expressionController;
    [SerializeField] private AivisSpeechPlayer aivisSpeechPlayer;

    /// <summary>
    /// Built lazily by EnsureFunctionRegistry and cleared by InvalidateFunctionRegistry; every
    /// method here that reads it calls EnsureFunctionRegistry first.
    /// </summary>
    private AssistantFunctionRegistry _functionRegistry;
    /// <summary>
    /// Found on, or added to, this GameObject while the registry is built; the timer and battery
    /// functions reach these services through lambdas, so they see the current reference.
    /// </summary>
    private OneShotTimerService _oneShotTimerService;
    private BatteryMonitorService _batteryMonitorService;
    /// <summary>
    /// Delegates supplied by Bind; any of them may be null, and EnqueueMain, RunOnMainThreadAsync
    /// and SendToolResponseAsync turn a missing delegate into a no-op.
    /// </summary>
    private Func<bool> _isConnected;
    private Action<Action> _enqueueMain;
    private Func<Action, Task> _runOnMainThreadAsync;
    private Func<string, Task> _sendRawJsonAsync;

    /// <summary>
    /// Reading this property builds the registry, so it can add the timer and battery components as
    /// a side effect.
    /// </summary>
    public bool IsEnabled =>
        EnsureFunctionRegistry().HasAnyEnabled();

    public void Bind(
        Func<bool> isConnected,
        Action<Action> enqueueMain,
        Func<Action, Task> runOnMainThreadAsync,
        Func<string, Task> sendRawJsonAsync)
    {
        // A null connection check becomes an always-false lambda, so responses are quietly not
        // sent instead of throwing.
        _isConnected = isConnected ?? (() => false);
        _enqueueMain = enqueueMain;
        _runOnMainThreadAsync = runOnMainThreadAsync;
        _sendRawJsonAsync = sendRawJsonAsync;
    }

    private void Awake()
    {
        // Resolving first means the speech player found here is the one bound to the battery
        // service when the registry is built.
        ResolveControllerReferences();
        EnsureFunctionRegistry();
    }

    private void Update()
    {
        // Copies the toggle every frame, so changing enableBatteryMonitor in the inspector takes
        // effect without rebuilding the registry.
        if (_batteryMonitorService != null)
            _batteryMonitorService.MonitorEnabled = enableBatteryMonitor;
    }

    /// <summary>Inspector で ON/OFF を変えたあとにツール一覧を再集計する。</summary>
    public void InvalidateFunctionRegistry() => _functionRegistry = null;

    /// <summary>
    /// Delegates to the registry after making sure it exists; which tools appear is decided by the
    /// registry from the predicates registered below.
    /// </summary>
    public string BuildToolsJsonFragment()
    {
        EnsureFunctionRegistry();
        return _functionRegistry.BuildToolsJsonFragment();
    }

    /// <summary>
    /// Same lazy-build pattern as BuildToolsJsonFragment, returning the registry's usage-hint text.
    /// </summary>
    public string BuildUsageHintsAppendix()
    {
        EnsureFunctionRegistry();
        return _functionRegistry.BuildUsageHintsAppendix();
    }

    /// <summary>
    /// Entry point for a raw toolCall message. Parsing runs synchronously on the calling thread,
    /// logs go through the main-thread queue, and execution starts without being awaited, so the
    /// caller returns at once.
    /// </summary>
    public void HandleToolCallMessage(string json)
    {
        var calls = ExtractFunctionCalls(json);
        EnqueueMain(() =>
        {
            // Logs the parsed names and arguments when parsing worked; otherwise it logs the raw
            // message collapsed to one line of at most 800 characters.
            if (calls.Count > 0)
                Debug.Log($"<color=cyan>AssistantFunctionHost: toolCall 受信 → {FormatFunctionCallsForLog(calls)}</color>");
            else
                Debug.Log($"<color=cyan>AssistantFunctionHost: toolCall 受信 → {CollapseForLog(json, 800)}</color>");
        });

        // A message with no usable calls gets no toolResponse at all.
        if (calls.Count == 0)
        {
            EnqueueMain(() =>
                Debug.LogWarning("AssistantFunctionHost: toolCall を受信しましたが functionCalls の解析に失敗しました。"));
            return;
        }

        // Discarding the task is acceptable because ProcessToolCallsAsync catches and logs its own
        // exceptions.
        _ = ProcessToolCallsAsync(calls);
    }

    /// <summary>
    /// Fills only controller fields that are still null, from this GameObject; the speech player
    /// falls back to a scene-wide search.
    /// </summary>
    private void ResolveControllerReferences()
    {
        if (posePhotoController == null)
            posePhotoController = GetComponent<PosePhotoController>();
        if (danceController == null)
            danceController = GetComponent<DanceController>();
        if (expressionController == null)
            expressionController = GetComponent<VrmExpressionController>();
        if (aivisSpeechPlayer == null)
            aivisSpeechPlayer = GetComponent<AivisSpeechPlayer>();
        if (aivisSpeechPlayer == null)
            aivisSpeechPlayer = FindAnyObjectByType<AivisSpeechPlayer>();
    }

    private AssistantFunctionRegistry EnsureFunctionRegistry()
    {
        // Once built, the registry is reused until InvalidateFunctionRegistry clears it.
        if (_functionRegistry != null)
            return _functionRegistry;

        ResolveControllerReferences();
        // Reuses an existing component before adding one, so rebuilding the registry does not
        // stack duplicate services.
        if (_oneShotTimerService == null)
        {
            _oneShotTimerService = GetComponent<OneShotTimerService>();
            if (_oneShotTimerService == null)
                _oneShotTimerService = gameObject.AddComponent<OneShotTimerService>();
        }
        if (_batteryMonitorService == null)
        {
            _batteryMonitorService = GetComponent<BatteryMonitorService>();
            if (_batteryMonitorService == null)
                _batteryMonitorService = gameObject.AddComponent<BatteryMonitorService>();
        }
        _batteryMonitorService.MonitorEnabled = enableBatteryMonitor;
        // Binds the speech player resolved above, which may still be null if none exists in the
        // scene.
        _batteryMonitorService.BindSpeechPlayer(aivisSpeechPlayer);
        // Each function gets a predicate lambda. Most combine an inspector toggle with
        // AssistantFunctionSettingsStore, and because they are lambdas, the values are read each
        // time the predicate is invoked.
        _functionRegistry = new AssistantFunctionRegistry();
        _functionRegistry.Register(new StartPoseModeFunction(() =>
            enablePoseFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Pose)));
        // run_test depends only on its inspector toggle, not on the settings store.
        _functionRegistry.Register(new RunTestFunction(() => enableRunTestFunctionCalling));
        _functionRegistry.Register(new PlayDanceFunction(() =>
            enableDanceFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Dance)));
        // stop_activity is enabled if pose or dance is enabled (each with its settings-store
        // check) or if media control is enabled.
        _functionRegistry.Register(new StopActivityFunction(() =>
            (enablePoseFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Pose))
            || (enableDanceFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Dance))
            || enableMediaFunctionCalling));
        _functionRegistry.Register(new SetExpressionFunction(() =>
            enableExpressionFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Expression)));
        _functionRegistry.Register(new SetSituationModeFunction(() =>
            enableSituationModeFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.SituationMode)));
        // One shared predicate keeps the start, list and cancel timer functions enabled or
        // disabled together.
        Func<bool> timerEnabled = () =>
            enableTimerFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Timer);
        _functionRegistry.Register(new StartTimerFunction(timerEnabled, () => _oneShotTimerService));
        _functionRegistry.Register(new ListTimersFunction(timerEnabled, () => _oneShotTimerService));
        _functionRegistry.Register(new CancelTimerFunction(timerEnabled, () => _oneShotTimerService));
        _functionRegistry.Register(new AddTodoFunction(() => AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Todo)));
        _functionRegistry.Register(new ListTodosFunction(() => AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Todo)));
        _functionRegistry.Register(new CompleteTodoFunction(() => AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Todo)));
        _functionRegistry.Register(new RemoveTodoFunction(() => AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Todo)));
        // launch_app checks the LaunchApp feature, while open_web_search below reuses the same
        // launcher toggle but checks BrowserOpen, so the two can be switched separately in
        // settings.
        _functionRegistry.Register(new LaunchAppFunction(
            () => enableLauncherFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.LaunchApp),
            () => launcherApps,
            () => launcherBookmarks));
        _functionRegistry.Register(new LookupWikipediaFunction(() =>
            enableWebSearchFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.WebSearch)));
        _functionRegistry.Register(new OpenWebSearchFunction(() =>
            enableLauncherFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.BrowserOpen)));
        // Battery status reads only its inspector toggle and queries the same
        // BatteryMonitorService that was bound to the speech player above.
        _functionRegistry.Register(new GetBatteryStatusFunction(
            () => enableBatteryFunctionCalling,
            () => _batteryMonitorService));
        _functionRegistry.Register(new GetWeatherForecastFunction(() =>
            enableWeatherFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Weather)));
        _functionRegistry.Register(new GetYahooNewsFunction(() =>
            enableYahooNewsFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.News)));
        _functionRegistry.Register(new OpenYahooNewsArticleFunction(() =>
            enableYahooNewsFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.News)));
        // Media control, speech volume and quit depend only on inspector toggles.
        _functionRegistry.Register(new ControlMediaFunction(() => enableMediaFunctionCalling));
        _functionRegistry.Register(new ControlSpeechVolumeFunction(() => enableMediaFunctionCalling));
			_functionRegistry.Register(new QuitAppFunction(() => enableQuitFunctionCalling));
        _functionRegistry.Register(new MuteMicrophoneFunction(() =>
            enableMuteFunctionCalling && AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Mute)));
        return _functionRegistry;
    }

    /// <summary>
    /// Bundles lazy getters and callbacks for the functions; each getter re-resolves its controller
    /// if it is null at call time, so a controller added after startup is still found.
    /// </summary>
    private AssistantFunctionContext CreateFunctionContext() =>
        new AssistantFunctionContext(
            this,
            () =>
            {
                if (posePhotoController == null)
                    posePhotoController = GetComponent<PosePhotoController>();
                return posePhotoController;
            },
            () =>
            {
                if (danceController == null)
                    danceController = GetComponent<DanceController>();
                return danceController;
            },
            () =>
            {
                if (expressionController == null)
                    expressionController = GetComponent<VrmExpressionController>();
                return expressionController;
        },
        () =>
        {
            if (aivisSpeechPlayer == null)
                aivisSpeechPlayer = GetComponent<AivisSpeechPlayer>();
            if (aivisSpeechPlayer == null)
                aivisSpeechPlayer = FindAnyObjectByType<AivisSpeechPlayer>();
            return aivisSpeechPlayer;
        },
        phrase => EnqueueMain(() =>
        {
            // Fallback speech callback: it runs on the main thread, finds the voice controller
            // through Instance or a scene search, and does nothing if none exists.
            var voice = LiveVoiceConversationController.Instance;
            if (voice == null)
                voice = FindAnyObjectByType<LiveVoiceConversationController>();
            if (voice != null)
                voice.ScheduleQueryToolSpeechFallback(phrase);
        }),
            EnqueueMain,
            RunOnMainThreadAsync);

    /// <summary>
    /// Runs one batch: it resolves the registry and context once, marks conflicting media calls,
    /// executes calls strictly in order, then sends one response holding every call's result. Any
    /// exception ends the batch early and is logged, and no response is sent for that batch.
    /// </summary>
    private async Task ProcessToolCallsAsync(List<AssistantFunctionCall> calls)
    {
        try
        {
            EnsureFunctionRegistry();
            var ctx = CreateFunctionContext();

            // Must run before the loop so that skipped control_media calls already carry their
            // ResponseJson when the loop reaches them.
            SuppressConflictingMediaCallsWithDance(calls);

            foreach (var call in calls)
            {
                if (call.Name == "start_timer")
                    Debug.Log($"<color=cyan>AssistantFunctionHost: start_timer をディスパッチ id={call.Id} args={FormatFunctionCallArgsForLog(call)}</color>");

                // Unknown names and disabled functions are handled alike: an error result is
                // recorded, so the response still answers that id.
                if (!_functionRegistry.TryGet(call.Name, out var function) || !function.IsEnabled)
                {
                    call.ResponseJson = "{\"result\":\"error\",\"message\":\"unknown function\"}";
                    var unknownName = call.Name;
                    EnqueueMain(() =>
                        Debug.LogWarning($"AssistantFunctionHost: 未知の関数 '{unknownName}' が呼び出されました。"));
                    continue;
                }

                // A control_media call already marked skipped by
                // SuppressConflictingMediaCallsWithDance is not executed, but its skipped result
                // is still sent.
                if (!string.IsNullOrEmpty(call.ResponseJson)
                    && call.Name == "control_media"
                    && call.ResponseJson.IndexOf("\"skipped\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                // Only the lookup tools listed in BuildBridgePhrase get a phrase; for the others,
                // no token source or delay task is created.
                var bridge = BuildBridgePhrase(call);
                // Disposed at the end of each iteration, after the finally block below has
                // cancelled it and awaited the delay task.
                using var bridgeDelayCts = string.IsNullOrEmpty(bridge) ? null : new CancellationTokenSource();
                var bridgeDelayTask = bridgeDelayCts == null
                    ? Task.CompletedTask
                    : SpeakBridgePhraseAfterDelayAsync(ctx, bridge, call.Name, bridgeDelayCts.Token);
                try
                {
                    // Awaited before the next call, so calls in a batch never overlap.
                    await function.ExecuteAsync(ctx, call);
                }
                finally
                {
                    if (bridgeDelayCts != null)
                    {
                        // Cancelling after execution means the bridge is spoken only if the
                        // function ran longer than the delay; awaiting the delay task afterwards
                        // keeps it from outliving its token source.
                        bridgeDelayCts.Cancel();
                        try
                        {
                            await bridgeDelayTask;
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                }
            }

            await SendToolResponseAsync(calls);
        }
        catch (Exception e)
        {
            EnqueueMain(() =>
                Debug.LogError($"AssistantFunctionHost: toolCall 処理中にエラー: {e.Message}"));
        }
    }

    /// <summary>
    /// Maps tool names to the phrase spoken while waiting, where null means no phrase and no delay;
    /// news and weather get fixed phrases, while lookup_wikipedia and open_web_search build theirs
    /// from their arguments.
    /// </summary>
    private static string BuildBridgePhrase(AssistantFunctionCall call)
    {
        if (call == null || string.IsNullOrEmpty(call.Name))
            return null;

        if (call.Name == "get_yahoo_news")
            return "ちょっと待ってね。ニュースを調べるね。";
        if (call.Name == "get_weather_forecast")
            return "ちょっと待ってね。天気を調べるね。";
        if (call.Name == "lookup_wikipedia")
            return BuildWikipediaLookupBridgePhrase(call);
        if (call.Name == "open_web_search")
            return BuildWebSearchBridgePhrase(call);

        return null;
    }

    /// <summary>
    /// Speaks the phrase through the context only after the delay has elapsed uncancelled;
    /// cancellation during the wait ends quietly.
    /// </summary>
    private static async Task SpeakBridgePhraseAfterDelayAsync(
        AssistantFunctionContext ctx,
        string bridge,
        string toolName,
        CancellationToken cancellationToken)
    {
        try
        {
            // 0.6 × 1000 rounds to 600 ms; Max keeps the delay from going negative.
            var delayMs = Mathf.Max(0, Mathf.RoundToInt(BridgePhraseDelaySeconds * 1000f));
            await Task.Delay(delayMs, cancellationToken);
            // Checks cancellation again in case the function finished just as the delay expired.
            if (cancellationToken.IsCancellationRequested || string.IsNullOrEmpty(bridge))
                return;

            ctx.SpeakBridgePhrase(bridge);
            Debug.Log($"<color=cyan>AssistantFunctionHost: 遅延場つなぎ発話 → {bridge} (tool={toolName})</color>");
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Uses the trimmed query, cut to 24 characters, as the label, or a generic browser phrase when
    /// the query is missing or blank.
    /// </summary>
    private static string BuildWebSearchBridgePhrase(AssistantFunctionCall call)
    {
        if (call.Args != null
            && call.Args.TryGetValue("query", out var query)
            && !string.IsNullOrWhiteSpace(query))
        {
            return TruncateBridgeLabel(query.Trim()) + "を開くね。";
        }

        return "ブラウザを開くね。";
    }

    /// <summary>
    /// Returns null when WikipediaLookupRecentCache already holds a fresh result for the same
    /// normalized query, focus and section, so a cached lookup gets no waiting phrase. Otherwise
    /// focus takes precedence over section, and section over the bare query.
    /// </summary>
    private static string BuildWikipediaLookupBridgePhrase(AssistantFunctionCall call)
    {
        string query = null;
        string focus = null;
        string section = null;
        if (call.Args != null)
        {
            call.Args.TryGetValue("query", out query);
            call.Args.TryGetValue("focus", out focus);
            call.Args.TryGetValue("section", out section);
        }

        var queryNorm = WikipediaLookupRecentCache.NormalizeQuery(query);
        var focusNorm = WikipediaLookupRecentCache.NormalizeOptional(focus);
        var sectionNorm = WikipediaLookupRecentCache.NormalizeOptional(section);
        if (WikipediaLookupRecentCache.HasFresh(queryNorm, focusNorm, sectionNorm))
            return null;

        if (!string.IsNullOrEmpty(focusNorm))
            return TruncateBridgeLabel(queryNorm) + "の" + TruncateBridgeLabel(focusNorm) + "について調べますね。";
        if (!string.IsNullOrEmpty(sectionNorm))
            return TruncateBridgeLabel(queryNorm) + "の" + TruncateBridgeLabel(sectionNorm) + "について調べますね。";
        if (!string.IsNullOrEmpty(queryNorm))
            return TruncateBridgeLabel(queryNorm) + "について調べますね。";
        return "調べますね。";
    }

    /// <summary>
    /// Caps a label at 24 characters: a 30-character query becomes its first 24 characters plus an
    /// ellipsis, while a 24-character one is returned unchanged.
    /// </summary>
    private static string TruncateBridgeLabel(string label)
    {
        if (string.IsNullOrEmpty(label))
            return label;
        const int max = 24;
        if (label.Length <= max)
            return label;
        return label.Substring(0, max) + "…";
    }

    /// <summary>
    /// When a batch contains play_dance, any control_media call whose action parses as Play or None
    /// is pre-answered with a skipped result so it is not executed. Other actions, and actions that
    /// fail to parse, are left to run.
    /// </summary>
    private static void SuppressConflictingMediaCallsWithDance(List<AssistantFunctionCall> calls)
    {
        if (calls == null || calls.Count == 0)
            return;

        var hasPlayDance = false;
        for (var i = 0; i < calls.Count; i++)
        {
            if (calls[i]?.Name == "play_dance")
            {
                hasPlayDance = true;
                break;
            }
        }

        if (!hasPlayDance)
            return;

        for (var i = 0; i < calls.Count; i++)
        {
            var call = calls[i];
            if (call == null || call.Name != "control_media")
                continue;
            call.Args.TryGetValue("action", out var actionRaw);
            if (!MediaActionParse.TryParse(actionRaw, out var action))
                continue;
            if (action != MediaAction.Play && action != MediaAction.None)
                continue;

            call.ResponseJson =
                "{\"result\":\"skipped\",\"message\":\"play_dance handles dance BGM; control_media play was ignored\"}";
            Debug.Log(
                $"<color=yellow>AssistantFunctionHost: play_dance 同一バッチのため control_media({MediaActionParse.ToWireString(action)}) を抑止 id={call.Id}</color>");
        }
    }

    /// <summary>
    /// Serializes every call into one toolResponse message, with an id, name and response entry per
    /// call. Nothing is sent when the list is empty, the connection check is false or no send
    /// delegate was bound.
    /// </summary>
    private async Task SendToolResponseAsync(List<AssistantFunctionCall> calls)
    {
        if (calls == null || calls.Count == 0)
            return;
        if (_isConnected == null || !_isConnected())
            return;
        if (_sendRawJsonAsync == null)
            return;

        EnsureFunctionRegistry();

        var sb = new StringBuilder(256);
        sb.Append("{\"toolResponse\":{\"functionResponses\":[");
        for (var i = 0; i < calls.Count; i++)
        {
            var call = calls[i];
            if (i > 0)
                sb.Append(',');
            sb.Append("{\"id\":\"").Append(GeminiLiveJsonUtil.EscapeJsonString(call.Id)).Append('"');
            sb.Append(",\"name\":\"").Append(GeminiLiveJsonUtil.EscapeJsonString(call.Name)).Append('"');
            // ResponseJson is inserted verbatim as the response value, so it must already be valid
            // JSON; calls without a result get the registry's default for that name.
            sb.Append(",\"response\":")
                .Append(call.ResponseJson ?? _functionRegistry.GetDefaultResponseJson(call.Name))
                .Append('}');
        }

        sb.Append("]}}");

        var payload = sb.ToString();
        // The outgoing payload is logged, cut to 500 characters, only when IsEnabled is true.
        if (IsEnabled)
            EnqueueMain(() =>
                Debug.Log($"<color=cyan>AssistantFunctionHost: toolResponse 送信 → {CollapseForLog(payload, 500)}</color>"));

        await _sendRawJsonAsync(payload);
        // After sending, the voice controller is told on the main thread that the response went
        // out.
        EnqueueMain(() =>
        {
            Debug.Log("<color=cyan>AssistantFunctionHost: toolResponse を送信しました</color>");
            var voice = LiveVoiceConversationController.Instance;
            if (voice == null)
                voice = FindAnyObjectByType<LiveVoiceConversationController>();
            voice?.NotifyToolResponseSent();
        });
    }

    /// <summary>
    /// Finds the first "args" key in the call object, then the '{' after it, and counts brace depth
    /// to reach the matching '}'. Only keys declared by some registered function are extracted,
    /// each tried as a number, then a boolean, then a string; the first non-empty match wins and
    /// empty values are dropped.
    /// </summary>
    private Dictionary<string, string> ExtractFunctionArgs(string objectJson)
    {
        var result = new Dictionary<string, string>();
        var argsKeyIndex = objectJson.IndexOf("\"args\"", StringComparison.OrdinalIgnoreCase);
        if (argsKeyIndex < 0)
            return result;

        var openBrace = objectJson.IndexOf('{', argsKeyIndex);
        if (openBrace < 0)
            return result;

        // Example: for {"a":{"b":1}}, depth goes 1, then 2, back to 1, and reaches 0 at the last
        // brace, which is taken as the end.
        var depth = 0;
        var closeBrace = -1;
        for (var i = openBrace; i < objectJson.Length; i++)
        {
            var ch = objectJson[i];
            if (ch == '{')
                depth++;
            else if (ch == '}')
            {
                depth--;
                if (depth == 0)
                {
                    closeBrace = i;
                    break;
                }
            }
        }

        // An args object that is never closed yields an empty dictionary.
        if (closeBrace < 0)
            return result;

        var argsObject = objectJson.Substring(openBrace, closeBrace - openBrace + 1);
        EnsureFunctionRegistry();
        foreach (var key in _functionRegistry.CollectArgumentKeys())
        {
            var numberValue = GeminiLiveJsonUtil.TryExtractJsonNumberField(argsObject, key);
            if (!string.IsNullOrEmpty(numberValue))
            {
                result[key] = numberValue;
                continue;
            }

            var boolValue = GeminiLiveJsonUtil.TryExtractJsonBoolField(argsObject, key);
            if (!string.IsNullOrEmpty(boolValue))
            {
                result[key] = boolValue;
                continue;
            }

            var stringValue = GeminiLiveJsonUtil.TryExtractJsonStringField(argsObject, key);
            if (!string.IsNullOrEmpty(stringValue))
                result[key] = stringValue;
        }

        return result;
    }

    /// <summary>
    /// Finds the "functionCalls" key, splits the array after it into objects, and builds one
    /// AssistantFunctionCall per object that has a name; objects without a name are dropped, and a
    /// missing id becomes an empty string.
    /// </summary>
    private List<AssistantFunctionCall> ExtractFunctionCalls(string json)
    {
        var calls = new List<AssistantFunctionCall>();
        var functionCallsIndex = json.IndexOf("\"functionCalls\"", StringComparison.OrdinalIgnoreCase);
        if (functionCallsIndex < 0)
            return calls;

        var arrayStart = json.IndexOf('[', functionCallsIndex);
        if (arrayStart < 0)
            return calls;

        foreach (var objectJson in ExtractTopLevelObjectsInArray(json, arrayStart))
        {
            var name = GeminiLiveJsonUtil.TryExtractJsonStringField(objectJson, "name");
            if (string.IsNullOrEmpty(name))
                continue;

            var id = GeminiLiveJsonUtil.TryExtractJsonStringField(objectJson, "id") ?? string.Empty;
            calls.Add(new AssistantFunctionCall
            {
                Id = id,
                Name = name,
                Args = ExtractFunctionArgs(objectJson)
            });
        }

        return calls;
    }

    /// <summary>
    /// Walks the array from just after '[', skipping whitespace, commas and other non-object
    /// characters, and copies out each balanced {...} block, stopping at a ']' between elements or
    /// at the end of the string. Example: [{"a":{"b":1}}, {"c":2}] yields two strings; an object
    /// left unclosed at the end is not added.
    /// </summary>
    private static List<string> ExtractTopLevelObjectsInArray(string json, int arrayStartIndex)
    {
        var results = new List<string>();
        var pos = arrayStartIndex + 1;

        while (pos < json.Length)
        {
            while (pos < json.Length && char.IsWhiteSpace(json[pos]))
                pos++;

            if (pos >= json.Length || json[pos] == ']')
                break;

            if (json[pos] != '{')
            {
                pos++;
                continue;
            }

            var depth = 0;
            var start = pos;
            for (; pos < json.Length; pos++)
            {
                var ch = json[pos];
                if (ch == '{')
                    depth++;
                else if (ch == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        results.Add(json.Substring(start, pos - start + 1));
                        pos++;
                        break;
                    }
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Without a bound queue the action is dropped, so logs and main-thread work do not happen
    /// before Bind.
    /// </summary>
    private void EnqueueMain(Action action)
    {
        _enqueueMain?.Invoke(action);
    }

    /// <summary>
    /// Without a bound runner this completes at once, and the action is never run.
    /// </summary>
    private Task RunOnMainThreadAsync(Action action) =>
        _runOnMainThreadAsync == null ? Task.CompletedTask : _runOnMainThreadAsync(action);

    /// <summary>
    /// Produces name(key=value, ...) entries joined by " | ", skipping nameless calls; an empty
    /// result gives the placeholder string.
    /// </summary>
    private static string FormatFunctionCallsForLog(List<AssistantFunctionCall> calls)
    {
        if (calls == null || calls.Count == 0)
            return "(なし)";

        var parts = new List<string>(calls.Count);
        foreach (var call in calls)
        {
            if (call == null || string.IsNullOrEmpty(call.Name))
                continue;

            var args = FormatFunctionCallArgsForLog(call);
            parts.Add(string.IsNullOrEmpty(args)
                ? call.Name
                : $"{call.Name}({args})");
        }

        return parts.Count == 0 ? "(なし)" : string.Join(" | ", parts);
    }

    private static string FormatFunctionCallArgsForLog(AssistantFunctionCall call)
    {
        if (call?.Args == null || call.Args.Count == 0)
            return string.Empty;

        var parts = new List<string>(call.Args.Count);
        foreach (var kv in call.Args)
            parts.Add($"{kv.Key}={kv.Value}");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Collapses each run of whitespace, including newlines, into one space, trims, and cuts the
    /// result to maxLength followed by "..."; for example, "a\n\n  b" becomes "a b".
    /// </summary>
    private static string CollapseForLog(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        var sb = new StringBuilder(value.Length);
        var lastSpace = false;
        foreach (var ch in value)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!lastSpace)
                {
                    sb.Append(' ');
                    lastSpace = true;
                }
                continue;
            }

            sb.Append(ch);
            lastSpace = false;
        }

        var trimmed = sb.ToString().Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed.Substring(0, maxLength) + "...";
    }
}
