/*
 * Detects the start of speech from microphone PCM chunks by comparing each chunk's RMS to an
 * adaptive threshold and requiring several loud chunks in a row. ProcessIdlePcmChunk adapts the
 * noise floor as it goes and raises OnIdleSpeechStarted. ProcessPcmChunk, used while a response
 * plays, raises OnSpeechStarted. During playback it also demands that RMS clear the quietest level
 * seen since monitoring began, plus a margin. Both paths share the run counter and cooldown, so a
 * trigger in one mode holds off the other until the cooldown drains.
 */
using System;

/// <summary>
/// ローカルマイク PCM から VAD 相当の「発話開始」を検出。
/// リアルタイム（idle）と再生中（AI 応答 TTS 出力中）の両方で発話を検出する。
/// 再生中は再生音 RMS ではなくマイク入力 PCM を継続オブザーブする。
/// </summary>
public class LocalSpeechActivityDetector
{
    private readonly float _minAbsoluteThreshold;
    private readonly float _noiseFloorMultiplier;
    private readonly float _playbackMinThreshold;
    private readonly float _playbackRmsDelta;
    private readonly int _minConsecutiveChunks;
    private readonly float _cooldownSeconds;
    /// <summary>
    /// Each update moves the floor 5% toward the chunk RMS; for example, a floor of 0.01 and an RMS
    /// of 0.05 give 0.012.
    /// </summary>
    private const float NoiseFloorLerpRate = 0.05f;
    /// <summary>
    /// The cooldown drops by this fixed step on every chunk, whatever the chunk's real length, so a
    /// cooldown of 0.5 lasts 25 chunks.
    /// </summary>
    private const float ChunkDurationSeconds = 0.02f;

    private float _noiseFloor;
    /// <summary>
    /// The MaxValue sentinel makes the first Math.Min adopt the first playback chunk's RMS as the
    /// baseline.
    /// </summary>
    private float _playbackMinRms = float.MaxValue;
    private int _consecutiveAboveThreshold;
    private float _cooldownRemaining;
    private bool _playbackMonitoring;

    // Debug UI
    public float LastRms { get; private set; }
    public float LastThreshold { get; private set; }
    public int ConsecutiveAboveThreshold => _consecutiveAboveThreshold;

    public event Action OnSpeechStarted;

    /// <summary>idle 中の発話検出（トランスクリプト再接続用）。</summary>
    public event Action OnIdleSpeechStarted;

    public static LocalSpeechActivityDetector CreateForSpeechReconnect(
        float minAbsoluteThreshold, float noiseFloorMultiplier, int minConsecutiveChunks, float cooldownSeconds)
    {
        // With both playback parameters at zero, the playback threshold reduces to the lowest RMS
        // seen since monitoring began.
        return new LocalSpeechActivityDetector(minAbsoluteThreshold, noiseFloorMultiplier, 0f, 0f, minConsecutiveChunks, cooldownSeconds);
    }

    public LocalSpeechActivityDetector(
        float minAbsoluteThreshold,
        float noiseFloorMultiplier,
        float playbackMinThreshold,
        float playbackRmsDelta,
        int minConsecutiveChunks,
        float cooldownSeconds)
    {
        _minAbsoluteThreshold = minAbsoluteThreshold;
        _noiseFloorMultiplier = noiseFloorMultiplier;
        _playbackMinThreshold = playbackMinThreshold;
        _playbackRmsDelta = playbackRmsDelta;
        _minConsecutiveChunks = minConsecutiveChunks;
        _cooldownSeconds = cooldownSeconds;
    }

    /// <summary>再生中用の閾値無し。</summary>
    public LocalSpeechActivityDetector(
        float minAbsoluteThreshold,
        float noiseFloorMultiplier,
        int minConsecutiveChunks,
        float cooldownSeconds)
        : this(minAbsoluteThreshold, noiseFloorMultiplier, 0f, 0f, minConsecutiveChunks, cooldownSeconds)
    {
    }

    public void Reset()
    {
        _consecutiveAboveThreshold = 0;
        _cooldownRemaining = 0f;
        EndPlaybackMonitoring();
    }

    public void BeginPlaybackMonitoring()
    {
        _playbackMonitoring = true;
        _playbackMinRms = float.MaxValue;
        _consecutiveAboveThreshold = 0;
    }

