/*
 * Turns the model's streamed output transcription into sentences spoken by the Aivis player, and
 * logs per-turn response timing. Output chunks go from HandleOutputTranscription into a text
 * buffer held by the host. FlushCompleteSentencesFromBuffer cuts finished sentences off that
 * buffer, and EnqueueAivisSentence filters tool-call leakage and repeats within the turn before
 * queuing and logging each one. HandleTurnComplete speaks any leftover text and resets the
 * per-cycle state; if a tool response drew no speech, it instead sends a text nudge so the model
 * keeps talking. All state lives in fields of the host controller, and the fallback timer runs as
 * a coroutine on it.
 */
using System.Text;
using UnityEngine;

/// <summary>
/// Aivis 発話キュー・出力文字起こし・応答計測ログ。
/// </summary>
public class LiveVoiceAivisSpeechPipeline
{
    /// <summary>
    /// Minimum length, counted up to and including the break character, before a comma-like soft
    /// break may end a segment; hard terminators ignore it.
    /// </summary>
    private const int MinSentenceChars = 10;

    /// <summary>
    /// Owns every field this class reads or writes, so each method changes state shared with the
    /// controller.
    /// </summary>
    private readonly LiveVoiceConversationController _host;

    public LiveVoiceAivisSpeechPipeline(LiveVoiceConversationController host)
    {
        _host = host;
    }

    internal void HandleResponseTextChunk(string text)
    {
        // With no Aivis player the chunk is dropped, so the buffer only grows while speech can
        // actually be produced.
        if (string.IsNullOrEmpty(text) || _host.aivisPlayer == null)
        {
            return;
        }

        _host._responseTextBuffer.Append(text);
        // Flushing on every chunk lets speech start before the turn ends.
        FlushCompleteSentencesFromBuffer();
    }

    internal void HandleTurnComplete()
    {
        // These values are captured before any reset below, because later steps clear the flags
        // they depend on.
        float turnRealtime = Time.realtimeSinceStartup;
        bool hadModelOutput = _host._modelOutputSeenThisCycle;
        // A pending after-tool await only counts when nothing was transcribed this cycle.
        bool awaitingSpeechAfterTool = _host._awaitingSpeechAfterTool && !hadModelOutput;

        _host._ignoreOutputTranscription = false;
        _host._interruptedStallWatch.Reset();
        _host._playbackInterruptHandler.ReleasePlaybackInterruptMicIfHoldExpired();

        // Text left in the buffer has no terminator yet; at turn end it is spoken anyway unless it
        // looks like a tool call.
        string remainder = _host._responseTextBuffer.ToString().Trim();
        _host._responseTextBuffer.Clear();

        if (!string.IsNullOrEmpty(remainder) && !IsToolLeakageTranscription(remainder))
        {
            EnqueueAivisSentence(remainder);
        }

        // Early-return path: per-cycle state is kept and the turn is treated as still waiting for
        // a reply, with the latency anchor moved to now.
        if (awaitingSpeechAfterTool)
        {
            if (_host.logResponseLatency)
            {
                LogResponseLatency(
                    "ツール後無言 turnComplete"
                    + " | 直近入力文字起こしから " + FormatLatencySeconds(turnRealtime - _host._lastInputTranscriptionRealtime)
                    + " → 続き発話を促す");
            }

            // The nudge can decline to send (for example when already sent or disconnected), yet
            // the turn is still marked as awaiting a response.
            TrySendContinueSpeechAfterToolNudge("turnComplete");
            _host._userTurnEndedRealtime = turnRealtime;
            _host._awaitingModelResponse = true;
            return;
        }

        _host.expressionController?.NotifyTurnComplete();
        CancelContinueSpeechAfterToolAwait();
        _host._awaitingSpeechAfterTool = false;

        // Model output was seen: the proactive turn is completed and dedupe state is cleared so
        // the next turn may repeat identical sentences.
        if (hadModelOutput)
        {
            if (_host._proactiveTurnInProgress)
            {
                _host._proactiveAiController.CompleteProactiveTurn(true);
            }

            _host._lastOutputTranscriptionDedupe = string.Empty;
            _host._spokenSpeechThisCycle.Clear();
            _host._continueSpeechNudgeSentThisCycle = false;

            if (_host.logResponseLatency)
            {
                LogResponseLatency(
                    "AIターン完了 turnComplete"
                    + " | ユーザー終了→初回出力 " + FormatLatencyFromAnchor(_host._userTurnEndedRealtime, _host._firstModelOutputRealtime)
                    + " | 初回出力→turnComplete " + FormatLatencyFromAnchor(_host._firstModelOutputRealtime, turnRealtime)
                    + " | " + string.Format(
                        "出力文字起こし {0} 件 | Aivis投入 {1}",
                        _host._modelOutputTranscriptionCount,
                        _host._aivisEnqueuedThisCycle ? "あり" : "なし"));
            }

            // Clears _modelOutputSeenThisCycle, so the next turnComplete with no output is treated
            // as the end of the user's speech.
            ResetResponseLatencyCycle();
            return;
        }

        // No output and no proactive turn means this turnComplete marks the user finishing; later
        // latency is measured from this time.
        if (!_host._proactiveTurnInProgress)
        {
            _host._userTurnEndedRealtime = turnRealtime;
            _host._awaitingModelResponse = true;
            if (_host.logResponseLatency)
            {
                LogResponseLatency(
                    "ユーザー発話終了 turnComplete | 直近入力文字起こしから "
                    + FormatLatencySeconds(turnRealtime - _host._lastInputTranscriptionRealtime));
            }
        }
    }

