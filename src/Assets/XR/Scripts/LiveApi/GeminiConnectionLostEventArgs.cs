using System;

/// <summary>Gemini Live の接続が切れたときの情報。</summary>
public class GeminiConnectionLostEventArgs : EventArgs
{
    /// <summary>再接続で回復できる切断か（認証・設定エラーなどは false）。</summary>
    public bool IsRecoverable { get; set; }

    /// <summary>切断理由。</summary>
    public string Message { get; set; }
}
