// Stand-in for UnityEngine.Physics, RaycastHit, Collider, SphereCollider and LayerMask (Unity 6). There is no
// simulation: Physics.Raycast tests the ray against every enabled SphereCollider on an active GameObject whose layer
// is in the mask (center in local space, radius scaled by the largest lossy scale axis), triggers included, and
// returns the nearest hit within maxDistance; a ray that starts inside a sphere does not hit it (as in Unity).
// Layers: 0 Default, 1 TransparentFX, 2 Ignore Raycast, 4 Water, 5 UI, 6 HeadTouch.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        /// <summary>
        /// Triggers are always hit here; Unity's Raycast also takes a QueryTriggerInteraction and
        /// otherwise follows Physics.queriesHitTriggers.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            bool any = false;
            foreach (var c in Collider.Live())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Intersect(ray, out var hit) && hit.distance <= maxDistance && (!any || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    any = true;
                }
            }
            return any;
        }
    }

    public abstract class Collider : Component
    {
        static readonly List<Collider> s_all = new List<Collider>();
        protected Collider() { lock (s_all) s_all.Add(this); }

        internal static Collider[] Live()
        {
            lock (s_all) { s_all.RemoveAll(c => c == null); return s_all.ToArray(); }
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal abstract bool Intersect(Ray ray, out RaycastHit hit);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }

        internal override bool Intersect(Ray ray, out RaycastHit hit)
        {
            hit = default;
            Vector3 s = transform.lossyScale;
            Vector3 c = transform.position + transform.rotation * new Vector3(center.x * s.x, center.y * s.y, center.z * s.z);
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), disc = b * b - (Vector3.Dot(oc, oc) - r * r);
            if (disc < 0f || r <= 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) return false;
            Vector3 p = ray.GetPoint(t);
            hit = new RaycastHit { point = p, normal = (p - c) / r, distance = t, collider = this };
            return true;
        }
    }

    public struct LayerMask
    {
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", "HeadTouch" };

        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static int NameToLayer(string layerName) =>
            string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
