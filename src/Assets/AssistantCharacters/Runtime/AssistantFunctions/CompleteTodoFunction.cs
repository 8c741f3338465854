using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// ToDo を完了にする。
/// </summary>
public sealed class CompleteTodoFunction : AssistantFunction
{
    public const string FunctionName = "complete_todo";

    /// <summary>
    /// Argument names read from call.Args; both are optional, matching the empty required list in
    /// the declaration.
    /// </summary>
    private static readonly string[] ArgKeys =
    {
        "todo_id",
        "text",
    };

    private readonly System.Func<bool> _isEnabled;

    public CompleteTodoFunction(System.Func<bool> isEnabled)
    {
        // A null delegate leaves the function permanently disabled instead of throwing whenever
        // IsEnabled is read.
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"complete_todo\",\"description\":\"ToDo を完了にする。todo_id（list_todos）または text で一致する未完了項目。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{\"todo_id\":{\"type\":\"string\"}," +
            "\"text\":{\"type\":\"string\",\"description\":\"内容の一部一致でも可\"}},\"required\":[]}}";
    }

    public override string BuildUsageHint()
    {
        return "\n- 「〇〇終わった」「完了にして」等なら complete_todo。不明なら list_todos で確認してから。";
    }

    public override string BuildDefaultResponseJson()
    {
        return
            "{\"result\":\"error\"," +
            "\"message\":\"complete_todo_failed\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        call.Args.TryGetValue("todo_id", out var todoId);
        call.Args.TryGetValue("text", out var text);

        if (string.IsNullOrWhiteSpace(todoId) && !string.IsNullOrWhiteSpace(text))
            todoId = FindIdByText(text);

        if (!CharacterTodoStore.TryComplete(todoId, out var error))
        {
            call.ResponseJson =
                "{\"result\":\"error\",\"message\":\"" + AssistantFunctionJson.Escape(error ?? "todo_not_found") + "\"}";
            return;
        }

        call.ResponseJson = "{\"result\":\"ok\",\"summary_ja\":\"完了にしました。\"}";
        ctx.ScheduleQueryToolSpeechFallback("完了にしました。");
    }

    private static string FindIdByText(string text)
    {
        var key = text.Trim();
        var list = CharacterTodoStore.GetActiveTodos();
        for (var i = 0; i < list.Count; i++)
        {
            // The first active item whose text equals or contains the trimmed key, ignoring case,
            // wins, e.g. key "milk" matches "Buy milk". Text is never null here because
            // GetActiveTodos skips blank entries.
            if (string.Equals(list[i].Text, key, System.StringComparison.OrdinalIgnoreCase) ||
                list[i].Text.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return list[i].Id;
        }

        return null;
    }
}
