/*
 * Sends one prompt to the Gemini generateContent REST endpoint and reports either the reply text
 * or failure flags in a GeminiRestResult. GenerateContentAsync first checks for a stored API key
 * and an active cooldown. It then builds the JSON body once and posts it to each candidate model
 * in turn, starting with the model that last answered. A reply with text ends the loop, a 429
 * moves on to the next model, an API-key error stops at once, and most other client errors end the
 * loop. When every candidate returns 429, the shared instance enters a ten-minute cooldown, which
 * CanAttemptRequest reports to later calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Gemini REST API（generateContent）の共通クライアント。候補モデルを順に試し、全モデルが 429 のときは 10 分間待機する。
/// </summary>
public sealed class GeminiRestClient
{
    /// <summary>
    /// Order of attempts after PreferredModelName, and the model the client returns to after a full
    /// rate-limit cooldown.
    /// </summary>
    public static readonly string[] FallbackModelNames = { "gemini-2.5-flash", "gemini-2.5-flash-lite", "gemini-2.0-flash" };

    private const double CooldownMinutes = 10;
    private const int TimeoutSeconds = 60;

    public static GeminiRestClient Instance { get; } = new GeminiRestClient();

    /// <summary>API のベース URL（末尾スラッシュなし）。</summary>
    public static string BaseUrl { get; set; } = "https://generativelanguage.googleapis.com";

    /// <summary>
    /// End of the rate-limit cooldown in UTC; MinValue means no cooldown, so CanAttemptRequest
    /// returns true.
    /// </summary>
    private DateTime _cooldownUntilUtc = DateTime.MinValue;

    /// <summary>最後に応答できたモデル（最初に試す）。</summary>
    public string PreferredModelName { get; private set; } = FallbackModelNames[0];

    public bool CanAttemptRequest() => DateTime.UtcNow >= _cooldownUntilUtc;

    /// <summary>
    /// Clamped at zero, so it reads 0 once the cooldown has passed or was never set.
    /// </summary>
    public float GetMinutesUntilNextAttempt() =>
        Mathf.Max(0f, (float)(_cooldownUntilUtc - DateTime.UtcNow).TotalMinutes);

    /// <summary>再試行待機を解除する（API キー再設定時など）。</summary>
    public void ResetConnectionState() => _cooldownUntilUtc = DateTime.MinValue;

    public async Task<GeminiRestResult> GenerateContentAsync(GeminiRestRequest request)
    {
        var result = new GeminiRestResult();
        var apiKey = GeminiApiKeyStore.LoadKey();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            result.ApiKeyMissing = true;
            return result;
        }

        if (!CanAttemptRequest())
        {
            result.CooldownActive = true;
            Report(request, PreferredModelName, "再試行待機");
            return result;
        }

        // The preferred model comes first, then the fallbacks without duplicates: if
        // gemini-2.0-flash is preferred, the order is 2.0-flash, 2.5-flash, 2.5-flash-lite.
        var models = new List<string> { PreferredModelName };
        foreach (var name in FallbackModelNames)
        {
            if (!models.Contains(name))
                models.Add(name);
        }

        var body = Encoding.UTF8.GetBytes(BuildBody(request));
        var rateLimited = 0;
        var lastModel = PreferredModelName;
        foreach (var model in models)
        {
            lastModel = model;
            Report(request, model, string.IsNullOrEmpty(request.BusyStatus) ? "接続中..." : request.BusyStatus);
            using (var www = new UnityWebRequest($"{BaseUrl}/v1beta/models/{model}:generateContent", "POST"))
            {
                www.uploadHandler = new UploadHandlerRaw(body);
                www.downloadHandler = new DownloadHandlerBuffer();
                www.SetRequestHeader("Content-Type", "application/json");
                www.SetRequestHeader("x-goog-api-key", apiKey);
                // TimeoutSeconds is passed for each attempt, not for the whole loop.
                await UnityWebRequestAwaiter.SendWebRequestAsync(www, TimeoutSeconds);

                var code = www.responseCode;
                var responseText = www.downloadHandler?.text ?? string.Empty;
                if (www.result == UnityWebRequest.Result.Success)
                {
                    // A successful HTTP status with no extractable text is not accepted; it is
                    // logged and the next model is tried.
                    result.Text = ExtractReplyText(responseText);
                    if (!string.IsNullOrWhiteSpace(result.Text))
                    {
                        // Remembered so that the next call tries this model first.
                        PreferredModelName = model;
                        Report(request, model, "OK");
                        return result;
                    }

                    GeminiApiErrorLogger.Log(request.LogContext, $"{model}: 応答にテキストがありません。");
                    continue;
                }

                if (code == 429)
                {
                    rateLimited++;
                    GeminiApiErrorLogger.LogRateLimit(request.LogContext, $"{model} がレート制限を返しました。次の候補を試します。");
                    continue;
                }

                // A 401 always counts as a key error. A 400 or 403 counts only when the body
                // mentions API_KEY or API key; otherwise it falls through to the generic handling
                // below.
                if ((code == 400 || code == 401 || code == 403) && IsApiKeyError(code, responseText))
                {
                    result.ApiKeyInvalid = true;
                    Report(request, model, "認証失敗");
                    GeminiApiKeyStore.NotifyAuthenticationFailed();
                    return result;
                }

                GeminiApiErrorLogger.Log(request.LogContext, $"{model}: HTTP {code} {www.error}");
                // A 404 or any 5xx moves on to the next model. Any other code, such as another 4xx
                // or a responseCode of 0, ends the loop.
                if (code != 404 && code < 500)
                    break;
            }
        }

        // Only a 429 from every candidate starts the cooldown; a mix such as one 429 and one 500
        // ends with the error status and no cooldown.
        if (rateLimited == models.Count)
        {
            result.RateLimitExceeded = true;
            _cooldownUntilUtc = DateTime.UtcNow.AddMinutes(CooldownMinutes);
            // After the cooldown, the first attempt uses the first fallback model again.
            PreferredModelName = FallbackModelNames[0];
            Report(request, lastModel, "再試行待機");
        }
        else
        {
            Report(request, lastModel, "エラー");
        }

        return result;
    }

    private static bool IsApiKeyError(long code, string responseText)
    {
        return code == 401
            || responseText.IndexOf("API_KEY", StringComparison.Ordinal) >= 0
            || responseText.IndexOf("API key", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string BuildBody(GeminiRestRequest request)
    {
        var sb = new StringBuilder(256 + (request.Prompt?.Length ?? 0));
        // Produces, for example,
        // {"contents":[{"role":"user","parts":[{"text":"..."}]}],"generationConfig":{"temperature":0.7}}.
        // The prompt is JSON-escaped, and the temperature uses the invariant culture so that no
        // decimal comma appears.
        sb.Append("{\"contents\":[{\"role\":\"user\",\"parts\":[{\"text\":\"")
            .Append(GeminiLiveJsonUtil.EscapeJsonString(request.Prompt))
            .Append("\"}]}],\"generationConfig\":{\"temperature\":")
            .Append(request.Temperature.ToString("0.###", CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(request.ResponseMimeType))
        {
            sb.Append(",\"responseMimeType\":\"").Append(GeminiLiveJsonUtil.EscapeJsonString(request.ResponseMimeType)).Append('"');
        }

        return sb.Append("}}").ToString();
    }

    /// <summary>candidates[0].content.parts[*].text を連結する。</summary>
    private static string ExtractReplyText(string json)
    {
        try
        {
            using (var doc = JsonDocument.Parse(json))
            {
                // Any missing or wrongly typed step returns null, which the caller treats the same
                // as an empty reply.
                if (!doc.RootElement.TryGetProperty("candidates", out var candidates)
                    || candidates.ValueKind != JsonValueKind.Array
                    || candidates.GetArrayLength() == 0
                    || !candidates[0].TryGetProperty("content", out var content)
                    || !content.TryGetProperty("parts", out var parts)
                    || parts.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }

                var sb = new StringBuilder();
                // Joins every text part of the first candidate and skips parts that lack a string
                // text.
                foreach (var part in parts.EnumerateArray())
                {
                    if (part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                        sb.Append(text.GetString());
                }

                return sb.ToString();
            }
        }
        catch (Exception e) when (e is JsonException || e is InvalidOperationException)
        {
            // InvalidOperationException covers TryGetProperty on an element that is not an object,
            // such as an array at the root.
            return null;
        }
    }

    /// <summary>
    /// Passes the model and status to the caller's callback, and writes to the Unity console only
    /// when VerboseLog is set.
    /// </summary>
    private static void Report(GeminiRestRequest request, string model, string status)
    {
        request.OnStatusChanged?.Invoke(model, status);
        if (request.VerboseLog)
        {
            Debug.Log($"{request.LogContext}: Gemini REST {model} → {status}");
        }
    }
}
