/*
 * Exercises the VRoid Hub model flow from the menu: login and the hearted list, renewal of an
 * expired token, confirming a model after its license text, credits, restore at the next start,
 * and reset. ListHearts navigates to the list and waits until the hub is idle and the status label
 * shows text other than OK. ChooseGirl then picks the first entry and waits for the menu to report
 * that model's name. The restore test copies one run's data directory into later runs to simulate
 * restarting.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>VRoid Hub jobs from the menu's Model screen against the VRoid Hub stand-in (3 hearted models, 2 usable).</summary>
public class VroidHubJobTests
{
    /// <summary>
    /// The model id is also the cache key, and the model's name when it is loaded from the cache.
    /// </summary>
    const string Girl = "4108012345678901234";
    const string HubPage = "https://hub.vroid.com/characters/7301/models/" + Girl;

    /// <summary>A saved personality, so that choosing a model can rename the AI.</summary>
    static void SavedConfig(string _)
    {
        // The data directory argument is unused; the parameter only fits prepareData's signature.
        CharacterConfigStore.ApplyDefaults(out var userName, out var aiName, out var aiGender, out var aiAge, out var otherInstructions, out var personality, out var systemInstruction);
        CharacterConfigStore.Save(userName, aiName, aiGender, aiAge, otherInstructions, personality, systemInstruction);
    }

    /// <summary>
    /// Takes the first shown button with that text, since hidden screens may hold buttons with the
    /// same label; the text is the failure message.
    /// </summary>
    static void ClickText(App app, string text) =>
        Assert.True(UITreeDump.Click(app.Root.Query<Button>().ToList().First(b => b.text == text && UITreeDump.IsShown(b))), text);

    static VroidHubManager Hub => UnityEngine.Object.FindAnyObjectByType<VroidHubManager>();

    static IVrmMenuManagerHost Host => UnityEngine.Object.FindAnyObjectByType<VrmMenuManager>();

    /// <summary>The model the menu shows, once no load is running.</summary>
    static string ModelName => Host.IsLoading || Host.CurrentModel == null ? null : Host.CurrentModel.name;

    /// <summary>キャラ → ▶ (アイ) → モデル, then the hearted list.</summary>
    static void ListHearts(App app)
    {
        app.Click("tab-personality");
        ClickText(app, "▶");
        ClickText(app, "モデル");
        app.Click("hub-select-hearted");
        app.Until(() => !Hub.IsBusy && app.Shown("hub-status-value") && app.Q<Label>("hub-status-value").text != "OK");
    }

    static void ChooseGirl(App app)
    {
        ListHearts(app);
        // Selecting an entry opens a confirmation modal rather than loading at once.
        Assert.True(UITreeDump.SelectListItem(app.Q<ListView>("hub-hearts-list"), 0));
        app.Click("modal-confirm");
        app.Until(() => ModelName == "制服の少女 (ハルカ)");
    }

    [Fact]
    public void LoginListsUsableHeartedModelsWithThumbnails()
    {
        using var app = App.Start();
        Scene.Set(Hub, "heartsFetchCount", 1); // one model a page: the list comes through links.next
        ListHearts(app);
        Assert.True(Hub.IsLoggedIn);
        var list = app.Q<ListView>("hub-hearts-list");
        Assert.Equal(new[] { "制服の少女 (ハルカ)", "パーカーの男の子 (ソウタ)" }, list.Query<Label>(className: "hub-hearts-name").ToList().Select(l => l.text));
        var thumbs = list.Query<VisualElement>(className: "hub-hearts-thumb").ToList();
        // Thumbnails arrive asynchronously, so the wait lasts until every entry has a texture.
        app.Until(() => thumbs.All(t => t.style.backgroundImage.value.texture != null));

        // A thumbnail that fails and is asked for again from its callback is fetched again.
        var loader = VroidHubThumbnailLoader.GetOrCreate(null);
        string missing = TestEnvironment.Serve(_ => (404, "")) + "/missing.png";
        int answers = 0;
        // The callback for the 404 asks again from inside itself; answers reaches 2 only if that
        // second request also calls back.
        loader.Load(missing, _ => { if (++answers == 1) loader.Load(missing, __ => answers++); });
        app.Until(() => answers == 2);
    }

    [Fact]
    public void RefusedLoginShowsItsStatus()
    {
        using var app = App.Start();
        // The finally clears the variable even when ListHearts throws, so later starts log in
        // normally.
        Environment.SetEnvironmentVariable("VROID_HUB_STANDIN_DENY", "1");
        try { ListHearts(app); }
        finally { Environment.SetEnvironmentVariable("VROID_HUB_STANDIN_DENY", null); }
        Assert.False(Hub.IsLoggedIn);
        Assert.Equal("OAuth コールバック URL が不正です。", app.Q<Label>("hub-status-value").text);
        Assert.False(app.Shown("hub-hearts-list"));
    }

    [Fact]
    public void ExpiredLoginIsRenewedBeforeListing()
    {
        using var app = App.Start(prepareData: dir => File.WriteAllText(Path.Combine(dir, "vroid_hub_account.json"), "{\"access_token\":\"u1.0.bad\"}"));
        ListHearts(app);
        Assert.Equal(2, Hub.HeartedModels.Count);
        // The seeded bad token is gone from the account file, so the renewed one replaced it.
        Assert.DoesNotContain("u1.0.bad", File.ReadAllText(Path.Combine(app.DataPath, "vroid_hub_account.json")));
    }

    [Fact]
    public void ConfirmedModelIsDownloadedCachedShownNamedAndSaved()
    {
        using var app = App.Start(prepareData: SavedConfig);
        ListHearts(app);
        var list = app.Q<ListView>("hub-hearts-list");
        Assert.True(UITreeDump.SelectListItem(list, 1));
        // Cancelling the modal must leave the shown model unchanged.
        app.Click("modal-cancel");
        Assert.False(app.Shown("modal-overlay"));
        Assert.Equal("AvatarSample_M_VRM10", ModelName);

        Assert.True(UITreeDump.SelectListItem(list, 0));
        // The modal body lists the model's license terms before confirming.
        Assert.Contains("個人商用: 同人のみ\n改変: NG\n再配布: NG\nクレジット表記: 必要", app.Q<Label>("modal-body").text);
        app.Click("modal-confirm");
        app.Until(() => ModelName == "制服の少女 (ハルカ)");
        Assert.Equal(Girl, HubVrmSelectionStore.LoadHubModelId());
        Assert.True(HubVrmLocalCache.Exists(Girl));
        // Confirming stores the id both as the current choice and as the built-in set's backup.
        Assert.Equal(Girl, HubVrmSelectionStore.LoadBuiltinBackupHubModelId());
        Assert.True(CharacterConfigStore.TryLoad(out _, out string aiName, out _, out _, out _, out _, out _));
        // The saved AI name is taken from the chosen model.
        Assert.Equal("ハルカ", aiName);
    }

    [Fact]
    public void CreditsOpenTheModelsHubPage()
    {
        using var app = App.Start();
        ChooseGirl(app);
        Assert.Contains("制服の少女 (ハルカ) / by こもれび工房 (VRoid Hub)", app.Q<Button>("credit-bar").text);
        app.Click("hub-show-credit");
        app.Click("modal-hub-link");
        Assert.Contains("[Application.OpenURL] " + HubPage, app.Log);
        app.Click("modal-confirm");
        // Split yields one more part than there are occurrences, so comparing lengths shows that
        // clicking the credit bar logs the URL exactly once more.
        int opened = app.Log.Split(HubPage).Length;
        app.Click("credit-bar");
        Assert.Equal(opened + 1, app.Log.Split(HubPage).Length);
    }

    [Fact]
    public void ChosenModelIsRestoredAtNextStartFromCacheOrThroughTheService()
    {
        string first;
        using (var app = App.Start(prepareData: SavedConfig))
        {
            ChooseGirl(app);
            app.Click("character-nav-back");
            app.Click("character-nav-back");
            app.Click("character-set-create");
            app.Set("character-set-name-modal-input", "マイセット");
            app.Click("character-set-name-modal-save");
            // The new set becomes selected, so the saved choice belongs to a user set.
            app.Until(() => CharacterSetStore.GetSelectedSetId() != "builtin-default");
            first = app.DataPath;
        }

        void Copy(string dir, bool withCache)
        {
            foreach (string file in Directory.GetFiles(first, "*", SearchOption.AllDirectories))
            {
                // Leaving out paths containing hub_vrm_cache removes the download, so the next
                // start must fetch through the service.
                if (!withCache && file.Contains("hub_vrm_cache")) continue;
                string target = Path.Combine(dir, Path.GetRelativePath(first, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        using (var app = App.Start(prepareData: dir => Copy(dir, true)))
            app.Until(() => ModelName == Girl); // from HubVrmLocalCache, named by its id

        using (var app = App.Start(prepareData: dir => Copy(dir, false)))
        {
            app.Until(() => ModelName == "制服の少女 (ハルカ)"); // through the service
            Assert.True(HubVrmLocalCache.Exists(Girl));
            Assert.True(app.Shown("credit-bar"));
        }
    }

    [Fact]
    public void ResetReturnsToTheSetsBundledModel()
    {
        using var app = App.Start();
        ChooseGirl(app);
        app.Click("hub-reset-model");
        app.Until(() => ModelName == "AvatarSample_M_VRM10");
        // Reset clears both stored ids as well as the credit bar.
        Assert.Null(HubVrmSelectionStore.LoadHubModelId());
        Assert.Null(HubVrmSelectionStore.LoadBuiltinBackupHubModelId());
        Assert.False(app.Shown("credit-bar"));
    }
}
