// Stand-in for UnityEngine.SystemInfo (Unity 6) as a Linux player on a machine without a battery: only the battery
// level (-1, unknown) and status (Unknown).
namespace UnityEngine
{
    public enum BatteryStatus
    {
        Unknown = 0, Discharging = 2
    }

    public static class SystemInfo
    {
        public static float batteryLevel => -1f;
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
    }
}
