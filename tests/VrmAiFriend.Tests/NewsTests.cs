/*
 * Checks RSS parsing and the headline service against one fixed feed. Items without a link are
 * dropped, and the rest are numbered from 1 with trimmed titles. A category's headlines are
 * fetched once and then served from cache. Presented items are found by words in a spoken request,
 * and article URLs are checked by host.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class NewsTests
{
    /// <summary>
    /// Of the three items, the second has no link, so only the first and third survive, as indices
    /// 1 and 2; the third title has surrounding spaces to check trimming.
    /// </summary>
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

        // An empty channel fails with the reason "no items"; truncated XML fails as well.
        Assert.False(YahooNewsRssParser.TryParseRss("<rss><channel></channel></rss>", out _, out var empty));
        Assert.Equal("no items", empty);
        Assert.False(YahooNewsRssParser.TryParseRss("<rss><channel>", out _, out _));
    }

    sealed class Feed : INewsHttpClient
    {
        /// <summary>
        /// Every requested URL is recorded and every request gets the same RSS, so this list shows
        /// how many fetches reached the client.
        /// </summary>
        public readonly List<string> Urls = new List<string>();
        public Task<NewsHttpResponse> GetStringAsync(string url, CancellationToken cancellationToken = default)
        {
            Urls.Add(url);
            return Task.FromResult(NewsHttpResponse.Success(200, Rss));
        }
    }

    [Fact]
    public void HeadlinesAreFetchedPerCategoryAndArticlesFoundByTheirWords()
    {
        TestEnvironment.Fresh();
        var feed = new Feed();
        var news = new YahooNewsService(feed);
        Assert.True(YahooNewsRssParser.TryParseCategory("国際", out var world));
        var headlines = news.GetHeadlinesAsync(world);
        Assert.True(EngineLoop.RunUntil(() => headlines.IsCompleted, 5));
        Assert.Equal(2, headlines.Result.Items.Count);
        Assert.True(EngineLoop.RunUntil(() => news.GetHeadlinesAsync(world).IsCompleted, 5));
        Assert.Equal(new[] { "https://news.yahoo.co.jp/rss/topics/world.xml" }, feed.Urls); // cached

        // The quoted words pick item 1 and "円相場" picks item 2, matched against the titles the
        // service has presented.
        Assert.True(news.TryFindPresentedItemByTitleQuery("「台風5号」について詳しく教えて", out var typhoon, out _));
        Assert.Equal(1, typhoon.Index);
        Assert.True(news.TryFindPresentedItemByTitleQuery("円相場の記事を開いて", out var yen, out _));
        Assert.Equal(2, yen.Index);
        Assert.False(news.TryFindPresentedItemByTitleQuery("株価の話", out _, out _)); // shares only "の"
        // This URL is refused because its host differs, even though the news host text appears in
        // its path.
        Assert.False(YahooNewsRssParser.IsAllowedArticleUrl("https://example.com/news.yahoo.co.jp"));
    }
}
