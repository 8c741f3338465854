/*
 * Drives a VRM model's emotion expressions through three parallel weight arrays indexed like
 * EmotionKeys. Priority logic sets the target weights, a coroutine eases the display weights
 * toward them, and the fade-start array holds the snapshot each fade begins from. A touch override
 * outranks a conversation emotion, and a conversation emotion outranks neutral.
 * ApplyActiveFromPriority picks the winner and FadeToNeutral drops every target to zero.
 * Conversation emotions can be queued until the speech player starts a sentence, and turn
 * completion, speech silence or a hold timer returns the face to neutral. LateUpdate writes the
 * display weights to the model every frame, and the name event fires only when the reported
 * expression name changes.
 */
using System.Collections;
using System.Text;
using UniVRM10;
using UnityEngine;

/// <summary>
/// VRM の感情表情（Happy / Angry / Sad / Surprised / Relaxed）を制御する。
/// LipSync（Aa/Ih/…）とは別レイヤー。感情は会話表示、タッチ中はタッチで上書き、終了後は会話表示へ復帰。
/// </summary>
[DefaultExecutionOrder(-100)]
[DisallowMultipleComponent]
public class VrmExpressionController : MonoBehaviour
{
    /// <summary>
    /// The order here is the index into all three weight arrays. GetEmotionIndex searches it
    /// linearly, so any key not listed, such as a mouth key, gets -1 and is ignored by the weight
    /// setters.
    /// </summary>
    private static readonly ExpressionKey[] EmotionKeys =
    {
        ExpressionKey.Happy,
        ExpressionKey.Angry,
        ExpressionKey.Sad,
        ExpressionKey.Surprised,
        ExpressionKey.Relaxed,
        ExpressionKey.Neutral
    };

    /// <summary>
    /// Fade length in seconds. FadeWeightCoroutine raises it to at least 0.01, so zero or a
    /// negative value finishes in about one frame.
    /// </summary>
    [SerializeField] private float blendDuration = 0.6f;
    [Tooltip("Aivis 無音がこの秒数続いたら neutral へフェードする")]
    [SerializeField] private float idleNeutralSeconds = 3f;
    /// <summary>
    /// Gates the cyan info logs and the unbound-model warning. Missing-preset warnings are logged
    /// regardless.
    /// </summary>
    [SerializeField] private bool logExpressionChanges;

    private UniVRM10.Vrm10Instance _vrm;
    private AivisSpeechPlayer _aivisPlayer;

    /// <summary>
    /// The key whose target was last set. ApplyActiveFromPriority compares against it to skip
    /// redundant fades.
    /// </summary>
    private ExpressionKey _activeKey = ExpressionKey.Neutral;

    private bool _touchOverrideActive;
    private float _touchWeight;

    private bool _conversationActive;
    private float _conversationWeight;
    /// <summary>
    /// Set by QueueConversationEmotion and consumed when a sentence starts playing. While it is
    /// set, it already decides the reported expression name.
    /// </summary>
    private bool _hasPendingConversation;
    private float _pendingConversationWeight;

    /// <summary>
    /// Display weights are what reaches the model, targets are where fades end, and fade-start
    /// weights are captured once per fade so the Lerp runs from a fixed origin.
    /// </summary>
    private readonly float[] _displayWeights = new float[EmotionKeys.Length];
    private readonly float[] _targetWeights = new float[EmotionKeys.Length];
    private readonly float[] _fadeStartWeights = new float[EmotionKeys.Length];

    /// <summary>
    /// Non-null only while a fade runs. UpdateIdleNeutralTimer checks it so it does not restart a
    /// neutral fade every frame.
    /// </summary>
    private Coroutine _fadeCoroutine;
    /// <summary>
    /// Real time, so the idle countdown ignores Time.timeScale.
    /// </summary>
    private float _lastSpeakingRealtime;
    /// <summary>
    /// Set when a turn completes while speech is still playing. HandlePlaybackIdle then performs
    /// the neutral fade.
    /// </summary>
    private bool _turnCompletePendingNeutral;

