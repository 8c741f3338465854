/*
 * Copies a conversation log to the system clipboard as plain text lines, or returns false with a
 * message when the log is empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>会話ログを「HH:mm ユーザー: 本文」の行に整形してクリップボードへコピーします。</summary>
public static class ConversationLogFormatter
{
    public static bool TryCopyToClipboard(IReadOnlyList<ConversationLogEntry> entries, out string error)
    {
        error = null;
        if (entries == null || entries.Count == 0)
        {
            error = "コピーする会話ログがありません。";
            return false;
        }

        // One timestamp, the time of copying, is used for every line, for example "14:05 AI:
        // こんにちは".
        string time = DateTime.Now.ToString("HH:mm");
        var sb = new StringBuilder();
        for (int i = 0; i < entries.Count; i++)
        {
            // Every role other than User is labelled "AI".
            string speaker = entries[i].Role == ConversationLogRole.User ? "ユーザー" : "AI";
            sb.Append(time).Append(' ').Append(speaker).Append(": ").AppendLine(entries[i].Text);
        }

        GUIUtility.systemCopyBuffer = sb.ToString();
        return true;
    }
}
