/*
 * Detects presses on sphere colliders attached to the current VRM avatar's bones and plays a
 * reaction made of an affection change, a voice, a touch animation and an expression fade. Update
 * rebuilds the colliders on the HeadTouch layer when the child Vrm10Instance changes, raycasts
 * each press, stops pose or dance mode and hands the hit target to StartReaction. StartReaction
 * stops any running PlayExpression coroutine before starting a new one. A generation counter makes
 * a superseded run exit and keeps its finally block off shared state. IdleMotion is told to begin,
 * play, end and release touch playback in order, and OnDisable releases it if it is still
 * interrupted.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UniVRM10;

/// <summary>
/// VRMの任意の部位に共通したタッチ処理を行うスクリプト
/// touchTargetsにインスペクターから自由に追加・編集可能
/// </summary>
public class TouchReactor : MonoBehaviour, ISerializationCallbackReceiver
{
    /// <summary>
    /// ResolveDefaultAssets prefixes these folders to each comma-separated name, so "もう" under Head
    /// loads "Sounds/Touch/もう".
    /// </summary>
    const string TouchSoundsResourcePath = "Sounds/Touch";
    const string TouchAnimationsResourcePath = "Animations/Touch";

    [Header("タッチ設定（部位・表情を自由に追加可能）")]
    public System.Collections.Generic.List<TouchTarget> touchTargets = new()
    {
        new TouchTarget
        {
            // Names are split on commas and trimmed, so the spaces after the commas in the Chest
            // voice list do not matter.
            bone                   = HumanBodyBones.Head,
            colliderRadius         = 0.12f,
            expressionType         = PresetExpressionType.Happy,
            expressionWeight       = 1.0f,
            blendDuration          = 0.3f,
            affectionDelta         = 1,
            defaultVoiceNames      = "あっ,もう,あん,うふっ",
            defaultAnimationNames  = "BlowAKiss,Bashful,Waving,WAIT03"
        },
        new TouchTarget
        {
            bone                   = HumanBodyBones.Chest,
            colliderRadius         = 0.15f,
            expressionType         = PresetExpressionType.Surprised,
            expressionWeight       = 0.6f,
            blendDuration          = 0.3f,
            affectionDelta         = -10,
            defaultVoiceNames      = "あっ, あん, いけないんだから, いやっ, えっち, きゃっ, だめ, もう",
            defaultAnimationNames  = "CuteGirlEmbarrassedChestCover,CuteGirlEmbarrassedKneeBend,CuteGirlFingerHeart"
        },
        new TouchTarget
        {
            bone        = HumanBodyBones.Hips,
            colliderRadius = 0.2f,
            expressionType = PresetExpressionType.Angry,
            expressionWeight = 1.0f,
            blendDuration = 0.3f,
        },
    };

    /// <summary>
    /// Only the first touch of a chain uses this fade; chained touches pass 0 to PlayTouchClipOnce.
    /// </summary>
    [Header("タッチアニメーション")]
    [Tooltip("初回タッチ開始時のクロスフェード時間（秒）。現在姿勢→StandingIdle→タッチアニメ。連続タッチの開始は即時切替のまま。")]
    [SerializeField, Range(0.05f, 1.0f)] float touchAnimationCrossFadeDuration = 0.2f;
    /// <summary>
    /// Used for the IdleMotion crossfade back to the default state after the expression has faded
    /// out.
    /// </summary>
    [Tooltip("タッチ終了時に StandingIdle へ戻すクロスフェード時間（秒）。")]
    [SerializeField, Range(0.05f, 3.0f)] float touchAnimationReturnCrossFadeDuration = 1.0f;

    [Header("ポーズ・ダンス中のタッチリアクション")]
    [Tooltip("ポーズ中のタッチでは常にポーズを中止する。オン: 中止後にタッチリアクションも行う。オフ: 中止のみ。")]
    [FormerlySerializedAs("touchDisabledDuringPose")]
    [SerializeField] bool touchReactionDuringPose = true;
    [Tooltip("ダンス中のタッチでは常にダンスを停止する。オン: 停止後にタッチリアクションも行う。オフ: 停止のみ。")]
    [FormerlySerializedAs("touchDisabledDuringDance")]
    [SerializeField] bool touchReactionDuringDance = true;

    /// <summary>
    /// Serialized data with a version below 1 has both flags inverted once in OnAfterDeserialize;
    /// new components start at 1 and are not migrated.
    /// </summary>
    [SerializeField, HideInInspector] int _touchReactionSettingsVersion = 1;

    Vrm10Instance             _vrm;
    AudioSource               _audioSource;
    IdleMotion                _idleMotion;
    DanceController           _danceController;
    PosePhotoController       _posePhotoController;
    VrmExpressionController   _expressionController;
    StandbyAnimationController _standbyAnimationController;
    LiveVoiceConversationController _liveVoice;
    VrmMenuView               _menuView;
    /// <summary>
    /// The running PlayExpression coroutine, or null; its own finally block clears it only while it
    /// is still the current generation.
    /// </summary>
    Coroutine                 _reactionCoroutine;
    /// <summary>
    /// Incremented on each new reaction and in OnDisable; each coroutine compares its captured
    /// value against this after every yield and stops when they differ.
    /// </summary>
    int                       _reactionGeneration;
    /// <summary>
    /// Set during the final crossfade back to idle; Update and StartReaction ignore touches while
    /// it is set.
    /// </summary>
    bool                      _isReturningToIdle;
    /// <summary>
    /// Starts at -1 so that a touch on frame 0 is not rejected as a duplicate.
    /// </summary>
    int                       _lastTouchReactionFrame = -1;

    /// <summary>
    /// True from StartReaction until the current coroutine's finally block or OnDisable clears it.
    /// </summary>
    public bool IsReactionPlaying => _reactionCoroutine != null;
    public bool IsReturningToIdle  => _isReturningToIdle;

    public void OnBeforeSerialize() { }

    public void OnAfterDeserialize()
    {
        if (_touchReactionSettingsVersion >= 1)
        {
            return;
        }

        // v0: 旧フラグは「有効時にリアクション」。新規定は「常に中止＋オプションでリアクション」。
        touchReactionDuringPose = !touchReactionDuringPose;
        touchReactionDuringDance = !touchReactionDuringDance;
        // Stamping the version keeps a later deserialize from flipping the flags back.
        _touchReactionSettingsVersion = 1;
    }

    void Start()
    {
        // An AudioSource is added when none exists, so PlayOneShot in the reaction always has a
        // source.
        _audioSource    = GetComponent<AudioSource>();
        if (_audioSource == null)
            _audioSource = gameObject.AddComponent<AudioSource>();

        _idleMotion      = GetComponent<IdleMotion>();
        _danceController = GetComponent<DanceController>();
        _posePhotoController = GetComponent<PosePhotoController>();
        _expressionController = GetComponent<VrmExpressionController>();
        _standbyAnimationController = GetComponent<StandbyAnimationController>();
        // The standby and live voice controllers may sit on other objects, so a scene-wide search
        // is the fallback.
        if (_standbyAnimationController == null)
            _standbyAnimationController = FindAnyObjectByType<StandbyAnimationController>();
        _liveVoice = GetComponent<LiveVoiceConversationController>();
        if (_liveVoice == null)
            _liveVoice = FindAnyObjectByType<LiveVoiceConversationController>();

        // 各タッチターゲットのアセットを解決
        foreach (var target in touchTargets)
            ResolveDefaultAssets(target);
    }

    void Update()
    {
        // The avatar is looked up every frame so that a swapped or removed model is noticed;
        // colliders on the old model are destroyed before new ones are built.
        var vrm = GetComponentInChildren<Vrm10Instance>();

        if (vrm != _vrm)
        {
            CleanupAllColliders();
            _vrm = vrm;
            if (_vrm != null)
                SetupAllColliders();
        }

        // Only a press that began this frame counts, so holding the button or finger does not
        // repeat the reaction.
        if (!TryGetTouchPress(out Vector2 screenPosition))
            return;

        if (IsTouchBlockedByMenu())
            return;

        // The ray only hits the HeadTouch layer, which SetupAllColliders assigns to each target
        // bone, up to 100 units from the camera.
        var mask = LayerMask.GetMask("HeadTouch");
        if (!Physics.Raycast(Camera.main.ScreenPointToRay(screenPosition), out var hit, 100f, mask))
            return;

        foreach (var target in touchTargets)
        {
            // Only the target that owns the hit collider reacts; the loop breaks after the first
            // match.
            if (hit.collider != target.collider) continue;

            // Mode state is read before stopping so that the reaction flags can still be checked
            // afterwards.
            bool wasPosing = _posePhotoController != null && _posePhotoController.IsPoseModeActive;
            bool wasDancing = _danceController != null && _danceController.IsDanceActive;

            // ポーズ中（立ち／着席）・ダンス中のタッチは常にモードを中止し、オプションでリアクションも行う。
            if (wasPosing)
                _posePhotoController.StopPoseMode();
            if (wasDancing)
                _danceController.StopDance();

            // Pose and dance have already been stopped here, even when the reaction is then
            // skipped.
            if (wasPosing && !touchReactionDuringPose)
                return;
            if (wasDancing && !touchReactionDuringDance)
                return;

            // 発話中のタッチリアクションは無効（ユーザー要望）
            if (LiveVoiceState.IsSpeaking())
                return;

            // Touches during the return-to-idle fade are dropped instead of restarting it.
            if (_isReturningToIdle)
                return;

            BeginTouchFromStandbyOrNormal(target);
            break;
        }
    }

    bool IsTouchBlockedByMenu()
    {
        if (_menuView == null)
            _menuView = FindAnyObjectByType<VrmMenuView>();

        // Touches are ignored only while the menu is visible and expanded; a collapsed menu lets
        // them through, and the lookup repeats each time until a menu is found.
        return _menuView != null && _menuView.IsMenuVisible && !_menuView.IsMenuCollapsed;
    }

    static bool TryGetTouchPress(out Vector2 screenPosition)
    {
        // The mouse is checked first, so a mouse click wins over a touch pressed in the same
        // frame.
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
        {
            screenPosition = Mouse.current.position.ReadValue();
            return true;
        }

        if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame)
        {
            screenPosition = Touchscreen.current.primaryTouch.position.ReadValue();
            return true;
        }

        screenPosition = default;
        return false;
    }

    void BeginTouchFromStandbyOrNormal(TouchTarget target)
    {
        // The lookup is retried here because the controller may have appeared after Start.
        if (_liveVoice == null)
        {
            _liveVoice = GetComponent<LiveVoiceConversationController>()
                         ?? FindAnyObjectByType<LiveVoiceConversationController>();
        }

        // Unmuting, standby abort and reconnection happen even if StartReaction then rejects the
        // touch, for example a second touch in the same frame.
        UnmuteIfNeededForHeadOrChestTouch(target);
        _standbyAnimationController?.AbortStandbyForTouch();

        _liveVoice?.TryReconnectIfDisconnected();

        // スタンバイ中でもタッチリアクションと重ねて再生し、対話状態は維持する。
        StartReaction(target);
    }

    void UnmuteIfNeededForHeadOrChestTouch(TouchTarget target)
    {
        if (target == null)
        {
            return;
        }

        // Only Head and Chest touches unmute; other parts leave the user's mute setting alone.
        if (target.bone != HumanBodyBones.Head && target.bone != HumanBodyBones.Chest)
        {
            return;
        }

        if (_liveVoice == null)
        {
            return;
        }

        if (!_liveVoice.IsMicrophoneMutedByUser)
        {
            return;
        }

        Debug.Log("TouchReactor: 顔／胸タッチのためミュートを解除します。");
        _liveVoice.SetMicrophoneMutedByUser(false);
    }

    void StartReaction(TouchTarget target)
    {
        if (_isReturningToIdle)
            return;

        // 同一フレームで複数経路から StartReaction が呼ばれても、一度だけ処理する
        if (Time.frameCount == _lastTouchReactionFrame)
            return;
        _lastTouchReactionFrame = Time.frameCount;

        // A zero delta falls back by bone: Head gives +1 and Chest gives -10, while other bones
        // change nothing. A Chest target with delta 0 lowers the rating by 10.
        int delta = target.affectionDelta;
        if (delta == 0 && target.bone == HumanBodyBones.Head)
            delta = +1;
        if (delta == 0 && target.bone == HumanBodyBones.Chest)
            delta = -10;
        if (delta != 0)
        {
            // The adjustment is skipped when no AffectionRatingManager resolves.
            var affection = AffectionRatingManager.Resolve();
            affection?.AdjustRatingBy(delta);
        }

        // A reaction that is still running makes this touch a chain: the old coroutine is stopped,
        // playback and weights are reset at once, and the new run skips the opening crossfade.
        bool continueChain = _reactionCoroutine != null;
        if (_reactionCoroutine != null)
        {
            StopCoroutine(_reactionCoroutine);
            _reactionCoroutine = null;
            AbortReactionPlaybackForChain();
        }
        // With the generation bumped, the stopped run's finally block skips cleanup if it runs,
        // because the new run now owns the shared state.
        _reactionGeneration++;
        _reactionCoroutine =
            StartCoroutine(PlayExpression(target, _reactionGeneration, continueChain));
    }

    /// <summary>
    /// 連鎖再生の準備で、タッチ制御中の再生を中断し、全ターゲットの表情ウェイトを即座に 0 へ戻す。
    /// </summary>
    void AbortReactionPlaybackForChain()
    {
        if (_idleMotion == null)
        {
            _idleMotion = GetComponent<IdleMotion>();
        }
        // IdleMotion is only told to abort while it reports an interruption.
        if (_idleMotion != null && _idleMotion.IsInterrupted)
        {
            _idleMotion.AbortTouchControlledPlayback();
        }

        // Every target is zeroed, not just the one that was playing, before the touch expression
        // override ends.
        foreach (var t in touchTargets)
        {
            t.currentWeight = 0f;
            t.isPlaying = false;
        }
        ResetTouchExpression();
    }

    void AbortReactionPlayback()
    {
        // Used by OnDisable; it performs the same reset as a chain abort.
        AbortReactionPlaybackForChain();
    }

    void ResetTouchExpression()
    {
        if (_expressionController != null)
            _expressionController.EndTouchOverride();
    }

    /// <summary>
    /// defaultVoiceNames / defaultAnimationNames をカンマ区切りでパースし Resources から解決する。
    /// </summary>
    void ResolveDefaultAssets(TouchTarget target)
    {
        // Names are only loaded when no clips are assigned, so clips assigned in the inspector
        // take precedence over the name lists.
        if (target.voiceClips == null || target.voiceClips.Length == 0)
        {
            if (!string.IsNullOrEmpty(target.defaultVoiceNames))
            {
                target.voiceClips = LoadResourcesByNames<AudioClip>(
                    TouchSoundsResourcePath, target.defaultVoiceNames, "音声");
            }
        }

        if (target.animationClips == null || target.animationClips.Length == 0)
        {
            if (!string.IsNullOrEmpty(target.defaultAnimationNames))
            {
                target.animationClips = LoadResourcesByNames<AnimationClip>(
                    TouchAnimationsResourcePath, target.defaultAnimationNames, "アニメーション");
            }
        }
    }

    /// <summary>
    /// Missing assets are logged and skipped, so the result can be shorter than the name list or
    /// empty.
    /// </summary>
    static T[] LoadResourcesByNames<T>(string resourceFolder, string commaSeparatedNames, string assetLabel)
        where T : Object
    {
        var list = new System.Collections.Generic.List<T>();
        foreach (var part in commaSeparatedNames.Split(','))
        {
            // Trimming and NFC normalization make names typed with extra spaces or decomposed kana
            // resolve to the same path; empty pieces, such as the middle one in "a,,b", are
            // skipped.
            var name = part.Trim().Normalize(System.Text.NormalizationForm.FormC);
            if (string.IsNullOrEmpty(name)) continue;
            var asset = Resources.Load<T>($"{resourceFolder}/{name}");
            if (asset != null)
                list.Add(asset);
            else
                Debug.LogWarning($"TouchReactor: {assetLabel}が見つかりません → {resourceFolder}/{name}");
        }
        return list.ToArray();
    }

    void SetupAllColliders()
    {
        // Humanoid Animator コンポーネント本体から直接 GetBoneTransform を呼ぶ。
        Animator animator = _vrm.GetComponent<Animator>();
        if (animator == null)
        {
            // Falls back to a child Animator, including inactive ones.
            animator = _vrm.GetComponentInChildren<Animator>(true);
        }

        if (animator == null || !animator.isHuman)
        {
            Debug.LogWarning("TouchReactor: Humanoid Animator が見つかりません。");
            return;
        }

        // HeadTouch レイヤーを事前に解決（ボーン毎に呼ばないよう1回だけ）
        int layer = LayerMask.NameToLayer("HeadTouch");
        // Without the layer no collider is created, so no touch can register.
        if (layer < 0)
        {
            Debug.LogError("TouchReactor: 'HeadTouch' レイヤーが存在しません。Project Settings → Tags and Layers で追加してください。");
            return;
        }

        foreach (var target in touchTargets)
        {
            var boneTransform = animator.GetBoneTransform(target.bone);
            if (boneTransform == null)
            {
                Debug.LogWarning($"TouchReactor: ボーン [{target.bone}] が見つかりません。スキップします。");
                continue;
            }

            // ボーンに既存の SphereCollider があれば転用する。
            var existing = boneTransform.GetComponent<SphereCollider>();
            // An existing SphereCollider on the bone is reused and its radius, center and trigger
            // flag are overwritten; CleanupAllColliders destroys it later either way.
            target.collider = existing != null
                ? existing
                : boneTransform.gameObject.AddComponent<SphereCollider>();

            target.collider.radius     = target.colliderRadius;
            target.collider.center     = Vector3.zero;
            target.collider.isTrigger  = false;
            // The whole bone GameObject moves to HeadTouch, which is the layer the Update raycast
            // mask selects.
            boneTransform.gameObject.layer = layer;
        }
    }

    void CleanupAllColliders()
    {
        foreach (var target in touchTargets)
        {
            // Reused colliders are destroyed too, and weights and flags are cleared, so a new
            // avatar starts from zero.
            if (target.collider != null)
                Destroy(target.collider);
            target.collider      = null;
            target.currentWeight = 0f;
            target.isPlaying     = false;
        }
        ResetTouchExpression();
    }

    /// <summary>
    /// タッチ音声を1回だけ再生する（まだ再生していない場合のみ）。
    /// </summary>
    void TryPlayTouchVoice(TouchTarget target, ref AudioClip voice, ref bool hasVoice, ref float voiceStartTime)
    {
        // hasVoice prevents a second voice in the same reaction; a null clip leaves hasVoice
        // false, so the later call in PlayExpression can pick again.
        if (hasVoice) return;
        if (target.voiceClips == null || target.voiceClips.Length == 0) return;

        voice = target.voiceClips[UnityEngine.Random.Range(0, target.voiceClips.Length)];
        if (voice == null) return;

        // The start time lets PlayExpression wait until the clip's length has elapsed.
        voiceStartTime = Time.time;
        _audioSource.PlayOneShot(voice);
        hasVoice = true;
    }

    IEnumerator PlayExpression(TouchTarget target, int generation, bool continueChain)
    {
        target.isPlaying = true;

        AnimationClip touchClip = null;
        AudioClip voice = null;
        bool hasVoice = false;
        bool hasTouchAnimation = false;
        bool touchAnimationFrozen = false;
        float voiceStartTime = 0f;
        float blendStartTime = 0f;
        try
        {
            if (_idleMotion == null)
            {
                _idleMotion = GetComponent<IdleMotion>();
            }
            if (_idleMotion != null)
            {
                _idleMotion.BeginTouchControlledPlayback(continueChain);
            }

            // Each generation check after a call or yield lets a superseded run stop; its finally
            // block then does no cleanup.
            if (generation != _reactionGeneration)
            {
                yield break;
            }

            // 連続タッチ時のタッチ音声：リアクション開始と同時に再生
            if (continueChain && target.voiceClips != null && target.voiceClips.Length > 0)
            {
                // In a chain the voice plays immediately, because there is no opening crossfade to
                // wait through.
                voice = target.voiceClips[UnityEngine.Random.Range(0, target.voiceClips.Length)];
                if (voice != null)
                {
                    voiceStartTime = Time.time;
                    _audioSource.PlayOneShot(voice);
                    hasVoice = true;
                }
            }

            // タッチアニメ：部位に登録された複数クリップからランダムに1つ再生
            if (target.animationClips != null && target.animationClips.Length > 0 && _idleMotion != null)
            {
                touchClip = target.animationClips[UnityEngine.Random.Range(0, target.animationClips.Length)];
                if (touchClip != null)
                {
                    if (!continueChain)
                    {
                        // For a first touch, IdleMotion first crossfades to the default state and
                        // then starts the clip with the same fade; chained touches cut straight to
                        // the clip.
                        yield return _idleMotion.CrossfadeToDefaultStateAtStartCoroutine(touchAnimationCrossFadeDuration);
                        if (generation != _reactionGeneration)
                        {
                            yield break;
                        }
                    }

                    // Marks the clip's start; the wait loop freezes the clip relative to this
                    // time.
                    blendStartTime = Time.time;
                    bool played;
                    if (!continueChain)
                    {
                        played = _idleMotion.PlayTouchClipOnce(touchClip, touchAnimationCrossFadeDuration, false);
                    }
                    else
                    {
                        played = _idleMotion.PlayTouchClipOnce(touchClip, 0f, true);
                    }

                    // A failed play leaves hasTouchAnimation false, so the wait loop does not wait
                    // for a clip.
                    if (!played)
                    {
                        Debug.LogWarning($"TouchReactor: アニメーション '{touchClip.name}' を再生できませんでした。");
                        hasTouchAnimation = false;
                    }
                    else
                    {
                        hasTouchAnimation = true;

                        if (!continueChain)
                        {
                            // On a first touch the voice starts only after the animation has
                            // begun, which is after the opening crossfade.
                            TryPlayTouchVoice(target, ref voice, ref hasVoice, ref voiceStartTime);
                        }
                    }
                }
            }

            // Without a usable animation the voice still plays, just before the expression
            // fade-in.
            if (!continueChain && !hasVoice)
            {
                TryPlayTouchVoice(target, ref voice, ref hasVoice, ref voiceStartTime);
            }

            // 表情をフェードイン
            float elapsed = 0f;
            UniVRM10.ExpressionKey expressionKey = target.GetExpressionKey();
            // The weight is expressionWeight times elapsed / blendDuration. With 0.3 s and 0.6, a
            // 0.1 s frame gives 0.2. The weight is then pinned to the exact target. A
            // blendDuration of 0 skips the loop.
            while (elapsed < target.blendDuration)
            {
                if (generation != _reactionGeneration)
                {
                    yield break;
                }
                elapsed += Time.deltaTime;
                float weight = Mathf.Lerp(0f, target.expressionWeight, elapsed / target.blendDuration);
                target.currentWeight = weight;
                _expressionController?.SetTouchExpressionWeight(expressionKey, weight);
                yield return null;
            }
            target.currentWeight = target.expressionWeight;
            _expressionController?.SetTouchExpressionWeight(expressionKey, target.expressionWeight);

            // 同じクリップを最後まで再生する（時間では打ち切らない）。
            // 終了間際にタッチアニメを静止させ、音声の終了も待つ。
            if (!continueChain)
            {
                _idleMotion?.EnableTouchRootMotion();
            }

            while (true)
            {
                if (generation != _reactionGeneration)
                {
                    yield break;
                }

                // The clip is frozen at 99% of its length after it started, for example at 1.98 s
                // for a 2.0 s clip, and its pose holds until the voice ends.
                if (hasTouchAnimation && !touchAnimationFrozen
                    && Time.time >= blendStartTime + touchClip.length * 0.99f)
                {
                    _idleMotion?.FreezeTouchAnimation();
                    touchAnimationFrozen = true;
                }

                bool clipDone = !hasTouchAnimation || touchAnimationFrozen;
                // The loop ends only when the clip is frozen or absent and the voice's length has
                // elapsed since it started.
                bool voiceDone = !hasVoice || Time.time >= voiceStartTime + voice.length;
                if (clipDone && voiceDone)
                {
                    break;
                }
                yield return null;
            }

            // 表情をフェードアウト
            elapsed = 0f;
            // Fade-out mirrors fade-in, going from expressionWeight to 0 over blendDuration; the
            // weight is then forced to 0.
            while (elapsed < target.blendDuration)
            {
                if (generation != _reactionGeneration)
                {
                    yield break;
                }
                elapsed += Time.deltaTime;
                float weight = Mathf.Lerp(target.expressionWeight, 0f, elapsed / target.blendDuration);
                target.currentWeight = weight;
                _expressionController?.SetTouchExpressionWeight(expressionKey, weight);
                yield return null;
            }

            target.currentWeight = 0f;
            _expressionController?.SetTouchExpressionWeight(expressionKey, 0f);

            if (generation != _reactionGeneration)
            {
                yield break;
            }

            if (_idleMotion != null)
            {
                // Setting the flag blocks new touches, so a chain cannot cut the return crossfade
                // short.
                _isReturningToIdle = true;
                float returnFadeDuration = touchAnimationReturnCrossFadeDuration;
                // The order is: end touch playback, crossfade back to the default state, then
                // release touch control and restart idle from the beginning.
                _idleMotion.EndTouchControlledPlayback();
                yield return _idleMotion.CrossfadeToDefaultStateAtStartAfterTouchCoroutine(returnFadeDuration);
                if (generation != _reactionGeneration)
                {
                    yield break;
                }

                _idleMotion.ReleaseTouchControlledPlayback();
                _idleMotion.ReleaseInterruptAndRestartIdleFromBeginning();
            }
        }
        finally
        {
            // Only the current generation resets the shared flags and notifies standby; a
            // superseded run leaves them to the reaction that replaced it.
            if (generation == _reactionGeneration)
            {
                _isReturningToIdle = false;
                target.isPlaying     = false;
                target.currentWeight = 0f;
                ResetTouchExpression();
                _reactionCoroutine = null;
                _standbyAnimationController?.NotifyTouchReactionEnded();
            }
        }
    }

    void OnDisable()
    {
        // Bumping the generation first makes any run still in progress stop and skip its own
        // cleanup.
        _reactionGeneration++;
        _isReturningToIdle = false;
        if (_reactionCoroutine != null)
        {
            StopCoroutine(_reactionCoroutine);
            _reactionCoroutine = null;
        }
        // The abort runs even when no coroutine exists, which resets the weights and ends the
        // touch expression override.
        AbortReactionPlayback();
        _standbyAnimationController?.NotifyTouchReactionEnded();

        // タッチ制御中ならタッチ再生と割り込みを解除する
        if (_idleMotion != null && _idleMotion.IsInterrupted)
        {
            // Touch playback is ended and released and the interrupt is dropped without the return
            // crossfade that a normal reaction uses.
            _idleMotion.EndTouchControlledPlayback();
            _idleMotion.ReleaseTouchControlledPlayback();
            _idleMotion.ReleaseInterrupt();
        }
    }
}
