/*
 * Tests AssistantFunctionHost by binding it with delegates that run work on EngineLoop and capture
 * the JSON it would send. Each test feeds it a toolCall message and parses the captured
 * toolResponse by call id. One test checks that only declared arguments reach the function and the
 * log, and that unknown names get an error. The other checks that disabled features are answered
 * as unknown and are left out of the tools JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class FunctionHostTests
{
    /// <summary>Sends one toolCall to a host bound as GeminiLiveSession binds it; returns each call's response by id.</summary>
    static Dictionary<string, JsonElement> Call(AssistantFunctionHost host, string functionCallsJson)
    {
        string sent = null;
        // Bind gets an always-true check, EngineLoop.Post, a runner that posts the action and
        // completes its task after the action has run, and a sender that stores the JSON and
        // finishes at once.
        host.Bind(() => true, EngineLoop.Post, action =>
        {
            var done = new TaskCompletionSource<bool>();
            EngineLoop.Post(() => { action(); done.SetResult(true); });
            return done.Task;
        }, json => { sent = json; return Task.CompletedTask; });
        host.HandleToolCallMessage("{\"toolCall\":{\"functionCalls\":" + functionCallsJson + "}}");
        // Runs the engine loop until a response has been sent, with 10 as the limit.
        Assert.True(EngineLoop.RunUntil(() => sent != null, 10));
        var responses = new Dictionary<string, JsonElement>();
        // Clone gives each response element its own copy, so it stays usable after the parsed
        // document goes away.
        foreach (var r in JsonDocument.Parse(sent).RootElement.GetProperty("toolResponse").GetProperty("functionResponses").EnumerateArray())
            responses[r.GetProperty("id").GetString()] = r.GetProperty("response").Clone();
        return responses;
    }

    static string Result(JsonElement response) => response.GetProperty("result").GetString();

    [Fact]
    public void ToolCallsRunDeclaredFunctionsWithDeclaredArgumentsOnly()
    {
        TestEnvironment.Fresh();
        var host = new GameObject("Conversation").AddComponent<AssistantFunctionHost>();
        var log = new StringWriter();
        var console = Console.Out;
        // The host's log is captured from Console output; the finally block restores the real
        // console even if the call throws.
        Console.SetOut(log);
        Dictionary<string, JsonElement> responses;
        try
        {
            // secret is not a declared argument of add_todo, and the second call names a function
            // that does not exist.
            responses = Call(host, "[{\"id\":\"a\",\"name\":\"add_todo\",\"args\":{\"text\":\"牛乳を買う\",\"due_at\":\"2099-08-20\",\"secret\":\"xyz\"}}," +
                                   "{\"id\":\"b\",\"name\":\"no_such_function\",\"args\":{}}]");
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal("ok", Result(responses["a"]));
        // A date-only due_at comes back as midnight of that day in due_at_jst.
        Assert.Equal("2099-08-20T00:00:00", responses["a"].GetProperty("due_at_jst").GetString());
        Assert.Equal("unknown function", responses["b"].GetProperty("message").GetString());
        Assert.Equal("牛乳を買う", Assert.Single(CharacterTodoStore.GetActiveTodos()).Text);
        // The log lists only the declared arguments, and the undeclared value appears nowhere.
        Assert.Contains("add_todo(text=牛乳を買う, due_at=2099-08-20)", log.ToString());
        Assert.DoesNotContain("xyz", log.ToString());
    }

    [Fact]
    public void DisabledFunctionIsAnsweredAsUnknown()
    {
        TestEnvironment.Fresh();
        var host = new GameObject("Conversation").AddComponent<AssistantFunctionHost>();
        // All five features are turned off, which covers every function checked below.
        foreach (var feature in new[] { AssistantFunctionFeature.Todo, AssistantFunctionFeature.Expression,
                     AssistantFunctionFeature.SituationMode, AssistantFunctionFeature.Timer, AssistantFunctionFeature.Mute })
            AssistantFunctionSettingsStore.SetEnabled(feature, false);
        var responses = Call(host, "[{\"id\":\"a\",\"name\":\"add_todo\",\"args\":{\"text\":\"牛乳を買う\"}}," +
                                   "{\"id\":\"b\",\"name\":\"start_timer\",\"args\":{\"duration_seconds\":5}}]");
        Assert.Equal("unknown function", responses["a"].GetProperty("message").GetString());
        Assert.Equal("unknown function", responses["b"].GetProperty("message").GetString());
        Assert.Empty(CharacterTodoStore.GetAllTodos());
        // The tools fragment offered to the model must not name any of the seven functions.
        foreach (var name in new[] { "add_todo", "set_expression", "set_situation_mode", "start_timer", "list_timers", "cancel_timer", "mute_microphone" })
            Assert.DoesNotContain("\"name\":\"" + name + "\"", host.BuildToolsJsonFragment());
    }
}
