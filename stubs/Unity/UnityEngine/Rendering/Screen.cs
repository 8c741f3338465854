// Stand-in for UnityEngine.Screen and QualitySettings (Unity 6): a headless screen of the size given by the settings
// UNITY_SCREEN_WIDTH / UNITY_SCREEN_HEIGHT (default 1280 x 720); quality settings are only stored.
using System;

namespace UnityEngine
{
    public static class Screen
    {
        static int Setting(string name, int fallback) =>
            int.TryParse(Environment.GetEnvironmentVariable(name), out int v) && v > 0 ? v : fallback;

        public static int width { get; } = Setting("UNITY_SCREEN_WIDTH", 1280);
        public static int height { get; } = Setting("UNITY_SCREEN_HEIGHT", 720);
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
