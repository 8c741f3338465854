/// <summary>タッチ反応で使う VRM プリセット表情（Custom は名前指定）。</summary>
public enum PresetExpressionType
{
    Neutral,
    Happy,
    Angry,
    Sad,
    Relaxed,
    Surprised,
    Blink,
    BlinkLeft,
    BlinkRight,
    Custom,
}
