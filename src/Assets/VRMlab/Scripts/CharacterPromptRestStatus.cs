/*
 * Holds the current model name and connection status as static state, and raises an event whenever
 * either value actually changes. Both setters trim their input and replace blank values with a
 * fallback: "-" for the model and the idle label for the status. They then compare the result
 * ordinally with the current value, so setting the same value again is a no-op and fires no event.
 */
using System;

/// <summary>
/// キャラタブ上部の生成モデル表示と待機/生成中の状態を、スクリプトから更新する。
/// </summary>
public static class CharacterPromptRestStatus
{
    private const string StatusIdle = "待機中";

    public static event Action<string> OnModelNameChanged;
    public static event Action<string> OnConnectionStatusChanged;

    public static string CurrentModelName { get; private set; } = "-";
    public static string CurrentConnectionStatus { get; private set; } = StatusIdle;

    public static void SetModelName(string modelName)
    {
        string normalized = string.IsNullOrWhiteSpace(modelName)
            ? "-"
            : modelName.Trim();
        // This check is what suppresses duplicate events; subscribers are notified only on a real
        // change.
        if (string.Equals(CurrentModelName, normalized, StringComparison.Ordinal))
        {
            return;
        }

        CurrentModelName = normalized;
        OnModelNameChanged?.Invoke(normalized);
    }

    public static void SetConnectionStatus(string status)
    {
        string normalized = string.IsNullOrWhiteSpace(status)
            ? StatusIdle
            : status.Trim();
        if (string.Equals(CurrentConnectionStatus, normalized, StringComparison.Ordinal))
        {
            return;
        }

        CurrentConnectionStatus = normalized;
        OnConnectionStatusChanged?.Invoke(normalized);
    }

    /// <summary>
    /// Goes through SetConnectionStatus, so no event fires if the status is already idle.
    /// </summary>
    public static void ResetToIdle()
    {
        SetConnectionStatus(StatusIdle);
    }
}
