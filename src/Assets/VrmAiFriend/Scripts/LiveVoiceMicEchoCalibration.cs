/*
 * Manages microphone echo calibration for a voice-conversation controller. It measures idle
 * microphone noise and the speaker echo heard during speech playback, turns them into a
 * playback-gate threshold, and both stores that threshold and applies it to the level meter. There
 * are two ways to calibrate. The manual path is a coroutine that runs a silent phase and then
 * plays a test phrase. The startup path is event-driven: it measures while the startup greeting
 * plays, and a watchdog coroutine ends it if the greeting never finishes. Outside calibration,
 * rolling ambient samples keep the gate tuned, and device events decide when a fresh measurement
 * is due. All state lives in fields on the host controller.
 */
using System;
using System.Collections;
using UnityEngine;
using static LiveVoiceConversationController;

/// <summary>
/// マイク感度調整・エコーゲート・起動挨拶キャリブレーションを Composition で管理する。
/// </summary>
public class LiveVoiceMicEchoCalibration
{
    /// <summary>
    /// The only state this class owns. Every other read and write goes through the host's fields,
    /// and coroutines run on the host, so the host must be active for them to start.
    /// </summary>
    private readonly LiveVoiceConversationController _host;

    public LiveVoiceMicEchoCalibration(LiveVoiceConversationController host)
    {
        _host = host;
    }

    /// <summary>
    /// Returns true only when a new manual run was started. It refuses while a startup-greeting
    /// calibration is active, while a manual run still has a live coroutine, and while the host is
    /// inactive, because Unity cannot start coroutines on an inactive object.
    /// </summary>
    public bool StartMicSensitivityCalibration()
    {
        if (_host._startupGreetingMicCalibrationActive)
        {
            return false;
        }

        if (_host._micCalibrationInProgress)
        {
            // A set progress flag with no coroutine handle is treated as stale and cleared, so a
            // run that ended without resetting the flag cannot block new runs forever.
            if (_host._micCalibrationCoroutine == null)
            {
                _host._micCalibrationInProgress = false;
            }
            else
            {
                return false;
            }
        }

        if (!_host.isActiveAndEnabled)
        {
            return false;
        }

        if (_host._micCalibrationCoroutine != null)
        {
            _host.StopCoroutine(_host._micCalibrationCoroutine);
            _host._micCalibrationCoroutine = null;
        }

        // Captured before the run starts. The coroutine reads it to pick the test phrase that
        // announces a reconnect.
        _host._micCalibrationAnnounceReconnect = _host._recalibrateWhenMicReturns;
        // 新規調整では旧環境の保存値を使わない（マイク再接続時の再調整も同様）
        ApplyPlaybackGateCalibration(false, 0f, 0f, 0f, string.Empty);
        // Clears the preview and the session peak, so the meter shows only levels from this run.
        BeginMicCalibrationThresholdPreview();
        _host._micCalibrationCoroutine = _host.StartCoroutine(MicSensitivityCalibrationCoroutine());
        return true;
    }

    /// <summary>
    /// Cancels any run and wipes both stored and applied values. If capture is live and already has
    /// data, it also marks the ambient gate for a rebuild from fresh idle samples.
    /// </summary>
    public void ClearMicSensitivityCalibration()
    {
        if (_host._micCalibrationInProgress)
        {
            CancelMicSensitivityCalibration();
        }

        MicEchoCalibrationStore.Clear();
        ApplyPlaybackGateCalibration(false, 0f, 0f, 0f, string.Empty);
        _host._recalibrateWhenMicReturns = false;
        NotifyMicEchoCalibrationStatus(MicEchoCalibrationUiPhase.Idle, string.Empty);

        if (_host.microphoneCapture != null
            && _host.microphoneCapture.IsCapturing
            && _host.microphoneCapture.HasReceivedData)
        {
            RequestAmbientGateRefresh();
        }
    }

    /// <summary>
    /// True when there is no calibration, when a reconnected microphone still needs measuring, or
    /// when a refresh was explicitly requested.
    /// </summary>
    internal bool ShouldRefreshAmbientGate()
    {
        return !_host._isPlaybackGateCalibrated
               || _host._recalibrateWhenMicReturns
               || _host._ambientGateRefreshPending;
    }

