// Stand-in for UniVRM10.ExpressionKey and UniGLTF.Extensions.VRMC_vrm.ExpressionPreset (UniVRM 1.0):
// a value key for one expression; presets compare by preset, custom expressions by name.
using System;
using UniGLTF.Extensions.VRMC_vrm;

namespace UniGLTF.Extensions.VRMC_vrm
{
    /// <summary>VRM 1.0 expression presets, named as the keys of <c>VRMC_vrm.expressions.preset</c>.</summary>
    public enum ExpressionPreset
    {
        custom, happy, angry, sad, relaxed, surprised, aa, ih, ou, ee, oh,
        blink, blinkLeft, blinkRight, lookUp, lookDown, lookLeft, lookRight, neutral
    }
}

namespace UniVRM10
{
    public readonly struct ExpressionKey : IEquatable<ExpressionKey>
    {
        public readonly ExpressionPreset Preset;
        public readonly string Name;

        ExpressionKey(ExpressionPreset preset, string name)
        {
            Preset = preset;
            string p = preset.ToString();
            Name = preset == ExpressionPreset.custom ? name : char.ToUpperInvariant(p[0]) + p.Substring(1);
        }

        public static ExpressionKey CreateFromPreset(ExpressionPreset preset) => new ExpressionKey(preset, null);
        public static ExpressionKey CreateCustom(string name) => new ExpressionKey(ExpressionPreset.custom, name);

        public static ExpressionKey Happy => CreateFromPreset(ExpressionPreset.happy);
        public static ExpressionKey Angry => CreateFromPreset(ExpressionPreset.angry);
        public static ExpressionKey Sad => CreateFromPreset(ExpressionPreset.sad);
        public static ExpressionKey Relaxed => CreateFromPreset(ExpressionPreset.relaxed);
        public static ExpressionKey Surprised => CreateFromPreset(ExpressionPreset.surprised);
        public static ExpressionKey Aa => CreateFromPreset(ExpressionPreset.aa);
        public static ExpressionKey Ih => CreateFromPreset(ExpressionPreset.ih);
        public static ExpressionKey Ou => CreateFromPreset(ExpressionPreset.ou);
        public static ExpressionKey Ee => CreateFromPreset(ExpressionPreset.ee);
        public static ExpressionKey Oh => CreateFromPreset(ExpressionPreset.oh);
        public static ExpressionKey Blink => CreateFromPreset(ExpressionPreset.blink);
        public static ExpressionKey BlinkLeft => CreateFromPreset(ExpressionPreset.blinkLeft);
        public static ExpressionKey BlinkRight => CreateFromPreset(ExpressionPreset.blinkRight);
        public static ExpressionKey Neutral => CreateFromPreset(ExpressionPreset.neutral);

        public bool Equals(ExpressionKey other) =>
            Preset == other.Preset && (Preset != ExpressionPreset.custom || Name == other.Name);
        public override bool Equals(object obj) => obj is ExpressionKey k && Equals(k);
        public override int GetHashCode() => Preset == ExpressionPreset.custom ? (Name ?? "").GetHashCode() : (int)Preset;
        public static bool operator ==(ExpressionKey a, ExpressionKey b) => a.Equals(b);
        public static bool operator !=(ExpressionKey a, ExpressionKey b) => !a.Equals(b);
        public override string ToString() => Preset == ExpressionPreset.custom ? "Custom:" + Name : Name;
    }
}
