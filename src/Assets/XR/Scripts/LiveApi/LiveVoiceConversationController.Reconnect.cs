/*
 * Runs the connection lifecycle of the voice conversation host: starting and stopping a Gemini
 * Live session, reconnecting manually or when speech is detected, and the farewell-then-quit
 * sequence. The handler keeps no state of its own; every method reads and writes flags on the host
 * (_isStarting, _isReconnecting, _userStoppedSession, _awaitingSpeechReconnect, _sessionReady,
 * _pendingReconnect), and these flags keep two connect attempts from overlapping. Session errors
 * and lost connections either disarm reconnecting (authentication failure, unrecoverable loss,
 * missing API key, user stop) or arm a detector whose idle-speech event starts a reconnect. Manual
 * reconnect requests that arrive while a connect is running are merged into one extra pass, and
 * quitting waits for the farewell speech, plays a wave, stops the session and quits.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

public class LiveVoiceReconnectHandler
{
    private readonly LiveVoiceConversationController _host;

    public LiveVoiceReconnectHandler(LiveVoiceConversationController host)
    {
        _host = host;
    }

    /// <summary>
    /// Messages containing the authentication word, "API キー" or "API_KEY" (the last two compared
    /// case-insensitively) count as authentication failures, so reconnecting is disarmed and no
    /// speech can trigger another attempt with the same key. A null or empty message takes the
    /// generic path and only reports not-connected.
    /// </summary>
    internal void HandleSessionError(string message)
    {
        if (!string.IsNullOrEmpty(message)
            && (message.IndexOf("認証", StringComparison.Ordinal) >= 0
                || message.IndexOf("API キー", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("API_KEY", StringComparison.OrdinalIgnoreCase) >= 0))
        {
            DisableSpeechTriggeredReconnect();
            _host.NotifyGeminiLiveConnectionStatus("認証失敗");
            return;
        }

        _host.NotifyGeminiLiveConnectionStatus("未接続");
        if (!_host._userStoppedSession && GeminiApiKeyStore.HasKey())
        {
            EnableSpeechTriggeredReconnect();
        }
    }

    /// <summary>
    /// Playback, pending microphone chunks and text buffers are cleared before the user-stop check,
    /// so even a stopped session is left with no half-built response state.
    /// </summary>
    internal void HandleConnectionLost(GeminiConnectionLostEventArgs args)
    {
        if (args == null)
        {
            return;
        }

        _host.aivisPlayer?.FlushAndStop();
        _host._sessionReady = false;
        _host._playbackInterruptHandler.ClearPendingMicChunks();
        _host._responseTextBuffer.Clear();
        _host._spokenSpeechThisCycle.Clear();

        if (_host._userStoppedSession)
        {
            return;
        }

        _host.NotifyGeminiLiveConnectionStatus("未接続");
        // An unrecoverable loss or a missing key disarms any reconnect armed earlier; only the
        // unrecoverable case is logged, with the session's own message appended.
        if (!args.IsRecoverable || !GeminiApiKeyStore.HasKey())
        {
            DisableSpeechTriggeredReconnect();
            if (!args.IsRecoverable)
            {
                GeminiApiErrorLogger.Log(
                    nameof(LiveVoiceConversationController),
                    "回復不能なエラーのため発話トリガー再接続しません。" + args.Message);
            }
            return;
        }

        Debug.Log($"<color=yellow>LiveVoiceConversationController: 接続が切れました。発話を検出したら再接続します。</color>");
        EnableSpeechTriggeredReconnect();
    }

    /// <summary>
    /// Returns early when already armed, when the user stopped, or when no key is stored, so
    /// repeated calls reset the detector only once. Removing the handler before adding it leaves
    /// exactly one subscription even if an earlier disable never ran, and microphone streaming is
    /// ensured so capture is running while armed.
    /// </summary>
    internal void EnableSpeechTriggeredReconnect()
    {
        if (_host._awaitingSpeechReconnect || _host._userStoppedSession || !GeminiApiKeyStore.HasKey())
        {
            return;
        }

        _host._awaitingSpeechReconnect = true;
        if (_host._speechReconnectDetector != null)
        {
            _host._speechReconnectDetector.OnIdleSpeechStarted -= HandleIdleSpeechReconnect;
            _host._speechReconnectDetector.OnIdleSpeechStarted += HandleIdleSpeechReconnect;
            _host._speechReconnectDetector.Reset();
        }

        if (_host.enableMicrophoneStreaming)
        {
            _host.EnsureMicrophoneStreamingOrRetry();
        }
    }

    /// <summary>
    /// Removing a handler that was never subscribed does nothing in C#, so this is safe to call in
    /// any state.
    /// </summary>
    internal void DisableSpeechTriggeredReconnect()
    {
        _host._awaitingSpeechReconnect = false;
        if (_host._speechReconnectDetector != null)
        {
            _host._speechReconnectDetector.OnIdleSpeechStarted -= HandleIdleSpeechReconnect;
        }
    }

    internal void HandleIdleSpeechReconnect()
    {
        BeginSpeechTriggeredReconnect(false);
    }

    /// <summary>
    /// The flow needs the armed flag set and no reconnect running. Muting leaves the armed flag on
    /// and only resets the detector, so TryReconnectIfDisconnected can resume later with fromUnmute
    /// true. The method is async void, so exceptions outside the try block are not returned to any
    /// caller.
    /// </summary>
    internal async void BeginSpeechTriggeredReconnect(bool fromUnmute = false)
    {
        if (!_host._awaitingSpeechReconnect || _host._isReconnecting || _host._userStoppedSession)
        {
            return;
        }

        // 先にミュートを確認する。ミュート中は接続せず VAD もリセットする。
        if (_host._isMicrophoneMutedByUser)
        {
            _host._speechReconnectDetector?.Reset();
            return;
        }

        // Setting _isReconnecting and disarming first keeps the detector from starting a second
        // attempt while this one awaits.
        _host._isReconnecting = true;
        DisableSpeechTriggeredReconnect();

        // 再接続中に取りこぼす発話をプリロールに退避する
        foreach (byte[] preRollChunk in _host._micPreRollBuffer?.SnapshotAndClear() ?? Array.Empty<byte[]>())
        {
            _host._playbackInterruptHandler.EnqueuePendingMicChunk(preRollChunk);
        }

        // fromUnmute only suppresses this log line; the rest of the flow is the same.
        if (!fromUnmute)
        {
            Debug.Log($"<color=cyan>LiveVoiceConversationController: 発話を検出したため再接続します...</color>");
        }
        _host.NotifyGeminiLiveConnectionStatus("再接続中...");

        // ミュートまたは停止されていたら待機状態に戻す。
        if (_host._isMicrophoneMutedByUser || _host._userStoppedSession)
        {
            _host._playbackInterruptHandler.ClearPendingMicChunks();
            _host._isReconnecting = false;
            // Still muted means the handler re-arms and waits for the next speech; a user stop
            // reports not-connected instead.
            if (!_host._userStoppedSession)
            {
                EnableSpeechTriggeredReconnect();
            }
            else
            {
                _host.NotifyGeminiLiveConnectionStatus("未接続");
            }
            return;
        }

        // A thrown exception is logged and handled like a failed connect.
        bool connected = false;
        try
        {
            connected = await AttemptSpeechTriggeredReconnectAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"LiveVoiceConversationController: 発話トリガー再接続で例外が発生しました: {ex.Message}");
        }
        // _isReconnecting is cleared before the setup wait, so a manual reconnect or a start can
        // begin during that window.
        _host._isReconnecting = false;

        if (connected)
        {
            // セットアップ完了を待つ
            float setupWait = 0f;
            // Each pass adds unscaledDeltaTime and yields, so the cap is about 15 real seconds
            // regardless of Time.timeScale; the loop also ends early on a user stop.
            while (!_host._sessionReady && setupWait < 15f && !_host._userStoppedSession)
            {
                setupWait += Time.unscaledDeltaTime;
                await Task.Yield();
            }

            if (_host._sessionReady)
            {
                return;
            }
        }

        // Reached on a failed connect or when setup never completed; queued chunks are dropped and
        // speech reconnect is re-armed unless the user stopped.
        _host._playbackInterruptHandler.ClearPendingMicChunks();
        if (!_host._userStoppedSession)
        {
            Debug.LogWarning($"LiveVoiceConversationController: 発話トリガー再接続に失敗しました。次の発話を待ちます。");
            _host.NotifyGeminiLiveConnectionStatus("未接続");
            EnableSpeechTriggeredReconnect();
        }
        else
        {
            _host.NotifyGeminiLiveConnectionStatus("未接続");
        }
    }

    /// <summary>
    /// Returns false for a missing session or a refused connect; exceptions go to the caller.
    /// Unlike ReconnectManuallyAsync it does not clear pending microphone chunks, so the pre-roll
    /// chunks queued just before remain. References and event bindings are refreshed before
    /// connecting, and the old session is disconnected first.
    /// </summary>
    internal async Task<bool> AttemptSpeechTriggeredReconnectAsync()
    {
        if (_host.geminiSession == null)
        {
            return false;
        }

        _host.CancelQueryToolSpeechFallback();
        _host.CancelContinueSpeechAfterToolAwait();
        _host.aivisPlayer?.FlushAndStop();
        // Cleared here so the caller's setup wait only ends once something sets it true for the
        // new session.
        _host._sessionReady = false;
        _host._responseTextBuffer.Clear();
        _host._spokenSpeechThisCycle.Clear();
        _host._playbackInterruptHandler.ResetPlaybackInterruptState();
        _host._interruptedStallWatch.Reset();
        _host._proactiveAiController.ResetProactiveState(resetTopicHistory: false);
        _host._lastAnyTranscriptionTime = Time.realtimeSinceStartup;

        _host.ResolveReferences();
        _host.BindEvents();
        _host._proactiveAiController.StartProactiveLoopIfNeeded();
        _host.memoryManager?.StartLoopIfNeeded();
        await _host.geminiSession.EnsureDisconnectedAsync().ConfigureAwait(true);
        _host.EnsureMicrophoneStreamingOrRetry();

        if (!await _host.geminiSession.ConnectAsync().ConfigureAwait(true))
        {
            return false;
        }

        _host.NotifyGeminiLiveModelName(_host.geminiSession.ModelName);
        _host.NotifyGeminiLiveStatusAfterConnect();
        return true;
    }

    /// <summary>
    /// Does nothing while stopped, starting or reconnecting, or when the session is ready and
    /// connected. If speech reconnect is armed it reconnects at once as an unmute; otherwise it
    /// starts a manual reconnect without awaiting, and that method catches its own connect errors.
    /// </summary>
    internal void TryReconnectIfDisconnected()
    {
        if (_host._userStoppedSession || _host._isStarting || _host._isReconnecting)
        {
            return;
        }

        _host.ResolveReferences();
        if (_host._sessionReady && _host.geminiSession != null && _host.geminiSession.IsConnected)
        {
            return;
        }

        if (!GeminiApiKeyStore.HasKey())
        {
            return;
        }

        if (_host._awaitingSpeechReconnect)
        {
            BeginSpeechTriggeredReconnect(true);
            return;
        }

        _ = ReconnectManuallyAsync();
    }

    /// <summary>
    /// A user-stopped session is not restarted. A live session is disconnected first with
    /// _hasReceivedSetupComplete cleared, so the new start waits for its own setup.
    /// </summary>
    internal async Task RestartConversationAfterApiKeyConfiguredAsync()
    {
        if (_host._userStoppedSession)
        {
            return;
        }

        _host.ResolveReferences();

        if (_host.geminiSession != null && _host.geminiSession.IsConnected)
        {
            _host.aivisPlayer?.FlushAndStop();
            _host._sessionReady = false;
            _host._hasReceivedSetupComplete = false;
            await _host.geminiSession.DisconnectAsync(suppressCaptureError: true).ConfigureAwait(true);
        }

        await StartConversationAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A call made while a start or reconnect runs is dropped, without setting _pendingReconnect. A
    /// missing key still marks the startup attempt finished, so code waiting on that flag does not
    /// wait forever.
    /// </summary>
    internal async Task StartConversationAsync()
    {
        if (_host._isStarting || _host._isReconnecting)
        {
            return;
        }

        if (!GeminiApiKeyStore.HasKey())
        {
            _host.NotifyGeminiLiveConnectionStatus("APIキー未設定");
            _host._startupAiConnectAttemptFinished = true;
            return;
        }

        // Clearing _userStoppedSession here lets reconnect handling work again after an earlier
        // StopConversationAsync.
        _host._userStoppedSession = false;
        _host._hasReceivedSetupComplete = false;
        _host._isStarting = true;
        _host._startupAiConnectAttemptFinished = false;

        _host.ResolveReferences();
        _host.BindEvents();
        _host.ClearPendingMicChunks();
        _host._micPreRollBuffer?.Clear();
        _host._responseTextBuffer.Clear();
        _host._spokenSpeechThisCycle.Clear();
        _host._sentMicChunkCount = 0;
        _host._lastMicSendLogRealtime = 0f;
        _host._loggedMicBlocked = false;
        _host.ResetPlaybackInterruptState();
        _host.ResetProactiveState(resetTopicHistory: false);
        _host._lastAnyTranscriptionTime = Time.realtimeSinceStartup;
        _host.StartProactiveLoopIfNeeded();
        _host.memoryManager?.StartLoopIfNeeded();
        _host.EnsureMicrophoneStreamingOrRetry();

        Debug.Log("<color=cyan>LiveVoiceConversationController: Gemini Live 接続を開始します...</color>");
        _host.NotifyGeminiLiveConnectionStatus("接続中...");

        bool startConnected = false;
        try
        {
            startConnected = _host.geminiSession != null && await _host.geminiSession.ConnectAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"LiveVoiceConversationController: 接続開始に失敗しました: {ex.Message}");
        }

        // When the key is still present the handler arms speech reconnect; if the key was removed
        // in the meantime, capture is stopped instead.
        if (!startConnected)
        {
            _host._isStarting = false;
            _host._startupAiConnectAttemptFinished = true;
            if (GeminiApiKeyStore.HasKey())
            {
                _host.NotifyGeminiLiveConnectionStatus("未接続");
                EnableSpeechTriggeredReconnect();
            }
            else
            {
                _host.microphoneCapture?.StopCapture();
                _host.NotifyGeminiLiveConnectionStatus("APIキー未設定");
            }
            return;
        }

        _host.NotifyGeminiLiveModelName(_host.geminiSession.ModelName);
        _host.NotifyGeminiLiveStatusAfterConnect();
        _host.lipSyncSetup?.RefreshLipSyncForCurrentModel();
        _host._isStarting = false;
        _host._startupAiConnectAttemptFinished = true;
        // A manual reconnect requested while this start ran is carried out here, only on the
        // success path.
        if (_host._pendingReconnect)
            await ReconnectManuallyAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// _userStoppedSession is set first, so connection-lost and reconnect code running during the
    /// awaits below returns early instead of re-arming. Events are unbound before the disconnect,
    /// and memory extraction runs after it.
    /// </summary>
    internal async Task StopConversationAsync()
    {
        _host._userStoppedSession = true;
        _host._interruptedStallWatch.Reset();
        DisableSpeechTriggeredReconnect();
        _host.StopProactiveLoop();
        _host.UnbindEvents();
        _host.microphoneCapture?.StopCapture();
        _host.microphoneCapture?.ClearStartFailure();
        _host.aivisPlayer?.FlushAndStop();
        _host._sessionReady = false;
        _host.ClearPendingMicChunks();
        _host._responseTextBuffer.Clear();
        _host._spokenSpeechThisCycle.Clear();

        if (_host.geminiSession != null)
        {
            await _host.geminiSession.DisconnectAsync(suppressCaptureError: true).ConfigureAwait(true);
        }

        await _host.ExtractMemoryOnLeavingAsync().ConfigureAwait(true);

        _host.NotifyGeminiLiveConnectionStatus("未接続");
    }

    /// <summary>
    /// The flag blocks a second quit sequence; only an exception inside QuitAfterFarewellAsync
    /// clears it again.
    /// </summary>
    internal void BeginConfirmedAppQuit()
    {
        if (_host._quitAfterFarewellInProgress)
        {
            return;
        }

        _host._quitAfterFarewellInProgress = true;
        Debug.Log("<color=lime>LiveVoiceConversationController: 確認済み終了を開始（発話・Waving 後に保存して終了）</color>");
        _ = QuitAfterFarewellAsync();
    }

    /// <summary>
    /// Waits up to 12 seconds for speech to begin, then up to 90 seconds for it to end; if speech
    /// never begins, the second loop exits at once after the first times out. A 300 ms pause, the
    /// wave and the stop follow, and Application.Quit has no effect in the Unity Editor.
    /// </summary>
    internal async Task QuitAfterFarewellAsync()
    {
        try
        {
            float speakStartDeadline = Time.realtimeSinceStartup + 12f;
            while (!_host.IsSpeaking && Time.realtimeSinceStartup < speakStartDeadline)
            {
                await Task.Yield();
            }

            float speakEndDeadline = Time.realtimeSinceStartup + 90f;
            while (_host.IsSpeaking && Time.realtimeSinceStartup < speakEndDeadline)
            {
                await Task.Yield();
            }

            await Task.Delay(300).ConfigureAwait(true);
            await PlayQuitWaveAnimationAsync();
            await StopConversationAsync();
            Application.Quit();
        }
        catch (Exception ex)
        {
            _host._quitAfterFarewellInProgress = false;
            Debug.LogError($"LiveVoiceConversationController: アプリ終了処理に失敗しました: {ex.Message}");
        }
    }

    /// <summary>
    /// Dance and any active pose mode are stopped first, then the coroutine is bridged to a Task
    /// through a TaskCompletionSource; each exit path of the coroutine invokes the callback that
    /// completes it.
    /// </summary>
    internal async Task PlayQuitWaveAnimationAsync()
    {
        _host.ResolveReferences();

        if (_host.danceController != null)
        {
            _host.danceController.StopDance();
        }

        if (_host.posePhotoController != null && _host.posePhotoController.IsPoseModeActive)
        {
            _host.posePhotoController.StopPoseMode();
        }

        TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
        _host.StartCoroutine(PlayQuitWaveAnimationCoroutine(() => completion.TrySetResult(true)));
        await completion.Task;
    }

    /// <summary>
    /// Waits for the animator, loads the Waving clip from Resources, crossfades to the default
    /// state and plays the clip once. On success it waits the blend time plus the clip length, for
    /// example blend b and a 2.0 s clip give b + 2.0 s, then releases control. A failed play
    /// releases control at once.
    /// </summary>
    internal System.Collections.IEnumerator PlayQuitWaveAnimationCoroutine(System.Action onComplete)
    {
        IdleMotion idleMotion = FindIdleMotionForQuit();
        if (idleMotion == null)
        {
            Debug.LogWarning("LiveVoiceConversationController: IdleMotion が見つからないため、終了時の Waving をスキップします。");
            onComplete?.Invoke();
            yield break;
        }

        yield return idleMotion.WaitForAnimatorReadyCoroutine();

        AnimationClip clip = Resources.Load<AnimationClip>("Animations/Touch/Waving");
        if (clip == null)
        {
            Debug.LogWarning("LiveVoiceConversationController: Resources/Animations/Touch/Waving が見つかりません。");
            onComplete?.Invoke();
            yield break;
        }

        idleMotion.BeginControlledPlayback();
        const float blend = LiveVoiceConversationController.QuitWaveBlendSeconds;
        yield return idleMotion.CrossfadeToDefaultStateAtStartCoroutine(blend);
        if (!idleMotion.PlayClipOnce(clip, blend))
        {
            Debug.LogWarning($"LiveVoiceConversationController: '{clip.name}' を再生できませんでした。");
            idleMotion.ReleaseInterrupt();
            onComplete?.Invoke();
            yield break;
        }

        if (blend > 0f)
        {
            yield return new WaitForSeconds(blend);
        }

        // The 0.01 s floor keeps a zero-length clip from skipping the wait entirely.
        yield return new WaitForSeconds(Mathf.Max(0.01f, clip.length));
        idleMotion.ReleaseInterrupt();
        onComplete?.Invoke();
    }

    /// <summary>
    /// Search order: an IdleMotion on the VRM instance or its parents, then in its children, then
    /// anywhere in the scene; returns null when none exists.
    /// </summary>
    internal IdleMotion FindIdleMotionForQuit()
    {
        UniVRM10.Vrm10Instance vrmInstance = Object.FindAnyObjectByType<UniVRM10.Vrm10Instance>();
        if (vrmInstance != null)
        {
            IdleMotion fromParent = vrmInstance.GetComponentInParent<IdleMotion>();
            if (fromParent != null)
            {
                return fromParent;
            }

            IdleMotion inChildren = vrmInstance.GetComponentInChildren<IdleMotion>();
            if (inChildren != null)
            {
                return inChildren;
            }
        }

        return Object.FindAnyObjectByType<IdleMotion>();
    }

    /// <summary>
    /// While a start or reconnect runs, the request only sets _pendingReconnect, and the running
    /// call picks it up.
    /// </summary>
    internal async Task ReconnectManuallyAsync()
    {
        if (_host._isStarting || _host._isReconnecting)
        {
            _host._pendingReconnect = true;
            return;
        }

        // Each pass clears _pendingReconnect first, so requests arriving during its awaits cause
        // exactly one more pass no matter how many arrive.
        do
        {
            _host._pendingReconnect = false;
            _host._isReconnecting = true;
            DisableSpeechTriggeredReconnect();
            _host._sessionReady = false;

            try
            {
                _host.CancelQueryToolSpeechFallback();
                _host.CancelContinueSpeechAfterToolAwait();
                _host.aivisPlayer?.FlushAndStop();
                _host.ClearPendingMicChunks();
                _host._micPreRollBuffer?.Clear();
                _host._responseTextBuffer.Clear();
                _host._spokenSpeechThisCycle.Clear();
                _host.ResetPlaybackInterruptState();
                _host._interruptedStallWatch.Reset();
                _host.ResetProactiveState(resetTopicHistory: false);
                _host._lastAnyTranscriptionTime = Time.realtimeSinceStartup;
                _host.NotifyGeminiLiveConnectionStatus("再接続中...");

                _host.ResolveReferences();
                _host.BindEvents();
                _host.StartProactiveLoopIfNeeded();
                _host.memoryManager?.StartLoopIfNeeded();

                if (_host.geminiSession != null)
                {
                    await _host.geminiSession.DisconnectAsync(suppressCaptureError: true).ConfigureAwait(true);
                }

                _host.EnsureMicrophoneStreamingOrRetry();

                if (_host.geminiSession == null || !await _host.geminiSession.ConnectAsync().ConfigureAwait(true))
                {
                    _host.NotifyGeminiLiveConnectionStatus("未接続");
                    EnableSpeechTriggeredReconnect();
                    _host.RaiseReconnectRequired("Gemini Live に再接続できませんでした。");
                    // In a do-while, continue jumps to the loop condition, so finally still clears
                    // _isReconnecting and a pending request is still honored.
                    continue;
                }

                _host.NotifyGeminiLiveModelName(_host.geminiSession.ModelName);
                _host.NotifyGeminiLiveStatusAfterConnect();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"LiveVoiceConversationController: 再接続失敗: {ex.Message}");
                _host.NotifyGeminiLiveConnectionStatus("未接続");
                EnableSpeechTriggeredReconnect();
                _host.RaiseReconnectRequired("Gemini Live に再接続できませんでした。");
            }
            finally
            {
                _host._isReconnecting = false;
            }
        }
        while (_host._pendingReconnect);
    }

    /// <summary>
    /// After the reconnect returns, it waits up to 15 real seconds for setup, but stops early once
    /// nothing is starting, reconnecting or pending and the session is not connected, which is how
    /// a failed connect ends the wait. Returns whether the session became ready.
    /// </summary>
    internal async Task<bool> ReconnectAfterConfigSaveAsync()
    {
        await ReconnectManuallyAsync().ConfigureAwait(true);
        float setupWait = 0f;
        while (!_host._sessionReady && setupWait < 15f && !_host._userStoppedSession
            && (_host._isReconnecting || _host._isStarting || _host._pendingReconnect
                || (_host.geminiSession != null && _host.geminiSession.IsConnected)))
        {
            setupWait += Time.unscaledDeltaTime;
            await Task.Yield();
        }
        return _host._sessionReady;
    }
}
