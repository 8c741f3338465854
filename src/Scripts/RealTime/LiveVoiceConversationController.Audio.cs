/*
 * Routes each microphone chunk of a live voice conversation to one destination: calibration,
 * idle-speech reconnect detection, playback-interrupt detection, a pending buffer, or the Gemini
 * session. The handler keeps no state of its own and reads and writes the host controller's fields
 * directly. An interrupt, whether detected locally or reported by the session, stops playback,
 * clears the response buffers and stops any pose. It then sends a pre-roll of recent mic audio and
 * queues chunks that arrive while that send is running. Chunks that arrive before the session is
 * ready wait in a byte-capped queue, and FlushPendingMicChunksAsync sends them later.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

public class LiveVoicePlaybackInterruptHandler
{
    private readonly LiveVoiceConversationController _host;

    public LiveVoicePlaybackInterruptHandler(LiveVoiceConversationController host)
    {
        this._host = host;
    }

    /// <summary>
    /// Builds new detectors from the host settings. The old playback detector is unsubscribed first
    /// so that the discarded instance can no longer call HandlePlaybackInterrupt.
    /// </summary>
    internal void InitializeSpeechDetectors()
    {
        if (this._host._playbackInterruptDetector != null)
        {
            this._host._playbackInterruptDetector.OnSpeechStarted -= this.HandlePlaybackInterrupt;
        }

        this._host._playbackInterruptDetector = new LocalSpeechActivityDetector(
            this._host.playbackInterruptMinAbsoluteThreshold,
            this._host.playbackInterruptNoiseFloorMultiplier,
            this._host.playbackInterruptPlaybackMinThreshold,
            this._host.playbackInterruptPlaybackRmsDelta,
            this._host.playbackInterruptMinConsecutiveChunks,
            this._host.playbackInterruptCooldownSeconds);

        this._host._playbackInterruptDetector.OnSpeechStarted += this.HandlePlaybackInterrupt;

        this._host._speechReconnectDetector = LocalSpeechActivityDetector.CreateForSpeechReconnect(
            this._host.speechReconnectMinAbsoluteThreshold,
            this._host.speechReconnectNoiseFloorMultiplier,
            this._host.speechReconnectMinConsecutiveChunks,
            this._host.speechReconnectCooldownSeconds);

        // The reconnect handler is wired only when a speech reconnect is already awaited. Removing
        // before adding keeps it subscribed exactly once on the new detector.
        if (this._host._awaitingSpeechReconnect)
        {
            this._host._speechReconnectDetector.OnIdleSpeechStarted -= this._host._reconnectHandler.HandleIdleSpeechReconnect;
            this._host._speechReconnectDetector.OnIdleSpeechStarted += this._host._reconnectHandler.HandleIdleSpeechReconnect;
        }
    }

    /// <summary>
    /// Detaches the handlers without resetting or replacing the detectors. A detector that is null
    /// is skipped.
    /// </summary>
    internal void UnwireSpeechDetectors()
    {
        if (this._host._playbackInterruptDetector != null)
        {
            this._host._playbackInterruptDetector.OnSpeechStarted -= this.HandlePlaybackInterrupt;
        }

        if (this._host._speechReconnectDetector != null)
        {
            this._host._speechReconnectDetector.OnIdleSpeechStarted -= this._host._reconnectHandler.HandleIdleSpeechReconnect;
        }
    }

    /// <summary>
    /// Returns every interrupt flag, timer and deferred chunk to idle and resets the detector. The
    /// next interrupt then starts with no mic hold, no pre-roll send in progress and no mute timer
    /// running.
    /// </summary>
    internal void ResetPlaybackInterruptState()
    {
        this._host._playbackInterruptActive = false;
        this._host._ignoreOutputTranscription = false;
        this._host._loggedPlaybackInterruptMonitoring = false;
        this._host._lastPlaybackInterruptDebugLogTime = 0f;
        this._host._playbackInterruptActivatedRealtime = 0f;
        this._host._micChunkIncludedInPreRollFlush = false;
        this._host._playbackInterruptPreRollSending = false;
        this._host._deferredMicChunksDuringPreRoll.Clear();
        this._host._postSpeechMuteTimer = 0f;
        this._host._wasInterruptContextActive = false;
        this._host._playbackInterruptDetector?.Reset();
    }

    /// <summary>
    /// The user can talk over the character during speech playback, an active dance or pose mode. A
    /// controller that is null counts as inactive.
    /// </summary>
    internal bool IsInterruptContextActive()
    {
        if (this._host.IsSpeaking)
            return true;

        if (this._host.danceController != null && this._host.danceController.IsDanceActive)
            return true;

        if (this._host.posePhotoController != null && this._host.posePhotoController.IsPoseModeActive)
            return true;

        return false;
    }

    /// <summary>
    /// Uses Time.deltaTime, so it expects one call per frame. Monitoring starts or ends only on a
    /// change in interrupt context, found by comparing with the value stored on the previous call.
    /// </summary>
    internal void UpdateMicrophoneGate()
    {
        bool speaking = this._host.IsSpeaking;
        bool interruptContextNow = this.IsInterruptContextActive();

        if (this._host.enablePlaybackInterrupt && this._host._playbackInterruptDetector != null)
        {
            if (interruptContextNow && !this._host._wasInterruptContextActive)
            {
                this._host._playbackInterruptDetector.BeginPlaybackMonitoring();
            }
            else if (!interruptContextNow && this._host._wasInterruptContextActive)
            {
                this._host._playbackInterruptDetector.EndPlaybackMonitoring();
            }
        }

        this._host._wasInterruptContextActive = interruptContextNow;

        // While speech plays, the mute timer is held at its full duration, so it only counts down
        // after speech ends. For example, 0.5 s at 60 fps reaches zero about 30 frames after
        // speech stops.
        if (speaking)
        {
            // During an interrupt the timer is not refilled, because BeginPlaybackInterrupt zeroed
            // it.
            if (!this._host._playbackInterruptActive && this._host.postSpeechMuteDuration > 0f)
            {
                this._host._postSpeechMuteTimer = this._host.postSpeechMuteDuration;
            }

            return;
        }

        if (this._host._postSpeechMuteTimer > 0f)
        {
            this._host._postSpeechMuteTimer -= Time.deltaTime;
        }
    }

    /// <summary>
    /// Used for an interruption reported by the session. Unlike the detector path, playback
    /// monitoring is left running, and the stall watch is armed with the current real time.
    /// </summary>
    internal void HandleInterrupted()
    {
        this.BeginPlaybackInterrupt(endPlaybackMonitoring: false);
        this._host._interruptedStallWatch.Arm(Time.realtimeSinceStartup);
    }

    /// <summary>
    /// Raised by the detector's speech-start event. It logs before the context check, so detections
    /// that are then ignored still appear in the log.
    /// </summary>
    internal void HandlePlaybackInterrupt()
    {
        if (!this._host.enablePlaybackInterrupt)
            return;

        if (this._host.logPlaybackInterrupt)
        {
            Debug.LogWarning(
                "LiveVoiceConversationController: 割り込み発話を検出しました " +
                $"(_host.IsSpeaking={this._host.IsSpeaking}, dance={this._host.danceController != null && this._host.danceController.IsDanceActive}, " +
                $"pose={this._host.posePhotoController != null && this._host.posePhotoController.IsPoseModeActive}, " +
                $"rms={this._host._playbackInterruptDetector?.LastRms:F3}, threshold={this._host._playbackInterruptDetector?.LastThreshold:F3})");
        }

        if (!this.IsInterruptContextActive())
            return;

        this.BeginPlaybackInterrupt(endPlaybackMonitoring: true);
    }

    internal void BeginPlaybackInterrupt(bool endPlaybackMonitoring)
    {
        // The startup-greeting calibration is cancelled without stopping Aivis. Any other
        // calibration in progress is cancelled with stopAivis set.
        if (this._host._startupGreetingMicCalibrationActive)
        {
            this._host._micEchoCalibration.CancelMicSensitivityCalibration(false);
        }
        else if (this._host._micCalibrationInProgress)
        {
            this._host._micEchoCalibration.CancelMicSensitivityCalibration(stopAivis: true);
        }

        if (this._host.logResponseLatency)
        {
            if (this._host._awaitingModelResponse || this._host._modelOutputSeenThisCycle)
            {
                this._host._aivisSpeechPipeline.LogResponseLatency("割り込みにより応答計測をリセット");
            }
        }

        // 提案/挨拶中の割り込み: リセット前にターンを終了する。
        if (this._host._proactiveTurnInProgress)
        {
            // The proactive turn is closed without recording its topic, before the latency cycle
            // is reset below.
            this._host._proactiveAiController.CompleteProactiveTurn(recordTopic: false);
        }

        this._host._aivisSpeechPipeline.ResetResponseLatencyCycle();

        // The activation timestamp starts the mic hold that IsPlaybackInterruptMicHoldActive
        // measures. Further output transcription is ignored, and its dedupe key and both text
        // buffers are emptied.
        this._host._playbackInterruptActive = true;
        this._host._playbackInterruptActivatedRealtime = Time.realtimeSinceStartup;
        this._host._ignoreOutputTranscription = true;
        this._host._lastOutputTranscriptionDedupe = string.Empty;
        this._host._responseTextBuffer.Clear();
        this._host._spokenSpeechThisCycle.Clear();

        // 再生中・再生待ちの音声を破棄して停止する。
        this._host.aivisPlayer?.FlushAndStop();

        // Looks up a PosePhotoController in the scene when none is assigned, so that the pose stop
        // below has one to act on.
        if (this._host.posePhotoController == null)
            this._host.posePhotoController = UnityEngine.Object.FindAnyObjectByType<PosePhotoController>();

        // ポーズ中ならポーズのみ停止する（ダンスは継続）
        bool poseStopped = ActivityStopRunner.StopPoseIfActive(this._host.posePhotoController);
        if (this._host.logPlaybackInterrupt && poseStopped)
        {
            Debug.Log("<color=orange>LiveVoiceConversationController: 割り込みでポーズを停止（ダンスは継続）</color>");
        }

        this._host.expressionController?.NotifyInterrupted();
        // Cleared so that no post-speech mute is left running after the interrupt.
        this._host._postSpeechMuteTimer = 0f;

        if (endPlaybackMonitoring)
        {
            this._host._playbackInterruptDetector?.EndPlaybackMonitoring();
        }

        // Runs last, after every interrupt flag is already set.
        this.FlushMicPreRollForPlaybackInterrupt();
    }

    /// <summary>
    /// Clears the interrupt flag only after the hold time has passed. An activation time of zero
    /// also counts as expired.
    /// </summary>
    internal void ReleasePlaybackInterruptMicIfHoldExpired()
    {
        if (this.IsPlaybackInterruptMicHoldActive())
            return;

        this._host._playbackInterruptActive = false;
        this._host._playbackInterruptActivatedRealtime = 0f;
    }

    /// <summary>
    /// For example, activated at 10.0 s with a 1.5 s hold, this returns true until real time
    /// reaches 11.5 s.
    /// </summary>
    internal bool IsPlaybackInterruptMicHoldActive()
    {
        if (this._host._playbackInterruptActivatedRealtime <= 0f)
            return false;

        return Time.realtimeSinceStartup - this._host._playbackInterruptActivatedRealtime < this._host.playbackInterruptHoldSeconds;
    }

    internal void FlushMicPreRollForPlaybackInterrupt()
    {
        // If any of these is missing, nothing happens and the pre-roll stays buffered.
        if (!this._host._sessionReady || this._host.geminiSession == null || this._host._micPreRollBuffer == null)
            return;

        byte[][] preRollChunks = this._host._micPreRollBuffer.SnapshotAndClear();
        if (preRollChunks.Length == 0)
            return;

        byte[] merged = this.MergePcmChunks(preRollChunks);
        if (merged.Length == 0)
            return;

        // The first flag makes HandleMicrophoneChunk drop the next chunk that reaches its send
        // step. When the interrupt comes from a mic chunk, that chunk was pushed to the pre-roll
        // first and is already in this payload. The second flag queues incoming chunks until the
        // send completes.
        this._host._micChunkIncludedInPreRollFlush = true;
        this._host._playbackInterruptPreRollSending = true;

        // The task is discarded, so exceptions from the send are not observed here. The finally
        // block still clears the sending flag.
        _ = this.SendMicPreRollForPlaybackInterruptAsync(merged, preRollChunks.Length);
    }

    /// <summary>
    /// Keeps the audio in order: pre-roll first, then chunks deferred during the send, then live
    /// chunks once the flag is cleared. The finally block clears the flag even when a send throws,
    /// so live chunks do not stay deferred.
    /// </summary>
    internal async Task SendMicPreRollForPlaybackInterruptAsync(byte[] merged, int chunkCount)
    {
        try
        {
            if (merged.Length > 0 && this._host.geminiSession != null)
            {
                await this._host.geminiSession.SendAudioPcm16Async(merged);
            }

            if (this._host.logPlaybackInterrupt)
            {
                Debug.Log(
                    $"LiveVoiceConversationController: 割り込み pre-roll {chunkCount} チャンク（{merged.Length} bytes）を Gemini へ送信しました");
            }

            await this.FlushDeferredMicChunksDuringPreRollAsync();
        }
        finally
        {
            this._host._playbackInterruptPreRollSending = false;
        }
    }

    /// <summary>
    /// Drains the queue oldest first and skips empty entries. If the session becomes unavailable,
    /// it stops and leaves the remaining chunks queued until ResetPlaybackInterruptState clears
    /// them.
    /// </summary>
    internal async Task FlushDeferredMicChunksDuringPreRollAsync()
    {
        while (this._host._deferredMicChunksDuringPreRoll.Count > 0 &&
               this._host._sessionReady &&
               this._host.geminiSession != null)
        {
            byte[] chunk = this._host._deferredMicChunksDuringPreRoll.Dequeue();
            if (chunk == null || chunk.Length == 0)
                continue;

            await this._host.geminiSession.SendAudioPcm16Async(chunk);
        }
    }

    internal void LogPlaybackInterruptMonitoringIfNeeded(bool playbackActive)
    {
        if (!this._host.logPlaybackInterrupt || this._host._playbackInterruptDetector == null)
            return;

        // Resetting the flag while playback is inactive lets the "monitoring started" line log
        // again at the next playback.
        if (!playbackActive)
        {
            this._host._loggedPlaybackInterruptMonitoring = false;
            return;
        }

        if (!this._host._loggedPlaybackInterruptMonitoring)
        {
            this._host._loggedPlaybackInterruptMonitoring = true;
            Debug.Log("LiveVoiceConversationController: 割り込み発話検出を監視開始 (Aivis/ダンス/ポーズ)");
        }

        float now = Time.realtimeSinceStartup;
        // Throttled to one detail line per second of real time. The first call passes because the
        // stored time is still zero.
        if (this._host._lastPlaybackInterruptDebugLogTime > 0f &&
            now - this._host._lastPlaybackInterruptDebugLogTime < 1f)
            return;

        this._host._lastPlaybackInterruptDebugLogTime = now;
        Debug.Log(
            $"LiveVoiceConversationController: 割り込み発話検出 rms={this._host._playbackInterruptDetector.LastRms:F3} " +
            $"threshold={this._host._playbackInterruptDetector.LastThreshold:F3} " +
            $"consecutive={this._host._playbackInterruptDetector.ConsecutiveAboveThreshold}/{this._host.playbackInterruptMinConsecutiveChunks}");
    }

    /// <summary>
    /// Declared async void, so exceptions from the awaited send do not reach the caller. Each stage
    /// that returns early keeps the chunk from every later stage.
    /// </summary>
    internal async void HandleMicrophoneChunk(byte[] pcm)
    {
        if (this._host.geminiSession == null || pcm == null || pcm.Length == 0)
            return;

        if (this._host.enableMicrophoneStreaming)
        {
            // Pushed before any branching, so the pre-roll holds the latest audio even while
            // sending is blocked. That lets an interrupt replay the start of the user's utterance.
            this._host._micPreRollBuffer?.Push(pcm);
        }

        if (this._host._micCalibrationInProgress)
        {
            this._host._micEchoCalibration.CollectMicCalibrationSample(pcm);

            // During the startup-greeting calibration, interrupt detection still runs on the
            // chunk, but the chunk is not sent.
            if (this._host._startupGreetingMicCalibrationActive &&
                this._host.enablePlaybackInterrupt &&
                this._host._playbackInterruptDetector != null &&
                !this._host._isMicrophoneMutedByUser &&
                this.IsInterruptContextActive() &&
                !this._host._playbackInterruptActive)
            {
                this._host._playbackInterruptDetector.ProcessPcmChunk(pcm, playbackActive: true);
                this.LogPlaybackInterruptMonitoringIfNeeded(playbackActive: true);
            }

            return;
        }

        this._host._micEchoCalibration.ObserveAmbientForAutoGate(pcm);
        this._host._micEchoCalibration.ObserveAmbientCare(pcm);

        // While reconnecting, chunks skip detection and wait in the pending queue unless the user
        // has muted the mic.
        if (this._host._isReconnecting && !this._host._sessionReady)
        {
            if (!this._host._isMicrophoneMutedByUser)
            {
                this.BufferMicChunkUntilReady(pcm);
            }

            return;
        }

        // While a speech-triggered reconnect is awaited, chunks only feed the idle detector. Its
        // event calls the reconnect handler wired in InitializeSpeechDetectors.
        if (this._host._awaitingSpeechReconnect)
        {
            if (!this._host._isMicrophoneMutedByUser && this._host._speechReconnectDetector != null)
            {
                this._host._speechReconnectDetector.ProcessIdlePcmChunk(pcm);
            }

            return;
        }

        bool interruptContextActive = this.IsInterruptContextActive();

        if (this._host.enablePlaybackInterrupt && this._host._playbackInterruptDetector != null && !this._host._isMicrophoneMutedByUser)
        {
            // Within interrupt context, detection runs only until an interrupt is active, and
            // nothing runs after that. Outside it, the chunk first updates the noise floor and is
            // then processed in idle mode.
            if (interruptContextActive && !this._host._playbackInterruptActive)
            {
                this._host._playbackInterruptDetector.ProcessPcmChunk(pcm, playbackActive: true);
                this.LogPlaybackInterruptMonitoringIfNeeded(playbackActive: true);
            }
            else if (!interruptContextActive)
            {
                this._host._playbackInterruptDetector.UpdateNoiseFloor(pcm);
                this._host._playbackInterruptDetector.ProcessPcmChunk(pcm, playbackActive: false);
                this.LogPlaybackInterruptMonitoringIfNeeded(playbackActive: false);
            }
        }

        if (!this._host.ShouldSendMicrophoneToGemini)
        {
            // Warns once for each blocked stretch. The flag is cleared just below, once sending is
            // allowed again.
            if (!this._host._loggedMicBlocked)
            {
                this._host._loggedMicBlocked = true;
                if (this._host.logMicStreaming)
                {
                    Debug.LogWarning(
                        $"LiveVoiceConversationController: マイク送信がブロックされています " +
                        $"_host.IsSpeaking={this._host.IsSpeaking} playbackInterrupt={this._host._playbackInterruptActive} muteTimer={this._host._postSpeechMuteTimer:F2}");
                }
            }

            return;
        }

        this._host._loggedMicBlocked = false;

        // Drops exactly one chunk after a pre-roll flush to avoid sending the same audio twice.
        if (this._host._micChunkIncludedInPreRollFlush)
        {
            this._host._micChunkIncludedInPreRollFlush = false;
            return;
        }

        if (this._host._playbackInterruptPreRollSending)
        {
            this._host._deferredMicChunksDuringPreRoll.Enqueue(pcm);
            return;
        }

        if (!this._host._sessionReady)
        {
            this.BufferMicChunkUntilReady(pcm);
            return;
        }

        await this._host.geminiSession.SendAudioPcm16Async(pcm);
        this._host._sentMicChunkCount++;
        float realtime = Time.realtimeSinceStartup;
        // The progress log is throttled to once every 2 seconds of real time.
        if (this._host._lastMicSendLogRealtime <= 0f || realtime - this._host._lastMicSendLogRealtime >= 2f)
        {
            this._host._lastMicSendLogRealtime = realtime;
            if (this._host.logMicStreaming)
            {
                Debug.Log($"<color=yellow>LiveVoiceConversationController: マイク送信中... chunks={this._host._sentMicChunkCount} lastBytes={pcm.Length}</color>");
            }
        }
    }

    internal void BufferMicChunkUntilReady(byte[] pcm)
    {
        this.EnqueuePendingMicChunk(pcm);

        if (!this._host._loggedMicBuffering)
        {
            this._host._loggedMicBuffering = true;
            if (this._host.logMicStreaming)
            {
                Debug.Log("LiveVoiceConversationController: セッション準備中のためマイク音声を一時バッファしています...");
            }
        }
    }

    /// <summary>
    /// The queue is capped at MaxPendingMicBufferBytes by dropping the oldest chunks. For example,
    /// with a 3200-byte cap and 1600-byte chunks, a third chunk raises the total to 4800, so the
    /// first chunk is dropped. A single chunk larger than the cap empties the queue, itself
    /// included.
    /// </summary>
    internal void EnqueuePendingMicChunk(byte[] pcm)
    {
        if (pcm == null || pcm.Length == 0)
            return;

        this._host._pendingMicChunks.Enqueue(pcm);
        this._host._pendingMicBytes += pcm.Length;

        while (this._host._pendingMicBytes > LiveVoiceConversationController.MaxPendingMicBufferBytes && this._host._pendingMicChunks.Count > 0)
        {
            byte[] dropped = this._host._pendingMicChunks.Dequeue();
            this._host._pendingMicBytes -= dropped.Length;
        }
    }

    /// <summary>
    /// While the user has muted the mic, buffered audio is discarded. Otherwise one chunk is sent
    /// as is, and several are merged into a single send. Each path resets the buffering log flag.
    /// </summary>
    internal async Task FlushPendingMicChunksAsync()
    {
        if (this._host._pendingMicChunks.Count == 0)
        {
            this._host._loggedMicBuffering = false;
            return;
        }

        if (this._host._isMicrophoneMutedByUser)
        {
            this.ClearPendingMicChunks();
            this._host._loggedMicBuffering = false;
            Debug.Log("<color=yellow>LiveVoiceConversationController: ミュート中のためバッファ済みマイク音声の送信をスキップしました。</color>");
            return;
        }

        int chunkCount = this._host._pendingMicChunks.Count;
        float flushStart = Time.realtimeSinceStartup;
        if (chunkCount == 1)
        {
            byte[] chunk = this._host._pendingMicChunks.Dequeue();
            this._host._pendingMicBytes -= chunk.Length;
            await this._host.geminiSession.SendAudioPcm16Async(chunk);
        }
        else
        {
            byte[] merged = this.MergePcmChunks(this.CollectPendingMicChunks());
            if (merged.Length > 0)
            {
                await this._host.geminiSession.SendAudioPcm16Async(merged);
            }
        }

        float flushElapsed = Time.realtimeSinceStartup - flushStart;
        string modeNote = chunkCount > 1 ? "（結合送信）" : string.Empty;
        Debug.Log(
            $"<color=green>LiveVoiceConversationController: 準備完了。" +
            $"バッファ済みマイク音声 {chunkCount} チャンクを送信しました{modeNote} " +
            $"({flushElapsed:F3}s)</color>");
        this._host._loggedMicBuffering = false;
    }

    /// <summary>
    /// Empties the queue into an array, oldest chunk first, and zeroes the byte total so that it
    /// matches the empty queue.
    /// </summary>
    internal byte[][] CollectPendingMicChunks()
    {
        if (this._host._pendingMicChunks.Count == 0)
            return Array.Empty<byte[]>();

        byte[][] chunks = new byte[this._host._pendingMicChunks.Count][];
        int index = 0;
        while (this._host._pendingMicChunks.Count > 0)
        {
            chunks[index++] = this._host._pendingMicChunks.Dequeue();
        }

        this._host._pendingMicBytes = 0;
        return chunks;
    }

    /// <summary>
    /// Makes two passes: it first sums the lengths while skipping null chunks, then copies the
    /// chunks in order. For example, chunks of 320 bytes, null and 640 bytes give a 960-byte array
    /// with the third chunk starting at offset 320.
    /// </summary>
    internal byte[] MergePcmChunks(byte[][] chunks)
    {
        if (chunks == null || chunks.Length == 0)
            return Array.Empty<byte>();

        int totalLength = 0;
        for (int i = 0; i < chunks.Length; i++)
        {
            if (chunks[i] != null)
                totalLength += chunks[i].Length;
        }

        if (totalLength == 0)
            return Array.Empty<byte>();

        byte[] merged = new byte[totalLength];
        int offset = 0;
        for (int i = 0; i < chunks.Length; i++)
        {
            byte[] chunk = chunks[i];
            if (chunk == null || chunk.Length == 0)
                continue;

            Buffer.BlockCopy(chunk, 0, merged, offset, chunk.Length);
            offset += chunk.Length;
        }

        return merged;
    }

    /// <summary>
    /// Also clears the buffering log flag, so the next round of buffering logs again.
    /// </summary>
    internal void ClearPendingMicChunks()
    {
        this._host._pendingMicChunks.Clear();
        this._host._pendingMicBytes = 0;
        this._host._loggedMicBuffering = false;
    }
}
