using System.IO;
using UnityEngine.UIElements;
using VrmAiFriend;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The menu's character-set jobs: the home list, create and delete, factory reset.</summary>
public class CharacterSetJobTests
{
    [Fact]
    public void HomeListSelectsAFixedCharacterAndSwitchesTheWholeSet()
    {
        using var app = App.Start();
        MenuJobTests.Connected(app);
        // Focus is set first, so the switch can be seen replacing it with ミャー's stored mode.
        app.Command("tool set_situation_mode {\"mode\":\"focus\"}");
        app.Until(() => MenuJobTests.Text(app, "situation-mode-badge") == "集中");
        app.Click("tab-personality");
        Assert.Equal(new[] { "アイ", "ミャー", "はるか", "ヒロ" }, MenuJobTests.Rows(app, "character-home-list"));
        app.Click("ミャー");
        // The wait needs both the new selected id and an idle service before the rest of the
        // switch is checked.
        app.Until(() => CharacterSetStore.GetSelectedSetId() == "preset-miku" && !CharacterSetService.IsBusy, 20);
        Assert.Equal("雑談", MenuJobTests.Text(app, "situation-mode-badge"));   // ミャー's stored mode
        Assert.Equal("ミャー", app.Q<DropdownField>("character-set-dropdown").value);

        Assert.Equal("AvatarSample_D_VRM00", Object.FindAnyObjectByType<UniVRM10.Vrm10Instance>().name);
        // Of the seven outputs, only the AI name is checked.
        CharacterConfigStore.TryLoad(out _, out string aiName, out _, out _, out _, out _, out _);
        Assert.Equal("ミャー", aiName);
        Assert.True(ConversationBackgroundStore.TryResolveActiveImagePath(out string background));
        Assert.Equal("bg2.png", Path.GetFileName(background));
        Assert.True(CharacterSetStore.TryGetSet("preset-miku", out var miku));
        Assert.True(AivisVoiceSelectionStore.TryLoad(out _, out _, out int styleId, out _));
        Assert.Equal(miku.styleId, styleId);
    }

    [Fact]
    public void CharacterSetIsCreatedWithANameKeptOverARestartAndDeletedWithItsMemory()
    {
        string first;
        // The first App is disposed before the second starts, and its DataPath is kept to seed the
        // second run.
        using (var before = App.Start())
        {
            before.Click("tab-personality");
            before.Click("ヒロ");
            before.Until(() => CharacterSetStore.GetSelectedSetId() == "preset-hiro" && !CharacterSetService.IsBusy, 20);
            before.Click("character-set-create");
            before.Set("character-set-name-modal-input", "マイセット");
            before.Click("character-set-name-modal-save");
            first = before.DataPath;
        }

        // prepareData copies the first run's data into the new data folder before start, so the
        // second run begins from the first run's saved state.
        using var app = App.Start(prepareData: path => TestEnvironment.CopyData(first, path));
        MenuJobTests.Connected(app);
        Assert.True(CharacterSetStore.TryFindByDisplayName("マイセット", out var created));
        Assert.Equal("AvatarSample_Z_VRM00", Object.FindAnyObjectByType<UniVRM10.Vrm10Instance>().name);   // ヒロ's look was saved with it
        Assert.Equal("マイセット", app.Q<DropdownField>("character-set-dropdown").value);

        // A memory file named after the set id is created so that deletion can be shown to remove
        // it.
        string memory = Path.Combine(app.DataPath, "companion_memory", created.id + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(memory));
        File.WriteAllText(memory, "{}");
        app.Click("tab-personality");
        app.Click("character-set-delete");
        app.Click("modal-confirm");
        Assert.False(CharacterSetStore.TryGetSet(created.id, out _));
        Assert.False(File.Exists(memory));
        Assert.Equal("builtin-default", CharacterSetStore.GetSelectedSetId());
        app.Until(() => MenuJobTests.Reconnects(app) == 1, 20);   // the deleted set was selected: アイ is applied again
    }

    [Fact]
    public void CharacterSetNamesThatAreRefusedOrAlreadyTaken()
    {
        using var app = App.Start();
        app.Click("tab-personality");
        Assert.False(app.Q<Button>("character-set-delete").enabledSelf);   // the builtin set cannot be deleted
        // A blank name and the name of a fixed character each bring up a キャラセット error modal, which
        // is dismissed, and no set is added.
        foreach (string name in new[] { "  ", "アイ" })
        {
            app.Click("character-set-create");
            app.Set("character-set-name-modal-input", name);
            app.Click("character-set-name-modal-save");
            Assert.Equal("キャラセット", MenuJobTests.Text(app, "modal-title"));
            app.Click("modal-confirm");
        }

        Assert.Equal(4, CharacterSetStore.LoadAllSets().Count);   // the four fixed characters only
        // The same name is saved twice. The second save asks to overwrite, and confirming it
        // leaves exactly one set with that name.
        for (int i = 0; i < 2; i++)
        {
            app.Click("character-set-create");
            app.Set("character-set-name-modal-input", "同じ名前");
            app.Click("character-set-name-modal-save");
        }

        Assert.Equal("セットを上書き", MenuJobTests.Text(app, "modal-title"));
        app.Click("modal-confirm");
        Assert.Single(CharacterSetStore.LoadAllSets(), s => s.displayName == "同じ名前");
    }

    [Fact]
    public void SavedSetsOutliveAVersionTwoFileAndAnUnreadableFileIsCopiedAside()
    {
        TestEnvironment.Fresh();
        string path = CharacterSetStore.GetFilePath();
        // A version 2 file holding only id and displayName still yields the user set.
        File.WriteAllText(path, "{\"version\":2,\"userSets\":[{\"id\":\"user-x\",\"displayName\":\"X\"}]}");
        Assert.True(CharacterSetStore.TryGetSet("user-x", out _));

        // The file is cut off mid-object. The next write of the selection first copies the
        // unreadable file unchanged to .bak.
        const string cutOff = "{\"version\":3,\"userSets\":[{\"id\":\"user-x\"";
        File.WriteAllText(path, cutOff);
        CharacterSetStore.SetSelectedSetId("preset-hiro");
        Assert.Equal(cutOff, File.ReadAllText(path + ".bak"));
    }

    [Fact]
    public void FactoryResetReturnsAFixedCharacterToItsStart()
    {
        using var app = App.Start(prepareData: dir =>
        {
            Directory.CreateDirectory(Path.Combine(dir, "affection"));
            File.WriteAllText(Path.Combine(dir, "affection", "builtin-default.json"), "{\"rating\":60}");
        });
        CharacterTodoStore.TryAdd("牛乳を買う", null, out _, out _);
        MenuJobTests.OpenSettings(app, "初期に戻す");
        app.Click("modal-confirm");
        app.Until(() => app.Shown("modal-overlay") && MenuJobTests.Text(app, "modal-body").Contains("初期状態に戻しました"), 20);

        Assert.Equal(0, AffectionRatingStore.Load());
        Assert.Empty(CharacterTodoStore.GetAllTodos());
        CharacterConfigStore.TryLoad(out _, out _, out _, out _, out _, out _, out string instruction);
        // The instruction must equal the factory text from the preset catalog.
        Assert.Equal(CharacterSetPresetCatalog.CreateAiFactory().systemInstruction, instruction);
    }
}
