/*
 * Checks the timer function and service. A fire_at without an offset is read as Japan time, a UTC
 * string is converted, and minutes become seconds. Malformed or past times are refused without
 * adding a timer. Japanese clock text depends on whether the day is today, tomorrow or later. A
 * second test points the speech player at a local server and checks that a one-second timer fires
 * after about a second and asks for its label to be spoken.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class TimerTests
{
    [Fact]
    public void StartTimerReadsFireAtAsJapanTime()
    {
        TestEnvironment.Fresh();
        var timers = new GameObject("timers").AddComponent<OneShotTimerService>();
        var function = new StartTimerFunction(() => true, () => timers);
        // The last argument runs the given action at once and returns a completed task.
        var ctx = new AssistantFunctionContext(timers, null, null, null, () => null, null, EngineLoop.Post, a => { a(); return Task.CompletedTask; });
        string Start(string key, string value)
        {
            var call = new AssistantFunctionCall { Id = "t", Name = StartTimerFunction.FunctionName };
            call.Args[key] = value;
            var run = function.ExecuteAsync(ctx, call);
            Assert.True(EngineLoop.RunUntil(() => run.IsCompleted, 5));
            return call.ResponseJson;
        }

        // 15:00 JST is 06:00 UTC, so the string without an offset and the Z string both mean this
        // instant.
        var jst1500 = new DateTimeOffset(2099, 7, 21, 6, 0, 0, TimeSpan.Zero);
        Assert.Contains("\"fire_at_jst\":\"2099-07-21T15:00:00\"", Start("fire_at", "2099-07-21T15:00"));
        Assert.Equal(jst1500, timers.GetActiveTimers()[0].FireAtUtc);
        Assert.Contains("\"fire_at_jst\":\"2099-07-21T15:00:00\"", Start("fire_at", "2099-07-21T06:00:00Z"));
        // 1.5 minutes gives 90 seconds.
        Assert.Contains("\"duration_seconds\":90", Start("duration_minutes", "1.5"));
        Assert.Contains("invalid fire_at format", Start("fire_at", "明日の3時"));
        Assert.Contains("fire_at is in the past", Start("fire_at", "2000-01-01T00:00"));
        // The three timers are the two fire_at ones and the duration one; the refused calls added
        // none.
        Assert.Equal(3, timers.ActiveCount);
        Assert.Equal(jst1500, timers.GetActiveTimers()[2].FireAtUtc);

        var now = TimerJapanTime.ToJapan(DateTimeOffset.UtcNow);
        var today1745 = new DateTimeOffset(now.Year, now.Month, now.Day, 17, 45, 0, TimeSpan.FromHours(9));
        Assert.Equal("午後5時45分", TimerJapanTime.FormatClockJa(today1745));
        Assert.Equal("明日の午後5時45分", TimerJapanTime.FormatClockJa(today1745.AddDays(1)));
        // 17:45 minus 17 h 40 min is 0:05 on the tenth day after, and the midnight hour is written
        // as 午前12時.
        var later = today1745.AddDays(10).AddHours(-17).AddMinutes(-40); // 0:05 JST
        Assert.Equal($"{later.Month}月{later.Day}日午前12時5分", TimerJapanTime.FormatClockJa(later));
    }

    [Fact]
    public void OneSecondTimerFiresAndSpeaksItsLabel()
    {
        TestEnvironment.Fresh();
        var spoken = new ConcurrentQueue<string>();
        string url = TestEnvironment.Serve(r =>
        {
            if (r.Url.AbsolutePath == "/audio_query") spoken.Enqueue(r.QueryString["text"]);
            // Every request gets 503, so no audio is made, but the text sent to /audio_query is
            // recorded.
            return (503, "");
        });
        var go = new GameObject("Conversation");
        // The object is built inactive so serverUrl can be set before the player's Awake runs on
        // activation.
        go.SetActive(false);
        var player = go.AddComponent<AivisSpeechPlayer>();
        typeof(AivisSpeechPlayer).GetField("serverUrl", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(player, url);
        go.SetActive(true);
        player.SetStyleId(1);
        var timers = go.AddComponent<OneShotTimerService>();

        var clock = Stopwatch.StartNew();
        Assert.True(timers.TryStart(1f, "休憩", out _, out _));
        Assert.True(EngineLoop.RunUntil(() => !spoken.IsEmpty, 5));
        Assert.True(clock.Elapsed.TotalSeconds >= 0.95);
        Assert.Equal(new[] { "「休憩」の時間になったよ。" }, spoken.ToArray());
        Assert.Equal(0, timers.ActiveCount);
    }
}
