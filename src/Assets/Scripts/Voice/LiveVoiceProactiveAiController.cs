/*
 * Lets the AI speak first in a voice conversation. A coroutine polls every half second of real
 * time for two triggers: a pending ambient-care event on the host, and user inactivity. When every
 * gate passes, it sends a Japanese text instruction through the host's session. All state lives on
 * the host controller, whose fields this class reads and writes directly. Each send sets in-flight
 * and turn-in-progress flags and a 15-second deadline. CompleteProactiveTurn, or the timeout path,
 * later clears them. Settings are loaded from and saved to their stores, and preset topics fall
 * back to enabled.
 */
using System.Collections;
using UnityEngine;

public class LiveVoiceProactiveAiController
{
    private readonly LiveVoiceConversationController _host;
    /// <summary>
    /// Entry N pairs with _proactivePresetTopicEnabled[N]. PickProactiveTopic stops at the shorter
    /// of the two arrays, so any extra topics or flags are ignored.
    /// </summary>
    private static readonly string[] ProactivePresetTopics =
    {
        "天気", "食べ物", "趣味", "ゲーム", "映画", "休日", "恋バナ", "最近の出来事", "旅行", "昔話", "ドラマ", "音楽"
    };

    public LiveVoiceProactiveAiController(LiveVoiceConversationController host)
    {
        _host = host;
    }

    /// <summary>
    /// Setting the current value again does nothing and skips the save. Turning the feature off
    /// drops any queued event and resets the detector, so detection starts from scratch after it is
    /// turned back on.
    /// </summary>
    public bool AmbientCareEnabled
    {
        get => _host._ambientCareEnabled;
        set
        {
            if (_host._ambientCareEnabled == value) return;
            _host._ambientCareEnabled = value;
            AmbientCareSettingsStore.Save(_host._ambientCareEnabled);
            if (!_host._ambientCareEnabled)
            {
                _host._pendingAmbientCareEvent = AmbientCareEventKind.None;
                _host._ambientCareDetector.Reset();
            }
        }
    }

    /// <summary>
    /// Disabling clears the in-flight flags and the last topic but keeps the recent-topic history,
    /// so topic avoidance carries over after re-enabling. The coroutine itself is not stopped here.
    /// </summary>
    public void SetProactiveAiEnabled(bool enabled)
    {
        _host.proactiveAiEnabled = enabled;
        if (!enabled)
        {
            ResetProactiveState(resetTopicHistory: false);
        }
    }

    /// <summary>
    /// An out-of-range index is ignored without error.
    /// </summary>
    public void SetProactivePresetTopicEnabled(int index, bool enabled)
    {
        if (index < 0 || index >= _host._proactivePresetTopicEnabled.Length)
        {
            return;
        }
        _host._proactivePresetTopicEnabled[index] = enabled;
    }

    /// <summary>
    /// An out-of-range index reads as disabled.
    /// </summary>
    public bool GetProactivePresetTopicEnabled(int index)
    {
        if (index < 0 || index >= _host._proactivePresetTopicEnabled.Length)
        {
            return false;
        }
        return _host._proactivePresetTopicEnabled[index];
    }

    /// <summary>
    /// Null is stored as empty so later IsNullOrWhiteSpace and Split calls always get a string.
    /// </summary>
    public void SetProactiveCustomTopicsText(string text)
    {
        _host._proactiveCustomTopicsText = text ?? string.Empty;
    }

    /// <summary>
    /// The value is floored at 0.1 minutes, so 0 or a negative input becomes 6 seconds rather than
    /// disabling the trigger.
    /// </summary>
    public void SetChatInactivityMinutes(int minutes)
    {
        _host.chatInactivityMinutes = Mathf.Max(0.1f, minutes);
    }

    public void SetWorkSupportInactivityMinutes(int minutes)
    {
        _host.workSupportInactivityMinutes = Mathf.Max(0.1f, minutes);
    }

