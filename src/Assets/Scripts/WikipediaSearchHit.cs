/// <summary>Wikipedia 検索の 1 件（記事名と抜粋）。</summary>
public sealed class WikipediaSearchHit
{
    public string Title { get; set; }
    /// <summary>
    /// Search snippet with its tags removed and entities decoded by StripHtml.
    /// </summary>
    public string Description { get; set; }
}
