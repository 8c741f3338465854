/*
 * Defines the fifteen tiles of the character settings grid, five groups of three. Each tile has a
 * label, a group, a screen ID and an action kind. Caption helpers shorten labels to fit a tile,
 * and two color classes give each tile an accent: a light palette for macOS and a dark-background
 * palette for iOS. Both color classes pick the color the same way, from the item's action kind
 * first, then its screen ID, and otherwise its group.
 */
using System;
using UnityEngine;

/// <summary>
/// キャラ設定グリッドの項目（15 マス、5 グループ）。
/// </summary>
public readonly struct CharacterSettingsGridItem
{
    public readonly string Label;
    public readonly CharacterSettingsGridGroup Group;
    /// <summary>遷移先の画面 ID。</summary>
    public readonly string ScreenId;
    public readonly CharacterSettingsGridActionKind ActionKind;

    public CharacterSettingsGridItem(
        string label,
        CharacterSettingsGridGroup group,
        string screenId,
        CharacterSettingsGridActionKind actionKind = CharacterSettingsGridActionKind.Navigate)
    {
        // Null label and screen ID become empty strings, so ScreenId comparisons in the color
        // classes never see null from this constructor.
        Label = label ?? string.Empty;
        Group = group;
        ScreenId = screenId ?? string.Empty;
        ActionKind = actionKind;
    }
}

public static class CharacterSettingsGridCatalog
{
    /// <summary>
    /// Screen IDs used as the ScreenId of Items. The color classes compare ScreenPosition against
    /// item.ScreenId to give that tile its own color.
    /// </summary>
    public const string ScreenBasics = "Basics";
    public const string ScreenPersonality = "Personality";
    public const string ScreenSystemPrompt = "SystemPrompt";
    public const string ScreenModel = "Model";
    public const string ScreenVoice = "Voice";
    public const string ScreenBackground = "Background";
    public const string ScreenTalkMode = "TalkMode";
    public const string ScreenTalkTopics = "TalkTopics";
    public const string ScreenFeatures = "Features";
    public const string ScreenEmotion = "Emotion";
    public const string ScreenMemory = "Memory";
    public const string ScreenTodo = "Todo";
    public const string ScreenConversationLog = "ConversationLog";
    public const string ScreenPosition = "Position";
    public const string ScreenResetFactory = "ResetFactory";

    /// <summary>
    /// maxLength must be zero or more: for a non-empty label, a negative value reaches Substring
    /// with a negative length, which throws. Length counts UTF-16 code units, not displayed glyphs.
    /// </summary>
    public static string TruncateLabel(string label, int maxLength = 6)
    {
        if (string.IsNullOrEmpty(label)) return string.Empty;
        // Example: an 8-character label with the default 6 keeps its first 6 characters, while the
        // 5-character "初期に戻す" is returned unchanged.
        if (label.Length > maxLength) return label.Substring(0, maxLength);
        return label;
    }

    /// <summary>グリッドマス表示用（「会話モード」のみ「会話」と「モード」の 2 行に分ける）。</summary>
    public static string FormatGridCaption(string label, int maxLength = 6)
    {
        // The exact-match check runs before truncation, so this label always becomes two lines
        // whatever maxLength is.
        if (label == "会話モード")
        {
            return "会話\nモード";
        }

        return TruncateLabel(label, maxLength);
    }

    /// <summary>
    /// Order is group by group, three per group. Every tile uses the Navigate default except the
    /// last, which carries ResetFactory.
    /// </summary>
    public static readonly CharacterSettingsGridItem[] Items =
    {
        // プロフィール
        new("基本設定", CharacterSettingsGridGroup.Profile, ScreenBasics),
        new("性格", CharacterSettingsGridGroup.Profile, ScreenPersonality),
        new("指示文", CharacterSettingsGridGroup.Profile, ScreenSystemPrompt),

        // 見え方
        new("モデル", CharacterSettingsGridGroup.Appearance, ScreenModel),
        new("音声", CharacterSettingsGridGroup.Appearance, ScreenVoice),
        new("背景", CharacterSettingsGridGroup.Appearance, ScreenBackground),

        // 会話
        new("会話モード", CharacterSettingsGridGroup.Talk, ScreenTalkMode),
        new("話題", CharacterSettingsGridGroup.Talk, ScreenTalkTopics),
        new("機能", CharacterSettingsGridGroup.Talk, ScreenFeatures),

        // こころ
        new("好感度", CharacterSettingsGridGroup.Mind, ScreenEmotion),
        new("記憶", CharacterSettingsGridGroup.Mind, ScreenMemory),
        new("ToDo", CharacterSettingsGridGroup.Mind, ScreenTodo),

        // ユーティリティ
        new("会話ログ", CharacterSettingsGridGroup.Utility, ScreenConversationLog),
        new("位置", CharacterSettingsGridGroup.Utility, ScreenPosition),
        new("初期に戻す", CharacterSettingsGridGroup.Utility, ScreenResetFactory, CharacterSettingsGridActionKind.ResetFactory),
    };
}

