// Stand-in for UnityEngine.InputSystem.Keyboard (Input System 1.x): the keys the project reads.
// Example-facing (not Unity API):
//   Keyboard.current.PressForOneFrame(params string[] keyNames)
//     Presses the named keys together: on the next frame isPressed and wasPressedThisFrame are true, on the frame after
//     wasReleasedThisFrame is true, then all clear. Thread-safe; call it between frames or from EngineLoop.Post.
//     Names (case-insensitive): escape|esc, m, f, p, alt|option (left alt), leftalt, rightalt, shift (left shift),
//     leftshift, rightshift, left, right, up, down (arrows). Unknown names throw ArgumentException.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl mKey { get; } = new KeyControl();
        public KeyControl fKey { get; } = new KeyControl();
        public KeyControl pKey { get; } = new KeyControl();
        public KeyControl leftAltKey { get; } = new KeyControl();
        public KeyControl rightAltKey { get; } = new KeyControl();
        public KeyControl leftShiftKey { get; } = new KeyControl();
        public KeyControl rightShiftKey { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();
        public KeyControl upArrowKey { get; } = new KeyControl();
        public KeyControl downArrowKey { get; } = new KeyControl();

        public void PressForOneFrame(params string[] keyNames)
        {
            var keys = new List<KeyControl>();
            foreach (var n in keyNames) keys.Add(KeyByName(n));
            foreach (var k in keys) k.PressForOneFrame();
        }

        KeyControl KeyByName(string name)
        {
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "escape": case "esc": return escapeKey;
                case "m": return mKey;
                case "f": return fKey;
                case "p": return pKey;
                case "alt": case "option": case "leftalt": return leftAltKey;
                case "rightalt": return rightAltKey;
                case "shift": case "leftshift": return leftShiftKey;
                case "rightshift": return rightShiftKey;
                case "left": return leftArrowKey;
                case "right": return rightArrowKey;
                case "up": return upArrowKey;
                case "down": return downArrowKey;
                default: throw new ArgumentException($"Unknown key '{name}' (known: escape, m, f, p, alt, leftalt, rightalt, shift, leftshift, rightshift, left, right, up, down)");
            }
        }
    }
}
