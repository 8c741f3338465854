using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class EngineRulesTests
{
    sealed class Probe : MonoBehaviour
    {
        public readonly List<string> Log = new List<string>();
        void Awake() => Log.Add("Awake");
        void OnEnable() => Log.Add("OnEnable");
        void Start() => Log.Add("Start");
        void Update() => Log.Add("Update");
        void LateUpdate() => Log.Add("LateUpdate");
        void OnDisable() => Log.Add("OnDisable");
        void OnDestroy() => Log.Add("OnDestroy");
    }

    [Fact]
    public void MessagesRunInUnityOrder()
    {
        TestEnvironment.Fresh();
        var go = new GameObject("probe");
        go.SetActive(false); // a scene sets fields before the object wakes
        var probe = go.AddComponent<Probe>();
        Assert.Empty(probe.Log);
        go.SetActive(true);
        Assert.Equal(new[] { "Awake", "OnEnable" }, probe.Log);
        EngineLoop.RunFrame();
        Assert.Equal(new[] { "Awake", "OnEnable", "Start", "Update", "LateUpdate" }, probe.Log);

        UnityEngine.Object.Destroy(go);
        Assert.True(probe != null); // destroyed at the end of the frame
        EngineLoop.RunFrame();
        Assert.Equal(new[] { "OnDisable", "OnDestroy" }, probe.Log.GetRange(probe.Log.Count - 2, 2));
        Assert.True(probe == null);
        Assert.True(go == null);
    }

    [Fact]
    public void CoroutinesFollowTheirYieldInstructions()
    {
        TestEnvironment.Fresh();
        var probe = new GameObject("probe").AddComponent<Probe>();
        var log = new List<string>();
        bool go = false;
        IEnumerator Nested()
        {
            log.Add("nested");
            yield return null;
            log.Add("nested-done");
        }
        IEnumerator Routine()
        {
            log.Add("start");
            yield return null;
            log.Add("frame");
            yield return Nested();
            yield return new WaitForSeconds(0.2f);
            log.Add("waited");
            yield return new WaitUntil(() => go);
            log.Add("until");
        }
        IEnumerator Ticker()
        {
            while (true) { log.Add("tick"); yield return null; }
        }

        probe.StartCoroutine(Routine());
        Assert.Equal(new[] { "start" }, log);
        EngineLoop.RunFrame();
        Assert.Equal(new[] { "start", "frame", "nested" }, log);
        EngineLoop.RunFrame();
        Assert.Equal("nested-done", log[^1]);
        Assert.True(EngineLoop.RunUntil(() => log.Contains("waited"), 3));
        Assert.True(Time.time >= 0.2f);
        EngineLoop.RunFrames(3);
        Assert.DoesNotContain("until", log);
        go = true;
        EngineLoop.RunFrame();
        Assert.Equal("until", log[^1]);

        var ticker = probe.StartCoroutine(Ticker());
        EngineLoop.RunFrame();
        probe.StopCoroutine(ticker);
        int ticks = log.FindAll(s => s == "tick").Count;
        EngineLoop.RunFrames(2);
        Assert.Equal(2, ticks);
        Assert.Equal(ticks, log.FindAll(s => s == "tick").Count);
    }

    [Fact]
    public void AwaitReturnsToTheMainThreadWhileFramesRun()
    {
        TestEnvironment.Fresh();
        int main = Environment.CurrentManagedThreadId;
        async Task<int> AfterBackgroundWork()
        {
            await Task.Run(() => Thread.Sleep(20));
            return Environment.CurrentManagedThreadId;
        }

        var resumed = AfterBackgroundWork();
        Thread.Sleep(200);
        Assert.False(resumed.IsCompleted); // the continuation waits for a frame
        Assert.True(EngineLoop.RunUntil(() => resumed.IsCompleted, 5));
        Assert.Equal(main, resumed.Result);

        var switched = Task.Run(async () =>
        {
            await Awaitable.MainThreadAsync();
            return Environment.CurrentManagedThreadId;
        });
        Assert.True(EngineLoop.RunUntil(() => switched.IsCompleted, 5));
        Assert.Equal(main, switched.Result);
    }

    [Fact]
    public void JsonUtilityRoundTripsTheProjectData()
    {
        TestEnvironment.Fresh();
        var memory = new MemoryData();
        memory.profile.Add(new MemoryProfileEntry { key = "好きな食べ物", value = "ラーメン \"味噌\"" });
        memory.facts.Add("2025-07-21 10:00: 猫を飼っている\n名前はタマ");
        var back = JsonUtility.FromJson<MemoryData>(JsonUtility.ToJson(memory, true));
        Assert.Equal("好きな食べ物", back.profile[0].key);
        Assert.Equal("ラーメン \"味噌\"", back.profile[0].value);
        Assert.Equal(memory.facts, back.facts);

        var set = new CharacterSetStore.CharacterSet { displayName = "テストの子", aiName = "ミク", speedScale = 1.25f };
        set.personality.kindness = 5;
        set.functionFeatureEnabled = new[] { true, false, true };
        CharacterSetStore.UpsertUserSet(set, true);
        string id = CharacterSetStore.GetSelectedSetId();
        Assert.True(CharacterSetStore.TryGetSet(id, out var saved));
        Assert.Equal(("テストの子", "ミク", 1.25f, 5), (saved.displayName, saved.aiName, saved.speedScale, saved.personality.kindness));
        Assert.Equal(new[] { true, false, true }, saved.functionFeatureEnabled[..3]);
    }
}
