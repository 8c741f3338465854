/*
 * Checks that memory extracted by CompanionMemoryManager is written to the data folder and loaded
 * by a new instance of the component. Backing up and clearing moves the data into one backup file.
 * After that, a third instance loads an empty profile and no facts.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class MemoryTests
{
    [Fact]
    public void ExtractedMemoryIsSavedReloadedAndClearedWithBackup()
    {
        string dir = TestEnvironment.Fresh();
        GeminiApiKeyStore.SaveKey("test-key");
        GeminiRestClient.Instance.ResetConnectionState();
        // Every request is answered with a model reply whose text is the extraction JSON: one
        // profile pair and one timestamped fact.
        GeminiRestClient.BaseUrl = TestEnvironment.Serve(r => (200, GeminiRestTests.Reply(
            "{\"profile\":[{\"key\":\"好きな食べ物\",\"value\":\"ラーメン\"}],\"facts\":[\"2025-07-21 10:00: 猫を飼っている\"]}")));

        var first = new GameObject("memory").AddComponent<CompanionMemoryManager>();
        var extract = first.ExtractAndUpdateMemoryAsync("ユーザー: 猫を飼ってるんだ。ラーメンが好き。", DateTime.UtcNow);
        Assert.True(EngineLoop.RunUntil(() => extract.IsCompleted, 10));
        Assert.Equal(MemoryExtractionApplyResult.ExtractedNewFacts, extract.Result.result);
        // The first component is destroyed so that the second one has to load the memory from
        // disk.
        UnityEngine.Object.DestroyImmediate(first.gameObject);

        var second = new GameObject("memory").AddComponent<CompanionMemoryManager>();
        Assert.Equal("ラーメン", second.CurrentMemory.ToProfileDictionary()["好きな食べ物"]);
        Assert.Equal(new[] { "2025-07-21 10:00: 猫を飼っている" }, second.CurrentMemory.facts);
        // The fact's leading timestamp moves into trailing brackets, written with slashes.
        Assert.Equal("猫を飼っている（2025/07/21 10:00）", second.FormatFactForUi(second.CurrentMemory.facts[0]));

        Assert.True(second.BackupAndClearPersistedMemory());
        Assert.Empty(second.CurrentMemory.facts);
        // Exactly one backup file exists, and it still holds the cleared fact.
        string backup = Assert.Single(Directory.GetFiles(Path.Combine(dir, "companion_memory", "backups")));
        Assert.Contains("猫を飼っている", File.ReadAllText(backup));
        UnityEngine.Object.DestroyImmediate(second.gameObject);

        var third = new GameObject("memory").AddComponent<CompanionMemoryManager>();
        Assert.Empty(third.CurrentMemory.profile);
        Assert.Empty(third.CurrentMemory.facts);
    }
}
