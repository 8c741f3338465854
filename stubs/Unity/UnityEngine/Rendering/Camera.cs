// Stand-in for UnityEngine.Camera and Ray (Unity 6): renders nothing. Camera.main is the first
// active and enabled camera whose GameObject is tagged "MainCamera", else the first active and enabled camera.
// Points are projected by a pinhole perspective from the camera's transform (looking along its +z, fieldOfView
// vertical), onto a screen of pixelWidth x pixelHeight (the Screen) with the origin bottom-left.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Ray
    {
        Vector3 _direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; _direction = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + _direction * distance;
        public override string ToString() => $"Origin: {origin}, Dir: {_direction}";
    }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_all = new List<Camera>();

        public Camera() { lock (s_all) s_all.Add(this); }

        public static Camera main
        {
            get
            {
                Camera first = null;
                lock (s_all)
                {
                    s_all.RemoveAll(c => c == null);
                    foreach (var c in s_all)
                    {
                        if (!c.isActiveAndEnabled) continue;
                        if (c.gameObject.tag == "MainCamera") return c;
                        if (first is null) first = c;
                    }
                }
                return first;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / Math.Max(1, pixelHeight);

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Screen pixels (x, y) and the depth along the camera's forward axis (z).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z, t = TanHalf;
            return new Vector3((l.x / (z * t * aspect) + 1f) * 0.5f * pixelWidth, (l.y / (z * t) + 1f) * 0.5f * pixelHeight, l.z);
        }

        /// <summary>The world point at screen (x, y) and depth z along the camera's forward axis.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 d = LocalDirection(position);
            return transform.position + transform.rotation * (d * position.z);
        }

        /// <summary>A ray from the near plane through the screen point.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 d = transform.rotation * LocalDirection(pos);
            return new Ray(transform.position + d * nearClipPlane, d);
        }

        // camera-space direction through a screen point, with z = 1
        Vector3 LocalDirection(Vector3 s)
        {
            float t = TanHalf;
            return new Vector3((s.x / pixelWidth * 2f - 1f) * t * aspect, (s.y / pixelHeight * 2f - 1f) * t, 1f);
        }
    }
}
