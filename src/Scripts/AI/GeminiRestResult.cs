/// <summary>
/// <see cref="GeminiRestClient.GenerateContentAsync"/> の結果。
/// </summary>
public sealed class GeminiRestResult
{
    /// <summary>応答テキスト。失敗時は null。</summary>
    public string Text { get; set; }
    public bool ApiKeyMissing { get; set; }
    public bool ApiKeyInvalid { get; set; }

    /// <summary>再試行待機中のため送信しなかった。</summary>
    public bool CooldownActive { get; set; }

    /// <summary>全候補モデルが 429 を返した。</summary>
    public bool RateLimitExceeded { get; set; }
}
