/*
 * Maps each AssistantFunctionFeature to its Japanese menu label, to one of four categories, and to
 * that category's tint, and fixes the order in which features appear in the menu. GetCategoryColor
 * goes through GetCategory, so moving a feature to another category also changes its color. Values
 * without a case get an empty label and the Utility category.
 */
using UnityEngine;

/// <summary>
/// 機能の表示名とカテゴリ定義。
/// </summary>
public static class AssistantFunctionFeatureCatalog
{
    public enum Category
    {
        Info,
        Reaction,
        Voice,
        Utility,
    }

    /// <summary>
    /// RGBA values in the 0..1 range with full alpha; muted pastels, one per category.
    /// </summary>
    private static readonly Color ColorInfo = new Color(0.62f, 0.82f, 0.84f, 1f);
    private static readonly Color ColorReaction = new Color(0.78f, 0.68f, 0.88f, 1f);
    private static readonly Color ColorVoice = new Color(0.62f, 0.76f, 0.92f, 1f);
    private static readonly Color ColorUtility = new Color(0.72f, 0.82f, 0.68f, 1f);

    /// <summary>
    /// Returns the text shown for a feature in the settings menu.
    /// </summary>
    public static string GetLabel(AssistantFunctionFeature feature)
    {
        switch (feature)
        {
            case AssistantFunctionFeature.WebSearch:
                return "調べる";
            case AssistantFunctionFeature.BrowserOpen:
                return "開く";
            case AssistantFunctionFeature.News:
                return "ニュース";
            case AssistantFunctionFeature.Weather:
                return "天気";
            case AssistantFunctionFeature.Expression:
                return "表情";
            case AssistantFunctionFeature.SituationMode:
                return "モード";
            case AssistantFunctionFeature.Pose:
                return "ポーズ";
            case AssistantFunctionFeature.Dance:
                return "ダンス";
            case AssistantFunctionFeature.Mute:
                return "ミュート";
            case AssistantFunctionFeature.VoicePitch:
                return "ピッチ";
            case AssistantFunctionFeature.Timer:
                return "タイマー";
            case AssistantFunctionFeature.Alarm:
                return "アラーム";
            case AssistantFunctionFeature.Todo:
                return "ToDo";
            case AssistantFunctionFeature.LaunchApp:
                return "アプリを開く";
            // A feature with no case here, including any added later, shows an empty label until
            // one is written.
            default:
                return string.Empty;
        }
    }

    public static Category GetCategory(AssistantFunctionFeature feature)
    {
        switch (feature)
        {
            // Info groups features that fetch or open outside content.
            case AssistantFunctionFeature.WebSearch:
            case AssistantFunctionFeature.News:
            case AssistantFunctionFeature.Weather:
            case AssistantFunctionFeature.BrowserOpen:
                return Category.Info;
            case AssistantFunctionFeature.Expression:
            case AssistantFunctionFeature.SituationMode:
            case AssistantFunctionFeature.Pose:
            case AssistantFunctionFeature.Dance:
                return Category.Reaction;
            case AssistantFunctionFeature.Mute:
            case AssistantFunctionFeature.VoicePitch:
                return Category.Voice;
            default:
                return Category.Utility;
        }
    }

    public static Color GetCategoryColor(AssistantFunctionFeature feature)
    {
        // The switch is on the category rather than the feature, so adding a feature only needs a
        // GetCategory entry to get a color.
        switch (GetCategory(feature))
        {
            case Category.Reaction:
                return ColorReaction;
            case Category.Voice:
                return ColorVoice;
            case Category.Utility:
                return ColorUtility;
            // Category.Info has no case of its own and reaches ColorInfo through this default
            // branch.
            default:
                return ColorInfo;
        }
    }

    /// <summary>
    /// メニュー表示順（追加時もここに追記する）。
    /// </summary>
    public static readonly AssistantFunctionFeature[] DisplayOrder =
    {
        AssistantFunctionFeature.WebSearch,
        AssistantFunctionFeature.BrowserOpen,
        AssistantFunctionFeature.News,
        AssistantFunctionFeature.Weather,
        AssistantFunctionFeature.Expression,
        AssistantFunctionFeature.SituationMode,
        AssistantFunctionFeature.Pose,
        AssistantFunctionFeature.Dance,
        AssistantFunctionFeature.Mute,
        AssistantFunctionFeature.Timer,
        AssistantFunctionFeature.Alarm,
        AssistantFunctionFeature.Todo,
        AssistantFunctionFeature.LaunchApp,
    };
}
