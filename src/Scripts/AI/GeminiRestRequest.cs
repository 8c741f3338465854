using System;

/// <summary>
/// <see cref="GeminiRestClient"/> に渡す generateContent リクエストの内容。
/// </summary>
public sealed class GeminiRestRequest
{
    public string Prompt { get; set; }
    public float Temperature { get; set; } = 0.7f;

    /// <summary>例: "application/json"。null ならプレーンテキスト。</summary>
    public string ResponseMimeType { get; set; }

    /// <summary>ログに付ける呼び出し元名。</summary>
    public string LogContext { get; set; } = nameof(GeminiRestClient);

    /// <summary>リクエスト中に通知する状態文言（例: "抽出中..."）。</summary>
    public string BusyStatus { get; set; }

    /// <summary>（モデル名, 状態文言）の通知先。</summary>
    public Action<string, string> OnStatusChanged { get; set; }

    public bool VerboseLog { get; set; }
}
