/// <summary>再生アプリの音量（0〜100）とミュートの取得・設定。</summary>
public interface ISystemVolumeService
{
    /// <summary>
    /// UnsupportedSystemVolumeService returns false here with a message and zeroed outputs.
    /// </summary>
    bool TryGetVolume(out int volumePercent, out bool muted, out string errorMessage);

    bool TrySetVolume(int volumePercent, out string errorMessage);

    bool TrySetMuted(bool muted, out string errorMessage);
}
