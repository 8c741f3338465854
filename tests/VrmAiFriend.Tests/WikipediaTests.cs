/*
 * Exercises the Wikipedia helpers that judge whether a found article fits the query, cut and
 * phrase its extract for speech, and pick a section from a list of headings by name, alias or
 * role.
 */
using System.Collections.Generic;
using Xunit;

public class WikipediaTests
{
    [Fact]
    public void RelevanceAcceptsMatchingTitlesOnly()
    {
        // A query passes when the title contains it, and the second case expects an Arabic 11 to
        // match a Roman XI. An unrelated title or an empty query fails.
        Assert.True(WikipediaRelevance.LooksRelevant("スカイツリー", "東京スカイツリー", null, null));
        Assert.True(WikipediaRelevance.LooksRelevant("ドラゴンクエスト11", "ドラゴンクエストXI 過ぎ去りし時を求めて", null, null));
        Assert.False(WikipediaRelevance.LooksRelevant("りんご", "Apple", "アメリカの企業", null));
        Assert.False(WikipediaRelevance.LooksRelevant("", "東京", null, null));
    }

    [Fact]
    public void ExtractsAreCutAtSentenceEnds()
    {
        string longText = new string('あ', 600) + "。" + new string('い', 600) + "。";
        // The cut falls at the first 。 after the long run, not partway through it. The summary
        // puts とは、 after the title and ends the trimmed text with 。, and the hint keeps only the
        // first sentence.
        Assert.Equal(new string('あ', 600) + "。", WikipediaRelevance.TruncateForToolExtract(longText));
        Assert.Equal("東京タワーとは、電波塔です。", WikipediaRelevance.BuildSpokenSummary("東京タワー", "電波塔です\n"));
        Assert.Equal("東京タワーは電波塔。", WikipediaRelevance.BuildFallbackHint("東京タワーは電波塔。高さは333m。"));
    }

    [Fact]
    public void SectionsMatchByNameAliasAndCharacterHeading()
    {
        var sections = new List<WikipediaSectionInfo>
        {
            new WikipediaSectionInfo { Index = 1, Line = "概要", Level = 2 },
            new WikipediaSectionInfo { Index = 2, Line = "あらすじ", Level = 2 },
            new WikipediaSectionInfo { Index = 3, Line = "主な人物", Level = 3 },
            new WikipediaSectionInfo { Index = 4, Line = "登場人物", Level = 2 },
            new WikipediaSectionInfo { Index = 5, Line = "諸元", Level = 2 },
            new WikipediaSectionInfo { Index = 6, Line = "歴史", Level = 2 },
        };
        // ストーリー reaches あらすじ through an alias, while focus headings take no alias. The character
        // section chosen is the level-2 登場人物, not the level-3 主な人物.
        Assert.Equal("登場人物", WikipediaSectionMatcher.MatchSection(sections, "登場人物").Section.Line);
        Assert.Equal("あらすじ", WikipediaSectionMatcher.MatchSection(sections, "ストーリー").Section.Line);
        Assert.Null(WikipediaSectionMatcher.MatchSection(sections, "天気"));
        Assert.Equal("歴史", WikipediaSectionMatcher.MatchFocusHeading(sections, "歴史").Section.Line);
        Assert.Null(WikipediaSectionMatcher.MatchFocusHeading(sections, "キャラ"));
        Assert.Equal(4, WikipediaSectionMatcher.FindCharacterSection(sections).Index);
        Assert.True(WikipediaSectionMatcher.IsCharacterSectionTitle("主な登場人物"));
        Assert.False(WikipediaSectionMatcher.IsCharacterSectionTitle("あらすじ"));
    }
}
