/*
 * Records from Unity's Microphone into a looping AudioClip, and every frame cuts newly written
 * samples into fixed chunkMilliseconds chunks. Each chunk is averaged to mono, linearly resampled
 * to 16 kHz and raised through OnPcmChunk as 16-bit little-endian bytes. StartCapture checks a
 * failure cooldown, permission (requesting it in a coroutine) and device presence;
 * StartCaptureRoutine then tries the BuildAttemptList candidates through TryBeginCapture and waits
 * for first data. Update attempts a restart when recording stops, and TearDownCapture resets the
 * shared state before every attempt and on stop. OnCaptureReady fires once per capture when data
 * first arrives, and OnCaptureLost only after that.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Unity Microphone からマイク音声を取得し、ユーザーの発話単位ではなく小チャンクで発行する。
/// 取得済み音声は 16kHz / mono / PCM16LE に正規化する。
/// 発火しない場合は他アプリの掴み・権限・デバイス指定を疑う。
/// </summary>
public class MicrophonePcmCapture : MonoBehaviour
{
    /// <summary>
    /// Each payload holds _outputChunkSampleCount samples at two bytes each, which is 640 bytes for
    /// the default 20 ms.
    /// </summary>
    public event Action<byte[]> OnPcmChunk;
    public event Action OnCaptureReady;
    public event Action OnCaptureLost;
    public event Action OnPermissionDenied;

    /// <summary>
    /// チェックで発火ログを出力する。
    /// </summary>
    [Header("デバッグ")]
    [SerializeField] private bool logCapture;

    public const int InputSampleRate = 16000;
    public const int Channels = 1;

    [Header("マイク設定")]
    [SerializeField] private int chunkMilliseconds = 20;
    /// <summary>
    /// Ring-buffer length passed to Microphone.Start, raised to at least 2 seconds.
    /// </summary>
    [SerializeField] private int microphoneBufferSeconds = 10;

    private const string MicChildName = "MicCaptureAudio";

    private string _deviceName;
    private string _microphoneApiName;
    private AudioClip _micClip;
    private AudioSource _micSource;
    /// <summary>
    /// Next sample frame to read in the looping clip; it is advanced modulo the clip length.
    /// </summary>
    private int _lastSamplePosition;
    /// <summary>
    /// Samples per emitted chunk at 16 kHz, fixed in Awake.
    /// </summary>
    private int _outputChunkSampleCount;
    /// <summary>
    /// Samples read from the clip per chunk at the device rate, so each read covers the same
    /// duration as one output chunk.
    /// </summary>
    private int _micReadChunkSampleCount;
    private int _captureSampleRate = InputSampleRate;
    private bool _isCapturing;
    private bool _hasReceivedData;
    private bool _permissionRequestInFlight;
    private bool _startRoutineRunning;
    private float _inputLevel;
    private float _lastChunkRms;
    private string _lastStartFailureMessage = string.Empty;
    private bool _loggedRecordingStopped;
    private bool _loggedAllCandidatesFailed;
    private float _recordingLostSeconds;
    private float _lastEmittedChunkRealtime;
    /// <summary>
    /// Set 3 seconds ahead after every candidate fails; StartCapture refuses until then, and a
    /// successful start clears it.
    /// </summary>
    private float _nextStartAllowedRealtime;
    private int _emittedChunkCount;
    private Coroutine _startCoroutine;

    private const float RecordingLostRestartSeconds = 0.4f;
    private const float FailedStartCooldownSeconds = 3f;

    public bool IsCapturing => _isCapturing;

    /// <summary>開始処理中（コルーチン実行中または受信待ち）。</summary>
    public bool IsStarting =>
        (_isCapturing || _startRoutineRunning) && !_hasReceivedData;

    public string ActiveDeviceName => _deviceName;

    public float InputLevel => _inputLevel;

    public float LastChunkRms => _lastChunkRms;

    public string LastStartFailureMessage => _lastStartFailureMessage;

    public bool IsPermissionRequestInFlight => _permissionRequestInFlight;

    public bool HasReceivedData => _hasReceivedData;

    /// <summary>Start 済みで直近に PCM チャンクを送出したか（IsRecording 誤判定の補正用）。</summary>
    public bool IsReceivingAudio =>
        _isCapturing
        && _hasReceivedData
        && _lastEmittedChunkRealtime > 0f
        && Time.realtimeSinceStartup - _lastEmittedChunkRealtime < 0.85f;

    private void Awake()
    {
        // Example: 16000 × 0.02 = 320 samples; Max keeps a zero or negative chunkMilliseconds at
        // 1.
        _outputChunkSampleCount = Mathf.Max(1, Mathf.RoundToInt(
            InputSampleRate * (chunkMilliseconds / 1000f)));
        _micReadChunkSampleCount = _outputChunkSampleCount;
        EnsureMicChild();
    }

    public bool StartCapture()
    {
        // True here means a start is in progress or already running, not that audio is flowing.
        if (_isCapturing || _startRoutineRunning)
        {
            return true;
        }

        if (Time.realtimeSinceStartup < _nextStartAllowedRealtime)
        {
            return false;
        }

        // Without permission the request coroutine starts once, and it calls StartCapture again
        // after the prompt settles.
        if (!Application.HasUserAuthorization(UserAuthorization.Microphone))
        {
            SetStartFailure("権限なし");
            if (!_permissionRequestInFlight)
            {
                StartCoroutine(RequestPermissionThenStart());
            }

            return false;
        }

        if (Microphone.devices == null || Microphone.devices.Length == 0)
        {
            SetStartFailure("見つかりません");
            Debug.LogError("MicrophonePcmCapture: マイクデバイスが見つかりません。");
            return false;
        }

        // The handle is kept so StopCapture can cancel a pending start.
        _startCoroutine = StartCoroutine(StartCaptureRoutine());
        return true;
    }

    /// <summary>アプリ前面復帰や UI 表示時に、未開始なら再度マイクを開く。</summary>
    public void RetryAfterApplicationFocus()
    {
        if (!isActiveAndEnabled || _permissionRequestInFlight)
        {
            return;
        }

        if (!Application.HasUserAuthorization(UserAuthorization.Microphone))
        {
            if (!_isCapturing && !_startRoutineRunning)
            {
                StartCoroutine(RequestPermissionThenStart());
            }

            return;
        }

        // Clearing the failure text stops the status probe from showing it, but the cooldown in
        // StartCapture still applies.
        ClearStartFailure();
        if (!_isCapturing && !_startRoutineRunning)
        {
            StartCapture();
        }
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus)
        {
            RetryAfterApplicationFocus();
        }
    }

    /// <summary>失敗直後・ユーザー操作時に、ステータスの失敗表示を消して再試行できるようにする。</summary>
    public void ClearStartFailure()
    {
        _lastStartFailureMessage = string.Empty;
    }

    public void StopCapture()
    {
        if (_startCoroutine != null)
        {
            StopCoroutine(_startCoroutine);
            _startCoroutine = null;
        }

        _startRoutineRunning = false;

        // Read before teardown because TearDownCapture clears _hasReceivedData; listeners hear of
        // a loss only if data had arrived.
        bool wasReady = _hasReceivedData;
        TearDownCapture();
        if (wasReady)
        {
            OnCaptureLost?.Invoke();
        }
    }

    private IEnumerator RequestPermissionThenStart()
    {
        // The flag stops StartCapture and RetryAfterApplicationFocus from starting a second
        // request while the prompt is open.
        _permissionRequestInFlight = true;
        yield return Application.RequestUserAuthorization(UserAuthorization.Microphone);
        yield return WaitForMicrophoneAuthorizationSettled();
        _permissionRequestInFlight = false;

        if (!Application.HasUserAuthorization(UserAuthorization.Microphone))
        {
            SetStartFailure("権限なし");
            Debug.LogError("MicrophonePcmCapture: マイク権限が許可されませんでした。");
            OnPermissionDenied?.Invoke();
            yield break;
        }

        StartCapture();
    }

    /// <summary>
    /// Waits one frame plus 0.15 s, then polls up to five times at 0.1 s intervals. That is at most
    /// about 0.65 s, and it returns early once permission reads true.
    /// </summary>
    private static IEnumerator WaitForMicrophoneAuthorizationSettled()
    {
        // プロンプト直後は Microphone 権限の反映がずれることがある。
        yield return null;
        yield return new WaitForSecondsRealtime(0.15f);

        for (int attempt = 0; attempt < 5; attempt++)
        {
            if (Application.HasUserAuthorization(UserAuthorization.Microphone))
            {
                break;
            }

            yield return new WaitForSecondsRealtime(0.1f);
        }
    }

    private IEnumerator StartCaptureRoutine()
    {
        _startRoutineRunning = true;
        // Clears any earlier failure text for the new attempt.
        SetStartFailure(string.Empty);

        // ブラウザ / CoreAudio がマイク開始直前に他アプリの掴みを解放するまで待つ。
        yield return null;
        yield return new WaitForSecondsRealtime(0.35f);

        var attempts = BuildAttemptList();
        bool started = false;

        for (int i = 0; i < attempts.Count; i++)
        {
            (string api, string display, int frequency) = attempts[i];
            if (TryBeginCapture(api, display, frequency))
            {
                started = true;
                break;
            }

            // Every failed candidate is followed by a 0.2 s pause, including the last one.
            yield return new WaitForSecondsRealtime(0.2f);
        }

        _startRoutineRunning = false;
        _startCoroutine = null;

        if (!started)
        {
            SetStartFailure("開始に失敗しました");
            // Blocks StartCapture, including the automatic restart from Update, for 3 seconds. The
            // warning below is logged once until some start succeeds.
            _nextStartAllowedRealtime = Time.realtimeSinceStartup + FailedStartCooldownSeconds;
            if (!_loggedAllCandidatesFailed)
            {
                _loggedAllCandidatesFailed = true;
                Debug.LogWarning(
                    "MicrophonePcmCapture: すべての開始候補に失敗しました。数秒後に再試行します。");
            }

            yield break;
        }

        _loggedAllCandidatesFailed = false;

        // IsRecording が true でも、他アプリがストリームを掴んでいると GetPosition が 0 のままになる。
        const float deadlineSeconds = 12f;
        float deadline = Time.realtimeSinceStartup + deadlineSeconds;
        // Ends when data arrives, when Update tears the capture down, or after 12 seconds.
        while (_isCapturing && !_hasReceivedData && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }

        if (_isCapturing && !_hasReceivedData)
        {
            // MicrophoneStatusProbe matches this exact text to show its other-app-in-use status.
            SetStartFailure("音声が来ません");
            Debug.LogWarning(
                "MicrophonePcmCapture: マイクは開いていますが音声データが来ません。 "
                + "Zoom / Teams を終了し、USB マイクのミュートと OS の入力デバイスを確認してください。");
        }
    }

    /// <summary>
    /// 送出形式は 16kHz / mono / s16le。
    /// USB マイクは OS 既定だと無音を掴むことがあるため、
    /// 物理マイクを最優先とし、<c>deviceName == null</c> は最後の手段にする。
    /// </summary>
    private static System.Collections.Generic.List<(string api, string display, int frequency)> BuildAttemptList()
    {
        var attempts = new System.Collections.Generic.List<(string api, string display, int frequency)>(6);

        string preferredPhysicalDevice = MicrophoneDeviceFilter.GetPreferredPhysicalDeviceName();
        if (!string.IsNullOrEmpty(preferredPhysicalDevice))
        {
            // 48kHz から試し、送出時に 16kHz へ変換する
            attempts.Add((preferredPhysicalDevice, preferredPhysicalDevice, 48000));
            attempts.Add((preferredPhysicalDevice, preferredPhysicalDevice, 44100));
            // 16 kHz is tried last; it skips resampling, but only comes into play if both higher
            // rates fail.
            attempts.Add((preferredPhysicalDevice, preferredPhysicalDevice, InputSampleRate));
            return attempts;
        }

        // 物理入力が列挙できない稀な環境だけ OS 既定（VB-CABLE 等を掴む可能性はある）
        attempts.Add((null, "(default)", 48000));
        attempts.Add((null, "(default)", 44100));
        return attempts;
    }

    private bool TryBeginCapture(string apiName, string displayName, int frequency)
    {
        // Tearing down first means every attempt starts from a closed microphone and reset state.
        TearDownCapture();

        Microphone.GetDeviceCaps(apiName, out int minFreq, out int maxFreq);
        // Zero caps skip the range check. Otherwise a rate outside the device range, e.g. 48000 on
        // a device reporting 8000–44100, is rejected without calling Start.
        if (minFreq > 0 && maxFreq > 0)
        {
            if (frequency < minFreq || frequency > maxFreq)
            {
                return false;
            }
        }

        if (frequency > 96000)
        {
            return false;
        }

        AudioClip clip;
        try
        {
            clip = Microphone.Start(
                apiName,
                true,
                Mathf.Max(2, microphoneBufferSeconds),
                frequency);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"MicrophonePcmCapture: Start 例外 device={displayName} freq={frequency}: {ex.Message}");
            return false;
        }

        // A clip that exists but is not recording is ended, so the device is released before the
        // next candidate.
        if (clip == null || !Microphone.IsRecording(apiName))
        {
            SafeEnd(apiName);
            return false;
        }

        _deviceName = displayName;
        _microphoneApiName = apiName;
        _micClip = clip;
        _captureSampleRate = frequency > 0 ? frequency : InputSampleRate;
        // Example: 44100 × 0.02 = 882 device samples per chunk, later resampled into 320.
        _micReadChunkSampleCount = Mathf.Max(1, Mathf.RoundToInt(
            _captureSampleRate * (chunkMilliseconds / 1000f)));
        _lastSamplePosition = 0;
        _isCapturing = true;
        _hasReceivedData = false;
        _inputLevel = 0f;
        _lastChunkRms = 0f;
        _lastStartFailureMessage = string.Empty;
        _loggedRecordingStopped = false;
        _loggedAllCandidatesFailed = false;
        _recordingLostSeconds = 0f;
        _lastEmittedChunkRealtime = 0f;
        // A successful start lifts any remaining cooldown.
        _nextStartAllowedRealtime = 0f;
        _emittedChunkCount = 0;

        EnsureMicChild();
        _micSource.clip = clip;
        _micSource.loop = true;
        _micSource.mute = false;
        // 極端に下げすぎると PCM が無音化することがある
        _micSource.volume = 0.001f;
        _micSource.bypassListenerEffects = true;
        _micSource.bypassEffects = true;
        _micSource.spatialBlend = 0f;
        // Priority 0 is the highest AudioSource priority, so this source is not culled when many
        // sources play.
        _micSource.priority = 0;
        _micSource.Play();

        Debug.Log(
            $"<color=green>MicrophonePcmCapture: 開始 device={displayName} freq={_captureSampleRate}Hz "
            + $"caps={minFreq}-{maxFreq}</color>");
        return true;
    }

    private void Update()
    {
        if (!_isCapturing || _micClip == null)
        {
            return;
        }

        string apiName = _microphoneApiName;
        if (!Microphone.IsRecording(apiName))
        {
            _recordingLostSeconds += Time.unscaledDeltaTime;
            // IsRecording dropouts shorter than 0.4 s of unscaled time are ignored; the counter
            // resets whenever recording is seen again.
            if (_recordingLostSeconds < RecordingLostRestartSeconds)
            {
                return;
            }

            if (!_loggedRecordingStopped)
            {
                _loggedRecordingStopped = true;
                Debug.LogWarning(
                    "MicrophonePcmCapture: IsRecording=false になりました。キャプチャを張り直します。");
            }

            // After teardown _isCapturing is false, so later frames return at the top until
            // StartCapture succeeds. A restart refused by the cooldown is not retried from here.
            bool wasReady = _hasReceivedData;
            TearDownCapture();
            if (wasReady)
            {
                OnCaptureLost?.Invoke();
            }

            if (!_startRoutineRunning)
            {
                StartCapture();
            }

            return;
        }

        _recordingLostSeconds = 0f;
        _loggedRecordingStopped = false;

        // 録音開始後に AudioSource が止まると clip が進まないことがある。
        if (_micSource != null
            && _micSource.clip == _micClip
            && !_micSource.isPlaying)
        {
            _micSource.Play();
        }

        int position = Microphone.GetPosition(apiName);
        // Position 0 means the clip has not written yet, so both readiness and reading wait.
        if (position <= 0)
        {
            return;
        }

        // The first positive position marks the capture ready, firing OnCaptureReady once.
        MarkCaptureReady();

        if (position == _lastSamplePosition)
        {
            // With no new samples, the meter falls instead of freezing.
            DecayInputLevel();
            return;
        }

        // Only whole chunks are read. A remainder smaller than one chunk waits for the next frame,
        // because _lastSamplePosition moves only by full chunks.
        int available = GetAvailableSampleCount(_lastSamplePosition, position, _micClip.samples);

        while (available >= _micReadChunkSampleCount)
        {
            float[] interleaved = ExtractMicFloats(_lastSamplePosition, _micReadChunkSampleCount);
            // Wraps at the clip end, e.g. 479500 + 960 in a 480000-sample clip becomes 460.
            _lastSamplePosition = (_lastSamplePosition + _micReadChunkSampleCount) % _micClip.samples;
            available -= _micReadChunkSampleCount;

            float[] mono = DownmixIfNeeded(interleaved, _micClip.channels);
            EmitResampledChunk(mono);
        }
    }

    private void EmitResampledChunk(float[] captureMono)
    {
        byte[] pcmData = ResampleToOutputPcm16(captureMono);
        _lastEmittedChunkRealtime = Time.realtimeSinceStartup;
        OnPcmChunk?.Invoke(pcmData);
        _emittedChunkCount++;
        // With logCapture on, this logs every 50 chunks, about once per second at 20 ms.
        if (logCapture && _emittedChunkCount % 50 == 0)
        {
            Debug.Log($"MicrophonePcmCapture: chunks={_emittedChunkCount}");
        }
    }

    private void MarkCaptureReady()
    {
        if (_hasReceivedData)
        {
            return;
        }

        _hasReceivedData = true;
        _lastStartFailureMessage = string.Empty;
        Debug.Log(
            $"<color=green>MicrophonePcmCapture: 音声データの取得を開始しました"
            + $"（{_captureSampleRate}Hz → {InputSampleRate}Hz）。</color>");
        OnCaptureReady?.Invoke();
    }

    private void EnsureMicChild()
    {
        // Reuses an existing child and AudioSource, so Awake and each start can call this without
        // creating duplicates.
        Transform micChild = transform.Find(MicChildName);
        if (micChild == null)
        {
            var childObject = new GameObject(MicChildName);
            childObject.transform.SetParent(transform, false);
            micChild = childObject.transform;
        }

        _micSource = micChild.GetComponent<AudioSource>();
        if (_micSource == null)
        {
            _micSource = micChild.gameObject.AddComponent<AudioSource>();
        }

        // Kept off so the source plays only once TryBeginCapture assigns a clip.
        _micSource.playOnAwake = false;
        _micSource.loop = true;
    }

    private void TearDownCapture()
    {
        if (_micSource != null)
        {
            try
            {
                if (_micSource.isPlaying)
                {
                    _micSource.Stop();
                }

                _micSource.clip = null;
            }
            catch (Exception)
            {
                // デバイス切断時に Source が無効化されていることがある
            }
        }

        SafeEnd(_microphoneApiName);
        _micClip = null;
        _deviceName = null;
        _microphoneApiName = null;
        _isCapturing = false;
        _hasReceivedData = false;
        // Rate and read size return to the 16 kHz defaults. The cooldown, the chunk counter and
        // the once-only log flags are left as they are.
        _captureSampleRate = InputSampleRate;
        _micReadChunkSampleCount = _outputChunkSampleCount;
        _lastSamplePosition = 0;
        _inputLevel = 0f;
        _lastChunkRms = 0f;
        _recordingLostSeconds = 0f;
        _lastEmittedChunkRealtime = 0f;
    }

    private static void SafeEnd(string apiName)
    {
        try
        {
            if (Microphone.IsRecording(apiName))
            {
                Microphone.End(apiName);
            }
        }
        catch (Exception)
        {
            // 切断済みデバイスでは End が例外を出すことがある
        }
    }

    private void SetStartFailure(string message)
    {
        _lastStartFailureMessage = message ?? string.Empty;
    }

    private void DecayInputLevel()
    {
        // Moves 4 units per second toward zero, so a full level of 1 empties after 0.25 s of
        // frames without new samples.
        _inputLevel = Mathf.MoveTowards(_inputLevel, 0f, Time.unscaledDeltaTime * 4f);
    }

    private void OnDestroy()
    {
        StopCapture();
    }

    /// <summary>
    /// Example in a 480000-sample clip: last 479500 and current 300 give 480000 − 479500 + 300 =
    /// 800 new samples.
    /// </summary>
    private static int GetAvailableSampleCount(int lastPosition, int currentPosition, int clipSamples)
    {
        if (currentPosition >= lastPosition)
        {
            return currentPosition - lastPosition;
        }

        return clipSamples - lastPosition + currentPosition;
    }

    /// <summary>
    /// Positions and counts are in frames; the buffer holds frames × channels interleaved values.
    /// </summary>
    private float[] ExtractMicFloats(int startSample, int sampleCount)
    {
        int channelCount = Mathf.Max(1, _micClip.channels);
        float[] interleaved = new float[sampleCount * channelCount];
        int endSample = startSample + sampleCount;

        if (endSample <= _micClip.samples)
        {
            _micClip.GetData(interleaved, startSample);
        }
        else
        {
            int firstSegment = _micClip.samples - startSample;
            float[] first = new float[firstSegment * channelCount];
            float[] second = new float[(sampleCount - firstSegment) * channelCount];

            _micClip.GetData(first, startSample);
            _micClip.GetData(second, 0);

            Array.Copy(first, 0, interleaved, 0, first.Length);
            Array.Copy(second, 0, interleaved, first.Length, second.Length);
        }

        return interleaved;
    }

    private static float[] DownmixIfNeeded(float[] interleaved, int channels)
    {
        // Averages each frame's channels, so a stereo frame (0.2, 0.6) becomes 0.4; mono input is
        // returned as the same array.
        channels = Mathf.Max(1, channels);
        if (channels == 1)
        {
            return interleaved;
        }

        int frameCount = interleaved.Length / channels;
        var mono = new float[frameCount];
        for (int frame = 0; frame < frameCount; frame++)
        {
            float sum = 0f;
            for (int c = 0; c < channels; c++)
            {
                sum += interleaved[frame * channels + c];
            }

            mono[frame] = sum / channels;
        }

        return mono;
    }

    /// <summary>
    /// 端末のキャプチャレートを 16kHz に線形補間で落とし、PCM16LE に変換する。
    /// 16kHz 端末では等倍（補間なし）でそのまま通す。
    /// </summary>
    private byte[] ResampleToOutputPcm16(float[] source)
    {
        // Output length is always the fixed chunk from Awake (320 for 20 ms), whatever the capture
        // rate.
        var output = new float[_outputChunkSampleCount];

        if (_captureSampleRate == InputSampleRate || source == null || source.Length == 0)
        {
            // Equal rates copy directly; if there are fewer source samples, the rest of the chunk
            // stays zero.
            int copyCount = Mathf.Min(source != null ? source.Length : 0, output.Length);
            if (source != null && copyCount > 0)
            {
                Array.Copy(source, 0, output, 0, copyCount);
            }
        }
        else
        {
            // Example at 44100 Hz: the ratio is 2.75625, so output 319 reads source 879.24,
            // blending indices 879 and 880 with t 0.24. At 48000 Hz the ratio 3 gives whole
            // indices and t 0.
            float ratio = _captureSampleRate / (float)InputSampleRate;
            for (int i = 0; i < output.Length; i++)
            {
                float srcIndex = i * ratio;
                int lowerIndex = Mathf.Clamp((int)srcIndex, 0, source.Length - 1);
                int upperIndex = Mathf.Min(lowerIndex + 1, source.Length - 1);
                float t = srcIndex - lowerIndex;
                output[i] = Mathf.Lerp(source[lowerIndex], source[upperIndex], t);
            }
        }

        // The meter uses the resampled floats before quantisation.
        UpdateInputLevel(output);

        byte[] pcmData = new byte[output.Length * 2];
        for (int i = 0; i < output.Length; i++)
        {
            // Scaled by 32767 and clamped; the cast truncates, so 0.5 becomes 16383 and -1 becomes
            // -32767.
            short sample = (short)Mathf.Clamp(output[i] * short.MaxValue, short.MinValue, short.MaxValue);
            // Low byte first makes the PCM little-endian: 16383 (0x3FFF) is written as 0xFF, 0x3F.
            pcmData[i * 2] = (byte)(sample & 0xFF);
            pcmData[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
        }

        return pcmData;
    }

    private void UpdateInputLevel(float[] samples)
    {
        if (samples == null || samples.Length == 0)
        {
            return;
        }

        float rms = PcmAudioMetrics.ComputeRms(samples);
        _lastChunkRms = rms;
        float target = PcmAudioMetrics.NormalizeRmsForMeter(rms);
        // Rises faster than it falls. From 0 toward a target of 1 it reaches 0.65, then 0.8775;
        // falling covers 35% of the gap per chunk.
        _inputLevel = target > _inputLevel
            ? Mathf.Lerp(_inputLevel, target, 0.65f)
            : Mathf.Lerp(_inputLevel, target, 0.35f);
    }
}
