/*
 * Scores how close two song or artist names are. Each name is reduced to a romaji key, and the
 * keys are compared with DanceNameMatcher's edit-distance similarity, both whole and through a
 * sliding window. SplitTokens separately breaks a name into distinct words on spaces and
 * punctuation.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// 曲名・アーティスト名のあいまい照合（かな→ローマ字と編集距離は DanceNameMatcher と共通）。
/// </summary>
public static class MusicNameFuzzy
{
    private const int MinPartialLength = 3;
    private const double PartialMatchWeight = 0.9;

    /// <summary>
    /// Includes full-width Japanese brackets and punctuation; NFKC at split time first folds
    /// full-width forms such as ／ into these ASCII ones.
    /// </summary>
    private static readonly char[] TokenSeparators =
    {
        ' ', '・', '/', ',', '、', '。', '&', '-', '~', '〜', '(', ')', '[', ']', '「', '」', '『', '』', '"', '\'', '!', '?',
    };

    /// <summary>空白・記号で区切った語（重複なし）。</summary>
    public static string[] SplitTokens(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        var tokens = new List<string>();
        foreach (string part in text.Normalize(NormalizationForm.FormKC).Split(TokenSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            string token = part.Trim();
            // Duplicates are dropped case-sensitively after trimming, and first-seen order is
            // kept.
            if (token.Length > 0 && !tokens.Contains(token))
            {
                tokens.Add(token);
            }
        }

        return tokens.ToArray();
    }

    /// <summary>
    /// 2 つの名前の近さ（0〜1）。ローマ字キー全体の編集距離類似度と、短い側を長い側の一部と比べた類似度（×0.9）の大きい方。
    /// </summary>
    public static double Score(string a, string b)
    {
        string keyA = ToRomajiKey(a);
        string keyB = ToRomajiKey(b);
        if (keyA.Length == 0 || keyB.Length == 0)
        {
            return 0;
        }

        // Identical keys return 1 without computing any distance.
        if (keyA == keyB)
        {
            return 1;
        }

        double best = DanceNameMatcher.LevenshteinSimilarity(keyA, keyB);
        string shorter = keyA.Length <= keyB.Length ? keyA : keyB;
        string longer = ReferenceEquals(shorter, keyA) ? keyB : keyA;
        // For keys of 3 and 7 characters, the window starts at 0 through 4, giving five
        // comparisons. Each window's similarity is scaled by 0.9 before it competes with the
        // whole-key score. Keys shorter than 3 skip this step.
        if (shorter.Length >= MinPartialLength)
        {
            for (int start = 0; start + shorter.Length <= longer.Length; start++)
            {
                double partial = DanceNameMatcher.LevenshteinSimilarity(shorter, longer.Substring(start, shorter.Length));
                best = Math.Max(best, partial * PartialMatchWeight);
            }
        }

        return best;
    }

    /// <summary>照合用キー: NFKC・小文字化し、かなはローマ字に、空白・記号・長音は除く（漢字は残す）。</summary>
    public static string ToRomajiKey(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        string hiragana = DanceNameMatcher.ToHiragana(text.Trim().Normalize(NormalizationForm.FormKC));
        var sb = new StringBuilder(hiragana.Length * 2);
        for (int i = 0; i < hiragana.Length; i++)
        {
            char c = hiragana[i];
            if (DanceNameMatcher.IsKana(c))
            {
                // KanaToRomaji takes i by ref and may advance it past kana that it consumes
                // together.
                sb.Append(DanceNameMatcher.KanaToRomaji(hiragana, ref i));
            }
            else if (c != 'ー' && char.IsLetterOrDigit(c))
            {
                // Long-vowel marks and symbols are dropped; kanji and other letters or digits are
                // kept in lower case.
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString();
    }
}
