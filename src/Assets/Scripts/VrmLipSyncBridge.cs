/*
 * Turns uLipSync phoneme ratios into five VRM mouth weights. OnLipSyncUpdate stores them,
 * LateUpdate writes them to the model every frame, and OnDisable writes zeros. Nothing is written
 * until Initialize supplies a model.
 */
using UniVRM10;
using UnityEngine;

/// <summary>
/// uLipSync の母音分布を VRM10 BlendShape に変換し、リップシンクを適用する。
/// VrmExpressionController より後に LateUpdate し、同じ Aa/Ih/… キーを優先して上書きする。
/// </summary>
[DefaultExecutionOrder(-90)]
public class VrmLipSyncBridge : MonoBehaviour
{
    /// <summary>
    /// Applied before clamping: a ratio of 0.7 times 1.5 gives 1.05, which is clamped to 1.
    /// </summary>
    [Range(0f, 2f)]
    public float weightMultiplier = 1f;

    [Tooltip("この音量以下は無音とみなして口を閉じる")]
    public float volumeThreshold = 0.01f;
    
    private Vrm10Instance _vrm;

    private float _weightAa;
    private float _weightIh;
    private float _weightOu;
    private float _weightEe;
    private float _weightOh;

    public void Initialize(Vrm10Instance vrm)
    {
        _vrm = vrm;
        ResetWeights();
    }

    public void OnLipSyncUpdate(uLipSync.LipSyncInfo info)
    {
        // Resetting first closes any vowel missing from this update, and audio below the threshold
        // leaves every weight at 0.
        ResetWeights();

        if (info.volume < volumeThreshold)
        {
            return;
        }

        foreach (var kvp in info.phonemeRatios)
        {
            float v = Mathf.Clamp01(kvp.Value * weightMultiplier);
            // Phoneme keys other than A, I, U, E and O are ignored.
            switch (kvp.Key)
            {
                case "A": _weightAa = v; break;
                case "I": _weightIh = v; break;
                case "U": _weightOu = v; break;
                case "E": _weightEe = v; break;
                case "O": _weightOh = v; break;
            }
        }
    }

    private void LateUpdate()
    {
        if (_vrm == null) return;

        var expr = _vrm.Runtime.Expression;
        if (expr == null) return;

        // VrmExpressionController（表情）より後に口形を書き、最終値を決める
        expr.SetWeight(ExpressionKey.Aa, _weightAa);
        // All five mouth keys are written every frame, even at 0, so their final value comes from
        // this component while it is enabled.
        expr.SetWeight(ExpressionKey.Ih, _weightIh);
        expr.SetWeight(ExpressionKey.Ou, _weightOu);
        expr.SetWeight(ExpressionKey.Ee, _weightEe);
        expr.SetWeight(ExpressionKey.Oh, _weightOh);
    }

    private void OnDisable()
    {
        // Once disabled, LateUpdate stops writing, so zeros are pushed to the model here to leave
        // the mouth closed.
        ResetWeights();
        ApplyWeights();
    }

    private void ResetWeights()
    {
        _weightAa = 0f;
        _weightIh = 0f;
        _weightOu = 0f;
        _weightEe = 0f;
        _weightOh = 0f;
    }

    private void ApplyWeights()
    {
        if (_vrm == null) return;

        var expr = _vrm.Runtime.Expression;
        if (expr == null) return;

        expr.SetWeight(ExpressionKey.Aa, 0f);
        expr.SetWeight(ExpressionKey.Ih, 0f);
        expr.SetWeight(ExpressionKey.Ou, 0f);
        expr.SetWeight(ExpressionKey.Ee, 0f);
        expr.SetWeight(ExpressionKey.Oh, 0f);
    }
}
