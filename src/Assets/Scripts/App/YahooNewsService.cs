/*
 * Serves news headlines to the app. GetHeadlinesAsync fetches or reuses a cached RSS feed per
 * category, keeps only articles on the allowed host, and records the first few as the presented
 * list with its category. Later calls pick from that list by 1-based number or by fuzzy title
 * match and open the link with Application.OpenURL. Those lookups therefore see only what the last
 * successful GetHeadlinesAsync call returned. A shared Instance is built lazily with the Unity
 * HTTP client and can be replaced for tests.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public sealed class YahooNewsService
    {
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);
        private static readonly object InstanceLock = new object();
        private static YahooNewsService _instance;

        private readonly INewsHttpClient _http;
        /// <summary>
        /// Injected clock so tests can move time across the cache TTL.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        private readonly Dictionary<YahooNewsCategory, CachedFeed> _cache = new Dictionary<YahooNewsCategory, CachedFeed>();
        /// <summary>
        /// Replaced only on a successful headline fetch, so a failed fetch keeps the previous
        /// numbering usable.
        /// </summary>
        private List<YahooNewsItem> _lastPresentedItems;
        private YahooNewsCategory _lastPresentedCategory;

        public YahooNewsService(INewsHttpClient httpClient, Func<DateTime> utcNow = null)
        {
            _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// The unlocked read skips locking once set; the second check inside the lock stops two
        /// threads from both creating an instance.
        /// </summary>
        public static YahooNewsService Instance
        {
            get
            {
                if (_instance != null) return _instance;
                lock (InstanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new YahooNewsService(new UnityNewsHttpClient());
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Uses the same lock as Instance; passing null makes the next Instance read build a fresh
        /// default.
        /// </summary>
        public static void SetInstanceForTests(YahooNewsService instance)
        {
            lock (InstanceLock)
            {
                _instance = instance;
            }
        }

        /// <summary>直近に見出し一覧で提示したカテゴリ。「1番」などカテゴリ省略時に使う。</summary>
        public YahooNewsCategory LastPresentedCategory => _lastPresentedCategory;

        public async Task<YahooNewsResult> GetHeadlinesAsync(YahooNewsCategory category, int maxItems = 8, CancellationToken cancellationToken = default)
        {
            if (maxItems <= 0) maxItems = 8;
            List<YahooNewsItem> all;
            try
            {
                all = await EnsureFeedAsync(category, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"YahooNewsService: RSS 取得失敗 category={category}: {ex.Message}");
                return YahooNewsResult.Fail(YahooNewsErrorKind.Network, "ニュースの取得に失敗しました。");
            }

            if (all == null || all.Count == 0)
            {
                return YahooNewsResult.Fail(YahooNewsErrorKind.Parse, "ニュース見出しを取得できませんでした。");
            }

            // Items are copied rather than shared with the cache. With 20 cached items and
            // maxItems 8, Index runs 1 to 8.
            var presented = new List<YahooNewsItem>();
            int take = Math.Min(maxItems, all.Count);
            for (int i = 0; i < take; i++)
            {
                YahooNewsItem src = all[i];
                presented.Add(new YahooNewsItem { Index = i + 1, Title = src.Title, Link = src.Link });
            }

            // Both fields are set together, only on success, so a follow-up bare number resolves
            // against this category.
            _lastPresentedItems = presented;
            _lastPresentedCategory = category;

            return new YahooNewsResult
            {
                Ok = true,
                Error = YahooNewsErrorKind.None,
                Category = category,
                CategoryJa = YahooNewsRssParser.GetCategoryJa(category),
                Items = presented,
                SummaryJa = BuildSummaryJa(category, presented)
            };
        }

        /// <summary>
        /// index is 1-based: with 8 presented items, 1 returns the first and 9 fails with a range
        /// message. The link is checked against the host again, even though the fetch filtered it.
        /// </summary>
        public bool TryGetPresentedItem(int index, out YahooNewsItem item, out string errorMessage)
        {
            item = null;
            errorMessage = null;

            if (_lastPresentedItems == null || _lastPresentedItems.Count == 0)
            {
                errorMessage = "先にニュースの見出しを取得してください。";
                return false;
            }

            if (index < 1 || index > _lastPresentedItems.Count)
            {
                errorMessage = $"番号は 1 から {_lastPresentedItems.Count} のあいだで指定してください。";
                return false;
            }

            YahooNewsItem candidate = _lastPresentedItems[index - 1];
            if (candidate == null || string.IsNullOrEmpty(candidate.Link) ||
                !YahooNewsRssParser.IsAllowedArticleUrl(candidate.Link))
            {
                errorMessage = "その記事のリンクを開けません。";
                return false;
            }

            item = candidate;
            return true;
        }

        public bool TryFindPresentedItemByTitleQuery(string query, out YahooNewsItem item, out string errorMessage)
        {
            item = null;
            errorMessage = null;

            if (_lastPresentedItems == null || _lastPresentedItems.Count == 0)
            {
                errorMessage = "先にニュースの見出しを取得してください。";
                return false;
            }

            string normalized = YahooNewsRssParser.NormalizeTitleQuery(query);
            if (string.IsNullOrEmpty(normalized))
            {
                errorMessage = "どの記事か、見出しの言葉で教えてください。";
                return false;
            }

            // Strictly greater scores replace the best, so on a tie the earlier, higher-listed
            // headline wins.
            int bestScore = 0;
            YahooNewsItem best = null;
            for (int i = 0; i < _lastPresentedItems.Count; i++)
            {
                YahooNewsItem candidate = _lastPresentedItems[i];
                if (candidate == null || string.IsNullOrEmpty(candidate.Title)) continue;

                string normalizedTitle = YahooNewsRssParser.NormalizeTitleQuery(candidate.Title);
                int score = YahooNewsRssParser.ScoreTitleMatch(normalized, normalizedTitle);
                if (score <= bestScore) continue;
                bestScore = score;
                best = candidate;
            }

            // Containment scores run into the thousands and always clear this floor; it matters
            // for the overlap tier and when every score was 0.
            int minScore = YahooNewsRssParser.GetMinTitleMatchScore(normalized.Length);
            if (best == null || bestScore < minScore)
            {
                errorMessage = "近い見出しが見つかりませんでした。もう一度見出しの言葉で指定してください。";
                return false;
            }

            if (string.IsNullOrEmpty(best.Link) || !YahooNewsRssParser.IsAllowedArticleUrl(best.Link))
            {
                errorMessage = "その記事のリンクを開けません。";
                return false;
            }

            item = best;
            return true;
        }

        /// <summary>
        /// Validation runs first, so OpenURL is reached only with an in-range index and a link on
        /// the allowed host.
        /// </summary>
        public bool TryOpenPresentedArticle(int index, out string openedTitle, out string errorMessage)
        {
            openedTitle = null;
            if (!TryGetPresentedItem(index, out YahooNewsItem item, out errorMessage))
            {
                return false;
            }

            Application.OpenURL(item.Link);
            openedTitle = item.Title ?? string.Empty;
            return true;
        }

        public bool TryOpenPresentedArticleByTitleQuery(
            string query,
            out string openedTitle,
            out int openedIndex,
            out string errorMessage)
        {
            openedTitle = null;
            openedIndex = 0;
            if (!TryFindPresentedItemByTitleQuery(query, out YahooNewsItem item, out errorMessage))
            {
                return false;
            }

            Application.OpenURL(item.Link);
            openedTitle = item.Title ?? string.Empty;
            openedIndex = item.Index;
            return true;
        }

        private async Task<List<YahooNewsItem>> EnsureFeedAsync(YahooNewsCategory category, CancellationToken ct)
        {
            // ToUniversalTime keeps the TTL comparison in UTC even if an injected clock returns
            // local time; entries that are stale or empty are fetched again.
            DateTime now = _utcNow().ToUniversalTime();
            if (_cache.TryGetValue(category, out CachedFeed cached) &&
                now - cached.FetchedUtc < CacheTtl &&
                cached.Items != null && cached.Items.Count > 0)
            {
                return cached.Items;
            }

            string url = YahooNewsRssParser.GetRssUrl(category);
            NewsHttpResponse response = await _http.GetStringAsync(url, ct);
            // Problems are thrown so GetHeadlinesAsync handles every fetch and parse failure in
            // one catch.
            if (!response.Ok || string.IsNullOrEmpty(response.Body))
            {
                throw new InvalidOperationException(response.Error ?? "rss fetch failed");
            }

            if (!YahooNewsRssParser.TryParseRss(response.Body, out List<YahooNewsItem> parsed, out string parseError))
            {
                throw new InvalidOperationException(parseError ?? "rss parse failed");
            }

            // Links failing the host check are dropped and the rest renumbered from 1, keeping
            // numbers contiguous.
            var safe = new List<YahooNewsItem>();
            int idx = 1;
            for (int i = 0; i < parsed.Count; i++)
            {
                if (!YahooNewsRssParser.IsAllowedArticleUrl(parsed[i].Link)) continue;
                safe.Add(new YahooNewsItem { Index = idx++, Title = parsed[i].Title, Link = parsed[i].Link });
            }

            if (safe.Count == 0)
            {
                throw new InvalidOperationException("no allowed items");
            }

            // Only a non-empty filtered list is cached, stamped with the time read before the
            // request.
            _cache[category] = new CachedFeed { Items = safe, FetchedUtc = now };
            return safe;
        }

        /// <summary>
        /// Reads up to five headlines with their Index and counts the rest: 8 items give headlines
        /// 1 to 5, then a note that 3 more exist.
        /// </summary>
        public static string BuildSummaryJa(YahooNewsCategory category, List<YahooNewsItem> items)
        {
            string categoryJa = YahooNewsRssParser.GetCategoryJa(category);
            if (items == null || items.Count == 0)
            {
                return $"{categoryJa}のニュース見出しを取得できませんでした。";
            }

            var sb = new StringBuilder();
            sb.Append(categoryJa);
            sb.Append("の最新見出しです。");
            int readAloudCount = Math.Min(items.Count, 5);
            for (int i = 0; i < readAloudCount; i++)
            {
                sb.Append(items[i].Index);
                sb.Append("件目、");
                sb.Append(items[i].Title);
                sb.Append('。');
            }

            if (items.Count > readAloudCount)
            {
                sb.Append("他");
                sb.Append(items.Count - readAloudCount);
                sb.Append("件あります。");
            }

            return sb.ToString();
        }

        /// <summary>
        /// A struct, so the dictionary holds copies and an update means assigning a new value, as
        /// EnsureFeedAsync does.
        /// </summary>
        private struct CachedFeed
        {
            public List<YahooNewsItem> Items;
            public DateTime FetchedUtc;
        }
    }