    private ExpressionKey _touchKey = ExpressionKey.Neutral;
    private ExpressionKey _conversationKey = ExpressionKey.Neutral;
    private ExpressionKey _pendingConversationKey = ExpressionKey.Neutral;

    /// <summary>
    /// Starts as "neutral" and is reset to it on rebinding, so the first move away from neutral
    /// fires the event.
    /// </summary>
    private string _lastNotifiedDisplayExpression = "neutral";

    /// <summary>
    /// Compared with the child VRM each Update, and any change triggers BindVrm.
    /// </summary>
    private UniVRM10.Vrm10Instance _boundVrm;

    public event System.Action<string> OnDisplayExpressionChanged;

    public bool IsTouchOverrideActive => _touchOverrideActive;

    /// <summary>
    /// Maps the five emotions to lowercase names and every other key, including mouth keys, to
    /// "neutral".
    /// </summary>
    public static string ExpressionKeyToName(ExpressionKey key)
    {
        if (key.Equals(ExpressionKey.Happy)) return "happy";
        if (key.Equals(ExpressionKey.Sad)) return "sad";
        if (key.Equals(ExpressionKey.Angry)) return "angry";
        if (key.Equals(ExpressionKey.Surprised)) return "surprised";
        if (key.Equals(ExpressionKey.Relaxed)) return "relaxed";
        return "neutral";
    }

    public string CurrentDisplayExpressionName => GetDisplayExpressionName();

    public void BindVrm(Vrm10Instance vrm)
    {
        // Rebinding the same instance would wipe the weights, so it is skipped. A null argument
        // unbinds, and ApplyDisplayWeights then writes nothing.
        if (vrm == _boundVrm)
            return;
        _boundVrm = vrm;
        _vrm = vrm;
        // Clears both arrays and writes zeros to the newly bound model without firing the name
        // event. Touch and conversation state are left as they were.
        ResetAllEmotionWeightsImmediate();
        LogAvailableEmotionPresets();
    }

    /// <summary>指定表情を瞬間上書きする。</summary>
    public void SetTouchExpressionWeight(ExpressionKey key, float weight)
    {
        _touchOverrideActive = true;
        _touchKey = key;
        _touchWeight = Mathf.Clamp01(weight);

        // Unlike SetEmotion with a touch source, this snaps at once. It stops any fade and clears
        // both arrays so only this key shows on the next LateUpdate.
        StopFadeCoroutine();
        ClearAllWeights();
        SetDisplayWeight(key, _touchWeight);
        SetTargetWeight(key, _touchWeight);
        _activeKey = key;
        NotifyDisplayExpressionChanged();
    }

    private void Awake()
    {
        // Prefers the singleton and otherwise searches the scene. With no player found, queued
        // emotions are never applied on sentence start and the idle handler never runs.
        _aivisPlayer = AivisSpeechPlayer.Instance != null
            ? AivisSpeechPlayer.Instance
            : FindAnyObjectByType<AivisSpeechPlayer>();
    }

    private void OnEnable()
    {
        if (_aivisPlayer != null)
        {
            // Removing before adding keeps exactly one subscription even if OnEnable runs
            // repeatedly.
            _aivisPlayer.OnSentencePlaybackStarted -= HandleSentencePlaybackStarted;
            _aivisPlayer.OnSentencePlaybackStarted += HandleSentencePlaybackStarted;
            _aivisPlayer.OnPlaybackIdle -= HandlePlaybackIdle;
            _aivisPlayer.OnPlaybackIdle += HandlePlaybackIdle;
        }
    }

    private void OnDisable()
    {
        if (_aivisPlayer != null)
        {
            _aivisPlayer.OnSentencePlaybackStarted -= HandleSentencePlaybackStarted;
            _aivisPlayer.OnPlaybackIdle -= HandlePlaybackIdle;
        }

        // Display weights stay wherever the stopped fade left them.
        StopFadeCoroutine();
    }

    private void Update()
    {
        // Looked up every frame so a swapped or removed model rebinds automatically.
        var liveVrm = GetComponentInChildren<Vrm10Instance>();
        if (liveVrm != _boundVrm)
            BindVrm(liveVrm);
        UpdateIdleNeutralTimer();
    }

