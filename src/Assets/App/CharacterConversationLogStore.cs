/*
 * Saves and loads per-set conversation logs as JSON files under the app's persistent data folder.
 * Save turns entries into role and text records, and Load turns them back. A blank setId gives no
 * path, so every operation then does nothing. File errors are logged as warnings and never thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// セットごとの会話ログを persistentDataPath/conversation_logs/&lt;setId&gt;.json に保存・読み込みします。
/// </summary>
public static class CharacterConversationLogStore
{
    private const string DirectoryName = "conversation_logs";

    [Serializable]
    private class Entry
    {
        /// <summary>
        /// Stored as "user" or "ai".
        /// </summary>
        public string role;
        public string text;
    }

    [Serializable]
    private class Data
    {
        public List<Entry> entries = new List<Entry>();
    }

    public static void Save(string setId, IReadOnlyList<ConversationLogEntry> entries)
    {
        string path = GetFilePath(setId);
        if (path == null)
        {
            return;
        }

        var data = new Data();
        // A null list writes a file with an empty entries array.
        for (int i = 0; entries != null && i < entries.Count; i++)
        {
            // Every role other than User is written as "ai".
            data.entries.Add(new Entry { role = entries[i].Role == ConversationLogRole.User ? "user" : "ai", text = entries[i].Text });
        }

        try
        {
            // CreateDirectory does nothing when the folder already exists; WriteAllText then
            // replaces any earlier file.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonUtility.ToJson(data, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterConversationLogStore: 保存失敗 → " + e.Message);
        }
    }

    /// <summary>保存済みの会話ログ。無ければ空。</summary>
    public static List<ConversationLogEntry> Load(string setId)
    {
        var result = new List<ConversationLogEntry>();
        string path = GetFilePath(setId);
        try
        {
            if (path == null || !File.Exists(path))
            {
                return result;
            }

            var data = JsonUtility.FromJson<Data>(File.ReadAllText(path));
            // A null parse result is treated as an empty log.
            foreach (Entry entry in data?.entries ?? new List<Entry>())
            {
                // Any stored role other than exactly "user" loads as Ai.
                result.Add(new ConversationLogEntry(entry.role == "user" ? ConversationLogRole.User : ConversationLogRole.Ai, entry.text));
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterConversationLogStore: 読み込み失敗 → " + e.Message);
        }

        return result;
    }

    public static void Clear(string setId)
    {
        string path = GetFilePath(setId);
        try
        {
            if (path != null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterConversationLogStore: 削除失敗 → " + e.Message);
        }
    }

    private static string GetFilePath(string setId)
    {
        if (string.IsNullOrWhiteSpace(setId))
        {
            return null;
        }

        // Invalid file name characters are replaced by "_": " a/b " is trimmed to "a/b" and stored
        // as "a_b.json".
        string safeId = string.Join("_", setId.Trim().Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(Application.persistentDataPath, DirectoryName, safeId + ".json");
    }
}
