// Stand-in for UnityEngine.InputSystem.Touchscreen (Input System 1.x): a touch screen that is never touched
// (the desktop example has none); primaryTouch.press / position read as idle.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Touchscreen
    {
        public static Touchscreen current { get; } = new Touchscreen();
        public TouchControl primaryTouch { get; } = new TouchControl();
    }
}
