/*
 * Saves and restores the on/off state of the ambient microphone button as JSON in
 * Application.persistentDataPath. Load's return value tells whether a stored value was actually
 * read; otherwise enabled stays at the default false. Load logs and swallows read or parse errors,
 * whereas Save and Clear do not catch exceptions, so file errors from them reach the caller.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// 環境マイクボタン状態の保存。
/// </summary>
public static class AmbientCareSettingsStore
{
    private const string FileName = "ambient_care_settings.json";
    /// <summary>
    /// Written into every file; Load reads only the enabled flag.
    /// </summary>
    private const int SettingsVersion = 1;
    public const bool DefaultEnabled = false;

    [Serializable]
    private class AmbientCareSettingsData
    {
        public int version = SettingsVersion;
        public bool enabled;
    }

    public static void Save(bool enabled)
    {
        var data = new AmbientCareSettingsData
        {
            version = SettingsVersion,
            enabled = enabled,
        };
        var path = GetFilePath();
        File.WriteAllText(path, JsonUtility.ToJson(data));
    }

    public static bool Load(out bool enabled)
    {
        // Set before any early return, so enabled is always false on a false result.
        enabled = DefaultEnabled;
        var path = GetFilePath();
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(path);
            var data = JsonUtility.FromJson<AmbientCareSettingsData>(json);
            if (data == null)
            {
                return false;
            }
            enabled = data.enabled;
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("AmbientCareSettingsStore: 読み込みに失敗しました: " + e.Message);
            return false;
        }
    }

    public static void Clear()
    {
        var path = GetFilePath();
        if (File.Exists(path))
        {
            // Deleting the file makes the next Load return false with the default value.
            File.Delete(path);
        }
    }

    private static string GetFilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }
}
