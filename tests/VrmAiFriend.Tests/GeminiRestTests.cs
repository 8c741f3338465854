/*
 * Tests GeminiRestClient against a local HTTP server from TestEnvironment.Serve. When a model
 * answers 429 the client falls back to the next model and prefers the model that worked. When
 * every model is rate-limited it starts a cooldown that ResetConnectionState ends. Reply builds a
 * generateContent response body with one text part.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using UnityEngine;
using Xunit;

public class GeminiRestTests
{
    internal static string Reply(string text) =>
        "{\"candidates\":[{\"content\":{\"role\":\"model\",\"parts\":[{\"text\":" + JsonSerializer.Serialize(text) + "}]}}]}";

    static string ModelOf(HttpListenerRequest r)
    {
        string path = r.Url.AbsolutePath; // /v1beta/models/{model}:generateContent
        // Adding 7 skips "models/"; for /v1beta/models/gemini-2.5-flash:generateContent the name
        // runs up to the colon, giving gemini-2.5-flash.
        int start = path.IndexOf("models/") + 7;
        return path.Substring(start, path.IndexOf(':', start) - start);
    }

    static GeminiRestResult Generate(GeminiRestClient client)
    {
        var task = client.GenerateContentAsync(new GeminiRestRequest { Prompt = "こんにちは" });
        // Runs the engine loop until the request task is done, with 10 as the limit.
        Assert.True(EngineLoop.RunUntil(() => task.IsCompleted, 10));
        return task.Result;
    }

    [Fact]
    public void RateLimitedModelFallsBackToTheNextAndItIsPreferredAfter()
    {
        TestEnvironment.Fresh();
        GeminiApiKeyStore.SaveKey("test-key");
        var asked = new ConcurrentQueue<string>();
        GeminiRestClient.BaseUrl = TestEnvironment.Serve(r =>
        {
            string model = ModelOf(r);
            asked.Enqueue(model + " " + r.Headers["x-goog-api-key"]);
            // Only gemini-2.5-flash is rate-limited, so the next model answers.
            return model == "gemini-2.5-flash" ? (429, "{\"error\":{\"code\":429,\"status\":\"RESOURCE_EXHAUSTED\"}}") : (200, Reply("やあ"));
        });
        var client = new GeminiRestClient();

        Assert.Equal("やあ", Generate(client).Text);
        // Two requests, both sending the stored key in the x-goog-api-key header.
        Assert.Equal(new[] { "gemini-2.5-flash test-key", "gemini-2.5-flash-lite test-key" }, asked.ToArray());
        Assert.Equal("gemini-2.5-flash-lite", client.PreferredModelName);
        Assert.Equal("やあ", Generate(client).Text);
        // The second call goes straight to the preferred model, so only one more request is made.
        Assert.Equal("gemini-2.5-flash-lite test-key", asked.ToArray()[2]);
        Assert.Equal(3, asked.Count);
    }

    [Fact]
    public void AllModelsRateLimitedStartsACooldownUntilReset()
    {
        TestEnvironment.Fresh();
        GeminiApiKeyStore.SaveKey("test-key");
        int requests = 0;
        GeminiRestClient.BaseUrl = TestEnvironment.Serve(r => { System.Threading.Interlocked.Increment(ref requests); return (429, "{}"); });
        var client = new GeminiRestClient();

        Assert.True(Generate(client).RateLimitExceeded);
        // One request per fallback model before giving up.
        Assert.Equal(GeminiRestClient.FallbackModelNames.Length, requests);
        Assert.False(client.CanAttemptRequest());
        // The cooldown is about 10 minutes.
        Assert.InRange(client.GetMinutesUntilNextAttempt(), 9.5f, 10f);

        Assert.True(Generate(client).CooldownActive);
        // The count stays at 3, so FallbackModelNames has three entries and the call during the
        // cooldown sent no request.
        Assert.Equal(3, requests);

        // After the reset, all three models are tried again: 3 + 3 = 6.
        client.ResetConnectionState();
        Assert.True(Generate(client).RateLimitExceeded);
        Assert.Equal(6, requests);
    }
}
