// Stand-in for Kirurobo.UniWindowController (UniWindowController package): the desktop window's state.
// Headless: the window flags are plain values; the cursor position is the stand-in mouse's position
// offset by windowPosition (screen coordinates, origin bottom-left).
using UnityEngine;
using UnityEngine.InputSystem;

namespace Kirurobo
{
    public class UniWindowController : MonoBehaviour
    {
        static UniWindowController _current;

        /// <summary>The controller in the scene (the first one awoken, else any found).</summary>
        public static UniWindowController current => _current != null ? _current : (_current = FindAnyObjectByType<UniWindowController>());

        public Vector2 windowPosition { get; set; }
        public bool isTransparent { get; set; }
        public bool isHitTestEnabled { get; set; } = true;
        public bool isClickThrough { get; set; }

        public static Vector2 GetCursorPosition()
        {
            Vector2 origin = current != null ? current.windowPosition : Vector2.zero;
            Vector2 mouse = Mouse.current.position.ReadValue();
            return new Vector2(origin.x + mouse.x, origin.y + mouse.y);
        }

        void Awake()
        {
            if (_current == null) _current = this;
        }

        void OnDestroy()
        {
            if (_current == this) _current = null;
        }
    }
}
