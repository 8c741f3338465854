/*
 * Maps the twelve preset topic storage indices to labels, categories and colors; DisplayOrder
 * lists storage indices grouped by category for display. Each lookup checks bounds and returns a
 * fixed fallback for an index outside the arrays.
 */
using UnityEngine;

/// <summary>プリセット雑談ネタ（12種）の表示カテゴリと色。ストレージ順はサーバーのビットと一致。</summary>
public static class TalkTopicCatalog
{
    /// <summary>ネタ追加時は ProactiveAiSettingsStore.PresetTopicCount と Labels 数を揃える。</summary>
    public static int Count => Labels.Length;

    /// <summary>storageIndex 順のラベル表示（保存・API ビット順）。</summary>
    public static readonly string[] Labels =
    {
        "天気",           // 0
        "食べ物",         // 1
        "趣味",           // 2
        "ゲーム",         // 3
        "映画",           // 4
        "休日",           // 5
        "恋バナ",         // 6
        "最近の出来事",   // 7
        "旅行",           // 8
        "昔話",           // 9
        "ドラマ",         // 10
        "音楽",           // 11
    };

    /// <summary>表示順 → storageIndex（日常 / エンタメ / 趣味 / 生活）。</summary>
    public static readonly int[] DisplayOrder =
    {
        0, 5, 7,   // 日常
        4, 10, 11, // エンタメ
        3, 2, 1,   // 趣味
        8, 9, 6,   // 生活
    };

    /// <summary>
    /// Indexed by storage index in parallel with Labels; an entry missing here makes GetCategory
    /// fall back to Daily for that index.
    /// </summary>
    private static readonly Category[] CategoriesByIndex =
    {
        Category.Daily,       // 0 天気
        Category.Hobby,       // 1 食べ物
        Category.Hobby,       // 2 趣味
        Category.Hobby,       // 3 ゲーム
        Category.Entertainment, // 4 映画
        Category.Daily,       // 5 休日
        Category.Life,        // 6 恋バナ
        Category.Daily,       // 7 最近の出来事
        Category.Life,        // 8 旅行
        Category.Life,        // 9 昔話
        Category.Entertainment, // 10 ドラマ
        Category.Entertainment, // 11 音楽
    };

    /// <summary>
    /// All four colors are fully opaque.
    /// </summary>
    private static readonly Color ColorDaily = new Color(0.62f, 0.82f, 0.84f, 1f);
    private static readonly Color ColorEntertainment = new Color(0.62f, 0.76f, 0.92f, 1f);
    private static readonly Color ColorHobby = new Color(0.72f, 0.82f, 0.68f, 1f);
    private static readonly Color ColorLife = new Color(0.78f, 0.68f, 0.88f, 1f);

    public enum Category
    {
        Daily,
        Entertainment,
        Hobby,
        Life,
    }

    public static string GetLabel(int storageIndex)
    {
        // An index outside Labels gives an empty label instead of an exception.
        if (storageIndex < 0 || storageIndex >= Labels.Length)
        {
            return string.Empty;
        }

        return Labels[storageIndex];
    }

    public static Category GetCategory(int storageIndex)
    {
        if (storageIndex < 0 || storageIndex >= CategoriesByIndex.Length)
        {
            // An out-of-range index is reported as Daily rather than failing.
            return Category.Daily;
        }

        return CategoriesByIndex[storageIndex];
    }

    public static Color GetCategoryColor(int storageIndex)
    {
        // The color follows the category, so index 10 gives Entertainment's color and any
        // out-of-range index gives the Daily color.
        switch (GetCategory(storageIndex))
        {
            case Category.Entertainment:
                return ColorEntertainment;
            case Category.Hobby:
                return ColorHobby;
            case Category.Life:
                return ColorLife;
            default:
                return ColorDaily;
        }
    }
}
