// Stand-in for UnityEngine.Time (Unity 6): frame times advanced by EngineLoop.RunFrame from the real clock
// (a frame's delta is at most 1/3 s, as Unity's maximumDeltaTime); realtimeSinceStartup reads the clock directly.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        internal static double Realtime => s_clock.Elapsed.TotalSeconds;

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)Realtime;
    }
}
