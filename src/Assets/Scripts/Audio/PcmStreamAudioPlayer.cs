/*
 * Streams 16-bit little-endian mono PCM at 24000 Hz through an AudioSource. Producers put byte
 * chunks on a concurrent queue. Update, and the clip's read callback, decode those chunks into a
 * float ring buffer under _bufferLock, and the audio thread's OnAudioRead drains that ring into
 * the output, writing silence when it is empty. Playback starts once the ring holds the minimum
 * start amount, or when MarkTurnEnded is called and at least one sample is buffered. After the
 * turn ends, Update clears the speaking state only when queue and ring are both empty and no chunk
 * has arrived for drainGraceSeconds.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Gemini Live（PCM 24kHz / 16bit / mono）のバイト列をリングバッファへ蓄積し、
/// AudioClip.PCMReaderCallback を使ってストリーム再生する。
/// AudioSource.spatialBlend = 0（2D）。
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class PcmStreamAudioPlayer : MonoBehaviour
{
    /// <summary>
    /// Used both to decode incoming bytes and to create the stream clip; ring capacity and start
    /// threshold are computed in samples from it, so changing it rescales both.
    /// </summary>
    public const int OutputSampleRate = 24000;
    public const int Channels = 1;

    /// <summary>
    /// Chunks shorter than 4 bytes, that is fewer than two 16-bit samples, are ignored by
    /// PushPcmChunk and EnqueuePcm16Batch.
    /// </summary>
    private const int MinPcmChunkBytes = 4;

    [Header("再生設定")]
    [Tooltip("再生開始前に溜める最低 PCM 量（秒）。バッファアンダーラン防止")]
    [SerializeField]
    private float minStartBufferSeconds = 0.2f;

    [Tooltip("turnComplete 後、バッファが一時的に空いても応答中とみなす猶予（秒）")]
    [SerializeField]
    private float drainGraceSeconds = 0.4f;

    [SerializeField]
    private int ringBufferSeconds = 6;

    [Tooltip("1 回の OnAudioRead で要求されるサンプル数")]
    [SerializeField]
    private int streamClipSampleLength = 2048;

    [Tooltip("AudioSource.pitch。1.2 で約1.2倍の高さ・速度（Unity 標準では両方変わる）")]
    [SerializeField]
    private float playbackPitch = 1.1f;

    /// <summary>
    /// Guards the ring, its two indices and the count, which the main thread and the audio thread
    /// (OnAudioRead) both change.
    /// </summary>
    private readonly object _bufferLock = new object();
    /// <summary>
    /// Lock-free, so a receiving thread can enqueue without taking _bufferLock; decoding happens
    /// later on the main or audio thread.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> _pendingPcmChunks = new ConcurrentQueue<byte[]>();

    private float[] _ringBuffer;
    private int _writeIndex;
    private int _readIndex;
    /// <summary>
    /// Unread samples from _readIndex onward, kept within 0..capacity; it is what tells a full ring
    /// apart from an empty one, since both have equal read and write indices.
    /// </summary>
    private int _bufferedSampleCount;
    private int _minStartBufferSamples;

    private AudioSource _audioSource;
    private AudioClip _streamClip;
    /// <summary>
    /// Set by TryStartPlayback and cleared only by StopPlaybackInternal; it stays true while the
    /// looping source plays silence after the ring runs dry.
    /// </summary>
    private bool _playbackStarted;
    private bool _turnCompleteReceived;
    private float _lastPcmChunkRealtime;
    /// <summary>
    /// Volatile because PushPcmChunk may set it from a receiving thread while Update reads it.
    /// </summary>
    private volatile bool _responseActive;

    /// <summary>ストリーム再生中（キュー取り出し中）か</summary>
    public bool IsPlaybackActive => _playbackStarted;

    /// <summary>キュー・バッファ・再生が残っていれば true</summary>
    public bool IsSpeaking =>
        _responseActive || BufferedSampleCount > 0 || !_pendingPcmChunks.IsEmpty;

    public float PlaybackPitch => playbackPitch;

    /// <summary>リングバッファに残っているサンプル数</summary>
    public int BufferedSampleCount
    {
        get
        {
            // Read under the lock so it sees the audio thread's latest decrement.
            lock (_bufferLock)
            {
                return _bufferedSampleCount;
            }
        }
    }

    private void Awake()
    {
        _audioSource = GetComponent<AudioSource>();
        _audioSource.playOnAwake = false;
        // With a looping streamed clip the source keeps calling OnAudioRead until stopped, so gaps
        // between chunks play as silence instead of ending playback.
        _audioSource.loop = true;
        _audioSource.spatialBlend = 0f;
        _audioSource.pitch = playbackPitch;

        // Capacity in samples, at least one second: 6 s gives 144000, and 0 or a negative value
        // gives 24000.
        int ringSamples = Mathf.Max(OutputSampleRate * Mathf.Max(1, ringBufferSeconds), OutputSampleRate);
        _ringBuffer = new float[ringSamples];
        // At least 1, so even a zero setting needs one buffered sample before a non-forced start.
        _minStartBufferSamples = Mathf.Max(1, Mathf.RoundToInt(OutputSampleRate * minStartBufferSeconds));

        EnsureStreamClip();
        ApplySavedPlaybackPitchIfAvailable();
    }

    /// <summary>再生速度・高さ（AudioSource.pitch）。1 で元速度</summary>
    public void SetPlaybackPitch(float pitch)
    {
        // The store clamps the value before it reaches the AudioSource; before Awake only the
        // field is updated.
        playbackPitch = LiveVoiceSelectionStore.ClampPlaybackPitch(pitch);
        if (_audioSource != null)
        {
            _audioSource.pitch = playbackPitch;
        }
    }

    private void ApplySavedPlaybackPitchIfAvailable()
    {
        // Only the pitch from the saved selection is used; the other two outputs are discarded.
        if (LiveVoiceSelectionStore.TryLoad(out _, out _, out var pitch))
        {
            SetPlaybackPitch(pitch);
            return;
        }

        SetPlaybackPitch(LiveVoiceSelectionStore.DefaultPlaybackPitch);
    }

    /// <summary>推論中: 受信スレッドからキューにのみ入れる</summary>
    public void PushPcmChunk(byte[] pcmBytes)
    {
        if (pcmBytes == null || pcmBytes.Length < MinPcmChunkBytes)
        {
            return;
        }

        // A chunk arriving after MarkTurnEnded reopens the turn, and the timestamp restarts the
        // grace period that Update measures.
        _responseActive = true;
        _turnCompleteReceived = false;
        _lastPcmChunkRealtime = Time.realtimeSinceStartup;
        _pendingPcmChunks.Enqueue(pcmBytes);
    }

    /// <summary>新規ユーザーターン開始時: キュー・バッファ・再生を完全クリア</summary>
    public void ResetStream()
    {
        // Empties the queue without decoding, so chunks pushed before the reset never reach the
        // ring.
        while (_pendingPcmChunks.TryDequeue(out _))
        {
        }

        lock (_bufferLock)
        {
            _writeIndex = 0;
            _readIndex = 0;
            _bufferedSampleCount = 0;
            _turnCompleteReceived = false;
        }

        _responseActive = false;
        // Stopping clears _playbackStarted, so the next response again waits for the start
        // threshold.
        StopPlaybackInternal();
    }

    /// <summary>turnComplete 受信（ハードストップしない）</summary>
    public void MarkTurnEnded()
    {
        _turnCompleteReceived = true;
        // Forced start lets a response shorter than the start threshold play, but it still does
        // nothing if the ring is empty at this moment.
        TryStartPlayback(force: true);
    }

    /// <summary>チャンクをキューに積む（互換用。メインスレッドから呼ぶこと）</summary>
    public void EnqueuePcm16(byte[] pcmBytes)
    {
        PushPcmChunk(pcmBytes);
        // Moves chunks into the ring right away, up to the start threshold before playback or one
        // chunk when the ring is empty during it.
        TryAppendOnePendingChunkToRingBuffer();
        TryStartPlayback(force: false);
    }

    /// <summary>デバッグ用: 複数チャンクを一括キューイング</summary>
    public void EnqueuePcm16Batch(IReadOnlyList<byte[]> chunks)
    {
        if (chunks == null || chunks.Count == 0)
        {
            return;
        }

        for (int i = 0; i < chunks.Count; i++)
        {
            byte[] chunk = chunks[i];
            if (chunk != null && chunk.Length >= MinPcmChunkBytes)
            {
                // Unlike PushPcmChunk, this neither stamps the chunk time nor clears
                // _turnCompleteReceived.
                _pendingPcmChunks.Enqueue(chunk);
            }
        }

        _responseActive = true;
        TryAppendOnePendingChunkToRingBuffer();
        TryStartPlayback(force: false);
    }

    /// <summary>Ask Anything 再生完了時: 即座に停止</summary>
    public void FlushAndStop()
    {
        // Performs the same clearing and stop as ResetStream.
        while (_pendingPcmChunks.TryDequeue(out _))
        {
        }

        lock (_bufferLock)
        {
            _writeIndex = 0;
            _readIndex = 0;
            _bufferedSampleCount = 0;
            _turnCompleteReceived = false;
        }

        _responseActive = false;
        StopPlaybackInternal();
    }

    /// <summary>開発テスト用: 録音済み bin をストリーミング投入</summary>
    public IEnumerator PlayPcmFileInChunks(string filePath, int chunkBytes = 4800, float chunkIntervalSeconds = 0.05f)
    {
        if (!File.Exists(filePath))
        {
            Debug.LogError($"PcmStreamAudioPlayer: PCM ファイルが見つかりません: {filePath}");
            yield break;
        }

        // Clears earlier audio so the test stream starts from an empty ring.
        ResetStream();
        byte[] allBytes = File.ReadAllBytes(filePath);
        Debug.Log($"PcmStreamAudioPlayer: PCM ファイルテスト開始 ({allBytes.Length} bytes)");

        int offset = 0;
        while (offset < allBytes.Length)
        {
            // With the default 4800 bytes each chunk holds 2400 samples, 0.1 s at 24000 Hz; an odd
            // length drops one byte so chunks hold only whole samples, and a single trailing byte
            // gives 0 and ends the loop.
            int length = Mathf.Min(chunkBytes, allBytes.Length - offset);
            if (length % 2 != 0)
            {
                length--;
            }

            if (length <= 0)
            {
                break;
            }

            var chunk = new byte[length];
            System.Buffer.BlockCopy(allBytes, offset, chunk, 0, length);
            // Goes through EnqueuePcm16 because this coroutine runs on the main thread, so it may
            // fill the ring and try to start playback directly.
            EnqueuePcm16(chunk);
            offset += length;
            yield return new WaitForSeconds(chunkIntervalSeconds);
        }

        // Lets the last, possibly sub-threshold, audio start by force.
        MarkTurnEnded();
        Debug.Log("PcmStreamAudioPlayer: PCM ファイルテストの投入完了");
    }

    private void TryAppendOnePendingChunkToRingBuffer()
    {
        lock (_bufferLock)
        {
            // Before playback, whole chunks are decoded until the threshold is met, so the ring
            // can end up holding more than the threshold.
            if (!_playbackStarted)
            {
                while (_bufferedSampleCount < _minStartBufferSamples && _pendingPcmChunks.TryDequeue(out byte[] chunk))
                {
                    WritePcm16ToRingBuffer(chunk);
                }

                return;
            }

            // 枯渇前に1チャンクだけ補充する。満杯のまま次チャンクを足すと毎フレーム即古いサンプルを捨てて途切れる
            if (_bufferedSampleCount > 0)
            {
                return;
            }

            if (_pendingPcmChunks.TryDequeue(out byte[] nextChunk))
            {
                WritePcm16ToRingBuffer(nextChunk);
            }
        }
    }

    private void WritePcm16ToRingBuffer(byte[] pcmBytes)
    {
        // Integer division ignores a trailing odd byte.
        int sampleCount = pcmBytes.Length / 2;
        for (int i = 0; i < sampleCount; i++)
        {
            int offset = i * 2;
            // Low byte OR high byte shifted left by 8, cast to short to recover the sign; dividing
            // by 32768 maps -32768..32767 to -1.0..about 0.99997, e.g. bytes 0x00, 0x80 give
            // -32768 and so -1.0.
            short pcmValue = (short)(pcmBytes[offset] | (pcmBytes[offset + 1] << 8));
            _ringBuffer[_writeIndex] = pcmValue / 32768f;

            _writeIndex = (_writeIndex + 1) % _ringBuffer.Length;
            // When the ring is full this write has just overwritten the oldest unread sample, so
            // the read index moves past it and the count stays at capacity.
            if (_bufferedSampleCount < _ringBuffer.Length)
            {
                _bufferedSampleCount++;
            }
            else
            {
                _readIndex = (_readIndex + 1) % _ringBuffer.Length;
            }
        }
    }

    private void TryStartPlayback(bool force)
    {
        if (_playbackStarted)
        {
            return;
        }

        lock (_bufferLock)
        {
            // A non-forced start needs the threshold; a forced one needs only one sample.
            if (!force && _bufferedSampleCount < _minStartBufferSamples)
            {
                return;
            }

            if (_bufferedSampleCount == 0)
            {
                return;
            }
        }

        EnsureStreamClip();
        _audioSource.clip = _streamClip;
        // The source then pulls audio through OnAudioRead on the audio thread.
        _audioSource.Play();
        _playbackStarted = true;
    }

    private void EnsureStreamClip()
    {
        if (_streamClip != null)
        {
            return;
        }

        // At least 1024 samples; the default 2048 is about 85 ms at 24000 Hz.
        int clipLength = Mathf.Max(streamClipSampleLength, 1024);
        // The true argument makes the clip stream, so Unity asks OnAudioRead for samples instead
        // of holding them.
        _streamClip = AudioClip.Create(
            "GeminiLivePcmStream",
            clipLength,
            Channels,
            OutputSampleRate,
            true,
            OnAudioRead);
    }

    /// <summary>Unity オーディオスレッドから呼ばれる。Destroy / Stop を呼ばないこと</summary>
    private void OnAudioRead(float[] data)
    {
        lock (_bufferLock)
        {
            // For each output sample, an empty ring first pulls one queued chunk on the audio
            // thread, so playback keeps going between Update calls; if nothing is queued the
            // sample is silence.
            for (int i = 0; i < data.Length; i++)
            {
                if (_bufferedSampleCount == 0 && _pendingPcmChunks.TryDequeue(out byte[] pendingChunk))
                {
                    WritePcm16ToRingBuffer(pendingChunk);
                }

                if (_bufferedSampleCount > 0)
                {
                    data[i] = _ringBuffer[_readIndex];
                    _readIndex = (_readIndex + 1) % _ringBuffer.Length;
                    _bufferedSampleCount--;
                }
                else
                {
                    data[i] = 0f;
                }
            }
        }
    }

    private void CompleteResponseTurnAfterDrain()
    {
        // Called only from Update once the queue, the ring and the grace period have all run out.
        _turnCompleteReceived = false;
        _responseActive = false;
    }

    private void StopPlaybackInternal()
    {
        if (_audioSource != null && _audioSource.isPlaying)
        {
            _audioSource.Stop();
        }

        // Cleared even if the source was not playing, so TryStartPlayback can start it again.
        _playbackStarted = false;
    }

    private void Update()
    {
        // Each frame moves pending audio into the ring and tries a non-forced start before
        // checking whether the turn has drained.
        TryAppendOnePendingChunkToRingBuffer();
        TryStartPlayback(force: false);

        if (!_turnCompleteReceived || !_responseActive)
        {
            return;
        }

        // Any audio still queued or buffered keeps the response active.
        if (BufferedSampleCount > 0 || !_pendingPcmChunks.IsEmpty)
        {
            return;
        }

        // With 0.4 s, a ring that empties 0.1 s after the last chunk keeps the response active 0.3
        // s longer, so a late chunk can still arrive and reset _turnCompleteReceived.
        if (Time.realtimeSinceStartup - _lastPcmChunkRealtime < drainGraceSeconds)
        {
            return;
        }

        CompleteResponseTurnAfterDrain();
    }
}
