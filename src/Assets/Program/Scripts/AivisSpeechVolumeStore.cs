/*
 * Persists the speech volume as a small JSON file under Application.persistentDataPath using
 * Unity's JsonUtility. Values are clamped to 0..100 on both save and load, so an out-of-range
 * number in the file never reaches callers. Load falls back to 100 when the file is missing, reads
 * as null, or throws. Save only logs a warning when writing fails, so callers never see an
 * exception from it.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// 読み上げ音量（0〜100）の永続化。既定は 100。
/// </summary>
public static class AivisSpeechVolumeStore
{
    private const string FileName = "aivis_speech_volume.json";

    public const int DefaultVolumePercent = 100;
    public const int MinVolumePercent = 0;
    public const int MaxVolumePercent = 100;

    [Serializable]
    private class Data
    {
        public int volumePercent = DefaultVolumePercent;
    }

    /// <summary>保存済み値。無ければ既定。</summary>
    public static int Load()
    {
        var path = GetFilePath();
        if (!File.Exists(path))
        {
            return DefaultVolumePercent;
        }

        try
        {
            var json = File.ReadAllText(path);
            var data = JsonUtility.FromJson<Data>(json);
            // A null parse result is treated the same as a missing file.
            if (data == null)
            {
                return DefaultVolumePercent;
            }
            // Clamped again so that a hand-edited file holding 250 loads as 100.
            return Clamp(data.volumePercent);
        }
        catch (Exception e)
        {
            Debug.LogWarning("AivisSpeechVolumeStore: 読み込み失敗 → " + e.Message);
            return DefaultVolumePercent;
        }
    }

    public static void Save(int volumePercent)
    {
        var data = new Data
        {
            volumePercent = Clamp(volumePercent),
        };
        try
        {
            // The second argument of ToJson selects pretty-printed output.
            File.WriteAllText(GetFilePath(), JsonUtility.ToJson(data, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning("AivisSpeechVolumeStore: 保存失敗 → " + e.Message);
        }
    }

    public static int Clamp(int volumePercent)
    {
        return Mathf.Clamp(volumePercent, MinVolumePercent, MaxVolumePercent);
    }

    private static string GetFilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }
}
