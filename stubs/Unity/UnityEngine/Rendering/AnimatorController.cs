// Stand-in for UnityEngine.RuntimeAnimatorController and AnimatorOverrideController (Unity 6): one layer of named
// states, each with an optional clip. A resource .controller file is a text list of states in order, the first being
// the default state:
//     state: StandingIdle
//     clip: StandingIdle          (optional; the clip of the state above; "state: A clip: B" on one line works too)
// A state's clip is the .anim of that name found under the same Resources root, else a 1 s placeholder clip.
// The override controller maps an original clip (by name) to another clip.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        internal sealed class State
        {
            public string Name;
            public int ShortHash, FullHash;
            public AnimationClip Clip;
        }

        readonly List<State> _states = new List<State>();

        internal RuntimeAnimatorController() { }

        internal virtual List<State> States => _states;
        /// <summary>The clip that plays for a state's own clip (an override controller swaps it).</summary>
        internal virtual AnimationClip Resolve(AnimationClip clip) => clip;

        public virtual AnimationClip[] animationClips =>
            States.Where(s => s.Clip != null).Select(s => Resolve(s.Clip)).Where(c => c != null).Distinct().ToArray();

        public static RuntimeAnimatorController LoadFromResourceFile(string fullPath)
        {
            var ctrl = new RuntimeAnimatorController { name = Path.GetFileNameWithoutExtension(fullPath) };
            string root = ResourcesRoot(Path.GetDirectoryName(Path.GetFullPath(fullPath)));
            var clips = new Dictionary<string, AnimationClip>();
            foreach (var raw in File.ReadLines(fullPath))
            {
                string line = raw.Trim();
                string clipName = null;
                if (line.StartsWith("state:", StringComparison.OrdinalIgnoreCase))
                {
                    string rest = line.Substring(6).Trim();
                    int c = rest.IndexOf(" clip:", StringComparison.OrdinalIgnoreCase);
                    if (c >= 0) { clipName = rest.Substring(c + 6).Trim(); rest = rest.Substring(0, c).Trim(); }
                    if (rest.Length == 0) continue;
                    ctrl._states.Add(new State { Name = rest, ShortHash = Animator.StringToHash(rest), FullHash = Animator.StringToHash("Base Layer." + rest) });
                }
                else if (line.StartsWith("clip:", StringComparison.OrdinalIgnoreCase)) clipName = line.Substring(5).Trim();
                if (string.IsNullOrEmpty(clipName) || ctrl._states.Count == 0) continue;
                if (!clips.TryGetValue(clipName, out var clip)) clips[clipName] = clip = FindClip(root, clipName);
                ctrl._states[ctrl._states.Count - 1].Clip = clip;
            }
            return ctrl;
        }

        static string ResourcesRoot(string dir)
        {
            for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
                if (d.Name == "Resources") return d.FullName;
            return dir;
        }

        static AnimationClip FindClip(string root, string clipName)
        {
            string file = Directory.EnumerateFiles(root, clipName + ".anim", SearchOption.AllDirectories).FirstOrDefault();
            return file != null ? AnimationClip.LoadFromResourceFile(file) : new AnimationClip { name = clipName };
        }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<string, AnimationClip> _overrides = new Dictionary<string, AnimationClip>();
        RuntimeAnimatorController _controller;

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set { _controller = value; _overrides.Clear(); }
        }

        internal override List<State> States => _controller != null ? _controller.States : new List<State>();

        internal override AnimationClip Resolve(AnimationClip clip)
        {
            if (clip == null) return null;
            var baseClip = _controller != null ? _controller.Resolve(clip) : clip;
            return _overrides.TryGetValue(clip.name, out var o) && o != null ? o : baseClip;
        }

        /// <summary>The clip playing in place of the original clip of this name; null sets it back.</summary>
        public AnimationClip this[string name]
        {
            get
            {
                var original = States.Select(s => s.Clip).FirstOrDefault(c => c != null && c.name == name);
                return original != null ? Resolve(original) : null;
            }
            set
            {
                if (name == null) return;
                if (value == null || value.name == name) _overrides.Remove(name);
                else _overrides[name] = value;
            }
        }

        public AnimationClip this[AnimationClip clip]
        {
            get => clip == null ? null : this[clip.name];
            set { if (clip != null) this[clip.name] = value; }
        }
    }
}
