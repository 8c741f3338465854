/// <summary>音量操作に未対応の OS 用。常に失敗し、理由を返す。</summary>
public sealed class UnsupportedSystemVolumeService : ISystemVolumeService
{
    /// <summary>
    /// The same message is returned by every method.
    /// </summary>
    private const string UnsupportedMessage = "この OS では音量の操作に対応していません。";

    /// <summary>
    /// Outputs are set to 0 and not muted, so callers always receive defined values.
    /// </summary>
    public bool TryGetVolume(out int volumePercent, out bool muted, out string errorMessage)
    {
        volumePercent = 0;
        muted = false;
        errorMessage = UnsupportedMessage;
        return false;
    }

    public bool TrySetVolume(int volumePercent, out string errorMessage)
    {
        errorMessage = UnsupportedMessage;
        return false;
    }

    public bool TrySetMuted(bool muted, out string errorMessage)
    {
        errorMessage = UnsupportedMessage;
        return false;
    }
}