    public void EndPlaybackMonitoring()
    {
        _playbackMonitoring = false;
        _playbackMinRms = float.MaxValue;
        _consecutiveAboveThreshold = 0;
    }

    /// <summary>マイク PCM でノイズフロアのみ更新。</summary>
    public void UpdateNoiseFloor(byte[] pcm)
    {
        float rms = PcmAudioMetrics.ComputeRms(pcm);
        _noiseFloor = Lerp(_noiseFloor, rms, NoiseFloorLerpRate);
    }

    /// <summary>
    /// playbackActive=true: 再生物の音量ではなく、同じマイク PCM を継続評価して発話（割り込み）を検出する。
    /// </summary>
    public void ProcessPcmChunk(byte[] pcm, bool playbackActive)
    {
        if (pcm == null || pcm.Length == 0)
        {
            return;
        }

        // The cooldown drains before the playback check, so calls with playbackActive false still
        // count down.
        if (_cooldownRemaining > 0f)
        {
            _cooldownRemaining -= ChunkDurationSeconds;
            if (_cooldownRemaining < 0f)
            {
                _cooldownRemaining = 0f;
            }
        }

        // Outside playback this method does not touch the noise floor or the run counter.
        if (!playbackActive)
        {
            return;
        }

        // Monitoring starts on the first active chunk, which also clears the run counter left over
        // from idle.
        if (!_playbackMonitoring)
        {
            BeginPlaybackMonitoring();
        }

        float rms = PcmAudioMetrics.ComputeRms(pcm);
        _playbackMinRms = Math.Min(_playbackMinRms, rms);

        float noiseFloorThreshold = Math.Max(_minAbsoluteThreshold, _noiseFloor * _noiseFloorMultiplier);
        // Example: a minimum RMS of 0.02, a delta of 0.03 and a minimum threshold of 0.04 give
        // max(0.04, 0.05) = 0.05.
        float playbackThreshold = Math.Max(_playbackMinThreshold, _playbackMinRms + _playbackRmsDelta);
        float effectiveThreshold = Math.Max(noiseFloorThreshold, playbackThreshold);

        LastRms = rms;
        LastThreshold = effectiveThreshold;

        if (rms > effectiveThreshold)
        {
            _consecutiveAboveThreshold++;
        }
        else
        {
            _consecutiveAboveThreshold = 0;
        }

        // The counter keeps climbing during cooldown, so the first loud chunk after the cooldown
        // ends can fire at once.
        if (_consecutiveAboveThreshold < _minConsecutiveChunks || _cooldownRemaining > 0f)
        {
            return;
        }

        // Clearing the counter means the next trigger needs a fresh run of minConsecutiveChunks
        // chunks.
        _consecutiveAboveThreshold = 0;
        _cooldownRemaining = _cooldownSeconds;
        OnSpeechStarted?.Invoke();
    }

    /// <summary>リアルタイム idle 中のマイク PCM。再生物は見ない。非発話チャンクが挟まるとカウントをリセットする。</summary>
    public void ProcessIdlePcmChunk(byte[] pcm)
    {
        if (pcm == null || pcm.Length == 0)
        {
            return;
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
        // Speech chunks feed the floor as well, so sustained loud input slowly raises the
        // threshold.
        _noiseFloor = Lerp(_noiseFloor, rms, NoiseFloorLerpRate);
        // Example: a floor of 0.01, a multiplier of 3 and an absolute minimum of 0.02 give a
        // threshold of 0.03.
        float effectiveThreshold = Math.Max(_minAbsoluteThreshold, _noiseFloor * _noiseFloorMultiplier);

        LastRms = rms;
        LastThreshold = effectiveThreshold;

        if (rms > effectiveThreshold)
        {
            _consecutiveAboveThreshold++;
        }
        else
        {
            _consecutiveAboveThreshold = 0;
        }

        if (_consecutiveAboveThreshold < _minConsecutiveChunks || _cooldownRemaining > 0f)
        {
            return;
        }

        _consecutiveAboveThreshold = 0;
        _cooldownRemaining = _cooldownSeconds;
        OnIdleSpeechStarted?.Invoke();
    }

    /// <summary>
    /// t is not clamped; with the constant rate of 0.05 the result always lies between from and to.
    /// </summary>
    private static float Lerp(float from, float to, float t) => from + (to - from) * t;
}