    /// <summary>
    /// Copies the flags into a new array so the store gets a snapshot rather than the host's live
    /// array. The ambient-care flag is saved separately by its own setter.
    /// </summary>
    public void SaveProactiveAiSettingsToDisk()
    {
        bool[] presetEnabled = new bool[_host._proactivePresetTopicEnabled.Length];
        for (int index = 0; index < _host._proactivePresetTopicEnabled.Length; index++)
        {
            presetEnabled[index] = _host._proactivePresetTopicEnabled[index];
        }

        ProactiveAiSettingsStore.Save(
            _host.proactiveAiEnabled,
            _host.chatInactivityMinutes,
            _host.workSupportInactivityMinutes,
            presetEnabled,
            _host._proactiveCustomTopicsText
        );
    }

    /// <summary>
    /// Resets topic history as well. It also restarts the inactivity clock at now, so a long
    /// silence before the reset cannot trigger a proactive turn at once.
    /// </summary>
    public void ResetProactiveAiSettingsToDefaults()
    {
        _host.proactiveAiEnabled = true;
        _host.chatInactivityMinutes = ProactiveAiSettingsStore.DefaultChatInactivityMinutes;
        _host.workSupportInactivityMinutes = ProactiveAiSettingsStore.DefaultWorkSupportInactivityMinutes;
        _host._proactiveCustomTopicsText = string.Empty;
        for (int index = 0; index < _host._proactivePresetTopicEnabled.Length; index++)
        {
            _host._proactivePresetTopicEnabled[index] = true;
        }

        ResetProactiveState(resetTopicHistory: true);
        _host._lastAnyTranscriptionTime = Time.realtimeSinceStartup;
        ProactiveAiSettingsStore.SaveDefaults();
    }

    /// <summary>
    /// Saves every current proactive setting, not only the two timers.
    /// </summary>
    public void ResetTalkModeInactivityMinutesToDefaults()
    {
        _host.chatInactivityMinutes = ProactiveAiSettingsStore.DefaultChatInactivityMinutes;
        _host.workSupportInactivityMinutes = ProactiveAiSettingsStore.DefaultWorkSupportInactivityMinutes;
        SaveProactiveAiSettingsToDisk();
    }

    public void ReloadProactiveAiSettings()
    {
        LoadProactiveAiSettings();
    }

