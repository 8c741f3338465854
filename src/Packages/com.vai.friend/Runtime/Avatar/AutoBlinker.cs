/*
 * Makes a VRM 1.0 avatar found under this object blink at random intervals by animating its Blink
 * expression weight. A monitor coroutine polls once a second for a newly attached model; when it
 * finds one, it stops any running blink and drops the cached expression so Update fetches it again
 * from the new runtime. Update waits for the scheduled time and postpones while live voice is
 * speaking. It then starts one blink coroutine at a time, which disables the model's lip-sync
 * expression component for the blink and restores it and the schedule when done.
 */
using UnityEngine;
using System.Collections;
using UniVRM10;
using uLipSync;

public class AutoBlinker : MonoBehaviour
{
    [Header("まばたきタイム設定")]
    [Tooltip("次にまばたきするまでの最小時間（秒）")]
    public float minBlinkInterval = 2.0f;
    [Tooltip("次にまばたきするまでの最大時間（秒）")]
    public float maxBlinkInterval = 6.0f;
    [Tooltip("目を閉じるのにかかる時間（秒）")]
    public float closeDuration = 0.08f;
    [Tooltip("目を開くのにかかる時間（秒）")]
    public float openDuration = 0.12f;

    private Vrm10Instance vrmInstance;
    private Vrm10RuntimeExpression expression;
    private uLipSyncExpressionVRM cachedLipSyncExpr; // 破棄完全防止用
    private float nextBlinkTime;
    private bool isBlinking = false;
    private Coroutine blinkCoroutine;
    private bool hasStarted = false;

    private void Start()
    {
        ResetNextBlinkTime();
        StartCoroutine(MonitorModelLifecycleLoop());
        hasStarted = true;
    }

    private void OnEnable()
    {
        // Unity calls OnEnable before Start on first activation, so this flag stops that first
        // enable from starting a second monitor loop alongside the one Start launches; later
        // re-enables start a fresh loop.
        if (hasStarted)
        {
            StartCoroutine(MonitorModelLifecycleLoop());
        }
    }

    private IEnumerator MonitorModelLifecycleLoop()
    {
        while (true)
        {
            Vrm10Instance foundInstance = GetComponentInChildren<Vrm10Instance>(true);

            if (foundInstance != null && foundInstance != vrmInstance)
            {
                // An inactive instance with no parent is not adopted yet; the loop retries after
                // half a second instead of the usual one.
                if (!foundInstance.gameObject.activeInHierarchy && foundInstance.transform.parent == null)
                {
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                SafeStopBlinkCoroutine();
                vrmInstance = foundInstance;
                // Nulling the expression makes Update fetch it from the new model's runtime; the
                // cached lip-sync reference belonged to the old model.
                expression = null;
                cachedLipSyncExpr = null;
                isBlinking = false;

                Debug.Log($"AutoBlinker: 新しいモデル【{vrmInstance.gameObject.name}】を検知。まばたきを初期化します。");
            }
            yield return new WaitForSeconds(1f);
        }
    }
    private void Update()
    {
        if (vrmInstance == null)
            return;

        // まばたき処理中ならランタイムの取得や計算を完全にスキップ
        if (isBlinking || blinkCoroutine != null)
            return;

        try
        {
            // Runtime access can throw while a model is loading or being torn down, so any
            // exception just skips this frame.
            if (vrmInstance.Vrm == null || vrmInstance.Runtime == null)
                return;

            if (expression == null)
            {
                expression = vrmInstance.Runtime.Expression;
                if (expression == null)
                    return;
            }
        }
        catch (System.Exception)
        {
            return;
        }

        // 通常VRMと同じ: 口パク中はまばたきを発生させない。
        // （intervalを消費せず、終了直後に改めて抽選される）
        if (Time.time >= nextBlinkTime)
        {
            if (LiveVoiceState.IsSpeaking())
            {
                nextBlinkTime = Time.time + 0.5f;
                return;
            }

            // Both flags are set before starting, so Update stays out until the coroutine clears
            // them at its end.
            isBlinking = true;
            blinkCoroutine = StartCoroutine(BlinkAnimationRoutine());
        }
    }

    private IEnumerator BlinkAnimationRoutine()
    {
        // 🌟 完全復活の第一歩：確実に生存しているうちに参照をフィールドへ保存しておく
        if (vrmInstance != null)
        {
            // Kept in a field so SafeStopBlinkCoroutine can re-enable the component if the
            // coroutine is stopped halfway.
            cachedLipSyncExpr = vrmInstance.GetComponent<uLipSyncExpressionVRM>();
            if (cachedLipSyncExpr != null)
            {
                cachedLipSyncExpr.enabled = false;
            }
        }

        // --- 目を閉じる ---
        float elapsed = 0f;
        while (elapsed < closeDuration)
        {
            // Unscaled time keeps blink speed independent of Time.timeScale. Example: with
            // closeDuration 0.08 at 60 fps each frame adds about 0.0167, so the weight runs
            // roughly 0.21, 0.42, 0.63, 0.83, 1.0 over five frames.
            elapsed += Time.unscaledDeltaTime;
            float val = Mathf.Clamp01(elapsed / closeDuration);
            if (expression != null)
            {
                expression.SetWeight(ExpressionKey.Blink, val);
            }
            yield return null;
        }

        if (expression != null)
        {
            // Setting the full weight explicitly closes the eye even when closeDuration is zero or
            // less and the loop never runs.
            expression.SetWeight(ExpressionKey.Blink, 1f);
        }

        // --- 目を開く ---
        elapsed = 0f;
        while (elapsed < openDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float val = Mathf.Clamp01(1f - (elapsed / openDuration));
            if (expression != null)
            {
                expression.SetWeight(ExpressionKey.Blink, val);
            }
            yield return null;
        }

        if (expression != null)
        {
            expression.SetWeight(ExpressionKey.Blink, 0f);
        }

        // 🌟 完全復活の第二歩：親が破棄されていてもキャッシュしておいたポインタを安全に呼び出して戻す
        if (cachedLipSyncExpr != null)
        {
            cachedLipSyncExpr.enabled = true;
            cachedLipSyncExpr = null; // メモリ掃除
        }

        blinkCoroutine = null;
        isBlinking = false;
        ResetNextBlinkTime();
    }

    /// <summary>
    /// Stops a running blink, forces the Blink weight back to 0 and re-enables the cached lip-sync
    /// component, leaving the blinker idle for the next scheduled blink.
    /// </summary>
    private void SafeStopBlinkCoroutine()
    {
        if (blinkCoroutine != null)
        {
            StopCoroutine(blinkCoroutine);
            blinkCoroutine = null;
        }

        // 読み込みや破棄の裏でバグった表情をすべてリセット
        if (expression != null)
        {
            expression.SetWeight(ExpressionKey.Blink, 0f);
        }

        // 万が一強制停止した際も、キャッシュ経由で口パクを確実に復活させる
        if (cachedLipSyncExpr != null)
        {
            cachedLipSyncExpr.enabled = true;
            cachedLipSyncExpr = null;
        }

        isBlinking = false;
    }

    private void ResetNextBlinkTime()
    {
        // Random.Range on floats can return either bound, so with the defaults the next blink
        // comes 2 to 6 s from now.
        nextBlinkTime = Time.time + Random.Range(minBlinkInterval, maxBlinkInterval);
    }

    private void OnDisable()
    {
        SafeStopBlinkCoroutine();
    }
}
