/// <summary>Wikipedia 記事の要約（REST page/summary）。Type が disambiguation なら曖昧さ回避。</summary>
public sealed class WikipediaPageSummary
{
    public string Type { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Extract { get; set; }
}
