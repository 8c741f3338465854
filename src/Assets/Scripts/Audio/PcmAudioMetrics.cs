/*
 * Computes RMS from 16-bit PCM bytes or float samples and turns it into 0..1 values for a level
 * meter whose full scale follows the user's voice. Static state holds the current ceiling, a
 * decaying session peak and a peak-hold level. UpdateMeterDisplayLevels drives this each frame: it
 * updates the peak hold, feeds ObserveMicLevel, then normalizes both levels against the ceiling.
 * Calibration can raise the session peak, and the reset methods clear it. Raw RMS values are never
 * altered; only the meter scale moves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
    /// PCM/mic level metrics. Keep this file ASCII-only for compiler compatibility.
    /// </summary>
    public static class PcmAudioMetrics
    {
        public const float DefaultMeterFullScaleRms = 0.12f;
        public const float MinMeterFullScaleRms = 0.008f;
        public const float MaxMeterFullScaleRms = 0.5f;

        /// <summary>Headroom above user voice RMS so normal speech does not pin the bar at 100%.</summary>
        private const float PeakToFullScaleHeadroom = 1.15f;

        private const float PeakHoldDecayPerSecond = 0.08f;

        /// <summary>
        /// Stays within MinMeterFullScaleRms..MaxMeterFullScaleRms, because it is either clamped
        /// directly or lerped between in-range values.
        /// </summary>
        private static float _meterFullScaleRms = DefaultMeterFullScaleRms;
        /// <summary>
        /// Decays by 0.992 on each ObserveMicLevel call, so its fall tracks call rate, not elapsed
        /// time.
        /// </summary>
        private static float _sessionPeakRms;
        private static float _peakHoldRms;

        /// <summary>Runtime meter ceiling; UI may request a temporary ceiling for demos.</summary>
        public static float MeterFullScaleRms => _meterFullScaleRms;

        public static float ComputeRms(byte[] pcm)
        {
            // Reads little-endian signed 16-bit samples and ignores a trailing odd byte. Bytes
            // 0x00, 0x80 give -32768, which normalizes to -1.0.
            int sampleCount = pcm.Length / 2;
            if (sampleCount <= 0)
            {
                return 0f;
            }

            double sum = 0;
            for (int i = 0; i < sampleCount; i++)
            {
                int index = i * 2;
                short s = (short)(pcm[index] | (pcm[index + 1] << 8));
                double normalized = s / 32768d;
                sum += normalized * normalized;
            }

            return (float)Math.Sqrt(sum / sampleCount);
        }

        public static float ComputeRms(float[] samples)
        {
            if (samples == null || samples.Length == 0)
            {
                return 0f;
            }

            double sum = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                sum += samples[i] * samples[i];
            }

            return (float)Math.Sqrt(sum / samples.Length);
        }

        /// <summary>0..1 for UI meters only. Gate comparisons always use raw RMS.</summary>
        public static float NormalizeRmsForMeter(float rms)
        {
            // Example: RMS 0.06 against the default ceiling 0.12 shows 0.5; anything at or above
            // the ceiling shows 1.
            float fullScale = Mathf.Max(_meterFullScaleRms, 0.00001f);
            return Mathf.Clamp01(rms / fullScale);
        }

        public static void SetMeterFullScaleRms(float rms)
        {
            _meterFullScaleRms = Mathf.Clamp(rms, MinMeterFullScaleRms, MaxMeterFullScaleRms);
        }

        public static void ResetMeterFullScaleRms()
        {
            _meterFullScaleRms = DefaultMeterFullScaleRms;
            _sessionPeakRms = 0f;
            _peakHoldRms = 0f;
        }

        public static void ResetSessionPeakRms()
        {
            _sessionPeakRms = 0f;
            _peakHoldRms = 0f;
        }

        /// <summary>
        /// Raises the session peak to the largest input but does not set the ceiling; the caller
        /// applies the returned target. Example: with peak 0 and inputs 0.01, 0.03, 0.02, it
        /// returns 0.03 × 1.15 = 0.0345.
        /// </summary>
        public static float ResolveMeterFullScaleFromCalibration(float idleNoiseP95, float echoPeak, float threshold)
        {
            _sessionPeakRms = Mathf.Max(
                _sessionPeakRms,
                idleNoiseP95,
                echoPeak,
                threshold);

            return ResolveTargetFullScaleRms();
        }

        public static void UpdateMeterDisplayLevels(
            float instantaneousRms,
            float deltaTime,
            out float levelNormalized,
            out float peakHoldNormalized)
        {
            float rms = Mathf.Max(0f, instantaneousRms);
            float dt = Mathf.Max(0f, deltaTime);

            if (rms >= _peakHoldRms)
            {
                _peakHoldRms = rms;
            }
            else
            {
                // Drops linearly by 0.08 RMS per second: a hold of 0.2 with quieter input for 0.5
                // s falls to 0.16.
                _peakHoldRms = Mathf.Max(0f, _peakHoldRms - PeakHoldDecayPerSecond * dt);
            }

            ObserveMicLevel(rms, false);

            levelNormalized = NormalizeRmsForMeter(rms);
            peakHoldNormalized = NormalizeRmsForMeter(_peakHoldRms);
        }

        /// <summary>
        /// Keeps meter full scale near the user's voice range so everyday speech (~15-30% of default 0.12 ceiling)
        /// can still approach 80-100% on the bar. Mic-only; does not affect voice gate thresholds.
        /// </summary>
        public static void ObserveMicLevel(
            float rms,
            bool isCalibrated,
            float gateThresholdRms = 0f,
            float gateEchoPeakRms = 0f)
        {
            if (rms > 0f)
            {
                _sessionPeakRms = Mathf.Max(rms, _sessionPeakRms * 0.992f);
            }
            else
            {
                _sessionPeakRms *= 0.992f;
            }

            float target = ResolveTargetFullScaleRms();
            if (target <= 0f)
            {
                return;
            }

            // The ceiling rises faster than it falls. From 0.12 toward a target of 0.046 (session
            // peak 0.04), one call gives 0.12 + (0.046 − 0.12) × 0.12 ≈ 0.111.
            float smoothing = target > _meterFullScaleRms ? 0.35f : 0.12f;
            _meterFullScaleRms = Mathf.Lerp(_meterFullScaleRms, target, smoothing);
        }

        private static float ResolveTargetFullScaleRms()
        {
            float target = DefaultMeterFullScaleRms;
            if (_sessionPeakRms > 0f)
            {
                // The 1.15 headroom puts the session's peak voice level at about 87% of the bar.
                target = _sessionPeakRms * PeakToFullScaleHeadroom;
            }

            return Mathf.Clamp(target, MinMeterFullScaleRms, MaxMeterFullScaleRms);
        }

        /// <summary>Linear percentile helper for unit tests.</summary>
        public static float ComputePercentile(IReadOnlyList<float> samples, float percentile)
        {
            if (samples == null || samples.Count == 0)
            {
                return 0f;
            }

            var sorted = new float[samples.Count];
            for (int i = 0; i < samples.Count; i++)
            {
                sorted[i] = samples[i];
            }

            Array.Sort(sorted);
            float p = Mathf.Clamp01(percentile);
            if (sorted.Length == 1)
            {
                return sorted[0];
            }

            // Interpolates linearly between neighbours, with percentile clamped to 0..1. Sorted 1,
            // 2, 3, 4 at p = 0.5 gives rank 1.5 and 2 + (3 − 2) × 0.5 = 2.5.
            float rank = p * (sorted.Length - 1);
            int lower = (int)Math.Floor(rank);
            int upper = (int)Math.Ceiling(rank);
            if (lower == upper)
            {
                return sorted[lower];
            }

            float weight = rank - lower;
            return sorted[lower] + (sorted[upper] - sorted[lower]) * weight;
        }
    }
