/// <summary>OS に応じた音量サービスを返す（null にはならない）。</summary>
public static class SystemVolumeServiceFactory
{
    public static ISystemVolumeService Create()
    {
#if UNITY_STANDALONE_OSX
        return new MacSystemVolumeService();
#else
        return new UnsupportedSystemVolumeService();
#endif
    }
}
