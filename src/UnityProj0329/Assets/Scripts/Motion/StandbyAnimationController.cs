/*
 * Plays a name-sorted set of AnimationClips from a Resources folder, one after another, while the
 * live voice connection reports the speech-wait status, and hides the avatar's renderers around
 * pose switches. Status events from liveVoice drive it: speech-wait calls StartStandby,
 * reconnecting hides the model through BeginHideForReconnect, and OK or any other non-empty status
 * hands control back to Idle through ResumeIdleFromStandbyCoroutine. Dance, pose-photo and touch
 * reactions use the same IdleMotion, so StartStandby aborts the first two and, if anything is
 * still running, sets a pending flag that Update polls every frame. Touch takes over with
 * AbortStandbyForTouch and gives it back with NotifyTouchReactionEnded. Visibility works by
 * scaling the alpha of each material's color through a MaterialPropertyBlock and toggling the
 * renderers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UniVRM10;

/// <summary>
/// Gemini Live の発話待ち（OK）中に Idle に戻さず待機ポーズを順番に表示する。再接続中は表示せず、OK 復帰後に Idle へ戻す。
/// Resources/Animations/Standby 配下の AnimationClip を順番に再生する（Idle の Concat とは別）。
/// </summary>
[DisallowMultipleComponent]
public class StandbyAnimationController : MonoBehaviour
{
    /// <summary>デフォルトの Resources 相対パス（末尾スラッシュなし）。</summary>
    public const string DefaultStandbyResourceFolder = "Animations/Standby";

    /// <summary>Standby 表示の開始条件としてのステータス表示文言（LiveVoiceConversationController / LiveVoiceUiController と一致させる）。</summary>
    public const string SpeechWaitStatus = "未接続";

    /// <summary>再接続中の表示文言。</summary>
    public const string ReconnectingStatus = "再接続中...";

    /// <summary>復帰完了の表示文言。</summary>
    public const string OkStatus = "OK";

    /// <summary>
    /// Any reference left empty here is filled by ResolveReferences, from this object first and
    /// then from a scene search.
    /// </summary>
    [Header("参照")]
    [SerializeField] private IdleMotion idleMotion;
    [SerializeField] private LiveVoiceConversationController liveVoice;
    [SerializeField] private DanceController danceController;
    [SerializeField] private PosePhotoController posePhotoController;
    [SerializeField] private TouchReactor touchReactor;

    [Header("Standby クリップ")]
    [Tooltip("Resources 配下のフォルダ（例: Animations/Standby）")]
    [SerializeField] private string standbyResourceFolder = DefaultStandbyResourceFolder;

    [Header("タイミング（秒）")]
    [Tooltip("各ポーズを表示する時間")]
    [SerializeField] private float displayDuration = 30f;
    [Tooltip("次のポーズへクロスフェードする時間／StandingIdle→Idle のクロスフェード時間")]
    [SerializeField] private float transitionDuration = 3f;

    [Header("ポーズ切替時の非表示（秒）")]
    [Tooltip("発話待ち開始時に VRM を非表示にする時間（このあいだに Standby へ切り替える）")]
    [SerializeField] private float poseSwitchHiddenDuration = 1f;

    /// <summary>
    /// Filled by LoadStandbyClips in name order; index 0 is always the first pose shown.
    /// </summary>
    private readonly List<AnimationClip> _clips = new List<AnimationClip>();
    private MaterialPropertyBlock _propertyBlock;
    /// <summary>
    /// Non-null exactly while the loop coroutine runs; IsStandbyActive depends on this, so every
    /// stop path sets it back to null.
    /// </summary>
    private Coroutine _standbyCoroutine;
    private Coroutine _releaseIdleCoroutine;
    private bool _eventsWired;
    /// <summary>
    /// Set when a start is blocked by touch ownership or a conflicting activity; Update keeps
    /// retrying while it is true.
    /// </summary>
    private bool _pendingStartAfterConflict;
    /// <summary>
    /// True while the model is hidden for a reconnect; it keeps IsStandbyPresentationActive true,
    /// so a later OK still returns to Idle.
    /// </summary>
    private bool _awaitingReconnectReveal;
    private bool _touchOwnsPresentation;
    /// <summary>
    /// One entry per renderer and material index, caching the material's original color so alpha is
    /// always scaled from that value.
    /// </summary>
    private readonly List<VisibilitySlot> _visibilitySlots = new List<VisibilitySlot>();
    private Transform _visibilityRoot;
    private float _modelVisibility = 1f;
    /// <summary>
    /// Checked in this order; the first property a material has is the one whose alpha gets scaled.
    /// </summary>
    private static readonly int[] ColorPropertyIds =
    {
        Shader.PropertyToID("_BaseColor"),
        Shader.PropertyToID("_Color"),
        Shader.PropertyToID("_BaseColorFactor"),
    };

    /// <summary>Standby ループが再生中かどうか。</summary>
    public bool IsStandbyActive => _standbyCoroutine != null;

    /// <summary>Standby の再生中・開始保留中・再接続後の再表示待ちのいずれかかどうか。</summary>
    public bool IsStandbyPresentationActive => IsStandbyActive || _pendingStartAfterConflict || _awaitingReconnectReveal;

    /// <summary>タッチ反応が表示を握っているかどうか（タッチ終了まで Standby を再開しない）。</summary>
    public bool TouchOwnsPresentation => _touchOwnsPresentation;

    /// <summary>
    /// Idle is resumed only when some standby state exists and touch is not in control, so an OK
    /// with nothing shown does nothing.
    /// </summary>
    private bool ShouldResumeIdleOnOk => !_touchOwnsPresentation && IsStandbyPresentationActive;

    private void Awake()
    {
        // Created before any coroutine can call ApplyModelVisibility; that method also creates it
        // if it is missing.
        _propertyBlock = new MaterialPropertyBlock();
        ResolveReferences();
        LoadStandbyClips();
    }

    private void OnEnable()
    {
        // Subscribing before reading the current status means no change between the two steps is
        // lost.
        WireConnectionEvents();
        ApplyCurrentConnectionStatus();
    }

    private void OnDisable()
    {
        UnwireConnectionEvents();
        // Stops without the Idle coroutine, because coroutines cannot run on a disabled component,
        // and shows the model again.
        StopStandbyInternal(false);
        RestoreModelVisibilityImmediate();
    }

    private void OnDestroy()
    {
        UnwireConnectionEvents();
        RestoreModelVisibilityImmediate();
    }

    private void Update()
    {
        if (_touchOwnsPresentation)
        {
            return;
        }

        // Only a pending start is acted on here; a running loop or no pending request ends the
        // frame's check.
        if (!_pendingStartAfterConflict || IsStandbyActive)
        {
            return;
        }

        if (IsConflictingActivityActive())
        {
            return;
        }

        if (liveVoice == null)
        {
            ResolveReferences();
        }

        string status = liveVoice != null ? liveVoice.GeminiLiveConnectionStatus : null;

        // 保留中の Standby を、競合が解消した時点で開始する。
        if (status == SpeechWaitStatus
            || (string.IsNullOrEmpty(status) && liveVoice != null && liveVoice.IsAwaitingSpeechReconnect))
        {
            StartStandby();
        }
    }

    /// <summary>発話待ち中の Standby ポーズ表示を開始する（通常は接続状態イベントから自動呼び出し）。</summary>
    public void StartStandby()
    {
        ResolveReferences();

        // Loads again if the clip list is empty, so clips that were missing at Awake can still be
        // found later.
        if (_clips.Count == 0)
        {
            LoadStandbyClips();
        }

        if (_clips.Count == 0)
        {
            Debug.LogWarning($"StandbyAnimationController: Resources/{standbyResourceFolder} に AnimationClip がありません。");
            return;
        }

        if (idleMotion == null)
        {
            Debug.LogWarning("StandbyAnimationController: IdleMotion が見つかりません。");
            return;
        }

        // Repeated speech-wait events do not restart the loop or reset its clip index.
        if (IsStandbyActive)
        {
            return;
        }

        // Under touch control the start is only marked pending, so Update begins it once
        // NotifyTouchReactionEnded clears the ownership.
        if (_touchOwnsPresentation)
        {
            _pendingStartAfterConflict = true;
            return;
        }

        // Dance and pose modes are aborted, but a touch reaction is not, so the second check can
        // still find a conflict.
        AbortConflictingActivities();
        if (IsConflictingActivityActive())
        {
            _pendingStartAfterConflict = true;
            Debug.LogWarning("StandbyAnimationController: ダンス／ポーズ／タッチ制御中のため開始を保留します。");
            return;
        }

        _pendingStartAfterConflict = false;
        _awaitingReconnectReveal = false;
        // A pending Idle return is cancelled first so it cannot snap the model back while the loop
        // runs; the loop hides the model again itself.
        StopReleaseIdleCoroutine();
        RestoreModelVisibilityImmediate();
        _standbyCoroutine = StartCoroutine(StandbyLoopCoroutine());
    }

    /// <summary>Standby を止め、Idle に戻す（OK 復帰前の Concat 完了時など）。</summary>
    public void StopStandbyAndResumeIdle()
    {
        _pendingStartAfterConflict = false;
        StopStandbyInternal(true);
    }

    /// <summary>タッチ反応のため Standby を中止し、タッチ終了まで再開を抑止する。</summary>
    public bool AbortStandbyForTouch()
    {
        // Ownership is taken even when nothing is showing, so later status events cannot start
        // standby during the touch; every path returns true.
        _touchOwnsPresentation = true;

        if (!IsStandbyPresentationActive && !IsStandbyActive)
        {
            return true;
        }

        Debug.Log("StandbyAnimationController: タッチのため Standby を中止します（タッチ終了まで再開抑止）。");

        _pendingStartAfterConflict = false;
        _awaitingReconnectReveal = false;
        StopReleaseIdleCoroutine();
        StopStandbyInternal(false);
        RestoreModelVisibilityImmediate();

        // The same reset as in BeginHideForReconnect: IdleMotion leaves the standby clip and snaps
        // to its default state and standing position.
        if (idleMotion != null)
        {
            idleMotion.BeginPoseClipCrossfadePlayback();
            idleMotion.SetApplyRootMotionEnabled(false);
            idleMotion.FinishExternalClipPlayback(0f);
            idleMotion.SnapToDefaultStateAtStart();
            idleMotion.ResetHorizontalStandingPosition();
        }

        return true;
    }

    /// <summary>タッチ反応の終了通知。発話待ちでなければ保留中の Standby 開始も取り消す。</summary>
    public void NotifyTouchReactionEnded()
    {
        // Does nothing unless AbortStandbyForTouch took ownership earlier.
        if (!_touchOwnsPresentation)
        {
            return;
        }

        _touchOwnsPresentation = false;

        if (liveVoice == null)
        {
            ResolveReferences();
        }

        string status = liveVoice != null ? liveVoice.GeminiLiveConnectionStatus : null;
        bool awaitingSpeech = status == SpeechWaitStatus
            || (string.IsNullOrEmpty(status) && liveVoice != null && liveVoice.IsAwaitingSpeechReconnect);

        // A pending start survives only while speech-wait is still current; otherwise it is
        // dropped so standby does not appear after the touch.
        if (!awaitingSpeech)
        {
            _pendingStartAfterConflict = false;
        }
    }

    private void StopReleaseIdleCoroutine()
    {
        if (_releaseIdleCoroutine == null)
        {
            return;
        }

        StopCoroutine(_releaseIdleCoroutine);
        _releaseIdleCoroutine = null;
    }

    /// <summary>Standby 中に再接続へ入った場合: クリップを止め VRM を非表示にし、Idle には戻さない。</summary>
    private void BeginHideForReconnect()
    {
        _pendingStartAfterConflict = false;
        StopReleaseIdleCoroutine();

        if (_standbyCoroutine != null)
        {
            StopCoroutine(_standbyCoroutine);
            _standbyCoroutine = null;
        }

        _awaitingReconnectReveal = true;
        ApplyModelVisibility(0f);

        if (idleMotion == null)
        {
            return;
        }

        idleMotion.BeginPoseClipCrossfadePlayback();
        idleMotion.SetApplyRootMotionEnabled(false);
        idleMotion.FinishExternalClipPlayback(0f);
        idleMotion.SnapToDefaultStateAtStart();
        idleMotion.ResetHorizontalStandingPosition();

        Debug.Log("StandbyAnimationController: 発話検出のため Standby を中止し VRM を非表示にしました。");
    }

    /// <summary>
    /// With resumeIdle false, or no IdleMotion, the model is shown at once and the reconnect flag
    /// cleared; otherwise the Idle return runs as a coroutine.
    /// </summary>
    private void StopStandbyInternal(bool resumeIdle)
    {
        if (_standbyCoroutine != null)
        {
            StopCoroutine(_standbyCoroutine);
            _standbyCoroutine = null;
        }

        StopReleaseIdleCoroutine();

        if (!resumeIdle || idleMotion == null)
        {
            _awaitingReconnectReveal = false;
            RestoreModelVisibilityImmediate();
            return;
        }

        _releaseIdleCoroutine = StartCoroutine(ResumeIdleFromStandbyCoroutine());
    }

    /// <summary>再接続成功: StandingIdle を 1 フレーム出してから interrupt を解除し Idle へクロスフェードする。</summary>
    private IEnumerator ResumeIdleFromStandbyCoroutine()
    {
        _awaitingReconnectReveal = false;
        float idleBlend = Mathf.Max(0f, transitionDuration);
        Debug.Log($"StandbyAnimationController: 再接続成功 → StandingIdle 再表示 → Idle ({idleBlend}s)");

        ApplyModelVisibility(0f);
        idleMotion.BeginPoseClipCrossfadePlayback();
        idleMotion.SetApplyRootMotionEnabled(false);
        idleMotion.FinishExternalClipPlayback(0f);
        idleMotion.SnapToDefaultStateAtStart();
        idleMotion.ResetHorizontalStandingPosition();

        yield return null;
        ApplyModelVisibility(1f);
        yield return null;
        idleMotion.ReleaseInterruptAndCrossfadeToIdleFromStandingIdle(idleBlend);

        // Cleared here because this coroutine ends by itself; StopReleaseIdleCoroutine only clears
        // the handle when the coroutine is stopped early.
        _releaseIdleCoroutine = null;
        Debug.Log("StandbyAnimationController: Standby 終了。Idle に戻りました。");
    }

    private IEnumerator StandbyLoopCoroutine()
    {
        // If the animator never becomes ready, the handle is cleared so IsStandbyActive reads
        // false and a later StartStandby can try again.
        yield return idleMotion.WaitForAnimatorReadyCoroutine();

        if (!idleMotion.IsAnimatorReady)
        {
            _standbyCoroutine = null;
            RestoreModelVisibilityImmediate();
            yield break;
        }

        float hiddenHold = Mathf.Max(0f, poseSwitchHiddenDuration);
        float blendDuration = Mathf.Max(0f, transitionDuration);

        Debug.Log($"StandbyAnimationController: Standby 開始（非表示 {hiddenHold}s → Standby）" + $"（{_clips.Count} クリップ, display={displayDuration}s）");

        // 非表示のあいだに最初のポーズへ切り替える
        ApplyModelVisibility(0f);
        // Root motion is turned on for standby clips; every exit path turns it off again.
        idleMotion.BeginControlledPlayback();
        idleMotion.SetApplyRootMotionEnabled(true);
        idleMotion.BeginPoseClipCrossfadePlayback();

        // The first clip starts with no blend while the model is hidden, so the snap out of the
        // previous pose is never visible.
        AnimationClip clip = _clips[0];
        if (!idleMotion.PlayClipOnce(clip, 0f))
        {
            Debug.LogWarning($"StandbyAnimationController: '{clip.name}' を再生できませんでした。");
        }

        idleMotion.HoldTouchAnimationPose();
        yield return null;

        if (hiddenHold > 0f)
        {
            yield return new WaitForSeconds(hiddenHold);
        }

        ApplyModelVisibility(1f);

        // The first pass only holds clip 0; each later pass advances the index modulo the count,
        // so 3 clips play 0,1,2,0,... and one clip is simply held again.
        int index = 0;
        bool first = true;

        while (true)
        {
            if (first)
            {
                first = false;
            }
            else if (_clips.Count > 1)
            {
                index = (index + 1) % _clips.Count;
                AnimationClip nextClip = _clips[index];

                // 旧ポーズは見せたまま transitionDuration かけてクロスフェード再生
                idleMotion.BeginPoseClipCrossfadePlayback();
                // With the defaults each later pose takes 3 s of blend plus 30 s of hold, 33 s in
                // all; a clip that fails to play skips the blend wait.
                if (!idleMotion.PlayClipOnce(nextClip, blendDuration))
                {
                    Debug.LogWarning($"StandbyAnimationController: '{nextClip.name}' を再生できませんでした。");
                }
                else if (blendDuration > 0f)
                {
                    yield return new WaitForSeconds(blendDuration);
                }
                else
                {
                    yield return null;
                }

                idleMotion.HoldTouchAnimationPose();
            }

            float hold = Mathf.Max(0f, displayDuration);
            if (hold > 0f)
            {
                yield return new WaitForSeconds(hold);
            }
            else
            {
                yield return null;
            }
        }
    }

    private void RestoreModelVisibilityImmediate()
    {
        ApplyModelVisibility(1f);
    }

    /// <summary>ポーズ切替・Standby 中の VRM 表示（_BaseColor.a → レンダラー）。0=非表示, 1=表示。</summary>
    private void ApplyModelVisibility(float visibility)
    {
        // Alpha becomes the cached base alpha times the clamped value; renderers are switched off
        // at or below 0.001, so 0 hides them fully and 1 restores the original color.
        _modelVisibility = Mathf.Clamp01(visibility);
        if (_propertyBlock == null)
        {
            _propertyBlock = new MaterialPropertyBlock();
        }

        EnsureVisibilityTargets();

        bool any = _modelVisibility > 0.001f;
        for (int i = 0; i < _visibilitySlots.Count; i++)
        {
            VisibilitySlot slot = _visibilitySlots[i];
            if (slot.Renderer == null)
            {
                continue;
            }

            if (slot.HasColorProperty)
            {
                Color color = slot.BaseColor;
                color.a = slot.BaseColor.a * _modelVisibility;
                // The existing block is read first so other overrides on that renderer and
                // material slot are kept when the color is set.
                slot.Renderer.GetPropertyBlock(_propertyBlock, slot.MaterialIndex);
                _propertyBlock.SetColor(slot.ColorPropertyId, color);
                slot.Renderer.SetPropertyBlock(_propertyBlock, slot.MaterialIndex);
            }

            if (slot.Renderer.enabled != any)
            {
                slot.Renderer.enabled = any;
            }
        }
    }

    /// <summary>
    /// Keeps the cache while the root is unchanged and every cached renderer still exists;
    /// otherwise it rebuilds the slots, inactive children included, from mesh and skinned mesh
    /// renderers only.
    /// </summary>
    private void EnsureVisibilityTargets()
    {
        Transform visibleRoot = ResolveVisibilityRoot();
        if (visibleRoot == null)
        {
            return;
        }

        if (_visibilityRoot == visibleRoot && _visibilitySlots.Count > 0)
        {
            bool allValid = true;
            for (int i = 0; i < _visibilitySlots.Count; i++)
            {
                if (_visibilitySlots[i].Renderer == null)
                {
                    allValid = false;
                    break;
                }
            }

            if (allValid)
            {
                return;
            }
        }

        _visibilityRoot = visibleRoot;
        _visibilitySlots.Clear();

        Renderer[] renderers = visibleRoot.GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            Renderer renderer = renderers[r];
            if (renderer == null || !(renderer is SkinnedMeshRenderer || renderer is MeshRenderer))
            {
                continue;
            }

            Material[] mats = renderer.sharedMaterials;
            if (mats == null || mats.Length == 0)
            {
                // A renderer with no materials still gets a slot, so it is switched on and off
                // without any color change.
                _visibilitySlots.Add(new VisibilitySlot
                {
                    Renderer = renderer,
                    MaterialIndex = 0,
                    HasColorProperty = false,
                });
                continue;
            }

            for (int m = 0; m < mats.Length; m++)
            {
                Material material = mats[m];
                if (material == null)
                {
                    continue;
                }

                // The color is read once at rebuild; a material color that changes afterwards is
                // scaled from the older cached value.
                bool hasColor = false;
                int colorId = 0;
                Color baseColor = Color.white;
                for (int p = 0; p < ColorPropertyIds.Length; p++)
                {
                    int id = ColorPropertyIds[p];
                    if (material.HasProperty(id))
                    {
                        hasColor = true;
                        colorId = id;
                        baseColor = material.GetColor(id);
                        break;
                    }
                }

                _visibilitySlots.Add(new VisibilitySlot
                {
                    Renderer = renderer,
                    MaterialIndex = m,
                    ColorPropertyId = colorId,
                    BaseColor = baseColor,
                    HasColorProperty = hasColor,
                });
            }
        }
    }

    private Transform ResolveVisibilityRoot()
    {
        // The first VRM instance in the scene is preferred; the animator under IdleMotion is the
        // fallback, and with neither no renderer is touched.
        Vrm10Instance vrm = FindAnyObjectByType<Vrm10Instance>();
        if (vrm != null)
        {
            return vrm.transform;
        }

        if (idleMotion != null)
        {
            Animator animator = idleMotion.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                return animator.transform;
            }
        }

        return null;
    }

    private struct VisibilitySlot
    {
        public Renderer Renderer;
        public int MaterialIndex;
        public int ColorPropertyId;
        public Color BaseColor;
        public bool HasColorProperty;
    }

    private void HandleGeminiLiveConnectionStatusChanged(string status)
    {
        // Empty status is ignored; speech-wait starts standby, which handles touch ownership
        // itself.
        if (string.IsNullOrEmpty(status))
        {
            return;
        }

        if (status == SpeechWaitStatus)
        {
            StartStandby();
            return;
        }

        if (status == ReconnectingStatus)
        {
            // During a touch reaction a reconnect leaves the model visible; otherwise hiding
            // happens only if standby is showing, pending or already hidden.
            if (_touchOwnsPresentation
                || (touchReactor != null && (touchReactor.IsReactionPlaying || touchReactor.IsReturningToIdle)))
            {
                return;
            }

            if (IsStandbyPresentationActive)
            {
                BeginHideForReconnect();
            }

            return;
        }

        if (status == OkStatus)
        {
            // OK during a touch clears the pending and reconnect flags, so nothing starts or
            // reappears after the touch.
            if (_touchOwnsPresentation
                || (touchReactor != null && (touchReactor.IsReactionPlaying || touchReactor.IsReturningToIdle)))
            {
                _pendingStartAfterConflict = false;
                _awaitingReconnectReveal = false;
                return;
            }

            if (ShouldResumeIdleOnOk)
            {
                StopStandbyAndResumeIdle();
            }

            return;
        }

        // Any other status resumes Idle like OK, but during a touch it leaves the flags unchanged.
        if (_touchOwnsPresentation
            || (touchReactor != null && (touchReactor.IsReactionPlaying || touchReactor.IsReturningToIdle)))
        {
            return;
        }

        if (ShouldResumeIdleOnOk)
        {
            StopStandbyAndResumeIdle();
        }
    }

    /// <summary>イベント購読開始時点の状態を反映（エディタ再生開始など）。</summary>
    private void ApplyCurrentConnectionStatus()
    {
        if (liveVoice == null)
        {
            return;
        }

        string status = liveVoice.GeminiLiveConnectionStatus;
        // Empty status while a speech reconnect is awaited is treated as speech-wait, so standby
        // can start at enable time.
        if (string.IsNullOrEmpty(status) && liveVoice.IsAwaitingSpeechReconnect)
        {
            status = SpeechWaitStatus;
        }

        if (!string.IsNullOrEmpty(status))
        {
            HandleGeminiLiveConnectionStatusChanged(status);
        }
    }

    private void WireConnectionEvents()
    {
        ResolveReferences();

        if (_eventsWired || liveVoice == null)
        {
            return;
        }

        // Removing before adding keeps the handler registered once even if the flag and the event
        // have drifted apart.
        liveVoice.OnGeminiLiveConnectionStatusChanged -= HandleGeminiLiveConnectionStatusChanged;
        liveVoice.OnGeminiLiveConnectionStatusChanged += HandleGeminiLiveConnectionStatusChanged;
        _eventsWired = true;
    }

    private void UnwireConnectionEvents()
    {
        if (!_eventsWired)
        {
            return;
        }

        if (liveVoice != null)
        {
            liveVoice.OnGeminiLiveConnectionStatusChanged -= HandleGeminiLiveConnectionStatusChanged;
        }

        _eventsWired = false;
    }

    private void ResolveReferences()
    {
        // IdleMotion is searched on this object, then its parents, then the whole scene; the other
        // controllers skip the parent step.
        if (idleMotion == null)
        {
            idleMotion = GetComponent<IdleMotion>();
        }

        if (idleMotion == null)
        {
            idleMotion = GetComponentInParent<IdleMotion>();
        }

        if (idleMotion == null)
        {
            idleMotion = FindAnyObjectByType<IdleMotion>();
        }

        if (liveVoice == null)
        {
            // The singleton is tried first; the scene search also includes inactive objects.
            liveVoice = LiveVoiceConversationController.Instance;
        }

        if (liveVoice == null)
        {
            liveVoice = FindAnyObjectByType<LiveVoiceConversationController>(FindObjectsInactive.Include);
        }

        if (danceController == null)
        {
            danceController = GetComponent<DanceController>();
        }

        if (danceController == null)
        {
            danceController = FindAnyObjectByType<DanceController>();
        }

        if (posePhotoController == null)
        {
            posePhotoController = GetComponent<PosePhotoController>();
        }

        if (posePhotoController == null)
        {
            posePhotoController = FindAnyObjectByType<PosePhotoController>();
        }

        if (touchReactor == null)
        {
            touchReactor = GetComponent<TouchReactor>();
        }

        if (touchReactor == null)
        {
            touchReactor = FindAnyObjectByType<TouchReactor>();
        }
    }

    private void LoadStandbyClips()
    {
        _clips.Clear();

        // A blank folder setting falls back to the default path, and surrounding spaces are
        // trimmed.
        string folder = string.IsNullOrWhiteSpace(standbyResourceFolder)
            ? DefaultStandbyResourceFolder
            : standbyResourceFolder.Trim();

        AnimationClip[] loaded = Resources.LoadAll<AnimationClip>(folder);
        if (loaded == null || loaded.Length == 0)
        {
            return;
        }

        // Clips are sorted by name, so a file named Pose_01 always plays before Pose_02 whatever
        // the load order.
        _clips.AddRange(loaded.OrderBy(c => c.name));
    }

    /// <summary>ダンス・ポーズ撮影が動作中なら中止させる。</summary>
    private void AbortConflictingActivities()
    {
        // Only dance and pose-photo modes can be aborted here; touch reactions are only waited
        // for.
        if (danceController != null && danceController.IsDanceActive)
        {
            danceController.AbortDanceForExternalControl();
        }

        if (posePhotoController != null && posePhotoController.IsPoseModeActive)
        {
            posePhotoController.AbortPoseModeForExternalControl();
        }
    }

    /// <summary>ダンス・ポーズ撮影・タッチ反応のいずれかが動作中かどうか。</summary>
    private bool IsConflictingActivityActive()
    {
        if (danceController != null && danceController.IsDanceActive)
        {
            return true;
        }

        if (posePhotoController != null && posePhotoController.IsPoseModeActive)
        {
            return true;
        }

        // A touch reaction counts as a conflict both while it plays and while it returns to Idle.
        if (touchReactor != null)
        {
            if (touchReactor.IsReactionPlaying || touchReactor.IsReturningToIdle)
            {
                return true;
            }
        }

        return false;
    }
}
