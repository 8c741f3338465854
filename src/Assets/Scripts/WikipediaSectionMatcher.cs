/*
 * Chooses which section of a Wikipedia article answers a request: MatchSection for a section name
 * expanded with alias hints, MatchFocusHeading for a focus term, and FindCharacterSection for a
 * character-list heading. Headings and requests are compared after Normalize. ScorePair grades
 * them 100 for equal, 80 when the heading contains the request (section matching only), 60 when
 * the request contains the heading, or 40 plus the common-substring length. Candidates below
 * MinScore are dropped, ties go to the shallower Level and then the lower Index, and each method
 * returns null when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>Wikipedia セクション候補の別名解決とスコアリング。</summary>
public sealed class WikipediaSectionMatch
{
    /// <summary>
    /// Heading chosen by a match, together with its winning score, which is at least MinScore.
    /// </summary>
    public WikipediaSectionInfo Section;
    public int Score;
}

public static class WikipediaSectionMatcher
{
    /// <summary>
    /// Both the acceptance threshold and the base of substring scores; since a common substring
    /// must be 3 or more characters, such scores range from 43 to 52 and always pass.
    /// </summary>
    private const int MinScore = 40;

    /// <summary>
    /// A request equal to or containing the left word also scores against the right word; e.g. スペック
    /// adds 諸元, and キャラクター contains キャラ, so it adds 登場人物.
    /// </summary>
    private static readonly (string From, string To)[] AliasHints =
    {
        ("仕様", "諸元"),
        ("スペック", "諸元"),
        ("ストーリー", "あらすじ"),
        ("ストーリ", "あらすじ"),
        ("プロット", "あらすじ"),
        ("キャスト", "登場人物"),
        ("人物紹介", "登場人物"),
        ("キャラ", "登場人物"),
        ("歴史", "歴史"),
        ("概要", "概要"),
    };

    /// <summary>
    /// Returns the best heading for a section name among sections with a non-blank Line, or null
    /// when the inputs are empty or no heading reaches 40.
    /// </summary>
    public static WikipediaSectionMatch MatchSection(
        IReadOnlyList<WikipediaSectionInfo> sections,
        string requestedSection
    )
    {
        if (sections == null || sections.Count == 0 || string.IsNullOrWhiteSpace(requestedSection))
        {
            return null;
        }

        string normalizedRequest = Normalize(requestedSection);
        if (string.IsNullOrEmpty(normalizedRequest))
        {
            return null;
        }

        string primary;
        List<string> aliasCandidates;
        ExpandWithAliases(normalizedRequest, out primary, out aliasCandidates);

        WikipediaSectionMatch best = null;
        for (int i = 0; i < sections.Count; i++)
        {
            WikipediaSectionInfo section = sections[i];
            if (section == null || string.IsNullOrWhiteSpace(section.Line))
            {
                continue;
            }

            // preferContains lets a longer heading that holds the request score 80, e.g. request
            // 諸元 against heading 主要諸元.
            int score = ScoreHeading(section.Line, primary, aliasCandidates, preferContains: true);
            if (score < MinScore)
            {
                continue;
            }

            // IsBetter keeps the earlier winner on a full tie, so the first of equal headings
            // stays.
            if (best == null || IsBetter(score, section, best.Score, best.Section))
            {
                best = new WikipediaSectionMatch { Section = section, Score = score };
            }
        }

        return best;
    }

    /// <summary>agent の focus と見出しを直接照合する（登場人物以外の節を拾うとき用）。</summary>
    public static WikipediaSectionMatch MatchFocusHeading(
        IReadOnlyList<WikipediaSectionInfo> sections,
        string focus
    )
    {
        if (sections == null || sections.Count == 0 || string.IsNullOrWhiteSpace(focus))
        {
            return null;
        }

        string normalizedFocus = Normalize(focus);
        if (string.IsNullOrEmpty(normalizedFocus))
        {
            return null;
        }

        WikipediaSectionMatch best = null;
        for (int i = 0; i < sections.Count; i++)
        {
            WikipediaSectionInfo section = sections[i];
            if (section == null || string.IsNullOrWhiteSpace(section.Line))
            {
                continue;
            }

            int score = ScoreHeading(section.Line, normalizedFocus, null, preferContains: false);
            if (score < MinScore)
            {
                continue;
            }

            if (best == null || IsBetter(score, section, best.Score, best.Section))
            {
                best = new WikipediaSectionMatch { Section = section, Score = score };
            }
        }

        return best;
    }

    /// <summary>
    /// Picks the heading with the strongest character keyword: 登場人物 100, キャラクター 90, キャラ 80, 人物 70.
    /// The longer words are tested first because each contains a shorter one later in the list.
    /// Ties prefer the lower Level, then the lower Index, and the result is null when no heading
    /// has a keyword.
    /// </summary>
    public static WikipediaSectionInfo FindCharacterSection(IReadOnlyList<WikipediaSectionInfo> sections)
    {
        if (sections == null || sections.Count == 0)
        {
            return null;
        }

        WikipediaSectionInfo best = null;
        int bestScore = -1;
        for (int i = 0; i < sections.Count; i++)
        {
            WikipediaSectionInfo section = sections[i];
            if (section == null || string.IsNullOrWhiteSpace(section.Line))
            {
                continue;
            }

            string line = Normalize(section.Line);
            int score = 0;
            if (line.IndexOf("登場人物", StringComparison.Ordinal) >= 0)
            {
                score = 100;
            }
            else if (line.IndexOf("キャラクター", StringComparison.Ordinal) >= 0)
            {
                score = 90;
            }
            else if (line.IndexOf("キャラ", StringComparison.Ordinal) >= 0)
            {
                score = 80;
            }
            else if (line.IndexOf("人物", StringComparison.Ordinal) >= 0)
            {
                score = 70;
            }

            if (score <= 0)
            {
                continue;
            }

            // bestScore starts at -1, so the first keyword heading always becomes best before the
            // tie checks on best apply.
            if (score > bestScore
                || (score == bestScore && best != null && section.Level < best.Level)
                || (score == bestScore && best != null && section.Level == best.Level && section.Index < best.Index))
            {
                best = section;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>
    /// Same keyword test without scoring; キャラ and 人物 alone already cover the two longer words.
    /// </summary>
    public static bool IsCharacterSectionTitle(string sectionTitle)
    {
        if (string.IsNullOrWhiteSpace(sectionTitle))
        {
            return false;
        }

        string normalized = Normalize(sectionTitle);
        return normalized.IndexOf("登場人物", StringComparison.Ordinal) >= 0
            || normalized.IndexOf("キャラクター", StringComparison.Ordinal) >= 0
            || normalized.IndexOf("キャラ", StringComparison.Ordinal) >= 0
            || normalized.IndexOf("人物", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// primary is always the request itself; candidates start with it and gain each distinct alias
    /// target, so a self-mapping such as 歴史 to 歴史 adds nothing.
    /// </summary>
    private static void ExpandWithAliases(
        string normalizedRequest,
        out string primary,
        out List<string> candidates
    )
    {
        primary = normalizedRequest;
        candidates = new List<string> { normalizedRequest };

        for (int i = 0; i < AliasHints.Length; i++)
        {
            (string From, string To) alias = AliasHints[i];
            string aliasFrom = Normalize(alias.From);
            string aliasTo = Normalize(alias.To);
            if (!string.Equals(normalizedRequest, aliasFrom, StringComparison.Ordinal)
                && normalizedRequest.IndexOf(aliasFrom, StringComparison.Ordinal) < 0)
            {
                continue;
            }

            if (!candidates.Contains(aliasTo))
            {
                candidates.Add(aliasTo);
            }
        }
    }

    /// <summary>
    /// Takes the highest ScorePair over the primary string and every alias candidate; a blank
    /// heading or primary scores 0.
    /// </summary>
    private static int ScoreHeading(
        string heading,
        string primary,
        List<string> aliasCandidates,
        bool preferContains
    )
    {
        string normalizedHeading = Normalize(heading);
        if (string.IsNullOrEmpty(normalizedHeading) || string.IsNullOrEmpty(primary))
        {
            return 0;
        }

        int score = ScorePair(normalizedHeading, primary, preferContains);
        if (aliasCandidates != null)
        {
            for (int i = 0; i < aliasCandidates.Count; i++)
            {
                string candidate = aliasCandidates[i];
                if (string.IsNullOrEmpty(candidate))
                {
                    continue;
                }

                score = Math.Max(score, ScorePair(normalizedHeading, candidate, preferContains));
            }
        }

        return score;
    }

    /// <summary>
    /// Checks run from strongest to weakest, e.g. heading 諸元 against needle 機体諸元 scores 60 because
    /// the needle contains the heading; with no containment, a 4-character overlap scores 44, and
    /// overlaps under 3 score 0.
    /// </summary>
    private static int ScorePair(string heading, string needle, bool preferContains)
    {
        if (string.Equals(heading, needle, StringComparison.Ordinal))
        {
            return 100;
        }

        if (preferContains && heading.IndexOf(needle, StringComparison.Ordinal) >= 0)
        {
            return 80;
        }

        if (needle.IndexOf(heading, StringComparison.Ordinal) >= 0)
        {
            return 60;
        }

        int lcs = LongestCommonSubstringLength(heading, needle);
        if (lcs < 3)
        {
            return 0;
        }

        return MinScore + Math.Min(lcs, 20);
    }

    /// <summary>
    /// The higher score wins; on equal scores the smaller Level wins, then the smaller Index, and
    /// an exact tie returns false.
    /// </summary>
    private static bool IsBetter(
        int score,
        WikipediaSectionInfo section,
        int bestScore,
        WikipediaSectionInfo bestSection
    )
    {
        if (score > bestScore)
        {
            return true;
        }

        if (score < bestScore)
        {
            return false;
        }

        if (section.Level < bestSection.Level)
        {
            return true;
        }

        if (section.Level > bestSection.Level)
        {
            return false;
        }

        return section.Index < bestSection.Index;
    }

    /// <summary>
    /// Scans substrings of b from min(12, b length) down to 3 and returns the first length found in
    /// a, so the result is 0 or between 3 and 12.
    /// </summary>
    private static int LongestCommonSubstringLength(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return 0;
        }

        int maxLen = Math.Min(12, b.Length);
        for (int len = maxLen; len >= 3; len--)
        {
            for (int start = 0; start <= b.Length - len; start++)
            {
                string token = b.Substring(start, len);
                if (a.IndexOf(token, StringComparison.Ordinal) >= 0)
                {
                    return len;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Same as WikipediaRelevance.Normalize but also drops の, e.g. 機体の諸元 becomes 機体諸元 and then
    /// equals a 機体諸元 request.
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        StringBuilder sb = new StringBuilder(value.Length);
        string normalized = value.Trim().Normalize(NormalizationForm.FormKC);
        for (int i = 0; i < normalized.Length; i++)
        {
            char c = normalized[i];
            if (char.IsWhiteSpace(c)
                || c == '　'
                || c == '・'
                || c == '-'
                || c == '－'
                || c == 'の')
            {
                continue;
            }

            sb.Append(char.ToLower(c, CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }
}