    private void LateUpdate()
    {
        // Rewrites every emotion key the model has on each frame, replacing whatever other code
        // set for those keys earlier in the frame.
        ApplyDisplayWeights();
    }

    /// <param name="key">表情プリセット</param>
    /// <param name="weight">0〜1</param>
    /// <param name="source">Touch 以外は会話表情として扱う</param>
    /// <param name="holdSeconds">&lt;0 なら Aivis 無音後に neutral</param>
    public void SetEmotion(ExpressionKey key, float weight, VrmExpressionSource source, float holdSeconds = -1f)
    {
        weight = Mathf.Clamp01(weight);
        // A touch source only updates touch state and fades to it, so holdSeconds is ignored.
        if (source == VrmExpressionSource.Touch)
        {
            _touchOverrideActive = true;
            _touchKey = key;
            _touchWeight = weight;
            ApplyActiveFromPriority(immediate: false);
            return;
        }

        // Conversation values are stored even during a touch so EndTouchOverride can restore them.
        // The Neutral key, or a weight at or below 0.001, marks the conversation inactive; Happy
        // at 0.0005 counts as neutral.
        _conversationKey = key;
        _conversationWeight = weight;
        _conversationActive = !key.Equals(ExpressionKey.Neutral) && weight > 0.001f;

        if (_touchOverrideActive)
            return;

        ApplyActiveFromPriority(immediate: false);

        // Each call starts its own timer and nothing cancels it. When it expires it fades to
        // neutral unless a touch is active, even if a newer emotion was set meanwhile.
        if (holdSeconds > 0f && CanRunCoroutines())
        {
            StartCoroutine(HoldThenNeutralCoroutine(holdSeconds));
        }
    }

    public void QueueConversationEmotion(ExpressionKey key, float weight)
    {
        _pendingConversationKey = key;
        _pendingConversationWeight = Mathf.Clamp01(weight);
        _hasPendingConversation = true;

        if (logExpressionChanges)
        {
            Debug.Log($"<color=cyan>VrmExpressionController: 会話表情を保留 → {key} weight={weight:F2}</color>");
        }

        // Fired right away because GetDisplayExpressionName ranks a pending emotion above the
        // active one, so listeners see the queued name before the face changes.
        NotifyDisplayExpressionChanged();
    }

    public void ApplyPendingConversationEmotion()
    {
        // During a touch the queued value is kept and is applied at a later sentence start. The
        // default holdSeconds of -1 means no hold timer.
        if (!_hasPendingConversation || _touchOverrideActive)
            return;

        _hasPendingConversation = false;
        SetEmotion(_pendingConversationKey, _pendingConversationWeight, VrmExpressionSource.Conversation);
    }

    public void EndTouchOverride()
    {
        _touchOverrideActive = false;
        _touchWeight = 0f;

        // When coroutines cannot run, the change snaps instead of fading.
        bool immediate = !CanRunCoroutines();
        if (_conversationActive && !_touchOverrideActive)
            ApplyActiveFromPriority(immediate);
        else
            FadeToNeutral(immediate);

        NotifyDisplayExpressionChanged();
    }

    public void NotifyTurnComplete()
    {
        // A turn ending during a touch changes nothing, including the affection tracking reset.
        if (_touchOverrideActive)
            return;

        AffectionRatingManager.Resolve()?.ResetEmotionTracking();

        // While speech is still playing, the neutral fade is deferred to HandlePlaybackIdle so the
        // face does not drop mid-sentence.
        if (_aivisPlayer != null && _aivisPlayer.IsSpeaking)
        {
            _turnCompletePendingNeutral = true;
            return;
        }

        _hasPendingConversation = false;
        _conversationActive = false;
        FadeToNeutral(immediate: false);
        NotifyDisplayExpressionChanged();
    }