    /// <summary>
    /// Scans the whole buffer; the last hard terminator wins. A soft break is used only when there
    /// is no hard terminator, and only the first one at index 9 or later. Example: in
    /// "こんにちは、今日はいい天気ですね。明日" the 、 at index 5 is too early and 。 sits at 16, so 17 chars are cut
    /// and "明日" stays buffered.
    /// </summary>
    internal void FlushCompleteSentencesFromBuffer()
    {
        string buffer = _host._responseTextBuffer.ToString();
        int lastHardBreak = -1;
        int lastSoftBreak = -1;

        for (int i = 0; i < buffer.Length; i++)
        {
            char c = buffer[i];
            if (IsSentenceTerminator(c))
            {
                lastHardBreak = i;
            }
            else if (lastSoftBreak < 0 && IsSoftSentenceBreak(c) && (i + 1) >= MinSentenceChars)
            {
                lastSoftBreak = i;
            }
        }

        // Soft example: "えーと、それでですね、あの" has no terminator; the 、 at 3 fails (4 < 10) and the 、 at
        // 10 passes (11 >= 10), so "あの" remains.
        int cutIndex = lastHardBreak >= 0 ? lastHardBreak : lastSoftBreak;
        if (cutIndex < 0)
        {
            return;
        }

        string ready = buffer.Substring(0, cutIndex + 1);
        // Removes exactly what was taken, so the next chunk continues from the unspoken tail.
        _host._responseTextBuffer.Remove(0, cutIndex + 1);
        EnqueueSentences(ready);
    }

    /// <summary>
    /// Unlike the flush, the soft-break length here is counted from the current segment start, so
    /// one flushed piece can split into several sentences.
    /// </summary>
    internal void EnqueueSentences(string text)
    {
        if (_host.aivisPlayer == null || string.IsNullOrEmpty(text))
        {
            return;
        }

        int segmentStart = 0;
        for (int i = 0; i < text.Length; i++)
        {
            bool hardTerminator = IsSentenceTerminator(text[i]);
            bool softBreak = IsSoftSentenceBreak(text[i])
                && (i - segmentStart + 1) >= MinSentenceChars;

            if (hardTerminator || softBreak)
            {
                // Whitespace around each segment is trimmed, and empty segments are skipped.
                string sentence = text.Substring(segmentStart, i - segmentStart + 1).Trim();
                if (sentence.Length > 0)
                {
                    EnqueueAivisSentence(sentence);
                }

                segmentStart = i + 1;
            }
        }

        // Trailing text without any break is still spoken as its own sentence.
        if (segmentStart < text.Length)
        {
            string tail = text.Substring(segmentStart).Trim();
            if (tail.Length > 0)
            {
                EnqueueAivisSentence(tail);
            }
        }
    }

