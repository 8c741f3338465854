/*
 * Persists one mouse-tracking flag per character set as a small JSON file under
 * persistentDataPath/camera/<sanitised set id>/. Every save and load first runs a migration. The
 * migration moves a file found directly under persistentDataPath into the selected set's folder,
 * or deletes it if that folder already has one. The Active-set, plain Save/Load and Clear entry
 * points resolve the set through CharacterSetStore.GetSelectedSetId. Loads report false and fall
 * back to DefaultTrackMouseEnabled whenever no usable file exists.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// 視線追従（カメラがマウスを追いかける）の不揮発設定を、キャラクター set ごとに分けて保存する。
/// 保存先は persistentDataPath 配下のファイル。
/// </summary>
public static class MouseTrackSettingsStore
{
    private const string DirectoryName = "camera";
    private const string FileName = "mouse_track_settings.json";
    /// <summary>
    /// Same name as FileName; only the folder differs, since the legacy file sits directly in
    /// persistentDataPath rather than under camera/&lt;set&gt;.
    /// </summary>
    private const string LegacyFileName = "mouse_track_settings.json";
    /// <summary>
    /// Written into each file, but loading never reads it back.
    /// </summary>
    private const int SettingsVersion = 1;

    public const bool DefaultTrackMouseEnabled = true;

    [Serializable]
    private class MouseTrackSettingsData
    {
        public int version = SettingsVersion;
        public bool trackMouseEnabled = DefaultTrackMouseEnabled;
    }

    public static void SaveForActiveSet(bool trackMouseEnabled)
    {
        SaveForSet(CharacterSetStore.GetSelectedSetId(), trackMouseEnabled);
    }

    public static void SaveForSet(string setId, bool trackMouseEnabled)
    {
        // Migration always targets the selected set, not setId, so a legacy file lands in the
        // active set even while another set is being saved.
        MigrateLegacyIfNeeded();

        var data = new MouseTrackSettingsData
        {
            version = SettingsVersion,
            trackMouseEnabled = trackMouseEnabled,
        };

        string path = GetFilePath(setId);
        // Creates camera/<set> on first save; write errors are not caught here and reach the
        // caller.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Application.persistentDataPath);
        File.WriteAllText(path, JsonUtility.ToJson(data));
    }

    public static void Save(bool trackMouseEnabled)
    {
        SaveForActiveSet(trackMouseEnabled);
    }

    public static bool LoadForActiveSet(out bool trackMouseEnabled)
    {
        return LoadForSet(CharacterSetStore.GetSelectedSetId(), out trackMouseEnabled);
    }

    public static bool LoadForSet(string setId, out bool trackMouseEnabled)
    {
        // Set before any return, so every false result still leaves the caller holding the default
        // (true).
        trackMouseEnabled = DefaultTrackMouseEnabled;

        MigrateLegacyIfNeeded();

        string path = GetFilePath(setId);
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            string json = File.ReadAllText(path);
            var data = JsonUtility.FromJson<MouseTrackSettingsData>(json);
            if (data == null)
            {
                return false;
            }

            trackMouseEnabled = data.trackMouseEnabled;
            return true;
        }
        catch (Exception ex)
        {
            // Read or parse failures are logged and reported as false, with the out value left at
            // the default.
            Debug.LogWarning($"MouseTrackSettingsStore: 読み込みに失敗しました: {ex.Message}");
            return false;
        }
    }

    public static bool Load(out bool trackMouseEnabled)
    {
        return LoadForActiveSet(out trackMouseEnabled);
    }

    public static void SaveFactoryForSet(string setId)
    {
        SaveForSet(setId, DefaultTrackMouseEnabled);
    }

    public static void DeleteForSet(string setId)
    {
        // Removes only the given set's file; no migration runs, so a legacy file in the root
        // stays.
        DeleteFile(GetFilePath(setId));
    }

    public static void Clear()
    {
        // After this the next load for the active set returns false and the default.
        DeleteForSet(CharacterSetStore.GetSelectedSetId());
    }

    private static string GetFilePath(string setId)
    {
        return Path.Combine(
            Application.persistentDataPath,
            DirectoryName,
            SanitizeSetId(setId),
            FileName
        );
    }

    /// <summary>
    /// 旧形式（persistentDataPath 直下）を選択中の set へ移す。移行先が既にあれば旧ファイルを削除する。
    /// </summary>
    private static void MigrateLegacyIfNeeded()
    {
        string legacyPath = Path.Combine(Application.persistentDataPath, LegacyFileName);
        if (!File.Exists(legacyPath))
        {
            return;
        }

        string defaultPath = GetFilePath(CharacterSetStore.GetSelectedSetId());
        try
        {
            if (!File.Exists(defaultPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(defaultPath) ?? Application.persistentDataPath);
                File.Move(legacyPath, defaultPath);
                return;
            }

            File.Delete(legacyPath);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"MouseTrackSettingsStore: 以前の設定の移行に失敗しました: {ex.Message}");
        }
    }

    private static void DeleteFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"MouseTrackSettingsStore: 削除に失敗しました: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_' after trimming, so an id can't add separators or
    /// dots to the path. Example: " my set/../x " trims to "my set/../x" and becomes "mysetx".
    /// Null, blank or fully stripped ids map to "unknown", and ids differing only in stripped
    /// characters share one file.
    /// </summary>
    private static string SanitizeSetId(string setId)
    {
        if (string.IsNullOrWhiteSpace(setId))
        {
            return "unknown";
        }

        var builder = new StringBuilder(setId.Length);
        string trimmed = setId.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char ch = trimmed[i];
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
            {
                builder.Append(ch);
            }
        }

        return builder.Length > 0 ? builder.ToString() : "unknown";
    }
}
