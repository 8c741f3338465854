/*
 * Saves and loads the current character settings as JSON in the persistent data folder. The system
 * instruction is also kept in system_instruction.txt, which wins over the JSON copy when read.
 * TryLoad first seeds a missing config from the selected character set, then reads it; an
 * unreadable or absent file yields the defaults and false. Write and TryRead both normalize names,
 * clamp the age to 1–99 and replace nulls. A separate backup file holds the builtin-default
 * settings through SaveBuiltinBackup, TryLoadBuiltinBackup and ClearBuiltinBackup. Read, write and
 * delete errors are caught and logged as warnings.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// 現在のキャラ設定（名前・性別・年齢・その他の指示・性格）と system_instruction.txt の永続化。
/// アイ（builtin-default）の設定は別ファイルにバックアップします。
/// </summary>
public static class CharacterConfigStore
{
    private const string FileName = "character_config.json";
    private const string BuiltinBackupFileName = "character_config_builtin.json";
    private const string SystemInstructionFileName = "system_instruction.txt";
    /// <summary>
    /// Relative to StreamingAssets; used as the source for the defaults and for the first-run copy.
    /// </summary>
    private const string BundledSystemInstructionRelativePath = "VrmAiFriend/system_instruction.txt";
    private const string UnsetName = "未設定";
    private const string DefaultAiGender = "女性";
    private const int DefaultAiAge = 17;

    /// <summary>性格パラメータ（各 1〜5、既定 3）。</summary>
    [Serializable]
    public class PersonalityData
    {
        /// <summary>
        /// Not clamped on read or write; NormalizePersonalityStage is the clamp available for the
        /// 1–5 range.
        /// </summary>
        public int kindness = 3;
        public int politeness = 3;
        public int initiative = 3;
        public int honesty = 3;
        public int humor = 3;
        public int mental = 3;
        public int thinking = 3;
    }

    /// <summary>
    /// JSON shape of both config files; JsonUtility reads and writes these public fields.
    /// </summary>
    [Serializable]
    private class Data
    {
        public string userName = UnsetName;
        public string aiName = UnsetName;
        public string aiGender = DefaultAiGender;
        public int aiAge = DefaultAiAge;
        public string otherInstructions = string.Empty;
        public PersonalityData personality = new PersonalityData();
        public string systemInstruction = string.Empty;
    }

    /// <summary>
    /// 保存済み設定を読みます。まだ無ければ選択中のセットの設定を現在の設定として保存します。
    /// 読めなければ既定値を返して false。system_instruction はファイルを優先します。
    /// </summary>
    public static bool TryLoad(out string userName, out string aiName, out string aiGender, out int aiAge, out string otherInstructions, out PersonalityData personality, out string systemInstruction)
    {
        string configPath = Path.Combine(Application.persistentDataPath, FileName);
        // Seeds a first-run config from the selected set. When no config exists and no set is
        // found, TryRead below returns the defaults and false.
        if (!File.Exists(configPath) && CharacterSetStore.TryGetSet(CharacterSetStore.GetSelectedSetId(), out CharacterSetStore.CharacterSet set) && set != null)
        {
            Write(FileName, set.userName, set.aiName, set.aiGender, set.aiAge, set.otherInstructions, set.personality, set.systemInstruction);
            // An existing system_instruction.txt is kept, so seeding never overwrites it.
            if (!File.Exists(GetSystemInstructionFilePath()))
            {
                WriteSystemInstruction(set.systemInstruction);
            }
        }

        // ok reflects only the JSON file; the text file below may still replace systemInstruction
        // even when ok is false.
        bool ok = TryRead(configPath, out userName, out aiName, out aiGender, out aiAge, out otherInstructions, out personality, out systemInstruction);
        string path = GetSystemInstructionFilePath();
        if (File.Exists(path))
        {
            // The text file wins over the JSON field, even when reading it fails and
            // ReadTextOrEmpty returns empty text.
            systemInstruction = ReadTextOrEmpty(path);
        }

        return ok;
    }

    /// <summary>現在の設定を保存し、system_instruction.txt も書き換えます。</summary>
    public static void Save(string userName, string aiName, string aiGender, int aiAge, string otherInstructions, PersonalityData personality, string systemInstruction)
    {
        // Both copies are written, so the next TryLoad gets the same instruction from either
        // source.
        Write(FileName, userName, aiName, aiGender, aiAge, otherInstructions, personality, systemInstruction);
        WriteSystemInstruction(systemInstruction);
    }

    /// <summary>アイ（builtin-default）の設定をバックアップします。</summary>
    public static void SaveBuiltinBackup(string userName, string aiName, string aiGender, int aiAge, string otherInstructions, PersonalityData personality, string systemInstruction)
    {
        // Writes only the JSON backup and leaves system_instruction.txt unchanged.
        Write(BuiltinBackupFileName, userName, aiName, aiGender, aiAge, otherInstructions, personality, systemInstruction);
    }

    /// <summary>アイのバックアップを読みます。無ければ既定値を返して false。</summary>
    public static bool TryLoadBuiltinBackup(out string userName, out string aiName, out string aiGender, out int aiAge, out string otherInstructions, out PersonalityData personality, out string systemInstruction)
    {
        return TryRead(Path.Combine(Application.persistentDataPath, BuiltinBackupFileName), out userName, out aiName, out aiGender, out aiAge, out otherInstructions, out personality, out systemInstruction);
    }

    public static void ClearBuiltinBackup()
    {
        string path = Path.Combine(Application.persistentDataPath, BuiltinBackupFileName);
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterConfigStore: バックアップ削除失敗 → " + e.Message);
        }
    }

    /// <summary>既定値（名前未設定・女性・17 歳・性格すべて 3・同梱の指示文）。</summary>
    public static void ApplyDefaults(out string userName, out string aiName, out string aiGender, out int aiAge, out string otherInstructions, out PersonalityData personality, out string systemInstruction)
    {
        userName = UnsetName;
        aiName = UnsetName;
        aiGender = DefaultAiGender;
        aiAge = DefaultAiAge;
        otherInstructions = string.Empty;
        personality = CreateDefaultPersonality();
        // Empty text when the bundled file is missing or unreadable.
        systemInstruction = ReadTextOrEmpty(Path.Combine(Application.streamingAssetsPath, BundledSystemInstructionRelativePath));
    }

    public static PersonalityData CreateDefaultPersonality()
    {
        return new PersonalityData();
    }

    /// <summary>性格の段階を 1〜5 に収めます。</summary>
    public static int NormalizePersonalityStage(int value)
    {
        // For example, 0 becomes 1 and 7 becomes 5.
        return Mathf.Clamp(value, 1, 5);
    }

    public static void WriteSystemInstruction(string systemInstruction)
    {
        try
        {
            // A null instruction is written as an empty file.
            File.WriteAllText(GetSystemInstructionFilePath(), systemInstruction ?? string.Empty);
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterConfigStore: system_instruction 保存失敗 → " + e.Message);
        }
    }

    /// <summary>system_instruction.txt が無ければ StreamingAssets の同梱版をコピーします。</summary>
    public static void EnsureBundledSystemInstructionIfMissing()
    {
        string path = GetSystemInstructionFilePath();
        string bundled = Path.Combine(Application.streamingAssetsPath, BundledSystemInstructionRelativePath);
        // Does nothing when a user copy already exists or nothing is bundled, so File.Copy, which
        // does not overwrite, is reached only when the target was absent.
        if (File.Exists(path) || !File.Exists(bundled))
        {
            return;
        }

        try
        {
            File.Copy(bundled, path);
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterConfigStore: 同梱 system_instruction のコピー失敗 → " + e.Message);
        }
    }

    public static string GetSystemInstructionFilePath()
    {
        return Path.Combine(Application.persistentDataPath, SystemInstructionFileName);
    }

    /// <summary>空欄は「未設定」、それ以外は前後の空白を除きます。</summary>
    public static string NormalizeUserName(string userName)
    {
        return string.IsNullOrWhiteSpace(userName) ? UnsetName : userName.Trim();
    }

    /// <summary>空欄は「未設定」、それ以外は前後の空白を除きます。</summary>
    public static string NormalizeAiName(string aiName)
    {
        return string.IsNullOrWhiteSpace(aiName) ? UnsetName : aiName.Trim();
    }

    public static bool IsNameUnset(string name)
    {
        // True for blank names and for the placeholder text itself, ignoring surrounding spaces.
        return string.IsNullOrWhiteSpace(name) || name.Trim() == UnsetName;
    }

    private static bool TryRead(string path, out string userName, out string aiName, out string aiGender, out int aiAge, out string otherInstructions, out PersonalityData personality, out string systemInstruction)
    {
        Data data = null;
        try
        {
            if (File.Exists(path))
            {
                // A malformed file is caught below and leaves data null, the same as a missing
                // file.
                data = JsonUtility.FromJson<Data>(File.ReadAllText(path));
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterConfigStore: 読み込み失敗 → " + e.Message);
        }

        if (data == null)
        {
            ApplyDefaults(out userName, out aiName, out aiGender, out aiAge, out otherInstructions, out personality, out systemInstruction);
            return false;
        }

        userName = NormalizeUserName(data.userName);
        aiName = NormalizeAiName(data.aiName);
        // A blank gender falls back to the default, and the age is clamped: 0 reads as 1 and 150
        // as 99.
        aiGender = string.IsNullOrWhiteSpace(data.aiGender) ? DefaultAiGender : data.aiGender;
        aiAge = Mathf.Clamp(data.aiAge, 1, 99);
        otherInstructions = data.otherInstructions ?? string.Empty;
        // A null personality or systemInstruction is replaced rather than passed through.
        personality = data.personality ?? CreateDefaultPersonality();
        systemInstruction = data.systemInstruction ?? string.Empty;
        return true;
    }

    private static void Write(string fileName, string userName, string aiName, string aiGender, int aiAge, string otherInstructions, PersonalityData personality, string systemInstruction)
    {
        // Names pass through the same normalizers as on read, so a blank name is stored as the
        // placeholder; the age is clamped to 1–99 before saving.
        var data = new Data
        {
            userName = NormalizeUserName(userName),
            aiName = NormalizeAiName(aiName),
            aiGender = aiGender ?? DefaultAiGender,
            aiAge = Mathf.Clamp(aiAge, 1, 99),
            otherInstructions = otherInstructions ?? string.Empty,
            personality = personality ?? CreateDefaultPersonality(),
            systemInstruction = systemInstruction ?? string.Empty,
        };
        try
        {
            // Pretty-printed JSON; each save replaces the whole file.
            File.WriteAllText(Path.Combine(Application.persistentDataPath, fileName), JsonUtility.ToJson(data, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterConfigStore: 保存失敗 → " + e.Message);
        }
    }

    private static string ReadTextOrEmpty(string path)
    {
        try
        {
            // A missing file and a read error both yield empty text, so callers cannot tell them
            // apart from an empty file.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterConfigStore: 読み込み失敗 → " + e.Message);
            return string.Empty;
        }
    }
}
