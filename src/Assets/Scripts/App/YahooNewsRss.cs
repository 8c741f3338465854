/*
 * Maps news categories to RSS feed URLs, Japanese labels and ids, turns loose user text into a
 * category, and parses RSS XML into numbered headline items. It also supplies the pieces the
 * service uses to find a shown headline from spoken text. NormalizeTitleQuery strips spacing,
 * quote marks and one request phrase. ScoreTitleMatch ranks a query against a title and falls back
 * to the longest common substring. GetMinTitleMatchScore sets the floor that such overlap must
 * reach. IsAllowedArticleUrl limits links to HTTPS on one news host. All members here are static
 * and keep no state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Index is 1-based and counts only kept items, not raw RSS entries.
/// </summary>
public sealed class YahooNewsItem
    {
        public int Index;
        public string Title;
        public string Link;
    }

    public sealed class YahooNewsResult
    {
        public bool Ok;
        public YahooNewsErrorKind Error;
        public YahooNewsCategory Category;
        public string CategoryJa;
        public List<YahooNewsItem> Items;
        public string SummaryJa;

        /// <summary>
        /// Items is an empty list and SummaryJa non-null, so callers can read both without null
        /// checks.
        /// </summary>
        public static YahooNewsResult Fail(YahooNewsErrorKind error, string summaryJa)
        {
            return new YahooNewsResult
            {
                Ok = false,
                Error = error,
                Items = new List<YahooNewsItem>(),
                SummaryJa = summaryJa ?? string.Empty
            };
        }
    }

    /// <summary>Yahoo!ニュース RSS（https://news.yahoo.co.jp/rss/topics/xxx.xml）のパースと分類。</summary>
    public static class YahooNewsRssParser
    {
        public const string RssBaseUrl = "https://news.yahoo.co.jp/rss/topics/";

        /// <summary>
        /// Unknown enum values fall through to the top-picks feed, the same as Top; GetCategoryJa
        /// and GetCategoryId use the same fallback.
        /// </summary>
        public static string GetRssUrl(YahooNewsCategory category)
        {
            switch (category)
            {
                case YahooNewsCategory.Domestic: return RssBaseUrl + "domestic.xml";
                case YahooNewsCategory.World: return RssBaseUrl + "world.xml";
                case YahooNewsCategory.Business: return RssBaseUrl + "business.xml";
                case YahooNewsCategory.Entertainment: return RssBaseUrl + "entertainment.xml";
                case YahooNewsCategory.Sports: return RssBaseUrl + "sports.xml";
                case YahooNewsCategory.It: return RssBaseUrl + "it.xml";
                case YahooNewsCategory.Local: return RssBaseUrl + "local.xml";
                case YahooNewsCategory.Top:
                default: return RssBaseUrl + "top-picks.xml";
            }
        }

        public static string GetCategoryJa(YahooNewsCategory category)
        {
            switch (category)
            {
                case YahooNewsCategory.Domestic: return "国内";
                case YahooNewsCategory.World: return "国際";
                case YahooNewsCategory.Business: return "経済";
                case YahooNewsCategory.Entertainment: return "エンタメ";
                case YahooNewsCategory.Sports: return "スポーツ";
                case YahooNewsCategory.It: return "IT・科学";
                case YahooNewsCategory.Local: return "地域";
                case YahooNewsCategory.Top:
                default: return "主要";
            }
        }

        public static string GetCategoryId(YahooNewsCategory category)
        {
            switch (category)
            {
                case YahooNewsCategory.Domestic: return "domestic";
                case YahooNewsCategory.World: return "world";
                case YahooNewsCategory.Business: return "business";
                case YahooNewsCategory.Entertainment: return "entertainment";
                case YahooNewsCategory.Sports: return "sports";
                case YahooNewsCategory.It: return "it";
                case YahooNewsCategory.Local: return "local";
                case YahooNewsCategory.Top:
                default: return "top";
            }
        }

        /// <summary>
        /// Input is trimmed and lowercased invariantly, so " World " matches; Japanese aliases are
        /// unaffected by casing, and "IT・科学" lowercases to the listed "it・科学". On failure category
        /// stays Top, so callers must check the return value, not the out value.
        /// </summary>
        public static bool TryParseCategory(string raw, out YahooNewsCategory category)
        {
            category = YahooNewsCategory.Top;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            switch (raw.Trim().ToLowerInvariant())
            {
                case "top":
                case "top-picks":
                case "top_picks":
                case "主要":
                case "トップ":
                case "主要トピックス":
                    category = YahooNewsCategory.Top; return true;
                case "domestic":
                case "国内":
                    category = YahooNewsCategory.Domestic; return true;
                case "world":
                case "国際":
                case "海外":
                    category = YahooNewsCategory.World; return true;
                case "business":
                case "経済":
                case "ビジネス":
                    category = YahooNewsCategory.Business; return true;
                case "entertainment":
                case "エンタメ":
                case "エンターテインメント":
                    category = YahooNewsCategory.Entertainment; return true;
                case "sports":
                case "スポーツ":
                    category = YahooNewsCategory.Sports; return true;
                case "it":
                case "science":
                case "it・科学":
                case "it科学":
                case "科学":
                    category = YahooNewsCategory.It; return true;
                case "local":
                case "地域":
                    category = YahooNewsCategory.Local; return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// items is always a fresh list, even on failure. Expects root, then channel, then item;
        /// malformed XML is caught and its message returned as error instead of thrown.
        /// </summary>
        public static bool TryParseRss(string xml, out List<YahooNewsItem> items, out string error)
        {
            items = new List<YahooNewsItem>();
            error = null;
            if (string.IsNullOrWhiteSpace(xml))
            {
                error = "rss empty";
                return false;
            }

            try
            {
                XDocument doc = XDocument.Parse(xml);
                XElement channel = doc.Root?.Element("channel");
                if (channel == null)
                {
                    error = "channel missing";
                    return false;
                }

                // Numbering counts kept items only: if the second entry lacks a link, the third
                // becomes Index 2.
                int index = 1;
                foreach (XElement item in channel.Elements("item"))
                {
                    string title = (item.Element("title")?.Value ?? string.Empty).Trim();
                    string link = (item.Element("link")?.Value ?? string.Empty).Trim();
                    // Entries missing a title or link are skipped rather than failing the whole
                    // feed.
                    if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(link)) continue;
                    items.Add(new YahooNewsItem { Index = index++, Title = title, Link = link });
                }

                if (items.Count == 0)
                {
                    error = "no items";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Yahoo 一覧配下の記事 URL のみ許可する（キャッシュ・open 用ガード）。</summary>
        public static bool IsAllowedArticleUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri)) return false;
            // Requires an absolute https URI whose host equals the one host below, ignoring case;
            // plain http and other hosts, subdomains included, are rejected.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals(uri.Host, "news.yahoo.co.jp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>「について詳しく教えて」などの語尾を落とし、見出し検索用のクエリに正規化する。</summary>
        public static string NormalizeTitleQuery(string raw)
        {
            // Whitespace anywhere and Japanese and ASCII quote marks are removed before tail
            // stripping. For example, "「円安」 について詳しく教えて" becomes "円安について詳しく教えて" and then "円安".
            // Titles go through the same function, so both sides of a comparison lose spacing and
            // quotes alike.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

            var sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (char.IsWhiteSpace(c)) continue;
                if (c == '「' || c == '」' || c == '『' || c == '』' ||
                    c == '"' || c == '\'' || c == '“' || c == '”')
                {
                    continue;
                }
                sb.Append(c);
            }

            string q = sb.ToString();
            // Longer phrases come before their shorter endings, so a whole request phrase goes in
            // one piece. "について詳しく教えて" is tried before "詳しく教えて", which would otherwise leave
            // "円安について".
            string[] tails =
            {
                "についてもっと詳しく教えて",
                "についてもっと詳しく",
                "について詳しく教えて",
                "について詳しく",
                "をもっと詳しく教えて",
                "をもっと詳しく",
                "を詳しく教えて",
                "を詳しく",
                "の記事を開いて",
                "の記事を教えて",
                "の記事について",
                "の記事",
                "のニュースについて",
                "のニュース",
                "について",
                "詳しく教えて",
                "もっと詳しく",
                "詳しく",
                "を開いて",
                "教えて",
                "開いて"
            };

            foreach (string tail in tails)
            {
                // A tail as long as the whole query is skipped, so a bare "教えて" is kept rather
                // than emptied.
                if (q.Length <= tail.Length) continue;
                if (!q.EndsWith(tail, StringComparison.Ordinal)) continue;
                q = q.Substring(0, q.Length - tail.Length);
                // Only the first matching tail is removed; stacked phrases are not peeled
                // repeatedly.
                break;
            }

            return q.Trim();
        }

        /// <summary>クエリ長に応じた最低一致スコア（広すぎるマッチを防ぐ）。</summary>
        public static int GetMinTitleMatchScore(int queryLength)
        {
            // Worked values: length 2 needs 2, length 3 needs max(3,2)=3, length 6 needs
            // max(4,4)=4, length 9 needs max(4,6)=6. Length 1 needs 2, which overlap cannot reach,
            // so a one-character query can match only through exact or containment tiers.
            if (queryLength <= 0) return int.MaxValue;
            if (queryLength <= 2) return 2;
            if (queryLength <= 4) return Math.Max(3, queryLength - 1);
            return Math.Max(4, (queryLength * 2) / 3);
        }

        public static int ScoreTitleMatch(string normalizedQuery, string normalizedTitle)
        {
            // Tiers keep match kinds apart for headline-length strings. An exact match scores
            // 10000 plus length. A title containing the query scores 5000 plus ten per query char.
            // A query containing the title scores 4000 plus ten per title char. Partial overlap
            // scores far lower.
            if (string.IsNullOrEmpty(normalizedQuery) || string.IsNullOrEmpty(normalizedTitle)) return 0;
            if (string.Equals(normalizedQuery, normalizedTitle, StringComparison.Ordinal))
            {
                return 10000 + normalizedQuery.Length;
            }

            if (normalizedTitle.IndexOf(normalizedQuery, StringComparison.Ordinal) >= 0)
            {
                return 5000 + normalizedQuery.Length * 10;
            }

            if (normalizedQuery.IndexOf(normalizedTitle, StringComparison.Ordinal) >= 0)
            {
                return 4000 + normalizedTitle.Length * 10;
            }

            // Example: query "abcdef" against title "xxcdefyy" has no containment and an overlap
            // of "cdef" = 4. The floor for length 6 is 4, coverage is 400/6 = 66 by integer
            // division, and the score is 40 + 66 = 106. An overlap of 3 would return 0.
            int overlap = LongestCommonSubstringLength(normalizedQuery, normalizedTitle);
            if (overlap < GetMinTitleMatchScore(normalizedQuery.Length)) return 0;
            int coverage = overlap * 100 / Math.Max(1, normalizedQuery.Length);
            return overlap * 10 + coverage;
        }

        /// <summary>
        /// Dynamic programming over two rolling rows: curr[i] is the length of the common run
        /// ending at a[i-1] and b[j-1], and a mismatch resets it to 0. Swapping so a is the shorter
        /// string keeps rows at its length plus one. Example: "abcde" and "xbcdy" give 3, for
        /// "bcd".
        /// </summary>
        private static int LongestCommonSubstringLength(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0;
            if (a.Length > b.Length)
            {
                string t = a;
                a = b;
                b = t;
            }

            int best = 0;
            int[] prev = new int[a.Length + 1];
            int[] curr = new int[a.Length + 1];
            for (int j = 1; j <= b.Length; j++)
            {
                for (int i = 1; i <= a.Length; i++)
                {
                    if (a[i - 1] == b[j - 1])
                    {
                        curr[i] = prev[i - 1] + 1;
                        if (curr[i] > best) best = curr[i];
                    }
                    else
                    {
                        curr[i] = 0;
                    }
                }

                // After the swap, prev holds the row just computed and the older row is zeroed for
                // reuse as curr.
                int[] tmp = prev;
                prev = curr;
                curr = tmp;
                Array.Clear(curr, 0, curr.Length);
            }

            return best;
        }
    }
