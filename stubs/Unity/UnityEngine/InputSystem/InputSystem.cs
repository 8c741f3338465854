// Stand-in for UnityEngine.InputSystem.InputSystem / InputSettings (Input System 1.x): settings that are only stored.
namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static InputSettings settings { get; set; } = new InputSettings();
    }

    public class InputSettings
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, ResetAndDisableAllDevices, IgnoreFocus }
        public BackgroundBehavior backgroundBehavior { get; set; }
    }
}
