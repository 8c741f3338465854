// Stand-in for UnityEngine.Microphone (Unity 6): one device, "Stand-in Microphone". Start returns a clip of
// lengthSec * frequency mono samples that fills in real time from the WAV file named by the setting
// UNITY_MICROPHONE_WAV (resampled to the frequency, mono, played once, then silence), else silence.
// GetPosition advances with real time at the frequency, wrapping when loop; a non-loop recording ends when full.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Microphone
    {
        const string DeviceName = "Stand-in Microphone";
        static readonly object s_gate = new object();
        static AudioClip s_clip;
        static float[] s_feed;
        static bool s_loop, s_recording;
        static double s_start;
        static long s_written;

        public static string[] devices => new[] { DeviceName };

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 16000;
            maxFreq = 48000;
        }

        static bool IsDevice(string deviceName) => string.IsNullOrEmpty(deviceName) || deviceName == DeviceName;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!IsDevice(deviceName)) { Debug.LogError($"Microphone.Start: no device '{deviceName}'"); return null; }
            if (lengthSec <= 0 || frequency <= 0) throw new ArgumentException("Microphone.Start: length and frequency must be positive");
            float[] feed = Array.Empty<float>();
            string wav = Environment.GetEnvironmentVariable("UNITY_MICROPHONE_WAV");
            if (!string.IsNullOrEmpty(wav))
            {
                try { feed = WavFile.Read(File.ReadAllBytes(wav)).ToMono(frequency); }
                catch (Exception ex) { Debug.LogWarning($"Microphone: cannot read UNITY_MICROPHONE_WAV '{wav}': {ex.Message}"); }
            }
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            clip.BeforeRead = Fill;
            lock (s_gate)
            {
                if (s_clip != null) s_clip.BeforeRead = null;
                s_clip = clip; s_feed = feed; s_loop = loop; s_recording = true; s_start = AudioSource.Now; s_written = 0;
            }
            return clip;
        }

        public static void End(string deviceName)
        {
            if (!IsDevice(deviceName)) return;
            lock (s_gate) { Fill(); s_recording = false; if (s_clip != null) s_clip.BeforeRead = null; }
        }

        public static bool IsRecording(string deviceName)
        {
            if (!IsDevice(deviceName)) return false;
            lock (s_gate) { Fill(); return s_recording; }
        }

        public static int GetPosition(string deviceName)
        {
            if (!IsDevice(deviceName)) return 0;
            lock (s_gate)
            {
                Fill();
                if (s_clip == null || !s_recording) return 0;
                return (int)(s_loop ? s_written % s_clip.samples : Math.Min(s_written, s_clip.samples - 1));
            }
        }

        // Writes the samples recorded since the last call (real time x frequency).
        static void Fill()
        {
            lock (s_gate)
            {
                if (s_clip == null || !s_recording) return;
                int len = s_clip.samples;
                long target = (long)((AudioSource.Now - s_start) * s_clip.frequency);
                if (!s_loop && target >= len) { target = len; }
                long from = Math.Max(s_written, target - len);
                for (long i = from; i < target; i++) s_clip.WriteMono((int)(i % len), i < s_feed.Length ? s_feed[i] : 0f);
                s_written = target;
                if (!s_loop && target >= len) s_recording = false;
            }
        }
    }
}
