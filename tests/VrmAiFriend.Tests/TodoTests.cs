using System;
using System.IO;
using Xunit;

public class TodoTests
{
    [Fact]
    public void TodosAreAddedCompletedAndRemovedPerSet()
    {
        string dir = TestEnvironment.Fresh();
        var due = new DateTimeOffset(2099, 8, 20, 9, 0, 0, TimeSpan.Zero);
        Assert.True(CharacterTodoStore.TryAdd(" 牛乳を買う ", due, out string milk, out _));
        Assert.True(CharacterTodoStore.TryAdd("歯医者の予約", null, out string dentist, out _));
        Assert.False(CharacterTodoStore.TryAdd("  ", null, out _, out string blank));
        Assert.Equal("text is required", blank);
        Assert.True(CharacterTodoStore.TryAdd("別のセットの用事", null, out _, out _, "other-set"));

        // The id is passed upper-cased and still matches.
        Assert.True(CharacterTodoStore.TryComplete(milk.ToUpperInvariant(), out _));
        var active = CharacterTodoStore.GetActiveTodos();
        Assert.Equal("歯医者の予約", Assert.Single(active).Text);
        var all = CharacterTodoStore.GetAllTodos();
        Assert.Equal(("牛乳を買う", true, (DateTimeOffset?)due), (all[0].Text, all[0].Completed, all[0].DueAtUtc));
        Assert.Equal("ToDo が1件あります。歯医者の予約。", CharacterTodoStore.BuildSummaryJa(active));

        Assert.True(CharacterTodoStore.TryRemove(dentist, out _));
        Assert.False(CharacterTodoStore.TryRemove(dentist, out string missing));
        Assert.Equal("todo_not_found", missing);
        // The dentist item was already removed, so the completed milk item is the only one left
        // and the count is 1.
        Assert.Equal(1, CharacterTodoStore.RemoveCompleted());
        Assert.Empty(CharacterTodoStore.GetAllTodos());
        Assert.Single(CharacterTodoStore.GetAllTodos("other-set"));
        // There is one file for the selected set and one for other-set.
        Assert.Equal(2, Directory.GetFiles(dir, "character_todos_*.json").Length);
    }

    [Fact]
    public void AnUnreadableTodoFileIsCopiedAsideBeforeTheNextAddReplacesIt()
    {
        string path = Path.Combine(TestEnvironment.Fresh(), "character_todos_other-set.json");
        const string cutOff = "{\"items\":[{\"id\":\"a1\",\"text\":\"牛乳を買う\"";
        File.WriteAllText(path, cutOff);
        Assert.True(CharacterTodoStore.TryAdd("歯医者の予約", null, out _, out _, "other-set"));
        Assert.Equal(cutOff, File.ReadAllText(path + ".bak"));
    }
}
