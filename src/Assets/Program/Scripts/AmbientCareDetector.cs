/*
 * Turns a stream of microphone RMS values, one per chunk, into care events. A noise floor is
 * learned only from quiet-looking chunks, and the spike, quiet and elevated thresholds are all
 * scaled from it. Two trackers run on each chunk: a spike pipeline that reports SuddenLoud or
 * LoudThenQuiet after three loud chunks in a row, and a busy tracker that reports BusyThenQuiet
 * after 45 s of elevated sound followed by 1.2 s of quiet. Callers pass increasing realtime
 * values, and a spike event wins over a busy event from the same chunk.
 */
using UnityEngine;

/// <summary>
/// 環境マイク指標（RMS）からイベントを判定する。
/// </summary>
public sealed class AmbientCareDetector
{
    private const float MinNoiseFloor = 0.0015f;
    private const float MaxNoiseFloor = 0.08f;
    private const float FloorEmaWhenQuiet = 0.08f;
    private const float SpikeFloorMultiplier = 6f;
    private const float MinSpikeRms = 0.012f;
    private const int SpikeConsecutiveChunks = 3;
    private const float QuietFloorMultiplier = 1.6f;
    private const int QuietConsecutiveChunks = 12;
    private const float SpikePendingTimeoutSeconds = 4f;
    private const float ElevatedFloorMultiplier = 2.4f;
    private const float ElevatedAccumulateSeconds = 45f;
    private const float ElevatedQuietNeedSeconds = 1.2f;

    private float _noiseFloor = 0.004f;
    private int _spikeStreak;
    private int _quietStreak;
    private bool _spikePending;
    private float _spikePendingStartedAt = -1f;
    private bool _suddenLoudEmittedForSpike;
    private float _elevatedAccumulatedSeconds;
    private float _elevatedQuietSeconds;
    private bool _busyArmed;
    /// <summary>
    /// A value of -1 means no previous sample, so the next Process call uses the fixed 0.02 s step.
    /// </summary>
    private float _lastSampleRealtime = -1f;

    public void Reset()
    {
        _noiseFloor = 0.004f;
        _spikeStreak = 0;
        _quietStreak = 0;
        _spikePending = false;
        _spikePendingStartedAt = -1f;
        _suddenLoudEmittedForSpike = false;
        _elevatedAccumulatedSeconds = 0f;
        _elevatedQuietSeconds = 0f;
        _busyArmed = false;
        _lastSampleRealtime = -1f;
    }

    /// <summary>
    /// 抑制中・OFF 中に状態を壊さない軽いリセット。
    /// </summary>
    public void NotifySuppressed()
    {
        // Keeps the noise floor, the accumulated elevated time and the busy flag, so a long busy
        // stretch survives suppression, while all pending spike state is dropped.
        _spikeStreak = 0;
        _quietStreak = 0;
        _spikePending = false;
        _spikePendingStartedAt = -1f;
        _suddenLoudEmittedForSpike = false;
        _elevatedQuietSeconds = 0f;
        _lastSampleRealtime = -1f;
    }

    /// <summary>
    /// RMS チャンクを 1 件処理する。
    /// </summary>
    public AmbientCareEventKind Process(float rms, float realtime, bool detectionEnabled)
    {
        // The gap between chunks is held to 5..100 ms, so a stall of 0.3 s counts as only 0.1 s; a
        // previous time at or below zero falls back to 20 ms.
        var dt = 0.02f;
        if (_lastSampleRealtime > 0f)
        {
            dt = Mathf.Clamp(realtime - _lastSampleRealtime, 0.005f, 0.1f);
        }
        _lastSampleRealtime = realtime;

        // The floor keeps learning while detection is off, so the thresholds are current when
        // detection is turned back on.
        UpdateNoiseFloor(rms);

        if (!detectionEnabled)
        {
            NotifySuppressed();
            return AmbientCareEventKind.None;
        }

        // With the starting floor of 0.004: spike = max(0.012, 0.024) = 0.024, quiet = max(0.0064,
        // 0.003) = 0.0064, elevated = max(0.0096, 0.0084) = 0.0096.
        var spikeThreshold = Mathf.Max(MinSpikeRms, _noiseFloor * SpikeFloorMultiplier);
        var quietThreshold = Mathf.Max(_noiseFloor * QuietFloorMultiplier, 0.003f);
        var elevatedThreshold = Mathf.Max(_noiseFloor * ElevatedFloorMultiplier, MinSpikeRms * 0.7f);

        // The busy tracker always updates its counters, even on a chunk where the spike result is
        // the one returned.
        var busyQuietEvent = UpdateBusyThenQuiet(rms, elevatedThreshold, quietThreshold, dt);

        var spikeEvent = UpdateSpikePipeline(rms, spikeThreshold, quietThreshold, realtime);
        if (spikeEvent != AmbientCareEventKind.None)
        {
            return spikeEvent;
        }

        return busyQuietEvent;
    }

