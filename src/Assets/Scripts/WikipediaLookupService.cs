/*
 * Answers a free-text query from Wikipedia through WikipediaLookupApi. It searches, tries at most
 * the first three hits in order, and for each one fetches a summary, skips disambiguation pages
 * and hits that fail WikipediaRelevance.LooksRelevant, then resolves content by requested section,
 * by focus term, or from the default extract. The first candidate that gives an Ok result wins,
 * and a focus or section miss on a relevant candidate also ends the search. Cancellation always
 * propagates as OperationCanceledException, while other API exceptions become an Error result or a
 * skipped candidate. Each path that returns a result writes one Debug.Log summary, and Instance
 * lazily creates one shared service under a static lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>本文先読み検索サービス。</summary>
public sealed class WikipediaLookupService
{
    /// <summary>
    /// Timeout in seconds handed to WikipediaLookupApi; Instance always uses this value, while the
    /// public constructor accepts another.
    /// </summary>
    public const int DefaultTimeoutSeconds = 12;

    /// <summary>
    /// Caps both how many search hits LookupAsync tries and how many FormatHitsForLog prints; e.g.
    /// with 5 hits, only hits 1 to 3 are tried and the log ends with a count of the other 2.
    /// </summary>
    private const int MaxCandidatesToTry = 3;
    /// <summary>
    /// Longest hit description kept in the log before TruncateOneLine appends an ellipsis.
    /// </summary>
    private const int LogSnippetMaxChars = 60;

    /// <summary>
    /// Lock object guarding the lazy creation of _instance, so concurrent first calls to Instance
    /// share one service.
    /// </summary>
    private static readonly object Gate = new object();
    private static WikipediaLookupService _instance;

    private readonly WikipediaLookupApi _api;

    public static WikipediaLookupService Instance
    {
        get
        {
            lock (Gate)
            {
                if (_instance == null)
                {
                    _instance = new WikipediaLookupService();
                }
                return _instance;
            }
        }
    }

    /// <summary>
    /// Each service owns its own WikipediaLookupApi built with the given timeout; instances made
    /// here are separate from Instance.
    /// </summary>
    public WikipediaLookupService(int timeoutSeconds = DefaultTimeoutSeconds)
    {
        _api = new WikipediaLookupApi(timeoutSeconds);
    }

    /// <summary>
    /// Plain lookup with no focus or section, so content always comes from the default extract
    /// path.
    /// </summary>
    public Task<WikipediaLookupResult> LookupAsync(
        string query,
        CancellationToken cancellationToken = default
    )
    {
        return LookupAsync(query, null, null, cancellationToken);
    }

    /// <summary>
    /// Returns Ok, NotFound or Error; API failures are turned into results, and only cancellation
    /// escapes as an exception.
    /// </summary>
    public async Task<WikipediaLookupResult> LookupAsync(
        string query,
        string focus,
        string section,
        CancellationToken cancellationToken = default
    )
    {
        // A blank query becomes empty, and a blank focus or section becomes null so
        // ResolveContentAsync treats it as absent; e.g. a focus of only spaces leads to the
        // default extract path.
        string trimmed = string.IsNullOrWhiteSpace(query) ? string.Empty : query.Trim();
        string trimmedFocus = NormalizeOptional(focus);
        string trimmedSection = NormalizeOptional(section);
        // An empty query returns NotFound with Message query_required before any API call.
        if (string.IsNullOrEmpty(trimmed))
        {
            WikipediaLookupResult requiredResult = new WikipediaLookupResult
            {
                Status = WikipediaLookupStatus.NotFound,
                Query = string.Empty,
                SummaryJa = "何について調べるか教えてください。",
                Message = "query_required",
            };
            LogLookup(trimmed, trimmedFocus, trimmedSection, null, requiredResult, "query が空");
            return requiredResult;
        }

        List<WikipediaSearchHit> hits;
        try
        {
            hits = await _api.SearchAsync(trimmed, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch so a cancelled lookup is not
            // reported as search_failed.
            throw;
        }
        catch (Exception ex)
        {
            // Any other search failure returns Error with Message search_failed; the exception
            // text goes only to the log.
            WikipediaLookupResult err = ErrorResult(trimmed, trimmedFocus, trimmedSection, "search_failed");
            LogLookup(trimmed, trimmedFocus, trimmedSection, null, err, "検索 HTTP 失敗: " + ex.Message);
            return err;
        }

        // No hits gives NotFound with the default Message not_found.
        if (hits == null || hits.Count == 0)
        {
            WikipediaLookupResult nf = NotFoundResult(trimmed, trimmedFocus, trimmedSection);
            LogLookup(trimmed, trimmedFocus, trimmedSection, hits, nf, "検索ヒットなし");
            return nf;
        }

        // Reason the latest candidate was skipped; it only feeds the final log line and never the
        // returned result.
        string lastRejection = null;
        int tryCount = Math.Min(hits.Count, MaxCandidatesToTry);
        for (int i = 0; i < tryCount; i++)
        {
            WikipediaSearchHit hit = hits[i];
            // Null or untitled hits still count toward the three-try limit and leave lastRejection
            // unchanged.
            if (hit == null || string.IsNullOrWhiteSpace(hit.Title))
            {
                continue;
            }

            WikipediaPageSummary summary;
            try
            {
                summary = await _api.FetchSummaryAsync(hit.Title, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A summary failure for one candidate is reported, and the loop moves on to the
                // next hit instead of failing the whole lookup.
                WikipediaLookupDiagnostics.LogApiFailure(
                    "summary",
                    "title='" + hit.Title + "' " + ex.Message
                );
                lastRejection = string.Format("候補{0}「{1}」summary 取得失敗", i + 1, hit.Title);
                continue;
            }

            if (summary == null)
            {
                lastRejection = string.Format("候補{0}「{1}」summary なし", i + 1, hit.Title);
                continue;
            }

            // Pages whose summary type is disambiguation are skipped.
            if (IsDisambiguation(summary.Type))
            {
                lastRejection = string.Format("候補{0}「{1}」曖昧さ回避ページ", i + 1, hit.Title);
                continue;
            }

            // The summary's trimmed title is preferred, and the hit title is used only when the
            // summary has none; this title drives all later fetches.
            string title = string.IsNullOrWhiteSpace(summary.Title) ? hit.Title : summary.Title.Trim();
            // Rule-based guard against search results unrelated to the query; a failing candidate
            // is skipped, not reported as an error.
            if (!WikipediaRelevance.LooksRelevant(
                    trimmed,
                    title,
                    summary.Description,
                    summary.Extract ?? string.Empty))
            {
                lastRejection = string.Format("候補{0}「{1}」クエリと不一致（機械判定）", i + 1, title);
                continue;
            }

            WikipediaLookupResult resolved;
            try
            {
                // A content fetch failure skips this candidate, the same way a summary failure
                // does.
                resolved = await ResolveContentAsync(trimmed, trimmedFocus, trimmedSection, title, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                WikipediaLookupDiagnostics.LogApiFailure(
                    "resolve",
                    "title='" + title + "' " + ex.Message
                );
                lastRejection = string.Format("候補{0}「{1}」本文取得失敗", i + 1, title);
                continue;
            }

            // The first Ok result is returned at once; later candidates are never fetched.
            if (resolved != null && resolved.Status == WikipediaLookupStatus.Ok)
            {
                LogLookup(
                    trimmed,
                    trimmedFocus,
                    trimmedSection,
                    hits,
                    resolved,
                    string.Format("採用「{0}」（候補{1}）", title, i + 1)
                );
                return resolved;
            }

            // A relevant article that lacks the requested focus or section ends the lookup with
            // that NotFound result rather than trying another article; e.g. Message
            // focus_not_found stops here, while extract_empty falls through to the next candidate.
            if (resolved != null
                && resolved.Status == WikipediaLookupStatus.NotFound
                && IsFocusedContentMiss(resolved.Message))
            {
                LogLookup(
                    trimmed,
                    trimmedFocus,
                    trimmedSection,
                    hits,
                    resolved,
                    string.Format("候補{0}「{1}」で{2}", i + 1, title, resolved.Message)
                );
                return resolved;
            }

            // Other outcomes record the resolver's Message (or 本文なし for null) and move on to the
            // next candidate.
            lastRejection = resolved?.Message ?? "本文なし";
        }

        // After every tried candidate fails, a plain not_found result is returned; the specific
        // rejection reason appears only in the log.
        WikipediaLookupResult final =
            NotFoundResult(trimmed, trimmedFocus, trimmedSection);
        LogLookup(
            trimmed,
            trimmedFocus,
            trimmedSection,
            hits,
            final,
            string.IsNullOrEmpty(lastRejection) ? "採用できる候補なし" : lastRejection
        );
        return final;
    }

    /// <summary>
    /// Chooses one path by priority: a section request wins over a focus, and the default extract
    /// is used only when both are absent.
    /// </summary>
    private async Task<WikipediaLookupResult> ResolveContentAsync(
        string query,
        string focus,
        string section,
        string title,
        CancellationToken cancellationToken
    )
    {
        if (!string.IsNullOrEmpty(section))
        {
            return await ResolveSectionRequestAsync(query, focus, section, title, cancellationToken);
        }

        if (!string.IsNullOrEmpty(focus))
        {
            return await ResolveFocusRequestAsync(query, focus, title, cancellationToken);
        }

        return await ResolveDefaultExtractAsync(query, title, cancellationToken);
    }

    /// <summary>
    /// Matches the requested section name against the article's headings, fetches that section's
    /// plain text and returns it truncated, with Message section_ok and the matched heading in
    /// MatchedSectionTitle.
    /// </summary>
    private async Task<WikipediaLookupResult> ResolveSectionRequestAsync(
        string query,
        string focus,
        string section,
        string title,
        CancellationToken cancellationToken
    )
    {
        List<WikipediaSectionInfo> sections =
            await _api.FetchSectionsAsync(title, cancellationToken);
        WikipediaSectionMatch match =
            WikipediaSectionMatcher.MatchSection(sections, section);
        // When no heading scores high enough, the section name is retried as a focus term, so the
        // result then carries it in Focus with Section null and may end as focus_not_found.
        if (match?.Section == null)
        {
            return await ResolveFocusRequestAsync(query, section, title, cancellationToken);
        }

        string sectionText = await _api.FetchSectionPlainTextAsync(
            title,
            match.Section.Index,
            cancellationToken
        );
        // A matched but empty section gives section_empty, which LookupAsync treats as final for
        // the whole lookup.
        if (string.IsNullOrWhiteSpace(sectionText))
        {
            return NotFoundResult(query, focus, section, "section_empty");
        }

        // Flattens the text to one line and cuts it near 1000 characters at a sentence end;
        // BuildOkResult truncates again.
        string truncated = WikipediaRelevance.TruncateForToolExtract(sectionText);

        WikipediaLookupResult result = BuildOkResult(
            query,
            focus,
            section,
            title,
            match.Section.Line,
            truncated,
            "section_ok"
        );
        return result;
    }

    /// <summary>
    /// Searches for a focus term in two stages, each of which returns on success: first an entry in
    /// the character-list section, then a section whose heading matches the focus; if both fail,
    /// the result is focus_not_found.
    /// </summary>
    private async Task<WikipediaLookupResult> ResolveFocusRequestAsync(
        string query,
        string focus,
        string title,
        CancellationToken cancellationToken
    )
    {
        List<WikipediaSectionInfo> sections =
            await _api.FetchSectionsAsync(title, cancellationToken);

        // 1 段目: 登場人物見出し配下の箇条書きから focus ヒットを抽出（1 API）
        WikipediaSectionInfo charSection =
            WikipediaSectionMatcher.FindCharacterSection(sections);
        // Articles without a character-like heading go straight to the heading match.
        if (charSection != null)
        {
            string charText = await _api.FetchSectionPlainTextAsync(
                title,
                charSection.Index,
                cancellationToken
            );
            // The extractor receives the 1000-character tool limit; a null block or a blank body
            // falls through to the heading stage.
            WikipediaCharacterBlockExtractor.CharacterBlock block =
                WikipediaCharacterBlockExtractor.TryExtract(charText, focus, WikipediaRelevance.ToolExtractMaxChars);
            if (block != null && !string.IsNullOrWhiteSpace(block.Body))
            {
                // The reported heading is the character section's heading, a slash and the entry's
                // heading, so MatchedSectionTitle shows both levels.
                string matchedTitleA = charSection.Line + " / " + block.Heading;
                WikipediaLookupResult resultA = BuildOkResult(
                    query,
                    focus,
                    null,
                    title,
                    matchedTitleA,
                    block.Body,
                    "focus_character_ok"
                );
                return resultA;
            }
        }

        // 2 段目: focus と見出しが一致する節（機体・設定など）
        WikipediaSectionMatch headingMatch =
            WikipediaSectionMatcher.MatchFocusHeading(sections, focus);
        // Only headings scoring at least 40 in MatchFocusHeading reach this fetch.
        if (headingMatch?.Section != null)
        {
            string headingText = await _api.FetchSectionPlainTextAsync(
                title,
                headingMatch.Section.Index,
                cancellationToken
            );
            // A matched heading with blank text is treated as no match.
            if (!string.IsNullOrWhiteSpace(headingText))
            {
                string truncated =
                    WikipediaRelevance.TruncateForToolExtract(headingText);
                WikipediaLookupResult resultB = BuildOkResult(
                    query,
                    focus,
                    null,
                    title,
                    headingMatch.Section.Line,
                    truncated,
                    "focus_heading_ok"
                );
                return resultB;
            }
        }

        return NotFoundResult(query, focus, null, "focus_not_found");
    }

    /// <summary>
    /// Default path with no focus or section: requests extract text, falls back to the summary
    /// extract when that is blank, and returns extract_empty when both are blank.
    /// </summary>
    private async Task<WikipediaLookupResult> ResolveDefaultExtractAsync(
        string query,
        string title,
        CancellationToken cancellationToken
    )
    {
        // Up to 1200 characters are requested; TruncateForToolExtract then keeps at most about
        // 1000, ending at the last 。 at or before index 1000 when one lies past index 500.
        string detailedExtract = await _api.FetchExtractCharsAsync(
            title,
            1200,
            cancellationToken
        );
        // The summary is fetched a second time here for this fallback.
        if (string.IsNullOrWhiteSpace(detailedExtract))
        {
            WikipediaPageSummary summary =
                await _api.FetchSummaryAsync(title, cancellationToken);
            detailedExtract = summary?.Extract?.Trim() ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(detailedExtract))
        {
            // extract_empty is not a focused miss, so LookupAsync moves on to the next candidate.
            return NotFoundResult(query, null, null, "extract_empty");
        }

        string truncated =
            WikipediaRelevance.TruncateForToolExtract(detailedExtract);
        WikipediaLookupResult result = BuildOkResult(
            query,
            null,
            null,
            title,
            null,
            truncated,
            "extract_ok"
        );
        return result;
    }

    /// <summary>
    /// Every Ok result is built here: Extract is truncated once more, and SummaryJa is derived from
    /// that same truncated text via BuildFallbackHint.
    /// </summary>
    private static WikipediaLookupResult BuildOkResult(
        string query,
        string focus,
        string section,
        string title,
        string matchedSectionTitle,
        string extract,
        string message
    )
    {
        string truncated = WikipediaRelevance.TruncateForToolExtract(extract);
        WikipediaLookupResult result = new WikipediaLookupResult
        {
            Status = WikipediaLookupStatus.Ok,
            Query = query,
            Focus = focus,
            Section = section,
            MatchedSectionTitle = matchedSectionTitle,
            Title = title,
            Extract = truncated,
            SummaryJa = WikipediaRelevance.BuildFallbackHint(truncated),
            Message = message,
        };
        return result;
    }

    /// <summary>
    /// Writes one multi-line Unity console entry; the cyan color tag relies on Unity rich text, and
    /// the focus and section lines appear only when set.
    /// </summary>
    private static void LogLookup(
        string query,
        string focus,
        string section,
        List<WikipediaSearchHit> hits,
        WikipediaLookupResult result,
        string judgmentDetail
    )
    {
        StringBuilder sb = new StringBuilder(256);
        sb.AppendLine("<color=cyan>[Wikipedia Lookup]</color>");
        sb.Append("  キーワード: ").AppendLine(string.IsNullOrEmpty(query) ? "(空)" : query);
        if (!string.IsNullOrEmpty(focus))
        {
            sb.Append("  focus: ").AppendLine(focus);
        }

        if (!string.IsNullOrEmpty(section))
        {
            sb.Append("  section: ").AppendLine(section);
        }

        sb.Append("  検索結果: ").AppendLine(FormatHitsForLog(hits));
        sb.Append("  最終判断: ").Append(FormatJudgment(result));
        if (!string.IsNullOrEmpty(judgmentDetail))
        {
            sb.Append(" — ").Append(judgmentDetail);
        }

        Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Lists at most the first three hits as numbered titles with short descriptions, e.g. five
    /// hits give "1.A | 2.B | 3.C …他2件"; a null or empty list prints (なし).
    /// </summary>
    private static string FormatHitsForLog(List<WikipediaSearchHit> hits)
    {
        if (hits == null || hits.Count == 0)
        {
            return "(なし)";
        }

        StringBuilder sb = new StringBuilder(128);
        int limit = Math.Min(hits.Count, MaxCandidatesToTry);
        for (int i = 0; i < limit; i++)
        {
            if (i > 0)
            {
                sb.Append(" | ");
            }

            WikipediaSearchHit hit = hits[i];
            // Null hits or blank titles show as ?, which keeps the numbering aligned with the
            // candidate numbers in rejection messages.
            string title = string.IsNullOrWhiteSpace(hit?.Title) ? "?" : hit.Title.Trim();
            string snippet = TruncateOneLine(hit?.Description, LogSnippetMaxChars);
            sb.Append(i + 1).Append('.').Append(title);
            if (!string.IsNullOrEmpty(snippet))
            {
                sb.Append('(').Append(snippet).Append(')');
            }
        }

        if (hits.Count > limit)
        {
            sb.Append(" …他").Append(hits.Count - limit).Append("件");
        }

        return sb.ToString();
    }

    /// <summary>
    /// NotFound and any other status share the default text; only Error includes the Message code.
    /// </summary>
    private static string FormatJudgment(WikipediaLookupResult result)
    {
        if (result == null)
        {
            return "不明";
        }

        switch (result.Status)
        {
            case WikipediaLookupStatus.Ok:
                return "採用（ok） title=" + result.Title +
                    (string.IsNullOrEmpty(result.MatchedSectionTitle)
                        ? string.Empty
                        : " section=" + result.MatchedSectionTitle);
            case WikipediaLookupStatus.Error:
                return "失敗（error） " + result.Message;
            default:
                return "不採用（not_found）";
        }
    }

    /// <summary>
    /// Flattens text to one line, collapses runs of spaces and cuts at maxChars plus an ellipsis;
    /// e.g. a 75-character description with maxChars 60 becomes its first 60 characters followed by
    /// ….
    /// </summary>
    private static string TruncateOneLine(string text, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        string oneLine = text.Trim().Replace('\r', ' ').Replace('\n', ' ');
        // The loop is needed because one pass can leave pairs behind: three spaces still leave two
        // after a single Replace.
        while (oneLine.Contains("  "))
        {
            oneLine = oneLine.Replace("  ", " ");
        }

        if (oneLine.Length <= maxChars)
        {
            return oneLine;
        }

        return oneLine.Substring(0, maxChars) + "…";
    }

    /// <summary>
    /// Compares the summary type to disambiguation, ignoring case and surrounding spaces; a null or
    /// blank type is not disambiguation.
    /// </summary>
    private static bool IsDisambiguation(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            return false;
        }

        string trimmed = type.Trim();
        return string.Equals(trimmed, "disambiguation", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exact, case-sensitive Message codes meaning the article fitted but the requested part did
    /// not; LookupAsync stops on these instead of trying the next candidate.
    /// </summary>
    private static bool IsFocusedContentMiss(string message)
    {
        return string.Equals(message, "focus_not_found", StringComparison.Ordinal)
            || string.Equals(message, "section_not_found", StringComparison.Ordinal)
            || string.Equals(message, "section_empty", StringComparison.Ordinal);
    }

    /// <summary>
    /// Blank input becomes null rather than empty, which matches the IsNullOrEmpty checks in
    /// ResolveContentAsync.
    /// </summary>
    private static string NormalizeOptional(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }

    /// <summary>
    /// NotFound results leave Title, Extract and MatchedSectionTitle null, and the message defaults
    /// to not_found.
    /// </summary>
    private static WikipediaLookupResult NotFoundResult(
        string query,
        string focus,
        string section,
        string message = "not_found"
    )
    {
        WikipediaLookupResult result = new WikipediaLookupResult
        {
            Status = WikipediaLookupStatus.NotFound,
            Query = query,
            Focus = focus,
            Section = section,
            SummaryJa = "見つかりませんでした。",
            Message = message,
        };
        return result;
    }

    /// <summary>
    /// Error results carry a fixed Japanese SummaryJa and a machine-readable Message such as
    /// search_failed.
    /// </summary>
    private static WikipediaLookupResult ErrorResult(
        string query,
        string focus,
        string section,
        string message
    )
    {
        WikipediaLookupResult result = new WikipediaLookupResult
        {
            Status = WikipediaLookupStatus.Error,
            Query = query,
            Focus = focus,
            Section = section,
            SummaryJa = "調べられませんでした。",
            Message = message,
        };
        return result;
    }
}
