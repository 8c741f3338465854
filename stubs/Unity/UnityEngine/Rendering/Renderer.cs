// Stand-in for UnityEngine.Renderer / SkinnedMeshRenderer / MeshRenderer (Unity 6): draws nothing; keeps enabled,
// the materials (material/materials make per-renderer copies on first use, as Unity does) and the property blocks
// set for the whole renderer or per material index.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Renderer also has bounds, isVisible, sortingOrder and shadow settings. This stub
    /// keeps only enabled, the materials and the property blocks.
    /// </summary>
    public class Renderer : Component
    {
        Material[] _shared = new Material[0];
        bool _instanced;
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set { _shared = value != null ? (Material[])value.Clone() : new Material[0]; _instanced = false; }
        }

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; _instanced = false; }
        }

        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    for (int i = 0; i < _shared.Length; i++)
                        if (_shared[i] != null) _shared[i] = new Material(_shared[i]) { name = _shared[i].name + " (Instance)" };
                    _instanced = true;
                }
                return (Material[])_shared.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set => sharedMaterial = value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (_blocks.TryGetValue(materialIndex, out var b)) properties.Values.CopyFrom(b.Values);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.Values.CopyFrom(properties.Values);
            _blocks[materialIndex] = copy;
        }
    }

    /// <summary>
    /// This body is empty. Unity's SkinnedMeshRenderer also has sharedMesh, bones and rootBone,
    /// which this stub lacks.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshRenderer : Renderer { }
}
