/*
 * Decides whether a typed or spoken text is a stop request for poses, dances or media playback.
 * Matches normalizes the input and each keyword the same way, then accepts any keyword found as a
 * substring, so a stop word followed by more text still counts.
 */
using System;

/// <summary>
/// 「ストップ」「音楽停止」など、ポーズ・ダンス・メディア操作の共通停止コマンドを判定する。
/// </summary>
public static class ActivityStopCommand
{
    private static readonly string[] Keywords =
    {
        "ストップ", "停止", "やめて", "中止", "止めて", "とまれ", "止まって", "stop",
        "音楽停止", "ミュージック停止", "音楽を停止", "ミュージックを停止",
        "音楽を止めて", "ミュージックを止めて", "音楽止めて", "ミュージック止めて",
        "曲を止めて", "曲を停止", "曲停止", "再生停止", "再生を停止", "再生を止めて",
        "music stop", "stop music", "stop the music"
    };

    public static bool Matches(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string n = Normalize(text);
        foreach (string k in Keywords)
        {
            if (n.Contains(Normalize(k), StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static string Normalize(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        // NFKC folds full-width Latin and half-width katakana into standard forms; katakana ァ..ン
        // is then shifted down by 0x60 to hiragana and other characters are lowercased, so ストップ,
        // すとっぷ and STOP all compare equal. Whitespace is dropped, so "stop music" becomes
        // "stopmusic".
        string t = text.Trim().Normalize(System.Text.NormalizationForm.FormKC);
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (char.IsWhiteSpace(c)) continue;
            if (c is >= 'ァ' and <= 'ン')
                sb.Append((char)(c - 0x60));
            else
                sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }
}
