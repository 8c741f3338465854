// Stand-in helper (no Unity counterpart): reads RIFF/WAVE PCM (8/16/24/32-bit integer, 32-bit float) into
// interleaved floats, and resamples to mono at a given rate, for AudioClip resources and the Microphone feed.
using System;
using System.IO;

namespace UnityEngine
{
    internal sealed class WavFile
    {
        public float[] Samples = Array.Empty<float>();
        public int Channels = 1, Frequency = 44100;

        public static WavFile Read(byte[] b)
        {
            if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A')
                throw new InvalidDataException("not a RIFF/WAVE file");
            var wav = new WavFile();
            int format = 1, bits = 16;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4), body = p + 8;
                if (size < 0 || body + size > b.Length) size = b.Length - body; // streamed WAVs may leave sizes unset
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, body);
                    wav.Channels = Math.Max(1, (int)BitConverter.ToUInt16(b, body + 2));
                    wav.Frequency = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    int bytes = bits / 8, n = size / bytes;
                    if (bytes < 1 || (format != 1 && format != 3)) throw new InvalidDataException($"unsupported WAV format {format}/{bits}-bit");
                    var s = new float[n - n % wav.Channels];
                    for (int i = 0; i < s.Length; i++)
                    {
                        int o = body + i * bytes;
                        s[i] = format == 3 ? BitConverter.ToSingle(b, o)
                            : bytes == 1 ? (b[o] - 128) / 128f
                            : bytes == 2 ? BitConverter.ToInt16(b, o) / 32768f
                            : bytes == 3 ? ((b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16)) / 8388608f
                            : BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    wav.Samples = s;
                    break;
                }
                p = body + size + (size & 1);
            }
            return wav;
        }

        /// <summary>Mono samples at the given rate (channels averaged, linear interpolation).</summary>
        public float[] ToMono(int rate)
        {
            int frames = Samples.Length / Channels;
            var mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                float sum = 0f;
                for (int c = 0; c < Channels; c++) sum += Samples[f * Channels + c];
                mono[f] = sum / Channels;
            }
            if (rate == Frequency || frames == 0) return mono;
            var outS = new float[(int)((long)frames * rate / Frequency)];
            double step = (double)Frequency / rate;
            for (int i = 0; i < outS.Length; i++)
            {
                double x = i * step;
                int i0 = (int)x, i1 = Math.Min(i0 + 1, frames - 1);
                outS[i] = (float)(mono[i0] + (mono[i1] - mono[i0]) * (x - i0));
            }
            return outS;
        }
    }
}
