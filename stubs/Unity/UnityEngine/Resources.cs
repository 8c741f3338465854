// Stand-in for UnityEngine.Resources, TextAsset and ScriptableObject (Unity 6). Resources reads the folder named by
// the setting UNITY_RESOURCES_PATH, else the src/Assets/Resources found above the program. A path has no extension
// ("a/b.json.bytes" answers "a/b.json"). Any file loads as a TextAsset; a ScriptableObject type from a .asset or .json
// file (JSON read with JsonUtility); any other type T through its `public static T LoadFromResourceFile(string
// fullPath)`, which returns null for a file that is not of its kind. Loaded objects are named after the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public string text => new StreamReader(new MemoryStream(m_Bytes), Encoding.UTF8, true).ReadToEnd();
        public override string ToString() => text;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => Create(type, null);

        internal static ScriptableObject Create(Type type, Action<ScriptableObject> fill)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            fill?.Invoke(so);
            EngineLoop.SendCreated(so);
            return so;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_cache = new Dictionary<(string, Type), Object>();
        static string s_found;

        internal static string Root
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("UNITY_RESOURCES_PATH");
                if (!string.IsNullOrEmpty(env)) return env;
                if (s_found != null) return s_found;
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "src", "Assets", "Resources");
                    if (Directory.Exists(candidate)) return s_found = candidate;
                }
                return null;
            }
        }

        internal static string StreamingAssetsPath =>
            Root is string root ? Path.Combine(Path.GetDirectoryName(root.TrimEnd('/', '\\')), "StreamingAssets") : Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (Root == null || string.IsNullOrEmpty(path)) return null;
            string folder = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(folder)) return null;
            string name = Path.GetFileName(path);
            foreach (var file in Files(folder, SearchOption.TopDirectoryOnly))
                if (string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase)
                    && FromFile(file, systemTypeInstance) is Object o) return o;
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            string folder = Root == null ? null : Path.Combine(Root, path ?? "");
            if (folder != null && Directory.Exists(folder))
                foreach (var file in Files(folder, SearchOption.AllDirectories))
                    if (FromFile(file, typeof(T)) is T o) list.Add(o);
            return list.ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive().FindAll(o => o is T).ConvertAll(o => (T)o).ToArray();
        /// <summary>
        /// This stub returns null for every path, unlike Unity, which returns the built-in asset
        /// stored under that path.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => null;

        /// <summary>
        /// This stub destroys no asset. It only drops the cache entries whose objects were already
        /// destroyed, unlike Unity, which unloads each asset that nothing references any more.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            lock (s_cache) foreach (var key in new List<(string, Type)>(s_cache.Keys)) if (!s_cache[key]) s_cache.Remove(key);
            return AsyncOperation.Done();
        }

        internal static void ClearCache() { lock (s_cache) s_cache.Clear(); }

        static List<string> Files(string folder, SearchOption option)
        {
            var files = new List<string>(Directory.GetFiles(folder, "*", option));
            files.RemoveAll(f => f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase));
            files.Sort(StringComparer.Ordinal);
            return files;
        }

        static Object FromFile(string file, Type type)
        {
            lock (s_cache) if (s_cache.TryGetValue((file, type), out var cached) && cached) return cached;
            Object o = null;
            string ext = Path.GetExtension(file).ToLowerInvariant();
            try
            {
                if (type.IsAssignableFrom(typeof(TextAsset))) o = new TextAsset(File.ReadAllBytes(file));
                else if (typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    if (ext == ".asset" || ext == ".json") o = ScriptableObject.Create(type, so => JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so));
                }
                else if (type.GetMethod("LoadFromResourceFile", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null) is MethodInfo m)
                    o = m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { file }, null) as Object;
            }
            catch (Exception e) { Debug.LogWarning($"Resources: cannot load {file} as {type.Name}: {e.Message}"); }
            if (!type.IsInstanceOfType(o)) return null;
            o.name = Path.GetFileNameWithoutExtension(file);
            lock (s_cache) s_cache[(file, type)] = o;
            return o;
        }
    }
}
