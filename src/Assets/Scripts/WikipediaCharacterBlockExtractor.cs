/*
 * Finds the part of a character-list section that concerns one name. The text is split into
 * non-blank trimmed lines, and GetEntryLevel classes each one as a heading (level = count of
 * leading '='), a bullet entry (fixed level 7) or body text (0). The first entry whose normalized
 * name contains the normalized focus collects the following lines up to the next entry whose level
 * is at most its own. Failing that, the first body line containing the focus is used. Matching
 * ignores width, case, whitespace and '・'.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// 登場人物の節のプレーンテキスト（WikipediaLookupApi の形: 見出しは「== X ==」行、人物名は「・」行）から、
/// focus の人物の見出しと説明を取り出す。
/// </summary>
public static class WikipediaCharacterBlockExtractor
{
    /// <summary>
    /// Bullet entries rank below headings with up to six '=', so a heading's block takes in the
    /// bullets beneath it, while a bullet's block ends at the next bullet.
    /// </summary>
    private const int TermLevel = 7;
    /// <summary>
    /// Tried in this order; the first separator found after position 0 splits '・Name：desc' into the
    /// name and an inline body.
    /// </summary>
    private static readonly string[] TermSeparators = { " - ", " – ", "：", ":" };

    public sealed class CharacterBlock
    {
        public string Heading;
        public string Body;
    }

    /// <summary>focus を名前に含む見出し・人物行の配下を返す。無ければ focus を含む段落。どれも無ければ null。</summary>
    public static CharacterBlock TryExtract(string text, string focus, int maxChars)
    {
        string key = Normalize(focus);
        // A blank focus normalizes to empty, which would match every name, so the method stops
        // here.
        if (string.IsNullOrWhiteSpace(text) || key.Length == 0)
        {
            return null;
        }

        var lines = new List<string>();
        foreach (string raw in text.Split('\n'))
        {
            if (raw.Trim().Length > 0)
            {
                lines.Add(raw.Trim());
            }
        }

        for (int i = 0; i < lines.Count; i++)
        {
            int level = GetEntryLevel(lines[i], out string name, out string inlineBody);
            // This is a substring test, so a focus of 'taro' also matches an entry named 'yamada
            // taro'.
            if (level == 0 || Normalize(name).IndexOf(key, StringComparison.Ordinal) < 0)
            {
                continue;
            }

            var body = new StringBuilder(inlineBody);
            for (int j = i + 1; j < lines.Count; j++)
            {
                int nextLevel = GetEntryLevel(lines[j], out _, out _);
                // For example, a match on '=== A ===' (level 3) stops at '== B ==' or '=== C ==='
                // but keeps '・x' lines (level 7) and plain text.
                if (nextLevel != 0 && nextLevel <= level)
                {
                    break;
                }

                body.Append('\n').Append(lines[j]);
            }

            // An entry with no inline text and nothing beneath it is skipped, and the search moves
            // on to later entries.
            if (body.ToString().Trim().Length > 0)
            {
                return new CharacterBlock { Heading = name, Body = WikipediaRelevance.TruncateForToolExtract(body.ToString(), maxChars) };
            }
        }

        foreach (string line in lines)
        {
            if (GetEntryLevel(line, out _, out _) == 0 && Normalize(line).IndexOf(key, StringComparison.Ordinal) >= 0)
            {
                // The fallback heading is the trimmed focus itself, not text from the page.
                return new CharacterBlock { Heading = focus.Trim(), Body = WikipediaRelevance.TruncateForToolExtract(line, maxChars) };
            }
        }

        return null;
    }

    /// <summary>見出し行は「=」の数、人物行（・）は TermLevel、本文行は 0。</summary>
    private static int GetEntryLevel(string line, out string name, out string inlineBody)
    {
        name = line;
        inlineBody = string.Empty;
        if (line.Length > 2 && line[0] == '=' && line[line.Length - 1] == '=')
        {
            int level = 0;
            while (level < line.Length && line[level] == '=')
            {
                level++;
            }

            name = line.Trim('=', ' ');
            return level;
        }

        // Indexing line[0] relies on TryExtract passing only non-empty lines.
        if (line[0] != '・')
        {
            return 0;
        }

        name = line.Substring(1).Trim();
        foreach (string separator in TermSeparators)
        {
            int at = name.IndexOf(separator, StringComparison.Ordinal);
            if (at > 0)
            {
                inlineBody = name.Substring(at + separator.Length).Trim();
                name = name.Substring(0, at).Trim();
                break;
            }
        }

        return TermLevel;
    }

    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(value.Length);
        // FormKC folds full-width letters to ASCII before lowercasing, so 'ＡＢＣ' and 'abc'
        // normalize alike.
        foreach (char c in value.Normalize(NormalizationForm.FormKC))
        {
            if (!char.IsWhiteSpace(c) && c != '・')
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString();
    }
}
