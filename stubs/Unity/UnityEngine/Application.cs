// Stand-in for UnityEngine.Application (Unity 6) as a Linux player: data paths (persistentDataPath from the setting
// UNITY_PERSISTENT_DATA_PATH, else a folder in the temp dir), Quit (ends EngineLoop.Run), OpenURL (logs the URL and, as
// a browser would, fetches it following redirects when it leads to this machine, directly or through UNITY_HOST_MAP),
// and user authorization that is always granted.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16
    }

    public static class Application
    {
        internal static volatile bool s_quitRequested;

        static string Folder(string path) { Directory.CreateDirectory(path); return path; }

        public static string persistentDataPath
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                return Folder(!string.IsNullOrEmpty(env) ? env : Path.Combine(Path.GetTempPath(), "VrmAiFriend", "persistent"));
            }
        }
        public static string temporaryCachePath => Folder(Path.Combine(Path.GetTempPath(), "VrmAiFriend", "cache"));
        public static string streamingAssetsPath => Resources.StreamingAssetsPath;

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static string productName => "VRM AI Friend";
        public static string version => "1.0.0";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static void Quit() => s_quitRequested = true;

        public static event Action<string> deepLinkActivated;
        public static string absoluteURL { get; private set; } = "";

        public static bool HasUserAuthorization(UserAuthorization mode) => true;
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) => AsyncOperation.Done();

        public static void OpenURL(string url)
        {
            Debug.Log("[Application.OpenURL] " + url);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return;
            if (!HostMap.Rewrite(uri).IsLoopback) return;
            Task.Run(async () =>
            {
                try { using (await HostMap.SendAsync(new HttpRequestMessage(HttpMethod.Get, uri))) { } }
                catch (Exception e) { Debug.LogWarning("[Application.OpenURL] " + url + ": " + e.Message); }
            });
        }
    }
}
