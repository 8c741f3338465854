/// <summary>音楽プレイヤー操作の種類。</summary>
public enum MediaAction
{
    /// <summary>
    /// Value 0, the default when no player action is given.
    /// </summary>
    None,
    PlayPause,
    Play,
    Pause,
    Next,
    Previous,
    VolumeUp,
    VolumeDown,
    MuteToggle,
    SetVolume,
    GetVolume,
    ShuffleOn,
    ShuffleOff,
    GetNowPlaying,
    GetShuffle,
}