    public void NotifyInterrupted()
    {
        // Clears every conversation state, including a deferred neutral. It snaps immediately but
        // leaves a touch face in place.
        _hasPendingConversation = false;
        _conversationActive = false;
        _turnCompletePendingNeutral = false;

        if (!_touchOverrideActive)
            FadeToNeutral(immediate: true);

        AffectionRatingManager.Resolve()?.ResetEmotionTracking();
        NotifyDisplayExpressionChanged();
    }

    public static bool TryParseExpressionName(string expressionName, out ExpressionKey key)
    {
        key = ExpressionKey.Neutral;
        if (string.IsNullOrWhiteSpace(expressionName))
            return false;

        // Trimmed and case-insensitive, with "calm" and "forward" as aliases for Relaxed. " Happy
        // " gives Happy and true; "joy", null or blank give Neutral and false.
        switch (expressionName.Trim().ToLowerInvariant())
        {
            case "happy":
                key = ExpressionKey.Happy;
                return true;
            case "sad":
                key = ExpressionKey.Sad;
                return true;
            case "angry":
                key = ExpressionKey.Angry;
                return true;
            case "surprised":
                key = ExpressionKey.Surprised;
                return true;
            case "relaxed":
            case "calm":
            case "forward":
                key = ExpressionKey.Relaxed;
                return true;
            case "neutral":
                key = ExpressionKey.Neutral;
                return true;
            default:
                return false;
        }
    }

    private void HandleSentencePlaybackStarted(string _)
    {
        // Applying the queued emotion here ties the face change to the start of audio, and the
        // timestamp restarts the idle countdown.
        ApplyPendingConversationEmotion();
        _lastSpeakingRealtime = Time.realtimeSinceStartup;
    }

    private void HandlePlaybackIdle()
    {
        // The idle countdown is measured from the end of playback.
        _lastSpeakingRealtime = Time.realtimeSinceStartup;

        if (_turnCompletePendingNeutral && !_touchOverrideActive)
        {
            _turnCompletePendingNeutral = false;
            _conversationActive = false;
            FadeToNeutral(immediate: false);
        }
    }

    /// <summary>
    /// Trace with idleNeutralSeconds = 3: if playback ends at t = 10, the frame at t = 12.5 returns
    /// early and the frame at t = 13 starts the neutral fade.
    /// </summary>
    private void UpdateIdleNeutralTimer()
    {
        if (_touchOverrideActive || idleNeutralSeconds <= 0f)
            return;

        if (_aivisPlayer != null && _aivisPlayer.IsSpeaking)
        {
            _lastSpeakingRealtime = Time.realtimeSinceStartup;
            return;
        }

        // Already neutral and either fully faded or mid-fade, so there is nothing to start.
        if (_activeKey.Equals(ExpressionKey.Neutral) && (GetMaxDisplayWeight() <= 0.001f || _fadeCoroutine != null))
            return;

        if (Time.realtimeSinceStartup - _lastSpeakingRealtime < idleNeutralSeconds)
            return;

        _conversationActive = false;
        _turnCompletePendingNeutral = false;
        FadeToNeutral(immediate: false);
    }

    private void ApplyActiveFromPriority(bool immediate)
    {
        ExpressionKey nextKey;
        float nextWeight;

        // Priority order is touch, then conversation, then neutral at weight 0.
        if (_touchOverrideActive)
        {
            nextKey = _touchKey;
            nextWeight = _touchWeight;
        }
        else if (_conversationActive)
        {
            nextKey = _conversationKey;
            nextWeight = _conversationWeight;
        }
        else
        {
            nextKey = ExpressionKey.Neutral;
            nextWeight = 0f;
        }

        // The same key already aimed at the same weight would restart the fade for nothing.
        if (nextKey.Equals(_activeKey) && Mathf.Approximately(nextWeight, GetTargetWeight(nextKey)))
            return;

        _activeKey = nextKey;
        // Zeroing every target first lets the previous emotion fade out while the new one fades in
        // during the same blend.
        SetAllTargetWeightsToZero();
        SetTargetWeight(nextKey, nextWeight);

        if (logExpressionChanges)
        {
            Debug.Log($"<color=cyan>VrmExpressionController: {_activeKey} → weight={nextWeight:F2}</color>");
        }

        // A missing preset is only reported. The target is still set, and ApplyDisplayWeights
        // skips keys the model lacks.
        if (_vrm?.Runtime?.Expression != null && !HasExpressionKey(_vrm.Runtime.Expression, nextKey))
        {
            Debug.LogWarning($"VrmExpressionController: モデルに {_activeKey} プリセットがありません。");
        }

        if (immediate)
        {
            SnapDisplayWeightsToTarget();
            StopFadeCoroutine();
        }
        else
        {
            RestartFadeCoroutine();
        }

        NotifyDisplayExpressionChanged();
    }

