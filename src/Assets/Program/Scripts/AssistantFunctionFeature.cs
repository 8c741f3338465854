/// <summary>AI 機能の種類。値は保存される bool[] の添字なので順序を変えない。</summary>
public enum AssistantFunctionFeature
{
    /// <summary>
    /// WebSearch is index 0; each later member's index is its position.
    /// </summary>
    WebSearch,
    News,
    Weather,
    Expression,
    SituationMode,
    Mute,
    VoicePitch,
    Pose,
    Dance,
    Timer,
    Alarm,
    Todo,
    LaunchApp,
    Media,
    BrowserOpen,
}
