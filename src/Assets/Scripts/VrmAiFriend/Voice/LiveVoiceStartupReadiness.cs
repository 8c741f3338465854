/*
 * Drives the startup sequence of the live voice conversation for a host controller whose fields it
 * reads and writes directly. RunStartupReadinessAnnouncementAsync runs once per host. It waits for
 * the speech player, launching its app or showing install guidance if needed, then for the AI
 * session, the microphone and the hub restore. Each failed step gets a spoken notice, and the AI
 * greeting is sent only when no step failed and greeting is enabled. Every wait polls
 * realtimeSinceStartup with a timeout floor of one second, or five for the greeting.
 * HandleSetupComplete is a separate path: it runs when the AI session reports setup, marks the
 * session ready and flushes queued microphone audio.
 */
using System.Threading.Tasks;
using UniVRM10;
using UnityEngine;

// 起動時の"準備待ち→最初の発話"まわりのロジック。
// LiveVoiceConversationController から切り出されています。
public class LiveVoiceStartupReadiness
{
    /// <summary>
    /// The host's internal flags are the shared state; this class keeps none of its own.
    /// </summary>
    private readonly LiveVoiceConversationController _host;

    public LiveVoiceStartupReadiness(LiveVoiceConversationController host)
    {
        _host = host;
    }

    internal async void HandleSetupComplete()
    {
        // This is read before it is set, so the first call logs readiness and any later call logs
        // a reconnect success.
        bool wasReconnecting = _host._hasReceivedSetupComplete;
        _host._hasReceivedSetupComplete = true;
        _host._sessionReady = true;
        // Restarting the transcription timestamp keeps the freshness check from counting time
        // spent before this connection.
        _host._lastAnyTranscriptionTime = Time.realtimeSinceStartup;

        // 接続成功後はトグルを解除して、以後のすべての再接続を自動に戻す。
        _host._reconnectHandler.DisableSpeechTriggeredReconnect();

        if (wasReconnecting)
        {
            Debug.Log("<color=green>LiveVoiceConversationController: 再接続に成功しました</color>");
        }
        else
        {
            Debug.Log("<color=green>LiveVoiceConversationController: セッション準備完了</color>");
        }

        _host.NotifyGeminiLiveModelName(_host.geminiSession.ModelName);
        _host.NotifyGeminiLiveConnectionStatus("OK");

        // 準備完了前に溜まったマイク音声を送信する
        await _host._playbackInterruptHandler.FlushPendingMicChunksAsync();
    }

    internal async Task RunStartupReadinessAnnouncementAsync()
    {
        // Started is set before the first await, so a second call made while the sequence is still
        // running also returns here.
        if (_host._startupAnnounceStarted || _host._startupAnnounceCompleted)
        {
            return;
        }

        _host._startupAnnounceStarted = true;
        _host.ResolveReferences();

        try
        {
            // If the speech player is not ready, the sequence ends at once with no spoken notices,
            // because notices need that player. The greeting is marked sent so nothing later tries
            // it.
            if (!await EnsureAivisReadyForStartupAsync())
            {
                _host._startupHadAnnouncementFailure = true;
                _host._startupGreetingSent = true;
                return;
            }

            // The AI, microphone and hub checks each run even after an earlier one fails, so the
            // user hears every problem in turn.
            if (!await WaitForAiReadyAsync(LiveVoiceConversationController.StartupAnnounceAiWaitSeconds))
            {
                _host._startupHadAnnouncementFailure = true;
                await SpeakStartupAnnouncementAsync("AIに接続できません。");
            }

            if (!await WaitForMicrophoneReadyAsync(LiveVoiceConversationController.StartupAnnounceMicWaitSeconds))
            {
                _host._startupHadAnnouncementFailure = true;
                await SpeakStartupAnnouncementAsync("マイクが見つかりません。");
            }

            if (!await WaitForHubRestoreReadyAsync(LiveVoiceConversationController.StartupAnnounceHubWaitSeconds))
            {
                _host._startupHadAnnouncementFailure = true;
                await SpeakStartupAnnouncementAsync("ブイロイドハブに接続できません。");
            }

            // 事前アナウンスで失敗があった場合は、AI 起動挨拶に進まず操作可能を優先する。
            if (!_host._startupHadAnnouncementFailure && _host.enableStartupGreeting)
            {
                await TrySendStartupGreetingWhenReadyAsync();
            }
            else
            {
                _host._startupGreetingSent = true;
            }
        }
        finally
        {
            // Completed is set even if an exception escapes, so later callers see the sequence as
            // finished.
            _host._startupAnnounceCompleted = true;
        }
    }

