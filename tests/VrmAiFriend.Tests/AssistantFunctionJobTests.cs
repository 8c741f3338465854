/*
 * Runs each assistant function end to end in the live App. Tool sends a `tool NAME JSON` console
 * command, then searches only the log written after that command for the matching toolResponse
 * line and parses its JSON payload. Each test starts its own App through Start, which first waits
 * for the session-ready log line. S reads a field as text, so numbers and booleans are compared as
 * strings such as "3" or "true". Some tests then check side effects in the menu UI, the stores,
 * the log or scene components. SetHostField flips a switch on AssistantFunctionHost and rebuilds
 * its function registry, so functions can be added or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The assistant functions as the Gemini Live stand-in calls them in the running program (`tool NAME JSON`).</summary>
public class AssistantFunctionJobTests
{
    /// <summary>
    /// Waits for the session-ready log line, using the 20 passed to UntilLog, so every test begins
    /// with a session that can answer tool calls.
    /// </summary>
    static App Start()
    {
        var app = App.Start();
        app.UntilLog("セッション準備完了", 20);
        return app;
    }

    /// <summary>Calls the function through the stand-in and returns the toolResponse it received.</summary>
    static JsonElement Tool(App app, string name, string args = "{}")
    {
        // The log length is taken before the command so the search below sees only newer output,
        // and an earlier response for the same function cannot satisfy it.
        int from = app.Log.Length;
        app.Command($"tool {name} {args}");
        Match m = null;
        // Multiline lets ^ and $ match each log line. The call counter is skipped with \d+, and
        // group 1 captures the rest of the line as the JSON payload. m is assigned inside the
        // lambda so the successful match is still available after the wait.
        app.Until(() => (m = Regex.Match(app.Log.Substring(from), @"^\[Gemini\] toolResponse call-\d+ " + name + ": (.*)$", RegexOptions.Multiline)).Success);
        // Clone detaches the element from its JsonDocument, so the returned value can be used on
        // its own.
        return JsonDocument.Parse(m.Groups[1].Value).RootElement.Clone();
    }

    /// <summary>
    /// A string value comes back unquoted, and any other kind comes back as raw JSON, e.g. the
    /// number 3 becomes "3". GetProperty throws if the key is absent, so a missing field fails the
    /// test.
    /// </summary>
    static string S(JsonElement e, string key) => e.GetProperty(key).ValueKind == JsonValueKind.String ? e.GetProperty(key).GetString() : e.GetProperty(key).GetRawText();

    /// <summary>
    /// Today's calendar date after TimerJapanTime.ToJapan, used to build the dates the weather
    /// replies are compared with.
    /// </summary>
    static DateTime TodayJst => TimerJapanTime.ToJapan(DateTimeOffset.UtcNow).Date;

    /// <summary>
    /// Scene.Set writes the field on the scene's AssistantFunctionHost, then
    /// InvalidateFunctionRegistry is called so later calls and tool lists reflect the change.
    /// </summary>
    static void SetHostField(string field, bool value)
    {
        var host = UnityEngine.Object.FindAnyObjectByType<AssistantFunctionHost>();
        Scene.Set(host, field, value);
        host.InvalidateFunctionRegistry();
    }

    [Fact]
    public void TodosFromToolsShowInTheMenuTodoPanel()
    {
        using var app = Start();
        var milk = Tool(app, "add_todo", "{\"text\":\"牛乳を買う\"}");
        var dentist = Tool(app, "add_todo", "{\"text\":\"歯医者の予約\",\"due_at\":\"2099-08-20T10:00\"}");
        Tool(app, "add_todo", "{\"text\":\"傘を返す\"}");
        Assert.False(milk.TryGetProperty("due_at_jst", out _));
        Assert.Equal("2099-08-20T10:00:00", S(dentist, "due_at_jst"));
        Assert.Equal("3", S(Tool(app, "list_todos"), "count"));
        Assert.Equal("ok", S(Tool(app, "complete_todo", "{\"text\":\"牛乳\"}"), "result"));
        Assert.Equal("ok", S(Tool(app, "remove_todo", "{\"todo_id\":\"" + S(dentist, "todo_id") + "\"}"), "result"));

        app.Click("tab-personality");
        app.Click("▶");
        app.Until(() => app.Shown("character-settings-grid"));
        app.Click("ToDo");
        Assert.Equal(new[] { "傘を返す" }, app.Q<VisualElement>("character-todo-list").Query<Label>().ToList().Select(l => l.text));
        Assert.Contains(CharacterTodoStore.GetAllTodos(), t => t.Text == "牛乳を買う" && t.Completed);
    }

    [Fact]
    public void TimersStartListCancelAndTheFiredOneIsSpoken()
    {
        using var app = Start();
        var spoken = new List<string>();
        // Collects each sentence as its playback starts, so the fired timer's spoken line can be
        // awaited.
        AivisSpeechPlayer.Instance.OnSentencePlaybackStarted += spoken.Add;
        // A 1 second timer fires during the test, and its duration is echoed back as "1".
        Assert.Equal("1", S(Tool(app, "start_timer", "{\"duration_seconds\":1,\"label\":\"休憩\"}"), "duration_seconds"));
        app.Until(() => spoken.Contains("「休憩」の時間になったよ。"));

        // A time two hours ahead in Japan time, formatted without seconds. The reply echoes it
        // with ":00" appended.
        string at = TimerJapanTime.ToJapan(DateTimeOffset.UtcNow).AddHours(2).ToString("yyyy-MM-dd'T'HH:mm");
        var meeting = Tool(app, "start_timer", "{\"fire_at\":\"" + at + "\",\"label\":\"会議\"}");
        Assert.Equal(at + ":00", S(meeting, "fire_at_jst"));
        Tool(app, "start_timer", "{\"duration_minutes\":30,\"label\":\"洗濯\"}");
        var list = Tool(app, "list_timers");
        // The 30-minute timer comes before the 2-hour one, and the 1-second timer that already
        // fired is absent, because exactly two labels are expected.
        Assert.Equal(new[] { "洗濯", "会議" }, list.GetProperty("timers").EnumerateArray().Select(t => S(t, "label")));
        // Cancelling the meeting timer by id leaves one active timer.
        Assert.Equal("1", S(Tool(app, "cancel_timer", "{\"timer_id\":\"" + S(meeting, "timer_id") + "\"}"), "active_count"));
    }

    [Fact]
    public void WeatherForANamedAreaAndDay()
    {
        using var app = Start();
        // Gives the yyyy-MM-dd date that is a given number of days after today in Japan time.
        string Date(int days) => TodayJst.AddDays(days).ToString("yyyy-MM-dd");
        var today = Tool(app, "get_weather_forecast", "{\"region\":\"大阪\",\"day\":\"today\"}");
        // The region 大阪 resolves to the area 大阪市 in the reply.
        Assert.Equal(("ok", "大阪市", Date(0)), (S(today, "result"), S(today, "area"), S(today, "date")));
        Assert.Equal(Date(1), S(Tool(app, "get_weather_forecast", "{\"region\":\"札幌\",\"day\":\"tomorrow\"}"), "date"));
        // day also accepts an explicit date, which is echoed back unchanged.
        Assert.Equal(Date(3), S(Tool(app, "get_weather_forecast", "{\"region\":\"東京\",\"day\":\"" + Date(3) + "\"}"), "date"));
        // "week" answers with a day count of 7.
        Assert.Equal("7", S(Tool(app, "get_weather_forecast", "{\"region\":\"東京\",\"day\":\"week\"}"), "days"));
    }

    [Fact]
    public void NewsHeadlinesAndArticlesOpenedByTitleOrIndex()
    {
        using var app = Start();
        // Fetching a category first gives the open calls a list to pick from: once by a title
        // fragment and once by a phrase giving a position, where 2番 selects the second item.
        var news = Tool(app, "get_yahoo_news", "{\"category\":\"world\"}");
        Assert.Equal(new[] { "国際宇宙ステーションに新しい実験棟", "欧州で記録的な暖冬 スキー場に影響" },
            news.GetProperty("items").EnumerateArray().Select(i => S(i, "title")));
        Assert.Equal("国際宇宙ステーションに新しい実験棟", S(Tool(app, "open_yahoo_news_article", "{\"title_query\":\"宇宙ステーション\"}"), "title"));
        Assert.Equal("欧州で記録的な暖冬 スキー場に影響", S(Tool(app, "open_yahoo_news_article", "{\"title_query\":\"2番の記事\"}"), "title"));
        // Each successful open writes one OpenURL log line, so the two opens must give exactly two
        // matches.
        Assert.Equal(2, Regex.Matches(app.Log, @"\[Application\.OpenURL\] https://news\.yahoo\.co\.jp/pickup/\d+").Count);
    }

    [Fact]
    public void WikipediaByQueryFocusAndSection()
    {
        using var app = Start();
        // message tells the result kinds apart: extract_ok for a plain query and section_ok when a
        // section is named. With focus, the section path ends in the focus term.
        var page = Tool(app, "lookup_wikipedia", "{\"query\":\"富士山\"}");
        Assert.Equal(("extract_ok", "富士山"), (S(page, "message"), S(page, "title")));
        var focus = Tool(app, "lookup_wikipedia", "{\"query\":\"名探偵コナン\",\"focus\":\"毛利蘭\"}");
        Assert.Equal(("登場人物 / 毛利蘭", "新一の幼なじみ。空手の達人。"), (S(focus, "section"), S(focus, "extract")));
        var section = Tool(app, "lookup_wikipedia", "{\"query\":\"東京タワー\",\"section\":\"歴史\"}");
        Assert.Equal(("section_ok", "歴史"), (S(section, "message"), S(section, "section")));
        Assert.StartsWith("1958年12月に完工した。", S(section, "extract"));
    }

    [Fact]
    public void WebSearchAndLauncherOpenTheirTargets()
    {
        using var app = Start();
        Assert.Equal("ok", S(Tool(app, "open_web_search", "{\"query\":\"富士山 天気\"}"), "result"));
        // The query appears percent-encoded as UTF-8, with the space as %20.
        Assert.Contains("[Application.OpenURL] https://www.google.com/search?q=%E5%AF%8C%E5%A3%AB%E5%B1%B1%20%E5%A4%A9%E6%B0%97", app.Log);
        // A web app id reports the open command it ran and logs the URL it opened.
        Assert.Equal("open https://news.yahoo.co.jp/topics", S(Tool(app, "launch_app", "{\"app_id\":\"yahoo_news\"}"), "command"));
        Assert.Contains("[Application.OpenURL] https://news.yahoo.co.jp/topics", app.Log);
        Assert.Equal("unsupported_platform", S(Tool(app, "launch_app", "{\"app_id\":\"calculator\"}"), "message")); // Linux player
    }

    [Fact]
    public void MediaAndBatteryAnswerForThisPlatform()
    {
        using var app = Start();
        var play = Tool(app, "control_media", "{\"action\":\"play\"}");
        // On this player, media control fails with unsupported_platform, and set_volume does too.
        Assert.Equal(("error", "failed", "unsupported_platform"), (S(play, "result"), S(play, "playback"), S(play, "message")));
        Assert.Equal("unsupported_platform", S(Tool(app, "control_media", "{\"action\":\"set_volume\",\"volume\":30}"), "message"));

        var battery = Tool(app, "get_battery_status");
        // Whether a battery exists depends on the machine, so either a percent within 0 to 100 or
        // no_battery is accepted.
        if (S(battery, "result") == "ok") Assert.InRange(battery.GetProperty("percent").GetInt32(), 0, 100);
        else Assert.Equal("no_battery", S(battery, "message"));
        var monitor = UnityEngine.Object.FindAnyObjectByType<BatteryMonitorService>();
        Assert.True(monitor.MonitorEnabled);
        // Turning the host switch off must disable the monitor service within the 2 given to
        // Until.
        SetHostField("enableBatteryMonitor", false);
        app.Until(() => !monitor.MonitorEnabled, 2);
    }

    [Fact]
    public void ExpressionShowsOnTheModelAndFades()
    {
        using var app = Start();
        app.UntilLog("AIターン完了"); // after the greeting's turn: its turnComplete would drop a queued expression
        var expression = UnityEngine.Object.FindAnyObjectByType<UniVRM10.Vrm10Instance>().Runtime.Expression;
        Assert.Equal("happy", S(Tool(app, "set_expression", "{\"expression\":\"happy\",\"weight\":0.9}"), "expression"));
        // The weight must first rise above 0.5 after the call and then return to exactly 0 within
        // the longer wait of 20, with no further call.
        app.Until(() => expression.GetWeight(UniVRM10.ExpressionKey.Happy) > 0.5f);
        app.Until(() => expression.GetWeight(UniVRM10.ExpressionKey.Happy) == 0f, 20);
    }

    [Fact]
    public void DanceAndPoseStartAndStopActivityEndsThem()
    {
        using var app = Start();
        var dance = UnityEngine.Object.FindAnyObjectByType<DanceController>();
        var pose = UnityEngine.Object.FindAnyObjectByType<PosePhotoController>();
        // The Japanese dance name resolves to the folder id carameldansen. stop_activity reports
        // which activity it ended: stopped_dance here and stopped_pose after pose mode.
        Assert.Equal("carameldansen", S(Tool(app, "play_dance", "{\"dance_name\":\"キャラメルダンス\"}"), "matched_folder"));
        app.Until(() => dance.IsDanceActive && dance.CurrentFolderId == "carameldansen", 5);
        Assert.Equal("true", S(Tool(app, "stop_activity"), "stopped_dance"));
        app.Until(() => !dance.IsDanceActive, 5);
        Tool(app, "start_pose_mode");
        app.Until(() => pose.IsPoseModeActive, 5);
        Assert.Equal("true", S(Tool(app, "stop_activity"), "stopped_pose"));
        app.Until(() => !pose.IsPoseModeActive, 5);
    }

    [Fact]
    public void ModeMuteSpeechVolumeQuitAndRunTest()
    {
        using var app = Start();
        Assert.Equal("true", S(Tool(app, "set_situation_mode", "{\"mode\":\"focus\"}"), "changed"));
        Assert.Equal("集中", app.Q<Label>("situation-mode-badge").text);
        var session = UnityEngine.Object.FindAnyObjectByType<GeminiLiveSession>();
        // BuildSetupJson is non-public, so reflection reads the setup JSON the session builds. It
        // must contain the Focus appendix JSON-escaped, as it appears when embedded.
        string setup = (string)typeof(GeminiLiveSession).GetMethod("BuildSetupJson", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(session, null);
        Assert.Contains(GeminiLiveJsonUtil.EscapeJsonString(SituationModeStore.BuildSystemInstructionAppendix(SituationMode.Focus)), setup);

        Assert.Equal("40", S(Tool(app, "control_speech_volume", "{\"action\":\"set\",\"volume\":40}"), "volume"));
        Assert.Equal(40, AivisSpeechPlayer.Instance.VolumePercent);
        // quit_app does not quit at once. It answers that it needs confirmation.
        Assert.Equal("needs_confirmation", S(Tool(app, "quit_app"), "result"));
        // run_test is unknown until enableRunTestFunctionCalling is set on the host, after which
        // the same call succeeds.
        Assert.Equal("unknown function", S(Tool(app, "run_test"), "message"));
        SetHostField("enableRunTestFunctionCalling", true);
        Assert.Equal("ok", S(Tool(app, "run_test"), "result"));
        // already_muted "false" means this call did the muting, which the controller's flag then
        // confirms.
        Assert.Equal("false", S(Tool(app, "mute_microphone"), "already_muted"));
        Assert.True(LiveVoiceConversationController.Instance.IsMicrophoneMutedByUser);
    }

    [Fact]
    public void FeatureToggleAndInspectorSwitchRemoveFunctions()
    {
        using var app = Start();
        app.UntilLog("AIターン完了"); // the start greeting: the session has finished starting
        app.Click("tab-personality");
        app.Click("▶");
        app.Until(() => app.Shown("character-settings-grid"));
        app.Click("機能");
        // Clicking the checked dance toggle turns that feature off. Leaving the page then sends a
        // new setup, and the wait needs both its log line with a tools list and a ready session.
        app.Click("✓\nダンス");
        // The offset limits the search to setup lines logged after leaving the page.
        int from = app.Log.Length;
        app.Click("character-nav-back");
        app.Until(() => Regex.IsMatch(app.Log.Substring(from), @"Live #\d+: setup .*tools: ") && LiveVoiceConversationController.Instance.IsSessionReady, 20);
        // The new setup line must not name play_dance, and a call to it is then answered as
        // unknown.
        Assert.DoesNotContain("play_dance", Regex.Match(app.Log.Substring(from), @"Live #\d+: setup .*").Value);
        Assert.Equal("unknown function", S(Tool(app, "play_dance", "{\"dance_name\":\"うまうま\"}"), "message"));

        // A host switch removes a function from the tools fragment, and the check follows
        // SetHostField with no wait.
        SetHostField("enableWeatherFunctionCalling", false);
        Assert.DoesNotContain("get_weather_forecast", UnityEngine.Object.FindAnyObjectByType<AssistantFunctionHost>().BuildToolsJsonFragment());
        Assert.Equal("unknown function", S(Tool(app, "get_weather_forecast", "{\"region\":\"東京\"}"), "message"));
    }

    [Fact]
    public void DataFunctionsAnswerTheirErrors()
    {
        using var app = Start();
        // Each line checks one failure reply: a missing argument, an unknown id, nothing to
        // cancel, a past fire_at, an unknown area and a past day.
        Assert.Equal("text is required", S(Tool(app, "add_todo"), "message"));
        Assert.Equal("todo_not_found", S(Tool(app, "complete_todo", "{\"todo_id\":\"nope\"}"), "message"));
        Assert.Equal("no_active_timers", S(Tool(app, "cancel_timer"), "message"));
        Assert.Equal("fire_at is in the past", S(Tool(app, "start_timer", "{\"fire_at\":\"2000-01-01T00:00\"}"), "message"));
        Assert.Equal("AreaNotFound", S(Tool(app, "get_weather_forecast", "{\"region\":\"ホグワーツ\",\"day\":\"today\"}"), "error_kind"));
        Assert.Equal("PastNotSupported", S(Tool(app, "get_weather_forecast", "{\"region\":\"東京\",\"day\":\"yesterday\"}"), "error_kind"));
        // A news list is fetched first, so the request for item 9 fails against an existing list.
        Tool(app, "get_yahoo_news", "{\"category\":\"world\"}");
        Assert.Equal("error", S(Tool(app, "open_yahoo_news_article", "{\"title_query\":\"9\"}"), "result"));
        Assert.Equal("query_required", S(Tool(app, "lookup_wikipedia"), "message"));
        Assert.Equal("not_found", S(Tool(app, "lookup_wikipedia", "{\"query\":\"存在しない記事xyz\"}"), "result"));
    }

    [Fact]
    public void DeviceAndAvatarFunctionsAnswerTheirErrors()
    {
        using var app = Start();
        Assert.Equal("query_required", S(Tool(app, "open_web_search"), "message"));
        // app_id is checked by the function, and an unlisted id is refused as app_not_allowed.
        Assert.Equal("app_not_allowed", S(Tool(app, "launch_app", "{\"app_id\":\"rm_rf\"}"), "message"));
        Assert.Equal("action is required or invalid", S(Tool(app, "control_media", "{\"action\":\"bogus\"}"), "message"));
        Assert.Equal("unknown expression", S(Tool(app, "set_expression", "{\"expression\":\"confused\"}"), "message"));
        Assert.Equal("dance_not_found", S(Tool(app, "play_dance", "{\"dance_name\":\"ラジオ体操\"}"), "message"));
        Assert.Equal("unknown mode", S(Tool(app, "set_situation_mode", "{\"mode\":\"sleep\"}"), "message"));
    }
}
