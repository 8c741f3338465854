/*
 * Sends personality-pipeline messages to the Unity console with a tag prefix, but only while the
 * static Enabled switch is on; otherwise each method returns without logging.
 */
using UnityEngine;

/// <summary>
/// 性格ヘルパー・人格反映パイプラインの詳細ログ（既定 false）。
/// </summary>
public static class CharacterPersonalityLogger
{
    /// <summary>
    /// Starts false, the default for a bool, so nothing is logged until SetEnabled(true) is called.
    /// </summary>
    public static bool Enabled { get; private set; }

    public static void SetEnabled(bool enabled)
    {
        Enabled = enabled;
    }

    public static void Log(string message)
    {
        if (!Enabled)
        {
            return;
        }

        Debug.Log("<color=#6a5acd>[人格]</color> " + message);
    }

    public static void LogWarning(string message)
    {
        if (!Enabled)
        {
            return;
        }

        Debug.LogWarning("[人格] " + message);
    }

    public static void LogError(string message)
    {
        if (!Enabled)
        {
            return;
        }

        Debug.LogError("[人格] " + message);
    }
}
