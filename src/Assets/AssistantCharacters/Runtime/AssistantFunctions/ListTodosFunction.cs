using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// 未完了の ToDo／予定を読み上げる。
/// </summary>
public sealed class ListTodosFunction : AssistantFunction
{
    public const string FunctionName = "list_todos";

    /// <summary>
    /// The function takes no arguments, so its key list is empty.
    /// </summary>
    private static readonly string[] ArgKeys = Array.Empty<string>();
    private readonly Func<bool> _isEnabled;

    public ListTodosFunction(Func<bool> isEnabled)
    {
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"list_todos\",\"description\":\"いまの相手の ToDo／予定一覧を取得する。「予定は？」「ToDo 見せて」「することリスト」など。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{},\"required\":[]}}";
    }

    public override string BuildUsageHint()
    {
        return "\n- ユーザーが「予定は？」「ToDo」「することリスト」等と聞いたら list_todos を呼び、summary_ja をそのまま伝えてください（推測禁止）。";
    }

    public override string BuildDefaultResponseJson()
    {
        return
            "{\"result\":\"error\"," +
            "\"message\":\"list_todos_failed\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        var items = CharacterTodoStore.GetActiveTodos();
        var summary = CharacterTodoStore.BuildSummaryJa(items);
        var sb = new StringBuilder(256);
        sb.Append("{\"result\":\"ok\",\"count\":");
        sb.Append(items.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"summary_ja\":\"");
        // The summary and item texts come from user input, so every string value is escaped before
        // it goes between quotes.
        sb.Append(AssistantFunctionJson.Escape(summary));
        sb.Append("\",\"todos\":[");
        for (var i = 0; i < items.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var it = items[i];
            sb.Append("{\"todo_id\":\"");
            sb.Append(AssistantFunctionJson.Escape(it.Id));
            sb.Append("\",\"text\":\"");
            sb.Append(AssistantFunctionJson.Escape(it.Text));
            sb.Append('"');
            // For items without a due time, due_at_jst is left out entirely rather than written as
            // null.
            if (it.DueAtUtc.HasValue)
            {
                sb.Append(",\"due_at_jst\":\"");
                // The due time is converted with TimerJapanTime.ToJapan and formatted with the
                // invariant culture as year-month-day T hour:minute:second, with no offset suffix.
                sb.Append(AssistantFunctionJson.Escape(TimerJapanTime.ToJapan(it.DueAtUtc.Value).ToString(
                    "yyyy-MM-dd'T'HH:mm:ss",
                    CultureInfo.InvariantCulture)));
                sb.Append('"');
            }

            sb.Append('}');
        }

        sb.Append("]}");
        call.ResponseJson = sb.ToString();
        ctx.ScheduleQueryToolSpeechFallback(summary);
    }
}
