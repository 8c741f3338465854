/*
 * Changes the speech volume, preferring the live AivisSpeechPlayer (its Instance, or else a scene
 * search) and falling back to AivisSpeechVolumeStore when none exists. Reads come from the
 * player's VolumePercent or from the stored value. Writes are clamped to 0..100 first, then either
 * go through the player with persist set or are saved straight to the file. TryAdjustVolumePercent
 * reads the current value and sets that value plus delta.
 */
using UnityEngine;

/// <summary>
/// 読み上げ音量の変更ロジック（AivisSpeechPlayer と永続化）。
/// </summary>
public static class AivisSpeechVolumeControl
{
    public const int StepPercent = 6;

    /// <summary>
    /// Awake 前でも参照できるよう Instance 優先で解決する。
    /// </summary>
    public static AivisSpeechPlayer ResolvePlayer()
    {
        var player = AivisSpeechPlayer.Instance;
        if (player == null)
        {
            player = Object.FindAnyObjectByType<AivisSpeechPlayer>();
        }
        return player;
    }

    /// <summary>
    /// 現在の読み上げ音量をパーセントで返す。
    /// </summary>
    public static int GetVolumePercent()
    {
        var player = ResolvePlayer();
        if (player != null)
        {
            return player.VolumePercent;
        }
        return AivisSpeechVolumeStore.Load();
    }

    /// <summary>
    /// 読み上げ音量を設定してから永続化する。
    /// </summary>
    public static bool TrySetVolumePercent(int volumePercent, out int applied, out string errorMessage)
    {
        errorMessage = null;
        // Clamping happens before the player is touched, so applied reports the value actually
        // used; for example 130 becomes 100 and -5 becomes 0.
        applied = AivisSpeechVolumeStore.Clamp(volumePercent);
        var player = ResolvePlayer();
        if (player != null)
        {
            player.SetVolumePercent(applied, persist: true);
            return true;
        }
        // 未初期化時は永続化のみ（次回起動時に反映）
        AivisSpeechVolumeStore.Save(applied);
        // Both branches return true and leave errorMessage null.
        return true;
    }

    /// <summary>
    /// 現在値からの増減。
    /// </summary>
    public static bool TryAdjustVolumePercent(int delta, out int from, out int to, out string errorMessage)
    {
        from = GetVolumePercent();
        // from + delta may fall outside 0..100 and is clamped by TrySetVolumePercent; from 95 with
        // delta 6 gives to = 100.
        return TrySetVolumePercent(from + delta, out to, out errorMessage);
    }
}
