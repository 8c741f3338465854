/// <summary>天気予報取得のエラー種別。</summary>
public enum WeatherErrorKind
{
    /// <summary>
    /// Listed first, so it is the enum's default value, zero.
    /// </summary>
    None,
    InvalidArgument,
    PastNotSupported,
    AreaNotFound,
    AmbiguousArea,
    Network,
    Parse,
    OutOfRange,
}
