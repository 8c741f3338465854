// Stand-in for UnityEngine.Texture / Texture2D / RenderTexture (Unity 6): sizes, settings and (for Texture2D) the
// encoded image bytes that LoadImage kept plus pixels set through SetPixel. Nothing is decoded or drawn:
// ReadPixels and Blit carry no pixel data, so a read-back texture encodes as blank.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal byte[] Encoded; // the PNG/JPEG bytes LoadImage took, while the size still matches them
        Color[] _pixels;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
        }

        internal void SetImage(int w, int h, byte[] encoded) { width = w; height = h; Encoded = encoded; _pixels = null; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Pixels()[y * width + x] = color;
        }

        Color[] Pixels() { Encoded = null; return _pixels ??= new Color[width * height]; }
        internal Color[] PixelsOrNull => _pixels;

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        /// <summary>Reads from RenderTexture.active; the stand-in has no pixels there, so the area becomes blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Encoded = null;
            if (_pixels != null) Array.Clear(_pixels, 0, _pixels.Length);
        }

        public static Texture2D LoadFromResourceFile(string fullPath)
        {
            var tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(fullPath) };
            if (!tex.LoadImage(File.ReadAllBytes(fullPath))) Debug.LogWarning($"Texture2D: not a PNG/JPEG image: {fullPath}");
            return tex;
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; private set; }
        internal Texture BlitSource;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.format = format;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            lock (s_pool)
            {
                int i = s_pool.FindIndex(r => r != null && r.width == width && r.height == height && r.format == format);
                if (i >= 0) { var r = s_pool[i]; s_pool.RemoveAt(i); return r; }
            }
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            temp.BlitSource = null;
            lock (s_pool) if (!s_pool.Contains(temp)) s_pool.Add(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Records the source on the target; no pixels are copied.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest != null) dest.BlitSource = source;
        }
    }
}
