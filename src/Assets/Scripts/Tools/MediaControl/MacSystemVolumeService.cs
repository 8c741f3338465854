/*
 * Controls playback volume of the Spotify and Music apps on macOS through AppleScript run by
 * ShellCommandRunner, not the system output level. Reading asks each running app for its sound
 * volume and averages the values. Writing sends one clamped value to every running app. Mute is
 * emulated by setting the volume to 0 and keeping the last nonzero volume in an instance field so
 * that unmuting can restore it. Failures return false with the runner's error or a message saying
 * neither app is running.
 */
using UnityEngine;

public sealed class MacSystemVolumeService : ISystemVolumeService
{
    /// <summary>
    /// Timeout in milliseconds for each AppleScript run, used by both the read and the write
    /// script.
    /// </summary>
    private const int TimeoutMs = 2500;

    public bool TryGetVolume(out int volumePercent, out bool muted, out string errorMessage)
    {
        if (TryGetMediaAppVolume(out volumePercent, out muted, out errorMessage))
        {
            return true;
        }

        volumePercent = 0;
        muted = false;
        // ??= keeps any error set by the script runner and supplies the not-running message only
        // when none was set.
        errorMessage ??= "Music または Spotify が起動していません";
        return false;
    }

    public bool TrySetVolume(int volumePercent, out string errorMessage)
    {
        // Out-of-range requests are clamped, e.g. 130 becomes 100 and -5 becomes 0.
        if (TrySetMediaAppVolume(Mathf.Clamp(volumePercent, 0, 100), out errorMessage))
        {
            return true;
        }

        errorMessage ??= "Music または Spotify が起動していません";
        return false;
    }

    public bool TrySetMuted(bool muted, out string errorMessage)
    {
        errorMessage = null;

        if (muted)
        {
            // This read only records the level to restore; if it fails, muting still proceeds and
            // its error is discarded.
            if (TryGetMediaAppVolume(out var current, out _, out _))
            {
                // A reading of 0 keeps the stored level, so muting twice does not lose it: at 70,
                // mute stores 70; a second mute reads 0 and keeps 70.
                _preMuteMediaVolume = current > 0 ? current : _preMuteMediaVolume;
            }

            return TrySetMediaAppVolume(0, out errorMessage);
        }

        // Unmute restores the stored level, or 50 if it is not positive; the field is not reset
        // afterwards.
        return TrySetMediaAppVolume(_preMuteMediaVolume > 0 ? _preMuteMediaVolume : 50, out errorMessage);
    }

    /// <summary>
    /// Per-instance restore level, starting at 50; it is lost when the instance is discarded.
    /// </summary>
    private int _preMuteMediaVolume = 50;

    private static bool TryGetMediaAppVolume(out int volumePercent, out bool muted, out string errorMessage)
    {
        volumePercent = 0;
        muted = false;
        errorMessage = null;

        // The script skips apps that are not running or that raise errors, returns "none" when no
        // volume was collected, and otherwise averages with integer division, e.g. Spotify 60 and
        // Music 45 give 105 div 2 = 52.
        if (!ShellCommandRunner.TryRunAppleScript(
                "set vols to {}\n" +
                "if application \"Spotify\" is running then\n" +
                "  try\n" +
                "    tell application \"Spotify\" to set end of vols to sound volume\n" +
                "  end try\n" +
                "end if\n" +
                "if application \"Music\" is running then\n" +
                "  try\n" +
                "    tell application \"Music\" to set end of vols to sound volume\n" +
                "  end try\n" +
                "end if\n" +
                "if (count of vols) is 0 then return \"none\"\n" +
                "set total to 0\n" +
                "repeat with v in vols\n" +
                "  set total to total + v\n" +
                "end repeat\n" +
                "return (total div (count of vols)) as text\n",
                TimeoutMs,
                out var raw,
                out errorMessage))
        {
            return false;
        }

        var trimmed = (raw ?? string.Empty).Trim();
        // A "none" result and any output that is not an integer are both reported as the
        // not-running case.
        if (trimmed == "none" ||
            !int.TryParse(
                trimmed,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out volumePercent))
        {
            errorMessage = "Music または Spotify が起動していません";
            return false;
        }

        volumePercent = Mathf.Clamp(volumePercent, 0, 100);
        // Muted is only inferred from an average of 0; no separate mute state is read from the
        // apps.
        muted = volumePercent <= 0;
        return true;
    }

    /// <summary>
    /// Returns true when at least one running app accepted the value, even if the other app failed.
    /// </summary>
    private static bool TrySetMediaAppVolume(int volumePercent, out string errorMessage)
    {
        errorMessage = null;

        var value = Mathf.Clamp(volumePercent, 0, 100);
        var script =
            "set touched to false\n" +
            "if application \"Spotify\" is running then\n" +
            "  try\n" +
            "    tell application \"Spotify\" to set sound volume to " + value + "\n" +
            "    set touched to true\n" +
            "  end try\n" +
            "end if\n" +
            "if application \"Music\" is running then\n" +
            "  try\n" +
            "    tell application \"Music\" to set sound volume to " + value + "\n" +
            "    set touched to true\n" +
            "  end try\n" +
            "end if\n" +
            "if touched then\n" +
            "  return \"ok\"\n" +
            "else\n" +
            "  return \"none\"\n" +
            "end if\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, TimeoutMs, out var raw, out errorMessage))
        {
            return false;
        }

        // Any reply other than "ok" (trimmed, case-insensitive) means no app accepted the value.
        if (!string.Equals((raw ?? string.Empty).Trim(), "ok", System.StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "Music または Spotify が起動していません";
            return false;
        }

        return true;
    }
}
