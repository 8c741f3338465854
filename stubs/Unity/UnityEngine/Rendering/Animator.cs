// Stand-in for UnityEngine.Animator, AnimatorStateInfo, AnimatorClipInfo, Avatar (Unity 6): clips have no curves, so
// each advance writes the humanoid bones' rest rotations back (as Unity writes the pose before LateUpdate); it runs
// the state machine of its controller's single layer. Setting a controller starts its first state.
// PlayInFixedTime / CrossFadeInFixedTime go to a state by name or hash; a cross-fade keeps the next state (and
// IsInTransition) for the transition's length. Each frame start (EngineLoop.FrameStarted) an active and enabled
// animator advances normalizedTime by Time.deltaTime * speed / length, where length is that of the clip playing for
// the state (the override controller's clip for the state's clip, else the state's clip, else 1 s); Update(dt)
// advances by dt the same way. Humanoid bones come from SetHumanBones (called by the UniVRM stand-in).
using System;
using System.Collections.Generic;

namespace UnityEngine
{

    public class Avatar : Object
    {
        internal Avatar(bool isHuman) { this.isHuman = isHuman; isValid = true; }
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
        public int shortNameHash { get; internal set; }
        public int fullPathHash { get; internal set; }
        public float length { get; internal set; }
        public bool loop { get; internal set; }
        public float speed { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        sealed class Run { public RuntimeAnimatorController.State State; public float Time; }

        static readonly List<Animator> s_all = new List<Animator>();
        RuntimeAnimatorController _controller;
        Run _current, _next;
        float _fadeElapsed, _fadeDuration;
        readonly Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();
        readonly Dictionary<Transform, Quaternion> _restPose = new Dictionary<Transform, Quaternion>();

        static Animator() { EngineLoop.FrameStarted += AdvanceAll; }
        public Animator() { lock (s_all) s_all.Add(this); }

        static void AdvanceAll()
        {
            Animator[] all;
            lock (s_all) { s_all.RemoveAll(a => a == null); all = s_all.ToArray(); }
            foreach (var a in all)
                if (a._controller != null && a.isActiveAndEnabled) a.Advance(Time.deltaTime);
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set { _controller = value; Rebind(); }
        }

        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool isInitialized => _controller != null && gameObject.activeInHierarchy;
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }

        /// <summary>Stand-in hook: the humanoid bone map (GetBoneTransform reads it); gives the animator a human avatar.</summary>
        public void SetHumanBones(Dictionary<HumanBodyBones, Transform> bones)
        {
            _bones.Clear();
            if (bones != null) foreach (var kv in bones) { _bones[kv.Key] = kv.Value; if (kv.Value != null) _restPose[kv.Value] = kv.Value.localRotation; }
            if (avatar == null || !avatar.isHuman) avatar = new Avatar(true) { name = name + "Avatar" };
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            _bones.TryGetValue(humanBoneId, out var t) && t != null ? t : null;

        /// <summary>A stable hash of a name (32-bit FNV-1a).</summary>
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }

        RuntimeAnimatorController.State Find(int hash)
        {
            if (_controller == null) return null;
            foreach (var s in _controller.States) if (s.ShortHash == hash || s.FullHash == hash) return s;
            return null;
        }

        AnimationClip ClipOf(RuntimeAnimatorController.State s) => s?.Clip == null ? null : _controller.Resolve(s.Clip);
        float LengthOf(RuntimeAnimatorController.State s) { var c = ClipOf(s); return c != null && c.length > 0f ? c.length : 1f; }

        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && Find(stateID) != null;

        public void Rebind()
        {
            var states = _controller?.States;
            _current = states != null && states.Count > 0 ? new Run { State = states[0] } : null;
            _next = null;
        }

        RuntimeAnimatorController.State Target(int hash, int layer)
        {
            var s = layer <= 0 ? Find(hash) : null;
            if (s == null) Debug.LogWarning($"Animator.GotoState: State could not be found ({hash}, layer {layer})");
            return s;
        }

        void Go(RuntimeAnimatorController.State s, float normalizedTime)
        {
            if (float.IsNegativeInfinity(normalizedTime)) normalizedTime = _current?.State == s ? _current.Time : 0f;
            _current = new Run { State = s, Time = normalizedTime };
            _next = null;
        }

        void Fade(RuntimeAnimatorController.State s, float seconds, float normalizedOffset)
        {
            if (_current == null || seconds <= 0f) { Go(s, normalizedOffset); return; }
            _next = new Run { State = s, Time = float.IsNegativeInfinity(normalizedOffset) ? 0f : normalizedOffset };
            _fadeElapsed = 0f;
            _fadeDuration = seconds;
        }

        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity) => PlayInFixedTime(StringToHash(stateName), layer, fixedTime);
        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            var s = Target(stateNameHash, layer);
            if (s != null) Go(s, float.IsNegativeInfinity(fixedTime) ? fixedTime : fixedTime / LengthOf(s));
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) =>
            CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            var s = Target(stateHashName, layer);
            if (s != null) Fade(s, fixedTransitionDuration, fixedTimeOffset / LengthOf(s));
        }

        public bool IsInTransition(int layerIndex) => layerIndex == 0 && _next != null;

        AnimatorStateInfo Info(Run r) => r == null ? default : new AnimatorStateInfo
        {
            normalizedTime = r.Time, shortNameHash = r.State.ShortHash, fullPathHash = r.State.FullHash,
            length = LengthOf(r.State), loop = ClipOf(r.State)?.isLooping ?? false, speed = 1f,
        };

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? Info(_current) : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? Info(_next) : default;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var clip = layerIndex == 0 ? ClipOf(_current?.State) : null;
            if (clip == null) return Array.Empty<AnimatorClipInfo>();
            float w = _next == null ? 1f : 1f - Mathf.Clamp01(_fadeElapsed / _fadeDuration);
            return new[] { new AnimatorClipInfo { clip = clip, weight = w } };
        }

        /// <summary>Advances the state machine by deltaTime seconds (scaled by speed).</summary>
        public void Update(float deltaTime) => Advance(deltaTime);

        void Advance(float deltaTime)
        {
            foreach (var kv in _restPose) if (kv.Key != null) kv.Key.localRotation = kv.Value;
            float dt = deltaTime * speed;
            if (_current != null) _current.Time += dt / LengthOf(_current.State);
            if (_next == null) return;
            _next.Time += dt / LengthOf(_next.State);
            _fadeElapsed += dt;
            if (_fadeElapsed >= _fadeDuration) { _current = _next; _next = null; }
        }
    }
}
