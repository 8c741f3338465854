// Stand-in for UnityEngine.Shader / Material / MaterialPropertyBlock (Unity 6): named colour and float properties
// kept by id. Shader.PropertyToID gives each name one id for the life of the process. A material has a property
// once it (or its copy source) was given a value; its shader declares none.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        Shader() { }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name ?? "", out int id)) s_ids[name ?? ""] = id = s_ids.Count + 1;
                return id;
            }
        }

        /// <summary>Any non-empty name finds a shader (the stand-in compiles none).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_shaders)
            {
                if (!s_shaders.TryGetValue(name, out var s) || s == null) s_shaders[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    /// <summary>Property values by id, shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class ShaderValues
    {
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal void CopyFrom(ShaderValues o)
        {
            Colors.Clear(); Floats.Clear();
            foreach (var kv in o.Colors) Colors[kv.Key] = kv.Value;
            foreach (var kv in o.Floats) Floats[kv.Key] = kv.Value;
        }
    }

    public class Material : Object
    {
        internal readonly ShaderValues Values = new ShaderValues();
        static readonly int s_color = Shader.PropertyToID("_Color");

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; Values.CopyFrom(source.Values);
        }

        public Color color { get => GetColor(s_color); set => SetColor(s_color, value); }

        public bool HasProperty(int nameID) => Values.Colors.ContainsKey(nameID) || Values.Floats.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Values.Colors.TryGetValue(nameID, out var c) ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => Values.Colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Values.Floats.TryGetValue(nameID, out var f) ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => Values.Floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderValues Values = new ShaderValues();

        public bool isEmpty => Values.Colors.Count == 0 && Values.Floats.Count == 0;
        public void Clear() { Values.Colors.Clear(); Values.Floats.Clear(); }
        public Color GetColor(int nameID) => Values.Colors.TryGetValue(nameID, out var c) ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => Values.Colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Values.Floats.TryGetValue(nameID, out var f) ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => Values.Floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    }
}
