/*
 * Plays a dance by loading one animation clip and one audio clip from a Resources folder and
 * driving the avatar through an IdleMotion component, then hands the avatar back to idle. A name
 * request goes through TryMatchDanceName to DanceNameMatcher, which checks the catalog entries
 * resolved in Awake. PlayDanceByFolderId then starts a coroutine that waits for the animator,
 * crossfades, starts clip and sound together, and runs until both have had time to finish.
 * IsDanceActive and CurrentFolderId are the shared state: every stop path clears them, and the
 * coroutine rechecks IsDanceActive after its waits. Each ending goes through FinishDance, which
 * blends out and schedules ReleaseInterrupt once the blend time has passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 踊り専用。
/// Resources/Dances/{フォルダid}/ に .anim（モーション）と .mp3（音）を 1 つずつ置いて再生します。
/// 一致はフォルダ名・エイリアス（ひらがな⇔ローマ字）を DanceNameMatcher で比較します。
/// </summary>
[DisallowMultipleComponent]
public class DanceController : MonoBehaviour
{
    [Header("参照")]
    [SerializeField] private IdleMotion idleMotion;
    /// <summary>
    /// When left unassigned, Awake loads the DanceCatalog asset from Resources/Dances, and the
    /// entries it resolves there are the only candidates for name matching.
    /// </summary>
    [SerializeField] private DanceCatalog catalog;

    public const string DancesResourceRoot = "Dances";

    [Header("再生")]
    [SerializeField] private float crossFadeDuration = 1f;
    [SerializeField] private float stopBlendDuration = 0.3f;
    [SerializeField] private string danceAudioObjectName = "DanceAudioSource";

    /// <summary>
    /// Lowest DanceNameMatcher score that counts as a match. Exact folder or alias hits score 100
    /// or more, and edit-distance similarity scores at most 60, so 35 also lets close misspellings
    /// through.
    /// </summary>
    [SerializeField] private float matchMinScore = 35f;

    [Header("立ち位置補正（ダンス中）")]
    [Tooltip("Root Motion による水平ドリフトを、見えにくい速度で少しずつ 0 に戻します。")]
    [SerializeField] private bool nudgeStandingPositionDuringDance = true;
    [Tooltip("1秒あたりに戻す最大距離（m/s）。フレームレートによらず一定の見た目にするため速度で制限します。")]
    [SerializeField] private float standingPositionNudgeMaxSpeed = 0.05f;
    [Tooltip("この距離以下の微小なズレは 0 にスナップします（m）。")]
    [SerializeField] private float standingPositionNudgeDeadzone = 0.0005f;

    /// <summary>
    /// These two fields track the running PlayDanceCoroutine and the delayed release after a finish
    /// blend. Each start and stop path stops both of them before it changes state.
    /// </summary>
    private Coroutine _playCoroutine;
    private Coroutine _finishCoroutine;
    private AudioSource _danceAudioSource;
    /// <summary>
    /// Time.time when the audio started; the playback loop measures its target duration from here,
    /// so the initial blend wait counts toward it.
    /// </summary>
    private float _danceStartedAt;
    /// <summary>
    /// Starts empty, so matching simply fails if Awake finds no catalog.
    /// </summary>
    private IReadOnlyList<DanceCatalogEntry> _entries = Array.Empty<DanceCatalogEntry>();

    public bool IsDanceActive { get; private set; }
    public string CurrentFolderId { get; private set; }

    private void Awake()
    {
        if (idleMotion == null)
        {
            idleMotion = GetComponent<IdleMotion>();
        }

        if (catalog == null)
        {
            // With no asset at Resources/Dances/DanceCatalog, catalog stays null, _entries stays
            // empty and every PlayDance call only logs a warning.
            catalog = Resources.Load<DanceCatalog>($"{DancesResourceRoot}/DanceCatalog");
        }

        _entries = catalog != null
            ? catalog.GetResolvedEntries()
            : Array.Empty<DanceCatalogEntry>();

        // The audio child is created here so it exists before any play call assigns a clip to it.
        EnsureDanceAudioSource();
    }

    public bool TryMatchDanceName(string danceName, out string matchedFolderId)
    {
        return DanceNameMatcher.TryMatch(_entries, danceName, out matchedFolderId, matchMinScore);
    }

    /// <summary>フォルダ ID 指定で再生。</summary>
    public void PlayDanceByFolderId(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        ActivityStopRunner.PrepareForDanceStart(null);

        if (_finishCoroutine != null)
        {
            StopCoroutine(_finishCoroutine);
            _finishCoroutine = null;
        }

        // A running dance is stopped without the idle transition, so the avatar goes straight into
        // the new dance instead of blending to idle and being interrupted. The finish coroutine
        // was already cancelled above, so no stale ReleaseInterrupt fires during the new dance.
        if (_playCoroutine != null)
        {
            StopCoroutine(_playCoroutine);
            _playCoroutine = null;
            StopDanceInternal(finishIdleTransition: false);
        }

        string normalized = folderId.Trim();
        CurrentFolderId = normalized;
        // The flag is set before the coroutine starts, and the coroutine treats it as its
        // keep-going condition after each yield.
        IsDanceActive = true;
        _playCoroutine = StartCoroutine(PlayDanceCoroutine(normalized));
    }

    /// <summary>
    /// Resolves a free-form name to a folder id first; an unmatched name only logs a warning and
    /// leaves any current dance running.
    /// </summary>
    public void PlayDance(string danceName)
    {
        if (!TryMatchDanceName(danceName, out string matchedFolderId))
        {
            Debug.LogWarning($"DanceController: ダンス名 '{danceName}' に一致するフォルダが見つかりません。");
            return;
        }

        PlayDanceByFolderId(matchedFolderId);
    }

    public void StopDance()
    {
        if (_finishCoroutine != null)
        {
            StopCoroutine(_finishCoroutine);
            _finishCoroutine = null;
        }

        if (_playCoroutine != null)
        {
            StopCoroutine(_playCoroutine);
            _playCoroutine = null;
        }

        StopDanceInternal(finishIdleTransition: true);
    }

    /// <summary>音・アニメ・制御だけを止め、アイドルへの遷移は行いません。</summary>
    public void AbortDanceForExternalControl()
    {
        if (_finishCoroutine != null)
        {
            StopCoroutine(_finishCoroutine);
            _finishCoroutine = null;
        }

        if (_playCoroutine != null)
        {
            StopCoroutine(_playCoroutine);
            _playCoroutine = null;
        }

        StopDanceInternal(finishIdleTransition: false);
    }

    private IEnumerator PlayDanceCoroutine(string folderId)
    {
        if (idleMotion == null)
        {
            Debug.LogError("DanceController: IdleMotion が見つかりません。");
            IsDanceActive = false;
            CurrentFolderId = null;
            _playCoroutine = null;
            yield break;
        }

        // The animator may not be ready yet; a stop that arrives during this wait is caught by the
        // check that follows.
        yield return idleMotion.WaitForAnimatorReadyCoroutine();
        if (!IsDanceActive)
        {
            _playCoroutine = null;
            yield break;
        }

        string resourcePath = $"{DancesResourceRoot}/{folderId}";
        // Both clips are required, one each per folder; if a folder holds several clips of one
        // type, LoadSingleAsset takes the first returned.
        AnimationClip animClip = LoadSingleAsset<AnimationClip>(resourcePath, "AnimationClip");
        AudioClip audioClip = LoadSingleAsset<AudioClip>(resourcePath, "AudioClip");
        if (animClip == null || audioClip == null)
        {
            Debug.LogWarning($"DanceController: Resources/{resourcePath} に .anim と .mp3 が1つずつ必要です。");
            IsDanceActive = false;
            CurrentFolderId = null;
            _playCoroutine = null;
            yield break;
        }

        // Controlled playback and root motion are switched on before the crossfade, so the dance
        // clip moves the avatar; the nudge in the loop below later pulls the horizontal drift back
        // toward zero.
        idleMotion.BeginControlledPlayback();
        idleMotion.SetApplyRootMotionEnabled(true);
        // Once mode keeps the clip from looping; the end of the dance is decided by the clip
        // lengths below, not by the animation.
        animClip.wrapMode = WrapMode.Once;

        float blend = crossFadeDuration;
        yield return idleMotion.CrossfadeToDefaultStateAtStartCoroutine(blend);
        if (!IsDanceActive)
        {
            _playCoroutine = null;
            yield break;
        }

        // Controlled playback and root motion are already on at this point, so a failed play still
        // goes through FinishDance to undo them.
        if (!idleMotion.PlayClipOnce(animClip, blend))
        {
            Debug.LogWarning($"DanceController: '{animClip.name}' を再生できませんでした。");
            FinishDance(blend);
            _playCoroutine = null;
            yield break;
        }

        _danceAudioSource.clip = audioClip;
        _danceAudioSource.loop = false;
        _danceAudioSource.Play();
        _danceStartedAt = Time.time;

        Debug.Log(
            $"DanceController: ダンス開始 → {folderId} ({animClip.name} + {audioClip.name}), " +
            $"anim={animClip.length:F2}s, audio={audioClip.length:F2}s");

        // Waiting the blend first means the position nudge starts only after the crossfade.
        // Example: anim 10 s, audio 12 s, blend 1 s → 1 s wait, then the loop runs until 12 s
        // after the audio started.
        if (blend > 0f)
        {
            yield return new WaitForSeconds(blend);
        }

        // The longer of the two clips sets the length, so neither the sound nor the motion is cut
        // short.
        float targetDuration = Mathf.Max(animClip.length, audioClip.length);
        while (IsDanceActive && Time.time - _danceStartedAt < targetDuration)
        {
            if (nudgeStandingPositionDuringDance && idleMotion != null)
            {
                idleMotion.NudgeHorizontalStandingPositionTowardsZero(
                    standingPositionNudgeMaxSpeed,
                    standingPositionNudgeDeadzone);
            }

            yield return null;
        }

        // This extra wait covers sound that is still playing after the timer has run out.
        while (IsDanceActive && _danceAudioSource != null && _danceAudioSource.isPlaying)
        {
            yield return null;
        }

        FinishDance(blend);
        _playCoroutine = null;
    }

    /// <summary>
    /// Always clears the flags and stops the sound; root motion, position reset and the blend back
    /// to idle happen only when finishIdleTransition is true.
    /// </summary>
    private void StopDanceInternal(bool finishIdleTransition)
    {
        IsDanceActive = false;
        CurrentFolderId = null;

        if (_danceAudioSource != null && _danceAudioSource.isPlaying)
        {
            _danceAudioSource.Stop();
        }

        if (!finishIdleTransition)
        {
            return;
        }

        FinishDance(stopBlendDuration);
    }

    /// <summary>
    /// Root motion is switched off and the horizontal position reset before the blend out, so the
    /// idle pose starts from the origin. A previous finish coroutine is cancelled, so only the
    /// latest ReleaseInterrupt fires.
    /// </summary>
    private void FinishDance(float blendDuration)
    {
        if (idleMotion != null)
        {
            idleMotion.SetApplyRootMotionEnabled(false);
            idleMotion.ResetHorizontalStandingPosition();
            idleMotion.FinishExternalClipPlayback(blendDuration);
        }

        IsDanceActive = false;
        CurrentFolderId = null;

        if (idleMotion != null)
        {
            if (_finishCoroutine != null)
            {
                StopCoroutine(_finishCoroutine);
                _finishCoroutine = null;
            }

            _finishCoroutine = StartCoroutine(FinishDanceAfterBlendCoroutine(blendDuration));
        }
    }

    private IEnumerator FinishDanceAfterBlendCoroutine(float blendDuration)
    {
        // ReleaseInterrupt waits for the blend duration, so it only runs once
        // FinishExternalClipPlayback has had time to blend back to idle.
        yield return new WaitForSeconds(blendDuration);

        if (idleMotion != null)
        {
            idleMotion.ReleaseInterrupt();
        }

        _finishCoroutine = null;
        Debug.Log("DanceController: ダンス終了。アイドルに戻しました。");
    }

    /// <summary>
    /// Loads every asset of type T in the folder. It returns null with a warning when there is
    /// none, and the first returned, with a warning, when there are several.
    /// </summary>
    private static T LoadSingleAsset<T>(string resourcePath, string label) where T : UnityEngine.Object
    {
        T[] assets = Resources.LoadAll<T>(resourcePath);
        if (assets == null || assets.Length == 0)
        {
            Debug.LogWarning($"DanceController: Resources/{resourcePath} に {label} がありません。");
            return null;
        }

        if (assets.Length > 1)
        {
            Debug.LogWarning(
                $"DanceController: Resources/{resourcePath} に {label} が {assets.Length} 個あります。" +
                $"先頭 '{assets[0].name}' を使用します。");
        }

        return assets[0];
    }

    private void EnsureDanceAudioSource()
    {
        // An existing child with this name is reused only if it has an AudioSource; otherwise a
        // new child with the same name is added.
        Transform existing = transform.Find(danceAudioObjectName);
        if (existing != null)
        {
            _danceAudioSource = existing.GetComponent<AudioSource>();
            if (_danceAudioSource != null)
            {
                return;
            }
        }

        GameObject audioObject = new GameObject(danceAudioObjectName);
        audioObject.transform.SetParent(transform, false);
        _danceAudioSource = audioObject.AddComponent<AudioSource>();
        _danceAudioSource.playOnAwake = false;
        // spatialBlend 0 makes the source fully 2D, so its volume does not depend on where the
        // listener is.
        _danceAudioSource.spatialBlend = 0f;
    }
}
