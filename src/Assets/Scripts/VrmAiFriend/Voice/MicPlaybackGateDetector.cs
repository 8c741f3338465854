/*
 * Decides when a microphone chunk heard during playback should reopen sending. Loudness must
 * exceed the threshold on a run of consecutive chunks, and after each trigger a cooldown must
 * pass. Time is counted per chunk, taking each chunk as 20 ms, not by clock.
 */
using System;

// 再生中に使う、連続フレーム+クールダウン付きのマイク検知ゲート。
public class MicPlaybackGateDetector
{
    /// <summary>
    /// The cooldown drops by this amount for each non-empty chunk; empty chunks do not advance it.
    /// </summary>
    private const float ChunkDurationSeconds = 0.02f;

    private readonly int _minConsecutiveChunks;
    private readonly float _cooldownSeconds;
    private int _consecutiveAboveThreshold;
    private float _cooldownRemaining;

    public float LastRms { get; private set; }
    public float LastThreshold { get; private set; }
    public int ConsecutiveAboveThreshold => _consecutiveAboveThreshold;

    public MicPlaybackGateDetector(int minConsecutiveChunks, float cooldownSeconds)
    {
        // A minimum below 1 becomes 1, and a negative cooldown becomes 0.
        _minConsecutiveChunks = Math.Max(1, minConsecutiveChunks);
        _cooldownSeconds = Math.Max(0f, cooldownSeconds);
    }

    public void Reset()
    {
        _consecutiveAboveThreshold = 0;
        _cooldownRemaining = 0f;
    }

    // 真を返したらゲートを開く（送信を再開するフレーム）。
    public bool TryProcessChunk(byte[] pcm, float threshold)
    {
        if (pcm == null || pcm.Length == 0)
        {
            return false;
        }

        if (_cooldownRemaining > 0f)
        {
            _cooldownRemaining -= ChunkDurationSeconds;
            if (_cooldownRemaining < 0f)
            {
                _cooldownRemaining = 0f;
            }
        }

        float rms = PcmAudioMetrics.ComputeRms(pcm);
        LastRms = rms;
        LastThreshold = threshold;

        if (rms > threshold)
        {
            _consecutiveAboveThreshold++;
        }
        else
        {
            _consecutiveAboveThreshold = 0;
        }

        // Example with 3 chunks and a 0.5 s cooldown: the third loud chunk in a row returns true,
        // then about 25 chunks (0.5 / 0.02) must pass. Loud chunks keep counting during the
        // cooldown, so it can fire on the first chunk after the cooldown ends.
        if (_consecutiveAboveThreshold < _minConsecutiveChunks || _cooldownRemaining > 0f)
        {
            return false;
        }

        _consecutiveAboveThreshold = 0;
        _cooldownRemaining = _cooldownSeconds;
        return true;
    }
}
