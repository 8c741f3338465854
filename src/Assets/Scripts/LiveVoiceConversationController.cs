/*
 * Coordinates a spoken conversation on one Unity object: Gemini Live session events, microphone
 * PCM chunks and Aivis sentence playback meet here, and the shared state lives in the internal
 * fields below. Awake builds seven helper objects, each given this instance, and later work is
 * forwarded to them through short methods, so the helpers read and write these fields directly.
 * Start wires memory and microphone-ready events, launches the startup announcement without
 * awaiting it, then may connect. Update runs the microphone gate, the Alt+M mute key, capture
 * retry, microphone presence checks and the interrupted-stall watch each frame. OnDestroy undoes
 * the wiring and stops capture and loops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.InputSystem;

/// <summary>
/// RequireComponent makes Unity add AivisSpeechPlayer and LiveVoiceMemoryManager when this
/// component is added, so the GetComponent lookups in ResolveReferences and
/// EnsureSubsystemReferences normally find them. DisallowMultipleComponent keeps at most one
/// controller per GameObject.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(AivisSpeechPlayer))]
[RequireComponent(typeof(LiveVoiceMemoryManager))]
public class LiveVoiceConversationController : MonoBehaviour, ILiveVoiceMemoryHost
{
    /// <summary>
    /// Inspector references. ResolveReferences fills any left empty from this GameObject, and some
    /// are created with AddComponent or found anywhere in the scene when they are absent.
    /// </summary>
    [Header("コンポーネント参照")]
    [Tooltip("Gemini Live WebSocket セッション。")]
    [SerializeField] internal GeminiLiveSession geminiSession;
    [SerializeField] internal VrmExpressionController expressionController;
    [Tooltip("マイク PCM キャプチャ。")]
    [SerializeField] internal MicrophonePcmCapture microphoneCapture;
    [Tooltip("Aivis Speech による音声合成・再生。")]
    [SerializeField] internal AivisSpeechPlayer aivisPlayer;
    [Tooltip("VRM 口パク同期。")]
    [SerializeField] internal LiveVoiceLipSyncSetup lipSyncSetup;
    [Tooltip("マウス操作の検出（AI 主導トーク用）。")]
    [SerializeField] internal CursorActivityMonitor cursorActivityMonitor;

    [Header("マイク送信ガード")]
    [Tooltip("応答再生後にマイクを再開するまでの待機（秒）。0 で即再開（ユーザー発話優先）。")]
    [SerializeField] internal float postSpeechMuteDuration;


    [Tooltip("音声割り込みログ出力。監視開始・RMS/閾値・発火時のデバッグログを Console に出す。")]
    [InspectorName("音声割り込みログ出力")]
    [FormerlySerializedAs("logBargeIn")]
    [SerializeField] internal bool logPlaybackInterrupt;

    [Tooltip("AI 主導トークのログを有効にする。")]
    [SerializeField] internal bool logProactiveAi;

    [Header("サブシステム")]
    [SerializeField] internal LiveVoiceMemoryManager memoryManager;
    [Tooltip("長期記憶の読み書きを担当するコンポーネント。")]
    [SerializeField] internal CompanionMemoryManager companionMemoryManager;

    [SerializeField] internal DanceController danceController;
    [SerializeField] internal PosePhotoController posePhotoController;

    /// <summary>
    /// Session lifecycle flags shared with the helpers. _userStoppedSession stops
    /// MaintainMicrophoneStreamingRetry from restarting capture. Together with _isStarting,
    /// _isReconnecting and user mute, it also holds off the stall-watch reconnect in
    /// TickInterruptedStallWatch.
    /// </summary>
    internal bool _sessionReady;
    internal bool _isStarting;
    internal bool _isReconnecting;
    internal bool _userStoppedSession;
    internal bool _hasReceivedSetupComplete;
    internal bool _startupGreetingSent;
    internal bool _startupGreetingInFlight;
    internal bool _startupAnnounceStarted;
    internal bool _startupAnnounceCompleted;
    internal bool _startupHadAnnouncementFailure;
    /// <summary>
    /// Start sets this itself when no API key is stored or autoStartOnPlay is off, the two paths on
    /// which Start attempts no connection.
    /// </summary>
    internal bool _startupAiConnectAttemptFinished;
    /// <summary>
    /// Fixed phrases for failed startup checks and the wait limits, in seconds, for the startup
    /// readiness announcement that RunStartupReadinessAnnouncementAsync forwards to its helper.
    /// </summary>
    internal const string StartupAnnounceAiFailedPhrase = "AIに接続できません。";
    internal const string StartupAnnounceMicFailedPhrase = "マイクが見つかりません。";
    internal const string StartupAnnounceHubFailedPhrase = "ブイロイドハブに接続できません。";
    internal const float StartupAnnounceAivisInitialWaitSeconds = 25f;
    internal const float StartupAnnounceAivisAfterStartWaitSeconds = 45f;
    internal const float StartupAnnounceAivisAfterCheckWaitSeconds = 90f;
    internal const float StartupAnnounceAiWaitSeconds = 45f;
    internal const float StartupAnnounceMicWaitSeconds = 12f;
    internal const float StartupAnnounceHubWaitSeconds = 45f;
    internal const float StartupAnnounceSpeechWaitSeconds = 30f;
    internal bool _pendingReconnect;

    /// <summary>
    /// Byte count paired with _pendingMicChunks and capped by MaxPendingMicBufferBytes. Muting
    /// through SetMicrophoneMutedByUser empties that queue via ClearPendingMicChunks.
    /// </summary>
    internal int _pendingMicBytes;
    internal const int MaxPendingMicBufferBytes = 96000;
    internal bool _loggedMicBuffering;
    internal int _sentMicChunkCount;
    internal float _lastMicSendLogRealtime;
    internal bool _loggedMicBlocked;
    internal bool _isMicrophoneMutedByUser;
    /// <summary>
    /// Two separate detector instances: one for user speech during playback, the other for speech
    /// that should trigger reconnection. InitializeSpeechDetectors, run from ResolveReferences, is
    /// their setup entry point.
    /// </summary>
    internal LocalSpeechActivityDetector _playbackInterruptDetector;
    internal LocalSpeechActivityDetector _speechReconnectDetector;
    internal bool _awaitingSpeechReconnect;
    internal bool _playbackInterruptActive;
    internal bool _loggedPlaybackInterruptMonitoring;
    internal float _lastPlaybackInterruptDebugLogTime;
#pragma warning disable CS0169
    internal bool _wasInterruptContextActive;
#pragma warning restore CS0169
    /// <summary>
    /// Any positive value blocks microphone sending in ShouldSendMicrophoneToGemini, whatever the
    /// playback flags say.
    /// </summary>
    internal float _postSpeechMuteTimer;
    internal float _playbackInterruptActivatedRealtime;
    /// <summary>
    /// State for sending buffered pre-roll audio after an interrupt. Chunks that arrive meanwhile
    /// have their own queue, separate from _pendingMicChunks.
    /// </summary>
    internal bool _micChunkIncludedInPreRollFlush;
    internal bool _playbackInterruptPreRollSending;
    internal readonly Queue<byte[]> _deferredMicChunksDuringPreRoll = new Queue<byte[]>();

    /// <summary>
    /// Playback gate calibration result, restored in Awake by LoadPlaybackGateCalibration and
    /// exposed read-only through IsPlaybackGateCalibrated, PlaybackGateThresholdRms and
    /// PlaybackGateCalibratedAtUtc. The timestamp starts as an empty string.
    /// </summary>
    internal bool _isPlaybackGateCalibrated;
    internal string _playbackGateCalibratedAtUtc = string.Empty;
    internal float _playbackGateIdleNoiseP95;
    internal float _playbackGateEchoPeak;
    internal float _playbackGateThreshold;
    /// <summary>
    /// RMS samples gathered during sensitivity calibration; the first 256 are added without the
    /// list reallocating.
    /// </summary>
    internal readonly List<float> _micCalibrationRmsSamples = new List<float>(256);
    internal bool _micCalibrationInProgress;
    internal bool _startupGreetingMicCalibrationActive;
    /// <summary>
    /// Internal step of a sensitivity run, held in _micCalibrationPhase. The separate public
    /// MicEchoCalibrationUiPhase below is what listeners receive, and it adds Idle, Succeeded and
    /// Failed.
    /// </summary>
    internal enum MicCalibrationPhase
    {
        None,
        Silent,
        Echo
    }
    internal MicCalibrationPhase _micCalibrationPhase = MicCalibrationPhase.None;
    internal Coroutine _micCalibrationCoroutine;
    internal float _micCalibrationEchoPeak;
    internal int _micCalibrationEchoSampleCount;
    /// <summary>
    /// _recalibrateWhenMicReturns and _hadPhysicalMicrophone belong to
    /// DetectPhysicalMicrophonePresenceChanges, which Update runs every frame. OnApplicationFocus
    /// clears _microphonePermissionDialogShown once permission is granted, so
    /// ShowMicrophonePermissionDialogOnce can show the dialog again after a later denial.
    /// </summary>
    internal bool _micCalibrationAnnounceReconnect;
    internal bool _recalibrateWhenMicReturns;
    internal bool _hadPhysicalMicrophone;
    internal bool _microphonePermissionDialogShown;
    internal bool _micCalibrationPreviewActive;
    internal float _micCalibrationPreviewRms;
    internal float _micCalibrationIdleNoiseP95;
    /// <summary>
    /// Spoken test phrases: the first for an initial run, the second adding a reconnection notice
    /// for runs after a microphone returns, and the third announcing completion.
    /// </summary>
    internal const string MicCalibrationTestPhraseFirst = "マイクの感度を調整します。これはマイク調整用の音声です。";
    internal const string MicCalibrationTestPhraseReconnect = "マイクが再接続されました。マイクの感度を調整します。これはマイク調整用の音声です。";
    internal const string MicCalibrationCompletePhrase = "マイクの感度調整が終わりました。";
    /// <summary>
    /// Calibration limits as named: a 3-second silent phase, at most 0.06 idle RMS, an echo ratio
    /// of at least 1.15, and at least 10 samples per phase. Thresholds also carry an 8 percent echo
    /// margin, a Windows boost of 2 and a floor of 0.005 RMS.
    /// </summary>
    internal const float MicCalibrationSilentSeconds = 3f;
    internal const float MicCalibrationIdleNoiseMax = 0.06f;
    internal const float MicCalibrationEchoMinRatio = 1.15f;
    internal const int MicCalibrationMinSilentSamples = 10;
    internal const int MicCalibrationMinEchoSamples = 10;
    internal const float PlaybackGateEchoMarginRatio = 0.08f;
    internal const float WindowsMicSensitivityBoost = 2f;
    internal const float PlaybackGateThresholdFloor = 0.005f;

    /// <summary>
    /// Ambient gate refresh data: idle RMS samples, with a cap of 240 that stays under the list's
    /// preallocated 256. Adjustments are spaced by AmbientGateAdjustIntervalSeconds (5 s) from
    /// _lastAmbientAdjustRealtime and need at least 40 idle samples.
    /// </summary>
    internal readonly List<float> _ambientIdleRmsSamples = new List<float>(256);
    /// <summary>周囲ノイズだけを集めた最大 RMS（会話開始時の新規収集専用。前回値を引き継がない）。</summary>
    internal float _ambientEchoPeakObserved;
    internal const float AmbientGateAdjustIntervalSeconds = 5f;
    internal const int AmbientGateMinIdleSamples = 40;
    internal const int AmbientGateMaxIdleSamples = 240;
    internal float _lastAmbientAdjustRealtime;
    internal bool _ignoreOutputTranscription;
    internal bool _ambientGateRefreshPending;
    /// <summary>発話開始前のマイク音声を再生区間分保持するリングバッファ。</summary>
    internal MicPreRollRingBuffer _micPreRollBuffer;


    /// <summary>直近のユーザー入力文字起こし（応答遅延の計測用・参考表示）。</summary>
    internal float _lastInputTranscriptionRealtime;
    /// <summary>直近のユーザー発話終了。応答遅延の起点。</summary>
    internal float _userTurnEndedRealtime;
    /// <summary>
    /// Per-response bookkeeping: when the model first produced output, whether a reply is still
    /// awaited, and whether model output or Aivis sentences occurred in the current cycle.
    /// HasModelSpokenThisCycle exposes _modelOutputSeenThisCycle.
    /// </summary>
    internal float _firstModelOutputRealtime;
    internal bool _awaitingModelResponse;
    internal bool _modelOutputSeenThisCycle;
    internal bool _aivisEnqueuedThisCycle;
    internal int _modelOutputTranscriptionCount;
    /// <summary>直近の何らかの文字起こし受信時刻（ユーザー・モデル両方）。無操作検出に使う。</summary>
    internal float _lastAnyTranscriptionTime;
    /// <summary>
    /// _quitAfterFarewellInProgress is exposed as IsQuitInProgress. The proactive-talk state that
    /// follows holds in-flight flags with a timeout time, the running loop coroutine, and a queue
    /// of recent topics whose length avoidRecentTopicsCount (10) relates to.
    /// </summary>
    internal bool _quitAfterFarewellInProgress;
    internal bool _proactiveRequestInFlight;
    internal bool _proactiveTurnInProgress;
    internal float _proactiveInFlightTimeoutAt;
    internal Coroutine _proactiveCoroutine;
    internal string _lastProactiveTopic;
    internal readonly Queue<string> _recentProactiveTopics = new Queue<string>();
    /// <summary>
    /// The public preset-topic accessors take an index, and this array holds 12 slots, indexes 0 to
    /// 11.
    /// </summary>
    internal readonly bool[] _proactivePresetTopicEnabled = new bool[12];
    internal string _proactiveCustomTopicsText = string.Empty;

    internal readonly AmbientCareDetector _ambientCareDetector = new AmbientCareDetector();
    /// <summary>
    /// -999 lies far more than AmbientCareCooldownSeconds (240 s) before realtime 0, the start of
    /// realtimeSinceStartup.
    /// </summary>
    internal float _lastAmbientCareRealtime = -999f;
    internal bool _ambientCareEnabled;
    internal AmbientCareEventKind _pendingAmbientCareEvent;
    internal const float AmbientCareCooldownSeconds = 240f;

    /// <summary>
    /// Resource path and 0.2-second blend for the farewell wave that PlayQuitWaveAnimationAsync
    /// plays through the reconnect helper.
    /// </summary>
    public const string QuitWaveAnimationResourcePath = "Animations/Touch/Waving";
    public const float QuitWaveBlendSeconds = 0.2f;

    /// <summary>
    /// Tool-response follow-up state. After a tool reply is sent, a fallback phrase can be
    /// scheduled for QueryToolSpeechFallbackSeconds (3 s). The nudge text is a system message
    /// asking the model to keep answering by voice instead of stopping at the tool call, and
    /// _continueSpeechNudgeSentThisCycle records whether it went out in the current cycle.
    /// </summary>
    internal bool _conversationLogBreakNextAi;
    internal Coroutine _queryToolSpeechFallbackCoroutine;
    internal string _queryToolSpeechFallbackPhrase;
    internal bool _awaitingSpeechAfterTool;
    internal bool _continueSpeechNudgeSentThisCycle;
    public const float QueryToolSpeechFallbackSeconds = 3f;
    public const string ContinueSpeechAfterToolNudge = "（システム）ツール結果を受け取りました。ユーザーへの返答を、必ず音声で続けてください。ツール呼び出しだけで終わらないでください。";

    [Header("デバッグ")]
    [Tooltip("マイク送信・バッファのログを出力する。")]
    [SerializeField] internal bool logMicStreaming;

    [Tooltip("Gemini の入力文字起こしをログに出力する（ピンク）。")]
    [SerializeField] internal bool logInputTranscriptions;

    [Tooltip("Gemini の出力文字起こしをログに出力する（黄）。")]
    [FormerlySerializedAs("logTranscriptions")]
    [SerializeField] internal bool logOutputTranscriptions;

    [Tooltip("周囲ノイズに合わせた感度自動更新のログを出力する。")]
    [SerializeField] internal bool logAmbientGate;

    [Tooltip("Gemini の turnComplete・入出力文字起こし・Aivis 合成開始までの経過秒数をログ出力する。")]
    [SerializeField] internal bool logResponseLatency = true;

    /// <summary>
    /// Static handle to the first controller that runs Awake. Later instances leave it alone, and
    /// OnDestroy clears it only when this instance holds it.
    /// </summary>
    public static LiveVoiceConversationController Instance { get; private set; }

    /// <summary>
    /// False when no AivisSpeechPlayer is assigned, which also keeps the playback clause of
    /// ShouldSendMicrophoneToGemini from blocking.
    /// </summary>
    public bool IsSpeaking => aivisPlayer != null && aivisPlayer.IsSpeaking;
    public bool IsQuitInProgress => _quitAfterFarewellInProgress;
    /// <summary>
    /// Entries shown as the conversation log, preallocated for 64. Outside code sees a read-only
    /// view and learns of changes through ConversationLogChanged, raised by
    /// RaiseConversationLogChanged.
    /// </summary>
    internal readonly List<ConversationLogEntry> _conversationLogEntries = new List<ConversationLogEntry>(64);
    public IReadOnlyList<ConversationLogEntry> ConversationLogEntries => _conversationLogEntries;
    public event Action ConversationLogChanged;
    internal void RaiseConversationLogChanged()
    {
        ConversationLogChanged?.Invoke();
    }

    /// <summary>
    /// Updates the realtime and UTC stamps together, so LastAnyTranscriptionRealtime and
    /// LastAnyTranscriptionUtc describe the same moment.
    /// </summary>
    public void NoteConversationActivity()
    {
        _lastAnyTranscriptionTime = Time.realtimeSinceStartup;
        _lastAnyTranscriptionUtc = DateTime.UtcNow;
    }
    public bool HasModelSpokenThisCycle => _modelOutputSeenThisCycle;
    public bool IsMicSensitivityCalibrationInProgress => _micCalibrationInProgress;
    public bool IsPlaybackGateCalibrated => _isPlaybackGateCalibrated;
    public float PlaybackGateThresholdRms => _playbackGateThreshold;

    public string PlaybackGateCalibratedAtUtc => _playbackGateCalibratedAtUtc;
    public bool IsReconnecting => _isReconnecting;
    public bool IsSessionReady => _sessionReady;
    public bool IsAwaitingSpeechReconnect => _awaitingSpeechReconnect;
    public string GeminiLiveConnectionStatus { get; private set; }
    public bool IsMicrophoneMutedByUser => _isMicrophoneMutedByUser;
    public MicrophonePcmCapture MicrophoneCapture => microphoneCapture;

    /// <summary>
    /// Reports 0 when the user has muted, no capture component exists, or it is not capturing;
    /// otherwise it returns the RMS of the last captured chunk.
    /// </summary>
    public float MicrophoneInputLevel
    {
        get
        {
            if (_isMicrophoneMutedByUser || microphoneCapture == null || !microphoneCapture.IsCapturing)
                return 0f;
            return microphoneCapture.LastChunkRms;
        }
    }

    public float MicrophoneMeterLevel { get; private set; }

    public float MicrophonePeakHoldMeterLevel { get; private set; }

    /// <summary>
    /// Applies the same zero-when-unavailable rule as MicrophoneInputLevel. PcmAudioMetrics then
    /// turns the level and the last frame's Time.deltaTime into an instantaneous and a peak-hold
    /// meter value, which are stored in the two properties above.
    /// </summary>
    public void RefreshMicrophoneMeterDisplay()
    {
        float inputLevel = 0f;
        if (!_isMicrophoneMutedByUser && microphoneCapture != null && microphoneCapture.IsCapturing)
            inputLevel = microphoneCapture.LastChunkRms;

        PcmAudioMetrics.UpdateMeterDisplayLevels(
            inputLevel,
            Time.deltaTime,
            out float instantaneous,
            out float peakHold);

        MicrophoneMeterLevel = instantaneous;
        MicrophonePeakHoldMeterLevel = peakHold;
    }

    public AivisSpeechPlayer AivisPlayer => aivisPlayer;
    public GeminiLiveSession GeminiSession => geminiSession;

    public bool ProactiveAiEnabled => proactiveAiEnabled;
    /// <summary>
    /// Inspector minutes are rounded to whole minutes and clamped to at least 1. For example, 0.1
    /// rounds to 0 and becomes 1, and 2.5 rounds to the even 2 under Mathf.RoundToInt.
    /// </summary>
    public int ChatInactivityMinutesInt => Mathf.Max(1, Mathf.RoundToInt(chatInactivityMinutes));
    public int WorkSupportInactivityMinutesInt => Mathf.Max(1, Mathf.RoundToInt(workSupportInactivityMinutes));
    public string ProactiveCustomTopicsText => _proactiveCustomTopicsText;

    public event Action<string> OnReconnectRequired;
    public event Action<string> OnGeminiLiveConnectionStatusChanged;
    public event Action<string> OnGeminiLiveModelNameChanged;
    public event Action<bool> OnMicrophoneMuteChanged;

public float LastUserInputTranscriptionRealtime => _lastInputTranscriptionRealtime;

    public float LastAnyTranscriptionRealtime => _lastAnyTranscriptionTime;

    /// <summary>最後の文字起こし受信の UTC 時刻（判定/抽出の発火遅延計測用）。</summary>
    public System.DateTime LastAnyTranscriptionUtc => _lastAnyTranscriptionUtc;
    /// <summary>
    /// Starts at the controller's construction time, so before any activity it reports when the
    /// object was created rather than a transcription.
    /// </summary>
    internal System.DateTime _lastAnyTranscriptionUtc = System.DateTime.UtcNow;

    public enum MicEchoCalibrationUiPhase
    {
        Idle,
        SilentMeasure,
        EchoMeasure,
        Succeeded,
        Failed
    }

    /// <summary>
    /// Immutable status sent with OnMicEchoCalibrationStatusChanged. A null message becomes an
    /// empty string, so handlers never receive null.
    /// </summary>
    public readonly struct MicEchoCalibrationStatus
    {
        public MicEchoCalibrationUiPhase Phase { get; }
        public string Message { get; }

        public MicEchoCalibrationStatus(MicEchoCalibrationUiPhase phase, string message)
        {
            Phase = phase;
            Message = message ?? string.Empty;
        }
    }

    public event Action<MicEchoCalibrationStatus> OnMicEchoCalibrationStatusChanged;

    internal void RaiseMicEchoCalibrationStatusChanged(MicEchoCalibrationStatus status)
    {
        OnMicEchoCalibrationStatusChanged?.Invoke(status);
    }

    internal void RaiseReconnectRequired(string message)
    {
        OnReconnectRequired?.Invoke(message);
    }

    [Header("セッション動作")]
    [Tooltip("Play 開始時に自動で Gemini Live 接続を開始する。")]
    [SerializeField] internal bool autoStartOnPlay = true;

    [Tooltip("マイク音声を Gemini Live へストリーミング送信する。")]
    [SerializeField] internal bool enableMicrophoneStreaming = true;

    [Tooltip("AI・マイク・Aivis・モデルが揃った初回だけ、キャラクターに短い挨拶をさせる。")]
    [SerializeField] internal bool enableStartupGreeting = true;

    [Tooltip("起動挨拶の準備待ちタイムアウト（秒）。")]
    [SerializeField][Min(5f)] internal float startupGreetingTimeoutSeconds = 60f;

    [Tooltip("発話検出の少し前のマイク音声を保持する時間（ミリ秒）。発話の頭が欠けないようにする。")]
    [SerializeField][Min(100)] internal int micPreRollMilliseconds = 400;

    [Header("割り込み発話検出（Aivis / ダンス / ポーズ）")]
    [Tooltip("オン（既定）: ユーザー発話で Aivis／ポーズを止めマイクを再開する（ダンスは止めない）。")]
    [FormerlySerializedAs("enableLocalVadBargeIn")]
    [SerializeField] internal bool enablePlaybackInterrupt = true;

    [Tooltip("発話とみなす最小音量（RMS）。環境ノイズが大きい場合は上げる。")]
    [FormerlySerializedAs("bargeInMinAbsoluteThreshold")]
    [SerializeField] internal float playbackInterruptMinAbsoluteThreshold = 0.01f;

    [Tooltip("ノイズフロアに対する倍率。大きいほど誤検出しにくい。")]
    [FormerlySerializedAs("bargeInNoiseFloorMultiplier")]
    [SerializeField] internal float playbackInterruptNoiseFloorMultiplier = 3.0f;

    [Tooltip("Aivis 再生中の最小音量閾値。スピーカー利用時は上げる。")]
    [FormerlySerializedAs("bargeInPlaybackMinThreshold")]
    [SerializeField] internal float playbackInterruptPlaybackMinThreshold = 0.01f;

    [Tooltip("再生中の最小音量からの増分。AI 音声とユーザー発話を区別する。")]
    [FormerlySerializedAs("bargeInPlaybackRmsDelta")]
    [SerializeField] internal float playbackInterruptPlaybackRmsDelta = 0.018f;

    [Tooltip("連続して閾値を超えるチャンク数（1=20ms）。大きいほど誤検出しにくい。")]
    [FormerlySerializedAs("bargeInMinConsecutiveChunks")]
    [SerializeField] internal int playbackInterruptMinConsecutiveChunks = 3;

    [Tooltip("割り込み検出後のクールダウン（秒）。")]
    [FormerlySerializedAs("bargeInCooldownSeconds")]
    [SerializeField] internal float playbackInterruptCooldownSeconds = 0.5f;

    [Tooltip("割り込み後もマイク送信を維持する時間（秒）。turnComplete で早期にブロックされるのを防ぐ。")]
    [SerializeField] internal float playbackInterruptHoldSeconds = 2.5f;

    [Header("発話トリガー再接続")]
    [Tooltip("接続が切れたあと、ユーザーの発話を検出して Gemini Live を再接続する。")]
    [SerializeField] internal float speechReconnectMinAbsoluteThreshold = 0.02f;

    [Tooltip("ノイズフロアに対する倍率。環境ノイズが多い場合は上げる。")]
    [SerializeField] internal float speechReconnectNoiseFloorMultiplier = 3.0f;

    [Tooltip("連続して閾値を超えるチャンク数（1=20ms）。小さいほど早く再接続を開始する。")]
    [SerializeField] internal int speechReconnectMinConsecutiveChunks = 3;

    [Tooltip("発話検出後のクールダウン（秒）。")]
    [SerializeField] internal float speechReconnectCooldownSeconds = 0.3f;

    internal readonly Queue<byte[]> _pendingMicChunks = new Queue<byte[]>();
    internal readonly StringBuilder _responseTextBuffer = new StringBuilder(256);
    internal readonly StringBuilder _spokenSpeechThisCycle = new StringBuilder(512);
    internal readonly LiveVoiceInterruptedStallWatch _interruptedStallWatch = new LiveVoiceInterruptedStallWatch();
    internal string _lastOutputTranscriptionDedupe = string.Empty;

    internal LiveVoiceProactiveAiController _proactiveAiController;
    internal LiveVoicePlaybackInterruptHandler _playbackInterruptHandler;
    internal LiveVoiceMicEchoCalibration _micEchoCalibration;
    internal LiveVoiceAivisSpeechPipeline _aivisSpeechPipeline;
    internal LiveVoiceStartupReadiness _startupReadiness;
    internal LiveVoiceReconnectHandler _reconnectHandler;
    internal LiveVoiceConversationLog _conversationLog;

    [Header("AI 主導トーク")]
    [Tooltip("保存用。実効の ON/OFF はシチュエーションモードが強制する。")]
    [SerializeField] internal bool proactiveAiEnabled = true;

    [Tooltip("雑談モード時の無会話間隔（分）。")]
    [SerializeField][Min(0.1f)] internal float chatInactivityMinutes = 2f;

    [Tooltip("作業応援モード時の無会話間隔（分）。")]
    [SerializeField][Min(0.1f)] internal float workSupportInactivityMinutes = 5f;

    [Tooltip("AI 主導トークで直近の話題を避ける回数。")]
    [SerializeField] internal int avoidRecentTopicsCount = 10;

    /// <summary>
    /// Order matters here. The helpers must exist before LoadPlaybackGateCalibration and
    /// ResolveReferences run, because both forward to them (ResolveReferences ends in
    /// InitializeSpeechDetectors). Settings loads come last, after memory is bound.
    /// </summary>
    internal void Awake()
    {
        if (Instance == null)
            Instance = this;

        // Keeps the player loop running while the window is unfocused, so Update keeps gating
        // microphone audio in the background.
        Application.runInBackground = true;
        // The pre-roll buffer is sized once from micPreRollMilliseconds and
        // MicrophonePcmCapture.InputSampleRate, so later Inspector changes do not resize it. At
        // the default 400 ms it holds 0.4 s of audio.
        _micPreRollBuffer = new MicPreRollRingBuffer(micPreRollMilliseconds, MicrophonePcmCapture.InputSampleRate);
        _proactiveAiController = new LiveVoiceProactiveAiController(this);
        _playbackInterruptHandler = new LiveVoicePlaybackInterruptHandler(this);
        _micEchoCalibration = new LiveVoiceMicEchoCalibration(this);
        _aivisSpeechPipeline = new LiveVoiceAivisSpeechPipeline(this);
        _startupReadiness = new LiveVoiceStartupReadiness(this);
        _reconnectHandler = new LiveVoiceReconnectHandler(this);
        _conversationLog = new LiveVoiceConversationLog(this);
        LoadPlaybackGateCalibration();

        ResolveReferences();
        EnsureSubsystemReferences();
        memoryManager?.Bind(this);
        CompanionMemoryManager.EnsureExists();
        LoadProactiveAiSettings();
        LoadAmbientCareSettings();
    }

    /// <summary>
    /// Fills each missing reference from this GameObject first. Lip sync, the cursor monitor and an
    /// AffectionRatingManager are added if still absent, dance and pose controllers fall back to a
    /// scene-wide search, and a missing Aivis player or expression controller is only logged. It
    /// runs again from every WireAivisPlaybackEvents call, so each step must tolerate repetition.
    /// </summary>
    internal void ResolveReferences()
    {
        if (geminiSession == null)
            geminiSession = GetComponent<GeminiLiveSession>();

        if (microphoneCapture == null)
            microphoneCapture = GetComponent<MicrophonePcmCapture>();

        if (aivisPlayer == null)
            aivisPlayer = GetComponent<AivisSpeechPlayer>();

        if (aivisPlayer == null)
            Debug.LogError("LiveVoiceConversationController: AivisSpeechPlayer が見つかりません。コンポーネントを追加してください。");

        if (lipSyncSetup == null)
            lipSyncSetup = GetComponent<LiveVoiceLipSyncSetup>();

        if (lipSyncSetup == null)
            lipSyncSetup = gameObject.AddComponent<LiveVoiceLipSyncSetup>();

        if (cursorActivityMonitor == null)
            cursorActivityMonitor = GetComponent<CursorActivityMonitor>();

        if (cursorActivityMonitor == null)
            cursorActivityMonitor = gameObject.AddComponent<CursorActivityMonitor>();

        if (companionMemoryManager == null)
            companionMemoryManager = GetComponent<CompanionMemoryManager>();

        if (expressionController == null)
            expressionController = GetComponent<VrmExpressionController>();

        if (expressionController == null)
            Debug.LogWarning("LiveVoiceConversationController: VrmExpressionController が見つかりません。Player に追加してください。");

        if (danceController == null)
            danceController = GetComponent<DanceController>();

        if (danceController == null)
            danceController = FindAnyObjectByType<DanceController>();

        if (posePhotoController == null)
            posePhotoController = GetComponent<PosePhotoController>();

        if (posePhotoController == null)
            posePhotoController = FindAnyObjectByType<PosePhotoController>();

        if (GetComponent<AffectionRatingManager>() == null)
            gameObject.AddComponent<AffectionRatingManager>();

        // Because WireAivisPlaybackEvents re-runs ResolveReferences, detector initialization also
        // repeats each time events are bound.
        InitializeSpeechDetectors();
    }

    /// <summary>
    /// RequireComponent normally guarantees the memory manager, so the AddComponent branch matters
    /// only if the component is missing at this point.
    /// </summary>
    internal void EnsureSubsystemReferences()
    {
        if (memoryManager == null)
            memoryManager = GetComponent<LiveVoiceMemoryManager>();

        if (memoryManager == null)
            memoryManager = gameObject.AddComponent<LiveVoiceMemoryManager>();
    }

    /// <summary>
    /// Prefers the component on this GameObject, then the static CompanionMemoryManager.Instance,
    /// caching whichever is found. Returns null when neither exists.
    /// </summary>
    internal CompanionMemoryManager ResolveCompanionMemoryManager()
    {
        if (companionMemoryManager == null)
            companionMemoryManager = GetComponent<CompanionMemoryManager>();

        if (companionMemoryManager == null)
            companionMemoryManager = CompanionMemoryManager.Instance;

        return companionMemoryManager;
    }

    /// <summary>
    /// Removing before adding keeps exactly one subscription however many times this runs.
    /// </summary>
    internal void WireMemoryManagerEvents()
    {
        var companionMemory = ResolveCompanionMemoryManager();
        if (companionMemory == null)
            return;

        companionMemory.OnMemoryCleared -= HandleMemoryCleared;
        companionMemory.OnMemoryCleared += HandleMemoryCleared;
    }

    internal void UnwireMemoryManagerEvents()
    {
        var companionMemory = ResolveCompanionMemoryManager();
        if (companionMemory == null)
            return;

        companionMemory.OnMemoryCleared -= HandleMemoryCleared;
    }

    /// <summary>
    /// When long-term memory is cleared, the buffered transcript and the extractor's connection
    /// state are reset as well.
    /// </summary>
    internal void HandleMemoryCleared()
    {
        memoryManager?.ClearTranscriptBuffer();
        CompanionMemoryExtractor.ResetConnectionState();
    }

    /// <summary>
    /// This is async void: Unity calls Start without awaiting it, so later frames run while the
    /// awaits below continue. The readiness announcement task is discarded and runs alongside the
    /// connection attempt.
    /// </summary>
    async void Start()
    {
        WireMemoryManagerEvents();
        memoryManager?.StartLoopIfNeeded();
        WireMicrophoneCaptureReadyEvent();
        _ = RunStartupReadinessAnnouncementAsync();

        if (autoStartOnPlay)
        {
            // Without a stored API key no connection is attempted. The status text is set and the
            // AI attempt is marked finished.
            if (!GeminiApiKeyStore.HasKey())
            {
                NotifyGeminiLiveConnectionStatus("APIキー未設定");
                _startupAiConnectAttemptFinished = true;
            }
            else
            {
                // The transcript saved by the previous launch is processed to completion before
                // StartConversationAsync begins.
                if (memoryManager != null)
                    await memoryManager.TryProcessSavedTranscriptOnStartupAsync();
                await StartConversationAsync();
            }
        }
        else
        {
            _startupAiConnectAttemptFinished = true;
        }
    }

    /// <summary>
    /// Losing focus starts memory extraction without awaiting it. Regaining focus retries the
    /// microphone, and once permission is granted, the dialog flag is cleared and streaming is
    /// ensured.
    /// </summary>
    void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
        {
            _ = ExtractMemoryOnLeavingAsync();
            return;
        }

        microphoneCapture?.RetryAfterApplicationFocus();
        if (MicrophonePermissionHelper.IsAuthorized)
        {
            _microphonePermissionDialogShown = false;
            EnsureMicrophoneStreamingOrRetry();
        }
    }

    /// <summary>
    /// Starts the same extraction as losing focus; the task is discarded, not awaited.
    /// </summary>
    void OnApplicationQuit()
    {
        _ = ExtractMemoryOnLeavingAsync();
    }

    internal async Task ExtractMemoryOnLeavingAsync()
    {
        if (memoryManager != null)
            await memoryManager.ExtractMemoryOnLeavingAsync();
    }

    internal void SaveTranscriptForNextLaunch()
    {
        memoryManager?.SaveTranscriptForNextLaunch();
    }

    /// <summary>
    /// Teardown order: the transcript is saved first, then calibration, the tool fallback and the
    /// tool await are cancelled. Next, events are unbound, capture is stopped with its start
    /// failure cleared, loops are stopped and memory events are unwired. The static Instance is
    /// cleared last.
    /// </summary>
    void OnDestroy()
    {
        SaveTranscriptForNextLaunch();
        CancelMicSensitivityCalibration();
        CancelQueryToolSpeechFallback();
        CancelContinueSpeechAfterToolAwait();
        _awaitingSpeechAfterTool = false;
        UnbindEvents();
        _micEchoCalibration?.UnwireMicrophoneCaptureReadyEvent();

        if (microphoneCapture != null)
        {
            microphoneCapture.StopCapture();
            microphoneCapture.ClearStartFailure();
        }

        StopProactiveLoop();
        memoryManager?.StopLoop();
        UnwireMemoryManagerEvents();

        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Per-frame upkeep of the microphone gate, mute hotkey, capture restart, microphone presence
    /// and stall watch, run in this order.
    /// </summary>
    void Update()
    {
        UpdateMicrophoneGate();
        HandleMicrophoneMuteInput();
        MaintainMicrophoneStreamingRetry();
        DetectPhysicalMicrophonePresenceChanges();
        TickInterruptedStallWatch();
    }

    /// <summary>
    /// Reconnects when the interrupted-stall watch has expired, that is, when no response followed
    /// an interruption. The early returns do not reset the watch, so the check repeats every frame
    /// until the session is neither user-stopped, starting nor reconnecting, the mic is unmuted and
    /// an API key exists. Only then is the watch reset and ReconnectManuallyAsync started without
    /// awaiting.
    /// </summary>
    internal void TickInterruptedStallWatch()
    {
        if (!_interruptedStallWatch.HasExpired(Time.realtimeSinceStartup))
            return;

        if (_userStoppedSession || _isStarting || _isReconnecting || _isMicrophoneMutedByUser)
            return;
        if (!GeminiApiKeyStore.HasKey())
            return;

        _interruptedStallWatch.Reset();
        Debug.LogWarning("LiveVoiceConversationController: interrupted 後に応答が無いためセッションを張り直します。");
        _ = ReconnectManuallyAsync();
    }

    public void ToggleMicrophoneMute()
    {
        SetMicrophoneMutedByUser(!_isMicrophoneMutedByUser);
    }

    /// <summary>
    /// No-op when the state is unchanged. Muting drops queued microphone chunks, so audio captured
    /// before the mute is not sent afterwards. Either way _loggedMicBlocked is cleared so the
    /// blocked-mic log can fire again, and the event is raised before an unmute tries to reconnect
    /// a dropped session.
    /// </summary>
    public void SetMicrophoneMutedByUser(bool muted)
    {
        if (_isMicrophoneMutedByUser == muted)
            return;

        _isMicrophoneMutedByUser = muted;
        _loggedMicBlocked = false;

        if (muted)
            ClearPendingMicChunks();

        OnMicrophoneMuteChanged?.Invoke(muted);

        if (!muted)
            TryReconnectIfDisconnected();
    }

    /// <summary>
    /// Toggles mute on Alt+M with either Alt key through the Input System; nothing happens when no
    /// keyboard is present.
    /// </summary>
    internal void HandleMicrophoneMuteInput()
    {
        if (Keyboard.current == null)
            return;
        if (!Keyboard.current.mKey.wasPressedThisFrame)
            return;
        if (!Keyboard.current.leftAltKey.isPressed && !Keyboard.current.rightAltKey.isPressed)
            return;

        ToggleMicrophoneMute();
    }

    /// <summary>
    /// Each handler is removed before being added, so repeated calls never double-subscribe. The
    /// microphone chunk handler is attached only when a capture component exists, and Aivis
    /// playback events are wired last.
    /// </summary>
    internal void BindEvents()
    {
        if (geminiSession == null)
            return;

        geminiSession.OnSetupComplete -= HandleSetupComplete;
        geminiSession.OnTurnComplete -= HandleTurnComplete;
        geminiSession.OnInterrupted -= HandleInterrupted;
        geminiSession.OnOutputTranscription -= HandleOutputTranscription;
        geminiSession.OnInputTranscription -= HandleInputTranscription;
        geminiSession.OnSessionError -= HandleSessionError;
        geminiSession.OnConnectionLost -= HandleConnectionLost;

        geminiSession.OnSetupComplete += HandleSetupComplete;
        geminiSession.OnTurnComplete += HandleTurnComplete;
        geminiSession.OnInterrupted += HandleInterrupted;
        geminiSession.OnOutputTranscription += HandleOutputTranscription;
        geminiSession.OnInputTranscription += HandleInputTranscription;
        geminiSession.OnSessionError += HandleSessionError;
        geminiSession.OnConnectionLost += HandleConnectionLost;

        if (microphoneCapture != null)
        {
            microphoneCapture.OnPcmChunk -= HandleMicrophoneChunk;
            microphoneCapture.OnPcmChunk += HandleMicrophoneChunk;
        }

        WireAivisPlaybackEvents();
    }

    /// <summary>
    /// Calls ResolveReferences first, so an Aivis player added after Awake is picked up before
    /// subscribing.
    /// </summary>
    internal void WireAivisPlaybackEvents()
    {
        ResolveReferences();
        if (aivisPlayer == null)
            return;

        aivisPlayer.OnSentencePlaybackStarted -= HandleAivisSentencePlaybackStartedForMicCalibration;
        aivisPlayer.OnSentencePlaybackStarted += HandleAivisSentencePlaybackStartedForMicCalibration;
        aivisPlayer.OnPlaybackIdle -= HandleAivisPlaybackIdleForMicCalibration;
        aivisPlayer.OnPlaybackIdle += HandleAivisPlaybackIdleForMicCalibration;
    }

    internal void UnwireAivisPlaybackEvents()
    {
        if (aivisPlayer == null)
            return;

        aivisPlayer.OnSentencePlaybackStarted -= HandleAivisSentencePlaybackStartedForMicCalibration;
        aivisPlayer.OnPlaybackIdle -= HandleAivisPlaybackIdleForMicCalibration;
    }

    /// <summary>
    /// Mirrors BindEvents and also detaches the speech detectors through the playback interrupt
    /// handler.
    /// </summary>
    internal void UnbindEvents()
    {
        if (geminiSession == null)
            return;

        geminiSession.OnSetupComplete -= HandleSetupComplete;
        geminiSession.OnTurnComplete -= HandleTurnComplete;
        geminiSession.OnInterrupted -= HandleInterrupted;
        geminiSession.OnOutputTranscription -= HandleOutputTranscription;
        geminiSession.OnInputTranscription -= HandleInputTranscription;
        geminiSession.OnSessionError -= HandleSessionError;
        geminiSession.OnConnectionLost -= HandleConnectionLost;

        if (microphoneCapture != null)
            microphoneCapture.OnPcmChunk -= HandleMicrophoneChunk;

        UnwireAivisPlaybackEvents();
        _playbackInterruptHandler?.UnwireSpeechDetectors();
    }

    /// <summary>
    /// The session, microphone and Aivis handlers below each forward to a single helper. Keeping
    /// them as instance methods gives BindEvents and UnbindEvents stable delegates to add and
    /// remove.
    /// </summary>
    internal void HandleSetupComplete()
    {
        _startupReadiness.HandleSetupComplete();
    }

    internal void HandleTurnComplete()
    {
        _aivisSpeechPipeline.HandleTurnComplete();
    }
    internal void HandleInterrupted()
    {
        _playbackInterruptHandler.HandleInterrupted();
    }

    internal void HandleOutputTranscription(string text)
    {
        _aivisSpeechPipeline.HandleOutputTranscription(text);
    }

    internal void HandleInputTranscription(string text)
    {
        _aivisSpeechPipeline.HandleInputTranscription(text);
    }

    internal void HandleSessionError(string message)
    {
        _reconnectHandler.HandleSessionError(message);
    }

    internal void HandleConnectionLost(GeminiConnectionLostEventArgs args)
    {
        _reconnectHandler.HandleConnectionLost(args);
    }

    internal void HandleMicrophoneChunk(byte[] pcm)
    {
        _playbackInterruptHandler.HandleMicrophoneChunk(pcm);
    }

    internal void HandlePlaybackInterrupt()
    {
        _playbackInterruptHandler.HandlePlaybackInterrupt();
    }

    internal void HandleAivisSentencePlaybackStartedForMicCalibration(string s)
    {
        _micEchoCalibration.HandleAivisSentencePlaybackStartedForMicCalibration(s);
    }

    internal void HandleAivisPlaybackIdleForMicCalibration()
    {
        _micEchoCalibration.HandleAivisPlaybackIdleForMicCalibration();
    }

    /// <summary>
    /// Reports OK only when the session has finished setup; otherwise the status shows that setup
    /// is in progress.
    /// </summary>
    internal void NotifyGeminiLiveStatusAfterConnect()
    {
        if (geminiSession != null && geminiSession.IsSetupComplete)
            NotifyGeminiLiveConnectionStatus("OK");
        else
            NotifyGeminiLiveConnectionStatus("セットアップ中...");
    }

    /// <summary>
    /// Null or empty status is ignored, so the previous status stays and subscribers are not
    /// called.
    /// </summary>
    internal void NotifyGeminiLiveConnectionStatus(string status)
    {
        if (string.IsNullOrEmpty(status))
            return;

        GeminiLiveConnectionStatus = status;
        OnGeminiLiveConnectionStatusChanged?.Invoke(status);
    }

    /// <summary>
    /// Raises the model-name event only for a non-empty name; no property keeps the name.
    /// </summary>
    internal void NotifyGeminiLiveModelName(string modelName)
    {
        if (string.IsNullOrEmpty(modelName))
            return;

        OnGeminiLiveModelNameChanged?.Invoke(modelName);
    }

    /// <summary>
    /// Does nothing when streaming is disabled or no capture component exists. If capture is
    /// already running or starting, the start failure is cleared only once data has arrived;
    /// otherwise capture is started.
    /// </summary>
    internal void EnsureMicrophoneStreamingOrRetry()
    {
        if (!enableMicrophoneStreaming || microphoneCapture == null)
            return;

        if (microphoneCapture.IsCapturing || microphoneCapture.IsStarting)
        {
            if (microphoneCapture.HasReceivedData)
                microphoneCapture.ClearStartFailure();
            return;
        }

        microphoneCapture.StartCapture();
    }

    /// <summary>
    /// Called every frame. It restarts capture while a session is ready, starting, reconnecting or
    /// connected, unless the user stopped the session or streaming is off. A capture that is
    /// already running or starting is left alone.
    /// </summary>
    internal void MaintainMicrophoneStreamingRetry()
    {
        if (_userStoppedSession || !enableMicrophoneStreaming || microphoneCapture == null)
            return;
        bool sessionActive = _sessionReady || _isStarting || _isReconnecting
                             || (geminiSession != null && geminiSession.IsConnected);
        if (!sessionActive)
            return;

        if (microphoneCapture.IsCapturing || microphoneCapture.IsStarting)
            return;

        microphoneCapture.StartCapture();
    }

    /// <summary>
    /// Checks in order: user mute, then calibration or a positive post-speech timer, then playback.
    /// While Aivis speaks with interrupts enabled, sending stays blocked unless an interrupt is
    /// active or its mic hold still runs. For example, speaking with interrupts on, none active and
    /// no hold gives false; with enablePlaybackInterrupt off, the same moment gives true.
    /// </summary>
    internal bool ShouldSendMicrophoneToGemini
    {
        get
        {
            if (_isMicrophoneMutedByUser)
                return false;
            if (_micCalibrationInProgress || _postSpeechMuteTimer > 0f)
                return false;
            if (IsSpeaking && enablePlaybackInterrupt && !_playbackInterruptActive
                && !_playbackInterruptHandler.IsPlaybackInterruptMicHoldActive())
                return false;
            return true;
        }
    }

    /// <summary>
    /// Inverse of ShouldSendMicrophoneToGemini for outside callers.
    /// </summary>
    public bool ShouldBlockMicrophone => !ShouldSendMicrophoneToGemini;

    public bool StartMicSensitivityCalibration()
    {
        return _micEchoCalibration.StartMicSensitivityCalibration();
    }

    public void ClearMicSensitivityCalibration()
    {
        _micEchoCalibration.ClearMicSensitivityCalibration();
    }

    internal void LoadProactiveAiSettings()
    {
        _proactiveAiController.LoadProactiveAiSettings();
    }

    internal void LoadAmbientCareSettings()
    {
        _proactiveAiController.LoadAmbientCareSettings();
    }

    /// <summary>
    /// Reads and writes go through the proactive controller rather than this class's fields.
    /// </summary>
    public bool AmbientCareEnabled
    {

        get => _proactiveAiController.AmbientCareEnabled;

        set => _proactiveAiController.AmbientCareEnabled = value;

    }

    /// <summary>
    /// The proactive controller holds every proactive-talk setting; these lines pass the calls
    /// straight through to it.
    /// </summary>
    public void SetProactiveAiEnabled(bool enabled) => _proactiveAiController.SetProactiveAiEnabled(enabled);
    public void SetProactivePresetTopicEnabled(int index, bool enabled) => _proactiveAiController.SetProactivePresetTopicEnabled(index, enabled);
    public bool GetProactivePresetTopicEnabled(int index) => _proactiveAiController.GetProactivePresetTopicEnabled(index);
    public void SetProactiveCustomTopicsText(string text) => _proactiveAiController.SetProactiveCustomTopicsText(text);
    public void SetChatInactivityMinutes(int minutes) => _proactiveAiController.SetChatInactivityMinutes(minutes);
    public void SetWorkSupportInactivityMinutes(int minutes) => _proactiveAiController.SetWorkSupportInactivityMinutes(minutes);
    public void SaveProactiveAiSettingsToDisk() => _proactiveAiController.SaveProactiveAiSettingsToDisk();
    public void ResetProactiveAiSettingsToDefaults() => _proactiveAiController.ResetProactiveAiSettingsToDefaults();
    public void ResetTalkModeInactivityMinutesToDefaults() => _proactiveAiController.ResetTalkModeInactivityMinutesToDefaults();
    public void ReloadProactiveAiSettings() => _proactiveAiController.ReloadProactiveAiSettings();

    /// <summary>
    /// Both flush methods do nothing when no memory manager is bound.
    /// </summary>
    public async Task FlushMemoryForActiveSetAsync()
    {
        if (memoryManager != null)
            await memoryManager.FlushMemoryForActiveSetAsync();
    }

    /// <summary>切り替え・終了前の保存専用（モデル呼び出しは行わない）。</summary>
    public async Task FlushMemoryForActiveSetSaveOnlyAsync()
    {
        if (memoryManager != null)
            await memoryManager.FlushMemoryForActiveSetSaveOnlyAsync();
    }

    public void DiscardTranscriptWithoutSaving()
    {
        memoryManager?.DiscardTranscriptWithoutSaving();
    }

    /// <summary>
    /// VRM・AIvisSpeech 等の固有差し替えを行なうキャラクター切り替え専用のクリーンアップ。
    /// 進行中の音声・再生を確実に止め、ポーズまたはダンスのいずれか実行中なら中断し、
    /// 口パクをニュートラルへ戻す。再初期化しないはずの設定は一切触らない。
    /// </summary>
    public async Task PrepareForCharacterSwitchAsync()
    {
        // Aivis output is flushed before anything else, so no queued sentence keeps playing during
        // the switch.
        aivisPlayer?.FlushAndStop();

        // Pose and dance controllers are looked up here if missing, then ActivityStopRunner stops
        // both together.
        if (posePhotoController == null)
            posePhotoController = FindAnyObjectByType<PosePhotoController>();
        if (danceController == null)
            danceController = FindAnyObjectByType<DanceController>();
        ActivityStopRunner.StopAll(posePhotoController, danceController, null, true);

        // The standby animator is found with a scene search on each call rather than cached.
        var standbyAnimator = UnityEngine.Object.FindAnyObjectByType<StandbyAnimationController>();
        standbyAnimator?.StopStandbyAndResumeIdle();

        // Interrupt state and the expression controller are reset, so the next character starts
        // without a pending interrupt.
        ResetPlaybackInterruptState();
        expressionController?.NotifyInterrupted();

        // Three yields return control before the task completes, giving work posted by the calls
        // above a chance to run before the caller continues.
        await Task.Yield();
        await Task.Yield();
        await Task.Yield();
    }

    public void ClearConversationLog() => _conversationLog.ClearConversationLog();
    public void ReplaceConversationLogEntries(IReadOnlyList<ConversationLogEntry> entries) => _conversationLog.ReplaceConversationLogEntries(entries);

    /// <summary>
    /// Loads the saved names, normalizes them, and falls back to built-in labels for the user and
    /// the AI when a name is unset.
    /// </summary>
    public static void GetConversationLogSpeakerNames(out string userName, out string aiName)
    {
        CharacterConfigStore.TryLoad(out userName, out aiName, out _, out _, out _, out _, out _);
        userName = CharacterConfigStore.NormalizeUserName(userName);
        aiName = CharacterConfigStore.NormalizeAiName(aiName);
        if (CharacterConfigStore.IsNameUnset(userName))
            userName = "あなた";
        if (CharacterConfigStore.IsNameUnset(aiName))
            aiName = "AI";
    }

    internal void InitializeSpeechDetectors()
    {
        _playbackInterruptHandler.InitializeSpeechDetectors();
    }

    internal void ResetPlaybackInterruptState()
    {
        _playbackInterruptHandler.ResetPlaybackInterruptState();
    }

    internal void UpdateMicrophoneGate()
    {
        _playbackInterruptHandler.UpdateMicrophoneGate();
    }

    /// <summary>
    /// Forwarded to the calibration helper; Awake calls it right after the helpers are built.
    /// </summary>
    internal void LoadPlaybackGateCalibration()
    {
        _micEchoCalibration.LoadPlaybackGateCalibration();
    }

    internal Task RunStartupReadinessAnnouncementAsync()
    {
        return _startupReadiness.RunStartupReadinessAnnouncementAsync();
    }

    /// <summary>
    /// StopProactiveLoop is also called from OnDestroy.
    /// </summary>
    internal void StartProactiveLoopIfNeeded()
    {
        _proactiveAiController.StartProactiveLoopIfNeeded();
    }

    internal void StopProactiveLoop()
    {
        _proactiveAiController.StopProactiveLoop();
    }

    internal void EnableSpeechTriggeredReconnect()
    {
        _reconnectHandler.EnableSpeechTriggeredReconnect();
    }

    internal void DisableSpeechTriggeredReconnect()
    {
        _reconnectHandler.DisableSpeechTriggeredReconnect();
    }

    internal void BeginSpeechTriggeredReconnect(bool fromUnmute)
    {
        _reconnectHandler.BeginSpeechTriggeredReconnect(fromUnmute);
    }

    internal Task FlushPendingMicChunksAsync()
    {
        return _playbackInterruptHandler.FlushPendingMicChunksAsync();
    }

    /// <summary>
    /// SetMicrophoneMutedByUser calls this on mute to discard queued microphone chunks.
    /// </summary>
    internal void ClearPendingMicChunks()
    {
        _playbackInterruptHandler.ClearPendingMicChunks();
    }

    internal void WireMicrophoneCaptureReadyDelegates()
    {
    }

    internal void WireMicrophoneCaptureReadyEvent()
    {
        _micEchoCalibration.WireMicrophoneCaptureReadyEvent();
    }

    internal void HandleMicrophoneCaptureReady()
    {
        _micEchoCalibration.HandleMicrophoneCaptureReady();
    }

    internal void HandleMicrophoneCaptureLost()
    {
        _micEchoCalibration.HandleMicrophoneCaptureLost();
    }

    internal void HandleMicrophonePermissionDenied()
    {
        _micEchoCalibration.HandleMicrophonePermissionDenied();
    }

    internal void ShowMicrophonePermissionDialogOnce()
    {
        _micEchoCalibration.ShowMicrophonePermissionDialogOnce();
    }

    /// <summary>
    /// Runs each frame from Update.
    /// </summary>
    internal void DetectPhysicalMicrophonePresenceChanges()
    {
        _micEchoCalibration.DetectPhysicalMicrophonePresenceChanges();
    }

    /// <summary>ツール応答を Gemini に送った直後に、発話が始まらない場合のフォールバックを予約する。</summary>
    public void ScheduleQueryToolSpeechFallback(string phrase)
    {
        _aivisSpeechPipeline.ScheduleQueryToolSpeechFallback(phrase);
    }

    /// <summary>モデルが音声・turnComplete を返したらフォールバック待ちを解除する。</summary>
    public void CancelQueryToolSpeechFallback()
    {
        _aivisSpeechPipeline.CancelQueryToolSpeechFallback();
    }

    /// <summary>直近の送信がツール応答なら、音声遅延フォールバックを武装する。</summary>
    public void NotifyToolResponseSent()
    {
        _aivisSpeechPipeline.NotifyToolResponseSent();
    }

    public void CancelContinueSpeechAfterToolAwait()
    {
        _aivisSpeechPipeline.CancelContinueSpeechAfterToolAwait();
    }

    internal void TrySendContinueSpeechAfterToolNudge(string reason)
    {
        _aivisSpeechPipeline.TrySendContinueSpeechAfterToolNudge(reason);
    }

    internal void EnqueueAivisSentence(string sentence)
    {
        _aivisSpeechPipeline.EnqueueAivisSentence(sentence);
    }

    internal bool ShouldRefreshAmbientGate()
    {
        return _micEchoCalibration.ShouldRefreshAmbientGate();
    }

    internal void RequestAmbientGateRefresh()
    {
        _micEchoCalibration.RequestAmbientGateRefresh();
    }

    internal void ResetProactiveState(bool resetTopicHistory)
    {
        _proactiveAiController.ResetProactiveState(resetTopicHistory);
    }

    /// <summary>再接続をユーザー発話トリガーで行う。</summary>
    public void TryReconnectIfDisconnected()
    {
        _reconnectHandler.TryReconnectIfDisconnected();
    }

    public Task RestartConversationAfterApiKeyConfiguredAsync()
    {
        return _reconnectHandler.RestartConversationAfterApiKeyConfiguredAsync();
    }

    /// <summary>
    /// Start awaits this after the saved transcript is processed, when a key exists and
    /// autoStartOnPlay is on.
    /// </summary>
    public Task StartConversationAsync()
    {
        return _reconnectHandler.StartConversationAsync();
    }

    public Task StopConversationAsync()
    {
        return _reconnectHandler.StopConversationAsync();
    }

    public void BeginConfirmedAppQuit()
    {
        _reconnectHandler.BeginConfirmedAppQuit();
    }

    /// <summary>終了時の手を振るアニメーションを再生する。</summary>
    public Task PlayQuitWaveAnimationAsync()
    {
        return _reconnectHandler.PlayQuitWaveAnimationAsync();
    }

    /// <summary>
    /// TickInterruptedStallWatch starts this without awaiting when the stall watch expires.
    /// </summary>
    public Task ReconnectManuallyAsync()
    {
        return _reconnectHandler.ReconnectManuallyAsync();
    }

    /// <summary>
    /// 設定保存後の再接続。AI が話し中・ガード中はスキップし、会話ログを保持する。
    /// 返り値: true=再接続実行、false=発話中のため見送り（保存のみ）
    /// </summary>
    public Task<bool> ReconnectAfterConfigSaveAsync()
    {
        return _reconnectHandler.ReconnectAfterConfigSaveAsync();
    }

    /// <summary>
    /// stopAivis defaults to true, which is the form OnDestroy uses.
    /// </summary>
    internal void CancelMicSensitivityCalibration(bool stopAivis = true)
    {
        _micEchoCalibration.CancelMicSensitivityCalibration(stopAivis);
    }
}
