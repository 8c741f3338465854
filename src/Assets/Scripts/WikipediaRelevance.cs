/*
 * Rule-based text helpers for Wikipedia lookups. LooksRelevant decides whether a page title
 * plausibly matches a query, and three truncation functions flatten text to one line and cut it
 * for tool extracts (1000 characters), short hints (80) and spoken summaries (280). Each cut
 * prefers a sentence end at 。, and EnsureSentenceEnding adds 。 when the text lacks closing
 * punctuation. Matching works on Normalize output, so width, case, spaces, middle dots and hyphens
 * are ignored.
 */
using System;
using System.Text;

/// <summary>Wikipedia 検索結果と query の照合（ルールベース）とヒント生成。</summary>
public static class WikipediaRelevance
{
    public const int ToolExtractMaxChars = 1000;
    public const int FallbackHintMaxChars = 80;

    /// <summary>
    /// True when the normalized query and title contain one another, or share a substring of 3 to 8
    /// characters; a blank query or title is always false.
    /// </summary>
    public static bool LooksRelevant(string query, string title, string description, string extract)
    {
        string normalizedQuery = Normalize(query);
        string normalizedTitle = Normalize(title);
        if (string.IsNullOrEmpty(normalizedQuery) || string.IsNullOrEmpty(normalizedTitle))
        {
            return false;
        }

        // E.g. query ガンダム against title 機動戦士ガンダム: the title contains the query, so the check
        // passes at once.
        if (normalizedTitle.IndexOf(normalizedQuery, StringComparison.Ordinal) >= 0
            || normalizedQuery.IndexOf(normalizedTitle, StringComparison.Ordinal) >= 0)
        {
            return true;
        }

        string normalizedDescription = Normalize(description);
        if (!string.IsNullOrEmpty(normalizedDescription)
            && normalizedDescription.Length <= System.Math.Max(normalizedQuery.Length + 8, 24))
        {
            if (normalizedDescription.IndexOf(normalizedQuery, StringComparison.Ordinal) >= 0
                || normalizedQuery.IndexOf(normalizedDescription, StringComparison.Ordinal) >= 0)
            {
                if (SharesSignificantToken(normalizedQuery, normalizedTitle))
                {
                    return true;
                }
            }
        }

        if (SharesSignificantToken(normalizedQuery, normalizedTitle))
        {
            return true;
        }

        return false;
    }

    public static string TruncateForToolExtract(string extract, int maxChars = ToolExtractMaxChars)
    {
        if (string.IsNullOrWhiteSpace(extract))
        {
            return string.Empty;
        }

        string oneLine = extract.Trim().Replace('\r', ' ').Replace('\n', ' ');
        while (oneLine.Contains("  "))
        {
            oneLine = oneLine.Replace("  ", " ");
        }

        if (oneLine.Length <= maxChars)
        {
            return EnsureSentenceEnding(oneLine);
        }

        // Searches backward from index maxChars for 。; if there is none (-1) or it lies before
        // maxChars/2, the text is cut hard at maxChars. E.g. a 。 at index 700 with maxChars 1000
        // keeps 700 characters, and EnsureSentenceEnding restores the 。.
        int cut = oneLine.LastIndexOf('。', maxChars);
        if (cut < maxChars / 2)
        {
            cut = maxChars;
        }

        return EnsureSentenceEnding(oneLine.Substring(0, cut).Trim());
    }

    /// <summary>
    /// Returns the first sentence when its 。 falls within 80 characters, else the whole text if it
    /// is short enough, else the first 80 characters plus 。; blank input gives a fixed phrase.
    /// </summary>
    public static string BuildFallbackHint(string extract)
    {
        if (string.IsNullOrWhiteSpace(extract))
        {
            return "調べたよ。続けるね。";
        }

        string oneLine = extract.Trim().Replace('\r', ' ').Replace('\n', ' ');
        while (oneLine.Contains("  "))
        {
            oneLine = oneLine.Replace("  ", " ");
        }

        int firstPeriod = oneLine.IndexOf('。');
        if (firstPeriod >= 0 && firstPeriod + 1 <= FallbackHintMaxChars)
        {
            return oneLine.Substring(0, firstPeriod + 1);
        }

        if (oneLine.Length <= FallbackHintMaxChars)
        {
            return EnsureSentenceEnding(oneLine);
        }

        return EnsureSentenceEnding(oneLine.Substring(0, FallbackHintMaxChars).Trim());
    }

