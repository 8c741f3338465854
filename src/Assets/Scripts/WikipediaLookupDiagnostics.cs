/*
 * Formats a tagged Unity warning naming the failed lookup stage and detail.
 */
using UnityEngine;

/// <summary>Wikipedia 先読み検索の診断ログ。</summary>
public static class WikipediaLookupDiagnostics
{
    public static void LogApiFailure(string stage, string detail)
    {
        Debug.LogWarning($"[Wikipedia Lookup] API 失敗 stage={stage} {detail}");
    }
}
