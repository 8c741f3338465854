using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// 相手カード単位の ToDo／予定。JSON 永続化。
/// </summary>
public static class CharacterTodoStore
{
    private const string FilePrefix = "character_todos_";

    /// <summary>
    /// Read-only view of one entry with its timestamps parsed to UTC; changing a snapshot never
    /// touches the stored file.
    /// </summary>
    public readonly struct TodoSnapshot
    {
        public readonly string Id;
        public readonly string Text;
        public readonly DateTimeOffset? DueAtUtc;
        public readonly bool Completed;
        public readonly DateTimeOffset CreatedAtUtc;

        public TodoSnapshot(string id, string text, DateTimeOffset? dueAtUtc, bool completed, DateTimeOffset createdAtUtc)
        {
            Id = id;
            Text = text;
            DueAtUtc = dueAtUtc;
            Completed = completed;
            CreatedAtUtc = createdAtUtc;
        }
    }

    /// <summary>
    /// Returns open items only, in file order; null entries, completed ones and those with blank
    /// text are skipped.
    /// </summary>
    public static List<TodoSnapshot> GetActiveTodos(string setId = null)
    {
        var file = Load(setId);
        var list = new List<TodoSnapshot>();
        foreach (var e in file.items ?? Array.Empty<TodoEntry>())
        {
            if (e == null || e.completed || string.IsNullOrWhiteSpace(e.text)) continue;
            list.Add(ToSnapshot(e));
        }
        return list;
    }

    /// <summary>
    /// Uses the same filter as GetActiveTodos, except that completed items are kept.
    /// </summary>
    public static List<TodoSnapshot> GetAllTodos(string setId = null)
    {
        var file = Load(setId);
        var list = new List<TodoSnapshot>();
        foreach (var e in file.items ?? Array.Empty<TodoEntry>())
        {
            if (e == null || string.IsNullOrWhiteSpace(e.text)) continue;
            list.Add(ToSnapshot(e));
        }
        return list;
    }

    public static bool TryAdd(string text, DateTimeOffset? dueAtUtc, out string todoId, out string errorMessage, string setId = null)
    {
        todoId = null;
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            errorMessage = "text is required";
            return false;
        }

