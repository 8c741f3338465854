/// <summary>Yahoo!ニュースのカテゴリ（既定は主要）。</summary>
public enum YahooNewsCategory
{
    /// <summary>
    /// Top is value 0; each later member counts up by one.
    /// </summary>
    Top,
    Domestic,
    World,
    Business,
    Entertainment,
    Sports,
    It,
    Local,
}
