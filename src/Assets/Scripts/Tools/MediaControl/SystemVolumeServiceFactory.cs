/// <summary>OS に応じた音量サービスを返す（null にはならない）。</summary>
public static class SystemVolumeServiceFactory
{
#if UNITY_STANDALONE_OSX
    /// <summary>ミュート前の音量を呼び出しをまたいで覚えておくため、1 つを使い回す。</summary>
    private static MacSystemVolumeService _macService;
#endif

    public static ISystemVolumeService Create()
    {
#if UNITY_STANDALONE_OSX
        return _macService ??= new MacSystemVolumeService();
#else
        return new UnsupportedSystemVolumeService();
#endif
    }
}
