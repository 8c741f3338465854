/// <summary>Wikipedia 先読み検索結果の内部表現。</summary>
public sealed class WikipediaLookupResult
{
    public WikipediaLookupStatus Status { get; set; }
    public string Query { get; set; }
    public string Focus { get; set; }
    public string Section { get; set; }
    public string MatchedSectionTitle { get; set; }
    public string Title { get; set; }
    public string Extract { get; set; }
    public string SummaryJa { get; set; }
    /// <summary>
    /// Machine-readable code set by WikipediaLookupService, such as query_required, search_failed
    /// or section_ok, kept beside the Japanese SummaryJa text.
    /// </summary>
    public string Message { get; set; }
}
