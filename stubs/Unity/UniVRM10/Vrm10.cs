// Stand-in for UniVRM10.Vrm10 (UniVRM 1.0 loader): reads a glTF binary with a VRM 1.0 (extensions.VRMC_vrm)
// or VRM 0.x (extensions.VRM) extension and builds the model: a root GameObject named after the meta name
// holding Animator (humanoid bones) and Vrm10Instance, the glTF node tree below it (glTF axes converted to
// Unity's: VRM 1.0 mirrors X, VRM 0.x mirrors Z) and a "Body" child with a SkinnedMeshRenderer.
// VRM 0.x blend shape presets become VRM 1.0 expressions. No meshes or textures are decoded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using UniGLTF;
using UniGLTF.Extensions.VRMC_vrm;
using UnityEngine;

namespace UniVRM10
{
    public static class Vrm10
    {
        /// <summary>Parses off the main thread, then builds the objects on the caller's context.</summary>
        public static async Task<Vrm10Instance> LoadBytesAsync(byte[] bytes)
        {
            // UniVRM's LoadBytesAsync also takes options such as canLoadVrm0X, showMeshes and an
            // await caller; this one has none and always accepts VRM 0.x.
            VrmModelData data = await Task.Run(() => VrmModelData.Read(bytes));
            return data.Build();
        }
    }

    internal sealed class VrmModelData
    {
        sealed class Node { public string Name; public Vector3 T; public Quaternion R; public Vector3 S; public List<int> Children = new List<int>(); }

        static readonly Dictionary<string, ExpressionPreset> Vrm0Presets = new Dictionary<string, ExpressionPreset>
        {
            ["a"] = ExpressionPreset.aa, ["i"] = ExpressionPreset.ih, ["u"] = ExpressionPreset.ou, ["e"] = ExpressionPreset.ee,
            ["o"] = ExpressionPreset.oh, ["joy"] = ExpressionPreset.happy, ["angry"] = ExpressionPreset.angry,
            ["sorrow"] = ExpressionPreset.sad, ["fun"] = ExpressionPreset.relaxed, ["blink"] = ExpressionPreset.blink,
            ["blink_l"] = ExpressionPreset.blinkLeft, ["blink_r"] = ExpressionPreset.blinkRight,
            ["neutral"] = ExpressionPreset.neutral, ["lookup"] = ExpressionPreset.lookUp, ["lookdown"] = ExpressionPreset.lookDown,
            ["lookleft"] = ExpressionPreset.lookLeft, ["lookright"] = ExpressionPreset.lookRight,
        };

        string _name;
        bool _vrm1;
        readonly List<Node> _nodes = new List<Node>();
        readonly List<int> _roots = new List<int>();
        readonly Dictionary<string, int> _bones = new Dictionary<string, int>();
        readonly List<ExpressionKey> _expressions = new List<ExpressionKey>();

        public static VrmModelData Read(byte[] bytes)
        {
            using JsonDocument doc = GlbReader.ReadJson(bytes);
            JsonElement gltf = doc.RootElement, vrm = default;
            var d = new VrmModelData();
            if (Get(gltf, "extensions", "VRMC_vrm") is JsonElement v1) { d._vrm1 = true; vrm = v1; }
            else if (Get(gltf, "extensions", "VRM") is JsonElement v0) vrm = v0;
            else throw new InvalidDataException("glTF has no VRM extension (VRMC_vrm or VRM)");

            d._name = Str(Get(vrm, "meta", d._vrm1 ? "name" : "title")) ?? "VRM";
            float sx = d._vrm1 ? -1f : 1f, sz = d._vrm1 ? 1f : -1f;
            var isChild = new HashSet<int>();
            if (Get(gltf, "nodes") is JsonElement nodes)
                foreach (JsonElement n in nodes.EnumerateArray())
                {
                    float[] t = Floats(n, "translation", 0, 0, 0), r = Floats(n, "rotation", 0, 0, 0, 1), s = Floats(n, "scale", 1, 1, 1);
                    var node = new Node
                    {
                        Name = Str(Get(n, "name")) ?? "node" + d._nodes.Count,
                        T = new Vector3(t[0] * sx, t[1], t[2] * sz),
                        R = new Quaternion(r[0] * sz, r[1] * -1f, r[2] * sx, r[3]),
                        S = new Vector3(s[0], s[1], s[2]),
                    };
                    if (Get(n, "children") is JsonElement ch)
                        foreach (JsonElement c in ch.EnumerateArray()) { node.Children.Add(c.GetInt32()); isChild.Add(c.GetInt32()); }
                    d._nodes.Add(node);
                }
            int scene = Get(gltf, "scene") is JsonElement sc ? sc.GetInt32() : 0;
            if (Get(gltf, "scenes") is JsonElement scenes && scenes.GetArrayLength() > scene && Get(scenes[scene], "nodes") is JsonElement sn)
                foreach (JsonElement i in sn.EnumerateArray()) d._roots.Add(i.GetInt32());
            else
                for (int i = 0; i < d._nodes.Count; i++) if (!isChild.Contains(i)) d._roots.Add(i);

            JsonElement bones = Get(vrm, "humanoid", "humanBones") ?? throw new InvalidDataException("VRM has no humanoid bones");
            if (d._vrm1)
                foreach (JsonProperty b in bones.EnumerateObject()) d._bones[b.Name] = Get(b.Value, "node").Value.GetInt32();
            else
                foreach (JsonElement b in bones.EnumerateArray()) d._bones[Str(Get(b, "bone"))] = Get(b, "node").Value.GetInt32();

            if (d._vrm1)
            {
                if (Get(vrm, "expressions", "preset") is JsonElement presets)
                    foreach (JsonProperty p in presets.EnumerateObject())
                        if (Enum.TryParse(p.Name, out ExpressionPreset preset) && preset != ExpressionPreset.custom)
                            d.AddExpression(ExpressionKey.CreateFromPreset(preset));
                if (Get(vrm, "expressions", "custom") is JsonElement customs)
                    foreach (JsonProperty p in customs.EnumerateObject()) d.AddExpression(ExpressionKey.CreateCustom(p.Name));
            }
            else if (Get(vrm, "blendShapeMaster", "blendShapeGroups") is JsonElement groups)
                foreach (JsonElement g in groups.EnumerateArray())
                {
                    string presetName = (Str(Get(g, "presetName")) ?? "").ToLowerInvariant(), name = Str(Get(g, "name")) ?? presetName;
                    if (Vrm0Presets.TryGetValue(presetName, out ExpressionPreset preset)
                        || (Enum.TryParse(name, true, out preset) && preset != ExpressionPreset.custom && !int.TryParse(name, out _)))
                        d.AddExpression(ExpressionKey.CreateFromPreset(preset));
                    else
                        d.AddExpression(ExpressionKey.CreateCustom(name));
                }
            return d;
        }

