/*
 * Keeps two Hub model ids side by side in one JSON file. Each save reads the whole file, changes
 * one field and writes both fields back, so setting one id leaves the other as it was. Saved ids
 * are trimmed, and null or clearing is stored as an empty string, which the loaders report as
 * null. A missing or unreadable file reads as empty fields, and write errors are only logged.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// 選択中の VRoid Hub モデル id と、アイ（builtin-default）用のバックアップ id を hub_vrm_selection.json に保存します。
/// </summary>
public static class HubVrmSelectionStore
{
    private const string FileName = "hub_vrm_selection.json";

    /// <summary>
    /// Marked serializable with public fields so that JsonUtility can read and write it.
    /// </summary>
    [Serializable]
    private class Data
    {
        public string hubModelId = string.Empty;
        public string builtinBackupHubModelId = string.Empty;
    }

    /// <summary>保存済みの Hub モデル id。無ければ null。</summary>
    public static string LoadHubModelId() => NullIfEmpty(Load().hubModelId);

    /// <summary>アイ用にバックアップした Hub モデル id。無ければ null。</summary>
    public static string LoadBuiltinBackupHubModelId() => NullIfEmpty(Load().builtinBackupHubModelId);

    public static void Save(string hubModelId)
    {
        var data = Load();
        data.hubModelId = hubModelId?.Trim() ?? string.Empty;
        Write(data);
    }

    public static void SaveBuiltinBackup(string hubModelId)
    {
        var data = Load();
        data.builtinBackupHubModelId = hubModelId?.Trim() ?? string.Empty;
        Write(data);
    }

    public static void Clear() => Save(null);

    public static void ClearBuiltinBackup() => SaveBuiltinBackup(null);

    private static Data Load()
    {
        string path = GetFilePath();
        try
        {
            if (File.Exists(path))
            {
                // FromJson can return null, so a fresh Data is used instead. Fields absent from
                // the file keep their empty-string defaults.
                return JsonUtility.FromJson<Data>(File.ReadAllText(path)) ?? new Data();
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("HubVrmSelectionStore: 読み込み失敗 → " + e.Message);
        }

        return new Data();
    }

    private static void Write(Data data)
    {
        try
        {
            File.WriteAllText(GetFilePath(), JsonUtility.ToJson(data, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning("HubVrmSelectionStore: 保存失敗 → " + e.Message);
        }
    }

    private static string NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string GetFilePath() => Path.Combine(Application.persistentDataPath, FileName);
}
