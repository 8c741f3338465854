/*
 * Treats the mouse as active while it has moved within a configurable window, as a rough sign that
 * the user is at the PC. Update samples the pointer each frame, and IsMouseActive compares real
 * time since startup against the last recorded movement.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// マウスカーソルが最近動いたかを監視し、ユーザーが PC の前にいるかの目安にする。
/// </summary>
public class CursorActivityMonitor : MonoBehaviour
{
    [Tooltip("最後にマウスが動いてからこの秒数以内なら操作中とみなす")]
    [SerializeField, Min(1f)] private float activeWindowSeconds = 300f;

    private Vector2 _lastPosition;
    private bool _hasPosition;
    private float _lastMovedRealtime;

    /// <summary>直近 activeWindowSeconds 秒以内にマウスが動いたか（起動直後も操作中とみなす）。</summary>
    public bool IsMouseActive => Time.realtimeSinceStartup - _lastMovedRealtime <= activeWindowSeconds;

    private void Awake()
    {
        // Seeding the time with the start time makes IsMouseActive true for the first window after
        // startup.
        _lastMovedRealtime = Time.realtimeSinceStartup;
    }

    private void Update()
    {
        var mouse = Mouse.current;
        if (mouse == null)
        {
            return;
        }

        var position = mouse.position.ReadValue();
        // The first sample only records a position. A squared distance above 0.25 means the
        // pointer moved more than half a pixel, which filters out jitter.
        if (_hasPosition && (position - _lastPosition).sqrMagnitude > 0.25f)
        {
            _lastMovedRealtime = Time.realtimeSinceStartup;
        }

        _lastPosition = position;
        _hasPosition = true;
    }
}