    /// <summary>
    /// A blank title is spoken as それ, and a blank extract yields a not-found sentence instead of an
    /// empty summary.
    /// </summary>
    public static string BuildSpokenSummary(string title, string extract)
    {
        string safeTitle = string.IsNullOrWhiteSpace(title) ? "それ" : title.Trim();
        string body = TruncateForSpeech(extract);
        if (string.IsNullOrEmpty(body))
        {
            return safeTitle + "について、詳しい説明が見つかりませんでした。";
        }

        return safeTitle + "とは、" + body;
    }

    public static string TruncateForSpeech(string extract)
    {
        if (string.IsNullOrWhiteSpace(extract))
        {
            return string.Empty;
        }

        string oneLine = extract.Trim().Replace('\r', ' ').Replace('\n', ' ');
        while (oneLine.Contains("  "))
        {
            oneLine = oneLine.Replace("  ", " ");
        }

        const int maxChars = 280;
        if (oneLine.Length <= maxChars)
        {
            return EnsureSentenceEnding(oneLine);
        }

        // Same rule as TruncateForToolExtract with fixed numbers: a 。 at or after index 140 is the
        // cut point, otherwise the text is cut at 280.
        int cut = oneLine.LastIndexOf('。', maxChars);
        if (cut < 140)
        {
            cut = maxChars;
        }

        string head = oneLine.Substring(0, cut).Trim();
        return EnsureSentenceEnding(head);
    }

    private static string EnsureSentenceEnding(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Full-width and ASCII ! and ? count as endings, so 。 is appended only after other final
        // characters.
        char last = text[text.Length - 1];
        if (last != '。' && last != '！' && last != '？' && last != '!' && last != '?')
        {
            return text + "。";
        }

        return text;
    }

    /// <summary>
    /// Tries every substring of the query from length min(8, query length) down to 3, skipping
    /// words in IsWeakToken, and succeeds on the first one found in the title; queries under 3
    /// characters never match.
    /// </summary>
    private static bool SharesSignificantToken(string normalizedQuery, string normalizedTitle)
    {
        if (normalizedQuery.Length < 3 || normalizedTitle.Length < 2)
        {
            return false;
        }

        for (int len = System.Math.Min(8, normalizedQuery.Length); len >= 3; len--)
        {
            for (int start = 0; start <= normalizedQuery.Length - len; start++)
            {
                string token = normalizedQuery.Substring(start, len);
                if (IsWeakToken(token))
                {
                    continue;
                }

                if (normalizedTitle.IndexOf(token, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsWeakToken(string token)
    {
        switch (token)
        {
            case "これ":
            case "その":
            case "あれ":
            case "こと":
            case "もの":
            case "さん":
            case "ちゃん":
            case "とは":
            case "について":
            case "って":
                return true;
            default:
                return false;
        }
    }

    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        StringBuilder sb = new StringBuilder(value.Length);
        // NFKC folds full-width letters and digits to ASCII, so after lowercasing ＳＥＥＤ and seed
        // compare equal.
        string normalized = value.Trim().Normalize(NormalizationForm.FormKC);
        for (int i = 0; i < normalized.Length; i++)
        {
            char c = normalized[i];
            if (char.IsWhiteSpace(c)
                || c == '　'
                || c == '・'
                || c == '-'
                || c == '－')
            {
                continue;
            }

            sb.Append(char.ToLower(c, System.Globalization.CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }
}