        void AddExpression(ExpressionKey key)
        {
            if (!_expressions.Contains(key)) _expressions.Add(key);
        }

        public Vrm10Instance Build()
        {
            var root = new GameObject(_name);
            var transforms = new Transform[_nodes.Count];
            foreach (int i in _roots) CreateNode(i, root.transform, transforms);

            Transform body = root.transform.Find("Body");
            if (body == null)
            {
                body = new GameObject("Body").transform;
                body.SetParent(root.transform, false);
            }
            if (body.GetComponent<SkinnedMeshRenderer>() == null) body.gameObject.AddComponent<SkinnedMeshRenderer>();

            var humanBones = new Dictionary<HumanBodyBones, Transform>();
            foreach (var bone in _bones)
            {
                string name = bone.Key;
                if (_vrm1) name = name.Replace("ThumbProximal", "ThumbIntermediate").Replace("ThumbMetacarpal", "ThumbProximal");
                if (bone.Value >= 0 && bone.Value < transforms.Length && transforms[bone.Value] != null
                    && Enum.TryParse(name, true, out HumanBodyBones hb))
                    humanBones[hb] = transforms[bone.Value];
            }
            root.AddComponent<Animator>().SetHumanBones(humanBones);

            humanBones.TryGetValue(HumanBodyBones.Head, out Transform head);
            humanBones.TryGetValue(HumanBodyBones.LeftEye, out Transform leftEye);
            humanBones.TryGetValue(HumanBodyBones.RightEye, out Transform rightEye);
            var instance = root.AddComponent<Vrm10Instance>();
            // The VRM10Object here gets only its name and meta name; UniVRM fills the full meta,
            // expressions and look-at settings from the file.
            instance.Vrm = ScriptableObject.CreateInstance<VRM10Object>();
            instance.Vrm.name = _name;
            instance.Vrm.Meta.Name = _name;
            // Only expression keys are gathered here, without the morph target, material colour
            // and UV binds that UniVRM reads into each expression clip.
            instance.Runtime = new Vrm10Runtime(new Vrm10RuntimeExpression(_expressions),
                new Vrm10RuntimeLookAt(head != null ? head : leftEye != null ? leftEye : root.transform, leftEye, rightEye));
            return instance;
        }

        void CreateNode(int index, Transform parent, Transform[] transforms)
        {
            if (index < 0 || index >= _nodes.Count || transforms[index] != null) return;
            Node node = _nodes[index];
            Transform t = new GameObject(node.Name).transform;
            t.SetParent(parent, false);
            t.localPosition = node.T;
            t.localRotation = node.R;
            t.localScale = node.S;
            transforms[index] = t;
            foreach (int c in node.Children) CreateNode(c, t, transforms);
        }

        static JsonElement? Get(JsonElement e, params string[] path)
        {
            foreach (string key in path)
                if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(key, out e)) return null;
            return e;
        }

        static string Str(JsonElement? e) => e is JsonElement s && s.ValueKind == JsonValueKind.String ? s.GetString() : null;

        static float[] Floats(JsonElement node, string key, params float[] fallback)
        {
            if (!(Get(node, key) is JsonElement a) || a.ValueKind != JsonValueKind.Array || a.GetArrayLength() != fallback.Length) return fallback;
            var result = new float[fallback.Length];
            for (int i = 0; i < result.Length; i++) result[i] = a[i].GetSingle();
            return result;
        }
    }
}
