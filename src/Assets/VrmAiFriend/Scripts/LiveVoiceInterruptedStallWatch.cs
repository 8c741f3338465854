/*
 * Arm sets a fixed six-second real-time deadline, HasExpired reports expiry only while armed, and
 * Reset disarms it.
 */
using UnityEngine;

public sealed class LiveVoiceInterruptedStallWatch
{
    public const float TimeoutSeconds = 6f;

    private bool _armed;
    private float _deadlineRealtime;

    public bool IsArmed => _armed;

    public void Arm(float now)
    {
        _armed = true;
        _deadlineRealtime = now + TimeoutSeconds;
    }

    public void Reset()
    {
        _armed = false;
        _deadlineRealtime = 0f;
    }

    public bool HasExpired(float now)
    {
        return _armed && now >= _deadlineRealtime;
    }
}
