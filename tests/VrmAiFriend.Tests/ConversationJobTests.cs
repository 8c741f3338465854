/*
 * Runs the whole app from startup and checks the voice conversation jobs through UI labels, the
 * log and the controller's state. Tests steer the app with typed commands ("user", "tool", "drop")
 * and wait with Until/UntilLog. Microphone input comes from a WAV file that Hear writes and whose
 * path it puts in UNITY_MICROPHONE_WAV; each test that uses Hear calls it before App.Start.
 * Dispose clears that variable after every test, so a later test starts with no file microphone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The voice conversation jobs, run from the start against the Gemini Live stand-in.</summary>
public class ConversationJobTests : IDisposable
{
    /// <summary>
    /// Expression-bodied static properties are read again on each access, so they return whatever
    /// singleton the running app holds at that moment.
    /// </summary>
    static LiveVoiceConversationController Controller => LiveVoiceConversationController.Instance;
    static AivisSpeechPlayer Aivis => AivisSpeechPlayer.Instance;

    /// <summary>
    /// xUnit creates and disposes a new instance of the class for each test, so this runs after
    /// every test.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("UNITY_MICROPHONE_WAV", null);

    /// <summary>A 16 kHz microphone WAV: parts of (seconds, noise amplitude), then <paramref name="repeat"/> times the last two parts.</summary>
    static void Hear(int repeat, params (float seconds, float loud)[] parts)
    {
        // The fixed seed 7 makes the noise samples identical on every run.
        var random = new System.Random(7);
        var samples = new List<short>();
        void Add((float seconds, float loud) p)
        {
            // Sample count is seconds × 16000, so 0.8 s gives 12800 samples; each sample is
            // uniform noise within ±loud × 32767, and loud 0 gives silence.
            for (int i = 0; i < (int)(p.seconds * 16000); i++) samples.Add((short)((random.NextDouble() * 2 - 1) * p.loud * short.MaxValue));
        }
        foreach (var p in parts) Add(p);
        // The last two parts are added again repeat times, so at least two parts are needed;
        // Hear(12, (2,0), (0.8,0.5), (1.7,0)) gives 2 s of silence, then 13 rounds of 0.8 s noise
        // and 1.7 s silence, 34.5 s in all.
        for (int r = 0; r < repeat; r++) { Add(parts[^2]); Add(parts[^1]); }
        // A new GUID file name per call keeps tests from sharing a file inside the common temp
        // folder.
        string path = Path.Combine(Path.GetTempPath(), "vrm-ai-friend-tests", Guid.NewGuid().ToString("N") + ".wav");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // The u8 literals write raw ASCII bytes with no length prefix. The RIFF size is 36
            // header bytes plus the data bytes, followed by fmt size 16, format 1 (PCM) and 1
            // channel.
            w.Write("RIFF"u8); w.Write(36 + samples.Count * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            // Rate 16000, byte rate 16000 × 2 = 32000, block align 2 and 16 bits per sample; the
            // data size is two bytes per sample.
            w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples.Count * 2);
            foreach (var s in samples) w.Write(s);
        }
        Environment.SetEnvironmentVariable("UNITY_MICROPHONE_WAV", path);
    }

    /// <summary>
    /// Stores a speech speed scale of 1.5 in the prepare step, which runs before the app starts,
    /// and then runs the caller's own prepare.
    /// </summary>
    static App StartFast(string apiKey = "standin-key", Action prepare = null) =>
        App.Start(apiKey, _ => { AivisVoiceSelectionStore.SaveSpeedScale(1.5f); prepare?.Invoke(); });

    static string Status(App app) => app.Q<Label>("gemini-live-status").text;

    /// <summary>
    /// Covers the key flow end to end. With no key the dialog shows and a reconnect fails. A wrong
    /// key from the dialog is refused. An empty key in settings is rejected without touching the
    /// stored key. The valid key connects and is written to gemini_api_key.json.
    /// </summary>
    [Fact]
    public void ApiKeyFromDialogAndSettingsRestartsTheConversation()
    {
        using var app = App.Start(apiKey: null);
        app.Until(() => app.Shown("api-key-modal-overlay"));
        Assert.Equal("APIキー未設定", Status(app));
        // Clearing memory asks for a reconnect, which fails here because no key has been saved
        // yet.
        MenuJobTests.OpenSettings(app, "記憶");   // a change that reconnects, with no key
        app.Click("personality-clear-memory");
        app.Click("modal-confirm");
        app.Until(() => MenuJobTests.Text(app, "modal-body").Contains("再接続に失敗しました"));
        app.Run(0.5f);
        Assert.Equal("未接続", Status(app));   // no key was refused
        app.Click("modal-confirm");
        app.Set("api-key-modal-input", "wrong-key");
        app.Click("api-key-modal-save");
        // The refused key turns the status to 認証失敗 and brings the key dialog back.
        app.Until(() => Status(app) == "認証失敗" && app.Shown("api-key-modal-overlay"));
        app.Set("gemini-api-key-field", "");
        app.Click("gemini-api-key-save");
        // An empty field only shows a prompt, and the previously stored wrong key stays saved.
        Assert.Equal("API キーを入力してください。", app.Q<Label>("gemini-api-key-status").text);
        Assert.Equal("wrong-key", GeminiApiKeyStore.LoadKey());
        app.Set("gemini-api-key-field", "standin-key");
        app.Click("gemini-api-key-save");
        // Saving a valid key from settings reconnects; the wait needs both the OK label and a
        // ready session.
        app.Until(() => Status(app) == "OK" && Controller.IsSessionReady);
        Assert.Contains("standin-key", File.ReadAllText(Path.Combine(app.DataPath, "gemini_api_key.json")));
    }

    /// <summary>
    /// A typed user line is answered and synthesized, and the log holds the user entry first and an
    /// AI entry second.
    /// </summary>
    [Fact]
    public void UserSpeechIsAnsweredSpokenAndLogged()
    {
        using var app = App.Start();
        app.UntilLog("セッション準備完了", 20);
        app.Command("user 明日は晴れるかな");
        app.UntilLog("[AivisSpeech] synthesis", 20);
        var controller = LiveVoiceConversationController.Instance;
        app.Until(() => controller.ConversationLogEntries.Count >= 2);
        Assert.Equal(ConversationLogRole.User, controller.ConversationLogEntries[0].Role);
        Assert.Contains("明日は晴れるかな", controller.ConversationLogEntries[0].Text);
        Assert.Equal(ConversationLogRole.Ai, controller.ConversationLogEntries[1].Role);
    }

    [Fact]
    public void SpeechOnTheMicrophoneStopsTheCharacterAndSendsThePreRoll()
    {
        // Noise bursts of 0.8 s, every 2.5 s after the first 2 s of silence, play through the
        // microphone while the character is talking.
        Hear(12, (2f, 0f), (0.8f, 0.5f), (1.7f, 0f));
        using var app = App.Start();
        // Sets the controller's private logPlaybackInterrupt field to true; the test later waits
        // for the 割り込み pre-roll log line.
        Scene.Set(Controller, "logPlaybackInterrupt", true);
        app.Until(() => Controller.ConversationLogEntries.Count > 0, 20);
        // A long question, so that the spoken reply lasts long enough to be cut off.
        app.Command("user 明日の天気と週末の予定について、できるだけ詳しく教えてほしいな");
        app.Until(() => Aivis.IsSpeaking && Controller.ConversationLogEntries.Count >= 3);
        float started = Time.realtimeSinceStartup;
        // Playback must stop less than 4 s after this point; the wait allows 6 s, so a slow stop
        // fails on the assertion rather than on the wait.
        app.Until(() => !Aivis.IsSpeaking, 6);
        Assert.True(Time.realtimeSinceStartup - started < 4f);
        app.UntilLog("割り込み pre-roll", 2);
    }

    [Fact]
    public void DroppedConnectionReconnectsWhenTheUserSpeaks()
    {
        // Noise starts after 4 s and comes back for 1 s every 4 s, which gives the dropped session
        // speech to react to.
        Hear(5, (1f, 0f), (3f, 0f), (1f, 0.5f));
        using var app = App.Start();
        app.UntilLog("セッション準備完了", 20);
        var statuses = new List<string>();
        // The handler is subscribed after the session is ready, so the list only holds statuses
        // from the drop onwards.
        Controller.OnGeminiLiveConnectionStatusChanged += statuses.Add;
        app.Command("drop");
        // The wait needs an OK that comes after the first 再接続中..., so an OK from before the drop
        // does not count.
        app.Until(() => statuses.Contains("再接続中...") && statuses.LastIndexOf("OK") > statuses.IndexOf("再接続中..."));
        // 未接続 must be reported before reconnecting starts; the joined list becomes the failure
        // message.
        Assert.True(statuses.IndexOf("未接続") < statuses.IndexOf("再接続中..."), string.Join(",", statuses));
        Assert.True(Controller.IsSessionReady);
    }

    /// <summary>
    /// A tool-call string sent as user speech stays in the user entry, but it is kept out of the AI
    /// reply entry and out of every synthesis log line.
    /// </summary>
    [Fact]
    public void ToolLeakInTheOutputTranscriptionIsNeitherSpokenNorLogged()
    {
        using var app = StartFast();
        app.Until(() => Controller.ConversationLogEntries.Count > 0, 20);
        app.Command("user set_expression(happy)");
        // The wait ends on a reply containing もっと聞かせてください, and the two entries just before it are
        // then checked.
        app.Until(() => Controller.ConversationLogEntries.Count >= 3 && Controller.ConversationLogEntries[^1].Text.Contains("もっと聞かせてください"));
        Assert.Contains("set_expression", Controller.ConversationLogEntries[^2].Text);
        Assert.DoesNotContain("set_expression", Controller.ConversationLogEntries[^1].Text);
        // In a regex . does not match a newline, so this only rejects a synthesis line that itself
        // contains set_expression.
        Assert.DoesNotMatch("synthesis .*set_expression", app.Log);
    }

    [Fact]
    public void SpeechWhileMutedDoesNotReconnectButUnmutingDoes()
    {
        // Bursts of 0.8 s every 2.5 s after 1 s of silence, so speech is heard while muted.
        Hear(8, (1f, 0f), (0.8f, 0.5f), (1.7f, 0f));
        using var app = App.Start();
        app.UntilLog("セッション準備完了", 20);
        Controller.SetMicrophoneMutedByUser(true);
        app.Command("drop");
        // Three seconds of bursts while muted must leave the dropped session at 未接続.
        app.Run(3);
        Assert.Equal("未接続", Controller.GeminiLiveConnectionStatus);
        // Alt+M toggles the mute off, and unmuting alone brings the session back to OK.
        UnityEngine.InputSystem.Keyboard.current.PressForOneFrame("alt", "m");
        app.Until(() => Controller.IsSessionReady && Controller.GeminiLiveConnectionStatus == "OK");
        Assert.False(Controller.IsMicrophoneMutedByUser);
    }

    /// <summary>
    /// Alt+M toggles the user mute flag and the overlay both ways, and the mute_microphone tool
    /// mutes as well.
    /// </summary>
    [Fact]
    public void MicrophoneIsMutedByAltMAndByTheModel()
    {
        using var app = App.Start();
        app.UntilLog("セッション準備完了", 20);
        Assert.False(app.Shown("mute-overlay"));
        UnityEngine.InputSystem.Keyboard.current.PressForOneFrame("alt", "m");
        app.Until(() => Controller.IsMicrophoneMutedByUser && app.Shown("mute-overlay"), 2);
        UnityEngine.InputSystem.Keyboard.current.PressForOneFrame("alt", "m");
        app.Until(() => !Controller.IsMicrophoneMutedByUser && !app.Shown("mute-overlay"), 2);
        app.Command("tool mute_microphone {}");
        // already_muted is false because the microphone was unmuted just before the tool call.
        app.UntilLog("\"already_muted\":false");
        app.Until(() => Controller.IsMicrophoneMutedByUser && app.Shown("mute-overlay"), 2);
    }

    /// <summary>
    /// The sound repeats every 2 s: a 0.02 s click at 0.6 followed by 1.98 s of background at 0.03,
    /// after 0.5 s of background to start.
    /// </summary>
    [Fact]
    public void MicrophoneLevelIsShownAndEchoCalibrationIsSaved()
    {
        // A quiet room with a click every 2 s: the silent phase stays quiet, the echo phase hears a click.
        Hear(12, (0.5f, 0.03f), (0.02f, 0.6f), (1.98f, 0.03f));
        using var app = StartFast();
        var fill = app.Q<VisualElement>("mic-level-fill");
        // The level bar must show a width above zero and the mic status must read OK before
        // calibration starts.
        app.Until(() => fill.style.width.value.value > 0f && app.Q<Label>("mic-status").text == "OK");
        // The wait makes sure no calibration is already running, so the in-progress flag seen next
        // comes from the click.
        app.Until(() => Controller.ConversationLogEntries.Count > 0 && !Controller.IsMicSensitivityCalibrationInProgress);
        // The saved calibration time must be later than this moment, which proves the values come
        // from this run.
        var clicked = DateTime.UtcNow;
        app.Click("mic-sensitivity-calibrate");
        app.Until(() => Controller.IsMicSensitivityCalibrationInProgress, 2);
        app.Until(() => !Controller.IsMicSensitivityCalibrationInProgress, 15);
        Assert.True(MicEchoCalibrationStore.TryLoad(out float idle, out float echo, out float threshold, out string at));
        Assert.True(DateTime.Parse(at).ToUniversalTime() > clicked);
        // Idle must stay below 0.06 (the background is 0.03), echo must exceed 0.1 (the clicks are
        // 0.6), and the threshold must lie above idle.
        Assert.True(idle < 0.06f && echo > 0.1f && threshold > idle, $"idle {idle} echo {echo} threshold {threshold}");
        Assert.True(Controller.IsPlaybackGateCalibrated);
    }

    [Fact]
    public void CharacterStartsATopicAfterTheInactivityMinutes()
    {
        using var app = StartFast();
        app.Until(() => Controller.ConversationLogEntries.Count > 0 && !Aivis.IsSpeaking, 20);
        // All preset topics are turned off, so the character can only pick from the custom list.
        for (int i = 0; i < ProactiveAiSettingsStore.PresetTopicCount; i++) Controller.SetProactivePresetTopicEnabled(i, false);
        // Custom topics are given as comma-separated text.
        Controller.SetProactiveCustomTopicsText("宇宙, 深海");
        Controller.SetChatInactivityMinutes(0); // the minimum, 0.1 minutes
        UnityEngine.InputSystem.Mouse.current.MoveTo(200, 300);
        int before = Controller.ConversationLogEntries.Count;
        // The wait ends when a new entry exists and speech has finished.
        app.Until(() => Controller.ConversationLogEntries.Count > before && !Aivis.IsSpeaking, 15);
        var said = Controller.ConversationLogEntries[before];
        Assert.Equal(ConversationLogRole.Ai, said.Role);
        // The first new entry must be spoken by the AI and name one of the two custom topics.
        Assert.Matches("宇宙|深海", said.Text);
    }

    /// <summary>
    /// Starting with no key and a hub-kind character set gives two announcements in a fixed order
    /// and no startup greeting.
    /// </summary>
    [Fact]
    public void MissingAiAndVroidHubAreAnnouncedInsteadOfTheGreeting()
    {
        // The character set with hub model id 9999 is added in the prepare step, before the app
        // starts.
        using var app = StartFast(apiKey: null, () => CharacterSetStore.UpsertUserSet(
            new CharacterSetStore.CharacterSet { id = "hub-set", displayName = "ハブ", appearanceKind = "hub", hubModelId = "9999" }, true));
        app.UntilLog("\"ブイロイドハブに接続できません。\"", 15);
        // The AI announcement must appear in the log before the hub announcement.
        Assert.True(app.Log.IndexOf("\"AIに接続できません。\"") < app.Log.IndexOf("\"ブイロイドハブに接続できません。\""));
        // No microphone announcement and no startup greeting may appear.
        Assert.DoesNotContain("\"マイクが見つかりません。\"", app.Log);
        Assert.DoesNotContain("起動挨拶を送信します", app.Log);
    }

    /// <summary>
    /// A confirmed quit_app plays the Waving clip, ends with the quit flag set and the status 未接続,
    /// and saves what the user said into the default set's memory file.
    /// </summary>
    [Fact]
    public void ConfirmedQuitByVoiceWavesSavesMemoryAndQuits()
    {
        using var app = StartFast();
        app.Until(() => Controller.ConversationLogEntries.Count > 0, 20);
        app.Command("user 僕はタロウです");
        app.Until(() => Controller.ConversationLogEntries.Count >= 3);
        app.Command("tool quit_app {\"confirmed\":true}");
        var animator = UnityEngine.Object.FindAnyObjectByType<UniVRM10.Vrm10Instance>().GetComponent<Animator>();
        // Polls layer 0 of the character's Animator until a clip named Waving is playing.
        app.Until(() => Array.Exists(animator.GetCurrentAnimatorClipInfo(0), c => c.clip != null && c.clip.name == "Waving"), 15);
        // Reads the non-public static s_quitRequested field of Application through reflection, and
        // the test waits until it is true.
        var quit = typeof(Application).GetField("s_quitRequested", BindingFlags.NonPublic | BindingFlags.Static);
        app.Until(() => (bool)quit.GetValue(null), 8);
        Assert.Equal("未接続", Controller.GeminiLiveConnectionStatus);
        Assert.Contains("タロウ", File.ReadAllText(Path.Combine(app.DataPath, "companion_memory", "builtin-default.json")));
    }

    /// <summary>
    /// An unconfirmed quit_app is answered with the id of the call and the result
    /// needs_confirmation, and no quit starts.
    /// </summary>
    [Fact]
    public void ToolCallIsAnsweredWithItsIdAndUnconfirmedQuitAsksFirst()
    {
        using var app = App.Start();
        app.UntilLog("セッション準備完了", 20);
        app.Command("tool quit_app {}");
        app.UntilLog("[Gemini] toolResponse ");
        // Takes the call id, such as call-1, from the toolCall log line.
        string id = Regex.Match(app.Log, @"\[Gemini\] toolCall (call-\d+) quit_app").Groups[1].Value;
        // Group 1 is the response id; group 2 is the JSON up to the end of the line, because .
        // does not match a newline.
        var response = Regex.Match(app.Log, @"\[Gemini\] toolResponse (\S+) quit_app: (.*)");
        Assert.Equal(id, response.Groups[1].Value);
        Assert.Equal("needs_confirmation", JsonDocument.Parse(response.Groups[2].Value).RootElement.GetProperty("result").GetString());
        // The AI reply entry carries the needs_confirmation result.
        app.Until(() => Controller.ConversationLogEntries.Count > 0 && Controller.ConversationLogEntries[^1].Text.Contains("needs_confirmation"));
        Assert.False(Controller.IsQuitInProgress);
    }
}
