public static class MediaControlServiceFactory
{
    public static IMediaControlService Create()
    {
#if UNITY_STANDALONE_OSX
        return new MacMediaControlService();
#else
        return new UnsupportedMediaControlService();
#endif
    }
}
