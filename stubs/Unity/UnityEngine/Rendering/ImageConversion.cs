// Stand-in for UnityEngine.ImageConversion (Unity 6): LoadImage reads the PNG/JPEG header size and keeps the bytes
// (no decoding). EncodeToPNG writes a real PNG (zlib via System.IO.Compression) of the texture's size from its
// pixels set with SetPixel(s), else returns the loaded PNG bytes, else a blank image. There is no JPEG encoder:
// EncodeToJPG returns the loaded JPEG bytes when the texture still holds them, otherwise the same PNG bytes.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// markNonReadable is ignored in this stub, so the texture stays readable; in Unity, true
        /// makes it non-readable after loading.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || !TryReadSize(data, out int w, out int h, out _)) return false;
            tex.SetImage(w, h, (byte[])data.Clone());
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex.Encoded != null && TryReadSize(tex.Encoded, out int w, out int h, out bool png) && png && w == tex.width && h == tex.height)
                return (byte[])tex.Encoded.Clone();
            return WritePng(tex);
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

        /// <summary>
        /// quality is ignored in this stub; Unity uses it, from 1 to 100, to set the JPEG
        /// compression.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            if (tex.Encoded != null && TryReadSize(tex.Encoded, out int w, out int h, out bool png) && !png && w == tex.width && h == tex.height)
                return (byte[])tex.Encoded.Clone();
            return EncodeToPNG(tex);
        }

        static int Be16(byte[] b, int p) => b[p] << 8 | b[p + 1];
        static int Be32(byte[] b, int p) => b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3];

        internal static bool TryReadSize(byte[] b, out int w, out int h, out bool png)
        {
            w = h = 0; png = false;
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' && b[12] == 'I' && b[13] == 'H')
            {
                png = true; w = Be32(b, 16); h = Be32(b, 20);
                return w > 0 && h > 0;
            }
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return false;
            for (int p = 2; p + 3 < b.Length;)
            {
                if (b[p] != 0xFF) return false;
                int m = b[p + 1];
                if (m == 0xFF) { p++; continue; }
                if (m == 0x01 || (m >= 0xD0 && m <= 0xD8)) { p += 2; continue; }
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    if (p + 8 >= b.Length) return false;
                    h = Be16(b, p + 5); w = Be16(b, p + 7);
                    return w > 0 && h > 0;
                }
                p += 2 + Be16(b, p + 2);
            }
            return false;
        }

        static byte[] WritePng(Texture2D tex)
        {
            int w = Math.Max(1, tex.width), h = Math.Max(1, tex.height);
            bool alpha = tex.format != TextureFormat.RGB24;
            int bpp = alpha ? 4 : 3;
            Color[] px = tex.PixelsOrNull;
            var raw = new byte[(w * bpp + 1) * h];
            for (int row = 0, o = 0; row < h; row++)
            {
                raw[o++] = 0; // filter: none
                int y = h - 1 - row; // Unity's y goes up, PNG rows go down
                for (int x = 0; x < w; x++)
                {
                    Color c = px != null && px.Length == w * h ? px[y * w + x] : new Color(0f, 0f, 0f, alpha ? 0f : 1f);
                    raw[o++] = ToByte(c.r); raw[o++] = ToByte(c.g); raw[o++] = ToByte(c.b);
                    if (alpha) raw[o++] = ToByte(c.a);
                }
            }
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            PutBe32(ihdr, 0, w); PutBe32(ihdr, 4, h);
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(ms, "IHDR", ihdr);
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        static byte ToByte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        static void PutBe32(byte[] b, int p, int v) { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            PutBe32(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) crc = Crc(crc, head[i]);
            foreach (byte d in data) crc = Crc(crc, d);
            var tail = new byte[4];
            PutBe32(tail, 0, (int)~crc);
            s.Write(tail, 0, 4);
        }

        static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            return crc;
        }
    }
}