    private void FadeToNeutral(bool immediate)
    {
        _activeKey = ExpressionKey.Neutral;
        // Neutral's own target is zeroed too, so neutral here means every listed weight at 0, not
        // Neutral at 1.
        SetAllTargetWeightsToZero();

        if (immediate)
        {
            SnapDisplayWeightsToTarget();
            StopFadeCoroutine();
        }
        else
        {
            RestartFadeCoroutine();
        }

        NotifyDisplayExpressionChanged();
    }

    private bool CanRunCoroutines()
    {
        // Coroutines can only be started on an enabled behaviour on an active object in play mode.
        return Application.isPlaying && enabled && gameObject.activeInHierarchy;
    }

    private void RestartFadeCoroutine()
    {
        StopFadeCoroutine();
        if (!CanRunCoroutines())
        {
            // Without coroutines the targets are snapped and written straight to the model, since
            // LateUpdate may not run.
            SnapDisplayWeightsToTarget();
            ApplyDisplayWeights();
            return;
        }

        // Starting from the current display values keeps an interrupted fade smooth. If Happy
        // shows 0.4 and the new target is Sad, Happy eases from 0.4 to 0 while Sad rises from 0.
        CopyDisplayWeightsTo(_fadeStartWeights);
        _fadeCoroutine = StartCoroutine(FadeWeightCoroutine());
    }

    private void StopFadeCoroutine()
    {
        if (_fadeCoroutine == null)
            return;

        if (CanRunCoroutines())
            StopCoroutine(_fadeCoroutine);
        // The handle is cleared either way, so later checks treat no fade as running.
        _fadeCoroutine = null;
    }

    private IEnumerator FadeWeightCoroutine()
    {
        float duration = Mathf.Max(0.01f, blendDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            // Uses scaled deltaTime, unlike the real-time idle timer. With duration 0.6 and
            // elapsed 0.3, SmoothStep gives t = 0.5 and each weight sits halfway.
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));

            for (int i = 0; i < EmotionKeys.Length; i++)
            {
                _displayWeights[i] = Mathf.Lerp(_fadeStartWeights[i], _targetWeights[i], t);
            }

