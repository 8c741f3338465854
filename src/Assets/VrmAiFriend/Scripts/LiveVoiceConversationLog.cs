/*
 * Keeps the host controller's visible conversation log, a list owned by the controller, and raises
 * the controller's change event after each edit. Consecutive entries from the same role are merged
 * into one block, so streamed partial transcripts replace or extend the last entry instead of
 * piling up. Transcript lines that are not from "AI" also go to the memory manager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public readonly struct ConversationLogEntry
{
    public ConversationLogRole Role { get; }
    public string Text { get; }

    public ConversationLogEntry(ConversationLogRole role, string text)
    {
        Role = role;
        Text = text ?? string.Empty;
    }
}

public class LiveVoiceConversationLog
{
    private readonly LiveVoiceConversationController _host;

    public LiveVoiceConversationLog(LiveVoiceConversationController host)
    {
        _host = host;
    }

    public void ClearConversationLog()
    {
        // Returning early on an empty log means listeners are not notified when nothing changed.
        if (_host._conversationLogEntries.Count == 0)
            return;

        _host._conversationLogEntries.Clear();
        _host.RaiseConversationLogChanged();
    }

    public void ReplaceConversationLogEntries(IReadOnlyList<ConversationLogEntry> entries)
    {
        _host._conversationLogEntries.Clear();
        if (entries != null)
        {
            for (var i = 0; i < entries.Count; i++)
                _host._conversationLogEntries.Add(entries[i]);
        }

        _host.RaiseConversationLogChanged();
    }

    internal void AppendConversationTranscript(string role, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Only roles other than "AI" reach the visible log here, and they are always logged as
        // User; every role still goes to memory.
        if (!string.Equals(role, "AI", StringComparison.Ordinal))
            AppendConversationLogEntry(ConversationLogRole.User, text.Trim());

        _host.memoryManager?.AppendMemoryTranscript(role, text);
    }

    internal void AppendConversationLogEntry(
        ConversationLogRole role,
        string text,
        bool forceNewBlock = false)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        var trimmed = text.Trim();
        // forceNewBlock starts a separate entry even when the last entry has the same role.
        if (!forceNewBlock && _host._conversationLogEntries.Count > 0)
        {
            var lastIndex = _host._conversationLogEntries.Count - 1;
            var last = _host._conversationLogEntries[lastIndex];
            if (last.Role == role)
            {
                _host._conversationLogEntries[lastIndex] =
                    new ConversationLogEntry(role, MergeConversationLogText(last.Text, trimmed));
                _host.RaiseConversationLogChanged();
                return;
            }
        }

        _host._conversationLogEntries.Add(new ConversationLogEntry(role, trimmed));
        _host.RaiseConversationLogChanged();
    }

    internal string MergeConversationLogText(string previous, string next)
    {
        if (string.IsNullOrEmpty(previous))
            return next;
        if (string.IsNullOrEmpty(next))
            return previous;

        // Streaming partials usually grow, so "Hello" then "Hello world" gives "Hello world", and
        // a repeated tail such as "world" after "Hello world" is dropped.
        if (next.StartsWith(previous, StringComparison.Ordinal))
            return next;
        if (previous.EndsWith(next, StringComparison.Ordinal))
            return previous;

        // A space is inserted only between two characters that are neither whitespace nor
        // Japanese, so "abc" plus "def" gives "abc def", while Japanese text is joined directly.
        var needsSpace = !char.IsWhiteSpace(previous[previous.Length - 1]) &&
                         !char.IsWhiteSpace(next[0]) &&
                         !IsJapaneseChar(previous[previous.Length - 1]) &&
                         !IsJapaneseChar(next[0]);
        return needsSpace ? previous + " " + next : previous + next;
    }

    internal bool IsJapaneseChar(char c)
    {
        // The ranges are Hiragana/Katakana, CJK Extension A through the Unified Ideographs block,
        // and halfwidth Katakana.
        return (c >= 0x3040 && c <= 0x30FF) ||
               (c >= 0x3400 && c <= 0x9FFF) ||
               (c >= 0xFF66 && c <= 0xFF9D);
    }
}
