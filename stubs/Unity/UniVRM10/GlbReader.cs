// Stand-in for the UniGLTF glTF binary parser (UniVRM 1.0): reads a GLB (magic "glTF", version 2, then chunks:
// JSON first, BIN after) and returns its parsed JSON chunk. Anything else throws.
using System;
using System.IO;
using System.Text.Json;

namespace UniGLTF
{
    internal static class GlbReader
    {
        public static JsonDocument ReadJson(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 20 || BitConverter.ToUInt32(bytes, 0) != 0x46546C67)
                throw new InvalidDataException("not a glTF binary (magic \"glTF\" missing)");
            uint version = BitConverter.ToUInt32(bytes, 4);
            if (version != 2) throw new InvalidDataException("unsupported glTF binary version " + version);
            long total = Math.Min(BitConverter.ToUInt32(bytes, 8), bytes.Length);
            long length = BitConverter.ToUInt32(bytes, 12);
            if (BitConverter.ToUInt32(bytes, 16) != 0x4E4F534A || 20 + length > total)
                throw new InvalidDataException("glTF binary has no valid JSON chunk");
            return JsonDocument.Parse(new ReadOnlyMemory<byte>(bytes, 20, (int)length));
        }
    }
}