    /// <summary>
    /// Order: leakage filter, in-turn duplicate check, record as spoken, first-enqueue latency log,
    /// queue to the player, then append to the conversation log.
    /// </summary>
    internal void EnqueueAivisSentence(string sentence)
    {
        if (_host.aivisPlayer == null || string.IsNullOrEmpty(sentence))
        {
            return;
        }

        if (IsToolLeakageTranscription(sentence))
        {
            return;
        }

        if (IsDuplicateSpokenSpeechThisCycle(sentence))
        {
            if (_host.logOutputTranscriptions)
            {
                Debug.Log("<color=orange>LiveVoiceConversationController: 同一ターンの重複発話をスキップ → " + sentence + "</color>");
            }
            return;
        }

        // Appended without a separator; the dedupe check strips whitespace anyway, so only the
        // characters matter.
        _host._spokenSpeechThisCycle.Append(sentence);
        LogAivisEnqueueIfNeeded(sentence);
        _host.aivisPlayer.EnqueueSentence(sentence);

        // One-shot flag: only the first AI entry after it is set starts a new log block.
        bool insertBreak = _host._conversationLogBreakNextAi;
        if (insertBreak)
        {
            _host._conversationLogBreakNextAi = false;
        }

        _host._conversationLog.AppendConversationLogEntry(ConversationLogRole.Ai, sentence.Trim(), insertBreak);
    }

