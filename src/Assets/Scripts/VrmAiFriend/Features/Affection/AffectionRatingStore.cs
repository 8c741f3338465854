/*
 * Stores a 0–100 affection rating for each character set as a small JSON file under the persistent
 * data folder, and turns a rating into hearts, a tier name and prompt text. The parameterless
 * Load, Save, Clear and GetFilePath use the currently selected set id, while the ForSet variants
 * take an id that is sanitized into the file name. Load and Save first move any older single-file
 * rating into the selected set's file. The tier index equals the heart count, and all display and
 * prompt text comes from it.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// 好感度（0〜100）の永続化と、システムプロンプト用の追記テキスト生成。
/// </summary>
public readonly struct AffectionAdjustmentResult
{
    public bool RatingChanged { get; }
    public int NewRating { get; }
    public bool TierChanged { get; }
    public string TierGuidance { get; }

    public AffectionAdjustmentResult(
        bool ratingChanged,
        int newRating,
        bool tierChanged,
        string tierGuidance)
    {
        RatingChanged = ratingChanged;
        NewRating = newRating;
        TierChanged = tierChanged;
        TierGuidance = tierGuidance;
    }
}

public static class AffectionRatingStore
{
    private const string DirectoryName = "affection";
    private const string LegacyFileName = "affection_rating.json";

    public const int HeartSlotCount = 5;
    public const int TierCount = 6;
    public const int MinRating = 0;
    public const int MaxRating = 100;
    /// <summary>
    /// Ratings are clamped to MinRating..MaxRating on load, on save and in every tier lookup, so no
    /// stored or derived value leaves 0–100.
    /// </summary>
    public const int DefaultRating = 0;

    /// <summary>選択中の世界観セットの好感度を読み込み（0〜100）。</summary>
    public static int Load() => LoadForSet(CharacterSetStore.GetSelectedSetId());

    /// <summary>世界観セットIDごとの好感度を読み込む。</summary>
    public static int LoadForSet(string setId)
    {
        // Migration targets the selected set's file even when setId names another set.
        MigrateLegacyIfNeeded();
        string path = GetFilePathForSet(setId);
        if (!File.Exists(path)) return DefaultRating;

        try
        {
            Data data = JsonUtility.FromJson<Data>(File.ReadAllText(path));
            // JsonUtility leaves a missing rating field at 0, and a stored 150 comes back as 100.
            // Read or parse errors are logged and fall back to DefaultRating.
            return data != null ? Mathf.Clamp(data.rating, MinRating, MaxRating) : DefaultRating;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("AffectionRatingStore: 読み込みに失敗しました: " + ex.Message);
            return DefaultRating;
        }
    }

    /// <summary>選択中の世界観セットの好感度を保存。</summary>
    public static void Save(int rating) => SaveForSet(CharacterSetStore.GetSelectedSetId(), rating);

    /// <summary>世界観セットIDごとの好感度を保存する。</summary>
    public static void SaveForSet(string setId, int rating)
    {
        MigrateLegacyIfNeeded();
        var data = new Data { rating = Mathf.Clamp(rating, MinRating, MaxRating) };
        string path = GetFilePathForSet(setId);
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        // The file is overwritten whole with pretty-printed JSON. Write errors are not caught
        // here, so they reach the caller.
        File.WriteAllText(path, JsonUtility.ToJson(data, true));
    }

    /// <summary>選択中の世界観セットの好感度データを削除。</summary>
    public static void Clear() => ClearForSet(CharacterSetStore.GetSelectedSetId());

    /// <summary>世界観セットIDごとの好感度データを削除する。</summary>
    public static void ClearForSet(string setId) => DeleteFile(GetFilePathForSet(setId));

    /// <summary>指定した世界観セットの好感度データを削除する。</summary>
    public static void DeleteForSet(string setId) => ClearForSet(setId);

    /// <summary>選択中の世界観セットの保存ファイルパス。</summary>
    public static string GetFilePath() => GetFilePathForSet(CharacterSetStore.GetSelectedSetId());

    /// <summary>世界観セットIDごとの保存ファイルパス。</summary>
    public static string GetFilePathForSet(string setId)
        => Path.Combine(
            Application.persistentDataPath,
            DirectoryName,
            SanitizeSetId(setId) + ".json");

    /// <summary>
    /// 好感度から塗られるハートの数（0〜5）。
    /// 段階境界: 0〜9 / 10〜29 / 30〜49 / 50〜69 / 70〜89 / 90 以上。
    /// 0〜9 のときは 0 個、以降の段階ごとに 1 個ずつ増える。
    /// </summary>
    public static int GetFilledHeartCount(int rating)
    {
        // Example: 55 is not below 50 but is below 70, so it returns 3. A rating of -5 clamps to 0
        // and returns 0, and 100 returns 5.
        int clamped = Mathf.Clamp(rating, MinRating, MaxRating);
        if (clamped < 10) return 0;   // よそよそしい（0〜9 含む）
        if (clamped < 30) return 1;   // やや距離がある
        if (clamped < 50) return 2;  // 友人
        if (clamped < 70) return 3;  // 親しい
        if (clamped < 90) return 4;  // とても親しい
        return 5;                    // 大好き
    }

    /// <summary>0〜5、ハート塗り数と対応。</summary>
    public static int GetTierIndex(int rating)
    {
        return GetFilledHeartCount(rating);
    }

    public static string GetTierDisplayName(int rating)
    {
        return GetTierIndex(rating) switch
        {
            0 => "よそよそしい",
            1 => "やや距離がある",
            2 => "友人",
            3 => "親しい",
            4 => "とても親しい",
            _ => "大好き",
        };
    }

    public static string GetTierGuidance(int rating)
    {
        return GetTierIndex(rating) switch
        {
            0 => "0〜9: よそよそしく、距離を置いた態度で接する",
            1 => "10〜29: やや距離感があり、控えめに接する",
            2 => "30〜49: 普通の友人として自然に接する",
            3 => "50〜69: 親しみを込め、好意を示して接する",
            4 => "70〜89: とても親しく、温かく寄り添って接する",
            _ => "90〜100: 大好き、愛している気持ちを率直に表現する",
        };
    }

    /// <summary>システムプロンプト末尾に追記する文字列。</summary>
    public static string BuildSystemInstructionAppendix(int rating)
    {
        rating = Mathf.Clamp(rating, MinRating, MaxRating);
        var sb = new StringBuilder(512);
        sb.AppendLine();
        sb.AppendLine("# ユーザーへの好感度（動的・現在値）");
        sb.AppendLine($"- 現在の好感度: {rating} / {MaxRating}");
        // All six guidance lines are listed, not just the current one, so the model sees the whole
        // scale next to the current value.
        for (int tier = 0; tier < TierCount; tier++)
        {
            int representative = GetTierRepresentativeRating(tier);
            sb.AppendLine($"- {GetTierGuidance(representative)}");
        }

        sb.AppendLine("- 上記の現在値に合わせて、口調・呼び方・感情表現の濃さを調整すること");
        sb.AppendLine(
            "- 会話中に好感度の段階が変わった場合、set_expression の tool response に affection_guidance が届く");
        return sb.ToString();
    }

    private static int GetTierRepresentativeRating(int tierIndex)
    {
        // Each value is the lowest rating of its tier, so it maps back to the same tier. For
        // example, tier 2 gives 30, and GetFilledHeartCount(30) is 2.
        return tierIndex switch
        {
            0 => 0,
            1 => 10,
            2 => 30,
            3 => 50,
            4 => 70,
            _ => 90,
        };
    }

    [Serializable]
    private class Data
    {
        /// <summary>
        /// The field name must match the JSON key, since JsonUtility maps public fields by name.
        /// </summary>
        public int rating;
    }

    private static void MigrateLegacyIfNeeded()
    {
        string legacyPath = Path.Combine(Application.persistentDataPath, LegacyFileName);
        if (!File.Exists(legacyPath)) return;

        string newPath = GetFilePathForSet(CharacterSetStore.GetSelectedSetId());
        try
        {
            // If the selected set already has its own file, the legacy file is deleted, not
            // merged, so the set's own value wins.
            if (!File.Exists(newPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newPath) ?? Application.persistentDataPath);
                File.Move(legacyPath, newPath);
            }
            else
            {
                File.Delete(legacyPath);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("AffectionRatingStore: 以前の好感度データの移行に失敗しました: " + ex.Message);
        }
    }

    private static void DeleteFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("AffectionRatingStore: 削除に失敗しました: " + ex.Message);
        }
    }

    private static string SanitizeSetId(string setId)
    {
        if (string.IsNullOrWhiteSpace(setId)) return "unknown";
        var sb = new StringBuilder(setId.Length);
        string trimmed = setId.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            // Keeps letters of any script, digits, hyphen and underscore, so "my set/1" becomes
            // "myset1". An id left empty after filtering, such as "///", becomes "unknown", as
            // does a blank id.
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                sb.Append(c);
        }

        return sb.Length > 0 ? sb.ToString() : "unknown";
    }
}