    // AivisSpeech への接続を待ち、未接続ならアプリの起動を試みる。未インストールなら案内を出して終了する。
    internal async Task<bool> EnsureAivisReadyForStartupAsync()
    {
        _host.ResolveReferences();
        if (_host.aivisPlayer == null)
        {
            return false;
        }

        // Order of steps: already connected; initial wait; install guidance plus dialog when not
        // installed; otherwise launch, start guidance and a wait, then check guidance and one last
        // wait. The worst case is the three waits plus the clip lengths.
        if (IsAivisConnectedForStartup(_host.aivisPlayer.ConnectionStatus.Kind))
        {
            return true;
        }

        if (await WaitForAivisConnectedAsync(LiveVoiceConversationController.StartupAnnounceAivisInitialWaitSeconds))
        {
            return true;
        }

        bool appInstalled = AivisSpeechPlayer.IsApplicationInstalled();
        // Re-reads the connection after the wait. If it connected in the meantime, the
        // not-installed branch is skipped even when the install check returns false.
        bool hasProcess = IsAivisConnectedForStartup(_host.aivisPlayer.ConnectionStatus.Kind);

        if (!appInstalled && !hasProcess)
        {
            await PlayAivisStartupGuidanceClipAsync(AivisSpeechPlayer.StartupGuidanceClipKind.Install);
            ShowAivisNotInstalledDialog();
            Debug.LogWarning("LiveVoiceConversationController: AivisSpeech 未インストールのため起動チェックを終了します。");
            return false;
        }

        // アプリはあるが接続できない場合は、AivisSpeech の起動を行う
        AivisSpeechPlayer.TryLaunchAivisSpeechApplication();
        await PlayAivisStartupGuidanceClipAsync(AivisSpeechPlayer.StartupGuidanceClipKind.Start);

        if (await WaitForAivisConnectedAsync(LiveVoiceConversationController.StartupAnnounceAivisAfterStartWaitSeconds))
        {
            return true;
        }

        await PlayAivisStartupGuidanceClipAsync(AivisSpeechPlayer.StartupGuidanceClipKind.Check);

        if (await WaitForAivisConnectedAsync(LiveVoiceConversationController.StartupAnnounceAivisAfterCheckWaitSeconds))
        {
            return true;
        }

        Debug.LogWarning("LiveVoiceConversationController: AivisSpeech に接続できませんでした。");
        return false;
    }

    // 音源未登録（NoSpeakers）でも接続自体はできているため、待機成立とする。
    internal bool IsAivisConnectedForStartup(AivisSpeechPlayer.AivisConnectionKind kind)
    {
        return kind == AivisSpeechPlayer.AivisConnectionKind.Connected
            || kind == AivisSpeechPlayer.AivisConnectionKind.NoSpeakers;
    }

    internal async Task PlayAivisStartupGuidanceClipAsync(AivisSpeechPlayer.StartupGuidanceClipKind kind)
    {
        _host.ResolveReferences();
        if (_host.aivisPlayer == null)
        {
            return;
        }

        float clipLength;
        if (!_host.aivisPlayer.TryPlayStartupGuidanceClip(kind, out clipLength))
        {
            return;
        }

        // Waits for the clip length in whole milliseconds plus 120 ms, so the next clip or dialog
        // does not overlap it. For example, a 2.35 s clip gives 2350 + 120 = 2470 ms.
        await Task.Delay(Mathf.CeilToInt(clipLength * 1000f) + 120);
    }

    internal void ShowAivisNotInstalledDialog()
    {
        // Inactive objects are included, so a hidden menu view can still show the dialog. With no
        // view at all, the download page is opened directly.
        VrmMenuView menuView = Object.FindAnyObjectByType<VrmMenuView>(FindObjectsInactive.Include);
        if (menuView == null)
        {
            AivisSpeechPlayer.TryOpenDownloadPage();
            return;
        }

        menuView.ShowAivisNotInstalledDialog();
    }

    internal async Task<bool> WaitForAivisConnectedAsync(float timeoutSeconds)
    {
        // Polls the cached status every 400 ms and actively probes at most once every 2 s. Because
        // nextProbeAt starts at 0, the first pass probes at once.
        float deadline = Time.realtimeSinceStartup + Mathf.Max(1f, timeoutSeconds);
        float nextProbeAt = 0f;

        while (Time.realtimeSinceStartup < deadline)
        {
            _host.ResolveReferences();
            if (_host.aivisPlayer != null)
            {
                if (IsAivisConnectedForStartup(_host.aivisPlayer.ConnectionStatus.Kind))
                {
                    return true;
                }

                float now = Time.realtimeSinceStartup;
                if (now >= nextProbeAt)
                {
                    nextProbeAt = now + 2f;
                    // The probe is awaited inside the loop, so a slow probe can run past the
                    // deadline; the read after the loop catches a late connection.
                    var status = await _host.aivisPlayer.ProbeConnectionStatusAsync(false);
                    if (IsAivisConnectedForStartup(status.Kind))
                    {
                        return true;
                    }
                }
            }

            await Task.Delay(400);
        }

        _host.ResolveReferences();
        return _host.aivisPlayer != null && IsAivisConnectedForStartup(_host.aivisPlayer.ConnectionStatus.Kind);
    }

