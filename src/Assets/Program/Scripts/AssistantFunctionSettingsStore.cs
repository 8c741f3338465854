/*
 * Keeps on/off flags for the AI functions as a bool array indexed by the AssistantFunctionFeature
 * value, read and written through CharacterSetStore's active feature list. NormalizeFeatures turns
 * any saved array into exactly FeatureCount entries. TryConsumeLegacyFeatures moves an older
 * single settings file into that array form and then deletes the file. IsEnabled treats indexes
 * outside the list as enabled, and SetEnabled saves only when a flag actually changes.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// AI 機能/UI 設定メニューの永続化。
/// </summary>
public static class AssistantFunctionSettingsStore
{
    public const bool DefaultEnabled = true;
    /// <summary>
    /// Length of every normalized feature array; NormalizeFeatures treats index 14 as the last
    /// slot.
    /// </summary>
    public const int FeatureCount = 15;

    private const string LegacyFileName = "assistant_function_settings.json";

    public static bool[] CreateDefaultFeatures()
    {
        var arr = new bool[FeatureCount];
        for (var i = 0; i < arr.Length; i++)
        {
            // Every feature starts enabled.
            arr[i] = true;
        }
        return arr;
    }

    public static bool[] NormalizeFeatures(bool[] source)
    {
        var result = CreateDefaultFeatures();
        // Null or empty input yields all true.
        if (source == null || source.Length == 0)
        {
            return result;
        }

        // Entries beyond FeatureCount are dropped, and missing ones stay true except slot 14,
        // which the next step sets.
        var copyLength = Math.Min(source.Length, result.Length);
        for (var i = 0; i < copyLength; i++)
        {
            result[i] = source[i];
        }

        // 保存に末尾の項目が無い場合は先頭の設定値を引き継ぐ。
        const int lastFeatureIndex = 14;
        // For example, a saved 14-entry array whose first flag is false also yields false at index
        // 14.
        if (source.Length <= lastFeatureIndex)
        {
            result[lastFeatureIndex] = result[0];
        }

        return result;
    }

    public static bool IsEnabled(AssistantFunctionFeature feature)
    {
        // The active list may be shorter than FeatureCount, and an index outside it counts as
        // enabled.
        var list = CharacterSetStore.GetActiveFunctionFeatures();
        var index = (int)feature;
        if (index < 0 || index >= list.Length)
        {
            return true;
        }
        return list[index];
    }

    public static void SetEnabled(AssistantFunctionFeature feature, bool enabled)
    {
        var index = (int)feature;
        // Out-of-range values are ignored without saving.
        if (index < 0 || index >= FeatureCount)
        {
            return;
        }

        var list = CharacterSetStore.GetActiveFunctionFeatures();
        // An unchanged value returns early, so no write happens.
        if (list[index] == enabled)
        {
            return;
        }

        list[index] = enabled;
        // Writes the whole list back, not just the changed flag.
        CharacterSetStore.SaveSelectedFunctionFeatures(list);
    }

    /// <summary>
    /// 旧形式の永続化を消す。
    /// </summary>
    public static void Clear()
    {
        DeleteLegacyFile();
    }

    /// <summary>
    /// 旧設定を読み、読み込み後に必ず旧ファイルを削除する。
    /// 移行できなかった破損ファイルは中身を信用せず削除する。
    /// </summary>
    public static bool TryConsumeLegacyFeatures(out bool[] features)
    {
        features = null;
        // The old file lives beside the other settings in Application.persistentDataPath.
        var path = Path.Combine(Application.persistentDataPath, LegacyFileName);
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(path);
            var data = JsonUtility.FromJson<LegacyData>(json);
            if (data == null)
            {
                // A null parse result still deletes the file, so migration is not retried.
                DeleteLegacyFile();
                return false;
            }

            // 復元後の件数は常に FeatureCount 件。旧設定に無い項目は既定値（true）のまま。
            features = CreateDefaultFeatures();
            features[(int)AssistantFunctionFeature.WebSearch] = data.webSearch;
            features[(int)AssistantFunctionFeature.News] = data.news;
            features[(int)AssistantFunctionFeature.Weather] = data.weather;
            features[(int)AssistantFunctionFeature.Expression] = data.expression;
            features[(int)AssistantFunctionFeature.SituationMode] = data.situationMode;
            features[(int)AssistantFunctionFeature.Mute] = data.mute;
            features[(int)AssistantFunctionFeature.VoicePitch] = data.voicePitch;
            // Deleted after the copy, so a second call finds no file and returns false.
            DeleteLegacyFile();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("AssistantFunctionSettingsStore: レガシー読み込み失敗: " + e.Message);
            DeleteLegacyFile();
            return false;
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so neither Clear nor the migration throws because of
    /// deletion.
    /// </summary>
    private static void DeleteLegacyFile()
    {
        try
        {
            var path = Path.Combine(Application.persistentDataPath, LegacyFileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("AssistantFunctionSettingsStore: レガシー削除失敗: " + e.Message);
        }
    }

    [Serializable]
    private class LegacyData
    {
        public bool webSearch = true;
        public bool news = true;
        public bool weather = true;
        public bool expression = true;
        public bool situationMode = true;
        public bool mute = true;
        public bool voicePitch = true;
    }
}