        var file = Load(setId);
        var list = new List<TodoEntry>(file.items ?? Array.Empty<TodoEntry>());
        // The id is the first 8 hex digits of a new GUID in "N" format, which has no dashes.
        todoId = Guid.NewGuid().ToString("N").Substring(0, 8);
        // Due times are stored as UTC round-trip ("o") strings. A missing due time is stored as an
        // empty string, which ToSnapshot reads back as null.
        list.Add(new TodoEntry
        {
            id = todoId,
            text = text.Trim(),
            dueAtUtc = dueAtUtc.HasValue ? dueAtUtc.Value.ToUniversalTime().ToString("o") : string.Empty,
            completed = false,
            createdAtUtc = DateTimeOffset.UtcNow.ToString("o")
        });
        Save(new TodoFile { items = list.ToArray() }, setId);
        return true;
    }

    public static bool TryComplete(string todoId, out string errorMessage, string setId = null)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(todoId))
        {
            errorMessage = "todo_id is required";
            return false;
        }

        var file = Load(setId);
        var items = file.items ?? Array.Empty<TodoEntry>();
        // The id is trimmed and matched ignoring case, and only the first matching entry is
        // flagged. The entry is changed in place, so the loaded file object itself is saved.
        var key = todoId.Trim();
        for (var i = 0; i < items.Length; i++)
        {
            var e = items[i];
            if (e == null || !string.Equals(e.id, key, StringComparison.OrdinalIgnoreCase)) continue;
            e.completed = true;
            Save(file, setId);
            return true;
        }

        errorMessage = "todo_not_found";
        return false;
    }

    public static bool TryRemove(string todoId, out string errorMessage, string setId = null)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(todoId))
        {
            errorMessage = "todo_id is required";
            return false;
        }

        var file = Load(setId);
        var list = new List<TodoEntry>(file.items ?? Array.Empty<TodoEntry>());
        var key = todoId.Trim();
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] == null || !string.Equals(list[i].id, key, StringComparison.OrdinalIgnoreCase)) continue;
            // Returning right after RemoveAt removes only the first match, so the shifted indexes
            // are never read.
            list.RemoveAt(i);
            Save(new TodoFile { items = list.ToArray() }, setId);
            return true;
        }

        errorMessage = "todo_not_found";
        return false;
    }

    public static int RemoveCompleted(string setId = null)
    {
        var file = Load(setId);
        var list = new List<TodoEntry>(file.items ?? Array.Empty<TodoEntry>());
        var removed = 0;
        // Walking backwards lets RemoveAt run without skipping the element that slides into the
        // freed slot.
        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (list[i] == null || !list[i].completed) continue;
            list.RemoveAt(i);
            removed++;
        }

        // The file is rewritten only when at least one entry was removed.
        if (removed > 0) Save(new TodoFile { items = list.ToArray() }, setId);
        return removed;
    }

    public static string BuildSummaryJa(IReadOnlyList<TodoSnapshot> items)
    {
        if (items == null || items.Count == 0) return "ToDo はありません。";
        var sb = new StringBuilder();
        sb.Append("ToDo が").Append(items.Count).Append("件あります。");
        // At most five items are named. With 7 items, for example, the text names the first five
        // and then adds that 2 more remain.
        var shown = Math.Min(items.Count, 5);
        for (var i = 0; i < shown; i++)
        {
            if (i > 0) sb.Append("、");
            sb.Append(items[i].Text);
            if (items[i].DueAtUtc.HasValue)
            {
                sb.Append("（期限 ");
                sb.Append(TimerJapanTime.FormatClockJa(items[i].DueAtUtc.Value));
                sb.Append('）');
            }
        }

        if (items.Count > shown) sb.Append("、ほか").Append(items.Count - shown).Append("件");
        sb.Append('。');
        return sb.ToString();
    }

    private static TodoSnapshot ToSnapshot(TodoEntry e)
    {
        DateTimeOffset? due = null;
        if (!string.IsNullOrWhiteSpace(e.dueAtUtc) &&
            DateTimeOffset.TryParse(e.dueAtUtc, out var dueParsed))
            due = dueParsed.ToUniversalTime();

        // A missing or unparseable creation time falls back to the current time, so it can differ
        // from one read to the next.
        var created = DateTimeOffset.UtcNow;
        if (!string.IsNullOrWhiteSpace(e.createdAtUtc) &&
            DateTimeOffset.TryParse(e.createdAtUtc, out var parsed))
            created = parsed.ToUniversalTime();

        return new TodoSnapshot(e.id, e.text.Trim(), due, e.completed, created);
    }

    private static string ResolveSetId(string setId)
    {
        // An explicit id is trimmed and used; a blank one means the currently selected set.
        if (!string.IsNullOrWhiteSpace(setId)) return setId.Trim();
        return CharacterSetStore.GetSelectedSetId();
    }

    private static string PathFor(string setId)
    {
        var key = ResolveSetId(setId);
        // Characters not allowed in file names become '_', so an id like "a/b" maps to
        // character_todos_a_b.json.
        foreach (var c in Path.GetInvalidFileNameChars())
            key = key.Replace(c, '_');
        return Path.Combine(Application.persistentDataPath, FilePrefix + key + ".json");
    }

    /// <summary>削除済み set に紐づく ToDo ファイルを削除する。</summary>
    public static void DeleteForSet(string setId)
    {
        // Blank ids return early, because PathFor would otherwise resolve to the selected set and
        // delete that set's file.
        if (string.IsNullOrWhiteSpace(setId)) return;
        var path = PathFor(setId);
        if (!File.Exists(path)) return;
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterTodoStore: 削除失敗: " + ex.Message);
        }
    }

    private static TodoFile Load(string setId)
    {
        var path = PathFor(setId);
        // A missing file counts as an empty list, so the first TryAdd creates it.
        if (!File.Exists(path)) return new TodoFile { items = Array.Empty<TodoEntry>() };
        try
        {
            var file = JsonUtility.FromJson<TodoFile>(File.ReadAllText(path));
            if (file == null) return new TodoFile { items = Array.Empty<TodoEntry>() };
            file.items ??= Array.Empty<TodoEntry>();
            return file;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterTodoStore: 読み込み失敗: " + ex.Message);
            try
            {
                // The unreadable file is copied to .bak before an empty list is returned, because
                // the next Save overwrites the original path.
                File.Copy(path, path + ".bak", true);
            }
            catch (Exception copyEx)
            {
                Debug.LogWarning("CharacterTodoStore: 退避コピーに失敗しました: " + copyEx.Message);
            }

            return new TodoFile { items = Array.Empty<TodoEntry>() };
        }
    }

    private static void Save(TodoFile file, string setId)
    {
        try
        {
            // Write failures are logged and not rethrown, so callers do not see them.
            File.WriteAllText(PathFor(setId), JsonUtility.ToJson(file));
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterTodoStore: 保存失敗: " + ex.Message);
        }
    }

    /// <summary>
    /// JsonUtility needs an object at the top level, so the entry array is wrapped in an items
    /// field.
    /// </summary>
    [Serializable]
    private class TodoFile
    {
        public TodoEntry[] items;
    }

    /// <summary>
    /// Times are kept as strings, which JsonUtility serializes directly, and are parsed only in
    /// ToSnapshot.
    /// </summary>
    [Serializable]
    public class TodoEntry
    {
        public string id;
        public string text;
        public string dueAtUtc;
        public bool completed;
        public string createdAtUtc;
    }
}
