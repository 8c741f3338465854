/*
 * Saves and loads the proactive AI settings as one JSON document in Application.persistentDataPath
 * using JsonUtility. Save clamps both inactivity times to at least 0.1 minutes and writes the
 * inactivityMinutes field as 0. TryLoad sets every output to its default first and replaces them
 * only if the file exists and parses; for the chat time it prefers chatInactivityMinutes and falls
 * back to inactivityMinutes.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>設定サービスの「プロアクティブAI」を永続化する</summary>
public static class ProactiveAiSettingsStore
{
    private const string FileName = "proactive_ai_settings.json";
    /// <summary>
    /// Length of the default array; Save and TryLoad do not check saved arrays against it.
    /// </summary>
    public const int PresetTopicCount = 12;
    public const bool DefaultProactiveAiEnabled = true;
    public const float DefaultChatInactivityMinutes = 2f;
    public const float DefaultWorkSupportInactivityMinutes = 5f;

    [Serializable]
    private class Data
    {
        public bool proactiveAiEnabled;
        /// <summary>
        /// Save always writes 0 here; on load it is used only when chatInactivityMinutes is not
        /// positive.
        /// </summary>
        public float inactivityMinutes;
        public float chatInactivityMinutes;
        public float workSupportInactivityMinutes;
        public bool[] presetTopicEnabled;
        public string customTopicsText;
    }

    public static bool[] CreateDefaultPresetTopicEnabled()
    {
        bool[] values = new bool[PresetTopicCount];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = true;
        }

        return values;
    }

    /// <summary>
    /// Writes every default and an empty custom topic text, replacing any saved values.
    /// </summary>
    public static void SaveDefaults()
    {
        Save(
            DefaultProactiveAiEnabled,
            DefaultChatInactivityMinutes,
            DefaultWorkSupportInactivityMinutes,
            CreateDefaultPresetTopicEnabled(),
            string.Empty);
    }

    public static void Clear()
    {
        // A missing file is left alone, so Clear can be called more than once.
        string path = GetFilePath();
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static void Save(
        bool proactiveAiEnabled,
        float chatInactivityMinutes,
        float workSupportInactivityMinutes,
        bool[] presetTopicEnabled,
        string customTopicsText)
    {
        var data = new Data
        {
            proactiveAiEnabled = proactiveAiEnabled,
            chatInactivityMinutes = Mathf.Max(0.1f, chatInactivityMinutes),
            workSupportInactivityMinutes = Mathf.Max(0.1f, workSupportInactivityMinutes),
            inactivityMinutes = 0f,
            presetTopicEnabled = presetTopicEnabled ?? Array.Empty<bool>(),
            customTopicsText = customTopicsText ?? string.Empty
        };

        string path = GetFilePath();
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Overwrites the whole document on each save.
        File.WriteAllText(path, JsonUtility.ToJson(data));
    }

    public static bool TryLoad(
        out bool proactiveAiEnabled,
        out float chatInactivityMinutes,
        out float workSupportInactivityMinutes,
        out bool[] presetTopicEnabled,
        out string customTopicsText)
    {
        proactiveAiEnabled = DefaultProactiveAiEnabled;
        chatInactivityMinutes = DefaultChatInactivityMinutes;
        workSupportInactivityMinutes = DefaultWorkSupportInactivityMinutes;
        // Null tells the caller that no saved topic flags were read, so it must use its own
        // default.
        presetTopicEnabled = null;
        customTopicsText = string.Empty;

        string path = GetFilePath();
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            // JsonUtility leaves keys absent from the JSON at default values (false, 0, null),
            // which the resolver methods below treat as unset.
            Data data = JsonUtility.FromJson<Data>(File.ReadAllText(path));
            if (data == null)
            {
                return false;
            }

            proactiveAiEnabled = data.proactiveAiEnabled;
            chatInactivityMinutes = ResolveChatInactivityMinutes(data);
            workSupportInactivityMinutes = ResolveWorkSupportInactivityMinutes(data);
            // Returned as stored, with whatever length was saved.
            presetTopicEnabled = data.presetTopicEnabled;
            customTopicsText = data.customTopicsText ?? string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // Read and parse failures are logged and return false; the outputs keep the defaults
            // set above.
            Debug.LogWarning($"ProactiveAiSettingsStore: 読み込みに失敗しました: {ex.Message}");
            return false;
        }
    }

    private static float ResolveChatInactivityMinutes(Data data)
    {
        // Examples: chat 0 and inactivity 3 give 3; both 0 give the default 2; chat 0.05 is raised
        // to 0.1.
        if (data.chatInactivityMinutes > 0f)
        {
            return Mathf.Max(0.1f, data.chatInactivityMinutes);
        }

        if (data.inactivityMinutes > 0f)
        {
            return Mathf.Max(0.1f, data.inactivityMinutes);
        }

        return DefaultChatInactivityMinutes;
    }

    private static float ResolveWorkSupportInactivityMinutes(Data data)
    {
        // Unlike the chat time there is no second field to fall back on.
        if (data.workSupportInactivityMinutes > 0f)
        {
            return Mathf.Max(0.1f, data.workSupportInactivityMinutes);
        }

        return DefaultWorkSupportInactivityMinutes;
    }

    private static string GetFilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }
}
