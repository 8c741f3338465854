/*
 * Chooses the catalog folder that best matches a spoken or typed dance name by scoring every
 * entry. Input becomes a lowercase romaji key through NFKC, katakana-to-hiragana conversion, alias
 * phrases rewritten to folder keys, request words stripped, and kana converted through the digraph
 * and single-kana tables. An entry scores the best of its folder id and its aliases: raw alias
 * containment and exact alias keys outrank folder hits, and edit-distance similarity is the
 * fallback. TryMatch keeps the highest score, prefers the longer folder id on a tie and rejects
 * anything below minScore.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>dance_catalog のエントリとローマ字・エイリアスを比較します。</summary>
public static class DanceNameMatcher
{
    private const float DefaultMinScore = 35f;

    /// <summary>
    /// These words are removed wherever they appear, not only at the end, and in array order, after
    /// the phrase replacements have run.
    /// </summary>
    private static readonly string[] SuffixesToRemove =
    {
        "ダンス", "だんす", "踊り", "おどり", "を踊って", "踊って", "して", "お願い", "やって",
    };

    private static readonly Dictionary<char, string> MonographRomaji = new()
    {
        ['あ'] = "a",
        ['い'] = "i",
        ['う'] = "u",
        ['え'] = "e",
        ['お'] = "o",
        ['か'] = "ka",
        ['き'] = "ki",
        ['く'] = "ku",
        ['け'] = "ke",
        ['こ'] = "ko",
        ['さ'] = "sa",
        ['し'] = "shi",
        ['す'] = "su",
        ['せ'] = "se",
        ['そ'] = "so",
        ['た'] = "ta",
        ['ち'] = "chi",
        ['つ'] = "tsu",
        ['て'] = "te",
        ['と'] = "to",
        ['な'] = "na",
        ['に'] = "ni",
        ['ぬ'] = "nu",
        ['ね'] = "ne",
        ['の'] = "no",
        ['は'] = "ha",
        ['ひ'] = "hi",
        ['ふ'] = "fu",
        ['へ'] = "he",
        ['ほ'] = "ho",
        ['ま'] = "ma",
        ['み'] = "mi",
        ['む'] = "mu",
        ['め'] = "me",
        ['も'] = "mo",
        ['や'] = "ya",
        ['ゆ'] = "yu",
        ['よ'] = "yo",
        ['ら'] = "ra",
        ['り'] = "ri",
        ['る'] = "ru",
        ['れ'] = "re",
        ['ろ'] = "ro",
        ['わ'] = "wa",
        ['を'] = "wo",
        ['ん'] = "n",
        ['ゔ'] = "vu",
        ['が'] = "ga",
        ['ぎ'] = "gi",
        ['ぐ'] = "gu",
        ['げ'] = "ge",
        ['ご'] = "go",
        ['ざ'] = "za",
        ['じ'] = "ji",
        ['ず'] = "zu",
        ['ぜ'] = "ze",
        ['ぞ'] = "zo",
        ['だ'] = "da",
        ['ぢ'] = "ji",
        ['づ'] = "zu",
        ['で'] = "de",
        ['ど'] = "do",
        ['ば'] = "ba",
        ['び'] = "bi",
        ['ぶ'] = "bu",
        ['べ'] = "be",
        ['ぼ'] = "bo",
        ['ぱ'] = "pa",
        ['ぴ'] = "pi",
        ['ぷ'] = "pu",
        ['ぺ'] = "pe",
        ['ぽ'] = "po",
    };

    /// <summary>
    /// Checked before the single-kana table, so a kana followed by a small ya/yu/yo becomes one
    /// syllable.
    /// </summary>
    private static readonly Dictionary<string, string> DigraphRomaji = new()
    {
        ["きゃ"] = "kya",
        ["きゅ"] = "kyu",
        ["きょ"] = "kyo",
        ["しゃ"] = "sha",
        ["しゅ"] = "shu",
        ["しょ"] = "sho",
        ["ちゃ"] = "cha",
        ["ちゅ"] = "chu",
        ["ちょ"] = "cho",
        ["にゃ"] = "nya",
        ["にゅ"] = "nyu",
        ["にょ"] = "nyo",
        ["ひゃ"] = "hya",
        ["ひゅ"] = "hyu",
        ["ひょ"] = "hyo",
        ["みゃ"] = "mya",
        ["みゅ"] = "myu",
        ["みょ"] = "myo",
        ["りゃ"] = "rya",
        ["りゅ"] = "ryu",
        ["りょ"] = "ryo",
        ["ぎゃ"] = "gya",
        ["ぎゅ"] = "gyu",
        ["ぎょ"] = "gyo",
        ["じゃ"] = "ja",
        ["じゅ"] = "ju",
        ["じょ"] = "jo",
        ["びゃ"] = "bya",
        ["びゅ"] = "byu",
        ["びょ"] = "byo",
        ["ぴゃ"] = "pya",
        ["ぴゅ"] = "pyu",
        ["ぴょ"] = "pyo",
    };

    public static bool TryMatch(
        IReadOnlyList<DanceCatalogEntry> entries,
        string danceName,
        out string matchedFolderId,
        float minScore = DefaultMinScore)
    {
        matchedFolderId = null;
        // Null or empty entries and a blank name fail at once, without any scoring.
        if (entries == null || entries.Count == 0 || string.IsNullOrWhiteSpace(danceName))
        {
            return false;
        }

        string inputKey = NormalizeDanceName(danceName);
        // The key can be empty when the name contains only characters the romaji step drops, such
        // as kanji that no alias phrase rewrote.
        if (string.IsNullOrEmpty(inputKey))
        {
            return false;
        }

        // The trimmed NFKC text is kept separately for the alias containment check, so kanji or
        // katakana aliases can still match even though the romaji key drops them.
        string inputKeyNormalized = danceName.Trim().Normalize(System.Text.NormalizationForm.FormKC);
        float bestScore = float.MinValue;
        string bestFolderId = null;

        foreach (DanceCatalogEntry entry in entries)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.folderId))
            {
                continue;
            }

            float score = ScoreEntry(inputKey, inputKeyNormalized, entry);
            if (score > bestScore)
            {
                bestScore = score;
                bestFolderId = entry.folderId.Trim();
            }
            else if (Mathf.Approximately(score, bestScore)
                     && bestFolderId != null
                     && entry.folderId.Trim().Length > bestFolderId.Length)
            {
                bestFolderId = entry.folderId.Trim();
            }
        }

        // bestFolderId stays null only when every entry was skipped for a missing folder id.
        if (bestFolderId == null || bestScore < minScore)
        {
            return false;
        }

        matchedFolderId = bestFolderId;
        return true;
    }

    /// <summary>
    /// Builds one line listing the key and every entry's score for logging; the return value comes
    /// from running TryMatch again with the same threshold.
    /// </summary>
    public static bool TryGetMatchDebugInfo(
        IReadOnlyList<DanceCatalogEntry> entries,
        string danceName,
        out string debugInfo,
        float minScore = DefaultMinScore)
    {
        debugInfo = null;
        if (entries == null || entries.Count == 0 || string.IsNullOrWhiteSpace(danceName))
        {
            return false;
        }

        string inputKey = NormalizeDanceName(danceName);
        string inputKeyNormalized = danceName.Trim().Normalize(System.Text.NormalizationForm.FormKC);
        List<string> parts = new()
        {
            $"input='{danceName}'",
            $"key='{inputKey}'",
        };

        foreach (DanceCatalogEntry entry in entries)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.folderId))
            {
                continue;
            }

            float score = ScoreEntry(inputKey, inputKeyNormalized, entry);
            parts.Add($"{entry.folderId}={score:F1}");
        }

        debugInfo = string.Join(", ", parts);
        return TryMatch(entries, danceName, out _, minScore);
    }

    /// <summary>
    /// Example: a katakana request for the caramel dance with a "please dance" suffix becomes
    /// hiragana, and its hiragana alias is rewritten to "carameldansen" while the suffix is
    /// removed. Folder exact then gives 100+13=113, raw alias containment 110+8=118, and the equal
    /// alias key 120+13=133, so the entry scores 133.
    /// </summary>
    private static float ScoreEntry(string inputKey, string rawInput, DanceCatalogEntry entry)
    {
        float score = ScoreFolder(inputKey, entry.folderId);
        if (entry.aliases == null)
        {
            return score;
        }

        foreach (string alias in entry.aliases)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                continue;
            }

            string aliasKey = NormalizeDanceName(alias);
            if (string.IsNullOrEmpty(aliasKey))
            {
                continue;
            }

            if (rawInput.Contains(alias, System.StringComparison.OrdinalIgnoreCase))
            {
                // The score tiers are: exact alias key 120+len, raw alias contained 110+len, exact
                // folder 100+len, folder contained 70+len, partial 55+len, fuzzy at most 60. The
                // length bonus lets longer, more specific hits win within a tier.
                score = Mathf.Max(score, 110f + alias.Length);
            }

            if (inputKey == aliasKey)
            {
                score = Mathf.Max(score, 120f + aliasKey.Length);
            }

            // Each alias key is also scored like a folder name, so a romaji alias can match by
            // containment or fuzzily.
            score = Mathf.Max(score, ScoreFolder(inputKey, aliasKey));
        }

        return score;
    }

    private static float ScoreFolder(string inputKey, string folderId)
    {
        string folderKey = NormalizeFolderId(folderId);
        if (string.IsNullOrEmpty(folderKey))
        {
            return 0f;
        }

        if (inputKey == folderKey)
        {
            return 100f + folderKey.Length;
        }

        if (inputKey.Contains(folderKey, System.StringComparison.OrdinalIgnoreCase))
        {
            return 70f + folderKey.Length;
        }

        // The length guard stops short keys from matching by being inside a folder id. Example:
        // "uma" inside "umaumaparapara" falls through to the fuzzy step: distance 11, max length
        // 14 → (1−11/14)×60 ≈ 12.9, below 35.
        if (folderKey.Contains(inputKey, System.StringComparison.OrdinalIgnoreCase) && inputKey.Length >= 4)
        {
            return 55f + inputKey.Length;
        }

        // Similarity lies between 0 and 1, so the fuzzy scores stay below the containment tiers.
        // Example: keys of length 10 at distance 2 → 0.8×60 = 48.
        return LevenshteinSimilarity(inputKey, folderKey) * 60f;
    }

    private static string NormalizeFolderId(string folderId)
    {
        return DanceDefinitions.NormalizeFolderKey(folderId);
    }

    /// <summary>ひらがな・カタカナ入力をローマ字に変換し、エイリアスをフォルダ名に置換します。</summary>
    private static string NormalizeDanceName(string danceName)
    {
        string text = danceName.Trim().Normalize(System.Text.NormalizationForm.FormKC);
        // Katakana is folded into hiragana first, so only hiragana phrases and the hiragana tables
        // need to match after this point.
        text = ToHiragana(text);
        text = ApplyPhraseReplacements(text);

        foreach (string suffix in SuffixesToRemove)
        {
            // OrdinalIgnoreCase removes every occurrence anywhere in the text.
            text = text.Replace(suffix, string.Empty, System.StringComparison.OrdinalIgnoreCase);
        }

        StringBuilder romaji = new(text.Length * 2);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // ASCII letters and digits are kept in lower case, separators are dropped, and any
            // other non-kana character (kanji, symbols) is silently dropped.
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
            {
                romaji.Append(char.ToLowerInvariant(c));
                continue;
            }

            if (c == '_' || c == '-' || c == ' ' || c == '　')
            {
                continue;
            }

            if (IsKana(c))
            {
                // KanaToRomaji may advance i past the second kana of a digraph.
                romaji.Append(KanaToRomaji(text, ref i));
            }
        }

        return romaji.ToString();
    }

    private static string ApplyPhraseReplacements(string text)
    {
        foreach ((string phrase, string folderId) in DanceDefinitions.GetPhraseReplacements())
        {
            // The input was NFKC-normalized, so each phrase is tried in its NFKC form as well as
            // as written.
            string normalizedPhrase = phrase.Normalize(System.Text.NormalizationForm.FormKC);
            text = text.Replace(normalizedPhrase, folderId, System.StringComparison.OrdinalIgnoreCase);
            text = text.Replace(phrase, folderId, System.StringComparison.OrdinalIgnoreCase);
        }

        return text;
    }

    internal static string ToHiragana(string text)
    {
        StringBuilder builder = new(text.Length);
        foreach (char c in text)
        {
            // The katakana and hiragana blocks are laid out in parallel, so a fixed offset maps
            // one onto the other, e.g. 'カ' → 'か'. The long-vowel mark lies outside this range and
            // passes through unchanged.
            if (c >= 'ァ' && c <= 'ン')
            {
                builder.Append((char)(c - 'ァ' + 'ぁ'));
            }
            else if (c == 'ヴ')
            {
                builder.Append('ゔ');
            }
            else
            {
                builder.Append(c);
            }
        }

        return builder.ToString();
    }

    internal static bool IsKana(char c)
    {
        return (c >= 'ぁ' && c <= 'ん') || c == 'ゔ';
    }

    internal static string KanaToRomaji(string text, ref int index)
    {
        char current = text[index];
        // A small tsu doubles the first letter of the next syllable's romaji without consuming it,
        // so the next kana is still converted on the following step: "きっぷ" → "k"+"i"... "p"+"pu" =
        // "kippu". At the end of the text it becomes "tsu".
        if (current == 'っ')
        {
            if (index + 1 < text.Length)
            {
                int nextIndex = index + 1;
                string nextRomaji = KanaToRomaji(text, ref nextIndex);
                if (!string.IsNullOrEmpty(nextRomaji))
                {
                    return nextRomaji.Substring(0, 1);
                }
            }

            return "tsu";
        }

        if (current == 'ー')
        {
            return string.Empty;
        }

        if (index + 1 < text.Length)
        {
            string digraph = $"{current}{text[index + 1]}";
            if (DigraphRomaji.TryGetValue(digraph, out string digraphRomaji))
            {
                // The two-kana syllable consumes the next character too, so the caller's loop
                // skips it.
                index++;
                return digraphRomaji;
            }
        }

        if (MonographRomaji.TryGetValue(current, out string monoRomaji))
        {
            return monoRomaji;
        }

        // Kana in neither table, such as a small vowel standing alone, produce nothing.
        return string.Empty;
    }

    /// <summary>
    /// Example: "abcd" and "abce" have distance 1 and max length 4 → 0.75. An empty side gives 0.
    /// </summary>
    internal static float LevenshteinSimilarity(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return 0f;
        }

        int distance = LevenshteinDistance(a, b);
        int maxLen = Mathf.Max(a.Length, b.Length);
        return 1f - (float)distance / maxLen;
    }

    /// <summary>
    /// Classic dynamic-programming edit distance with unit insert, delete and substitute costs,
    /// using an (a+1)×(b+1) table.
    /// </summary>
    private static int LevenshteinDistance(string a, string b)
    {
        int[,] dp = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++)
        {
            dp[i, 0] = i;
        }

        for (int j = 0; j <= b.Length; j++)
        {
            dp[0, j] = j;
        }

        for (int i = 1; i <= a.Length; i++)
        {
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                dp[i, j] = Mathf.Min(
                    Mathf.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                    dp[i - 1, j - 1] + cost);
            }
        }

        return dp[a.Length, b.Length];
    }
}
