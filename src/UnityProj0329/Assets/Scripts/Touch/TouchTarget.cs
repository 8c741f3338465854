/*
 * Serializable per-bone touch reaction settings: expression, voice and animation clips, affection
 * change and collider size, plus runtime fields hidden from the Inspector. GetExpressionKey maps
 * the preset expression to an ExpressionKey and returns Neutral for any type it does not list.
 */
using UnityEngine;
using UniVRM10;

/// <summary>
/// ボーンごとのタッチ反応定義。
/// Inspector に登録し、TouchReactor が参照する。
/// </summary>
[System.Serializable]
public class TouchTarget
{
    [Header("表情設定")]
    public PresetExpressionType expressionType;

    [HideInInspector] public float currentWeight;

    [Header("音声設定")]
    [Tooltip("再生する音声ファイル（複数登録するとランダムで選ばれる）")]
    public AudioClip[] voiceClips;

    /// <summary>生成したコライダー</summary>
    [HideInInspector] public SphereCollider collider;

    [Header("アニメーション設定")]
    [Tooltip("再生するアニメーション（複数登録するとランダムで選ばれる）")]
    public AnimationClip[] animationClips;

    [Header("好感度")]
    [Tooltip("タッチ時に加算する好感度（負の値で減少）。0 なら変化なし")]
    public int affectionDelta;

    /// <summary>ボーンに連動するコライダーの半径</summary>
    public float colliderRadius = 0.12f;

    public float blendDuration = 0.3f;
    [HideInInspector] public bool isPlaying;
    [Tooltip("expressionType を Custom にした場合のみ使用")]
    public string customExpressionName = "";
    /// <summary>
    /// The weight is restricted to the 0 to 1 range in the Inspector.
    /// </summary>
    [Range(0f, 1f)]
    public float expressionWeight = 1f;
    public HumanBodyBones bone = HumanBodyBones.Head;
    /// <summary>
    /// Names are separated by commas and given without extensions, under the Resources path named
    /// in the tooltip.
    /// </summary>
    [Tooltip("Resources/Sounds/Touch/ 以下のファイル名（拡張子なし）をカンマ区切りで指定")]
    public string defaultVoiceNames = "";
    [Tooltip("Resources/Animations/Touch/ 以下のファイル名（拡張子なし）をカンマ区切りで指定")]
    public string defaultAnimationNames = "";

    /// <summary>
    /// expressionType を ExpressionKey に変換する。
    /// </summary>
    public ExpressionKey GetExpressionKey()
    {
        // Every value not listed here, including any custom type, falls through to Neutral;
        // customExpressionName is not used by this mapping.
        return expressionType switch
        {
            PresetExpressionType.Happy => ExpressionKey.Happy,
            PresetExpressionType.Angry => ExpressionKey.Angry,
            PresetExpressionType.Sad => ExpressionKey.Sad,
            PresetExpressionType.Surprised => ExpressionKey.Surprised,
            PresetExpressionType.Relaxed => ExpressionKey.Relaxed,
            PresetExpressionType.Neutral => ExpressionKey.Neutral,
            PresetExpressionType.Blink => ExpressionKey.Blink,
            PresetExpressionType.BlinkLeft => ExpressionKey.BlinkLeft,
            PresetExpressionType.BlinkRight => ExpressionKey.BlinkRight,
            _ => ExpressionKey.Neutral
        };
    }
}
