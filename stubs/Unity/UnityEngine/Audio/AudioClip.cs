// Stand-in for UnityEngine.AudioClip (Unity 6): PCM data kept as interleaved floats; streamed clips read through
// their PCMReaderCallback while an AudioSource plays them. Resources: .wav (PCM 16-bit, also 8/24/32-bit and float)
// is decoded; .mp3/.ogg become a 1 s silent placeholder (44.1 kHz stereo); other files are not clips (null).
using System;
using System.IO;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] _data;
        internal PCMReaderCallback Reader;
        internal PCMSetPositionCallback SetPosition;
        internal Action BeforeRead; // lets the microphone fill recorded samples up to now

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        internal bool Streamed { get; private set; }

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback) =>
            Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            var clip = new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                Reader = pcmreadercallback, SetPosition = pcmsetpositioncallback,
                Streamed = stream && pcmreadercallback != null,
            };
            if (!clip.Streamed)
            {
                clip._data = new float[lengthSamples * channels];
                if (pcmreadercallback != null)
                {
                    // a non-streamed clip with a reader is filled once at creation, as Unity does
                    pcmsetpositioncallback?.Invoke(0);
                    var chunk = new float[Math.Min(clip._data.Length, 4096 * channels)];
                    for (int off = 0; off < clip._data.Length; off += chunk.Length)
                    {
                        int n = Math.Min(chunk.Length, clip._data.Length - off);
                        if (n != chunk.Length) chunk = new float[n];
                        pcmreadercallback(chunk);
                        Array.Copy(chunk, 0, clip._data, off, n);
                    }
                }
            }
            return clip;
        }

        /// <summary>Copies data.Length values from sample offsetSamples on, wrapping at the clip's end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data == null || _data.Length == 0) return false;
            BeforeRead?.Invoke();
            lock (_data)
            {
                int start = ((offsetSamples % samples + samples) % samples) * channels;
                for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            }
            return true;
        }

        /// <summary>Writes data from sample offsetSamples on, wrapping at the clip's end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data == null || _data.Length == 0) return false;
            lock (_data)
            {
                int start = ((offsetSamples % samples + samples) % samples) * channels;
                for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            }
            return true;
        }

        /// <summary>
        /// Unity's AudioClip has no such method. It writes only the first channel of one frame,
        /// with the frame index wrapped at the clip length, and it shares the lock that GetData and
        /// SetData take.
        /// </summary>
        internal void WriteMono(int sampleIndex, float value)
        {
            lock (_data) _data[sampleIndex % samples * channels] = value;
        }

        /// <summary>
        /// Unity's AudioClip has no method that loads a file by path, so this one is extra. A .wav
        /// is decoded through WavFile into a non-streamed clip at least one frame long, even when
        /// the file holds no samples, and then filled by SetData from sample 0.
        /// </summary>
        public static AudioClip LoadFromResourceFile(string fullPath)
        {
            string name = Path.GetFileNameWithoutExtension(fullPath);
            if (string.Equals(Path.GetExtension(fullPath), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                var wav = WavFile.Read(File.ReadAllBytes(fullPath));
                var clip = Create(name, Math.Max(1, wav.Samples.Length / wav.Channels), wav.Channels, wav.Frequency, false);
                clip.SetData(wav.Samples, 0);
                return clip;
            }
            string ext = Path.GetExtension(fullPath).ToLowerInvariant();
            return ext == ".mp3" || ext == ".ogg" ? Create(name, 44100, 2, 44100, false) : null;
        }
    }
}
