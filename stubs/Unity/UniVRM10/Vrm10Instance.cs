// Stand-in for UniVRM10.Vrm10Instance and its runtime (UniVRM 1.0): the component on a loaded VRM's root,
// holding the VRM object (meta), the expression weights of the declared expressions and the eye look-at.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UniVRM10
{
    public class Vrm10Instance : MonoBehaviour
    {
        public VRM10Object Vrm;
        public VRM10ObjectLookAt.LookAtTargetTypes LookAtTargetType = VRM10ObjectLookAt.LookAtTargetTypes.SpecifiedTransform;
        public Vrm10Runtime Runtime { get; internal set; }

        void LateUpdate()
        {
            // This stub turns the eyes only in this mode, and expression weights reach no mesh.
            // UniVRM's instance by default processes its runtime each frame in either mode,
            // applying expressions and look-at.
            if (LookAtTargetType == VRM10ObjectLookAt.LookAtTargetTypes.YawPitchValue) Runtime?.LookAt.ApplyToEyes();
        }
    }

    public class VRM10Object : ScriptableObject
    {
        public VRM10ObjectMeta Meta = new VRM10ObjectMeta();
    }

    [Serializable]
    public class VRM10ObjectMeta
    {
        public string Name;
    }

    [Serializable]
    public class VRM10ObjectLookAt
    {
        public enum LookAtTargetTypes { SpecifiedTransform, YawPitchValue }
    }

    public sealed class Vrm10Runtime
    {
        public Vrm10RuntimeExpression Expression { get; }
        public Vrm10RuntimeLookAt LookAt { get; }

        internal Vrm10Runtime(Vrm10RuntimeExpression expression, Vrm10RuntimeLookAt lookAt)
        {
            Expression = expression;
            LookAt = lookAt;
        }
    }

    /// <summary>Weights (0..1) of the expressions the model declares; other keys are ignored.</summary>
    public sealed class Vrm10RuntimeExpression
    {
        readonly Dictionary<ExpressionKey, float> _weights = new Dictionary<ExpressionKey, float>();

        internal Vrm10RuntimeExpression(IEnumerable<ExpressionKey> declared)
        {
            foreach (var key in declared) _weights[key] = 0f;
        }

        public void SetWeight(ExpressionKey key, float weight)
        {
            if (_weights.ContainsKey(key)) _weights[key] = Math.Clamp(weight, 0f, 1f);
        }

        public float GetWeight(ExpressionKey key) => _weights.TryGetValue(key, out float w) ? w : 0f;
        public IReadOnlyDictionary<ExpressionKey, float> GetWeights() => _weights;
    }

    public readonly struct LookAtEyeDirection
    {
        public readonly float Yaw, Pitch;
        public LookAtEyeDirection(float yaw, float pitch) { Yaw = yaw; Pitch = pitch; }
    }

    public struct LookAtInput
    {
        public LookAtEyeDirection? YawPitch;
    }

    /// <summary>Eye gaze: yaw/pitch in degrees relative to the origin (head) transform; turns the eye bones.</summary>
    public sealed class Vrm10RuntimeLookAt
    {
        readonly Transform _leftEye, _rightEye;
        readonly Quaternion _leftEyeInit, _rightEyeInit;

        public Transform LookAtOriginTransform { get; }
        public LookAtInput LookAtInput { get; set; }

        internal Vrm10RuntimeLookAt(Transform origin, Transform leftEye, Transform rightEye)
        {
            LookAtOriginTransform = origin;
            _leftEye = leftEye;
            _rightEye = rightEye;
            if (leftEye != null) _leftEyeInit = leftEye.localRotation;
            if (rightEye != null) _rightEyeInit = rightEye.localRotation;
        }

        public (float Yaw, float Pitch) CalculateYawPitchFromLookAtPosition(Vector3 lookAtWorldPosition)
        {
            Vector3 local = Quaternion.Inverse(LookAtOriginTransform.rotation) * (lookAtWorldPosition - LookAtOriginTransform.position);
            float yaw = MathF.Atan2(local.x, local.z) * (180f / MathF.PI);
            float pitch = MathF.Atan2(local.y, MathF.Sqrt(local.x * local.x + local.z * local.z)) * (180f / MathF.PI);
            return (yaw, pitch);
        }

        internal void ApplyToEyes()
        {
            if (!(LookAtInput.YawPitch is LookAtEyeDirection d)) return;
            // This stub turns the eye bones by the raw angles. UniVRM first maps them through the
            // model's look-at range maps, and some models move their gaze with expressions instead
            // of bones.
            Quaternion turn = Quaternion.Euler(-d.Pitch, d.Yaw, 0f);
            if (_leftEye != null) _leftEye.localRotation = _leftEyeInit * turn;
            if (_rightEye != null) _rightEye.localRotation = _rightEyeInit * turn;
        }
    }
}
