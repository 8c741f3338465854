// Stand-in for UnityEngine.AnimationClip and WrapMode (Unity 6): a named clip with a length and loop flag, no curves.
// A resource .anim file is a placeholder: a line "length: 2.5" gives its length in seconds (else 1 s), a line
// "loop: 1" (or true) marks it looping. Other files are not clips (null).
using System;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public bool isLooping { get; internal set; }
        public bool legacy { get; set; }

        public static AnimationClip LoadFromResourceFile(string fullPath)
        {
            if (!string.Equals(Path.GetExtension(fullPath), ".anim", StringComparison.OrdinalIgnoreCase)) return null;
            var clip = new AnimationClip { name = Path.GetFileNameWithoutExtension(fullPath) };
            foreach (var raw in File.ReadLines(fullPath))
            {
                string line = raw.Trim();
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string key = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (key.Equals("length", StringComparison.OrdinalIgnoreCase)
                    && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float len) && len > 0f)
                    clip.length = len;
                else if (key.Equals("loop", StringComparison.OrdinalIgnoreCase))
                    clip.isLooping = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            return clip;
        }
    }
}