    // Gemini が接続済み・セットアップ完了するまで待つ。
    internal async Task<bool> WaitForAiReadyAsync(float timeoutSeconds)
    {
        // With no stored API key this returns false at once, so the AI notice is spoken without
        // any wait.
        if (!GeminiApiKeyStore.HasKey())
        {
            return false;
        }

        float deadline = Time.realtimeSinceStartup + Mathf.Max(1f, timeoutSeconds);
        while (Time.realtimeSinceStartup < deadline)
        {
            // A user stop ends the wait as a failure.
            if (_host._userStoppedSession)
            {
                return false;
            }

            // Needs both the host's ready flag, set in HandleSetupComplete, and the session's own
            // setup flag.
            if (_host._sessionReady && _host.geminiSession != null && _host.geminiSession.IsSetupComplete)
            {
                return true;
            }

            // 明示の実接続試行が終わっても未準備なら、setup 完了待ちで固まらない。
            if (_host._startupAiConnectAttemptFinished && !_host._sessionReady)
            {
                return false;
            }

            await Task.Delay(200);
        }

        return _host._sessionReady && _host.geminiSession != null && _host.geminiSession.IsSetupComplete;
    }

    // マイク始動の再試行・権限ハンドシェイク中であることを認識した上で、マイクのフレームが届くのを待つ。
    internal async Task<bool> WaitForMicrophoneReadyAsync(float timeoutSeconds)
    {
        _host.ResolveReferences();
        // Starts or retries microphone streaming first, so the loop below has frames to watch for.
        _host.EnsureMicrophoneStreamingOrRetry();

        float waitSeconds = Mathf.Max(1f, timeoutSeconds);
        float deadline = Time.realtimeSinceStartup + waitSeconds;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (_host.microphoneCapture != null && _host.microphoneCapture.IsReceivingAudio)
            {
                return true;
            }

            if (_host.microphoneCapture != null && _host.microphoneCapture.IsPermissionRequestInFlight)
            {
                // While a permission request is pending, each 200 ms poll pushes the deadline
                // back, so the timeout only counts from when the request ends. For example, a 10 s
                // timeout with a dialog open for 30 s waits about 40 s.
                deadline = Time.realtimeSinceStartup + waitSeconds;
            }

            await Task.Delay(200);
        }

        // タイムアウト時点でも権限ダイアログ待ちが続いている場合は、許諾が反映されるまで待つ。
        while (_host.microphoneCapture != null && _host.microphoneCapture.IsPermissionRequestInFlight)
        {
            if (_host.microphoneCapture.IsReceivingAudio)
            {
                return true;
            }

            await Task.Delay(200);
        }

        bool ready = _host.microphoneCapture != null && _host.microphoneCapture.IsReceivingAudio;
        // The permission dialog helper is called only when audio is absent and permission is not
        // authorized, so a silent but permitted microphone does not trigger it.
        if (!ready && !MicrophonePermissionHelper.IsAuthorized)
        {
            _host.ShowMicrophonePermissionDialogOnce();
        }

