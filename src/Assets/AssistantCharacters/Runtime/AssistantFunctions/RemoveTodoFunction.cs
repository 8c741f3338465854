using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// ToDo を削除する。
/// </summary>
public sealed class RemoveTodoFunction : AssistantFunction
{
    public const string FunctionName = "remove_todo";

    private static readonly string[] ArgKeys =
    {
        "todo_id",
        "text",
    };

    private readonly System.Func<bool> _isEnabled;

    public RemoveTodoFunction(System.Func<bool> isEnabled)
    {
        // A null delegate leaves the function permanently disabled.
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"remove_todo\",\"description\":\"ToDo を削除する。todo_id または text。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{\"todo_id\":{\"type\":\"string\"}," +
            "\"text\":{\"type\":\"string\"}},\"required\":[]}}";
    }

    public override string BuildUsageHint()
    {
        return "\n- 「予定消して」「ToDo 削除」等なら remove_todo。不明なら list_todos で確認。";
    }

    public override string BuildDefaultResponseJson()
    {
        return
            "{\"result\":\"error\"," +
            "\"message\":\"remove_todo_failed\"}";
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
        {
            var key = text.Trim();
            var list = CharacterTodoStore.GetActiveTodos();
            for (var i = 0; i < list.Count; i++)
            {
                // Uses a case-insensitive exact or substring match. The break keeps the first hit
                // in stored order, so "report" removes the earlier of two items that contain it.
                if (string.Equals(list[i].Text, key, System.StringComparison.OrdinalIgnoreCase) ||
                    list[i].Text.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    todoId = list[i].Id;
                    break;
                }
            }
        }

        if (!CharacterTodoStore.TryRemove(todoId, out var error))
        {
            call.ResponseJson =
                "{\"result\":\"error\",\"message\":\"" + AssistantFunctionJson.Escape(error ?? "todo_not_found") + "\"}";
            return;
        }

        call.ResponseJson = "{\"result\":\"ok\",\"summary_ja\":\"削除しました。\"}";
        ctx.ScheduleQueryToolSpeechFallback("削除しました。");
    }
}
