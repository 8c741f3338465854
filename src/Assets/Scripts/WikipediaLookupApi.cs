/*
 * Wraps the Japanese Wikipedia endpoints in five async methods. Each one builds a URL, calls
 * GetJsonAsync, and maps the shared Response shape into a small public result class. GetJsonAsync
 * owns the request: it sets the timeout and User-Agent, polls until completion while watching the
 * cancellation token, and raises InvalidOperationException for transport failures, a null parse
 * result, or an API error object. Section wikitext passes through WikitextToPlainText, a fixed
 * sequence of regex passes followed by a line-by-line rewrite into the heading and '・' form that
 * WikipediaCharacterBlockExtractor reads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

// 日本語 Wikipedia（ja.wikipedia.org）への HTTP 呼び出し。使う URL と読む JSON:
// 検索:   GET https://ja.wikipedia.org/w/api.php?action=query&list=search&format=json&formatversion=2&utf8=1&srlimit=5&srsearch={q}
//         → {"query":{"search":[{"title":"…","snippet":"…<span class=\"searchmatch\">…</span>…"}]}}
// 要約:   GET https://ja.wikipedia.org/api/rest_v1/page/summary/{title（空白は _）}
//         → {"type":"standard|disambiguation|…","title":"…","description":"…","extract":"…"}（無い記事は HTTP 404）
// 節一覧: GET https://ja.wikipedia.org/w/api.php?action=parse&prop=sections&format=json&formatversion=2&redirects=1&page={title}
//         → {"parse":{"title":"…","sections":[{"level":"2","line":"登場人物","index":"3"}]}}（level と index は文字列）
// 節本文: GET https://ja.wikipedia.org/w/api.php?action=parse&prop=wikitext&format=json&formatversion=2&redirects=1&section={N}&page={title}
//         → {"parse":{"title":"…","wikitext":"== 登場人物 ==\n; 名前\n: 説明…"}}（プレーンテキストにし、先頭の節見出し行は除く）
// 抜粋:   GET https://ja.wikipedia.org/w/api.php?action=query&prop=extracts&explaintext=1&format=json&formatversion=2&redirects=1&exchars={N}&titles={title}
//         → {"query":{"pages":[{"title":"…","extract":"…"}]}}
// API のエラーは HTTP 200 で {"error":{"code":"missingtitle","info":"…"}}。
// プレーンテキストでは見出しを「== 見出し ==」の行、定義語（;）と箇条書き（* #）を「・」で始まる行にする。

/// <summary>日本語 Wikipedia の検索・要約・節・抜粋を取得する。失敗時は例外を投げる。</summary>
public sealed class WikipediaLookupApi
{
    /// <summary>
    /// Already carries format and formatversion, so each call only appends '&amp;' parameters.
    /// </summary>
    private const string ApiUrl = "https://ja.wikipedia.org/w/api.php?format=json&formatversion=2";
    private const string SummaryUrl = "https://ja.wikipedia.org/api/rest_v1/page/summary/";
    private const string UserAgent = "VrmAiFriendWikipedia/0.9.3";

    /// <summary>
    /// Singleline lets a match span lines, and the lazy .*? stops at the first closing marker, so
    /// text between two comments survives.
    /// </summary>
    private static readonly Regex CommentPattern = new Regex(@"<!--.*?-->", RegexOptions.Singleline);
    private static readonly Regex RefPattern = new Regex(@"<ref[^>]*/>|<ref[^>]*>.*?</ref>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    /// <summary>
    /// Also matches one level of nested [[...]] inside captions; these links are dropped entirely
    /// rather than reduced to text.
    /// </summary>
    private static readonly Regex FileLinkPattern = new Regex(@"\[\[(?:File|Image|ファイル|画像|Category|カテゴリ):(?:[^\[\]]|\[\[[^\]]*\]\])*\]\]", RegexOptions.IgnoreCase);
    /// <summary>
    /// Captures the label of [[target|label]] or the target of [[target]].
    /// </summary>
    private static readonly Regex LinkPattern = new Regex(@"\[\[(?:[^\]|]*\|)?([^\]]*)\]\]");
    /// <summary>
    /// Matches only templates with no braces inside, so nested templates are peeled from the inside
    /// out by the loop in WikitextToPlainText.
    /// </summary>
    private static readonly Regex InnermostTemplatePattern = new Regex(@"\{\{([^{}]*)\}\}");
    /// <summary>
    /// Multiline makes ^ match at line starts, so a table runs from a line opening with '{|' to the
    /// first line opening with '|}'.
    /// </summary>
    private static readonly Regex TablePattern = new Regex(@"^\s*\{\|.*?^\s*\|\}", RegexOptions.Singleline | RegexOptions.Multiline);
    /// <summary>
    /// Keeps only the text of [url text] or [//url text]; a bare [url] becomes empty.
    /// </summary>
    private static readonly Regex ExternalLinkPattern = new Regex(@"\[(?:https?:)?//[^\s\]]+\s*([^\]]*)\]");
    private static readonly Regex LineBreakTagPattern = new Regex(@"<br\s*/?>", RegexOptions.IgnoreCase);
    private static readonly Regex TagPattern = new Regex(@"<[^>]+>");
    /// <summary>
    /// Group 1 is the opening '=' run; the closing run isn't counted, so '== A =' is still level 2.
    /// </summary>
    private static readonly Regex HeadingPattern = new Regex(@"^(=+)\s*(.*?)\s*=+$");

    private readonly int _timeoutSeconds;

    public WikipediaLookupApi(int timeoutSeconds)
    {
        // Raised to at least 1, because UnityWebRequest treats a timeout of 0 as no timeout.
        _timeoutSeconds = Math.Max(1, timeoutSeconds);
    }

    public async Task<List<WikipediaSearchHit>> SearchAsync(string query, CancellationToken cancellationToken)
    {
        Response res = await GetJsonAsync(
            ApiUrl + "&action=query&list=search&utf8=1&srlimit=5&srsearch=" + Uri.EscapeDataString(query), cancellationToken);
        var hits = new List<WikipediaSearchHit>();
        // A reply without a search list gives an empty list, not an exception.
        if (res.query?.search == null)
        {
            return hits;
        }

        foreach (SearchItem item in res.query.search)
        {
            if (!string.IsNullOrWhiteSpace(item?.title))
            {
                // Snippets contain match-highlight span tags and entities; StripHtml removes the
                // tags, then decodes.
                hits.Add(new WikipediaSearchHit { Title = item.title, Description = StripHtml(item.snippet) });
            }
        }

        return hits;
    }

    public async Task<WikipediaPageSummary> FetchSummaryAsync(string title, CancellationToken cancellationToken)
    {
        Response res = await GetJsonAsync(
            SummaryUrl + Uri.EscapeDataString(title.Trim().Replace(' ', '_')), cancellationToken);
        return new WikipediaPageSummary { Type = res.type, Title = res.title, Description = res.description, Extract = res.extract };
    }

    public async Task<List<WikipediaSectionInfo>> FetchSectionsAsync(string title, CancellationToken cancellationToken)
    {
        Response res = await GetJsonAsync(
            ApiUrl + "&action=parse&prop=sections&redirects=1&page=" + Uri.EscapeDataString(title), cancellationToken);
        var sections = new List<WikipediaSectionInfo>();
        if (res.parse?.sections == null)
        {
            return sections;
        }

        foreach (SectionItem item in res.parse.sections)
        {
            // 他ページから読み込んだ節は index が "T-1" のようになるので除く
            if (item != null && int.TryParse(item.index, out int index))
            {
                sections.Add(new WikipediaSectionInfo
                {
                    Index = index,
                    Line = StripHtml(item.line),
                    Level = int.TryParse(item.level, out int level) ? level : 2,
                });
            }
        }

        return sections;
    }

    public async Task<string> FetchSectionPlainTextAsync(string title, int index, CancellationToken cancellationToken)
    {
        Response res = await GetJsonAsync(
            ApiUrl + "&action=parse&prop=wikitext&redirects=1&section=" + index + "&page=" + Uri.EscapeDataString(title),
            cancellationToken);
        // Missing wikitext becomes an empty string, which is returned unchanged below.
        string plain = WikitextToPlainText(res.parse?.wikitext);
        int firstBreak = plain.IndexOf('\n');
        string firstLine = firstBreak < 0 ? plain : plain.Substring(0, firstBreak);
        // Runs on the converted text, whose headings are already normalized, so '== Cast ==\n・A'
        // returns '・A'.
        if (!HeadingPattern.IsMatch(firstLine))
        {
            return plain;
        }

        // 節自身の見出し行は除く（見出しは呼び出し側が WikipediaSectionInfo.Line で持つ）
        return firstBreak < 0 ? string.Empty : plain.Substring(firstBreak + 1);
    }

    public async Task<string> FetchExtractCharsAsync(string title, int chars, CancellationToken cancellationToken)
    {
        Response res = await GetJsonAsync(
            ApiUrl + "&action=query&prop=extracts&explaintext=1&redirects=1&exchars=" + chars + "&titles=" + Uri.EscapeDataString(title),
            cancellationToken);
        PageItem[] pages = res.query?.pages;
        // Only the first page is read, with its extract trimmed; no pages or a null extract gives
        // an empty string.
        return pages != null && pages.Length > 0 ? (pages[0]?.extract ?? string.Empty).Trim() : string.Empty;
    }

    private async Task<Response> GetJsonAsync(string url, CancellationToken cancellationToken)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.timeout = _timeoutSeconds;
            request.SetRequestHeader("User-Agent", UserAgent);
            UnityWebRequestAsyncOperation op = request.SendWebRequest();
            // Polls rather than awaiting a callback so the token can be checked between yields.
            while (!op.isDone)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Aborts the transfer before throwing; the using block then disposes the
                    // request.
                    request.Abort();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                await Task.Yield();
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                // Covers connection errors, timeouts and error status codes, and puts the URL in
                // the message.
                throw new InvalidOperationException($"HTTP {request.responseCode} {request.error} ({url})");
            }

            Response res = JsonUtility.FromJson<Response>(request.downloadHandler?.text ?? string.Empty);
            if (res == null)
            {
                throw new InvalidOperationException("empty response (" + url + ")");
            }

            // The action API reports errors inside a 200 body, so they are checked only after
            // transport has succeeded.
            if (!string.IsNullOrEmpty(res.error?.code))
            {
                throw new InvalidOperationException(res.error.code + ": " + res.error.info);
            }

            return res;
        }
    }

    private static string StripHtml(string html)
    {
        return string.IsNullOrEmpty(html) ? string.Empty : WebUtility.HtmlDecode(TagPattern.Replace(html, string.Empty)).Trim();
    }

    /// <summary>wikitext から注釈・テンプレート・表・リンク記法を除き、行の構造を残したプレーンテキストにする。</summary>
    private static string WikitextToPlainText(string wikitext)
    {
        if (string.IsNullOrWhiteSpace(wikitext))
        {
            return string.Empty;
        }

        // Comments and refs go first so their contents can't leak links or templates, and file
        // links go before LinkPattern so their captions aren't kept as text.
        string text = CommentPattern.Replace(wikitext, string.Empty);
        text = RefPattern.Replace(text, string.Empty);
        text = FileLinkPattern.Replace(text, string.Empty);
        text = LinkPattern.Replace(text, "$1");
        string previous;
        // Repeats until nothing changes, resolving nesting from the inside out:
        // {{lang|en|{{small|x}}}} becomes {{lang|en|x}}, then x.
        do
        {
            previous = text;
            text = InnermostTemplatePattern.Replace(text, m => KeepTemplateText(m.Groups[1].Value));
        }
        while (text != previous);

        // Runs after template expansion, so templates inside a table are resolved first and then
        // discarded along with it.
        text = TablePattern.Replace(text, string.Empty);
        text = ExternalLinkPattern.Replace(text, "$1");
        text = LineBreakTagPattern.Replace(text, "\n");
        // Bold ''' is removed before italic '', so '''x''' becomes x rather than 'x'.
        text = TagPattern.Replace(text, string.Empty).Replace("'''", string.Empty).Replace("''", string.Empty);
        text = WebUtility.HtmlDecode(text);

        var sb = new StringBuilder(text.Length);
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            Match heading = HeadingPattern.Match(line);
            if (heading.Success)
            {
                string marks = heading.Groups[1].Value;
                // Rebuilds headings with single spaces, e.g. '==Cast==' becomes '== Cast =='.
                sb.Append(marks).Append(' ').Append(heading.Groups[2].Value).Append(' ').Append(marks).Append('\n');
            }
            else if (line[0] == ';')
            {
                string term = line.TrimStart(';').Trim();
                // '; A : B' becomes a '・A' line followed by a 'B' line; a colon at position 0 is
                // not treated as a split.
                int colon = term.IndexOf(':');
                sb.Append('・').Append(colon > 0 ? term.Substring(0, colon).Trim() : term).Append('\n');
                if (colon > 0 && colon < term.Length - 1)
                {
                    sb.Append(term.Substring(colon + 1).Trim()).Append('\n');
                }
            }
            else if (line[0] == '*' || line[0] == '#')
            {
                // Bullets and numbered items of any depth become one flat '・' line, so the nesting
                // is lost.
                sb.Append('・').Append(line.TrimStart('*', '#', ':', ';').Trim()).Append('\n');
            }
            else
            {
                // Description lines starting with ':' and ordinary paragraphs both become plain
                // body lines.
                sb.Append(line.TrimStart(':').Trim()).Append('\n');
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>本文に表示されるテンプレート（読み仮名・アンカー・言語など）だけ中身を残す。</summary>
    private static string KeepTemplateText(string inner)
    {
        var positional = new List<string>();
        string[] parts = inner.Split('|');
        // Index 0 is the template name; named arguments (those containing '=') are skipped, so
        // {{ruby|A|a}} yields 'A'.
        for (int i = 1; i < parts.Length; i++)
        {
            if (parts[i].IndexOf('=') < 0)
            {
                positional.Add(parts[i].Trim());
            }
        }

        switch (parts[0].Trim().ToLowerInvariant())
        {
            case "vanchor":
            case "anchors":
            case "読み仮名":
            case "読み仮名_ruby不使用":
            case "ruby":
            case "仮リンク":
            case "nowrap":
            case "small":
                return positional.Count > 0 ? positional[0] : string.Empty;
            case "lang":
                // {{lang|en|word}} yields 'word'.
                return positional.Count > 1 ? positional[1] : string.Empty;
            default:
                // Any other template is dropped entirely.
                return string.Empty;
        }
    }

    // JsonUtility 用の受け皿（上の JSON の形）。
    [Serializable]
    private sealed class Response
    {
        /// <summary>
        /// A single class covers every endpoint, and each method reads only the fields its endpoint
        /// returns.
        /// </summary>
        public ApiError error;
        public QueryPart query;
        public ParsePart parse;
        public string type;
        public string title;
        public string description;
        public string extract;
    }

    [Serializable]
    private sealed class ApiError
    {
        public string code;
        public string info;
    }

    [Serializable]
    private sealed class QueryPart
    {
        public SearchItem[] search;
        public PageItem[] pages;
    }

    [Serializable]
    private sealed class SearchItem
    {
        public string title;
        public string snippet;
    }

    [Serializable]
    private sealed class PageItem
    {
        public string title;
        public string extract;
    }

    [Serializable]
    private sealed class ParsePart
    {
        public string title;
        public string wikitext;
        public SectionItem[] sections;
    }

    [Serializable]
    private sealed class SectionItem
    {
        public string level;
        public string line;
        public string index;
    }
}
