/*
 * Drives the whole program through App and checks speech end to end: sentences played in order
 * with expression and lip sync, choosing a voice and speed in a character's voice panel, the
 * speech volume from its slider and from the control_speech_volume tool, the connection status and
 * install prompt, the calibration phrase, and how the player's queue handles blank, failing and
 * flushed sentences. Most tests start through StartQuiet, so the start-up greeting is over before
 * they begin recording. Helpers click shown buttons by their label and open a character's voice
 * panel. All other UI elements are found by name through App.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UniVRM10;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The AivisSpeech jobs run from the start against the AivisSpeech Engine stand-in.</summary>
public class AivisSpeechJobTests
{
    static AivisSpeechPlayer Player => AivisSpeechPlayer.Instance;

    /// <summary>Starts the program and waits until the start-up greeting has been spoken.</summary>
    static App StartQuiet(System.Action<string> prepareData = null)
    {
        var app = App.Start(prepareData: prepareData);
        app.UntilLog("セッション準備完了", 20);
        // Waiting for a logged synthesis and an idle player keeps the greeting's sentence and idle
        // events out of the lists the tests record afterwards.
        app.Until(() => app.Log.Contains("[AivisSpeech] synthesis") && !Player.IsSpeaking, 20);
        return app;
    }

    static string ClosedUrl()
    {
        // Port 0 lets the system pick a free loopback port, and stopping the listener leaves
        // nothing listening there, so requests to this URL fail to connect.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "http://127.0.0.1:" + port;
    }

    static bool ClickButton(App app, string text, int index = 0)
    {
        // Several shown buttons can share a label, such as one ▶ per character row, so index picks
        // among them; a false result when too few are shown lets Until retry on the next frame.
        var shown = app.Root.Query<Button>().ToList().FindAll(b => b.text == text && UITreeDump.IsShown(b));
        return shown.Count > index && UITreeDump.Click(shown[index]);
    }

    static void OpenVoicePanel(App app, int characterRow)
    {
        app.Click("tab-personality");
        app.Until(() => ClickButton(app, "▶", characterRow));
        app.Until(() => ClickButton(app, "音声"));
        app.Until(() => app.Shown("voice-panel") && app.Q<ListView>("aivis-model-list").itemsSource?.Count == 3);
    }

    [Fact]
    public void ConversationSentencesArePlayedInOrderWithExpressionAndLipSync()
    {
        using var app = StartQuiet(_ => AivisVoiceSelectionStore.SaveSpeedScale(1.5f));
        var events = new List<string>();
        Player.OnSentencePlaybackStarted += s => events.Add(s);
        Player.OnPlaybackIdle += () => events.Add("idle");
        var vrm = Object.FindAnyObjectByType<Vrm10Instance>();
        // The Happy emotion is queued before the user line so that it is applied while the reply
        // is being spoken.
        Object.FindAnyObjectByType<VrmExpressionController>().QueueConversationEmotion(ExpressionKey.Happy, 1f);
        app.Command("user 散歩しようか？");
        float happy = 0, mouth = 0;
        app.Until(() =>
        {
            // Weights are sampled only while a sentence is playing, and the maximum is kept over
            // every frame because the expression and the mouth shapes change while speech plays;
            // mouth adds up the five vowel weights that lip sync drives.
            if (events.Count > 0 && Player.IsSpeaking)
            {
                var e = vrm.Runtime.Expression;
                happy = Mathf.Max(happy, e.GetWeight(ExpressionKey.Happy));
                mouth = Mathf.Max(mouth, e.GetWeight(ExpressionKey.Aa) + e.GetWeight(ExpressionKey.Ih) + e.GetWeight(ExpressionKey.Ou) + e.GetWeight(ExpressionKey.Ee) + e.GetWeight(ExpressionKey.Oh));
            }

            return events.Contains("idle");
        }, 30);
        // The reply is split into three sentences that start in order, followed by a single idle
        // event once the queue is empty.
        Assert.Equal(new[] { "「散歩しようか」ですね。", "いい質問です。", "一緒に考えてみましょうか？", "idle" }, events);
        Assert.False(Player.IsSpeaking);
        Assert.True(happy > 0.5f, "happy " + happy);
        Assert.True(mouth > 0f, "lip sync");
        // After playback the Happy weight has to fade below 0.01 within 3 seconds.
        app.Until(() => vrm.Runtime.Expression.GetWeight(ExpressionKey.Happy) < 0.01f, 3);
    }

    [Fact]
    public void PickedVoiceIsUsedSavedToTheSetAndAnnounced()
    {
        using var app = StartQuiet();
        OpenVoicePanel(app, 1);
        string setId = CharacterSetStore.GetSelectedSetId();
        var list = app.Q<ListView>("aivis-model-list");
        // Selecting before every thumbnail has its texture would race the list's loading.
        app.Until(() => list.Query<VisualElement>("aivis-model-thumb").ToList().TrueForAll(t => t.style.backgroundImage.value.texture != null));

        Assert.True(UITreeDump.SelectListItem(list, 1));
        // Style entries are shown as "name (style id)"; choosing one applies the id to the player
        // at once.
        app.Set("aivis-style-dropdown", "元気 (606865153)");
        Assert.Equal(606865153, Player.CurrentStyleId);
        // Changing the voice speaks that voice's sample line with the new style at speed 1 and
        // volume 1.
        app.UntilLog("synthesis style=606865153 speed=1 volume=1 \"まおの声だよ\"", 20);
        Assert.True(AivisVoiceSelectionStore.TryLoad(out string speaker, out string style, out int styleId, out _));
        Assert.Equal(("まお", "元気", 606865153), (speaker, style, styleId));
        // The choice is also written into the active character set, not only into the voice
        // selection store.
        Assert.True(CharacterSetStore.TryGetSet(setId, out var set));
        Assert.Equal(("まお", 606865153), (set.speakerName, set.styleId));

        // Refreshing reloads the model list but keeps the chosen style in the dropdown.
        app.Click("aivis-refresh");
        app.Run(0.5f);
        Assert.Equal("元気 (606865153)", app.Q<DropdownField>("aivis-style-dropdown").value);
    }

    [Fact]
    public void SpeedSliderSpeedsUpSpeechAndResetRestoresTheDefaultVoice()
    {
        using var app = StartQuiet();
        OpenVoicePanel(app, 0);
        app.Set("voice-speed-slider", "1.4");
        // The label shows the speed with two decimals, and the value is saved as soon as the
        // slider moves.
        Assert.Equal("1.40", app.Q<Label>("voice-speed-value").text);
        Assert.True(AivisVoiceSelectionStore.TryLoadSpeedScale(out float saved) && Mathf.Approximately(1.4f, saved));
        Player.EnqueueSentence("はやくはなします。");
        app.UntilLog("speed=1.4 volume=1 \"はやくはなします。\"");

        app.Click("voice-reset");
        // Reset puts speed back to 1, moves the slider with it, and restores style 1325133120,
        // whose sample line is then spoken.
        Assert.Equal(1f, Player.SpeedScale);
        Assert.Equal(1f, app.Q<Slider>("voice-speed-slider").value);
        Assert.Equal(1325133120, Player.CurrentStyleId);
        app.UntilLog("synthesis style=1325133120 speed=1 volume=1 \"コハクの声だよ\"", 20);
    }

    [Fact]
    public void SpeechVolumeFollowsTheSliderAndTheVolumeFunction()
    {
        using var app = StartQuiet();
        app.Set("speech-volume-slider", "70");
        Assert.Equal(70, Player.VolumePercent);
        app.Command("tool control_speech_volume {\"action\":\"set\",\"volume\":40}");
        // The tool's set to 40 reaches the player as volume=0.4, the percent divided by 100,
        // together with a spoken "70 -> 40" confirmation.
        app.UntilLog("volume=0.4 \"speech volume 70 -> 40。\"");
        Assert.Equal(40, app.Q<SliderInt>("speech-volume-slider").value);
        app.Command("tool control_speech_volume {\"action\":\"volume_up\"}");
        // From 40 a volume_up gives 46 and the following volume_down gives 40 again.
        app.UntilLog("\"action\":\"volume_up\",\"volume\":46,");
        app.Command("tool control_speech_volume {\"action\":\"volume_down\"}");
        app.UntilLog("\"action\":\"volume_down\",\"volume\":40,");
        app.Command("tool control_speech_volume {\"action\":\"get\"}");
        app.UntilLog("\"action\":\"get\",\"volume\":40,");
        Assert.Contains("\"volumePercent\": 40", File.ReadAllText(Path.Combine(app.DataPath, "aivis_speech_volume.json")));
    }

    [Fact]
    public void StatusFollowsTheEngineAndTheNotInstalledPathOpensTheDownloadPage()
    {
        string standIn = null;
        using var app = App.Start(prepareData: _ =>
        {
            System.Action close = null;
            close = () =>
            {
                EngineLoop.FrameStarted -= close;
                standIn = Player.ServerUrl;
                Scene.Set(Player, "serverUrl", ClosedUrl());
            };
            EngineLoop.FrameStarted += close;
        });
        var status = app.Q<Label>("aivis-status");
        app.Until(() => Player.ConnectionStatus.Kind == AivisSpeechPlayer.AivisConnectionKind.NotRunning);
        // A player that cannot connect reports NotRunning, and the status label reads as not
        // installed.
        Assert.Equal("インストールされていません", status.text);

        // After up to 35 seconds an install alert appears, and the player's clip is named Install.
        app.Until(() => app.Shown("aivis-alert-modal-overlay"), 35);
        Assert.Equal("Install", Player.PlaybackSource.clip?.name);
        // The primary button closes the alert and opens the AivisSpeech download page, which shows
        // up in the log.
        app.Click("aivis-alert-modal-primary");
        Assert.False(app.Shown("aivis-alert-modal-overlay"));
        Assert.Contains("[Application.OpenURL] https://aivis-project.com/", app.Log);

        Scene.Set(Player, "serverUrl", standIn);
        app.Click("aivis-open");
        app.Until(() => status.text == "OK");
        Assert.Equal(3, Player.ConnectionStatus.SpeakerCount);
    }

    [Fact]
    public void CalibrationPhraseIsSynthesizedAndPlayedThroughThePlayer()
    {
        using var app = StartQuiet();
        app.Click("mic-sensitivity-calibrate");
        app.Until(() => Player.IsCalibrationPlaying);
        Assert.True(Player.PlaybackSource.isPlaying);
        // The calibration phrase is played through the player's own source, with a clip named
        // after the style id.
        Assert.Equal("aivis_1325133120", Player.PlaybackSource.clip.name);
        Assert.Contains("\"マイクの感度を調整します。これはマイク調整用の音声です。\"", app.Log);
    }

    [Fact]
    public void PlayerSkipsBlankAndFailedSentencesAndFlushStopsTheQueue()
    {
        using var app = StartQuiet();
        var events = new List<string>();
        Player.OnSentencePlaybackStarted += s => events.Add(s);
        Player.OnPlaybackIdle += () => events.Add("idle");
        // A sentence that is only whitespace is not queued, so the player does not start speaking.
        Player.EnqueueSentence("  ");
        Assert.False(Player.IsSpeaking);

        Player.SetStyleId(999);
        Player.EnqueueSentence("だれのこえ。");
        app.Until(() => events.Count == 1);
        Assert.Equal("idle", events[0]);
        Assert.Contains("audio_query 失敗", app.Log);

        Player.SetStyleId(606865152);
        Player.EnqueueSentence("いちばん。");
        Player.EnqueueSentence("にばん。");
        // The wait ends when the first sentence has started; FlushAndStop then drops the second,
        // so one more second adds only a single idle.
        app.Until(() => events.Count == 2);
        Player.FlushAndStop();
        app.Run(1f);
        Assert.Equal(new[] { "idle", "いちばん。", "idle" }, events);
        Assert.False(Player.IsSpeaking || Player.PlaybackSource.isPlaying);
    }

    [Fact]
    public void StatusTellsNoSpeakersAndEngineErrorsApart()
    {
        using var app = App.Start();
        var status = app.Q<Label>("aivis-status");
        // TestEnvironment.Serve gives the URL of a server that answers every request with the
        // given status and body; an empty speaker array means NoSpeakers.
        Scene.Set(Player, "serverUrl", TestEnvironment.Serve(_ => (200, "[]")));
        app.Click("aivis-open");
        app.Until(() => status.text == "OK（話者なし）");
        Assert.Equal(AivisSpeechPlayer.AivisConnectionKind.NoSpeakers, Player.ConnectionStatus.Kind);

        // A 500 answer is an Error, yet the label shows the same text as a missing engine.
        Scene.Set(Player, "serverUrl", TestEnvironment.Serve(_ => (500, "{}")));
        app.Click("aivis-open");
        app.Until(() => Player.ConnectionStatus.Kind == AivisSpeechPlayer.AivisConnectionKind.Error);
        Assert.Equal("インストールされていません", status.text);
    }

    [Fact]
    public void SpeechVolumeRejectsBadCallsClampsAndPersistsWithoutAPlayer()
    {
        using (var app = App.Start())
        {
            app.UntilLog("セッション準備完了", 20);
            // Bad calls return an error result: set with no volume, or an unknown action.
            app.Command("tool control_speech_volume {\"action\":\"set\"}");
            app.UntilLog("{\"result\":\"error\",\"message\":\"volume (0-100) is required for set\"}");
            app.Command("tool control_speech_volume {\"action\":\"louder\"}");
            app.UntilLog("{\"result\":\"error\",\"message\":\"action is required or invalid\"}");
            // "150%" is still taken as a number and clamped to 100, and a volume_up at 100 stays
            // at 100.
            app.Command("tool control_speech_volume {\"action\":\"set\",\"volume\":\"150%\"}");
            app.UntilLog("\"action\":\"set\",\"volume\":100,");
            app.Command("tool control_speech_volume {\"action\":\"volume_up\"}");
            app.UntilLog("\"action\":\"volume_up\",\"volume\":100,");
        }

        // With no scene and no player, setting -5 clamps to 0, and that value is still saved to
        // the volume store.
        TestEnvironment.Fresh();
        Assert.True(AivisSpeechVolumeControl.TrySetVolumePercent(-5, out int applied, out _));
        Assert.Equal((0, 0), (applied, AivisSpeechVolumeStore.Load()));
    }
}
