/*
 * Drives a character's idle animation by finding a humanoid Animator among its children, wrapping
 * its controller in an AnimatorOverrideController, and playing randomly chosen clips from
 * Resources/Animations/Idle at random intervals. A monitor coroutine rescans for the Animator
 * every half second and reinitializes when it changes, while Update starts the random-play
 * coroutine once the scheduled time passes and nothing else is playing or interrupting. Idle and
 * touch clips are played by writing them into alternating A/B placeholder slots of the override
 * controller and fading to the matching state, with the placeholders written back afterwards.
 * Outside callers raise an interrupt, play touch or gesture clips through the public methods, poll
 * completion through the tracked state, then release the interrupt to resume idle playback.
 * LateUpdate pulls horizontal root-motion drift back toward zero each frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class IdleMotion : MonoBehaviour
{
    public const string IdleAnimationsFolderPath = "Assets/Resources/Animations/Idle";
    /// <summary>
    /// Resources.Load paths are relative to a Resources folder, so this path drops the
    /// Assets/Resources prefix that the folder path carries; LoadClip and EnsureAnimationSettings
    /// both build on it.
    /// </summary>
    public const string IdleAnimationsResourcePath = "Animations/Idle";
    public const string DefaultAnimatorControllerResourcePath = "AnimationController";
    /// <summary>
    /// Fallback state that ResolvePlayStateName uses when the controller lacks the A or B play
    /// state.
    /// </summary>
    public const string IdlePlayStateName = "IdleMotionPlay";
    /// <summary>
    /// The A and B states are used in turn, so consecutive idle clips fade between two distinct
    /// states instead of re-entering one.
    /// </summary>
    public const string IdlePlayStateNameA = "IdleMotionPlayA";
    public const string IdlePlayStateNameB = "IdleMotionPlayB";
    /// <summary>
    /// Touch clips get their own A/B pair, alternated by _useTouchPlayStateA independently of the
    /// idle pair.
    /// </summary>
    public const string TouchPlayStateNameA = "TouchMotionPlayA";
    public const string TouchPlayStateNameB = "TouchMotionPlayB";
    /// <summary>
    /// Names of the placeholder clips loaded as override keys for the touch states;
    /// IsTouchPlaySlotClipName keeps them out of the idle settings list and the random pool.
    /// </summary>
    public const string TouchPlaySlotAClipName = "TouchPlaySlotA";
    public const string TouchPlaySlotBClipName = "TouchPlaySlotB";
    /// <summary>
    /// Placeholder key for idle slot B; if this clip cannot be loaded, slot B reuses slot A's key.
    /// </summary>
    private const string OverridePlaceholderBClipName = "StandardIdle";
    /// <summary>
    /// Clips at or below this length count as poses: after playing they are held frozen until
    /// posePlayDurationSeconds have passed in total.
    /// </summary>
    private const float ShortClipThresholdSeconds = 1f;

    /// <summary>
    /// Inspector entry pairing a clip name with whether it may be picked at random;
    /// EnsureAnimationSettings rebuilds the list from Resources and RefreshEnabledClips turns it
    /// into loaded clips.
    /// </summary>
    [System.Serializable]
    public class IdleAnimationSetting
    {
        public string clipName;
        public bool enabled;
    }

    //思考中はモーションを停止する
    private bool _isInterrupted = false;

    /// <summary>
    /// Exact, case-sensitive comparison against the two touch slot clip names.
    /// </summary>
    public static bool IsTouchPlaySlotClipName(string clipName)
    {
        return clipName == TouchPlaySlotAClipName || clipName == TouchPlaySlotBClipName;
    }

    [Header("ランダムアニメーション")]
    [Tooltip("次の待機モーションまでの最短待ち時間（秒）")]
    public float minIntervalSeconds = 5f;
    [Tooltip("次の待機モーションまでの最長待ち時間（秒）")]
    public float maxIntervalSeconds = 5f;
    [Tooltip("アニメーション切り替え時のブレンド時間（秒）")]
    [Range(0.1f, 3f)]
    public float crossFadeDuration = 3f;
    [Tooltip("クリップ長が0.5秒以下のポーズ用アニメーションを保持する時間（秒）")]
    public float posePlayDurationSeconds = 3f;
    [Header("待機アニメーション")]
    [Tooltip("Resources/Animations/Idle 内のアニメーション。Inspector で有効/無効を切り替え")]
    public List<IdleAnimationSetting> idleAnimationSettings = new List<IdleAnimationSetting>();
    [Header("Animator Controller")]
    [Tooltip("未設定の場合は Resources/AnimationController を自動で使用します")]
    public RuntimeAnimatorController animatorController;
    [Header("基本の状態名")]
    [Tooltip("オンにすると各待機モーション再生後に基本の状態名へ戻す。オフの場合は待機モーションを連続再生する")]
    public bool returnToDefaultStateAfterIdle = false;
    [Tooltip("アニメーション終了後に戻すデフォルトのステート名（Idle フォルダー内のクリップ名と一致させる）")]
    public string defaultStateName = "StandingIdle";
    [Header("立ち位置補正（待機アニメ中）")]
    [Tooltip("Root Motion による水平ドリフトを、見えにくい速度で少しずつ 0 に戻します。")]
    [SerializeField] private bool nudgeStandingPositionDuringIdle = true;
    [Tooltip("1秒あたりに戻す最大距離（m/s）。フレームレートによらず一定の見た目にするため速度で制限します。")]
    [SerializeField] private float standingPositionNudgeMaxSpeed = 0.05f;
    [Tooltip("この距離以下の微小なズレは 0 にスナップします（m）。")]
    [SerializeField] private float standingPositionNudgeDeadzone = 0.0005f;
    [Header("デバッグ")]
    [Tooltip("待機アニメ開始時に「'クリップ名' を開始しました。」をコンソールへ出力する")]
    [SerializeField] private bool logIdleAnimationStart = false;

    /// <summary>
    /// Loaded clips eligible for random play, rebuilt by RefreshEnabledClips; the default clip and
    /// touch slot clips never enter it.
    /// </summary>
    private readonly List<AnimationClip> _enabledClips = new List<AnimationClip>();
    private Animator _animator;
    private float _nextAnimationTime;
    /// <summary>
    /// Idle slot for the next override write; flipped after each write, even when the play that
    /// follows fails.
    /// </summary>
    private bool _usePlayStateA = true;
    private bool _useTouchPlayStateA = true;
    /// <summary>
    /// True while the random loop is inside its clip sequence; Update starts no new loop while it
    /// is set.
    /// </summary>
    private bool _isCurrentAnimationPlaying;
    private AnimatorOverrideController _overrideController;
    /// <summary>
    /// Original clips used as keys into _overrideController; writing a clip under a key swaps it
    /// into every controller state that uses that key, and writing the key to itself restores it.
    /// </summary>
    private AnimationClip _idlePlayPlaceholderClipA;
    private AnimationClip _idlePlayPlaceholderClipB;
    private AnimationClip _touchPlayPlaceholderClipA;
    private AnimationClip _touchPlayPlaceholderClipB;
    private RuntimeAnimatorController _resolvedBaseController;
    /// <summary>
    /// Handle of the running random loop; while non-null Update starts no other, and the loop's
    /// finally block clears it.
    /// </summary>
    private Coroutine _randomPlayCoroutine;
    /// <summary>
    /// Handle of a delayed placeholder restore; override plays cancel it so it cannot overwrite a
    /// newly written clip.
    /// </summary>
    private Coroutine _restoreIdleOverrideAfterBlendCoroutine;
    /// <summary>
    /// Hash, name and start time of the state last started by a play or fade helper; a hash of 0
    /// means nothing is tracked.
    /// </summary>
    private int _trackedPlaybackStateHash;
    private string _trackedPlaybackStateName;
    private float _trackedClipPlayStartTime;
    /// <summary>
    /// Set at the end of Start so OnEnable restarts the monitor only on later enables, not on the
    /// first one that Start already covers.
    /// </summary>
    private bool _hasStarted;

    /// <summary>
    /// The override controller is assigned only at the end of a successful InitializeAnimator and
    /// cleared when the Animator disappears, so this stays false until initialization completes.
    /// </summary>
    public bool IsAnimatorReady =>
        _animator != null && _animator.isInitialized && _overrideController != null;

    public bool IsInterrupted => _isInterrupted;

    public bool IsIdleAnimationPlaying => _isCurrentAnimationPlaying;

    /// <summary>
    /// Base Layer の現在ステートの normalizedTime を返す。
    /// loop 可能クリップでは normalizedTime が 1 を超えてループするため、表示用の正確度は
    /// <see cref="HasCompletedTrackedClipCycleByTime"/> / <see cref="HasCompletedTrackedClipCycleByWallClock"/> を併用する。
    /// </summary>
    public float GetBaseLayerNormalizedTime()
    {
        if (_animator == null || !_animator.isInitialized)
        {
            return 0f;
        }

        // Layer 0 is the base layer; for a looping state the integer part counts completed passes,
        // e.g. 2.3 during the third pass.
        AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo(0);
        return state.normalizedTime;
    }

    /// <summary>デバッグ用: 現在の Base Layer クリップ名</summary>
    public string GetBaseLayerClipName()
    {
        if (_animator == null || !_animator.isInitialized)
        {
            return "(none)";
        }

        // Reads only the current state's first clip; during a transition the next state's clips
        // are not consulted.
        AnimatorClipInfo[] clips = _animator.GetCurrentAnimatorClipInfo(0);
        if (clips.Length > 0 && clips[0].clip != null)
        {
            return clips[0].clip.name;
        }

        return "(no clip)";
    }

    /// <summary>
    /// 追跡中のタッチアニメが終端付近まで再生されたか。
    /// 遷移先・遷移元どちらにも追跡中ステートがいる waiting-for-motion チェーンに対応する。
    /// </summary>
    public bool HasCompletedTrackedClipCycle()
    {
        // A hash of 0 is what ClearTrackedPlaybackState sets, so nothing tracked means not
        // complete.
        if (_animator == null || !_animator.isInitialized || _trackedPlaybackStateHash == 0)
        {
            return false;
        }

        AnimatorStateInfo current = _animator.GetCurrentAnimatorStateInfo(0);
        if (IsTrackedPlaybackStateComplete(current))
        {
            return true;
        }

        // During a transition the tracked state may be the one fading out or the one fading in, so
        // both sides are checked.
        if (_animator.IsInTransition(0))
        {
            AnimatorStateInfo next = _animator.GetNextAnimatorStateInfo(0);
            if (IsTrackedPlaybackStateComplete(next))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>タッチチェーン経過秒で 1 回分を判定（ループステートの normalizedTime 補正用）</summary>
    public bool HasCompletedTrackedClipCycleByTime(float elapsedSincePlayStart, float clipLength)
    {
        // Allows 1% slack: a 2 s clip counts as done at 1.98 s. A zero or negative length never
        // completes.
        return clipLength > 0f && elapsedSincePlayStart >= clipLength * 0.99f;
    }

    /// <summary>実時間（Time.time）でタッチ待機中のクリップ終了を判定（ループ見た目対策）</summary>
    public bool HasCompletedTrackedClipCycleByWallClock(float clipLength)
    {
        // _trackedClipPlayStartTime is reset by every TrackPlaybackState call, including the one
        // made when returning to the default state, so this measures from the latest tracked
        // start.
        return clipLength > 0f && Time.time - _trackedClipPlayStartTime >= clipLength * 0.99f;
    }

    /// <summary>
    /// タッチアニメを現在ポーズで固定。<see cref="ReturnToDefaultState"/> は呼ばない。
    /// </summary>
    public void FreezeTouchAnimation()
    {
        HoldTouchAnimationPose();
    }

    public void ReturnToDefaultStateFromTouch(float blendDuration)
    {
        if (_animator == null || !_animator.isInitialized)
        {
            return;
        }

        // Touch slots are written back before the fade starts here, unlike the coroutine variant,
        // which restores only after the blend and transition end.
        RestoreTouchOverridePlaceholders();
        // Speed may still be 0 from HoldTouchAnimationPose; a frozen Animator would not advance
        // the fade.
        ResumeAnimatorSpeed();
        CrossFadeToDefaultState(blendDuration);
    }

    public void SnapToDefaultStateAtStart()
    {
        if (_animator == null || !_animator.isInitialized)
        {
            return;
        }
    
        // Tracking is cleared, then TryPlayStateInstant tracks the default state again if it
        // exists.
        ClearTrackedPlaybackState();
        string defaultState = ResolveDefaultStateName();
        if (!TryPlayStateInstant(defaultState))
        {
            Debug.LogWarning($"IdleMotion: デフォルトステート '{defaultState}' が Animator に存在しません。");
        }
    
        // Update(0) applies the instant play at once, so the pose shows the default state's first
        // frame this frame.
        _animator.Update(0f);
        ResumeAnimatorSpeed();
    }

    /// <summary>
    /// Fades to the default state, waits the blend time plus up to 30 more frames while layer 0 is
    /// still in transition, and only then restores the touch placeholders, so the touch clip stays
    /// in its slot for the whole fade.
    /// </summary>
    public IEnumerator CrossfadeToDefaultStateAtStartAfterTouchCoroutine(float blendDuration)
    {
        ResumeAnimatorSpeed();
        float t = Mathf.Max(0f, blendDuration);
        ReturnToDefaultState(t);
        if (t > 0f)
        {
            yield return new WaitForSeconds(t);
        }
        // The 30-frame cap ends the wait even if a transition is still running.
        for (int i = 0; i < 30 && _animator != null && _animator.IsInTransition(0); i++)
        {
            yield return null;
        }
    
        RestoreTouchOverridePlaceholders();
    }

    private void Start()
    {
        // Settings must be rebuilt before RefreshEnabledClips reads them; the first idle clip is
        // scheduled one random interval after start.
        EnsureAnimationSettings();
        RefreshEnabledClips();
        _nextAnimationTime = Time.time + GetRandomInterval();
        StartCoroutine(MonitorAnimatorLifecycleLoop());
        _hasStarted = true;
    }

    /// <summary>
    /// Deactivating the GameObject stops its coroutines, so reactivation restarts the monitor here;
    /// before Start has run, Start starts it instead.
    /// </summary>
    private void OnEnable()
    {
        if (_hasStarted)
        {
            StartCoroutine(MonitorAnimatorLifecycleLoop());
        }
    }

    /// <summary>
    /// Polls every 0.5 s: a different Animator triggers a fresh initialization, and a vanished one
    /// clears _animator and _overrideController so Update idles and IsAnimatorReady is false until
    /// another appears. The loop runs until its coroutine is stopped.
    /// </summary>
    private IEnumerator MonitorAnimatorLifecycleLoop()
    {
        while (true)
        {
            Animator target = FindTargetAnimator();

            if (target != null && _animator != target)
            {
                _animator = target;
                Debug.Log("IdleMotion: 新しいAnimator【" + _animator.name + "】を検知。モーション再生を初期化します。");
                // Initialization runs as its own coroutine so this loop keeps polling while it
                // waits for renderers.
                StartCoroutine(InitializeAfterAnimatorReady());
            }
            else if (target == null && _animator != null)
            {
                _animator = null;
                _overrideController = null;
                Debug.Log("IdleMotion: Animator の消失を検知。待機モードに入ります。");
            }

            yield return new WaitForSeconds(0.5f);
        }
    }

    private void Update()
    {
        // Each guard keeps a second loop from starting; a finished loop sets _nextAnimationTime
        // itself.
        if (_animator == null || _isInterrupted || _isCurrentAnimationPlaying || _randomPlayCoroutine != null)
        {
            return;
        }

        if (Time.time >= _nextAnimationTime)
        {
            _randomPlayCoroutine = StartCoroutine(PlayRandomAndReturnLoop());
        }
    }

    /// <summary>
    /// Runs after animation each frame, so the nudge corrects the position root motion has just
    /// written.
    /// </summary>
    private void LateUpdate()
    {
        if (_animator == null || !_animator.isInitialized)
        {
            return;
        }

        NudgeStandingPositionIfConfigured();
    }

    /// <summary>
    /// Stops only the loop and clears the playing flag, leaving Animator speed as it is, possibly 0
    /// from a pose hold; StopRandomPlayCoroutine also sets speed back to 1.
    /// </summary>
    private void StopRandomPlayCoroutineOnly()
    {
        if (_randomPlayCoroutine != null)
        {
            StopCoroutine(_randomPlayCoroutine);
            _randomPlayCoroutine = null;
        }

        _isCurrentAnimationPlaying = false;
    }

    private void StopRandomPlayCoroutine()
    {
        StopRandomPlayCoroutineOnly();
        ResumeAnimatorSpeed();
    }

    /// <summary>
    /// Plays random idle clips one after another until an interrupt, a failed play, or, with
    /// returnToDefaultStateAfterIdle, the first finished clip ends the run, then schedules the next
    /// run. initialSettleFrames delays the start by that many frames and aborts on interrupt;
    /// firstBlendDurationOverride replaces crossFadeDuration for the first clip only.
    /// </summary>
    private IEnumerator PlayRandomAndReturnLoop(
        int initialSettleFrames = 0, float? firstBlendDurationOverride = null)
    {
        for (int i = 0; i < initialSettleFrames; i++)
        {
            if (_isInterrupted)
            {
                yield break;
            }

            yield return null;
        }

        try
        {
            if (_animator == null)
            {
                yield break;
            }

            // With no enabled clips it warns and reschedules, so the warning repeats once per
            // interval.
            if (_enabledClips.Count == 0)
            {
                Debug.LogWarning("IdleMotion: 有効な待機アニメーションがありません。Inspector で選択してください。");
                _nextAnimationTime = Time.time + GetRandomInterval();
                yield break;
            }

            _isCurrentAnimationPlaying = true;
            AnimationClip previousClip = null;
            bool isFirstClip = true;

            while (true)
            {
                // Passing the previous clip avoids the same clip twice in a row when more than one
                // is enabled.
                AnimationClip clip = PickRandomIdleClip(previousClip);
                previousClip = clip;
                float transitionDuration = (isFirstClip && firstBlendDurationOverride.HasValue)
                    ? Mathf.Max(0f, firstBlendDurationOverride.Value)
                    : crossFadeDuration;
                isFirstClip = false;
                // A controller state named after the clip wins; only when none exists is the clip
                // written into an idle override slot.
                bool played = TryCrossFadeToState(clip.name, transitionDuration);

                if (!played)
                {
                    played = TryCrossFadeWithOverride(clip, transitionDuration);
                }

                // A clip that cannot be played ends the whole run; after one frame the code below
                // reschedules as usual.
                if (!played)
                {
                    Debug.LogWarning($"IdleMotion: '{clip.name}' を再生できませんでした。Animator Controller に反映してください。");
                    yield return null;
                    break;
                }

                if (logIdleAnimationStart)
                {
                    Debug.Log($"IdleMotion: '{clip.name}' を開始しました。");
                }

                float clipLength = Mathf.Max(0f, clip.length);
                // With posePlayDurationSeconds 3: a 0.4 s clip gets 2.6 s of extra hold, a 1 s
                // clip 2 s, and a 1.5 s clip none.
                float extraHoldDuration = clip.length <= ShortClipThresholdSeconds
                    ? Mathf.Max(0f, posePlayDurationSeconds - clipLength)
                    : 0f;

                // The wait is the larger of blend and clip length: with a 3 s blend, a 4 s clip
                // waits 3 + 1 = 4 s and a 2 s clip waits 3 + 0 = 3 s.
                yield return WaitWithStandingPositionNudge(transitionDuration + Mathf.Max(0f, clipLength - transitionDuration));

                if (_isInterrupted)
                {
                    break;
                }

                // Speed 0 freezes the pose for the extra hold; the interrupted, return-to-default
                // and continue paths below each set it back to 1.
                if (_animator != null)
                {
                    _animator.speed = 0f;
                }

                if (extraHoldDuration > 0f)
                {
                    yield return WaitWithStandingPositionNudge(extraHoldDuration);
                }

                if (_isInterrupted)
                {
                    ResumeAnimatorSpeed();
                    break;
                }

                // In this mode one clip plays per run: the loop fades to the default state, waits
                // the full crossFadeDuration, then ends.
                if (returnToDefaultStateAfterIdle)
                {
                    if (_animator == null)
                    {
                        break;
                    }

                    ResumeAnimatorSpeed();
                    ReturnToDefaultState(crossFadeDuration);
                    yield return new WaitForSeconds(crossFadeDuration);
                    break;
                }

                // 短いポーズクリップ後は速度停止のまま終わると、_isCurrentAnimationPlaying によるループが
                // 再開されず再生がスタックするため、継続再生時は必ず元の速度を戻す。
                if (_animator != null)
                {
                    ResumeAnimatorSpeed();
                }
            }

            // Reached after every break, so each finished run clears the flag and schedules the
            // next run one random interval later.
            _isCurrentAnimationPlaying = false;
            _nextAnimationTime = Time.time + GetRandomInterval();
        }
        finally
        {
            // Clearing the handle in finally also covers the early yield-break exits, letting
            // Update start a new loop afterwards.
            _randomPlayCoroutine = null;
        }
    }

    /// <summary>
    /// Waits about duration seconds by summing frame deltas and ends early once an interrupt is
    /// raised; the position nudge itself runs in LateUpdate. A zero or negative duration returns
    /// without waiting a frame.
    /// </summary>
    private IEnumerator WaitWithStandingPositionNudge(float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (_isInterrupted)
            {
                yield break;
            }

            elapsed += Time.deltaTime;
            yield return null;
        }
    }

    private void NudgeStandingPositionIfConfigured()
    {
        if (!nudgeStandingPositionDuringIdle)
        {
            return;
        }

        NudgeHorizontalStandingPositionTowardsZero(
            standingPositionNudgeMaxSpeed, standingPositionNudgeDeadzone);
    }

    private void EnsureRootMotionEnabled()
    {
        if (_animator != null)
        {
            _animator.applyRootMotion = true;
        }
    }

    /// <summary>
    /// 1 クリップだけ再生する。Idle ループ・ポーズ保持・短いポーズ中の待機モーションを行わない（ジェスチャー用）。
    /// 呼び出し側が終了を監視し、<see cref="FinishExternalClipPlayback"/> で Idle へ戻す。
    /// </summary>
    public bool PlayClipOnce(AnimationClip clip, float blendDuration)
    {
        if (!IsAnimatorReady || clip == null)
        {
            return false;
        }

        if (TryCrossFadeWithOverride(clip, blendDuration))
        {
            return true;
        }

        return TryCrossFadeToState(clip.name, blendDuration);
    }

    /// <summary>
    /// タッチアニメ 1 本をタッチ用スロットで即時再生する。スロットが使えない場合はクリップ名のステートを再生する。
    /// </summary>
    public bool PlayTouchClipSingle(AnimationClip clip)
    {
        if (!IsAnimatorReady || clip == null)
        {
            return false;
        }

        // A held touch pose leaves speed at 0, so it is resumed before the instant play.
        ResumeAnimatorSpeed();

        if (TryPlayTouchWithOverrideInstant(clip))
        {
            return true;
        }

        return TryPlayStateInstant(clip.name);
    }

    /// <param name="continueChain">直前のタッチが指定クリップへ遷移した直後（遷移完了を待たず即再生）</param>
    public bool PlayTouchClipOnce(AnimationClip clip, float blendDuration, bool continueChain)
    {
        if (!IsAnimatorReady || clip == null)
        {
            return false;
        }

        if (continueChain)
        {
            if (TryPlayTouchWithOverrideInstant(clip))
            {
                return true;
            }

            return TryPlayStateInstant(clip.name);
        }

        if (TryCrossFadeWithTouchOverride(clip, blendDuration))
        {
            return true;
        }

        if (TryCrossFadeToState(clip.name, blendDuration))
        {
            return true;
        }

        LogTouchClipPlayFailure(clip);
        return false;
    }

    /// <summary>
    /// Reports the first missing prerequisite it finds: placeholder clips first, then the touch
    /// states in layer 0, otherwise a generic message.
    /// </summary>
    private void LogTouchClipPlayFailure(AnimationClip clip)
    {
        string clipName = clip != null ? clip.name : "(null)";
        if (_touchPlayPlaceholderClipA == null || _touchPlayPlaceholderClipB == null)
        {
            Debug.LogWarning(
                $"IdleMotion: タッチアニメ '{clipName}' を再生できません。'{TouchPlaySlotAClipName}' / '{TouchPlaySlotBClipName}' が Resources にありません。",
                this);
            return;
        }

        bool hasTouchStateA = _animator != null &&
            _animator.HasState(0, Animator.StringToHash(TouchPlayStateNameA));
        bool hasTouchStateB = _animator != null &&
            _animator.HasState(0, Animator.StringToHash(TouchPlayStateNameB));
        if (!hasTouchStateA && !hasTouchStateB)
        {
            Debug.LogWarning(
                $"IdleMotion: タッチアニメ '{clipName}' を再生できません。Animator Controller に 'TouchMotionPlayA' / 'TouchMotionPlayB' がありません。IdleMotion Inspector の 「Animator Controller に反映」を実行してください。",
                this);
            return;
        }

        Debug.LogWarning($"IdleMotion: タッチアニメ '{clipName}' を再生できませんでした。", this);
    }

    /// <summary>Idle へクロスフェードし、ブレンド完了後に待機用オーバーライドを元に戻す</summary>
    public void FinishExternalClipPlayback(float blendDuration)
    {
        if (_animator == null || !_animator.isInitialized)
        {
            return;
        }

        ResumeAnimatorSpeed();
        CrossFadeToDefaultState(blendDuration);
        // Restoring waits for the blend time so the override stays in place while the outgoing
        // state fades; a later idle override play cancels this pending restore.
        ScheduleRestoreIdleOverridePlaceholders(blendDuration);
    }

    public void ReturnToDefaultState(float blendDuration)
    {
        CrossFadeToDefaultState(blendDuration);
    }

    /// <summary>Idle へクロスフェードし、状態遷移が落ち着いてからデフォルトステートの頭に合わせる。</summary>
    public IEnumerator CrossfadeToDefaultStateAtStartCoroutine(float blendDuration)
    {
        ResumeAnimatorSpeed();
        float t = Mathf.Max(0f, blendDuration);
        ReturnToDefaultState(t);
        if (t > 0f)
        {
            yield return new WaitForSeconds(t);
        }

        for (int i = 0; i < 30 && _animator != null && _animator.IsInTransition(0); i++)
        {
            yield return null;
        }

        // Replays the default state from its first frame once the transition has ended or 30
        // frames have passed.
        SnapToDefaultStateAtStart();
    }

    /// <summary>
    /// Polls each frame for up to 600 frames, about 10 s at 60 fps; a timeout only warns, so
    /// IsAnimatorReady is still false afterwards.
    /// </summary>
    public IEnumerator WaitForAnimatorReadyCoroutine()
    {
        int maxFrames = 600;
        for (int i = 0; i < maxFrames; i++)
        {
            if (IsAnimatorReady)
            {
                yield break;
            }
            yield return null;
        }

        Debug.LogWarning("IdleMotion: Animator の準備待機がタイムアウトしました。");
    }

    /// <summary>
    /// Returns as soon as layer 0 leaves its transition, after maxFrames frames, or at once when
    /// there is no Animator.
    /// </summary>
    public IEnumerator WaitForBaseLayerTransitionEndCoroutine(int maxFrames = 30)
    {
        for (int i = 0; i < maxFrames && _animator != null && _animator.IsInTransition(0); i++)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Writes the clip into the touch slot chosen by _useTouchPlayStateA, flips the choice, and
    /// fades to the slot's state. The flip happens before the fade, so a failed fade still moves
    /// the next touch to the other slot.
    /// </summary>
    private bool TryCrossFadeWithTouchOverride(AnimationClip clip, float blendDuration)
    {
        if (_overrideController == null ||
            _touchPlayPlaceholderClipA == null ||
            _touchPlayPlaceholderClipB == null)
        {
            return false;
        }

        string stateName;
        if (_useTouchPlayStateA)
        {
            _overrideController[_touchPlayPlaceholderClipA] = clip;
            stateName = ResolveTouchPlayStateName(TouchPlayStateNameA);
        }
        else
        {
            _overrideController[_touchPlayPlaceholderClipB] = clip;
            stateName = ResolveTouchPlayStateName(TouchPlayStateNameB);
        }

        _useTouchPlayStateA = !_useTouchPlayStateA;
        if (!TryCrossFadeToState(stateName, blendDuration))
        {
            return false;
        }

        TrackPlaybackState(stateName);
        // Update(0) applies the fade at once, so state queries made this frame already see the new
        // transition.
        _animator.Update(0f);
        return true;
    }

    /// <summary>
    /// Same slot handling as the fade version, but forces speed to 1 and starts the state at time 0
    /// with no blend.
    /// </summary>
    private bool TryPlayTouchWithOverrideInstant(AnimationClip clip)
    {
        if (_overrideController == null ||
            _touchPlayPlaceholderClipA == null ||
            _touchPlayPlaceholderClipB == null)
        {
            return false;
        }

        string stateName;
        if (_useTouchPlayStateA)
        {
            _overrideController[_touchPlayPlaceholderClipA] = clip;
            stateName = ResolveTouchPlayStateName(TouchPlayStateNameA);
        }
        else
        {
            _overrideController[_touchPlayPlaceholderClipB] = clip;
            stateName = ResolveTouchPlayStateName(TouchPlayStateNameB);
        }

        _useTouchPlayStateA = !_useTouchPlayStateA;
        if (_animator != null)
        {
            _animator.speed = 1f;
        }

        if (!TryPlayStateInstant(stateName))
        {
            return false;
        }

        TrackPlaybackState(stateName);
        _animator.Update(0f);
        return true;
    }

    private bool TryCrossFadeWithOverride(AnimationClip clip, float blendDuration)
    {
        if (_overrideController == null ||
            _idlePlayPlaceholderClipA == null ||
            _idlePlayPlaceholderClipB == null)
        {
            return false;
        }

        // A pending delayed restore would otherwise write the placeholder back over this clip when
        // its timer fires, mid-play.
        CancelPendingIdleOverrideRestore();

        string stateName;
        if (_usePlayStateA)
        {
            _overrideController[_idlePlayPlaceholderClipA] = clip;
            stateName = ResolvePlayStateName(IdlePlayStateNameA);
        }
        else
        {
            _overrideController[_idlePlayPlaceholderClipB] = clip;
            stateName = ResolvePlayStateName(IdlePlayStateNameB);
        }

        _usePlayStateA = !_usePlayStateA;
        if (!TryCrossFadeToState(stateName, blendDuration))
        {
            return false;
        }

        TrackPlaybackState(stateName);
        _animator.Update(0f);
        return true;
    }

    /// <summary>待機用スロットでクリップを第 0 コマから即再生する</summary>
    private bool TryPlayWithOverrideInstant(AnimationClip clip)
    {
        if (_overrideController == null ||
            _idlePlayPlaceholderClipA == null ||
            _idlePlayPlaceholderClipB == null)
        {
            return false;
        }

        CancelPendingIdleOverrideRestore();

        string stateName;
        if (_usePlayStateA)
        {
            _overrideController[_idlePlayPlaceholderClipA] = clip;
            stateName = ResolvePlayStateName(IdlePlayStateNameA);
        }
        else
        {
            _overrideController[_idlePlayPlaceholderClipB] = clip;
            stateName = ResolvePlayStateName(IdlePlayStateNameB);
        }

        _usePlayStateA = !_usePlayStateA;
        if (_animator != null)
        {
            _animator.speed = 1f;
        }

        if (!TryPlayStateInstant(stateName))
        {
            return false;
        }

        TrackPlaybackState(stateName);
        _animator.Update(0f);
        return true;
    }

    /// <summary>
    /// HasState guards the play, so a missing state returns false and nothing is tracked;
    /// PlayInFixedTime with 0 starts the state from its beginning.
    /// </summary>
    private bool TryPlayStateInstant(string stateName)
    {
        if (_animator == null || !_animator.isInitialized)
        {
            return false;
        }

        int hash = Animator.StringToHash(stateName);
        if (!_animator.HasState(0, hash))
        {
            return false;
        }

        _animator.PlayInFixedTime(stateName, 0, 0f);
        TrackPlaybackState(stateName);
        return true;
    }

    private void TrackPlaybackState(string stateName)
    {
        _trackedPlaybackStateName = stateName;
        _trackedPlaybackStateHash = Animator.StringToHash(stateName);
        _trackedClipPlayStartTime = Time.time;
    }

    private void ClearTrackedPlaybackState()
    {
        _trackedPlaybackStateName = null;
        _trackedPlaybackStateHash = 0;
        _trackedClipPlayStartTime = 0f;
    }

    /// <summary>
    /// Matches by short name hash, which is what StringToHash of a bare state name yields; 0.99
    /// allows for the last frame falling just short of 1.
    /// </summary>
    private bool IsTrackedPlaybackStateComplete(AnimatorStateInfo state)
    {
        return state.shortNameHash == _trackedPlaybackStateHash && state.normalizedTime >= 0.99f;
    }

    /// <summary>
    /// Falls back from the A/B state to IdleMotionPlay when the slot state is missing; if neither
    /// exists the preferred name is returned and the following play fails its HasState check.
    /// </summary>
    private string ResolvePlayStateName(string preferredName)
    {
        if (_animator != null && _animator.HasState(0, Animator.StringToHash(preferredName)))
        {
            return preferredName;
        }

        if (preferredName != IdlePlayStateName &&
            _animator != null &&
            _animator.HasState(0, Animator.StringToHash(IdlePlayStateName)))
        {
            return IdlePlayStateName;
        }

        return preferredName;
    }

    /// <summary>
    /// Falls back to the other touch state when only one exists, e.g. a controller with just
    /// TouchMotionPlayB plays every touch clip there.
    /// </summary>
    private string ResolveTouchPlayStateName(string preferredName)
    {
        if (_animator != null && _animator.HasState(0, Animator.StringToHash(preferredName)))
        {
            return preferredName;
        }

        if (preferredName == TouchPlayStateNameA &&
            _animator != null &&
            _animator.HasState(0, Animator.StringToHash(TouchPlayStateNameB)))
        {
            return TouchPlayStateNameB;
        }

        if (preferredName == TouchPlayStateNameB &&
            _animator != null &&
            _animator.HasState(0, Animator.StringToHash(TouchPlayStateNameA)))
        {
            return TouchPlayStateNameA;
        }

        return preferredName;
    }

    private bool TryCrossFadeToState(string stateName, float blendDuration)
    {
        if (_animator == null || !_animator.isInitialized)
        {
            return false;
        }

        int stateHash = Animator.StringToHash(stateName);
        if (!_animator.HasState(0, stateHash))
        {
            return false;
        }

        // Fixed-time fade that starts the target at time 0; the state is then tracked for
        // completion checks.
        _animator.CrossFadeInFixedTime(stateName, blendDuration, 0, 0f);
        TrackPlaybackState(stateName);
        return true;
    }

    /// <summary>
    /// Waits up to 30 frames for an enabled, active SkinnedMeshRenderer under the Animator, then
    /// proceeds even if none appears. It aborts if the Animator vanished meanwhile; otherwise it
    /// initializes, reloads clips, refreshes lip sync and reschedules the first random clip.
    /// </summary>
    private IEnumerator InitializeAfterAnimatorReady()
    {
        // 有効なメッシュが現れるまでフレームを進める（最大 30 フレーム）。
        for (int frame = 0; frame < 30 && _animator != null; frame++)
        {
            SkinnedMeshRenderer[] renderers = _animator.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            bool hasActiveRenderer = false;
            foreach (SkinnedMeshRenderer smr in renderers)
            {
                if (smr != null && smr.enabled && smr.gameObject.activeInHierarchy)
                {
                    hasActiveRenderer = true;
                    break;
                }
            }

            if (hasActiveRenderer)
            {
                break;
            }

            yield return null;
        }

        if (_animator == null)
        {
            yield break;
        }

        InitializeAnimator();
        RefreshEnabledClips();
        NotifyLipSyncSetupIfAvailable();
        _isCurrentAnimationPlaying = false;
        _nextAnimationTime = Time.time + GetRandomInterval();
    }

    /// <summary>Idle 初期化後にリップシンクの設定を現在のモデルで更新する</summary>
    private void NotifyLipSyncSetupIfAvailable()
    {
        // Refreshes lip sync only when an instance of LiveVoiceLipSyncSetup exists; with none,
        // initialization goes on without it.
        if (LiveVoiceLipSyncSetup.Instance != null)
        {
            LiveVoiceLipSyncSetup.Instance.RefreshLipSyncForCurrentModel();
        }
    }

    /// <summary>
    /// Builds a fresh override controller on the resolved base controller each time an Animator is
    /// found. Override entries are keyed by original clip, so the placeholders loaded here only
    /// take effect if they are the very clips the base controller's slot states use.
    /// </summary>
    private void InitializeAnimator()
    {
        if (_animator == null)
        {
            return;
        }

        _resolvedBaseController = ResolveAnimatorController();
        // Stopping here leaves _overrideController unset, so IsAnimatorReady stays false.
        if (_resolvedBaseController == null)
        {
            Debug.LogError("IdleMotion: Animator Controller が見つかりません。Inspector で設定するか、Resources/AnimationController.controller を配置してください。");
            return;
        }

        // Slot A's key is the default idle clip, so writing slot A changes any state that uses
        // that clip until RestoreIdleOverridePlaceholders writes it back.
        _idlePlayPlaceholderClipA = LoadClip(defaultStateName);
        if (_idlePlayPlaceholderClipA == null && defaultStateName == "STANDING_IDLE")
        {
            _idlePlayPlaceholderClipA = LoadClip("StandingIdle");
        }

        _idlePlayPlaceholderClipB = LoadClip(OverridePlaceholderBClipName);
        if (_idlePlayPlaceholderClipB == null)
        {
            _idlePlayPlaceholderClipB = _idlePlayPlaceholderClipA;
        }

        _touchPlayPlaceholderClipA = LoadClip(TouchPlaySlotAClipName);
        _touchPlayPlaceholderClipB = LoadClip(TouchPlaySlotBClipName);
        if (_touchPlayPlaceholderClipA == null)
        {
            Debug.LogWarning(
                $"IdleMotion: '{TouchPlaySlotAClipName}' が見つかりません。Animator Controller 同期を実行してください。");
        }
        if (_touchPlayPlaceholderClipB == null)
        {
            _touchPlayPlaceholderClipB = _touchPlayPlaceholderClipA;
        }

        // Root motion is enabled and the override controller assigned before the first Update(0)
        // and fade below.
        _overrideController = new AnimatorOverrideController(_resolvedBaseController);
        EnsureRootMotionEnabled();
        _animator.runtimeAnimatorController = _overrideController;

        // 起動直後はステートマシンの初期遷移が未完了で、親の PlayAnimation だけだと待機が再生されないことがある
        _animator.Update(0f);

        // 初期化直後は 0.25s クロスフェードで Idle を立ち上げる
        CrossFadeToDefaultState(Mathf.Min(crossFadeDuration, 0.25f));
    }

    /// <summary>Root Motion の水平成分を 0 にリセットする（行ごと移動を防ぐ）</summary>
    public void ResetHorizontalStandingPosition()
    {
        if (_animator == null)
        {
            return;
        }

        Transform t = _animator.transform;
        // Only X and Z are zeroed; Y is kept so vertical offsets survive.
        t.localPosition = new Vector3(0f, t.localPosition.y, 0f);
    }

    /// <summary>
    /// 水平方向（X/Z）の Animator localPosition を毎秒 <paramref name="maxSpeedMetersPerSecond"/> 以内で 0 に寄せる。
    /// Mathf.Lerp だと残りが無限に半減して「ステップ状」に見えるため、等速（<see cref="Mathf.MoveTowards"/>）で近づける。
    /// </summary>
    public void NudgeHorizontalStandingPositionTowardsZero(float maxSpeedMetersPerSecond, float deadzoneMeters = 0.0005f)
    {
        if (_animator == null)
        {
            return;
        }

        float speed = Mathf.Max(0f, maxSpeedMetersPerSecond);
        if (speed <= 0f)
        {
            return;
        }

        Transform t = _animator.transform;
        Vector3 lp = t.localPosition;
        float x = Mathf.Abs(lp.x) <= deadzoneMeters ? 0f : lp.x;
        float z = Mathf.Abs(lp.z) <= deadzoneMeters ? 0f : lp.z;

        // Example: x = 0.02 m, speed 0.05 m/s at 50 fps gives a 0.001 m step per frame, reaching 0
        // after 0.4 s; an offset of 0.0004 m inside the default deadzone goes straight to 0.
        float maxStep = speed * Time.deltaTime;
        float nx = Mathf.MoveTowards(x, 0f, maxStep);
        float nz = Mathf.MoveTowards(z, 0f, maxStep);

        // Skips the write when nothing moved, leaving the transform untouched at rest.
        if (Mathf.Approximately(nx, lp.x) && Mathf.Approximately(nz, lp.z))
        {
            return;
        }

        t.localPosition = new Vector3(nx, lp.y, nz);
    }

    /// <summary>ジェスチャー再生前: ランダム Idle を止め Root Motion を有効化</summary>
    public void BeginControlledPlayback()
    {
        // Cancels any delayed idle restore so it cannot change slot clips during the gesture; the
        // interrupt flag keeps Update from restarting the loop until a release method clears it.
        CancelPendingIdleOverrideRestore();
        _isInterrupted = true;
        StopRandomPlayCoroutine();
        EnsureRootMotionEnabled();
    }

    public void SetApplyRootMotionEnabled(bool enabled)
    {
        if (_animator != null)
        {
            _animator.applyRootMotion = enabled;
        }
    }

    /// <summary>
    /// Unlike BeginControlledPlayback, it leaves a pending idle-override restore scheduled.
    /// </summary>
    public void BeginTouchControlledPlayback(bool continueChain = false)
    {
        _isInterrupted = true;
        StopRandomPlayCoroutine();
        EnsureRootMotionEnabled();

        // 連鎖時は再生速度を変更しない
        if (continueChain)
        {
            return;
        }

        ResumeAnimatorSpeed();
    }

    public void EnableTouchRootMotion()
    {
        EnsureRootMotionEnabled();
    }

    /// <summary>
    /// Speed 0 freezes the current frame; any call that resumes speed, such as
    /// ReleaseTouchControlledPlayback or starting a touch clip, unfreezes it.
    /// </summary>
    public void HoldTouchAnimationPose()
    {
        if (_animator != null)
        {
            _animator.speed = 0f;
        }
    }

    /// <summary>
    /// ジェスチャー等の PoseClip クロスフェード開始直前の準備。Root Motion を無効化する。
    /// </summary>
    /// <param name="holdCurrentPose">true: Animator.speed=0 でポーズ固定</param>
    public void PreparePoseClipCrossfade(bool holdCurrentPose)
    {
        if (_animator == null)
        {
            return;
        }

        if (holdCurrentPose)
        {
            _animator.speed = 0f;
        }

        // Root motion stays off until a later call such as ReleaseTouchControlledPlayback,
        // CompleteControlledPlaybackPositionRestore, BeginControlledPlayback or RequestInterrupt
        // turns it back on.
        _animator.applyRootMotion = false;
    }

    /// <summary>PreparePoseClipCrossfade 後の後処理。Animator の速度を元に戻す。</summary>
    public void BeginPoseClipCrossfadePlayback()
    {
        ResumeAnimatorSpeed();
    }

    public void EndTouchControlledPlayback()
    {
    }

    /// <summary>ジェスチャー再生の中断・終了時に Animator を解放する（タッチ解放と共通の後処理）</summary>
    public void ReleaseTouchControlledPlayback()
    {
        ResumeAnimatorSpeed();
        EnsureRootMotionEnabled();
    }

    public void AbortTouchControlledPlayback()
    {
    }

    private void ResumeAnimatorSpeed()
    {
        if (_animator != null)
        {
            _animator.speed = 1f;
        }
    }

    /// <summary>ポーズが終端に達した後に DefaultState へクロスフェード</summary>
    public void FinishControlledPlayback(float returnBlendDuration)
    {
        ReturnToDefaultState(returnBlendDuration);
    }

    /// <summary>待機復帰完了通知（Root Motion 補正などの取り残しは <see cref="LateUpdate"/> で継続）</summary>
    public void CompleteControlledPlaybackPositionRestore()
    {
        EnsureRootMotionEnabled();
    }

    /// <summary>
    /// Searches inactive children too. Prefers a valid humanoid Animator with a SkinnedMeshRenderer
    /// below it, then the first valid humanoid, then any child Animator; null when there is none.
    /// </summary>
    private Animator FindTargetAnimator()
    {
        Animator fallback = null;

        Animator[] animators = GetComponentsInChildren<Animator>(true);
        foreach (Animator a in animators)
        {
            if (a == null || a.avatar == null || !a.avatar.isValid || !a.avatar.isHuman)
            {
                continue;
            }

            if (a.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
            {
                return a;
            }

            if (fallback == null)
            {
                fallback = a;
            }
        }

        return fallback ?? GetComponentInChildren<Animator>(true);
    }

    /// <summary>
    /// Returns null when no clip of that name exists under Resources/Animations/Idle.
    /// </summary>
    private static AnimationClip LoadClip(string clipName)
    {
        return Resources.Load<AnimationClip>($"{IdleAnimationsResourcePath}/{clipName}");
    }

    private RuntimeAnimatorController ResolveAnimatorController()
    {
        // The Inspector field wins over the Resources controller.
        if (animatorController != null)
        {
            return animatorController;
        }

        return Resources.Load<RuntimeAnimatorController>(DefaultAnimatorControllerResourcePath);
    }

    /// <summary>
    /// Example: min 5 and max 3 raise max to 5, giving exactly 5 s; min -2 and max 4 give a value
    /// in 0 to 4 s.
    /// </summary>
    private float GetRandomInterval()
    {
        float min = Mathf.Max(0f, minIntervalSeconds);
        float max = Mathf.Max(min, maxIntervalSeconds);
        return Random.Range(min, max);
    }

    /// <summary>
    /// Returns null for an empty pool and the only clip for a pool of one; otherwise picks
    /// uniformly among clips other than excludeClip, falling back to the whole pool if every entry
    /// equals it.
    /// </summary>
    private AnimationClip PickRandomIdleClip(AnimationClip excludeClip)
    {
        if (_enabledClips.Count == 0)
        {
            return null;
        }

        if (_enabledClips.Count == 1)
        {
            return _enabledClips[0];
        }

        if (excludeClip == null)
        {
            return _enabledClips[Random.Range(0, _enabledClips.Count)];
        }

        List<AnimationClip> candidates = _enabledClips.Where(clip => clip != excludeClip).ToList();
        if (candidates.Count == 0)
        {
            return _enabledClips[Random.Range(0, _enabledClips.Count)];
        }

        return candidates[Random.Range(0, candidates.Count)];
    }

    private float GetClipPlayDuration(AnimationClip clip)
    {
        if (clip.length <= ShortClipThresholdSeconds)
        {
            return Mathf.Max(0f, posePlayDurationSeconds);
        }

        return clip.length;
    }

    /// <summary>
    /// Writing each placeholder back to itself takes the touch clip out of its slot.
    /// </summary>
    private void RestoreTouchOverridePlaceholders()
    {
        if (_overrideController == null)
        {
            return;
        }

        if (_touchPlayPlaceholderClipA != null)
        {
            _overrideController[_touchPlayPlaceholderClipA] = _touchPlayPlaceholderClipA;
        }

        if (_touchPlayPlaceholderClipB != null)
        {
            _overrideController[_touchPlayPlaceholderClipB] = _touchPlayPlaceholderClipB;
        }
    }

    /// <summary>
    /// Writing each placeholder back to itself takes any idle or gesture clip out of its slot.
    /// </summary>
    private void RestoreIdleOverridePlaceholders()
    {
        if (_overrideController == null)
        {
            return;
        }

        if (_idlePlayPlaceholderClipA != null)
        {
            _overrideController[_idlePlayPlaceholderClipA] = _idlePlayPlaceholderClipA;
        }

        if (_idlePlayPlaceholderClipB != null)
        {
            _overrideController[_idlePlayPlaceholderClipB] = _idlePlayPlaceholderClipB;
        }
    }

    /// <summary>
    /// A zero or negative blend restores at once; otherwise any earlier pending restore is replaced
    /// by one timed to this blend.
    /// </summary>
    private void ScheduleRestoreIdleOverridePlaceholders(float blendDuration)
    {
        CancelPendingIdleOverrideRestore();

        float delay = Mathf.Max(0f, blendDuration);
        if (delay <= 0f)
        {
            RestoreIdleOverridePlaceholders();
            return;
        }

        _restoreIdleOverrideAfterBlendCoroutine = StartCoroutine(RestoreIdleOverrideAfterBlendCoroutine(delay));
    }

    private IEnumerator RestoreIdleOverrideAfterBlendCoroutine(float blendDuration)
    {
        yield return new WaitForSeconds(blendDuration);
        // The handle is cleared before restoring, so CancelPendingIdleOverrideRestore no longer
        // targets a finished coroutine.
        _restoreIdleOverrideAfterBlendCoroutine = null;
        RestoreIdleOverridePlaceholders();
    }

    private void CancelPendingIdleOverrideRestore()
    {
        if (_restoreIdleOverrideAfterBlendCoroutine == null)
        {
            return;
        }

        StopCoroutine(_restoreIdleOverrideAfterBlendCoroutine);
        _restoreIdleOverrideAfterBlendCoroutine = null;
    }

    private void CrossFadeToDefaultState(float blendDuration)
    {
        if (_animator == null || !_animator.isInitialized)
        {
            return;
        }

        // Tracking is cleared first, but a successful play re-tracks the default state, since the
        // play helpers track whatever they start.
        ClearTrackedPlaybackState();
        string defaultState = ResolveDefaultStateName();
        if (blendDuration <= 0f)
        {
            // クロスフェード中は同一ステートに戻れない（Animator）ため、即時はステートを上書き

            if (!TryPlayStateInstant(defaultState))
            {
                Debug.LogWarning($"IdleMotion: デフォルトステート '{defaultState}' が Animator に存在しません。");
            }
        }
        else if (!TryCrossFadeToState(defaultState, blendDuration))
        {
            Debug.LogWarning($"IdleMotion: デフォルトステート '{defaultState}' が Animator に存在しません。");
        }
        // Update(0) makes the change visible to state queries this frame.
        _animator.Update(0f);
    }

    private string ResolveDefaultStateName()
    {
        if (_animator == null)
        {
            return defaultStateName;
        }

        // Checks the name in layer 0 and maps "STANDING_IDLE" to "StandingIdle" when only the
        // latter exists; otherwise the configured name is returned and the caller's play fails.
        if (_animator.HasState(0, Animator.StringToHash(defaultStateName)))
        {
            return defaultStateName;
        }

        // リール表記 STANDING_IDLE → 内部アセット名 StandingIdle
        if (defaultStateName == "STANDING_IDLE" &&
            _animator.HasState(0, Animator.StringToHash("StandingIdle")))
        {
            return "StandingIdle";
        }

        return defaultStateName;
    }

    /// <summary>デフォルト Idle と同じクリップを抽選プールから除外する名前</summary>
    private string GetDefaultClipNameForExclusion()
    {
        // Loads the clip only to test that it exists, mirroring the state-name mapping for clip
        // assets.
        if (LoadClip(defaultStateName) != null)
        {
            return defaultStateName;
        }

        if (defaultStateName == "STANDING_IDLE" && LoadClip("StandingIdle") != null)
        {
            return "StandingIdle";
        }

        return defaultStateName;
    }

    /// <summary>
    /// Rebuilds the Inspector list so it names each clip in Resources/Animations/Idle once, sorted
    /// by name, without the touch slot clips. If some non-default entry was already enabled,
    /// earlier choices are kept and new clips start disabled; otherwise every clip but the default
    /// is enabled. With no clips found the list is left as it was.
    /// </summary>
    private void EnsureAnimationSettings()
    {
        AnimationClip[] loadedClips = Resources.LoadAll<AnimationClip>(IdleAnimationsResourcePath);
        if (loadedClips == null || loadedClips.Length == 0)
        {
            return;
        }

        if (idleAnimationSettings == null)
        {
            idleAnimationSettings = new List<IdleAnimationSetting>();
        }

        string defaultClipName = GetDefaultClipNameForExclusion();
        bool hasEnabledClips = idleAnimationSettings.Any(s => s != null && s.enabled && s.clipName != defaultClipName);
        // Duplicate names keep the flag of the last entry. Example: {Wave: on, Nod: off} plus a
        // new Sit clip gives Wave on, Nod off, Sit off.
        Dictionary<string, bool> existingSettings = idleAnimationSettings
            .Where(s => s != null && !string.IsNullOrEmpty(s.clipName))
            .GroupBy(s => s.clipName)
            .ToDictionary(g => g.Key, g => g.Last().enabled);

        idleAnimationSettings = loadedClips
            .Where(c => c != null && !IsTouchPlaySlotClipName(c.name))
            .Select(c => c.name)
            .Distinct()
            .OrderBy(name => name)
            .Select(name => new IdleAnimationSetting
            {
                clipName = name,
                enabled = hasEnabledClips
                    ? (existingSettings.TryGetValue(name, out bool enabled) && enabled)
                    : (name != defaultClipName)
            })
            .ToList();
    }

    /// <summary>
    /// Skips entries that are disabled, unnamed, the default clip or a touch slot; a name whose
    /// clip fails to load is warned about and left out.
    /// </summary>
    public void RefreshEnabledClips()
    {
        _enabledClips.Clear();

        string defaultClipName = GetDefaultClipNameForExclusion();
        foreach (IdleAnimationSetting setting in idleAnimationSettings)
        {
            if (setting == null || !setting.enabled || string.IsNullOrEmpty(setting.clipName))
            {
                continue;
            }

            // デフォルトの休息ステートはランダムアニメの候補から除外し、終了時の復帰用に残す
            if (setting.clipName == defaultClipName)
            {
                continue;
            }

            if (IsTouchPlaySlotClipName(setting.clipName))
            {
                continue;
            }

            AnimationClip clip = LoadClip(setting.clipName);
            if (clip != null)
            {
                _enabledClips.Add(clip);
            }
            else
            {
                Debug.LogWarning($"IdleMotion: Resources から '{setting.clipName}' を読み込めませんでした。");
            }
        }
    }

    public void RequestInterrupt()
    {
        _isInterrupted = true;
        StopRandomPlayCoroutine();
        EnsureRootMotionEnabled();

        if (_animator != null && _animator.isInitialized)
        {
            // Fades back to the default state with a blend of at most 0.3 s; the interrupt flag
            // then keeps the loop from restarting until a release method runs.
            float returnBlend = Mathf.Min(crossFadeDuration, 0.3f);
            CrossFadeToDefaultState(returnBlend);
        }
    }

    /// <summary>
    /// Unlike the other release methods, it waits a full random interval before the next idle clip
    /// and leaves Animator speed and override slots as they are.
    /// </summary>
    public void ReleaseInterrupt()
    {
        StopRandomPlayCoroutineOnly();
        _isInterrupted = false;
        _nextAnimationTime = Time.time + GetRandomInterval();
    }

    /// <summary>
    /// 割り込みを解除し、数フレーム待ってから待機ランダム再生を最初から開始する。
    /// </summary>
    public void ReleaseInterruptAndRestartIdleFromBeginning()
    {
        StopRandomPlayCoroutineOnly();
        _isInterrupted = false;
        _isCurrentAnimationPlaying = false;
        // With no enabled clips it returns early, and Update, seeing this time already reached,
        // then starts the loop, which warns and reschedules.
        _nextAnimationTime = Time.time;

        if (_animator == null || _enabledClips.Count == 0)
        {
            return;
        }

        if (_randomPlayCoroutine != null)
        {
            return;
        }

        // Two settle frames pass before the first clip is picked, and the run aborts if an
        // interrupt is raised during them.
        _randomPlayCoroutine = StartCoroutine(PlayRandomAndReturnLoop(initialSettleFrames: 2));
    }

    /// <summary>
    /// タッチ終了時専用。待機用オーバーライドを元に戻し、初回のみ
    /// <paramref name="firstBlendDuration"/> のブレンド時間で待機ランダム再生を開始する。
    /// </summary>
    public void ReleaseInterruptAndCrossfadeToIdleFromStandingIdle(float firstBlendDuration)
    {
        // Restores the idle slots and speed before starting the loop, whose first clip fades in
        // over firstBlendDuration, clamped at 0, instead of crossFadeDuration.
        CancelPendingIdleOverrideRestore();
        RestoreIdleOverridePlaceholders();
        ResumeAnimatorSpeed();

        StopRandomPlayCoroutineOnly();
        _isInterrupted = false;
        _isCurrentAnimationPlaying = false;
        _nextAnimationTime = Time.time;

        if (_animator == null || _enabledClips.Count == 0)
        {
            return;
        }

        if (_randomPlayCoroutine != null)
        {
            return;
        }

        _randomPlayCoroutine = StartCoroutine(
            PlayRandomAndReturnLoop(0, Mathf.Max(0f, firstBlendDuration)));
    }
}
