// Stand-in for UnityEngine.InputSystem.Mouse (Input System 1.x): position, scroll, left button.
// Example-facing (not Unity API), thread-safe:
//   Mouse.current.MoveTo(float x, float y)           sets position (screen pixels, origin bottom-left); it persists.
//   Mouse.current.ClickForOneFrame(float x, float y) moves there and presses leftButton for the next frame
//                                                    (wasReleasedThisFrame the frame after).
//   Mouse.current.ScrollForOneFrame(float dy)        scroll reads (0, dy) for the next frame, then (0, 0).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();

        public void MoveTo(float x, float y) => position.Set(new Vector2(x, y));
        public void ClickForOneFrame(float x, float y) { MoveTo(x, y); leftButton.PressForOneFrame(); }
        public void ScrollForOneFrame(float dy) => scroll.SetForOneFrame(new Vector2(0f, dy));
    }
}
