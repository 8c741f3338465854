/*
 * Keeps the most recent microphone chunks within a byte budget, so audio from just before speech
 * was detected can be sent afterwards.
 */
using System;
using System.Collections.Generic;

// 発話検知前のマイクチャンクを一定時間分だけ保持するプリロール。
public sealed class MicPreRollRingBuffer
{
    private readonly int _maxBytes;
    private readonly Queue<byte[]> _chunks = new Queue<byte[]>();
    private int _totalBytes;

    public MicPreRollRingBuffer(int maxMilliseconds, int sampleRate = 16000)
    {
        int ms = maxMilliseconds < 1 ? 1 : maxMilliseconds;
        // The budget assumes 16-bit mono audio. For example, 300 ms at 16000 Hz is 16000 × 2 × 300
        // / 1000 = 9600 bytes.
        _maxBytes = sampleRate * 2 * ms / 1000;
    }

    public void Push(byte[] chunk)
    {
        if (chunk == null || chunk.Length == 0)
        {
            return;
        }

        _chunks.Enqueue(chunk);
        _totalBytes += chunk.Length;

        // Whole chunks are dropped from the oldest end, so the total can end up below the budget.
        // A single chunk larger than the budget is itself dropped, leaving the buffer empty.
        while (_totalBytes > _maxBytes && _chunks.Count > 0)
        {
            byte[] removed = _chunks.Dequeue();
            _totalBytes -= removed.Length;
        }
    }

    public void Clear()
    {
        _chunks.Clear();
        _totalBytes = 0;
    }

    public byte[][] SnapshotAndClear()
    {
        if (_chunks.Count == 0)
        {
            return Array.Empty<byte[]>();
        }

        byte[][] result = _chunks.ToArray();
        Clear();
        return result;
    }
}
