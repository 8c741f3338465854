/// <summary>メニュー上部のタブ（既定値が初期表示タブ）。</summary>
public enum MenuTab
{
    /// <summary>
    /// Settings has value 0; Personality follows as 1.
    /// </summary>
    Settings,
    Personality,
}
