/*
 * Keeps an in-memory list of one-shot timers, each holding an ID, a trimmed label and a UTC fire
 * time, sorted so the earliest is first. TryStart turns a duration into an absolute time and
 * delegates to TryStartAt, which validates and inserts; TryCancel removes by ID. Each frame,
 * Update pops every due timer from the front. Fire then speaks each one as a Japanese sentence
 * queued on the AivisSpeechPlayer, which is either bound in advance or looked up the first time a
 * timer fires.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 1 回だけ鳴るタイマー／アラーム。時刻は UTC で持ち、時間になったらアバターが声で知らせる。
/// </summary>
public sealed class OneShotTimerService : MonoBehaviour
{
    /// <summary>設定中タイマーの読み取り用の写し。</summary>
    public sealed class TimerSnapshot
    {
        public TimerSnapshot(string id, string label, DateTimeOffset fireAtUtc)
        {
            Id = id;
            Label = label;
            FireAtUtc = fireAtUtc;
        }

        public string Id { get; }
        public string Label { get; }
        public DateTimeOffset FireAtUtc { get; }
    }

    private readonly List<TimerSnapshot> _timers = new List<TimerSnapshot>();
    private AivisSpeechPlayer _speechPlayer;
    /// <summary>
    /// The counter only grows, so a cancelled ID is never reissued by the same instance; the first
    /// ID is timer_1.
    /// </summary>
    private int _nextId = 1;

    public int ActiveCount => _timers.Count;

    public void BindSpeechPlayer(AivisSpeechPlayer speechPlayer)
    {
        // A null argument is ignored and keeps any player already bound.
        if (speechPlayer != null)
        {
            _speechPlayer = speechPlayer;
        }
    }

    /// <summary>今から seconds 秒後に鳴るタイマーを設定する。</summary>
    public bool TryStart(float seconds, string label, out string timerId, out string error)
    {
        timerId = null;
        // NaN, infinity, zero and negative durations are rejected before any date arithmetic.
        if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f)
        {
            error = "duration must be positive";
            return false;
        }

        return TryStartAt(DateTimeOffset.UtcNow.AddSeconds(seconds), label, out timerId, out error);
    }

    /// <summary>指定時刻（UTC）に鳴るタイマーを設定する。</summary>
    public bool TryStartAt(DateTimeOffset fireAtUtc, string label, out string timerId, out string error)
    {
        timerId = null;
        // A time equal to the current UTC instant is rejected as well.
        if (fireAtUtc <= DateTimeOffset.UtcNow)
        {
            error = "fire_at is in the past";
            return false;
        }

        timerId = "timer_" + _nextId++;
        string trimmedLabel = string.IsNullOrWhiteSpace(label) ? string.Empty : label.Trim();
        _timers.Add(new TimerSnapshot(timerId, trimmedLabel, fireAtUtc.ToUniversalTime()));
        // Re-sorting after each insert keeps the earliest timer at index 0, which lets Update stop
        // at the first timer that is not yet due.
        _timers.Sort((a, b) => a.FireAtUtc.CompareTo(b.FireAtUtc));
        error = null;
        Debug.Log($"<color=cyan>OneShotTimerService: タイマー設定 id={timerId} label='{trimmedLabel}' 発火={TimerJapanTime.FormatClockJa(fireAtUtc)}</color>");
        return true;
    }

    /// <summary>設定中のタイマー（発火の早い順）。</summary>
    public IReadOnlyList<TimerSnapshot> GetActiveTimers()
    {
        // Returns a copy, so callers can't alter the list and don't see it change when Update
        // removes entries.
        return _timers.ToArray();
    }

    public bool TryCancel(string timerId)
    {
        bool removed = _timers.RemoveAll(t => t.Id == timerId) > 0;
        if (removed)
        {
            Debug.Log($"<color=cyan>OneShotTimerService: タイマー取り消し id={timerId}</color>");
        }

        return removed;
    }

    private void Update()
    {
        var now = DateTimeOffset.UtcNow;
        // Drains every due timer in one frame; each is removed before Fire runs, so it is
        // announced once.
        while (_timers.Count > 0 && _timers[0].FireAtUtc <= now)
        {
            var timer = _timers[0];
            _timers.RemoveAt(0);
            Fire(timer);
        }
    }

    private void Fire(TimerSnapshot timer)
    {
        string message = string.IsNullOrEmpty(timer.Label)
            ? "タイマーの時間になったよ。"
            : $"「{timer.Label}」の時間になったよ。";
        Debug.Log($"<color=lime>OneShotTimerService: タイマー発火 id={timer.Id} → {message}</color>");
        if (_speechPlayer == null)
        {
            // Looked up once and cached; if no player exists, the message is only logged.
            _speechPlayer = FindAnyObjectByType<AivisSpeechPlayer>();
        }

        if (_speechPlayer != null)
        {
            _speechPlayer.EnqueueSentence(message);
        }
    }
}
