/*
 * Writes Gemini API errors as Unity warnings prefixed with the caller's context, adding a distinct
 * tag for HTTP 429 rate limits.
 */
using UnityEngine;

/// <summary>
/// Gemini API のエラーを呼び出し元の文脈付きで警告ログに出す。
/// </summary>
public static class GeminiApiErrorLogger
{
    public static void Log(string context, string message)
    {
        Debug.LogWarning($"{context}: {message}");
    }

    public static void LogRateLimit(string context, string message)
    {
        Debug.LogWarning($"{context}: [HTTP 429 レート制限] {message}");
    }
}
