/*
 * Maps each SituationMode to its Japanese display name, button caption, theme color, hint and
 * spoken confirmation. It also converts between modes and the snake_case strings used for API
 * values and the saved mode file. Each mapping has a fallback for values outside the five listed
 * modes, mostly pointing at Chat.
 */
using UnityEngine;

/// <summary>
/// モード別の日本語名・ボタン短縮名・テーマ色（メインはティール、他3種は薄紫）。
/// </summary>
public static class SituationModeInfo
{
    /// <summary>
    /// Display order for the UI only; stored values use ToApiValue strings, so reordering this
    /// array does not affect saved files.
    /// </summary>
    public static readonly SituationMode[] UiOrder =
    {
        SituationMode.Chat,
        SituationMode.WorkSupport,
        SituationMode.Consultation,
        SituationMode.MusicListening,
        SituationMode.Focus
    };

    public static string GetDisplayName(SituationMode mode)
    {
        return mode switch
        {
            SituationMode.WorkSupport => "作業応援",
            SituationMode.Consultation => "お悩み相談",
            SituationMode.Chat => "雑談",
            SituationMode.MusicListening => "音楽鑑賞",
            SituationMode.Focus => "集中",
            _ => "雑談"
        };
    }

    public static string GetButtonCaption(SituationMode mode)
    {
        // Only Consultation gets a line break, which splits its longer name onto two lines.
        if (mode == SituationMode.Consultation)
        {
            return "お悩み\n相談";
        }

        return GetDisplayName(mode);
    }

    public static Color GetUiColor(SituationMode mode)
    {
        switch (mode)
        {
            case SituationMode.WorkSupport:
            case SituationMode.Chat:
                return new Color(0.62f, 0.88f, 0.84f, 1f); // ティール（メイン）

            case SituationMode.Consultation:
            case SituationMode.MusicListening:
            case SituationMode.Focus:
                return new Color(0.62f, 0.76f, 0.92f, 1f); // 薄紫

            default:
                // Unlisted modes take the same teal as Chat.
                return new Color(0.62f, 0.88f, 0.84f, 1f);
        }
    }

    public static string GetHint(SituationMode mode)
    {
        return mode switch
        {
            SituationMode.WorkSupport => "たまに声をかけて、作業のペースを整えます",
            SituationMode.Consultation => "じっくり聴いて、急かさず寄り添います",
            SituationMode.Chat => "短くテンポよく返します",
            SituationMode.MusicListening => "曲の邪魔をせず、話しかけられたら短く返します",
            SituationMode.Focus => "邪魔せず静かにします。話しかけられたら短く返します",
            _ => GetHint(SituationMode.Chat)
        };
    }

    public static string GetConfirmPhrase(SituationMode mode)
    {
        return mode switch
        {
            SituationMode.WorkSupport => "作業応援にするね",
            SituationMode.Consultation => "お悩み相談にするね",
            SituationMode.Chat => "雑談モードにするね",
            SituationMode.MusicListening => "音楽鑑賞モードにするね",
            SituationMode.Focus => "集中モードね。邪魔しないよ",
            _ => "モードを切り替えるね"
        };
    }

    public static string ToApiValue(SituationMode mode)
    {
        // These strings are the format persisted in situation_mode.json. Renaming one makes saved
        // files with the old value load as Chat unless TryParseApiValue still accepts the old
        // value.
        return mode switch
        {
            SituationMode.WorkSupport => "work_support",
            SituationMode.Consultation => "consultation",
            SituationMode.Chat => "chat",
            SituationMode.MusicListening => "music_listening",
            SituationMode.Focus => "focus",
            _ => "chat"
        };
    }

    public static bool TryParseApiValue(string value, out SituationMode mode)
    {
        // The mode is set to Chat even when parsing fails, so callers that ignore the return value
        // still get the default.
        mode = SituationMode.Chat;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The value is trimmed and lowercased first, so " Work_Support " parses. Lowercasing
        // leaves the Japanese aliases unchanged.
        string normalized = value.Trim().ToLowerInvariant();
        switch (normalized)
        {
            // Each mode accepts its API value, a short English alias and a Japanese name. Chat
            // also accepts one extra Japanese name.
            case "work_support":
            case "work":
            case "作業応援":
                mode = SituationMode.WorkSupport;
                return true;

            case "consultation":
            case "consult":
            case "お悩み相談":
                mode = SituationMode.Consultation;
                return true;

            case "chat":
            case "雑談":
            case "雑談・相槌":
                mode = SituationMode.Chat;
                return true;

            case "music_listening":
            case "music":
            case "音楽鑑賞":
                mode = SituationMode.MusicListening;
                return true;

            case "focus":
            case "concentration":
            case "集中":
                mode = SituationMode.Focus;
                return true;

            default:
                return false;
        }
    }
}