    /// <summary>
    /// Presets and custom text are reset before loading, so a failed load leaves them at defaults.
    /// The enabled flag and both timers keep their current values when TryLoad fails.
    /// </summary>
    internal void LoadProactiveAiSettings()
    {
        for (int index = 0; index < _host._proactivePresetTopicEnabled.Length; index++)
        {
            _host._proactivePresetTopicEnabled[index] = true;
        }
        _host._proactiveCustomTopicsText = string.Empty;

        if (ProactiveAiSettingsStore.TryLoad(
            out bool enabled,
            out float chatInactivityMinutes,
            out float workSupportInactivityMinutes,
            out bool[] presetEnabled,
            out string customTopicsText))
        {
            _host.proactiveAiEnabled = enabled;
            _host.chatInactivityMinutes = chatInactivityMinutes;
            _host.workSupportInactivityMinutes = workSupportInactivityMinutes;
            _host._proactiveCustomTopicsText = customTopicsText ?? string.Empty;
            if (presetEnabled != null)
            {
                for (int index = 0; index < _host._proactivePresetTopicEnabled.Length; index++)
                {
                    // A shorter stored array leaves the extra presets enabled. For example, 10
                    // stored flags leave indexes 10 and 11 at true.
                    _host._proactivePresetTopicEnabled[index] = index < presetEnabled.Length ? presetEnabled[index] : true;
                }
            }
        }

        // Restarts the inactivity clock so silence from before the load does not count toward the
        // threshold.
        _host._lastAnyTranscriptionTime = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// A missing or unreadable stored value turns ambient care off. The detector and pending event
    /// are cleared in either case.
    /// </summary>
    internal void LoadAmbientCareSettings()
    {
        if (AmbientCareSettingsStore.Load(out bool enabled))
        {
            _host._ambientCareEnabled = enabled;
        }
        else
        {
            _host._ambientCareEnabled = false;
        }

        _host._ambientCareDetector.Reset();
        _host._pendingAmbientCareEvent = AmbientCareEventKind.None;
    }

    /// <summary>
    /// Leaves _lastAnyTranscriptionTime and any pending ambient-care event untouched.
    /// </summary>
    internal void ResetProactiveState(bool resetTopicHistory)
    {
        _host._proactiveRequestInFlight = false;
        _host._proactiveTurnInProgress = false;
        _host._proactiveInFlightTimeoutAt = 0f;
        _host._lastProactiveTopic = string.Empty;
        _host._conversationLogBreakNextAi = false;
        if (resetTopicHistory)
        {
            _host._recentProactiveTopics.Clear();
        }
    }

    /// <summary>
    /// recordTopic is false on timeout, so a topic that got no reply can still be picked again.
    /// </summary>
    internal void CompleteProactiveTurn(bool recordTopic)
    {
        if (recordTopic && !string.IsNullOrEmpty(_host._lastProactiveTopic))
        {
            _host._recentProactiveTopics.Enqueue(_host._lastProactiveTopic);
            // The queue is trimmed oldest-first to the clamped count. With avoidRecentTopicsCount
            // 3, enqueuing a fourth topic drops the oldest. With 0, the queue is emptied right
            // away.
            while (_host._recentProactiveTopics.Count > Mathf.Clamp(_host.avoidRecentTopicsCount, 0, 8))
            {
                _host._recentProactiveTopics.Dequeue();
            }
        }

        _host._lastProactiveTopic = string.Empty;
        _host._proactiveRequestInFlight = false;
        _host._proactiveTurnInProgress = false;
        _host._proactiveInFlightTimeoutAt = 0f;
        _host._conversationLogBreakNextAi = false;
    }

    /// <summary>
    /// The null check keeps a single loop per host.
    /// </summary>
    internal void StartProactiveLoopIfNeeded()
    {
        if (_host._proactiveCoroutine != null)
        {
            return;
        }

        _host._proactiveCoroutine = _host.StartCoroutine(ProactiveLoopCoroutine());
    }

    /// <summary>
    /// Also clears the turn flags, so a stop during a pending turn does not leave the lock set.
    /// </summary>
    internal void StopProactiveLoop()
    {
        if (_host._proactiveCoroutine != null)
        {
            _host.StopCoroutine(_host._proactiveCoroutine);
            _host._proactiveCoroutine = null;
        }
        ResetProactiveState(resetTopicHistory: false);
    }

    /// <summary>
    /// Ambient care runs first in each tick. If it sends, its in-flight flag makes the inactivity
    /// check in the same tick return early. The realtime wait ignores Time.timeScale.
    /// </summary>
    internal IEnumerator ProactiveLoopCoroutine()
    {
        var wait = new WaitForSecondsRealtime(0.5f);
        while (true)
        {
            TrySendAmbientCareIfReady();
            TrySendProactiveIfReady();
            yield return wait;
        }
    }

    /// <summary>
    /// Two kinds of gate apply. The event is discarded when care is off, outside WorkSupport, or
    /// inside the cooldown. Under transient blocks (muted mic, session not ready, playback
    /// speaking, post-speech mute, or a turn in flight) it stays pending and is retried on the next
    /// tick.
    /// </summary>
    internal void TrySendAmbientCareIfReady()
    {
        float now = Time.realtimeSinceStartup;
        if (_host._pendingAmbientCareEvent == AmbientCareEventKind.None)
        {
            return;
        }
        if (!_host._ambientCareEnabled)
        {
            _host._pendingAmbientCareEvent = AmbientCareEventKind.None;
            return;
        }

        if (SituationModeStore.Load() != SituationMode.WorkSupport)
        {
            _host._pendingAmbientCareEvent = AmbientCareEventKind.None;
            return;
        }

        if (_host._isMicrophoneMutedByUser) return;
        if (!_host._sessionReady || _host.geminiSession == null) return;
        if (_host.aivisPlayer != null && _host.aivisPlayer.IsSpeaking) return;
        if (_host._postSpeechMuteTimer > 0f) return;
        if (_host._proactiveRequestInFlight || _host._proactiveTurnInProgress) return;
        if (now - _host._lastAmbientCareRealtime < LiveVoiceConversationController.AmbientCareCooldownSeconds)
        {
            _host._pendingAmbientCareEvent = AmbientCareEventKind.None;
            return;
        }

        AmbientCareEventKind kind = _host._pendingAmbientCareEvent;
        _host._pendingAmbientCareEvent = AmbientCareEventKind.None;

        string instruction = BuildAmbientCareInstruction(kind);

        if (_host.logProactiveAi)
        {
            Debug.Log($"<color=cyan>LiveVoiceConversationController: 環境音ケア送信 kind={kind}</color>");
        }

        // The 15-second deadline is enforced by the timeout branch of TrySendProactiveIfReady.
        // Updating _lastAnyTranscriptionTime also pushes back the inactivity trigger.
        // _lastProactiveTopic is emptied, so CompleteProactiveTurn records no topic for care
        // turns.
        _host._proactiveRequestInFlight = true;
        _host._proactiveTurnInProgress = true;
        _host._conversationLogBreakNextAi = true;
        _host._proactiveInFlightTimeoutAt = now + 15f;
        _host._lastAnyTranscriptionTime = now;
        _host._lastAmbientCareRealtime = now;
        _host._lastProactiveTopic = string.Empty;
        _host._ignoreOutputTranscription = false;
        _host._lastOutputTranscriptionDedupe = string.Empty;

        // The send task is discarded, so a failed send is not seen here. The flags stay set until
        // a completion or the 15-second timeout.
        _ = _host.geminiSession.SendUserTextAsync(instruction);
    }

    internal string BuildAmbientCareInstruction(AmbientCareEventKind kind)
    {
        // The default branch covers every other kind, None included.
        string hint = kind switch
        {
            AmbientCareEventKind.BusyThenQuiet => "少し忙しく動いたあと静かになった気配があるので、休憩をすすめる短声（例: 休憩する？）",
            AmbientCareEventKind.LoudThenQuiet => "大きな音のあと静かになった気配があるので、大丈夫かを確かめる短声（例: 大丈夫？）",
            _ => "急に大きな音がした気配があるので、大丈夫かを確かめる短声（例: 大丈夫？）",
        };

        return
"あなたは作業中のユーザーの相棒として、短く気遣ってください。\n" +
"条件:\n" +
$"- 状況のヒント: {hint}\n" +
"- 1文だけ。長くしない。監視っぽい言い方や音の詳細には触れない\n" +
"- 相手が返しやすい一言にする\n";
    }

    internal void TrySendProactiveIfReady()
    {
        // The timeout release runs before the mode check, so a stuck lock is cleared even while
        // proactive talk is disabled.
        float now = Time.realtimeSinceStartup;

        // タイムアウト保護（応答が来てこない場合もロックを解除）
        if (_host._proactiveTurnInProgress && _host._proactiveInFlightTimeoutAt > 0f && now >= _host._proactiveInFlightTimeoutAt)
        {
            if (_host.logProactiveAi)
            {
                Debug.LogWarning("LiveVoiceConversationController: 能動トーク応答がタイムアウトしたためロックを解除します。");
            }
            CompleteProactiveTurn(recordTopic: false);
        }

        // 不活発トリガー: 最後にユーザー発話を検出してから一定時間
        SituationMode situation = SituationModeStore.Load();
        if (!SituationModeStore.GetEffectiveProactiveEnabled(situation))
        {
            return;
        }

        if (_host._isMicrophoneMutedByUser) return;
        if (!_host._sessionReady || _host.geminiSession == null) return;
        if (_host.aivisPlayer != null && _host.aivisPlayer.IsSpeaking) return;
        // Proactive talk needs a cursor monitor that reports the mouse as active. Without a
        // monitor nothing is sent.
        if (_host.cursorActivityMonitor == null || !_host.cursorActivityMonitor.IsMouseActive) return;
        if (_host._proactiveRequestInFlight || _host._proactiveTurnInProgress) return;

        float inactivityMinutes = SituationModeStore.GetEffectiveInactivityMinutes(
            situation, _host.chatInactivityMinutes, _host.workSupportInactivityMinutes);
        if (inactivityMinutes <= 0f) return;

        // For example, 5 minutes gives 300 seconds since the last transcription or the last
        // proactive or care send.
        float threshold = inactivityMinutes * 60f;
        if (now - _host._lastAnyTranscriptionTime < threshold) return;

        string topic = PickProactiveTopic();
        if (string.IsNullOrEmpty(topic)) return;

        string instruction = BuildProactiveInstruction(topic);

        if (_host.logProactiveAi)
        {
            Debug.Log($"<color=cyan>LiveVoiceConversationController: 能動トーク送信 topic={topic}</color>");
        }

        _host._proactiveRequestInFlight = true;
        _host._proactiveTurnInProgress = true;
        _host._conversationLogBreakNextAi = true;
        _host._proactiveInFlightTimeoutAt = now + 15f; 
        // Resetting the clock at send time spaces proactive turns at least one threshold apart.
        _host._lastAnyTranscriptionTime = now;
        _host._lastProactiveTopic = topic;
        _host._ignoreOutputTranscription = false;
        _host._lastOutputTranscriptionDedupe = string.Empty;

        _ = _host.geminiSession.SendUserTextAsync(instruction);
    }

    /// <summary>
    /// Candidates are enabled presets plus custom topics. Duplicates are kept, so a topic listed
    /// twice is twice as likely to be picked.
    /// </summary>
    internal string PickProactiveTopic()
    {
        var candidates = new System.Collections.Generic.List<string>(16);
        for (int index = 0; index < ProactivePresetTopics.Length && index < _host._proactivePresetTopicEnabled.Length; index++)
        {
            if (!_host._proactivePresetTopicEnabled[index]) continue;
            string topic = ProactivePresetTopics[index];
            if (!string.IsNullOrWhiteSpace(topic))
            {
                candidates.Add(topic.Trim());
            }
        }

        if (!string.IsNullOrWhiteSpace(_host._proactiveCustomTopicsText))
        {
            // Only the ASCII comma separates custom topics, and empty tokens such as those from
            // ",," are skipped.
            foreach (string token in _host._proactiveCustomTopicsText.Split(','))
            {
                string trimmed = token?.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                candidates.Add(trimmed);
            }
        }

        if (candidates.Count == 0) return string.Empty;

        // The avoid set takes up to the clamped count of recent topics, oldest first, matched by
        // exact ordinal comparison.
        int avoidCount = Mathf.Clamp(_host.avoidRecentTopicsCount, 0, 8);
        var avoid = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        if (avoidCount > 0)
        {
            foreach (var t in _host._recentProactiveTopics)
            {
                if (avoid.Count >= avoidCount) break;
                if (!string.IsNullOrEmpty(t)) avoid.Add(t);
            }
        }

        var filtered = new System.Collections.Generic.List<string>(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
        {
            string t = candidates[i];
            if (string.IsNullOrEmpty(t)) continue;
            if (avoid.Contains(t)) continue;
            filtered.Add(t);
        }

        // If every candidate is a recent topic, it falls back to the full list rather than
        // returning nothing. Random.Range with int bounds excludes pick.Count.
        var pick = filtered.Count > 0 ? filtered : candidates;
        int idx = UnityEngine.Random.Range(0, pick.Count);
        return pick[idx];
    }

    /// <summary>
    /// Lists the recent topics oldest-first, up to the same clamp used for picking, or "なし" when
    /// there are none.
    /// </summary>
    internal string BuildProactiveInstruction(string topic)
    {
        var parts = new System.Collections.Generic.List<string>();
        int avoidCount = Mathf.Clamp(_host.avoidRecentTopicsCount, 0, 8);
        if (avoidCount > 0)
        {
            foreach (var t in _host._recentProactiveTopics)
            {
                if (parts.Count >= avoidCount) break;
                if (!string.IsNullOrEmpty(t)) parts.Add(t);
            }
        }
        string avoidText = parts.Count > 0 ? string.Join(" / ", parts) : "なし";

        return
"あなたはユーザーの相棒（恋人っぽい口調でもOK）として、短く能動的に話しかけてください。\n" +
"条件:\n" +
$"- 話題は「{topic}」\n" +
"- たわいない雑談か短い質問で、相手が返しやすい一言を最後に必ず1つ入れる\n" +
"- 長文にしない（1〜2文程度）\n" +
$"- 直近の話題は避ける: {avoidText}\n";
    }
}
