/*
 * Holds the memory server's model name and connection status as static state for the UI, and
 * raises an event only when a setter actually changes a value. Input is trimmed and blank input
 * becomes a placeholder ("-" for the model, the idle text for the status). Comparison is ordinal,
 * so setting the same value again raises no event.
 */
using System;

namespace VrmAiFriend
{
    /// <summary>
    /// 記憶サーバのモデル名と接続状態を、UI表示用に保持します。
    /// </summary>
    public static class CompanionMemoryRestStatus
    {
        public static string CurrentModelName { get; private set; } = "-";
        public static string CurrentConnectionStatus { get; private set; } = "待機中";

        public static event Action<string> OnModelNameChanged;
        public static event Action<string> OnConnectionStatusChanged;

        public static void SetModelName(string modelName)
        {
            string normalized = string.IsNullOrWhiteSpace(modelName) ? "-" : modelName.Trim();
            // Example: with "model-a" current, passing " model-a " trims to an equal string and
            // returns without invoking the event.
            if (string.Equals(CurrentModelName, normalized, StringComparison.Ordinal))
            {
                return;
            }

            CurrentModelName = normalized;
            OnModelNameChanged?.Invoke(normalized);
        }

        public static void SetConnectionStatus(string status)
        {
            string normalized = string.IsNullOrWhiteSpace(status) ? "待機中" : status.Trim();
            if (string.Equals(CurrentConnectionStatus, normalized, StringComparison.Ordinal))
            {
                return;
            }

            CurrentConnectionStatus = normalized;
            OnConnectionStatusChanged?.Invoke(normalized);
        }

        public static void ResetToIdle()
        {
            // This uses the same literal as the blank-input fallback, so it behaves like
            // SetConnectionStatus(null).
            SetConnectionStatus("待機中");
        }
    }
}
