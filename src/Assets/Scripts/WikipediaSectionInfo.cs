/// <summary>Wikipedia 記事の節（見出し・節番号・見出しレベル）。</summary>
public sealed class WikipediaSectionInfo
{
    /// <summary>
    /// Section number sent back as the section parameter when fetching text.
    /// </summary>
    public int Index { get; set; }
    public string Line { get; set; }
    public int Level { get; set; }
}