/// <summary>
/// macOS 向けのマス強調色。
/// </summary>
public static class CharacterSettingsGridColorsMac
{
    /// <summary>
    /// Light pastel colors, one per group. Any group value outside the five falls to the neutral
    /// grey of the default arm.
    /// </summary>
    public static Color GetGroupColor(CharacterSettingsGridGroup group)
    {
        return group switch
        {
            CharacterSettingsGridGroup.Profile => new Color(0.62f, 0.82f, 0.84f, 1f),
            CharacterSettingsGridGroup.Appearance => new Color(0.92f, 0.78f, 0.62f, 1f),
            CharacterSettingsGridGroup.Talk => new Color(0.62f, 0.76f, 0.92f, 1f),
            CharacterSettingsGridGroup.Mind => new Color(0.78f, 0.68f, 0.88f, 1f),
            CharacterSettingsGridGroup.Utility => new Color(0.72f, 0.82f, 0.68f, 1f),
            _ => new Color(0.78f, 0.8f, 0.82f, 1f),
        };
    }

    /// <summary>
    /// The action kind is checked before the screen ID, so a ResetFactory tile keeps its reset
    /// color even if its screen were Position. Items of any group may be passed, and non-special
    /// items just get their group color.
    /// </summary>
    public static Color GetUtilityItemColor(CharacterSettingsGridItem item)
    {
        if (item.ActionKind == CharacterSettingsGridActionKind.ResetFactory)
        {
            return new Color(0.92f, 0.68f, 0.72f, 1f);
        }

        if (item.ScreenId == CharacterSettingsGridCatalog.ScreenPosition)
        {
            return new Color(0.88f, 0.72f, 0.72f, 1f);
        }

        return GetGroupColor(item.Group);
    }
}

/// <summary>
/// iOS 向けのマス強調色（暗背景向けの配色）。
/// </summary>
public static class CharacterSettingsGridColorsIos
{
    /// <summary>
    /// Darker versions of the same five group colors, with a near-black default for unknown groups.
    /// </summary>
    public static Color GetGroupColor(CharacterSettingsGridGroup group)
    {
        return group switch
        {
            CharacterSettingsGridGroup.Profile => new Color(0.14f, 0.34f, 0.38f, 1f),
            CharacterSettingsGridGroup.Appearance => new Color(0.38f, 0.28f, 0.14f, 1f),
            CharacterSettingsGridGroup.Talk => new Color(0.14f, 0.26f, 0.48f, 1f),
            CharacterSettingsGridGroup.Mind => new Color(0.32f, 0.18f, 0.44f, 1f),
            CharacterSettingsGridGroup.Utility => new Color(0.16f, 0.3f, 0.4f, 1f),
            _ => new Color(0.18f, 0.18f, 0.2f, 1f),
        };
    }

    /// <summary>
    /// Same precedence as the macOS version (reset first, then Position, then group), so both
    /// platforms single out the same tiles.
    /// </summary>
    public static Color GetUtilityItemColor(CharacterSettingsGridItem item)
    {
        if (item.ActionKind == CharacterSettingsGridActionKind.ResetFactory)
        {
            return new Color(0.62f, 0.18f, 0.22f, 1f);
        }

        if (item.ScreenId == CharacterSettingsGridCatalog.ScreenPosition)
        {
            return new Color(0.48f, 0.28f, 0.28f, 1f);
        }

        return GetGroupColor(item.Group);
    }
}
