// Stand-in for UnityEngine.InputSystem.Controls (Input System 1.x): ButtonControl, KeyControl, Vector2Control,
// TouchControl. State is set by the stand-in devices (Keyboard/Mouse) and steps once per frame on
// EngineLoop.FrameStarted: a press asked for between frames is seen as pressed for the next frame, released the frame after.
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        // 0 idle, 1 press pending, 2 pressed this frame, 3 released this frame
        int _stage;
        static readonly List<ButtonControl> s_active = new List<ButtonControl>();
        internal static readonly object Gate = new object();

        public bool isPressed { get { lock (Gate) return _stage == 2; } }
        public bool wasPressedThisFrame { get { lock (Gate) return _stage == 2; } }
        public bool wasReleasedThisFrame { get { lock (Gate) return _stage == 3; } }

        internal void PressForOneFrame()
        {
            InputFrame.EnsureHooked();
            lock (Gate) { _stage = 1; if (!s_active.Contains(this)) s_active.Add(this); }
        }

        internal static void Step()
        {
            lock (Gate)
                for (int i = s_active.Count - 1; i >= 0; i--)
                {
                    var b = s_active[i];
                    b._stage = b._stage == 1 ? 2 : b._stage == 2 ? 3 : 0;
                    if (b._stage == 0) s_active.RemoveAt(i);
                }
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        Vector2 _value, _pending;
        bool _oneFrame, _hasPending;
        public Vector2 ReadValue() { lock (ButtonControl.Gate) return _value; }
        internal void Set(Vector2 v) { lock (ButtonControl.Gate) { _value = v; _oneFrame = false; _hasPending = false; } }
        internal void SetForOneFrame(Vector2 v)
        {
            InputFrame.EnsureHooked();
            lock (ButtonControl.Gate) { _pending = v; _hasPending = true; }
        }
        internal void Step()
        {
            lock (ButtonControl.Gate)
            {
                if (_hasPending) { _value = _pending; _hasPending = false; _oneFrame = true; }
                else if (_oneFrame) { _value = default; _oneFrame = false; }
            }
        }
    }

    public class TouchControl
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>Steps the one-frame input state at the start of each engine frame.</summary>
    internal static class InputFrame
    {
        static bool s_hooked;
        internal static void EnsureHooked()
        {
            lock (Controls.ButtonControl.Gate)
            {
                if (s_hooked) return;
                s_hooked = true;
            }
            EngineLoop.FrameStarted += () => { Controls.ButtonControl.Step(); Mouse.current.scroll.Step(); };
        }
    }
}
