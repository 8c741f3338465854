/*
 * Holds the talk panel's unsaved mode and two minute values, built from the stores or from
 * defaults. Minutes always pass through ClampMinutes, so they are whole numbers of at least 1, and
 * SameAs compares all three fields.
 */
using UnityEngine;

/// <summary>会話モードパネルの未確定編集値。</summary>
public struct TalkModeDraft
{
    /// <summary>下書きのモード。</summary>
    public SituationMode Mode;
    /// <summary>チャットモードの分数（整数・下限1）。</summary>
    public int ChatMinutes;
    /// <summary>作業モードの分数（整数・下限1）。</summary>
    public int WorkMinutes;

    /// <summary>ストアから下書きを生成する。</summary>
    public static TalkModeDraft FromStores()
    {
        CharacterSetStore.ReadActiveTalkSettings(
            out string savedMode,
            out _,
            out _,
            out float chatMin,
            out float workMin);
        // The mode from the active character set wins when it parses; otherwise the situation mode
        // store's value is used.
        SituationMode committedMode = SituationModeStore.Load();

        if (!string.IsNullOrWhiteSpace(savedMode)
            && SituationModeInfo.TryParseApiValue(savedMode, out SituationMode fromCharacter))
        {
            committedMode = fromCharacter;
        }

        return new TalkModeDraft
        {
            Mode = committedMode,
            ChatMinutes = ClampMinutes(chatMin),
            WorkMinutes = ClampMinutes(workMin),
        };
    }

    /// <summary>既定値。</summary>
    public static TalkModeDraft Defaults()
    {
        return new TalkModeDraft
        {
            Mode = SituationMode.Chat,
            ChatMinutes = ClampMinutes(ProactiveAiSettingsStore.DefaultChatInactivityMinutes),
            WorkMinutes = ClampMinutes(ProactiveAiSettingsStore.DefaultWorkSupportInactivityMinutes),
        };
    }

    /// <summary>分数を入力可能範囲に収める。</summary>
    public static int ClampMinutes(float minutes)
    {
        // Rounds to the nearest whole minute with a floor of 1, so 7.6 becomes 8 and 0.4 or any
        // negative becomes 1.
        return Mathf.Max(1, Mathf.RoundToInt(minutes));
    }

    /// <summary>入力文字列を分数に変換する。</summary>
    public static int ParseMinutes(string text, int fallback)
    {
        // Text that is not a whole number, such as an empty string or "2.5", gives the clamped
        // fallback; "0" gives 1.
        if (!int.TryParse(text, out int value))
        {
            return ClampMinutes(fallback);
        }

        return ClampMinutes(value);
    }

    /// <summary>下書きが committed と同一か。</summary>
    public bool SameAs(TalkModeDraft other)
    {
        return Mode == other.Mode
            && ChatMinutes == other.ChatMinutes
            && WorkMinutes == other.WorkMinutes;
    }
}