    private void UpdateNoiseFloor(float rms)
    {
        // Only chunks at or below 1.8 times the floor (minimum 0.0045) move it, by 8% toward
        // max(rms, 0.0015); floor 0.004 and rms 0.002 give 0.00384. Louder chunks leave it as is,
        // so loud events never raise the floor that judges them.
        var quietCeiling = Mathf.Max(_noiseFloor * 1.8f, 0.0045f);
        if (rms <= quietCeiling)
        {
            _noiseFloor = Mathf.Lerp(_noiseFloor, Mathf.Max(rms, MinNoiseFloor), FloorEmaWhenQuiet);
        }
        else
        {
            _noiseFloor = Mathf.Lerp(_noiseFloor, _noiseFloor, 0f);
        }
        _noiseFloor = Mathf.Clamp(_noiseFloor, MinNoiseFloor, MaxNoiseFloor);
    }

    private AmbientCareEventKind UpdateSpikePipeline(float rms, float spikeThreshold, float quietThreshold, float realtime)
    {
        // Three consecutive chunks at or above the spike threshold arm a pending spike; further
        // loud chunks do not restart its timer.
        if (rms >= spikeThreshold)
        {
            _spikeStreak++;
            _quietStreak = 0;
            if (_spikeStreak >= SpikeConsecutiveChunks && !_spikePending)
            {
                _spikePending = true;
                _spikePendingStartedAt = realtime;
                _suddenLoudEmittedForSpike = false;
            }
        }
        else
        {
            _spikeStreak = 0;
        }

        if (!_spikePending)
        {
            return AmbientCareEventKind.None;
        }

        // While a spike is pending, twelve consecutive chunks below the quiet threshold end it as
        // LoudThenQuiet, even after SuddenLoud was already reported.
        if (rms < quietThreshold)
        {
            _quietStreak++;
            if (_quietStreak >= QuietConsecutiveChunks)
            {
                ClearSpikePending();
                return AmbientCareEventKind.LoudThenQuiet;
            }
        }
        else
        {
            _quietStreak = 0;
        }

        var pendingAge = realtime - _spikePendingStartedAt;
        // SuddenLoud fires at most once per spike, once the spike has been pending at least 0.45 s
        // and the chunk is still at least 70% of the threshold (0.0168 for a threshold of 0.024).
        if (!_suddenLoudEmittedForSpike && pendingAge >= 0.45f && rms >= spikeThreshold * 0.7f)
        {
            _suddenLoudEmittedForSpike = true;
            return AmbientCareEventKind.SuddenLoud;
        }

        // After 4 s the spike is dropped, and it is reported as SuddenLoud then if it had not been
        // reported earlier.
        if (pendingAge >= SpikePendingTimeoutSeconds)
        {
            // Read before ClearSpikePending resets the flag.
            var alreadyEmitted = _suddenLoudEmittedForSpike;
            ClearSpikePending();
            if (!alreadyEmitted)
            {
                return AmbientCareEventKind.SuddenLoud;
            }
        }

        return AmbientCareEventKind.None;
    }

    private void ClearSpikePending()
    {
        _spikePending = false;
        _spikePendingStartedAt = -1f;
        _quietStreak = 0;
        _spikeStreak = 0;
        _suddenLoudEmittedForSpike = false;
    }

    private AmbientCareEventKind UpdateBusyThenQuiet(float rms, float elevatedThreshold, float quietThreshold, float dt)
    {
        // Elevated chunks add their dt and arm the busy state at 45 s; the flag stays set even if
        // the accumulated time later drains below 45 s.
        if (rms >= elevatedThreshold)
        {
            _elevatedAccumulatedSeconds += dt;
            _elevatedQuietSeconds = 0f;
            if (_elevatedAccumulatedSeconds >= ElevatedAccumulateSeconds)
            {
                _busyArmed = true;
            }
            return AmbientCareEventKind.None;
        }

        if (rms < quietThreshold)
        {
            // Quiet chunks drain the accumulated time at 35% of dt, so 40 s of accrued time takes
            // about 114 s of quiet to reach zero.
            _elevatedAccumulatedSeconds = Mathf.Max(0f, _elevatedAccumulatedSeconds - dt * 0.35f);
            if (_busyArmed)
            {
                // Once armed, 1.2 s of unbroken quiet fires BusyThenQuiet and zeroes both
                // counters.
                _elevatedQuietSeconds += dt;
                if (_elevatedQuietSeconds >= ElevatedQuietNeedSeconds)
                {
                    _busyArmed = false;
                    _elevatedAccumulatedSeconds = 0f;
                    _elevatedQuietSeconds = 0f;
                    return AmbientCareEventKind.BusyThenQuiet;
                }
            }
            else
            {
                _elevatedQuietSeconds = 0f;
            }
            return AmbientCareEventKind.None;
        }

        // Chunks between the quiet and elevated thresholds break the quiet run but neither add to
        // nor drain the elevated time.
        _elevatedQuietSeconds = 0f;
        return AmbientCareEventKind.None;
    }
}
