/*
 * Persists microphone echo calibration results as JSON in one fixed file under
 * Application.persistentDataPath. Save overwrites the file with three measured levels and a UTC
 * timestamp, TryLoad reads them back, and Clear deletes the file. TryLoad rejects a file whose
 * version differs from SettingsVersion or whose gate threshold is not positive. On every false
 * return its outputs stay at zero and an empty string.
 */
using System;
using System.IO;
using UnityEngine;

// マイク環境補正の結果を persistentDataPath に保存する。
public static class MicEchoCalibrationStore
{
    /// <summary>
    /// Written into each file; changing it makes TryLoad reject files saved with the old value.
    /// </summary>
    private const int SettingsVersion = 1;
    private const string FileName = "mic_echo_calibration.json";

    [Serializable]
    private class MicEchoCalibrationData
    {
        public int version = SettingsVersion;
        public float idleNoiseP95;
        public float echoPeak;
        public float playbackGateThreshold;
        /// <summary>
        /// Kept as a round-trip "o" formatted string, because JsonUtility does not serialize
        /// DateTime.
        /// </summary>
        public string calibratedAtUtc;
    }

    public static void Save(float idleNoiseP95, float echoPeak, float playbackGateThreshold)
    {
        var data = new MicEchoCalibrationData
        {
            version = SettingsVersion,
            idleNoiseP95 = idleNoiseP95,
            echoPeak = echoPeak,
            playbackGateThreshold = playbackGateThreshold,
            calibratedAtUtc = DateTime.UtcNow.ToString("o")
        };

        // Write errors are not caught here; they reach the caller.
        File.WriteAllText(GetFilePath(), JsonUtility.ToJson(data));
    }

    public static bool TryLoad(out float idleNoiseP95, out float echoPeak, out float playbackGateThreshold, out string calibratedAtUtc)
    {
        idleNoiseP95 = 0f;
        echoPeak = 0f;
        playbackGateThreshold = 0f;
        calibratedAtUtc = string.Empty;

        string filePath = GetFilePath();
        // A missing file means no calibration yet and is not logged. Parse or read errors below
        // are logged and also return false.
        if (!File.Exists(filePath))
        {
            return false;
        }

        try
        {
            string json = File.ReadAllText(filePath);
            MicEchoCalibrationData data = JsonUtility.FromJson<MicEchoCalibrationData>(json);
            // A zero or negative threshold is treated as no usable calibration, the same as a
            // missing file.
            if (data == null || data.version != SettingsVersion || data.playbackGateThreshold <= 0f)
            {
                return false;
            }

            idleNoiseP95 = data.idleNoiseP95;
            echoPeak = data.echoPeak;
            playbackGateThreshold = data.playbackGateThreshold;
            calibratedAtUtc = data.calibratedAtUtc ?? string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"MicEchoCalibrationStore: 読み込みに失敗しました: {ex.Message}");
            return false;
        }
    }

    public static void Clear()
    {
        string filePath = GetFilePath();
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    private static string GetFilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }
}
