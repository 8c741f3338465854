/*
 * Drives mouth movement from the AivisSpeech audio each frame. It reads the samples just ahead of
 * the playback position, takes their RMS as volume and uses the zero-crossing rate to pick one
 * vowel. It then hands both to the model's VrmLipSyncBridge. RefreshLipSyncForCurrentModel must
 * run after a model change to attach the bridge, and Update calls it again when the held model has
 * been destroyed.
 */
using System.Collections.Generic;
using uLipSync;
using UniVRM10;
using UnityEngine;

/// <summary>
/// AivisSpeech の再生音から音量と母音を簡易推定し、現在の VRM モデルの <see cref="VrmLipSyncBridge"/> へ毎フレーム渡す。
/// </summary>
public class LiveVoiceLipSyncSetup : MonoBehaviour
{
    /// <summary>
    /// Samples analysed per frame; at 24000 Hz this covers about 43 ms.
    /// </summary>
    private const int AnalysisFrames = 1024;
    /// <summary>
    /// Scales RMS into mouth opening, so an RMS of 0.125 or more opens the mouth fully.
    /// </summary>
    private const float MouthGain = 8f;

    public static LiveVoiceLipSyncSetup Instance { get; private set; }

    private Vrm10Instance _vrm;
    private VrmLipSyncBridge _bridge;
    private float[] _samples;
    private readonly Dictionary<string, float> _ratios = new Dictionary<string, float>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>シーン上の現在の Vrm10Instance にブリッジを付けて初期化する（モデル切替後に呼ぶ）。</summary>
    public void RefreshLipSyncForCurrentModel()
    {
        _vrm = FindAnyObjectByType<Vrm10Instance>();
        _bridge = null;
        if (_vrm == null)
        {
            return;
        }

        _bridge = _vrm.GetComponent<VrmLipSyncBridge>();
        if (_bridge == null)
        {
            _bridge = _vrm.gameObject.AddComponent<VrmLipSyncBridge>();
        }

        // Initialize runs on every refresh, including when the bridge was already on the model.
        _bridge.Initialize(_vrm);
    }

    private void Update()
    {
        // Unity's == reports a destroyed object as null while "is null" checks the real reference.
        // So this is true only when a model was found earlier and has since been destroyed.
        if (!(_vrm is null) && _vrm == null)
        {
            // 切替で破棄されたモデルを掴んでいたら、新しいモデルへ付け直す。
            RefreshLipSyncForCurrentModel();
        }

        if (_bridge == null)
        {
            return;
        }

        var player = AivisSpeechPlayer.Instance;
        var source = player != null ? player.PlaybackSource : null;
        var clip = source != null && source.isPlaying ? source.clip : null;
        // Cleared every frame, so while nothing plays the bridge gets an empty ratio table and
        // volume 0.
        _ratios.Clear();
        var volume = clip != null ? Analyze(clip, source.timeSamples) : 0f;
        _bridge.OnLipSyncUpdate(new LipSyncInfo { volume = volume, phonemeRatios = _ratios });
    }

    /// <summary>再生位置から RMS 音量を求め、ゼロ交差数で母音を 1 つ推定する。</summary>
    private float Analyze(AudioClip clip, int position)
    {
        var channels = Mathf.Max(1, clip.channels);
        // Near the end of the clip fewer frames remain; at or past the end the volume is 0.
        var frames = Mathf.Min(AnalysisFrames, clip.samples - position);
        if (frames <= 0)
        {
            return 0f;
        }

        // The buffer is reallocated only when the frame count changes, which happens near the
        // clip's end.
        if (_samples == null || _samples.Length != frames * channels)
        {
            _samples = new float[frames * channels];
        }

        clip.GetData(_samples, position);
        var sum = 0f;
        var crossings = 0;
        var previous = 0f;
        for (var i = 0; i < frames; i++)
        {
            // Samples are interleaved, so only the first channel of each frame is read.
            var sample = _samples[i * channels];
            sum += sample * sample;
            if ((sample >= 0f) != (previous >= 0f))
            {
                crossings++;
            }

            previous = sample;
        }

        var rms = Mathf.Sqrt(sum / frames);
        // For example, 50 crossings in 1024 frames at 24000 Hz give about 1172 per second, which
        // selects "A".
        var crossingsPerSecond = (float)crossings / frames * clip.frequency;
        var vowel = crossingsPerSecond < 1000f ? "O"
            : crossingsPerSecond < 1800f ? "A"
            : crossingsPerSecond < 2800f ? "E"
            : crossingsPerSecond < 4000f ? "I"
            : "U";
        _ratios[vowel] = Mathf.Clamp01(rms * MouthGain);
        return rms;
    }
}
