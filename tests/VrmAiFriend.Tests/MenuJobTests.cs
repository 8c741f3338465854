/*
 * Drives the menu by element name or button text through App.Click and App.Set, then checks the
 * stores, data files, clipboard and log. OpenSettings goes to a screen of the selected set, and
 * Connected waits out the start-up connect. Reconnects counts every successful reconnect line in
 * the log since start, so tests compare it to a running total. Rows reads the label texts under a
 * list element.
 */
using System.IO;
using System.Linq;
using Kirurobo;
using VrmAiFriend;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The menu's jobs, driven through the menu as the start program builds it.</summary>
public class MenuJobTests
{
    /// <summary>Opens a screen of the selected character's settings grid (キャラ → ▶ → item).</summary>
    internal static void OpenSettings(App app, string item)
    {
        // Clicks go by element name (tab-personality) or by visible text (▶, the item).
        app.Click("tab-personality");
        app.Click("▶");
        app.Click(item);
    }

    /// <summary>Waits until the conversation's start-up connect has ended (a reconnect asked for during it is dropped).</summary>
    internal static void Connected(App app)
    {
        app.Until(() => LiveVoiceConversationController.Instance.IsSessionReady, 20);
        // Half a second more after the session is ready, so the start-up connect has fully
        // finished.
        app.Run(0.5f);
    }

    internal static string Text(App app, string name) => app.Q<TextElement>(name).text;

    /// <summary>Reconnects of the conversation that have ended; a test waits for its last one to end quiet.</summary>
    internal static int Reconnects(App app) => app.Log.Split("再接続に成功しました").Length - 1;

    internal static string[] Rows(App app, string list) => app.Q<VisualElement>(list).Query<Label>().ToList().Select(l => l.text).ToArray();

    /// <summary>
    /// Escape hides the menu and leaves the window transparent, and a second Escape shows it again.
    /// The collapse toggle, the two tabs and the About dialog are checked too.
    /// </summary>
    [Fact]
    public void MenuShowsHidesCollapsesSwitchesTabsAndShowsAbout()
    {
        using var app = App.Start();
        Assert.True(app.Shown("settings-panel"));
        Keyboard.current.PressForOneFrame("escape");
        // Three frames let the key press be handled before the check.
        EngineLoop.RunFrames(3);
        Assert.False(app.Shown("menu-root"));
        Assert.True(UniWindowController.current.isTransparent);
        Keyboard.current.PressForOneFrame("escape");
        EngineLoop.RunFrames(3);
        Assert.True(app.Shown("menu-root"));

        app.Click("menu-collapse-toggle");
        Assert.False(app.Shown("menu-body"));
        app.Click("menu-collapse-toggle");
        app.Click("tab-personality");
        Assert.True(app.Shown("character-home-panel"));
        Assert.False(app.Shown("settings-panel"));
        app.Click("tab-settings");
        Assert.True(app.Shown("settings-panel"));

        // The About dialog is opened directly on the view and must show Application.productName.
        Object.FindAnyObjectByType<VrmMenuView>().ShowAboutDialog();
        Assert.Equal(Application.productName, Text(app, "about-dialog-app-name"));
        app.Click("about-dialog-close");
        Assert.False(app.Shown("about-dialog-overlay"));
    }

    /// <summary>
    /// The basics form and the personality sliders save, reset to defaults with a confirm, and save
    /// unsaved edits when leaving the screen.
    /// </summary>
    [Fact]
    public void BasicsAndTraitsAreAppliedResetAndAppliedOnLeaving()
    {
        using var app = App.Start();
        Connected(app);
        OpenSettings(app, "基本設定");
        app.Set("personality-user-name", "たろう");
        app.Set("personality-ai-name", "ユイ");
        // Gender group option 0 is saved as 男性.
        app.Set("personality-ai-gender-group", "0");
        app.Set("personality-ai-age", "20");
        app.Set("personality-other-instructions", "関西弁で話す");
        app.Click("personality-basics-apply");
        string user = null, ai = null, gender = null, other = null;
        int age = 0;
        CharacterConfigStore.PersonalityData traits = null;
        // Reloads the saved config into the locals captured above, and also requires the reset
        // button to be enabled again.
        bool Saved(string expectedUser, string resetButton)   // saved, and the form usable again
        {
            CharacterConfigStore.TryLoad(out user, out ai, out gender, out age, out other, out traits, out _);
            return user == expectedUser && app.Q<Button>(resetButton).enabledSelf;
        }

        app.Until(() => Saved("たろう", "personality-basics-reset"), 20);
        Assert.Equal(("ユイ", "男性", 20, "関西弁で話す"), (ai, gender, age, other));

        app.Click("personality-basics-reset");
        app.Click("modal-confirm");
        // Reset shows the defaults: 未設定 for both names and age 17.
        Assert.Equal(("未設定", "未設定", 17), (app.Q<TextField>("personality-user-name").value, app.Q<TextField>("personality-ai-name").value, app.Q<IntegerField>("personality-ai-age").value));

        app.Set("personality-user-name", "はなこ");
        app.Click("character-nav-back");   // unsaved edits are applied before leaving
        app.Until(() => Saved("はなこ", "personality-basics-reset") && app.Shown("character-settings-grid-panel"), 20);

        app.Click("性格");
        app.Set("personality-slider-kindness", "5");
        // Kindness 5 is described as とてもやさしい.
        Assert.Equal("とてもやさしい", Text(app, "personality-slider-kindness-desc"));
        app.Click("personality-traits-apply");
        // The wait also needs the running reconnect total to reach 3 by this point of the test.
        app.Until(() => Saved("はなこ", "personality-traits-reset") && traits.kindness == 5 && Reconnects(app) == 3, 20);
        app.Click("personality-traits-reset");
        app.Click("modal-confirm");
        // Reset puts kindness back to 3.
        Assert.Equal(3, app.Q<SliderInt>("personality-slider-kindness").value);
    }