            yield return null;
        }

        // The snap makes the fade end exactly on the targets despite frame-time overshoot.
        SnapDisplayWeightsToTarget();
        _fadeCoroutine = null;
    }

    private IEnumerator HoldThenNeutralCoroutine(float holdSeconds)
    {
        // WaitForSeconds runs on scaled time.
        yield return new WaitForSeconds(holdSeconds);

        if (!_touchOverrideActive)
            FadeToNeutral(immediate: false);
    }

    private void ApplyDisplayWeights()
    {
        if (_vrm == null)
        {
            // This warning is logged only when logging is on and some weight is nonzero.
            if (logExpressionChanges && GetMaxDisplayWeight() > 0.001f)
                Debug.LogWarning("VrmExpressionController: VRM 未バインドのため表情を適用できません。");
            return;
        }

        var expr = _vrm.Runtime?.Expression;
        if (expr == null)
            return;

        for (int i = 0; i < EmotionKeys.Length; i++)
        {
            ExpressionKey key = EmotionKeys[i];
            // Only keys the model defines are written.
            if (HasExpressionKey(expr, key))
                expr.SetWeight(key, _displayWeights[i]);
        }
    }

    private static bool HasExpressionKey(Vrm10RuntimeExpression expr, ExpressionKey key)
    {
        // A key counts as present when the runtime's weight dictionary contains it.
        return expr.GetWeights().ContainsKey(key);
    }

    private void LogAvailableEmotionPresets()
    {
        if (_vrm?.Runtime?.Expression == null)
            return;

        var expr = _vrm.Runtime.Expression;
        var supported = new StringBuilder();
        var missing = new StringBuilder();

        foreach (ExpressionKey key in EmotionKeys)
        {
            if (HasExpressionKey(expr, key))
                supported.Append(key).Append(' ');
            else
                missing.Append(key).Append(' ');
        }

        // Missing presets are always warned about; the supported list is logged only when logging
        // is on.
        if (missing.Length > 0)
        {
            Debug.LogWarning($"VrmExpressionController: モデル【{_vrm.name}】に未対応の感情プリセット → {missing}");
        }

        if (logExpressionChanges && supported.Length > 0)
        {
            Debug.Log($"<color=cyan>VrmExpressionController: モデル【{_vrm.name}】の感情プリセット → {supported}</color>");
        }
    }

    private string GetDisplayExpressionName()
    {
        // Reported priority is touch, then pending, then active conversation, then a non-neutral
        // key whose target is still above 0.001, then "neutral".
        if (_touchOverrideActive)
            return ExpressionKeyToName(_touchKey);

        if (_hasPendingConversation)
            return ExpressionKeyToName(_pendingConversationKey);

        if (_conversationActive)
            return ExpressionKeyToName(_conversationKey);

        if (!_activeKey.Equals(ExpressionKey.Neutral) && GetTargetWeight(_activeKey) > 0.001f)
            return ExpressionKeyToName(_activeKey);

        return "neutral";
    }

    private void NotifyDisplayExpressionChanged()
    {
        string current = GetDisplayExpressionName();
        // Deduplicates so listeners hear each change of name only once.
        if (current == _lastNotifiedDisplayExpression)
            return;

        _lastNotifiedDisplayExpression = current;
        OnDisplayExpressionChanged?.Invoke(current);
    }

    private void ResetAllEmotionWeightsImmediate()
    {
        _activeKey = ExpressionKey.Neutral;
        ClearAllWeights();
        ApplyDisplayWeights();
        // Reset without invoking the event, so listeners are not told about the rebind.
        _lastNotifiedDisplayExpression = "neutral";
    }

    private static int GetEmotionIndex(ExpressionKey key)
    {
        for (int i = 0; i < EmotionKeys.Length; i++)
        {
            if (EmotionKeys[i].Equals(key))
                return i;
        }
        // -1 marks keys outside EmotionKeys, and every caller checks for it.
        return -1;
    }

    private float GetTargetWeight(ExpressionKey key)
    {
        int index = GetEmotionIndex(key);
        return index >= 0 ? _targetWeights[index] : 0f;
    }

    private void SetDisplayWeight(ExpressionKey key, float weight)
    {
        int index = GetEmotionIndex(key);
        if (index >= 0)
            _displayWeights[index] = weight;
    }

    private void SetTargetWeight(ExpressionKey key, float weight)
    {
        int index = GetEmotionIndex(key);
        if (index >= 0)
            _targetWeights[index] = weight;
    }

    private void SetAllTargetWeightsToZero()
    {
        System.Array.Clear(_targetWeights, 0, _targetWeights.Length);
    }

    private void ClearAllWeights()
    {
        System.Array.Clear(_displayWeights, 0, _displayWeights.Length);
        System.Array.Clear(_targetWeights, 0, _targetWeights.Length);
    }

    private void CopyDisplayWeightsTo(float[] destination)
    {
        System.Array.Copy(_displayWeights, destination, _displayWeights.Length);
    }

    private void SnapDisplayWeightsToTarget()
    {
        System.Array.Copy(_targetWeights, _displayWeights, _targetWeights.Length);
    }

    private float GetMaxDisplayWeight()
    {
        // Starting from 0 means negative weights never raise the result.
        float max = 0f;
        for (int i = 0; i < _displayWeights.Length; i++)
        {
            max = Mathf.Max(max, _displayWeights[i]);
        }
        return max;
    }
}
