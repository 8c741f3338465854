// Stand-in for UnityEngine.Shader / Material / MaterialPropertyBlock (Unity 6): colour properties kept by id, and a
// material's main texture.
// Shader.PropertyToID gives each name one id for the life of the process. A material has a property once it (or its
// copy source) was given a value; its shader declares none.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        Shader() { }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name ?? "", out int id)) s_ids[name ?? ""] = id = s_ids.Count + 1;
                return id;
            }
        }
    }

    /// <summary>Property values by id, shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class ShaderValues
    {
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal void CopyFrom(ShaderValues o)
        {
            Colors.Clear();
            foreach (var kv in o.Colors) Colors[kv.Key] = kv.Value;
        }
    }

    /// <summary>
    /// Unity's Material also has a shader and setters such as SetColor; this one has neither.
    /// </summary>
    public class Material : Object
    {
        internal readonly ShaderValues Values = new ShaderValues();

        internal Material(string name) { this.name = name; }

        public Material(Material source)
        {
            name = source.name; mainTexture = source.mainTexture; Values.CopyFrom(source.Values);
        }

        public Texture mainTexture { get; set; }

        public bool HasProperty(int nameID) => Values.Colors.ContainsKey(nameID);
        public Color GetColor(int nameID) => Values.Colors.TryGetValue(nameID, out var c) ? c : default;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderValues Values = new ShaderValues();

        public void Clear() => Values.Colors.Clear();
        public void SetColor(int nameID, Color value) => Values.Colors[nameID] = value;
    }
}