    /// <summary>
    /// The system instruction screen shows the factory text, saves an edit to the instruction file
    /// and to the set's backup, and resets to the factory text, reconnecting after each change.
    /// </summary>
    [Fact]
    public void SystemPromptIsViewedEditedSavedAndReset()
    {
        using var app = App.Start();
        Connected(app);
        OpenSettings(app, "指示文");
        Assert.Equal(CharacterSetPresetCatalog.CreateAiFactory().systemInstruction, Text(app, "character-system-prompt-viewer"));   // the text of the first setup

        app.Click("character-system-prompt-edit");
        app.Set("character-system-prompt-editor", "あなたは猫です。");
        app.Click("character-system-prompt-save");
        // Saving writes the edited text straight into the instruction file.
        Assert.Equal("あなたは猫です。", File.ReadAllText(CharacterConfigStore.GetSystemInstructionFilePath()));
        Assert.Equal("あなたは猫です。", Text(app, "character-system-prompt-viewer"));
        // The last out value is the instruction kept in the builtin set's backup.
        CharacterConfigStore.TryLoadBuiltinBackup(out _, out _, out _, out _, out _, out _, out string kept);
        Assert.Equal("あなたは猫です。", kept);   // アイ's set keeps the edit for the next switch back
        app.Until(() => Reconnects(app) == 1, 20);   // the conversation reconnects with the new instruction

        app.Click("character-system-prompt-reset");
        // Reset writes the factory text back to the file and reconnects again, bringing the
        // running total to 2.
        Assert.Equal(CharacterSetPresetCatalog.CreateAiFactory().systemInstruction, File.ReadAllText(CharacterConfigStore.GetSystemInstructionFilePath()));
        app.Until(() => Reconnects(app) == 2, 20);
    }

    /// <summary>
    /// The situation-mode badge opens the talk-mode screen. Work mode and its inactivity minutes
    /// save, and reset shows 5. The topic toggles and custom topics save too.
    /// </summary>
    [Fact]
    public void TalkModeTopicsAndTheSituationModeBadge()
    {
        using var app = App.Start();
        app.Click("situation-mode-badge");   // the badge opens the talk-mode screen
        Assert.True(app.Shown("character-talk-mode-panel"));
        app.Click("situation-mode-work");
        app.Set("proactive-work-inactivity-minutes", "9");
        app.Click("proactive-save");
        Assert.Equal(SituationMode.WorkSupport, SituationModeStore.Load());
        Assert.Equal("作業応援", Text(app, "situation-mode-badge"));
        // The third out value is the work-mode inactivity minutes.
        Assert.True(ProactiveAiSettingsStore.TryLoad(out _, out _, out float work, out _, out _));
        Assert.Equal(9f, work);
        app.Click("proactive-reset");
        Assert.Equal(5, app.Q<IntegerField>("proactive-work-inactivity-minutes").value);

        app.Click("character-nav-back");
        app.Click("話題");
        // Clicking 天気 turns the first preset topic off, as topics[0] confirms below.
        app.Click("天気");
        app.Set("proactive-custom-topics", "猫の話");
        app.Click("proactive-save-topics");
        Assert.True(ProactiveAiSettingsStore.TryLoad(out _, out _, out _, out bool[] topics, out string custom));
        Assert.False(topics[0]);
        Assert.Equal("猫の話", custom);
    }