        return ready;
    }

    // 起動時ハブ復元が要求されていれば、成功/失敗で確定するまで待つ。
    internal async Task<bool> WaitForHubRestoreReadyAsync(float timeoutSeconds)
    {
        VrmMenuManager menuManager = Object.FindAnyObjectByType<VrmMenuManager>();
        // No menu manager, or no restore attempt, counts as ready. The hub notice is spoken only
        // when an attempted restore failed or did not settle in time.
        if (menuManager == null || !menuManager.IsStartupHubRestoreAttempted)
        {
            return true;
        }

        float deadline = Time.realtimeSinceStartup + Mathf.Max(1f, timeoutSeconds);
        while (Time.realtimeSinceStartup < deadline)
        {
            if (menuManager.IsStartupHubRestoreSettled)
            {
                return !menuManager.DidStartupHubRestoreFail;
            }

            await Task.Delay(200);
        }

        return menuManager.IsStartupHubRestoreSettled && !menuManager.DidStartupHubRestoreFail;
    }

    internal async Task SpeakStartupAnnouncementAsync(string phrase)
    {
        _host.ResolveReferences();
        // Nothing is spoken when there is no player or the phrase is blank.
        if (_host.aivisPlayer == null || string.IsNullOrWhiteSpace(phrase))
        {
            return;
        }

        _host.aivisPlayer.EnqueueSentence(phrase);
        await WaitUntilAivisNotSpeakingAsync(LiveVoiceConversationController.StartupAnnounceSpeechWaitSeconds);
    }

    internal async Task WaitUntilAivisNotSpeakingAsync(float timeoutSeconds)
    {
        float deadline = Time.realtimeSinceStartup + Mathf.Max(1f, timeoutSeconds);
        // First phase: waits up to 0.8 s for playback to start, because the sentence is only
        // enqueued and IsSpeaking may still be false. Without it, the next loop could return
        // before speech begins.
        float startWait = Time.realtimeSinceStartup + 0.8f;
        while (Time.realtimeSinceStartup < startWait)
        {
            if (_host.aivisPlayer != null && _host.aivisPlayer.IsSpeaking)
            {
                break;
            }

            await Task.Delay(50);
        }

        // Second phase: returns once speech stops or the player is gone. The deadline counts from
        // the call, so the start phase uses part of it.
        while (Time.realtimeSinceStartup < deadline)
        {
            if (_host.aivisPlayer == null || !_host.aivisPlayer.IsSpeaking)
            {
                return;
            }

            await Task.Delay(50);
        }
    }

    // アプリ起動直後、接続・音声合成・マイク・VRM の準備が揃ってから 1 回だけ挨拶を送る
    internal async Task TrySendStartupGreetingWhenReadyAsync()
    {
        // InFlight blocks a second concurrent call while the first is still polling.
        if (!_host.enableStartupGreeting || _host._startupGreetingSent || _host._startupGreetingInFlight)
        {
            return;
        }

        if (_host._startupHadAnnouncementFailure)
        {
            _host._startupGreetingSent = true;
            return;
        }

        _host._startupGreetingInFlight = true;
        // The timeout floor is 5 s, so a setting of 2 becomes 5. Readiness is polled every 200 ms.
        float deadline = Time.realtimeSinceStartup + Mathf.Max(5f, _host.startupGreetingTimeoutSeconds);

        try
        {
            while (Time.realtimeSinceStartup < deadline)
            {
                // Returns without marking the greeting sent when the session is stopped or
                // disconnected, so a later call can still try.
                if (_host._userStoppedSession || _host.geminiSession == null || !_host.geminiSession.IsConnected)
                {
                    return;
                }

                if (IsStartupGreetingReady())
                {
                    string instruction = BuildStartupGreetingInstruction();
                    Debug.Log("<color=cyan>LiveVoiceConversationController: 起動挨拶を送信します</color>");

                    // 送信直後に異常判定（鮮度タイムアウト）が挨拶向けの再接続を起こさないようにする
                    _host._lastAnyTranscriptionTime = Time.realtimeSinceStartup;
                    _host._micEchoCalibration.BeginStartupGreetingMicCalibration();
                    // Sent is set only after this send completes. If the send throws, Sent stays
                    // false and finally still clears InFlight.
                    await _host.geminiSession.SendUserTextAsync(instruction);
                    _host._startupGreetingSent = true;
                    return;
                }

                await Task.Delay(200);
            }

            Debug.LogWarning("LiveVoiceConversationController: 起動挨拶をスキップしました（準備待ちがタイムアウト）。");
            _host._startupGreetingSent = true;
        }
        finally
        {
            _host._startupGreetingInFlight = false;
        }
    }

    internal bool IsStartupGreetingReady()
    {
        if (_host._startupHadAnnouncementFailure)
        {
            return false;
        }

        if (!_host._sessionReady || _host.geminiSession == null || !_host.geminiSession.IsSetupComplete)
        {
            return false;
        }

        // This check is stricter than the startup wait: NoSpeakers does not count here, only a
        // full Connected.
        if (_host.aivisPlayer == null || _host.aivisPlayer.ConnectionStatus.Kind != AivisSpeechPlayer.AivisConnectionKind.Connected)
        {
            return false;
        }

        // Holds the greeting while the player is still speaking, for example a startup notice.
        if (_host.aivisPlayer.IsSpeaking)
        {
            return false;
        }

        // マイクが音声を受信し始めるまでは挨拶を待つ。
        if (_host.microphoneCapture == null || !_host.microphoneCapture.IsReceivingAudio)
        {
            return false;
        }

        // A VRM model instance must exist in the scene.
        if (Object.FindAnyObjectByType<Vrm10Instance>() == null)
        {
            return false;
        }

        return true;
    }

    internal string BuildStartupGreetingInstruction()
    {
        // Sent to the session as user text; its conditions ask for a short, varied greeting with
        // no tool calls.
        return "セッションが始まったところです。ユーザーへの短いあいさつをしてください。\n" +
               "条件:\n" +
               "- 1〜2文程度で短く\n" +
               "- 毎回違う言い回しにする（定型の繰り返しにしない）\n" +
               "- 人格設定に沿った口調で話す\n" +
               "- ツール呼び出しは不要（あいさつだけ）。set_expression や tool_code は使わず、読み上げもしない\n";
    }
}
