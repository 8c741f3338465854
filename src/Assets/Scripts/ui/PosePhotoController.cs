/*
 * Toggles a pose sequence with the P key. A coroutine waits for the IdleMotion animator, gathers
 * the enabled pose clips under the Resources pose folder, shuffles them and plays each with a
 * crossfade, holding it for poseHoldSeconds. When the list ends or the key is pressed again, a
 * finish coroutine fades back and releases IdleMotion's interrupt. The two coroutine handles also
 * act as state: a start is refused while either is set. AbortPoseModeForExternalControl stops both
 * and resets the public state without calling ReleaseInterrupt.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// P キーで起動するポーズ撮影モード。
/// IdleMotion を割り込み再生し、有効なポーズ用 AnimationClip をランダムな順に再生する。
/// 再生中も IdleMotion は非アクティブのまま。P キーで中断し IdleMotion に戻す。
/// </summary>
public class PosePhotoController : MonoBehaviour
{
    /// <summary>
    /// Asset path of the folder that PoseAnimationsResourcePath names relative to Resources.
    /// </summary>
    public const string PoseAnimationsFolderPath = "Assets/Resources/Animations/Poses";
    /// <summary>
    /// Relative to a Resources folder and without extension, as Resources.LoadAll expects.
    /// </summary>
    public const string PoseAnimationsResourcePath = "Animations/Poses";

    [System.Serializable]
    public class PoseAnimationSetting
    {
        public string clipName;
        public bool enabled;
    }

    [Header("参照")]
    [SerializeField]
    private IdleMotion idleMotion;

    [Header("ポーズアニメーション")]
    [Tooltip("Resources/Animations/Poses 内のアニメーション。Inspector で有効/無効を切り替え")]
    public List<PoseAnimationSetting> poseAnimationSettings = new List<PoseAnimationSetting>();

    [Header("ポーズ再生")]
    [SerializeField]
    private float crossFadeDuration = 1f;

    [SerializeField]
    private float poseHoldSeconds = 5f;

    /// <summary>
    /// Reused between runs; CollectEnabledPoseClips clears it first.
    /// </summary>
    private readonly List<AnimationClip> _poseClips = new List<AnimationClip>();

    private Coroutine _sequenceCoroutine;
    private Coroutine _finishCoroutine;

    /// <summary>
    /// True only from the point the clip list is known to be non-empty until the finish or abort
    /// resets it.
    /// </summary>
    public bool IsPoseModeActive { get; private set; }

    /// <summary>0 = シーケンス外、1〜N = 再生中のポーズ番号</summary>
    public int CurrentPoseIndex { get; private set; }

    public int TotalPoseCount { get; private set; }

    private void Awake()
    {
        if (idleMotion == null)
        {
            // Falls back to an IdleMotion on the same GameObject when none is assigned.
            idleMotion = GetComponent<IdleMotion>();
        }

        EnsurePoseAnimationSettings();
    }

    private void Update()
    {
        if (Keyboard.current == null || !Keyboard.current.pKey.wasPressedThisFrame)
        {
            return;
        }

        // Skips the toggle while a menu text field has focus, so typing a P does not start or stop
        // poses.
        if (IsTextInputFocused())
        {
            return;
        }

        if (IsPoseModeActive)
        {
            StopPoseMode();
        }
        else
        {
            StartPoseMode();
        }
    }

    public void StartPoseMode()
    {
        // Also refused while a finish is still fading out, so a quick second press cannot start a
        // sequence over it.
        if (_sequenceCoroutine != null || _finishCoroutine != null)
        {
            return;
        }

        ActivityStopRunner.PrepareForPoseStart(null);
        _sequenceCoroutine = StartCoroutine(PoseSequenceCoroutine());
    }

    public void StopPoseMode()
    {
        // Stopping the sequence in the middle of a wait leaves IsPoseModeActive true, so the
        // finish below still runs and hands control back.
        if (_sequenceCoroutine != null)
        {
            StopCoroutine(_sequenceCoroutine);
            _sequenceCoroutine = null;
        }

        // If the sequence was stopped before mode became active (still waiting for the animator),
        // there is nothing to fade back from.
        if (!IsPoseModeActive || _finishCoroutine != null)
        {
            return;
        }

        _finishCoroutine = StartCoroutine(FinishPoseModeCoroutine());
    }

    /// <summary>
    /// IdleMotion 側からポーズ中断が必要なときに呼ぶ
    /// </summary>
    public void AbortPoseModeForExternalControl()
    {
        if (_sequenceCoroutine != null)
        {
            StopCoroutine(_sequenceCoroutine);
            _sequenceCoroutine = null;
        }

        if (_finishCoroutine != null)
        {
            StopCoroutine(_finishCoroutine);
            _finishCoroutine = null;
        }

        IsPoseModeActive = false;
        CurrentPoseIndex = 0;
        TotalPoseCount = 0;
    }

    public void EnsurePoseAnimationSettings()
    {
        // A non-empty list is kept as is, even if every entry is disabled; only a null or empty
        // list is rebuilt.
        if (poseAnimationSettings != null && poseAnimationSettings.Count > 0)
        {
            return;
        }

        var clips = Resources.LoadAll<AnimationClip>(PoseAnimationsResourcePath);
        if (clips == null || clips.Length == 0)
        {
            return;
        }

        // Duplicate clip names collapse into one entry.
        poseAnimationSettings = clips
            .Where(c => c != null)
            .Select(c => c.name)
            .Distinct()
            .OrderBy(name => name)
            .Select(name => new PoseAnimationSetting { clipName = name, enabled = true })
            .ToList();
    }

    private IEnumerator PoseSequenceCoroutine()
    {
        if (idleMotion == null)
        {
            Debug.LogError("PosePhotoController: IdleMotion が見つかりません。");
            // The coroutine ends by itself here, so it clears its own handle to allow a later
            // start.
            _sequenceCoroutine = null;
            yield break;
        }

        yield return idleMotion.WaitForAnimatorReadyCoroutine();

        EnsurePoseAnimationSettings();
        CollectEnabledPoseClips(_poseClips);
        // Shuffled every start, so the order differs between runs.
        Shuffle(_poseClips);

        if (_poseClips.Count == 0)
        {
            Debug.LogWarning("PosePhotoController: 有効なポーズ AnimationClip がありません。Inspector でポーズを有効にしてください。");
            _sequenceCoroutine = null;
            yield break;
        }

        TotalPoseCount = _poseClips.Count;
        CurrentPoseIndex = 0;
        // Set before any pose plays, so a P press from here on runs the finish coroutine.
        IsPoseModeActive = true;
        idleMotion.ResetHorizontalStandingPosition();
        idleMotion.BeginControlledPlayback();

        float blend = crossFadeDuration;
        Debug.Log($"PosePhotoController: ポーズ撮影モード開始（{TotalPoseCount} ポーズ）。P キーで中断。");

        yield return idleMotion.CrossfadeToDefaultStateAtStartCoroutine(blend);

        for (int i = 0; i < _poseClips.Count; i++)
        {
            AnimationClip clip = _poseClips[i];
            CurrentPoseIndex = i + 1;
            Debug.Log($"PosePhotoController: ポーズ {CurrentPoseIndex}/{TotalPoseCount} → {clip.name}");

            // Passes false for the first pose and true for later ones.
            idleMotion.PreparePoseClipCrossfade(i > 0);
            idleMotion.BeginPoseClipCrossfadePlayback();

            bool playOk = idleMotion.PlayClipOnce(clip, blend);
            // A clip that fails to play is skipped without waiting, so the next pose starts in the
            // same frame; a played clip takes blend plus hold, e.g. 1 + 5 = 6 s.
            if (!playOk)
            {
                Debug.LogWarning($"PosePhotoController: '{clip.name}' を再生できませんでした。Animator Controller にステートを追加するか Override で再生してください。");
            }
            else
            {
                yield return new WaitForSeconds(blend);
                yield return new WaitForSeconds(poseHoldSeconds);
            }
        }

        // The sequence has finished on its own, so its handle is cleared before the finish
        // coroutine takes over.
        _sequenceCoroutine = null;

        if (_finishCoroutine == null)
        {
            _finishCoroutine = StartCoroutine(FinishPoseModeCoroutine());
        }
    }

    private void CollectEnabledPoseClips(List<AnimationClip> destination)
    {
        destination.Clear();

        if (poseAnimationSettings == null || poseAnimationSettings.Count == 0)
        {
            return;
        }

        var clips = Resources.LoadAll<AnimationClip>(PoseAnimationsResourcePath);
        if (clips == null || clips.Length == 0)
        {
            return;
        }

        // Grouping by name and keeping the first clip stops duplicate names in Resources from
        // making ToDictionary throw.
        var clipByName = clips
            .Where(c => c != null)
            .GroupBy(c => c.name)
            .ToDictionary(g => g.Key, g => g.First());

        // Settings that are null, disabled, unnamed or name no loaded clip are skipped.
        foreach (PoseAnimationSetting setting in poseAnimationSettings)
        {
            if (setting == null || !setting.enabled || string.IsNullOrEmpty(setting.clipName))
            {
                continue;
            }

            if (!clipByName.TryGetValue(setting.clipName, out AnimationClip clip))
            {
                continue;
            }

            destination.Add(clip);
        }
    }

    private IEnumerator FinishPoseModeCoroutine()
    {
        // The finally block clears the handle when the iterator completes or leaves early through
        // yield break.
        try
        {
            if (idleMotion == null)
            {
                IsPoseModeActive = false;
                CurrentPoseIndex = 0;
                TotalPoseCount = 0;
                yield break;
            }

            float blend = crossFadeDuration;
            // Starts the fade back, waits the full blend, and only then releases the interrupt and
            // clears the state.
            idleMotion.FinishExternalClipPlayback(blend);
            yield return new WaitForSeconds(blend);

            idleMotion.ReleaseInterrupt();
            IsPoseModeActive = false;
            CurrentPoseIndex = 0;
            TotalPoseCount = 0;
            Debug.Log("PosePhotoController: ポーズ撮影モード終了。IdleMotion に戻しました。");
        }
        finally
        {
            _finishCoroutine = null;
        }
    }

    private static bool IsTextInputFocused()
    {
        // Searches the scene on every P press.
        VrmMenuView menuView = FindAnyObjectByType<VrmMenuView>();
        return menuView != null && menuView.IsTextInputFocused();
    }

    private static void Shuffle<T>(IList<T> list)
    {
        // Fisher–Yates shuffle: each position i swaps with a random j in 0..i, because
        // Random.Range with int arguments excludes its maximum.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