    [Fact]
    public void FeatureTogglesAreKeptPerSetAndChangeTheOfferedFunctions()
    {
        using var app = App.Start();
        Connected(app);
        OpenSettings(app, "機能");
        app.Click("ToDo");
        Assert.False(AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Todo));
        Assert.DoesNotContain("✓", Text(app, "ToDo"));
        app.Click("character-nav-back");   // leaving the screen reconnects with the new function list
        app.Until(() => Reconnects(app) == 1, 20);
        // Takes the text after the last ": setup " in the log; only its first line, the newest
        // setup, is checked.
        string setup = app.Log.Split(": setup ").Last();
        Assert.DoesNotContain("add_todo", setup.Substring(0, setup.IndexOf('\n')));

        app.Click("character-nav-back");
        app.Click("ミャー");
        // The wait ends when ミャー's set (preset-miku) is selected and the set service is idle.
        app.Until(() => CharacterSetStore.GetSelectedSetId() == "preset-miku" && !CharacterSetService.IsBusy, 20);
        Assert.True(AssistantFunctionSettingsStore.IsEnabled(AssistantFunctionFeature.Todo));
        Assert.Contains("add_todo", app.Log.Split(": setup ").Last());
    }

    [Fact]
    public void TodosAreAddedListedCompletedAndRemovedFromTheMenu()
    {
        using var app = App.Start();
        app.UntilLog("セッション準備完了", 20);
        OpenSettings(app, "ToDo");
        foreach (string text in new[] { "  ", "牛乳を買う", "歯医者の予約" })
        {
            app.Set("character-todo-input", text);
            app.Click("character-todo-add");
        }

        Assert.Equal(new[] { "牛乳を買う", "歯医者の予約" }, Rows(app, "character-todo-list"));   // the empty text is refused
        string milk = CharacterTodoStore.GetActiveTodos()[0].Id;
        app.Command("tool complete_todo {\"todo_id\":\"" + milk + "\"}");
        app.Until(() => CharacterTodoStore.GetActiveTodos().Count == 1, 20);
        // Leaving and opening the screen again rebuilds the list after the tool call.
        app.Click("character-nav-back");
        app.Click("ToDo");
        Assert.Equal(new[] { "歯医者の予約" }, Rows(app, "character-todo-list"));
        app.Click("削除");
        Assert.Empty(Rows(app, "character-todo-list"));
        Assert.Empty(CharacterTodoStore.GetActiveTodos());
    }

    /// <summary>
    /// A background photo in the data folder is shown on a quad. Clear removes the quad, reset
    /// picks bg1.png, and the macOS picker fails here and leaves the setting alone.
    /// </summary>
    [Fact]
    public void BackgroundIsShownClearedResetAndPickedThroughTheMacOsDialog()
    {
        // The PNG bytes of a 3×2 texture, which the displayed texture is compared against.
        byte[] photo = new Texture2D(3, 2).EncodeToPNG();
        // prepareData runs before the app starts, so the app finds the photo on startup.
        using var app = App.Start(prepareData: dir =>
        {
            // as the picker saves it (the stand-in's JPEG encoder writes PNG bytes)
            Directory.CreateDirectory(Path.Combine(dir, "backgrounds"));
            File.WriteAllBytes(Path.Combine(dir, "backgrounds", "builtin-default.jpg"), photo);
        });
        GameObject Quad() => GameObject.Find("ConversationBackgroundQuad");   // only while shown
        // Re-encodes the displayed texture as PNG so its bytes can be compared.
        byte[] Shown() => ((Texture2D)Quad().GetComponent<MeshRenderer>().sharedMaterial.mainTexture).EncodeToPNG();
        OpenSettings(app, "背景");
        Assert.Equal("写真あり", Text(app, "character-background-status"));
        Assert.Equal(photo, Shown());

        app.Click("character-background-clear");
        Assert.Equal("未設定", Text(app, "character-background-status"));
        Assert.Null(Quad());
        // Reset picks bg1.png and shows its exact bytes.
        app.Click("character-background-reset");
        Assert.Equal("既定", Text(app, "character-background-status"));
        Assert.True(ConversationBackgroundStore.TryResolveActiveImagePath(out string path));
        Assert.Equal("bg1.png", Path.GetFileName(path));
        Assert.Equal(File.ReadAllBytes(path), Shown());

        app.Click("character-background-pick");   // osascript is macOS only: no file is picked here
        Assert.Contains("StandaloneFilePicker: macOS ファイル選択失敗", app.Log);
        Assert.Equal("既定", Text(app, "character-background-status"));
    }

    /// <summary>
    /// The log can be viewed, copied and cleared both in the modal and on the character panel.
    /// </summary>
    [Fact]
    public void ConversationLogIsViewedCopiedAndClearedInTheModalAndTheCharacterPanel()
    {
        using var app = App.Start();
        var live = LiveVoiceConversationController.Instance;
        app.UntilLog("セッション準備完了", 20);
        app.Command("user 猫が好き");
        app.Until(() => live.ConversationLogEntries.Any(e => e.Role == ConversationLogRole.Ai && e.Text.Contains("猫が好き")), 20);

        app.Click("conversation-log-view");
        Assert.Contains("猫が好き", Rows(app, "conversation-log-list"));
        app.Click("conversation-log-save");
        // Copied lines carry a speaker prefix, such as ユーザー: before the user's text.
        Assert.Contains("ユーザー: 猫が好き", GUIUtility.systemCopyBuffer);
        Assert.Equal("会話ログをコピーしました。", Text(app, "modal-body"));
        app.Click("modal-confirm");
        app.Click("conversation-log-clear");
        app.Click("modal-confirm");
        Assert.Empty(live.ConversationLogEntries);
        app.Click("conversation-log-close");
        Assert.False(app.Shown("conversation-log-modal-overlay"));

        app.Command("user 犬も好き");
        app.Until(() => live.ConversationLogEntries.Any(e => e.Role == ConversationLogRole.Ai && e.Text.Contains("犬も好き")), 20);
        // Emptying the clipboard means the next copy check cannot pass on the first copy's text.
        GUIUtility.systemCopyBuffer = "";
        OpenSettings(app, "会話ログ");
        Assert.Contains("犬も好き", Rows(app, "character-conversation-log-list"));
        app.Click("character-conversation-log-save");
        Assert.Contains("ユーザー: 犬も好き", GUIUtility.systemCopyBuffer);
        app.Click("modal-confirm");
        app.Click("character-conversation-log-clear");
        app.Click("modal-confirm");
        Assert.Empty(live.ConversationLogEntries);
        // An empty log shows one placeholder row.
        Assert.Equal(new[] { "会話ログはまだありません。" }, Rows(app, "character-conversation-log-list"));
    }

    /// <summary>
    /// Scrolling moves the camera and both reset buttons restore its starting depth. The
    /// mouse-tracking switch is stored for the selected set only and is mirrored on the position
    /// screen.
    /// </summary>
    [Fact]
    public void CameraResetAndMouseTrackingAreKeptPerSet()
    {
        using var app = App.Start();
        var camera = CameraController.Instance.transform;
        float start = camera.position.z;
        Mouse.current.ScrollForOneFrame(360);
        EngineLoop.RunFrames(3);
        Assert.NotEqual(start, camera.position.z);
        app.Click("camera-reset");
        // The depth must match the start to 3 decimal places.
        Assert.Equal(start, camera.position.z, 3);

        app.Set("mouse-track-enabled", "false");
        Assert.False(Object.FindAnyObjectByType<VrmTrackMouse>().TrackMouseEnabled);
        // The setting is saved only for builtin-default; preset-miku has no saved value.
        Assert.True(MouseTrackSettingsStore.LoadForSet("builtin-default", out bool saved) && !saved);
        Assert.False(MouseTrackSettingsStore.LoadForSet("preset-miku", out _));

        OpenSettings(app, "位置");
        Assert.False(app.Q<Toggle>("character-position-mouse-track").value);
        app.Set("character-position-mouse-track", "true");
        Assert.True(MouseTrackSettingsStore.LoadForSet("builtin-default", out saved) && saved);
        Mouse.current.ScrollForOneFrame(360);
        EngineLoop.RunFrames(3);
        app.Click("character-position-reset");
        Assert.Equal(start, camera.position.z, 3);
    }

    /// <summary>
    /// A stored rating of 47 shows its value, label and hearts, and reset sets everything to 0.
    /// </summary>
    [Fact]
    public void AffectionRatingHeartsAndReset()
    {
        using var app = App.Start(prepareData: dir =>
        {
            Directory.CreateDirectory(Path.Combine(dir, "affection"));
            // The rating file is written before startup, as the affection store for
            // builtin-default reads it.
            File.WriteAllText(Path.Combine(dir, "affection", "builtin-default.json"), "{\"rating\":47}");
        });
        OpenSettings(app, "好感度");
        Assert.Equal("47 / 100（友人）", Text(app, "affection-rating-value"));
        // 47 out of 100 shows two filled hearts out of five.
        Assert.Equal("♥♥♡♡♡", string.Concat(Enumerable.Range(0, 5).Select(i => Text(app, "affection-heart-" + i))));
        app.Click("affection-reset");
        Assert.Equal("0 / 100（よそよそしい）", Text(app, "affection-rating-value"));
        Assert.Equal("♡♡♡♡♡", string.Concat(Enumerable.Range(0, 5).Select(i => Text(app, "affection-heart-" + i))));
        // Reset also writes 0 to the store for builtin-default.
        Assert.Equal(0, AffectionRatingStore.LoadForSet("builtin-default"));
    }
}