    /// <summary>
    /// A sentence counts as a duplicate when, with whitespace removed, it appears anywhere in this
    /// cycle's spoken text. Example: after "はい。わかりました。", "わかりました。" is skipped. A candidate that is
    /// empty after normalization also counts as a duplicate, so whitespace-only text is never
    /// spoken.
    /// </summary>
    internal bool IsDuplicateSpokenSpeechThisCycle(string sentence)
    {
        string candidate = NormalizeSpeechDedupe(sentence);
        if (string.IsNullOrEmpty(candidate))
        {
            return true;
        }

        string spoken = NormalizeSpeechDedupe(_host._spokenSpeechThisCycle.ToString());
        return !string.IsNullOrEmpty(spoken) && spoken.IndexOf(candidate, System.StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Removes every whitespace character, including the full-width ideographic space, and keeps
    /// all other characters in order.
    /// </summary>
    internal string NormalizeSpeechDedupe(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c) || c == '　')
            {
                continue;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Japanese full stop, plus full-width and ASCII exclamation and question marks.
    /// </summary>
    internal bool IsSentenceTerminator(char c)
    {
        switch (c)
        {
            case '。':
            case '！':
            case '？':
            case '!':
            case '?':
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Ideographic comma, full-width comma and ASCII comma.
    /// </summary>
    internal bool IsSoftSentenceBreak(char c)
    {
        switch (c)
        {
            case '、':
            case '，':
            case ',':
                return true;
            default:
                return false;
        }
    }

    internal void HandleOutputTranscription(string text)
    {
        // 出力文字起こしのみ無音切り分けを更新する（入力では誤って更新しない）。
        if (_host._ignoreOutputTranscription)
        {
            return;
        }

        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Reset before the repeat check, so a repeated chunk still counts as output activity.
        _host._interruptedStallWatch.Reset();

        // Only an exact repeat of the previous chunk is dropped; HandleTurnComplete clears this
        // value once a turn has produced output.
        if (text == _host._lastOutputTranscriptionDedupe)
        {
            return;
        }

        _host._lastOutputTranscriptionDedupe = text;
        _host._lastAnyTranscriptionTime = Time.realtimeSinceStartup;

        // Any new output, even text later rejected as leakage, cancels the query-tool fallback and
        // the after-tool await, since the model has responded.
        CancelQueryToolSpeechFallback();
        CancelContinueSpeechAfterToolAwait();
        _host._awaitingSpeechAfterTool = false;

        if (IsToolLeakageTranscription(text))
        {
            if (_host.logOutputTranscriptions)
            {
                Debug.Log("<color=orange>[Gemini 出力文字起こし] ツール漏れを無視 → " + text + "</color>");
            }
            return;
        }

        if (_host.logOutputTranscriptions)
        {
            Debug.Log("<color=yellow>[Gemini 出力文字起こし] " + text + "</color>");
        }

        // Must run before the flag is set below, because it uses that flag to detect the first
        // output of the cycle; the assignment after it covers the case where latency logging is
        // off.
        RecordModelOutputTranscription(text);
        _host._modelOutputSeenThisCycle = true;
        _host._conversationLog.AppendConversationTranscript("AI", text);
        HandleResponseTextChunk(text);
    }

    /// <summary>
    /// Flags text containing the three markers anywhere, ignoring case, or a known tool name
    /// followed by optional whitespace and '('. Example: "set_expression (happy)" is true, while
    /// "set_expression" alone is false.
    /// </summary>
    internal bool IsToolLeakageTranscription(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string compact = text.Trim();
        if (compact.IndexOf("tool_code", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (compact.IndexOf("tool_call", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (compact.IndexOf("default_api", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        string[] toolNames =
        {
            "set_expression", "control_media", "control_speech_volume",
            "get_battery_status", "start_timer", "list_timers", "cancel_timer",
            "launch_app", "open_web_search", "lookup_wikipedia",
            "play_dance", "start_pose_mode", "stop_activity",
            "set_situation_mode", "run_test", "quit_app", "mute_microphone", "get_volume", "get_now_playing", "get_weather_forecast",
            "get_yahoo_news", "open_yahoo_news_article"
        };

        string lower = compact.ToLowerInvariant();
        for (int i = 0; i < toolNames.Length; i++)
        {
            string name = toolNames[i];
            // Only the first occurrence of each name is checked for a following parenthesis.
            int idx = lower.IndexOf(name, System.StringComparison.Ordinal);
            if (idx < 0)
            {
                continue;
            }

            int after = idx + name.Length;
            while (after < lower.Length && char.IsWhiteSpace(lower[after]))
            {
                after++;
            }

            if (after < lower.Length && lower[after] == '(')
            {
                return true;
            }
        }

        return false;
    }

    internal void HandleInputTranscription(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Input updates the shared transcription time and the latency anchor used by the
        // turnComplete logs.
        _host._lastAnyTranscriptionTime = Time.realtimeSinceStartup;
        _host._lastInputTranscriptionRealtime = Time.realtimeSinceStartup;
        // The playback interrupt is cleared only when the avatar is not speaking.
        if (!_host.IsSpeaking)
        {
            _host._playbackInterruptActive = false;
            _host._playbackInterruptActivatedRealtime = 0f;
        }

        if (_host.logInputTranscriptions)
        {
            Debug.Log("<color=#ff7eb9>[Gemini 入力文字起こし] " + text + "</color>");
        }

        _host._conversationLog.AppendConversationTranscript("ユーザー", text);
        TryStopActivityFromUserInput(text);
    }

    /// <summary>
    /// Runs only when the text matches the stop command. The dance controller is looked up first on
    /// the host's object and then in the scene, and the result is cached on the host; the pose
    /// controller is found in the scene each time when it is unassigned.
    /// </summary>
    internal void TryStopActivityFromUserInput(string text)
    {
        if (!ActivityStopCommand.Matches(text))
        {
            return;
        }

        if (_host.danceController == null)
        {
            _host.danceController = _host.GetComponent<DanceController>();
        }

        if (_host.danceController == null)
        {
            _host.danceController = UnityEngine.Object.FindAnyObjectByType<DanceController>();
        }

        var pose = _host.posePhotoController;
        if (pose == null)
        {
            pose = UnityEngine.Object.FindAnyObjectByType<PosePhotoController>();
        }

        var result = ActivityStopRunner.StopAll(pose, _host.danceController, null, true);
        // Nothing is logged when there was nothing to stop.
        if (!result.Any)
        {
            return;
        }

        Debug.Log("<color=orange>LiveVoiceConversationController: 停止コマンドを検出 → ポーズ="
                  + (result.StoppedPose ? "停止" : "—")
                  + " ダンス=" + (result.StoppedDance ? "停止" : "—")
                  + " メディア=" + (result.StoppedMedia ? "停止" : "—")
                  + " | " + text + "</color>");
    }

    internal void LogResponseLatency(string phase)
    {
        if (!_host.logResponseLatency)
        {
            return;
        }

        // Each line is prefixed with the realtime clock to millisecond precision.
        Debug.Log(string.Format(
            "<color=#ffaa00>[応答計測 {0:F3}s] {1}</color>",
            Time.realtimeSinceStartup,
            phase));
    }

    /// <summary>
    /// Clears the per-cycle fields; the last input time and the output dedupe string are left as
    /// they are.
    /// </summary>
    internal void ResetResponseLatencyCycle()
    {
        _host._awaitingModelResponse = false;
        _host._modelOutputSeenThisCycle = false;
        _host._aivisEnqueuedThisCycle = false;
        _host._userTurnEndedRealtime = 0f;
        _host._firstModelOutputRealtime = 0f;
        _host._modelOutputTranscriptionCount = 0;
        _host._continueSpeechNudgeSentThisCycle = false;
        _host._awaitingSpeechAfterTool = false;
        _host._spokenSpeechThisCycle.Clear();
        CancelContinueSpeechAfterToolAwait();
    }

    internal void RecordModelOutputTranscription(string text)
    {
        // Latency tracking is skipped entirely when logging is off or output is ignored.
        if (!_host.logResponseLatency || _host._ignoreOutputTranscription)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        _host._modelOutputTranscriptionCount++;

        // Only the first chunk of a cycle sets the anchor and writes the log; later chunks are
        // only counted.
        if (_host._modelOutputSeenThisCycle)
        {
            return;
        }

        _host._modelOutputSeenThisCycle = true;
        _host._firstModelOutputRealtime = now;

        string contextLabel = _host._proactiveTurnInProgress ? "能動発話" : "ユーザー応答";
        LogResponseLatency(
            "初回AI文字起こし (" + contextLabel + ") | turnComplete後 "
            + FormatLatencyFromAnchor(_host._userTurnEndedRealtime, now)
            + " | 直近入力後 " + FormatLatencyFromAnchor(_host._lastInputTranscriptionRealtime, now)
            + " | text=" + TruncateForLog(text, 48));
    }

    internal void LogAivisEnqueueIfNeeded(string sentence)
    {
        // Logs only the first enqueue of each cycle, as the time from first output to synthesis
        // start.
        if (!_host.logResponseLatency || _host._aivisEnqueuedThisCycle)
        {
            return;
        }

        _host._aivisEnqueuedThisCycle = true;
        float now = Time.realtimeSinceStartup;
        LogResponseLatency(
            "Aivis合成キュー投入 | 初回出力から "
            + FormatLatencyFromAnchor(_host._firstModelOutputRealtime, now)
            + " | turnComplete後 " + FormatLatencyFromAnchor(_host._userTurnEndedRealtime, now)
            + " | text=" + TruncateForLog(sentence, 48));
    }

    internal string FormatLatencySeconds(float seconds)
    {
        // The negated comparison also catches NaN, not just negative values.
        if (!(seconds >= 0f))
        {
            return "—";
        }

        return string.Format("{0:F3}s", seconds);
    }

    internal string FormatLatencyFromAnchor(float anchorRealtime, float nowRealtime)
    {
        // An anchor of zero or less counts as unset, since the reset writes 0. Example: anchor
        // 12.5 and now 13.75 give "1.250s".
        if (anchorRealtime <= 0f)
        {
            return "—";
        }

        return FormatLatencySeconds(nowRealtime - anchorRealtime);
    }

    internal string TruncateForLog(string text, int maxLen)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Newlines become spaces before the length check; with maxLen 48, longer text keeps its
        // first 48 chars plus "…".
        string compact = text.Replace('\n', ' ').Trim();
        if (compact.Length <= maxLen)
        {
            return compact;
        }

        return compact.Substring(0, maxLen) + "…";
    }

    /// <summary>
    /// 取得系 FunctionResponse 後、AI が声を出さない場合のフォールバックを予約する。
    /// </summary>
    public void ScheduleQueryToolSpeechFallback(string phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase))
        {
            return;
        }

        // Any pending fallback is replaced, and the after-tool nudge is disarmed so that only one
        // recovery path is active.
        CancelQueryToolSpeechFallback();
        CancelContinueSpeechAfterToolAwait();
        _host._awaitingSpeechAfterTool = false;

        _host._queryToolSpeechFallbackPhrase = phrase.Trim();
        // Runs on the host, so it stops when the host's coroutines stop.
        _host._queryToolSpeechFallbackCoroutine = _host.StartCoroutine(QueryToolSpeechFallbackCoroutine());
    }

    public void CancelQueryToolSpeechFallback()
    {
        if (_host._queryToolSpeechFallbackCoroutine != null)
        {
            _host.StopCoroutine(_host._queryToolSpeechFallbackCoroutine);
            _host._queryToolSpeechFallbackCoroutine = null;
        }

        _host._queryToolSpeechFallbackPhrase = null;
    }

    /// <summary>
    /// ツール FunctionResponse を送信した直後。その後、出力文字起こしが来なければ無言扱いにする。
    /// </summary>
    public void NotifyToolResponseSent()
    {
        // The flag set below is read by HandleTurnComplete, which sends the nudge.
        if (_host._userStoppedSession || !_host.isActiveAndEnabled)
        {
            return;
        }

        // A pending query-tool fallback already covers silence, so no nudge is armed.
        if (_host._queryToolSpeechFallbackCoroutine != null
            || !string.IsNullOrEmpty(_host._queryToolSpeechFallbackPhrase))
        {
            return;
        }

        // At most one nudge per cycle, and none when the model already spoke.
        if (_host._continueSpeechNudgeSentThisCycle || _host._modelOutputSeenThisCycle)
        {
            return;
        }

        _host._awaitingSpeechAfterTool = true;
    }

    public void CancelContinueSpeechAfterToolAwait()
    {
        _host._awaitingSpeechAfterTool = false;
    }

    internal System.Collections.IEnumerator QueryToolSpeechFallbackCoroutine()
    {
        // Realtime wait, so it is unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(LiveVoiceConversationController.QueryToolSpeechFallbackSeconds);

        string phrase = _host._queryToolSpeechFallbackPhrase;
        // Fields are cleared before speaking, so a later cancel has nothing left to stop.
        _host._queryToolSpeechFallbackCoroutine = null;
        _host._queryToolSpeechFallbackPhrase = null;

        if (string.IsNullOrEmpty(phrase) || _host._userStoppedSession)
        {
            yield break;
        }

        Debug.Log("<color=cyan>LiveVoiceConversationController: 取得系 FC フォールバック発話 → " + phrase + "</color>");
        // Goes through the normal enqueue path, so the leakage and duplicate filters still apply.
        EnqueueAivisSentence(phrase);
    }

    internal void TrySendContinueSpeechAfterToolNudge(string reason)
    {
        // Needs an armed await with no nudge or output yet this cycle, an active session and a
        // connected Gemini session.
        if (!_host._awaitingSpeechAfterTool || _host._continueSpeechNudgeSentThisCycle
            || _host._modelOutputSeenThisCycle || _host._userStoppedSession
            || _host.geminiSession == null || !_host.geminiSession.IsConnected)
        {
            return;
        }

        // Flags are set before sending so a repeated turnComplete cannot send the nudge twice.
        _host._continueSpeechNudgeSentThisCycle = true;
        _host._awaitingSpeechAfterTool = false;
        _host.expressionController?.ApplyPendingConversationEmotion();
        Debug.Log("<color=cyan>LiveVoiceConversationController: ツール後無言のため続き発話を促します (" + reason + ")</color>");
        _host.geminiSession.SendUserTextAsync(
            "（システム）ツール結果を受け取りました。ユーザーへの返答を、必ず音声で続けてください。ツール呼び出しだけで終わらないでください。");
    }
}
