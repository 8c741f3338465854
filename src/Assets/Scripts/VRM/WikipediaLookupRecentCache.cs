/*
 * Keeps recent Wikipedia lookup results in a process-wide dictionary so that a repeated query,
 * focus and section within ten minutes can be answered without a network request. Callers check
 * with TryGet or HasFresh before fetching and call Store afterwards. Both paths build the key
 * through BuildKey, so inputs that differ only in spacing share one entry. Every dictionary access
 * happens under a single lock. The cache holds at most 32 entries and, when full, evicts the one
 * with the oldest store time.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// 直近の Wikipedia 調べもの結果（同じ query / focus / section の再呼び出しは通信せずに返す）。
/// </summary>
public static class WikipediaLookupRecentCache
{
    private const int MaxEntries = 32;
    /// <summary>
    /// Expiry is checked only on read, so a stale entry stays in the dictionary until TryGet meets
    /// it or eviction removes it.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);
    private static readonly object Gate = new object();
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, so queries that differ only in letter case
    /// are cached separately.
    /// </summary>
    private static readonly Dictionary<string, (WikipediaLookupResult Result, DateTime StoredUtc)> Entries =
        new Dictionary<string, (WikipediaLookupResult Result, DateTime StoredUtc)>(StringComparer.Ordinal);

    public static string NormalizeQuery(string query)
    {
        // Trims the text and collapses every whitespace run to one space, for example "  東京   タワー
        // " becomes "東京 タワー"; blank or null input becomes an empty string.
        return string.IsNullOrWhiteSpace(query) ? string.Empty : Regex.Replace(query.Trim(), @"\s+", " ");
    }

    public static string NormalizeOptional(string value)
    {
        // Blank input becomes null, which the concatenation in BuildKey treats the same as an
        // empty string.
        return string.IsNullOrWhiteSpace(value) ? null : NormalizeQuery(value);
    }

    public static bool HasFresh(string query, string focus, string section)
    {
        return TryGet(query, focus, section, out _);
    }

    public static bool TryGet(string query, string focus, string section, out WikipediaLookupResult result)
    {
        result = null;
        string key = BuildKey(query, focus, section);
        lock (Gate)
        {
            if (!Entries.TryGetValue(key, out var entry))
            {
                return false;
            }

            // An expired entry is removed here, so a later Store for the same key starts fresh.
            if (DateTime.UtcNow - entry.StoredUtc > Ttl)
            {
                Entries.Remove(key);
                return false;
            }

            result = entry.Result;
            return true;
        }
    }

    /// <summary>取得できた結果（ok / not_found）を覚える。通信エラーは覚えない。</summary>
    public static void Store(string query, string focus, string section, WikipediaLookupResult result)
    {
        // Error results and blank queries are never cached, so a failed request is retried on the
        // next call.
        if (result == null || result.Status == WikipediaLookupStatus.Error || NormalizeQuery(query).Length == 0)
        {
            return;
        }

        lock (Gate)
        {
            // Eviction scans all entries for the smallest store time and runs only once the count
            // has reached the cap.
            if (Entries.Count >= MaxEntries)
            {
                string oldestKey = null;
                var oldest = DateTime.MaxValue;
                foreach (var pair in Entries)
                {
                    if (pair.Value.StoredUtc < oldest)
                    {
                        oldest = pair.Value.StoredUtc;
                        oldestKey = pair.Key;
                    }
                }

                Entries.Remove(oldestKey);
            }

            Entries[BuildKey(query, focus, section)] = (result, DateTime.UtcNow);
        }
    }

    private static string BuildKey(string query, string focus, string section)
    {
        // The unit-separator character between the parts keeps different splits of the same text
        // from producing the same key.
        return NormalizeQuery(query) + "\u001F" + NormalizeOptional(focus) + "\u001F" + NormalizeOptional(section);
    }
}
