/*
 * Drives the whole app through its menu and test commands to check personality settings, companion
 * memory, affection rating and set switching. Most checks read the log lines "setup …, system
 * instruction N chars" to see that a new session was set up and how long its instruction was.
 * Subtracting the pieces a test can predict from that length, such as the saved instruction, the
 * memory name appendix and the affection appendix, shows what a reconnect carried. The helpers
 * open a set's settings screen, say a user line and wait for it in the conversation log, and
 * switch sets while counting setups.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using UniVRM10;
using Xunit;

/// <summary>Personality, companion memory, affection and set switching, run through the menu as a user does.</summary>
public class PersonalityMemoryJobTests
{
    /// <summary>
    /// Matches every session setup logged so far, in order; group 1 is the instruction length in
    /// characters.
    /// </summary>
    static MatchCollection Setups(App app) => Regex.Matches(app.Log, @"setup \S+, system instruction (\d+) chars");

    /// <summary>
    /// Takes the latest setup's length; Last throws if no setup has been logged yet.
    /// </summary>
    static int LastSetupLength(App app) => int.Parse(Setups(app).Last().Groups[1].Value);

    static IVrmMenuManagerHost Host => Object.FindAnyObjectByType<VrmMenuManager>();

    /// <summary>
    /// Builds the predictable part of the instruction: the saved system instruction plus the memory
    /// appendix built for the current user name.
    /// </summary>
    static string Instruction()
    {
        CharacterConfigStore.TryLoad(out _, out _, out _, out _, out _, out _, out string instruction);
        return instruction + VrmAiFriend.CompanionMemoryUserNameApplier.BuildSystemInstructionAppendix();
    }

    /// <summary>
    /// Each home row carries its set id in userData; Find returns null when no row has that id.
    /// </summary>
    static VisualElement HomeRow(App app, string setId) =>
        app.Root.Query<VisualElement>(className: "character-home-row").ToList().Find(r => Equals(r.userData, setId));

    /// <summary>Home ▶ of the selected set, then the settings grid button SCREEN.</summary>
    static void OpenSettings(App app, string screen)
    {
        app.Click("tab-personality");
        Assert.True(UITreeDump.Click(HomeRow(app, CharacterSetStore.GetSelectedSetId()).Q<Button>()));
        app.Until(() => app.Shown("character-settings-grid"));
        app.Click(screen);
    }

    /// <summary>The session is set up and the start-up greeting has been asked for.</summary>
    static void Ready(App app) => app.UntilLog("起動挨拶を送信します", 20);

    static void Say(App app, string text)
    {
        // Sends the text as a user turn, then waits until an entry with exactly that text is in
        // the conversation log.
        app.Command("user " + text);
        app.Until(() => LiveVoiceConversationController.Instance.ConversationLogEntries.Any(e => e.Text == text));
    }

    static void SwitchTo(App app, string setId)
    {
        // The count is taken before clicking, so the wait below needs a new setup and is not
        // satisfied by an older log line.
        int setups = Setups(app).Count;
        app.Click("tab-personality");
        // Backs out of any nested screen until the home list with its select buttons is showing.
        while (app.Shown("character-nav-back"))
            app.Click("character-nav-back");
        Assert.True(UITreeDump.Click(HomeRow(app, setId).Q(className: "character-home-row-select")));
        // The switch counts as done only when the selection has changed, the set service is idle
        // and at least one more setup has been logged.
        app.Until(() => CharacterSetStore.GetSelectedSetId() == setId && !CharacterSetService.IsBusy && Setups(app).Count > setups, 20);
    }

    [Fact]
    public void AppliedPersonalityIsGeneratedSavedWithTheSetAndTheConversationReconnectsWithIt()
    {
        using var app = App.Start();
        app.UntilLog("セッション準備完了", 20);
        // rest is the setup length minus the saved instruction and the name appendix; it must be
        // the same after the new names are applied, so those two parts are the only ones that
        // change.
        int rest = LastSetupLength(app) - Instruction().Length;
        OpenSettings(app, "基本設定");
        app.Set("personality-user-name", "たろう");
        app.Set("personality-ai-name", "ユイ");
        app.Click("personality-basics-apply");
        // Waiting for busy to begin and then to end keeps the check from passing before generation
        // has started.
        app.Until(() => Host.PersonalityBusy);
        app.Until(() => !Host.PersonalityBusy, 20);

        Assert.False(app.Shown("modal-overlay"));
        CharacterConfigStore.TryLoad(out string user, out string ai, out _, out _, out _, out _, out string instruction);
        Assert.Equal(("たろう", "ユイ"), (user, ai));
        Assert.Contains("「ユイ」", instruction);
        // The builtin backup must hold the same AI name and instruction as the active config.
        CharacterConfigStore.TryLoadBuiltinBackup(out _, out string setAi, out _, out _, out _, out _, out string setInstruction);
        Assert.Equal(("ユイ", instruction), (setAi, setInstruction));
        Assert.Equal(rest, LastSetupLength(app) - Instruction().Length);
    }

    [Fact]
    public void ApplyingWithoutAKeyWithARefusedKeyAndDuringTheCooldownShowsItsMessage()
    {
        using var app = App.Start();
        OpenSettings(app, "性格");
        app.Set("personality-slider-humor", "5");
        // Each attempt clicks apply, reads the modal's message and closes it with confirm.
        string Apply()
        {
            app.Click("personality-traits-apply");
            app.Until(() => app.Shown("modal-overlay"));
            string text = app.Q<Label>("modal-body").text;
            app.Click("modal-confirm");
            return text;
        }

        GeminiApiKeyStore.SaveKey("");
        Assert.Equal("GEMINI API キーが未設定です。設定タブで API キーを入力してください。", Apply());
        GeminiApiKeyStore.SaveKey("wrong-key");
        Assert.Equal("GEMINI API キーでの認証に失敗しました。設定タブで再設定してください。", Apply());
        app.Click("api-key-modal-cancel"); // the refused key opened the settings tab with the key dialog
        OpenSettings(app, "性格");
        app.Set("personality-slider-humor", "5");
        GeminiApiKeyStore.SaveKey("standin-key");
        // The configured base URL is kept so the finally block can restore it whatever happens.
        string standIn = GeminiRestClient.BaseUrl;
        try
        {
            // One request to a server answering 429 puts the client into its retry wait; the URL
            // is restored before applying, so the message shown comes from that wait.
            GeminiRestClient.BaseUrl = TestEnvironment.Serve(_ => (429, "{}"));
            var limited = GeminiRestClient.Instance.GenerateContentAsync(new GeminiRestRequest { Prompt = "x" });
            app.Until(() => limited.IsCompleted);
            GeminiRestClient.BaseUrl = standIn;
            Assert.Equal("再試行待機中です（あと約 10 分）。", Apply());
        }
        finally
        {
            GeminiRestClient.BaseUrl = standIn;
            // Resetting the connection state keeps the retry wait from carrying into later tests.
            GeminiRestClient.Instance.ResetConnectionState();
        }
    }

    [Fact]
    public void TalkIsExtractedOnQuitCarriedIntoTheNextStartListedDeletedAndCleared()
    {
        string first;
        int plain;
        using (var app = App.Start())
        {
            Ready(app);
            plain = LastSetupLength(app);
            Say(app, "私はたろうです");
            Say(app, "昨日は友達と山に登りました");
            first = app.DataPath;
            // Quitting starts memory extraction; the wait ends once the memory manager is gone and
            // the extraction clock file exists.
            Application.Quit();
            EngineLoop.Run();
            app.Until(() => CompanionMemoryManager.Instance == null && File.Exists(Path.Combine(first, "memory_extraction_clock.json")));
            app.Run(0.3f);
        }

        Assert.Contains("たろう", File.ReadAllText(Path.Combine(first, "character_config.json")));   // the learned name is in the active settings
        // The second start gets a copy of the first run's data folder, as a restart would find it.
        using var next = App.Start(prepareData: path => TestEnvironment.CopyData(first, path));
        next.UntilLog("セッション準備完了", 20);
        MemoryData memory = CompanionMemoryManager.Instance.CurrentMemory;
        // The two facts come from the two sentences said, and the instruction grew by more than
        // their text, so the memory is part of the prompt.
        Assert.Equal("たろう", memory.ToProfileDictionary()["名前"]);
        Assert.Equal(2, memory.facts.Count);
        Assert.True(CharacterSetStore.TryGetSet("builtin-default", out var set) && set.userName == "たろう");
        Assert.True(LastSetupLength(next) - plain > memory.facts.Sum(f => f.Length));

        OpenSettings(next, "記憶");
        next.Click("personality-view-memory");
        // The first row is the profile name entry; the third starts with the mountain sentence
        // followed by an opening bracket.
        var rows = next.Q<VisualElement>("modal-memory-list").Query<Label>(className: "modal-memory-row-text").ToList().Select(l => l.text).ToList();
        Assert.Equal("名前：たろう", rows[0]);
        Assert.StartsWith("昨日は友達と山に登りました（", rows[2]);
        int setups = Setups(next).Count;
        // Deleting the profile entry with × reconnects once, and clearing all memory reconnects
        // again, so the second wait needs two new setups in total.
        next.Click("×");
        next.Until(() => Setups(next).Count > setups);
        Assert.Empty(CompanionMemoryManager.Instance.CurrentMemory.profile);
        next.Click("modal-confirm");
        next.Click("personality-clear-memory");
        next.Click("modal-confirm");
        next.Until(() => Setups(next).Count > setups + 1);
        Assert.Empty(CompanionMemoryManager.Instance.CurrentMemory.facts);
        // With the memory cleared, the length minus the name appendix is back to the first run's
        // plain length.
        Assert.Equal(plain, LastSetupLength(next) - VrmAiFriend.CompanionMemoryUserNameApplier.BuildSystemInstructionAppendix().Length);
        // Clearing leaves exactly one backup file, and it still holds the cleared fact.
        string backup = Assert.Single(Directory.GetFiles(Path.Combine(next.DataPath, "companion_memory", "backups")));
        Assert.Contains("昨日は友達と山に登りました", File.ReadAllText(backup));
    }

    [Fact]
    public void ExtractionFailureShowsItsDialog()
    {
        using var app = App.Start();
        Ready(app);
        Say(app, "昨日は友達と山に登りました");
        // Extraction with the wrong key fails; the test expects the memory dialog and a pending
        // transcript file kept for the set.
        GeminiApiKeyStore.SaveKey("wrong-key");
        _ = Object.FindAnyObjectByType<LiveVoiceMemoryManager>().ExtractMemoryOnLeavingAsync();
        app.Until(() => app.Shown("modal-overlay"));
        Assert.Equal("記憶の整理", app.Q<Label>("modal-title").text);
        Assert.True(File.Exists(Path.Combine(app.DataPath, "companion_memory", "builtin-default.pending_transcript.json")));
    }

    [Fact]
    public void TouchesAndQueuedEmotionsMoveTheSavedRatingTheNextSetupCarriesItAndResetClearsIt()
    {
        // The store holds 9 before the app starts, so rest subtracts the affection appendix built
        // for 9.
        using var app = App.Start(prepareData: _ => AffectionRatingStore.SaveForSet("builtin-default", 9));
        app.UntilLog("AIターン完了", 20);
        int rest = LastSetupLength(app) - AffectionRatingStore.BuildSystemInstructionAppendix(9).Length;
        app.Click("menu-collapse-toggle");
        app.Until(() => !LiveVoiceState.IsSpeaking(), 20);
        var animator = Object.FindAnyObjectByType<Vrm10Instance>().GetComponent<Animator>();
        // The head bone is projected to screen coordinates so the click lands on the head; that
        // touch moves the rating from 9 to 10.
        Vector3 head = Camera.main.WorldToScreenPoint(animator.GetBoneTransform(HumanBodyBones.Head).position);
        Mouse.current.ClickForOneFrame(head.x, head.y);
        var manager = AffectionRatingManager.Instance;
        app.Until(() => manager.Rating == 10);
        // The queued happy expression adds one more, taking 10 to 11, and the store holds 11 once
        // the tool response is logged.
        app.Command("tool set_expression {\"expression\":\"happy\"}");
        app.UntilLog("toolResponse call-");
        Assert.Equal(11, AffectionRatingStore.LoadForSet("builtin-default"));

        app.Click("menu-collapse-toggle");
        int setups = Setups(app).Count;
        app.Click("tab-settings");
        app.Set("gemini-api-key-field", "standin-key");
        app.Click("gemini-api-key-save"); // saving the key reconnects
        app.Until(() => Setups(app).Count > setups, 20);
        // The reconnected instruction carries the appendix for 11, with everything else the same
        // length as before.
        Assert.Equal(rest, LastSetupLength(app) - AffectionRatingStore.BuildSystemInstructionAppendix(11).Length);

        OpenSettings(app, "好感度");
        Assert.StartsWith("11 / 100", app.Q<Label>("affection-rating-value").text);
        // Reset writes 0 to the store and to the label straight away.
        app.Click("affection-reset");
        Assert.Equal(0, AffectionRatingStore.LoadForSet("builtin-default"));
        Assert.StartsWith("0 / 100", app.Q<Label>("affection-rating-value").text);
    }

    [Fact]
    public void SwitchingSetsCarriesEachSetsStateAndReconnects()
    {
        using var app = App.Start();
        Ready(app);
        var controller = LiveVoiceConversationController.Instance;
        Say(app, "今日は雨ですね");
        app.Command("tool set_expression {\"expression\":\"happy\"}");
        // One happy expression gives rating 1 in the default set; work mode is chosen as well, so
        // the return switch can check that both came back.
        app.Until(() => AffectionRatingManager.Instance.Rating == 1 && controller.ConversationLogEntries.Any(e => e.Text.Contains("expression queued")));
        OpenSettings(app, "会話モード");
        app.Click("situation-mode-work");

        // The preset set brings its own model, AI name, voice, mode and background, and starts
        // with an empty log, rating 0 and no facts; the default set's camera settings file exists
        // after the switch.
        SwitchTo(app, "preset-miku");
        Assert.True(CharacterSetStore.TryGetSet("preset-miku", out var miku));
        Assert.Contains("AvatarSample_D_VRM00", Object.FindAnyObjectByType<Vrm10Instance>().name);
        CharacterConfigStore.TryLoad(out _, out string ai, out _, out _, out _, out var personality, out _);
        Assert.Equal(("ミャー", 2), (ai, personality.politeness));
        AivisVoiceSelectionStore.TryLoad(out string speaker, out _, out int styleId, out _);
        Assert.Equal((miku.speakerName, miku.styleId), (speaker, styleId));
        Assert.Equal(miku.situationMode, SituationModeInfo.ToApiValue(SituationModeStore.Load()));
        Assert.Equal((0, 0, 0), (controller.ConversationLogEntries.Count, AffectionRatingManager.Instance.Rating, CompanionMemoryManager.Instance.CurrentMemory.facts.Count));
        Assert.True(VrmAiFriend.ConversationBackgroundStore.TryResolveActiveImagePath(out string background));
        Assert.StartsWith("bg2", Path.GetFileName(background));
        Assert.True(File.Exists(Path.Combine(app.DataPath, "camera", "builtin-default", "camera_settings.json")));

        // Back on the default set, its log line, rating 1, work mode and the said sentence in its
        // facts are all restored.
        SwitchTo(app, "builtin-default");
        Assert.Contains("AvatarSample_M_VRM10", Object.FindAnyObjectByType<Vrm10Instance>().name);
        Assert.Contains(controller.ConversationLogEntries, e => e.Text == "今日は雨ですね");
        Assert.Equal((1, SituationMode.WorkSupport), (AffectionRatingManager.Instance.Rating, SituationModeStore.Load()));
        Assert.Contains("今日は雨ですね", string.Join("\n", CompanionMemoryManager.Instance.CurrentMemory.facts));
    }
}
