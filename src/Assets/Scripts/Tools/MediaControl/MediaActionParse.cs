/// <summary>
/// 文字列 → <see cref="MediaAction"/> の正規化パーサ。
/// </summary>
public static class MediaActionParse
{
    /// <summary>
    /// raw 文字列を <see cref="MediaAction"/> に変換できるかを判定する。
    /// 空・null は変換できなかったものとして扱う。
    /// </summary>
    public static bool TryParse(string raw, out MediaAction action)
    {
        // The out value is set even on failure, so a false result still yields PlayPause and
        // callers must check the return value.
        action = MediaAction.PlayPause;
        // Null, empty and whitespace-only input are rejected before any matching.
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // Input is trimmed and lowercased with the invariant culture, so " NEXT " matches "next".
        switch (raw.Trim().ToLowerInvariant())
        {
            case "play_pause":
            case "playpause":
            case "toggle":
                action = MediaAction.PlayPause;
                return true;
            case "play":
                action = MediaAction.Play;
                return true;
            case "pause":
            // "stop" is an alias for pause; there is no separate stop action.
            case "stop":
                action = MediaAction.Pause;
                return true;
            case "next":
            case "next_track":
            case "skip":
                action = MediaAction.Next;
                return true;
            case "previous":
            case "prev":
            case "previous_track":
                action = MediaAction.Previous;
                return true;
            case "volume_up":
            case "vol_up":
                action = MediaAction.VolumeUp;
                return true;
            case "volume_down":
            case "vol_down":
                action = MediaAction.VolumeDown;
                return true;
            case "mute_toggle":
            // "mute" maps to a toggle, not a forced mute, so sending it twice restores the sound.
            case "mute":
                action = MediaAction.MuteToggle;
                return true;
            case "set_volume":
            case "volume_set":
                action = MediaAction.SetVolume;
                return true;
            case "get_volume":
            case "volume_get":
            case "current_volume":
                action = MediaAction.GetVolume;
                return true;
            case "shuffle_on":
            // "shuffle" and "random" both enable shuffle; they do not toggle it.
            case "shuffle":
            case "random":
            case "random_play":
                action = MediaAction.ShuffleOn;
                return true;
            case "shuffle_off":
            case "unshuffle":
                action = MediaAction.ShuffleOff;
                return true;
            case "get_now_playing":
            case "now_playing":
            case "current_track":
                action = MediaAction.GetNowPlaying;
                return true;
            case "get_shuffle":
            case "shuffle_get":
            case "current_shuffle":
                action = MediaAction.GetShuffle;
                return true;
        }

        // Any unmatched string returns false and leaves action as PlayPause.
        return false;
    }

    /// <summary>
    /// Produces the canonical name for each action; every returned string is the first alias in
    /// TryParse, so parsing the result gives back the same action.
    /// </summary>
    public static string ToWireString(MediaAction action)
    {
        switch (action)
        {
            case MediaAction.PlayPause:
                return "play_pause";
            case MediaAction.Play:
                return "play";
            case MediaAction.Pause:
                return "pause";
            case MediaAction.Next:
                return "next";
            case MediaAction.Previous:
                return "previous";
            case MediaAction.VolumeUp:
                return "volume_up";
            case MediaAction.VolumeDown:
                return "volume_down";
            case MediaAction.MuteToggle:
                return "mute_toggle";
            case MediaAction.SetVolume:
                return "set_volume";
            case MediaAction.GetVolume:
                return "get_volume";
            case MediaAction.ShuffleOn:
                return "shuffle_on";
            case MediaAction.ShuffleOff:
                return "shuffle_off";
            case MediaAction.GetNowPlaying:
                return "get_now_playing";
            case MediaAction.GetShuffle:
                return "get_shuffle";
            default:
                // Enum values not listed above fall back to "play_pause", which parses back as
                // PlayPause.
                return "play_pause";
        }
    }
}
