/*
 * Keeps one API key in a small JSON file under Unity's persistent data path, trimming it on save
 * and on load. A static event passes authentication failures, raised elsewhere through
 * NotifyAuthenticationFailed, on to subscribers.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// GEMINI API キーの永続化と、認証失敗の通知。
/// </summary>
public static class GeminiApiKeyStore
{
    private const string FileName = "gemini_api_key.json";

    /// <summary>API キーでの認証に失敗したとき（引数は表示用メッセージ。null なら既定文言）。</summary>
    public static event Action<string> OnAuthenticationFailed;

    [Serializable]
    private class Data
    {
        public string apiKey = string.Empty;
    }

    public static bool HasKey()
    {
        // LoadKey already trims, so a saved key made only of spaces reads as empty and counts as
        // absent.
        return !string.IsNullOrWhiteSpace(LoadKey());
    }

    /// <summary>保存済みのキー。無ければ空文字。</summary>
    public static string LoadKey()
    {
        var path = GetFilePath();
        if (!File.Exists(path))
        {
            return string.Empty;
        }

        // Any read or parse error is logged and returns an empty string, so callers treat a
        // corrupt file the same as a missing one.
        try
        {
            var data = JsonUtility.FromJson<Data>(File.ReadAllText(path));
            return data?.apiKey?.Trim() ?? string.Empty;
        }
        catch (Exception e)
        {
            Debug.LogWarning("GeminiApiKeyStore: 読み込み失敗: " + e.Message);
            return string.Empty;
        }
    }

    public static void SaveKey(string apiKey)
    {
        var data = new Data { apiKey = apiKey?.Trim() ?? string.Empty };
        File.WriteAllText(GetFilePath(), JsonUtility.ToJson(data));
    }

    public static void NotifyAuthenticationFailed(string message = null)
    {
        OnAuthenticationFailed?.Invoke(message);
    }

    private static string GetFilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }
}
