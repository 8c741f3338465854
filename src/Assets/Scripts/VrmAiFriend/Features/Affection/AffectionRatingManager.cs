/*
 * Holds the affection rating for the selected character set as a singleton component. The rating
 * is loaded from AffectionRatingStore on Awake and on each set switch, and saved back on every
 * change. All changes funnel through SetRating, which clamps to the store's range, saves, raises
 * OnRatingChanged only when the value moved, and reports whether the tier changed. Emotion-driven
 * changes are limited to one per turn by a flag that callers clear with ResetEmotionTracking at
 * each turn boundary.
 */
using System;
using UniVRM10;
using UnityEngine;

/// <summary>
/// 選択中セットの好感度（0〜100）を保持し、増減を <see cref="AffectionRatingStore"/> へ保存する。
/// 会話中の感情表現による増減は 1 ターンにつき 1 回まで。
/// </summary>
[DisallowMultipleComponent]
public class AffectionRatingManager : MonoBehaviour
{
    [SerializeField] private int positiveEmotionDelta = 1;
    [SerializeField] private int negativeEmotionDelta = -1;

    private string _setId;
    private bool _emotionAdjustedThisTurn;

    public static AffectionRatingManager Instance { get; private set; }

    public event Action<int> OnRatingChanged;

    public int Rating { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // Only the duplicate component is destroyed; its GameObject and the first instance
            // stay.
            Destroy(this);
            return;
        }

        Instance = this;
        _setId = CharacterSetStore.GetSelectedSetId();
        Rating = AffectionRatingStore.LoadForSet(_setId);
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>既存のマネージャーを返す。無ければ専用の GameObject を作る。</summary>
    public static AffectionRatingManager EnsureExists()
    {
        AffectionRatingManager manager = Resolve();
        if (manager != null)
        {
            return manager;
        }

        var go = new GameObject("AffectionRatingManager");
        // The created manager survives scene loads, so one rating holder serves the whole session.
        DontDestroyOnLoad(go);
        return go.AddComponent<AffectionRatingManager>();
    }

    /// <summary>既存のマネージャー（無ければ null）。</summary>
    public static AffectionRatingManager Resolve()
    {
        // Falls back to a scene search when Instance is not yet set.
        return Instance != null ? Instance : FindAnyObjectByType<AffectionRatingManager>();
    }

    /// <summary>対象セットを切り替え、そのセットの好感度を読み込む。</summary>
    public void SwitchActiveSet(string setId)
    {
        _setId = setId;
        Rating = AffectionRatingStore.LoadForSet(setId);
        ResetEmotionTracking();
        // Raises the event even when the new set has the same rating, so listeners always refresh
        // after a switch.
        OnRatingChanged?.Invoke(Rating);
    }

    /// <summary>好感度を既定値に戻して保存する。</summary>
    public void ResetToDefault()
    {
        SetRating(AffectionRatingStore.DefaultRating);
        ResetEmotionTracking();
    }

    /// <summary>好感度を増減して保存する（0〜100）。</summary>
    public AffectionAdjustmentResult AdjustRatingBy(int delta)
    {
        // The sum is clamped in SetRating, so a large delta only moves the rating to the range
        // edge.
        return SetRating(Rating + delta);
    }

    /// <summary>ターンの区切りで感情による増減の回数制限を解除する。</summary>
    public void ResetEmotionTracking()
    {
        _emotionAdjustedThisTurn = false;
    }

    /// <summary>会話の感情表現に応じて好感度を増減する（喜び・安らぎで上昇、怒り・悲しみで低下）。変化したら true。</summary>
    public bool TryAdjustForQueuedEmotion(ExpressionKey key, out AffectionAdjustmentResult result)
    {
        // This default result reports no change with the current rating and guidance. It is
        // returned when the emotion is neutral or the turn's allowance is already used.
        result = new AffectionAdjustmentResult(false, Rating, false, AffectionRatingStore.GetTierGuidance(Rating));
        int delta = key.Equals(ExpressionKey.Happy) || key.Equals(ExpressionKey.Relaxed) ? positiveEmotionDelta
            : key.Equals(ExpressionKey.Angry) || key.Equals(ExpressionKey.Sad) ? negativeEmotionDelta
            : 0;
        if (delta == 0 || _emotionAdjustedThisTurn)
        {
            return false;
        }

        // The flag is set before adjusting, so even a clamped no-op uses up the turn. For example,
        // at rating 100 a Happy expression leaves 100, returns false, and blocks further emotion
        // changes this turn.
        _emotionAdjustedThisTurn = true;
        result = AdjustRatingBy(delta);
        return result.RatingChanged;
    }

    private AffectionAdjustmentResult SetRating(int rating)
    {
        int previous = Rating;
        Rating = Mathf.Clamp(rating, AffectionRatingStore.MinRating, AffectionRatingStore.MaxRating);
        try
        {
            // The save runs even when the value did not change.
            AffectionRatingStore.SaveForSet(_setId, Rating);
        }
        catch (Exception e)
        {
            // A save failure is only logged; the in-memory rating and the event still reflect the
            // new value.
            Debug.LogWarning("AffectionRatingManager: 好感度の保存に失敗しました: " + e.Message);
        }

        bool changed = Rating != previous;
        if (changed)
        {
            OnRatingChanged?.Invoke(Rating);
        }

        // The tier flag compares tier indexes, so a change within one tier reports false even when
        // the rating moved.
        return new AffectionAdjustmentResult(
            changed,
            Rating,
            AffectionRatingStore.GetTierIndex(previous) != AffectionRatingStore.GetTierIndex(Rating),
            AffectionRatingStore.GetTierGuidance(Rating));
    }
}