    /// <summary>
    /// Requires a capture component, at least one physical device, audio actually flowing, and a
    /// named active device. The "(default)" placeholder name and names that look like virtual
    /// devices are rejected.
    /// </summary>
    internal bool HasUsablePhysicalMicrophoneForCalibration()
    {
        if (_host.microphoneCapture == null)
        {
            return false;
        }

        if (MicrophoneDeviceFilter.GetPhysicalMicrophoneDevices().Length == 0)
        {
            return false;
        }

        if (!_host.microphoneCapture.IsReceivingAudio)
        {
            return false;
        }

        string activeName = _host.microphoneCapture.ActiveDeviceName;
        if (string.IsNullOrEmpty(activeName) || activeName == "(default)")
        {
            return false;
        }

        if (MicrophoneDeviceFilter.IsLikelyVirtualDevice(activeName))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Empties the ambient window and the observed echo peak. Zeroing the last-adjust time lets the
    /// next eligible ObserveAmbientForAutoGate frame skip the interval wait.
    /// </summary>
    internal void RequestAmbientGateRefresh()
    {
        _host._ambientGateRefreshPending = true;
        _host._ambientIdleRmsSamples.Clear();
        _host._ambientEchoPeakObserved = 0f;
        _host._lastAmbientAdjustRealtime = 0f;
    }

    internal void BeginMicCalibrationThresholdPreview()
    {
        _host._micCalibrationPreviewActive = true;
        _host._micCalibrationPreviewRms = 0f;
        _host._micCalibrationIdleNoiseP95 = 0f;
        PcmAudioMetrics.ResetSessionPeakRms();
    }

    internal void EndMicCalibrationThresholdPreview()
    {
        _host._micCalibrationPreviewActive = false;
        _host._micCalibrationPreviewRms = 0f;
        _host._micCalibrationIdleNoiseP95 = 0f;
    }

    /// <summary>
    /// The preview only ever rises. For example, after a preview of 0.02 an input of 0.015 is
    /// ignored, and an input of 0.03 replaces it and updates the meter.
    /// </summary>
    internal void RaiseMicCalibrationThresholdPreview(float rms)
    {
        if (!_host._micCalibrationPreviewActive || rms <= _host._micCalibrationPreviewRms)
        {
            return;
        }

        _host._micCalibrationPreviewRms = rms;
        PcmAudioMetrics.ObserveMicLevel(rms, false, rms, _host._micCalibrationEchoPeak);
    }

    /// <summary>
    /// Resets every calibration field but leaves the applied gate values untouched. The startup
    /// flows pass stopAivis false so the greeting keeps playing.
    /// </summary>
    internal void CancelMicSensitivityCalibration(bool stopAivis = true)
    {
        if (_host._micCalibrationCoroutine != null)
        {
            _host.StopCoroutine(_host._micCalibrationCoroutine);
            _host._micCalibrationCoroutine = null;
        }

        _host._micCalibrationInProgress = false;
        _host._startupGreetingMicCalibrationActive = false;
        _host._micCalibrationEchoSampleCount = 0;
        _host._micCalibrationPhase = MicCalibrationPhase.None;
        _host._micCalibrationRmsSamples.Clear();
        _host._micCalibrationEchoPeak = 0f;
        EndMicCalibrationThresholdPreview();

        if (stopAivis)
        {
            _host.aivisPlayer?.FlushAndStop();
        }
    }

    /// <summary>
    /// Recomputes the threshold from the stored idle and echo inputs, so the applied value always
    /// follows the current formula and platform. The store is rewritten only when the stored
    /// threshold differs by more than 0.001. The saved timestamp is kept as it was.
    /// </summary>
    internal void LoadPlaybackGateCalibration()
    {
        if (MicEchoCalibrationStore.TryLoad(
                out float idleP95,
                out float echoPeak,
                out float thresh,
                out string savedAt))
        {
            float recomputed = ComputePlaybackGateThreshold(idleP95, echoPeak);
            ApplyPlaybackGateCalibration(true, idleP95, echoPeak, recomputed, savedAt);
            if (Mathf.Abs(recomputed - thresh) > 0.001f)
            {
                MicEchoCalibrationStore.Save(idleP95, echoPeak, recomputed);
            }
        }
        else
        {
            ApplyPlaybackGateCalibration(false, 0f, 0f, 0f, string.Empty);
        }
    }

    /// <summary>
    /// When calibrated is false, the idle, echo and threshold arguments are ignored and zeroed, and
    /// the meter falls back to its default full scale.
    /// </summary>
    internal void ApplyPlaybackGateCalibration(
        bool calibrated,
        float idleNoiseP95,
        float echoPeak,
        float threshold,
        string calibratedAtUtc)
    {
        _host._isPlaybackGateCalibrated = calibrated;
        _host._playbackGateIdleNoiseP95 = calibrated ? idleNoiseP95 : 0f;
        _host._playbackGateEchoPeak = calibrated ? echoPeak : 0f;
        _host._playbackGateThreshold = calibrated ? threshold : 0f;
        _host._playbackGateCalibratedAtUtc = calibratedAtUtc ?? string.Empty;
        if (calibrated)
        {
            PcmAudioMetrics.SetMeterFullScaleRms(
                PcmAudioMetrics.ResolveMeterFullScaleFromCalibration(
                    _host._playbackGateIdleNoiseP95,
                    _host._playbackGateEchoPeak,
                    _host._playbackGateThreshold));
        }
        else
        {
            PcmAudioMetrics.ResetMeterFullScaleRms();
        }
    }

    /// <summary>
    /// Runs the manual calibration in this order: check that the player and microphone are ready,
    /// measure silence, play the test phrase and measure its echo, then compute, save and apply the
    /// threshold. Every exit path resets the shared progress state, either through Fail or SoftSkip
    /// or at the end.
    /// </summary>
    internal IEnumerator MicSensitivityCalibrationCoroutine()
    {
        _host._micCalibrationInProgress = true;
        _host._startupGreetingMicCalibrationActive = false;
        _host._micCalibrationPhase = MicCalibrationPhase.None;
        _host._micCalibrationRmsSamples.Clear();
        _host._micCalibrationEchoPeak = 0f;
        _host._micCalibrationEchoSampleCount = 0;
        _host._loggedMicBlocked = false;

        _host.ResolveReferences();
        // Flushes queued speech so that no earlier sentence is still playing when the silent phase
        // begins.
        _host.aivisPlayer?.FlushAndStop();

        if (_host.aivisPlayer == null)
        {
            FailMicSensitivityCalibration("Aivis Speech が見つかりません。");
            yield break;
        }

        if (_host.aivisPlayer.ConnectionStatus.Kind != AivisSpeechPlayer.AivisConnectionKind.Connected)
        {
            FailMicSensitivityCalibration("Aivis Speech を起動してから再度お試しください。");
            yield break;
        }

        if (_host.microphoneCapture == null)
        {
            FailMicSensitivityCalibration("マイクが見つかりません。");
            yield break;
        }

        if (!_host.microphoneCapture.IsReceivingAudio)
        {
            _host.microphoneCapture.StartCapture();
        }

        if (!_host.microphoneCapture.IsReceivingAudio)
        {
            // Waits up to 15 seconds of real time for audio. Capture is restarted whenever it is
            // neither capturing nor starting.
            float micReadyDeadline = Time.realtimeSinceStartup + 15f;
            while (Time.realtimeSinceStartup < micReadyDeadline
                   && !_host.microphoneCapture.IsReceivingAudio)
            {
                if (!_host.microphoneCapture.IsCapturing && !_host.microphoneCapture.IsStarting)
                {
                    _host.microphoneCapture.StartCapture();
                }

                yield return null;
            }
        }

        if (!_host.microphoneCapture.IsReceivingAudio)
        {
            FailMicSensitivityCalibration("マイクの音声が届いていません。再接続後に数秒待ってから再度お試しください。");
            yield break;
        }

        // The user mute is lifted before measuring and is not restored afterwards.
        if (_host._isMicrophoneMutedByUser)
        {
            _host.SetMicrophoneMutedByUser(false);
        }

        NotifyMicEchoCalibrationStatus(
            MicEchoCalibrationUiPhase.SilentMeasure,
            "3秒間、黙っていください...");
        _host._micCalibrationPhase = MicCalibrationPhase.Silent;
        _host._micCalibrationRmsSamples.Clear();
        // The RMS list is filled only through CollectMicCalibrationSample while the phase is
        // Silent. This loop just waits, restarting capture if it stops.
        float silentEnd = Time.realtimeSinceStartup + MicCalibrationSilentSeconds;
        while (Time.realtimeSinceStartup < silentEnd)
        {
            if (!_host.microphoneCapture.IsReceivingAudio
                && !_host.microphoneCapture.IsCapturing
                && !_host.microphoneCapture.IsStarting)
            {
                _host.microphoneCapture.StartCapture();
            }

            yield return null;
        }

        // Too few frames means the noise percentile would be unreliable, so the run fails and the
        // previous stored calibration is reloaded.
        if (_host._micCalibrationRmsSamples.Count < MicCalibrationMinSilentSamples)
        {
            FailMicSensitivityCalibration(
                "マイク音声を取得できませんでした。再接続直後は数秒待ってから再度お試しください。");
            yield break;
        }

        // Takes the 95th percentile of frame RMS values, so rare spikes do not set the noise
        // level.
        float idleNoiseP95 = PcmAudioMetrics.ComputePercentile(_host._micCalibrationRmsSamples, 0.95f);
        // A room too noisy to calibrate still gets a noise-based gate with an echo peak of 0.
        // Commit saves it before SoftSkip reloads from the store, so the saved gate survives the
        // skip.
        if (idleNoiseP95 > MicCalibrationIdleNoiseMax)
        {
            CommitAmbientGateCalibration(idleNoiseP95, 0f);
            SoftSkipMicSensitivityCalibration(
                $"周囲ノイズに合わせて感度を更新しました（ノイズ {idleNoiseP95:F3}）",
                stopAivis: true);
            yield break;
        }

        _host._micCalibrationIdleNoiseP95 = idleNoiseP95;
        // Three times the idle noise, the same multiple ComputePlaybackGateThreshold uses as its
        // floor.
        RaiseMicCalibrationThresholdPreview(
            idleNoiseP95 * 3f);

        NotifyMicEchoCalibrationStatus(
            MicEchoCalibrationUiPhase.EchoMeasure,
            "テスト音声を再生します。黙ったままお待ちください...");
        _host._micCalibrationPhase = MicCalibrationPhase.Echo;
        _host._micCalibrationRmsSamples.Clear();
        _host._micCalibrationEchoPeak = 0f;
        _host._micCalibrationEchoSampleCount = 0;

        // Yields until the phrase finishes. Echo frames are recorded only while
        // IsAivisAudioActuallyPlaying reports sound, so silence before or after the phrase is
        // excluded.
        yield return _host.aivisPlayer.PlayCalibrationPhraseCoroutine(
            _host._micCalibrationAnnounceReconnect
                ? "マイクが再接続されました。マイクの感度を調整します。これはマイク調整用の音声です。"
                : "マイクの感度を調整します。これはマイク調整用の音声です。");

        if (_host._micCalibrationRmsSamples.Count < MicCalibrationMinEchoSamples)
        {
            FailMicSensitivityCalibration("テスト音声中のマイク計測に失敗しました。");
            yield break;
        }

        float echoPeak = _host._micCalibrationEchoPeak;

        // An echo below the minimum ratio times the noise means the speaker is barely heard, as
        // with headphones. The earlier stored calibration is reloaded instead of saving a new one.
        if (echoPeak < idleNoiseP95 * MicCalibrationEchoMinRatio)
        {
            SoftSkipMicSensitivityCalibration(
                "エコーがほとんど検出されませんでした（ヘッドホン利用時は調整不要です）。");
            yield break;
        }

        float threshold = ComputePlaybackGateThreshold(idleNoiseP95, echoPeak);
        MicEchoCalibrationStore.Save(idleNoiseP95, echoPeak, threshold);
        // The preview ends before Apply, so the meter switches to the final full scale without a
        // preview overlay.
        EndMicCalibrationThresholdPreview();
        ApplyPlaybackGateCalibration(
            true,
            idleNoiseP95,
            echoPeak,
            threshold,
            DateTime.UtcNow.ToString("o"));
        _host._ambientGateRefreshPending = false;

        string message = $"調整完了（閾値 {threshold:F3} / エコー {echoPeak:F3}）";
        Debug.Log(
            $"<color=green>LiveVoiceConversationController: マイク感度調整完了 "
            + $"idleP95={idleNoiseP95:F3} echoPeak={echoPeak:F3} threshold={threshold:F3}</color>");

        // Resets only these fields rather than calling Cancel. Cancel would also stop the
        // coroutine, and this coroutine is the one finishing.
        _host._micCalibrationPhase = MicCalibrationPhase.None;
        _host._micCalibrationInProgress = false;
        _host._micCalibrationCoroutine = null;

        NotifyMicEchoCalibrationStatus(MicEchoCalibrationUiPhase.Succeeded, message);
        // Queued after the gate is applied, so the completion sentence plays under the new
        // threshold.
        _host.aivisPlayer?.EnqueueSentence("マイクの感度調整が終わりました。");
        _host._recalibrateWhenMicReturns = false;
    }

    /// <summary>
    /// Restores the previously stored calibration, or none. Unlike SoftSkip, it leaves the
    /// reconnect and refresh flags set, so a later refresh can still happen.
    /// </summary>
    internal void FailMicSensitivityCalibration(string message, bool stopAivis = true)
    {
        Debug.LogWarning("LiveVoiceConversationController: マイク感度調整失敗 — " + message);
        CancelMicSensitivityCalibration(stopAivis);
        LoadPlaybackGateCalibration();
        NotifyMicEchoCalibrationStatus(MicEchoCalibrationUiPhase.Failed, message);
    }

    /// <summary>
    /// Like Fail, but treated as a normal outcome. It clears the reconnect and refresh flags and
    /// reports the Idle phase rather than Failed.
    /// </summary>
    internal void SoftSkipMicSensitivityCalibration(string message, bool stopAivis = true)
    {
        Debug.Log("LiveVoiceConversationController: マイク感度調整をスキップ — " + message);
        CancelMicSensitivityCalibration(stopAivis);
        LoadPlaybackGateCalibration();
        _host._recalibrateWhenMicReturns = false;
        _host._ambientGateRefreshPending = false;
        NotifyMicEchoCalibrationStatus(MicEchoCalibrationUiPhase.Idle, message);
    }

    /// <summary>
    /// Starts a calibration that is driven by the greeting rather than by a coroutine. Samples
    /// arrive through CollectMicCalibrationSample, the Silent-to-Echo switch happens in the
    /// sentence-start handler, and finishing happens in the playback-idle handler or the watchdog.
    /// </summary>
    internal void BeginStartupGreetingMicCalibration()
    {
        _host.ResolveReferences();
        _host.WireAivisPlaybackEvents();

        // Any run already in progress is left alone, including a manual one.
        if (_host._micCalibrationInProgress)
        {
            return;
        }

        if (_host.microphoneCapture == null || !_host.microphoneCapture.IsReceivingAudio)
        {
            Debug.Log(
                "LiveVoiceConversationController: 起動挨拶時の感度調整をスキップ（マイク未受信）");
            return;
        }

        // The watchdog shares the manual coroutine's handle slot, so Cancel stops whichever one is
        // running.
        if (_host._micCalibrationCoroutine != null)
        {
            _host.StopCoroutine(_host._micCalibrationCoroutine);
            _host._micCalibrationCoroutine = null;
        }

        _host._micCalibrationInProgress = true;
        _host._startupGreetingMicCalibrationActive = true;
        _host._micCalibrationPhase = MicCalibrationPhase.Silent;
        _host._micCalibrationRmsSamples.Clear();
        _host._micCalibrationEchoPeak = 0f;
        _host._micCalibrationEchoSampleCount = 0;
        _host._micCalibrationIdleNoiseP95 = 0f;
        BeginMicCalibrationThresholdPreview();

        Debug.Log(
            "<color=cyan>LiveVoiceConversationController: 起動挨拶を利用してマイク感度を調整します</color>");
        NotifyMicEchoCalibrationStatus(
            MicEchoCalibrationUiPhase.SilentMeasure,
            "起動挨拶の準備中に感度を計測しています...");

        _host._micCalibrationCoroutine =
            _host.StartCoroutine(StartupGreetingMicCalibrationWatchdogCoroutine());
    }

    /// <summary>
    /// Waits at least 15 seconds, or the configured greeting timeout if that is longer. It exits
    /// quietly if Finalize or a skip already cleared the active flag.
    /// </summary>
    internal IEnumerator StartupGreetingMicCalibrationWatchdogCoroutine()
    {
        float deadline = Time.realtimeSinceStartup
                         + Mathf.Max(15f, _host.startupGreetingTimeoutSeconds);
        while (_host._startupGreetingMicCalibrationActive
               && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }

        // Cleared before any skip or finalize, because those call Cancel, which would otherwise
        // try to stop this same coroutine.
        _host._micCalibrationCoroutine = null;

        if (!_host._startupGreetingMicCalibrationActive)
        {
            yield break;
        }

        // Still in the Silent phase at the deadline means the greeting never started.
        if (_host._micCalibrationPhase == MicCalibrationPhase.Silent)
        {
            SoftSkipMicSensitivityCalibration(
                "起動挨拶の再生が始まらなかったため感度調整をスキップしました。",
                stopAivis: false);
            yield break;
        }

        // An Echo phase that reached the deadline is finalized with whatever echo frames were
        // collected.
        if (_host._micCalibrationPhase == MicCalibrationPhase.Echo)
        {
            FinalizeStartupGreetingMicCalibration();
        }
    }

    /// <summary>
    /// The first sentence start ends the silent phase. Later sentences return early because the
    /// phase is then Echo.
    /// </summary>
    internal void HandleAivisSentencePlaybackStartedForMicCalibration(string sentenceText)
    {
        if (!_host._startupGreetingMicCalibrationActive
            || _host._micCalibrationPhase != MicCalibrationPhase.Silent)
        {
            return;
        }

        // Applies the same minimum-sample and noise checks as the manual coroutine, but keeps the
        // greeting playing.
        if (_host._micCalibrationRmsSamples.Count < MicCalibrationMinSilentSamples)
        {
            SoftSkipMicSensitivityCalibration(
                "起動挨拶開始までの無音サンプルが不足したため感度調整をスキップしました。",
                stopAivis: false);
            return;
        }

        float idleNoiseP95 = PcmAudioMetrics.ComputePercentile(
            _host._micCalibrationRmsSamples,
            0.95f);
        if (idleNoiseP95 > MicCalibrationIdleNoiseMax)
        {
            CommitAmbientGateCalibration(idleNoiseP95, 0f);
            SoftSkipMicSensitivityCalibration(
                $"周囲ノイズに合わせて感度を更新しました（ノイズ {idleNoiseP95:F3}）",
                stopAivis: false);
            return;
        }

        _host._micCalibrationIdleNoiseP95 = idleNoiseP95;
        RaiseMicCalibrationThresholdPreview(
            idleNoiseP95 * 3f);
        _host._micCalibrationPhase = MicCalibrationPhase.Echo;
        _host._micCalibrationRmsSamples.Clear();
        _host._micCalibrationEchoPeak = 0f;
        _host._micCalibrationEchoSampleCount = 0;
        NotifyMicEchoCalibrationStatus(
            MicEchoCalibrationUiPhase.EchoMeasure,
            "起動挨拶の音声で感度を計測しています...");
        Debug.Log(
            $"<color=cyan>LiveVoiceConversationController: 起動挨拶エコー計測開始 idleP95={idleNoiseP95:F3}</color>");
    }

    /// <summary>
    /// Playback going idle ends the measurement. If this happens during Silent, the greeting never
    /// produced sound, so calibration is skipped.
    /// </summary>
    internal void HandleAivisPlaybackIdleForMicCalibration()
    {
        if (!_host._startupGreetingMicCalibrationActive)
        {
            return;
        }

        if (_host._micCalibrationPhase == MicCalibrationPhase.Silent)
        {
            SoftSkipMicSensitivityCalibration(
                "起動挨拶が再生されなかったため感度調整をスキップしました。",
                stopAivis: false);
            return;
        }

        if (_host._micCalibrationPhase == MicCalibrationPhase.Echo)
        {
            FinalizeStartupGreetingMicCalibration();
        }
    }

    /// <summary>
    /// Uses the dedicated echo counter for the sample check. The idle value comes from the
    /// sentence-start handler.
    /// </summary>
    internal void FinalizeStartupGreetingMicCalibration()
    {
        if (!_host._startupGreetingMicCalibrationActive)
        {
            return;
        }

        float idleNoiseP95 = _host._micCalibrationIdleNoiseP95;
        float echoPeak = _host._micCalibrationEchoPeak;

        if (_host._micCalibrationEchoSampleCount < MicCalibrationMinEchoSamples)
        {
            SoftSkipMicSensitivityCalibration(
                "起動挨拶中のマイク計測が不足したため感度調整をスキップしました。",
                stopAivis: false);
            return;
        }

        if (echoPeak < idleNoiseP95 * MicCalibrationEchoMinRatio)
        {
            SoftSkipMicSensitivityCalibration(
                "エコーがほとんど検出されませんでした（ヘッドホン利用時は調整不要です）。",
                stopAivis: false);
            return;
        }

        float threshold = ComputePlaybackGateThreshold(idleNoiseP95, echoPeak);
        MicEchoCalibrationStore.Save(idleNoiseP95, echoPeak, threshold);
        EndMicCalibrationThresholdPreview();
        ApplyPlaybackGateCalibration(
            true,
            idleNoiseP95,
            echoPeak,
            threshold,
            DateTime.UtcNow.ToString("o"));
        _host._ambientGateRefreshPending = false;
        _host._recalibrateWhenMicReturns = false;

        string message = $"調整完了（閾値 {threshold:F3} / エコー {echoPeak:F3}）";
        Debug.Log(
            $"<color=green>LiveVoiceConversationController: 起動挨拶でマイク感度調整完了 "
            + $"idleP95={idleNoiseP95:F3} echoPeak={echoPeak:F3} threshold={threshold:F3}</color>");

        // Resets flags after the gate is applied. Cancel does not touch the gate fields, and it
        // also stops the watchdog when finalization came from the idle handler.
        CancelMicSensitivityCalibration(stopAivis: false);
        NotifyMicEchoCalibrationStatus(MicEchoCalibrationUiPhase.Succeeded, message);
    }

    /// <summary>
    /// Counts calibration phrase playback as playing even when the audio source itself is not
    /// reported as playing.
    /// </summary>
    internal bool IsAivisAudioActuallyPlaying()
    {
        if (_host.aivisPlayer == null)
        {
            return false;
        }

        if (_host.aivisPlayer.IsCalibrationPlaying)
        {
            return true;
        }

        AudioSource playbackSource = _host.aivisPlayer.PlaybackSource;
        return playbackSource != null && playbackSource.isPlaying;
    }

    /// <summary>
    /// Worked example: with idle 0.004 and echo 0.05, the floor is max(0.012, 0.01) = 0.012. If the
    /// ratio term is under 0.006, the margin is 0.006 and the threshold is max(0.012, 0.056) =
    /// 0.056, before the Windows division and the final floor.
    /// </summary>
    internal float ComputePlaybackGateThreshold(float idleNoiseP95, float echoPeak)
    {
        float floor = Mathf.Max(
            idleNoiseP95 * 3f,
            0.01f);

        float threshold;
        // An echo too weak to matter falls back to the noise floor. This is the path ambient
        // commits with an echo peak of 0 take when idle noise is positive.
        if (echoPeak < idleNoiseP95 * MicCalibrationEchoMinRatio)
        {
            threshold = floor;
        }
        else
        {
            float echoMargin = Mathf.Max(
                echoPeak * PlaybackGateEchoMarginRatio,
                idleNoiseP95 * 0.5f,
                0.006f);
            threshold = Mathf.Max(floor, echoPeak + echoMargin);
        }

        if (IsWindowsRuntime())
        {
            // On Windows the threshold is divided by the boost factor, which lowers it.
            threshold /= WindowsMicSensitivityBoost;
        }

        return Mathf.Max(threshold, PlaybackGateThresholdFloor);
    }

    internal bool IsWindowsRuntime()
    {
        return Application.platform == RuntimePlatform.WindowsPlayer
               || Application.platform == RuntimePlatform.WindowsEditor;
    }

    /// <summary>
    /// Computes, saves and applies a threshold in one step, then clears both refresh flags. It is
    /// used by noisy-room skips and by ambient auto-updates.
    /// </summary>
    internal void CommitAmbientGateCalibration(float idleNoiseP95, float echoPeak)
    {
        float threshold = ComputePlaybackGateThreshold(idleNoiseP95, echoPeak);
        MicEchoCalibrationStore.Save(idleNoiseP95, echoPeak, threshold);
        ApplyPlaybackGateCalibration(
            true,
            idleNoiseP95,
            echoPeak,
            threshold,
            DateTime.UtcNow.ToString("o"));
        _host._recalibrateWhenMicReturns = false;
        _host._ambientGateRefreshPending = false;
        if (_host.logAmbientGate)
        {
            Debug.Log(
                $"<color=cyan>LiveVoiceConversationController: 周囲ノイズに合わせて感度を自動更新 "
                + $"idleP95={idleNoiseP95:F3} echoPeak={echoPeak:F3} threshold={threshold:F3}</color>");
        }
    }

    /// <summary>
    /// Feeds the ambient-care detector only in normal conditions. Every blocked frame is reported
    /// as suppressed, so the detector knows about the gap rather than just missing frames.
    /// </summary>
    internal void ObserveAmbientCare(byte[] pcm)
    {
        if (!_host._ambientCareEnabled
            || _host._userStoppedSession
            || _host._micCalibrationInProgress)
        {
            _host._ambientCareDetector.NotifySuppressed();
            return;
        }

        bool ghostGateBlocks = _host._isMicrophoneMutedByUser
                               || _host.IsSpeaking
                               || _host._postSpeechMuteTimer > 0f;
        if (ghostGateBlocks)
        {
            _host._ambientCareDetector.NotifySuppressed();
            return;
        }

        // The situation mode is loaded from the store on every frame.
        var situationMode = SituationModeStore.Load();
        if (situationMode != SituationMode.Normal)
        {
            _host._ambientCareDetector.NotifySuppressed();
            return;
        }

        float rms = PcmAudioMetrics.ComputeRms(pcm);
        AmbientCareEventKind detected = _host._ambientCareDetector.Process(
            rms,
            Time.realtimeSinceStartup,
            detectionEnabled: true);
        if (detected == AmbientCareEventKind.None)
        {
            return;
        }

        // A detected event is stored only when none is pending, so an earlier event is never
        // overwritten before it is consumed.
        if (_host._pendingAmbientCareEvent == AmbientCareEventKind.None)
        {
            _host._pendingAmbientCareEvent = detected;
        }
    }

    /// <summary>
    /// Keeps the gate tuned to the room outside calibration. It collects idle RMS while not
    /// speaking, tracks the echo peak while speaking, and at intervals recomputes and commits the
    /// threshold when it has drifted.
    /// </summary>
    internal void ObserveAmbientForAutoGate(byte[] pcm)
    {
        if (_host._userStoppedSession
            || _host._micCalibrationInProgress
            || _host._isMicrophoneMutedByUser)
        {
            return;
        }

        if (_host.microphoneCapture == null || !_host.microphoneCapture.IsReceivingAudio)
        {
            return;
        }

        if (MicrophoneDeviceFilter.GetPhysicalMicrophoneDevices().Length == 0)
        {
            return;
        }

        float rms = PcmAudioMetrics.ComputeRms(pcm);

        // While speaking, frames never enter the idle window. Only frames below the current
        // threshold can raise the observed echo peak.
        if (_host.IsSpeaking)
        {
            if (_host._isPlaybackGateCalibrated
                && _host._playbackGateThreshold > 0f
                && rms >= _host._playbackGateThreshold)
            {
                return;
            }

            if (rms > _host._ambientEchoPeakObserved)
            {
                _host._ambientEchoPeakObserved = rms;
            }

            return;
        }

        _host._ambientIdleRmsSamples.Add(rms);
        // Keeps the window at the maximum size by dropping the oldest frames first.
        if (_host._ambientIdleRmsSamples.Count > AmbientGateMaxIdleSamples)
        {
            int removeCount = _host._ambientIdleRmsSamples.Count - AmbientGateMaxIdleSamples;
            _host._ambientIdleRmsSamples.RemoveRange(0, removeCount);
        }

        bool shouldRun = ShouldRefreshAmbientGate() || _host._isPlaybackGateCalibrated;
        if (!shouldRun)
        {
            return;
        }

        if (_host._ambientIdleRmsSamples.Count < AmbientGateMinIdleSamples)
        {
            return;
        }

        // A zero last-adjust time, as after RequestAmbientGateRefresh, allows an immediate update.
        if (_host._lastAmbientAdjustRealtime > 0f
            && Time.realtimeSinceStartup - _host._lastAmbientAdjustRealtime < AmbientGateAdjustIntervalSeconds)
        {
            return;
        }

        _host._lastAmbientAdjustRealtime = Time.realtimeSinceStartup;

        float idleNoiseP95 = PcmAudioMetrics.ComputePercentile(
            _host._ambientIdleRmsSamples,
            0.95f);
        float echoPeak = ResolveAmbientEchoPeakForUpdate();
        float threshold = ComputePlaybackGateThreshold(idleNoiseP95, echoPeak);
        // Pending refreshes or reconnects always force a commit. Otherwise, changes under 0.005 in
        // both the threshold and idle noise are ignored to avoid rewriting the store on every
        // interval.
        bool matchesSaved = _host._isPlaybackGateCalibrated
                            && !_host._ambientGateRefreshPending
                            && !_host._recalibrateWhenMicReturns
                            && Mathf.Abs(threshold - _host._playbackGateThreshold) < 0.005f
                            && Mathf.Abs(idleNoiseP95 - _host._playbackGateIdleNoiseP95) < 0.005f;

        if (matchesSaved)
        {
            return;
        }

        CommitAmbientGateCalibration(idleNoiseP95, echoPeak);
        // The echo peak is reset after a commit, so the next cycle measures echo afresh.
        _host._ambientEchoPeakObserved = 0f;
    }

    /// <summary>
    /// Merges the observed echo with the saved echo. A missing value defers to the other. An
    /// observed peak up to 5% above the saved one replaces it, and may even be lower. A larger one
    /// blends 40% of the way: saved 0.1 with observed 0.2 gives 0.14.
    /// </summary>
    internal float ResolveAmbientEchoPeakForUpdate()
    {
        if (_host._ambientEchoPeakObserved <= 0f)
        {
            return _host._playbackGateEchoPeak;
        }

        if (_host._playbackGateEchoPeak <= 0f)
        {
            return _host._ambientEchoPeakObserved;
        }

        if (_host._ambientEchoPeakObserved <= _host._playbackGateEchoPeak * 1.05f)
        {
            return _host._ambientEchoPeakObserved;
        }

        return Mathf.Lerp(
            _host._playbackGateEchoPeak,
            _host._ambientEchoPeakObserved,
            0.4f);
    }

    internal void NotifyMicEchoCalibrationStatus(MicEchoCalibrationUiPhase phase, string message)
    {
        _host.RaiseMicEchoCalibrationStatusChanged(new MicEchoCalibrationStatus(phase, message));
    }

    /// <summary>
    /// Routes one frame by phase. Silent frames build the noise list, and Echo frames build the
    /// echo list and running peak. Frames in any other phase are ignored.
    /// </summary>
    internal void CollectMicCalibrationSample(byte[] pcm)
    {
        float rms = PcmAudioMetrics.ComputeRms(pcm);

        if (_host._micCalibrationPhase == MicCalibrationPhase.Silent)
        {
            // During startup silence, frames heard while the greeting is already playing would
            // include echo, so they are dropped.
            if (_host._startupGreetingMicCalibrationActive && IsAivisAudioActuallyPlaying())
            {
                return;
            }

            _host._micCalibrationRmsSamples.Add(rms);
            PcmAudioMetrics.ObserveMicLevel(rms, false, 0f, 0f);
            RaiseMicCalibrationThresholdPreview(rms);
            return;
        }

        if (_host._micCalibrationPhase != MicCalibrationPhase.Echo
            || _host.aivisPlayer == null
            || !IsAivisAudioActuallyPlaying())
        {
            return;
        }

        _host._micCalibrationRmsSamples.Add(rms);
        _host._micCalibrationEchoSampleCount++;
        if (rms > _host._micCalibrationEchoPeak)
        {
            _host._micCalibrationEchoPeak = rms;
        }

        float idleNoiseForMeter = _host._micCalibrationIdleNoiseP95;
        // Recomputes the threshold from the running peak on every frame, so the live meter and
        // preview follow the threshold as it would be committed right now.
        float meterThreshold = ComputePlaybackGateThreshold(
            idleNoiseForMeter,
            _host._micCalibrationEchoPeak);
        PcmAudioMetrics.ObserveMicLevel(
            rms,
            false,
            meterThreshold,
            _host._micCalibrationEchoPeak);
        RaiseMicCalibrationThresholdPreview(meterThreshold);
    }

    internal void WireMicrophoneCaptureReadyEvent()
    {
        _host.ResolveReferences();
        if (_host.microphoneCapture == null)
        {
            return;
        }

        // Removing each handler before adding it keeps repeated wiring calls from subscribing
        // twice.
        _host.microphoneCapture.OnCaptureReady -= HandleMicrophoneCaptureReady;
        _host.microphoneCapture.OnCaptureReady += HandleMicrophoneCaptureReady;
        _host.microphoneCapture.OnCaptureLost -= HandleMicrophoneCaptureLost;
        _host.microphoneCapture.OnCaptureLost += HandleMicrophoneCaptureLost;
        _host.microphoneCapture.OnPermissionDenied -= HandleMicrophonePermissionDenied;
        _host.microphoneCapture.OnPermissionDenied += HandleMicrophonePermissionDenied;
        // Sets the baseline that DetectPhysicalMicrophonePresenceChanges compares against.
        _host._hadPhysicalMicrophone = MicrophoneDeviceFilter.GetPhysicalMicrophoneDevices().Length > 0;

        if (ShouldRefreshAmbientGate())
        {
            RequestAmbientGateRefresh();
        }
    }

    internal void UnwireMicrophoneCaptureReadyEvent()
    {
        if (_host.microphoneCapture == null)
        {
            return;
        }

        _host.microphoneCapture.OnCaptureReady -= HandleMicrophoneCaptureReady;
        _host.microphoneCapture.OnCaptureLost -= HandleMicrophoneCaptureLost;
        _host.microphoneCapture.OnPermissionDenied -= HandleMicrophonePermissionDenied;
    }

    /// <summary>
    /// A microphone that becomes ready triggers an ambient refresh only when one is needed and the
    /// device is physical and receiving audio.
    /// </summary>
    internal void HandleMicrophoneCaptureReady()
    {
        if (_host._userStoppedSession)
        {
            return;
        }

        if (!ShouldRefreshAmbientGate())
        {
            return;
        }

        if (!HasUsablePhysicalMicrophoneForCalibration())
        {
            return;
        }

        RequestAmbientGateRefresh();
    }

    internal void HandleMicrophoneCaptureLost()
    {
        // Marks a reconnect recalibration only when no physical device remains, not when one of
        // several devices drops.
        if (MicrophoneDeviceFilter.GetPhysicalMicrophoneDevices().Length == 0)
        {
            _host._recalibrateWhenMicReturns = true;
        }
    }

    internal void HandleMicrophonePermissionDenied()
    {
        ShowMicrophonePermissionDialogOnce();
    }

    /// <summary>
    /// Shows the dialog at most once. The flag is set before the lookup, so a missing menu view
    /// also prevents later attempts. It is skipped while permission is granted or a request is
    /// pending.
    /// </summary>
    internal void ShowMicrophonePermissionDialogOnce()
    {
        if (_host._microphonePermissionDialogShown)
        {
            return;
        }

        if (MicrophonePermissionHelper.IsAuthorized)
        {
            return;
        }

        if (_host.microphoneCapture != null && _host.microphoneCapture.IsPermissionRequestInFlight)
        {
            return;
        }

        _host._microphonePermissionDialogShown = true;
        UnityEngine.Object.FindAnyObjectByType<VrmMenuView>(
                FindObjectsInactive.Include)
            ?.ShowMicrophonePermissionDialog();
    }

    /// <summary>
    /// Polls for a physical microphone and acts on changes. Losing every device flags a
    /// recalibration, and gaining one restarts capture and requests a refresh.
    /// </summary>
    internal void DetectPhysicalMicrophonePresenceChanges()
    {
        bool hasPhysical = MicrophoneDeviceFilter.GetPhysicalMicrophoneDevices().Length > 0;
        if (_host._hadPhysicalMicrophone && !hasPhysical)
        {
            _host._recalibrateWhenMicReturns = true;
        }
        else if (!_host._hadPhysicalMicrophone && hasPhysical)
        {
            _host.microphoneCapture?.StartCapture();
            if (ShouldRefreshAmbientGate())
            {
                RequestAmbientGateRefresh();
            }
        }

        _host._hadPhysicalMicrophone = hasPhysical;
    }
}
