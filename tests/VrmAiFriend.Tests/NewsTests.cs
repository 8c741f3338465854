using Xunit;

public class NewsTests
{
    const string Rss = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<rss version=""2.0""><channel><title>Yahoo!ニュース・トピックス - 主要</title><link>https://news.yahoo.co.jp/</link>
<item><title>台風5号 関東に接近のおそれ</title><link>https://news.yahoo.co.jp/pickup/6500001?source=rss</link><pubDate>Mon, 21 Jul 2025 10:00:00 +0900</pubDate></item>
<item><title>リンクのない項目</title></item>
<item><title> 円相場 一時1ドル=150円台 </title><link>https://news.yahoo.co.jp/pickup/6500002?source=rss</link></item>
</channel></rss>";

    [Fact]
    public void RssItemsAreNumberedAndIncompleteOnesSkipped()
    {
        Assert.True(YahooNewsRssParser.TryParseRss(Rss, out var items, out _));
        Assert.Equal(new[] { 1, 2 }, items.ConvertAll(i => i.Index));
        Assert.Equal("円相場 一時1ドル=150円台", items[1].Title);
        Assert.Equal("https://news.yahoo.co.jp/pickup/6500001?source=rss", items[0].Link);

        Assert.False(YahooNewsRssParser.TryParseRss("<rss><channel></channel></rss>", out _, out var empty));
        Assert.Equal("no items", empty);
        Assert.False(YahooNewsRssParser.TryParseRss("<rss><channel>", out _, out _));
    }

    [Fact]
    public void CategoriesAndArticleLookupFollowTheUsersWords()
    {
        Assert.True(YahooNewsRssParser.TryParseCategory("国際", out var world));
        Assert.Equal("https://news.yahoo.co.jp/rss/topics/world.xml", YahooNewsRssParser.GetRssUrl(world));
        Assert.False(YahooNewsRssParser.TryParseCategory("料理", out _));

        string query = YahooNewsRssParser.NormalizeTitleQuery("「台風5号」について詳しく教えて");
        Assert.Equal("台風5号", query);
        int hit = YahooNewsRssParser.ScoreTitleMatch(query, "台風5号関東に接近のおそれ");
        int miss = YahooNewsRssParser.ScoreTitleMatch(query, "円相場一時1ドル=150円台");
        Assert.True(hit >= YahooNewsRssParser.GetMinTitleMatchScore(query.Length));
        Assert.True(miss < YahooNewsRssParser.GetMinTitleMatchScore(query.Length));

        Assert.True(YahooNewsRssParser.IsAllowedArticleUrl("https://news.yahoo.co.jp/articles/abc"));
        Assert.False(YahooNewsRssParser.IsAllowedArticleUrl("http://news.yahoo.co.jp/articles/abc"));
        Assert.False(YahooNewsRssParser.IsAllowedArticleUrl("https://example.com/news.yahoo.co.jp"));
    }
}
