/// <summary>Yahoo!ニュース取得のエラー種別。</summary>
public enum YahooNewsErrorKind
{
    /// <summary>
    /// Value 0, the default when a fetch reports no error.
    /// </summary>
    None,
    Network,
    Parse,
}
