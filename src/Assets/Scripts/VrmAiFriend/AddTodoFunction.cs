/*
 * Handles the add_todo assistant call. It reads the task text and an optional deadline from the
 * call's string arguments, converts the deadline from Japan wall-clock time to UTC, and stores the
 * item through CharacterTodoStore. ExecuteAsync only hands the work to the context's main-thread
 * runner, so the argument checks, parsing and store write all run there. Every path ends by
 * setting call.ResponseJson. On failure that is an error object from the failing step; on success
 * it is an ok object echoing the id, the trimmed text and the deadline in Japan time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// ユーザーが予定・ToDo・することを伝えたとき、CharacterTodoStore に保存する。
/// 単なる「覚えて」は記憶機能の対象。
/// </summary>
public sealed class AddTodoFunction : AssistantFunction
{
    public const string FunctionName = "add_todo";

    private readonly Func<bool> _isEnabled;

    /// <summary>
    /// Argument keys this function reads: title is an alternative to text, and deadline is an
    /// alternative to due_at.
    /// </summary>
    private static readonly string[] ArgKeys =
    {
        "text",
        "title",
        "due_at",
        "deadline",
    };

    /// <summary>
    /// Exact layouts tried first for a due_at without an offset; any other text falls through to a
    /// lenient invariant-culture parse.
    /// </summary>
    private static readonly string[] DueAtFormats =
    {
        "yyyy-MM-dd'T'HH:mm:ss",
        "yyyy-MM-dd'T'HH:mm",
        "yyyy-MM-dd",
        "yyyy/MM/dd HH:mm",
        "yyyy/MM/dd",
    };

    public AddTodoFunction(Func<bool> isEnabled)
    {
        // A null delegate leaves the function permanently disabled, so reading IsEnabled does not
        // throw.
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"add_todo\",\"description\":\"ユーザーが予定・ToDo・することリストへの追加を頼んだときに呼び出す。『〇〇を予定に追加』『することを覚えておいて』『いつまでに〇〇』など。単なる思い出・好みの『覚えて』は記憶機能の対象なので、この関数を使わない。期限が無い場合は due_at を省略してよい。\",\"parameters\":{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\",\"description\":\"予定の内容（必須）\"},\"due_at\":{\"type\":\"string\",\"description\":\"期限（日本時間。任意）。例: 2026-08-20 または 2026-08-20T18:00\"}},\"required\":[\"text\"]}}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが「予定に追加」「ToDo」「することを覚えて」「いつまでに〇〇して」等と言ったら add_todo を使う。『覚えておいて』だけでも、内容がタスク・予定なら add_todo。単なる好みや事実の記憶は add_todo を使わない。期限があれば due_at（日本時間）。成功したら短く追加した内容を伝える。一覧は list_todos、完了は complete_todo、削除は remove_todo。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"add_todo_failed\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        // text wins, and title is consulted only when text is missing or blank, so a blank text
        // with a usable title still succeeds.
        if (!call.Args.TryGetValue("text", out string text) || string.IsNullOrWhiteSpace(text))
        {
            if (!call.Args.TryGetValue("title", out text) || string.IsNullOrWhiteSpace(text))
            {
                call.ResponseJson = "{\"result\":\"error\",\"message\":\"text is required\"}";
                return;
            }
        }

        DateTimeOffset? dueUtc = null;
        if (call.Args.TryGetValue("due_at", out string dueRaw) && !string.IsNullOrWhiteSpace(dueRaw)
            || call.Args.TryGetValue("deadline", out dueRaw) && !string.IsNullOrWhiteSpace(dueRaw))
        {
            if (!TryParseDueAtJst(dueRaw.Trim(), out DateTimeOffset parsed, out string dueError))
            {
                call.ResponseJson = "{\"result\":\"error\",\"message\":\"" + AssistantFunctionJson.Escape(dueError) + "\"}";
                return;
            }

            dueUtc = parsed;
        }

        // The stored text is trimmed, just like the echoed text below. A null storeError is
        // replaced with add_todo_failed in the reply.
        if (!CharacterTodoStore.TryAdd(text.Trim(), dueUtc, out string todoId, out string storeError, null))
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"" + AssistantFunctionJson.Escape(storeError ?? "add_todo_failed") + "\"}";
            return;
        }

        var sb = new StringBuilder(192);
        sb.Append("{\"result\":\"ok\",\"todo_id\":\"");
        sb.Append(AssistantFunctionJson.Escape(todoId));
        sb.Append("\",\"text\":\"");
        sb.Append(AssistantFunctionJson.Escape(text.Trim()));
        sb.Append('"');
        if (dueUtc.HasValue)
        {
            // The deadline is echoed back in Japan time rather than UTC, matching how the user
            // gave it.
            sb.Append(",\"due_at_jst\":\"");
            sb.Append(AssistantFunctionJson.Escape(
                TimerJapanTime.ToJapan(dueUtc.Value).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)));
            sb.Append('"');
        }

        sb.Append('}');
        call.ResponseJson = sb.ToString();
    }

    /// <summary>
    /// Returns the deadline as a UTC instant. A string containing '+' or ending in Z keeps its own
    /// offset; any other string is read as Japan wall-clock time. For example, 18:00 becomes 09:00
    /// UTC the same day, and a date alone means midnight JST, which is 15:00 UTC on the previous
    /// day.
    /// </summary>
    private static bool TryParseDueAtJst(string text, out DateTimeOffset dueUtc, out string errorMessage)
    {
        dueUtc = default;
        errorMessage = "invalid due_at";

        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset withOffset)
            && (text.IndexOf('+') >= 0 || text.EndsWith("Z", StringComparison.OrdinalIgnoreCase)))
        {
            dueUtc = withOffset.ToUniversalTime();
            errorMessage = null;
            return true;
        }

        if (!DateTime.TryParseExact(text, DueAtFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
            && !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
        {
            errorMessage = "invalid due_at format";
            return false;
        }

        DateTime unspecified = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
        // Without a system Japan zone, the fixed +9 hours offset gives the same result, because
        // Japan uses no daylight saving.
        if (!TimerJapanTime.TryFindJapanTimeZone(out TimeZoneInfo jst))
        {
            dueUtc = new DateTimeOffset(unspecified, TimeSpan.FromHours(9)).ToUniversalTime();
            errorMessage = null;
            return true;
        }

        DateTime utc = TimeZoneInfo.ConvertTimeToUtc(unspecified, jst);
        dueUtc = new DateTimeOffset(utc, TimeSpan.Zero);
        errorMessage = null;
        return true;
    }
}
