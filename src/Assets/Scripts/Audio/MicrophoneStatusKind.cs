/// <summary>マイク状態表示の区分（正常・注意・エラー・待機）。</summary>
public enum MicrophoneStatusKind
{
    /// <summary>
    /// Value 0, so an unset status field reads as Ok.
    /// </summary>
    Ok,
    Warn,
    Error,
    Idle,
}
