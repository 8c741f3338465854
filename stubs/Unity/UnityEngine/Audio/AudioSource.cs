// Stand-in for UnityEngine.AudioSource (Unity 6): plays into no device. It keeps its clip, settings and play position
// in real time (pitch-scaled): isPlaying stays true from Play until clip.length / pitch seconds have passed (forever
// when loop), PlayOneShot counts as playing for its clip's length. A streamed clip's PCMReaderCallback is called at
// each frame start for the samples that a device would have consumed since the last frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> s_all = new List<AudioSource>();
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        internal static double Now => s_clock.Elapsed.TotalSeconds;

        AudioClip _clip;
        bool _playing, _paused;
        double _startReal, _offset, _pausedPos, _cue, _oneShotEnd;
        long _streamRead;
        float _pitch = 1f;

        static AudioSource() { EngineLoop.FrameStarted += PumpStreams; }
        public AudioSource() { lock (s_all) s_all.Add(this); }

        public AudioClip clip
        {
            get => _clip;
            set { if (!ReferenceEquals(_clip, value)) { _clip = value; _playing = _paused = false; _cue = 0; } }
        }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        /// <summary>
        /// This value is only stored, and nothing in this stub starts playback on awake. Unity
        /// plays the assigned clip when the source is enabled with this set.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }

        public float pitch
        {
            get => _pitch;
            set { if (_playing && !_paused) { _offset = Position; _startReal = Now; } _pitch = value; }
        }

        /// <summary>
        /// A negative pitch freezes the position in this stub. Unity plays the clip backwards at a
        /// negative pitch.
        /// </summary>
        double Position => _paused ? _pausedPos : _offset + (Now - _startReal) * Math.Max(0f, _pitch);

        public bool isPlaying
        {
            get
            {
                bool oneShot = Now < _oneShotEnd;
                if (!_playing || _paused || _clip == null) return oneShot;
                if (!loop && Position >= _clip.length) { _playing = false; return oneShot; }
                return true;
            }
        }

        public float time
        {
            get
            {
                if (_clip == null || _clip.length <= 0f) return 0f;
                if (!_playing) return (float)_cue;
                double p = Position;
                return (float)(loop ? p % _clip.length : Math.Min(p, _clip.length));
            }
            set
            {
                if (_playing && !_paused) { _offset = value; _startReal = Now; _streamRead = TimeToSample(value); }
                else if (_playing) _pausedPos = value;
                else _cue = value;
            }
        }

        public int timeSamples
        {
            get => _clip == null ? 0 : (int)(time * _clip.frequency);
            set => time = _clip == null ? 0f : value / (float)_clip.frequency;
        }

        long TimeToSample(double t) => _clip == null ? 0 : (long)(t * _clip.frequency);

        public void Play()
        {
            if (_clip == null) return;
            _offset = _cue; _cue = 0; _startReal = Now; _playing = true; _paused = false;
            _streamRead = TimeToSample(_offset);
            _clip.SetPosition?.Invoke((int)(_streamRead % _clip.samples));
        }

        public void Stop() { _playing = _paused = false; _cue = 0; _oneShotEnd = 0; }

        public void Pause()
        {
            if (!_playing || _paused) return;
            _pausedPos = Position; _paused = true;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// This stub ignores volumeScale. Unity scales the one-shot's loudness by it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            _oneShotEnd = Math.Max(_oneShotEnd, Now + clip.length / Math.Max(0.01f, _pitch));
        }

        static void PumpStreams()
        {
            AudioSource[] sources;
            lock (s_all) { s_all.RemoveAll(s => s == null); sources = s_all.ToArray(); }
            foreach (var s in sources) s.Pump();
        }

        void Pump()
        {
            var c = _clip;
            if (c == null || !c.Streamed || !isPlaying || !_playing) return;
            long due = TimeToSample(Position);
            while (_streamRead < due)
            {
                int n = (int)Math.Min(due - _streamRead, 4096);
                c.Reader(new float[n * c.channels]);
                _streamRead += n;
            }
        }
    }
}
