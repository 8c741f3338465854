/*
 * Checks that DanceNameMatcher finds dance folder ids in the loaded catalog in four ways: an alias
 * inside a phrase, the exact id, kana read as romaji and a near spelling. An unknown phrase gives
 * null.
 */
using UnityEngine;
using Xunit;

public class DanceTests
{
    [Fact]
    public void SpokenDanceNamesFindTheirFolders()
    {
        TestEnvironment.Fresh();
        var entries = Resources.Load<DanceCatalog>("Dances/DanceCatalog").GetResolvedEntries();
        string Match(string said) => DanceNameMatcher.TryMatch(entries, said, out string id) ? id : null;

        Assert.Equal("carameldansen", Match("キャラメルダンス踊って"));   // alias in the phrase
        Assert.Equal("konkonkonkonkon", Match("konkonkonkonkon"));     // folder id
        Assert.Equal("chouzetsukawaii", Match("ちょうぜつかわいい"));   // kana to romaji
        Assert.Equal("carameldansen", Match("karamerudansen"));        // near spelling
        Assert.Null(Match("ラジオ体操"));
    }
}
