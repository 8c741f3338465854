/*
 * Speaks text through a local AivisSpeech Engine over HTTP. Sentences queued with EnqueueSentence
 * are synthesized through /audio_query and /synthesis, decoded from 16-bit WAV into AudioClips,
 * and played in order by a coroutine that synthesizes the next sentence while the current one
 * plays. A generation counter shared by the loop, the calibration coroutine and every synthesis
 * task lets FlushAndStop or OnDestroy cancel in-flight work: each stage compares its captured
 * generation with the current one and drops its result on mismatch. GET /speakers supplies both
 * the connection status and the default style. Voice style, speed and volume are restored from
 * their stores on Awake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// ローカルの AivisSpeech Engine で文ごとに音声合成し、順番に再生する。
/// 話者一覧・接続状態・声の選択（スタイル ID / 話速 / 音量）と起動案内音声も扱う。
/// </summary>
[DisallowMultipleComponent]
public class AivisSpeechPlayer : MonoBehaviour
{
    /// <summary>AivisSpeech Engine への接続状態の種類。</summary>
    public enum AivisConnectionKind
    {
        Checking,
        Connected,
        /// <summary>
        /// The server answered, but the speaker list was empty.
        /// </summary>
        NoSpeakers,
        /// <summary>
        /// Used only for connection errors, which usually mean nothing is listening at the URL.
        /// </summary>
        NotRunning,
        /// <summary>
        /// Covers other request failures and a speaker list that cannot be parsed.
        /// </summary>
        Error,
    }

    /// <summary>起動時に流す録音済み案内音声の種類（Resources/Sounds/AivisGuidance/&lt;種類&gt;）。</summary>
    public enum StartupGuidanceClipKind
    {
        Install,
        Start,
        Check,
    }

    /// <summary>話者のスタイル（/speakers の styles 要素）。</summary>
    [Serializable]
    public class AivisStyle
    {
        public string name;
        /// <summary>
        /// This id is sent as the speaker parameter to /audio_query and /synthesis and is kept as
        /// CurrentStyleId.
        /// </summary>
        public int id;
    }

    /// <summary>話者（/speakers の要素）。</summary>
    [Serializable]
    public class AivisSpeaker
    {
        public string name;
        /// <summary>
        /// JsonUtility maps JSON keys to fields by name, so these field names must match the
        /// engine's keys exactly.
        /// </summary>
        public string speaker_uuid;
        public AivisStyle[] styles;
    }

    /// <summary>接続状態（種類・表示文・話者数）。</summary>
    public readonly struct AivisConnectionStatus
    {
        public AivisConnectionKind Kind { get; }
        public string Message { get; }
        public int SpeakerCount { get; }

        public AivisConnectionStatus(AivisConnectionKind kind, string message, int speakerCount)
        {
            Kind = kind;
            // A null message is stored as empty, so the message comparison in SetConnectionStatus
            // does not see a spurious change.
            Message = message ?? string.Empty;
            SpeakerCount = speakerCount;
        }

        /// <summary>確認中。</summary>
        public static AivisConnectionStatus Checking => new AivisConnectionStatus(AivisConnectionKind.Checking, "確認中...", 0);
    }

    /// <summary>
    /// JsonUtility cannot parse a top-level array, so FetchSpeakersAsync wraps the response body in
    /// an object under this items field.
    /// </summary>
    [Serializable]
    private class SpeakerList
    {
        public AivisSpeaker[] items;
    }

    private const string DownloadPageUrl = "https://aivis-project.com/";
    /// <summary>
    /// Preferred when no style has been chosen yet; FindDefaultStyleId falls back to the first
    /// speaker that has styles.
    /// </summary>
    private const string DefaultSpeakerName = "コハク";
    private const string DefaultStyleName = "ノーマル";
    /// <summary>
    /// Applies to each of the two synthesis requests; the speaker fetch uses its own 5-second
    /// limit.
    /// </summary>
    private const int SynthesisTimeoutSeconds = 60;

    [SerializeField] private string serverUrl = "http://127.0.0.1:10101";
    [SerializeField] private AudioSource playbackSource;

    private readonly Queue<string> _queue = new Queue<string>();
    private List<AivisSpeaker> _speakers = new List<AivisSpeaker>();
    private Coroutine _loop;
    /// <summary>
    /// Stays true from the first enqueue until the loop drains the queue or FlushAndStop runs, and
    /// backs IsSpeaking.
    /// </summary>
    private bool _loopRunning;
    /// <summary>
    /// Incremented to invalidate every running coroutine and pending synthesis. Each of these
    /// captures the value at start and stops when it no longer matches.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Only synthesized clips are tracked here. Clips loaded from Resources for guidance are not
    /// tracked, so StopAndReleaseClip never destroys them.
    /// </summary>
    private AudioClip _currentClip;

    public static AivisSpeechPlayer Instance { get; private set; }

    public event Action<string> OnSentencePlaybackStarted;
    public event Action OnPlaybackIdle;
    public event Action OnSpeakersUpdated;
    public event Action<AivisConnectionStatus> OnConnectionStatusChanged;
    public event Action<int> OnVolumePercentChanged;

    public string ServerUrl => serverUrl;
    public AudioSource PlaybackSource => playbackSource;
    public IReadOnlyList<AivisSpeaker> Speakers => _speakers;
    public AivisConnectionStatus ConnectionStatus { get; private set; } = AivisConnectionStatus.Checking;
    public int CurrentStyleId { get; private set; }
    public float SpeedScale { get; private set; } = 1f;
    public int VolumePercent { get; private set; } = AivisSpeechVolumeStore.DefaultVolumePercent;

    /// <summary>読み上げ待ち・合成中・再生中なら true。</summary>
    public bool IsSpeaking => _loopRunning;

    /// <summary>マイク調整用の音声を再生中なら true。</summary>
    public bool IsCalibrationPlaying { get; private set; }

    private void Awake()
    {
        // Assigned unconditionally, so the most recently awakened player becomes Instance.
        Instance = this;
        if (playbackSource == null)
        {
            playbackSource = GetComponent<AudioSource>();
        }

        if (playbackSource == null)
        {
            playbackSource = gameObject.AddComponent<AudioSource>();
        }

        playbackSource.playOnAwake = false;
        playbackSource.loop = false;
        VolumePercent = AivisSpeechVolumeStore.Load();
        // The selection store supplies style and speed together.
        if (AivisVoiceSelectionStore.TryLoad(out _, out _, out int styleId, out float speed))
        {
            CurrentStyleId = styleId;
            SpeedScale = speed;
        }

        // A separately saved speed then overrides the speed, so it applies even without a saved
        // style.
        if (AivisVoiceSelectionStore.TryLoadSpeedScale(out float savedSpeed))
        {
            SpeedScale = savedSpeed;
        }
    }

    private void Start()
    {
        // Not awaited; the result reaches listeners through OnConnectionStatusChanged and
        // OnSpeakersUpdated.
        _ = RefreshSpeakersAsync();
    }

    private void OnDestroy()
    {
        // Bumping the generation makes pending synthesis tasks discard their results instead of
        // creating clips after destruction.
        _generation++;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>AivisSpeech アプリがインストールされているか（macOS / Windows のみ判定）。</summary>
    public static bool IsApplicationInstalled()
    {
        if (IsMacOs())
        {
            return AivisSpeechMacOsDesktopApp.IsApplicationInstalled();
        }

        // Every platform other than macOS and Windows reports false.
        return IsWindows() && File.Exists(GetWindowsExecutablePath());
    }

    /// <summary>AivisSpeech アプリを起動する。</summary>
    public static bool TryLaunchAivisSpeechApplication()
    {
        if (IsMacOs())
        {
            return AivisSpeechMacOsDesktopApp.TryLaunch();
        }

        if (!IsWindows() || !File.Exists(GetWindowsExecutablePath()))
        {
            return false;
        }

        try
        {
            // Launching through the shell opens the executable the way a user double-click would;
            // a null process counts as failure.
            return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GetWindowsExecutablePath()) { UseShellExecute = true }) != null;
        }
        catch (Exception e)
        {
            Debug.LogWarning("AivisSpeechPlayer: AivisSpeech の起動に失敗しました: " + e.Message);
            return false;
        }
    }

    /// <summary>AivisSpeech の配布ページを開く。</summary>
    public static bool TryOpenDownloadPage()
    {
        Application.OpenURL(DownloadPageUrl);
        return true;
    }

    private static bool IsMacOs()
        => Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor;

    private static bool IsWindows()
        => Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;

    private static string GetWindowsExecutablePath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "AivisSpeech", "AivisSpeech.exe");

    public void SetStyleId(int styleId)
    {
        // Non-positive ids are ignored, so the current style is kept.
        if (styleId > 0)
        {
            CurrentStyleId = styleId;
        }
    }

    public void SetSpeedScale(float speedScale)
    {
        SpeedScale = AivisVoiceSelectionStore.ClampSpeedScale(speedScale);
    }

    /// <summary>読み上げ音量（0〜100）を設定する。persist なら保存する。</summary>
    public void SetVolumePercent(int volumePercent, bool persist)
    {
        int clamped = AivisSpeechVolumeStore.Clamp(volumePercent);
        // Persisting and notifying are independent: a save happens whenever persist is set, but
        // the event fires only on an actual change.
        bool changed = clamped != VolumePercent;
        VolumePercent = clamped;
        if (persist)
        {
            AivisSpeechVolumeStore.Save(clamped);
        }

        if (changed)
        {
            OnVolumePercentChanged?.Invoke(clamped);
        }
    }

    /// <summary>話者一覧を取り直す。通信に成功したら true。</summary>
    public async Task<bool> RefreshSpeakersAsync()
    {
        var (status, speakers) = await FetchSpeakersAsync();
        SetConnectionStatus(status);
        // On failure the previous speaker list and style stay in place.
        if (speakers == null)
        {
            return false;
        }

        _speakers = new List<AivisSpeaker>(speakers);
        // A default is picked only when no style is set, so a restored or chosen style survives a
        // refresh.
        if (CurrentStyleId <= 0)
        {
            CurrentStyleId = FindDefaultStyleId();
        }

        OnSpeakersUpdated?.Invoke();
        return true;
    }

    /// <summary>エンジンへの接続を確認して状態を更新する。</summary>
    public async Task<AivisConnectionStatus> ProbeConnectionStatusAsync(bool showChecking)
    {
        if (showChecking)
        {
            SetConnectionStatus(AivisConnectionStatus.Checking);
        }

        // Only the status is used here; the fetched speaker list is discarded.
        var (status, _) = await FetchSpeakersAsync();
        SetConnectionStatus(status);
        return status;
    }

    /// <summary>文を読み上げ待ちに追加する。前の文の再生中に次の文を合成する。</summary>
    public void EnqueueSentence(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        _queue.Enqueue(text.Trim());
        // The loop starts only if none is running and the component is active. Otherwise the text
        // waits in the queue until a later enqueue starts the loop.
        if (!_loopRunning && isActiveAndEnabled)
        {
            _loopRunning = true;
            // The loop captures the current generation so that a later flush can retire it.
            _loop = StartCoroutine(PlaybackLoopCoroutine(_generation));
        }
    }

    /// <summary>読み上げ待ちを捨てて再生を止める。</summary>
    public void FlushAndStop()
    {
        // Captured so that OnPlaybackIdle fires only when speech was actually interrupted.
        bool wasSpeaking = _loopRunning;
        _queue.Clear();
        _generation++;
        _loopRunning = false;
        IsCalibrationPlaying = false;
        if (_loop != null)
        {
            StopCoroutine(_loop);
            _loop = null;
        }

        // Releasing the clip after the generation bump lets any still-running stage notice the
        // change instead of touching a stopped source.
        StopAndReleaseClip();
        if (wasSpeaking)
        {
            OnPlaybackIdle?.Invoke();
        }
    }

    /// <summary>録音済みの起動案内音声を再生する。無ければ false。</summary>
    public bool TryPlayStartupGuidanceClip(StartupGuidanceClipKind kind, out float clipSeconds)
    {
        clipSeconds = 0f;
        AudioClip clip = Resources.Load<AudioClip>("Sounds/AivisGuidance/" + kind);
        if (clip == null || playbackSource == null)
        {
            return false;
        }

        StopAndReleaseClip();
        // Guidance clips are not synthesized with a volume scale, so the user volume is applied to
        // the source directly.
        playbackSource.volume = VolumePercent / 100f;
        playbackSource.clip = clip;
        playbackSource.Play();
        clipSeconds = clip.length;
        return true;
    }

    /// <summary>マイク調整用の文を合成して再生し、終わるまで待つ。</summary>
    public IEnumerator PlayCalibrationPhraseCoroutine(string phrase)
    {
        // Calibration takes over the source: queued speech is dropped and the new generation
        // belongs to this coroutine.
        FlushAndStop();
        int generation = _generation;
        Task<AudioClip> task = SynthesizeAsync(phrase, generation);
        while (!task.IsCompleted)
        {
            yield return null;
        }

        // A null result means synthesis failed; a changed generation means another flush took over
        // while waiting.
        if (task.Result == null || generation != _generation)
        {
            yield break;
        }

        PlayClip(task.Result);
        IsCalibrationPlaying = true;
        // Waiting ends when the clip finishes, when a flush clears IsCalibrationPlaying, or when
        // the generation moves on.
        while (IsCalibrationPlaying && generation == _generation && playbackSource.isPlaying)
        {
            yield return null;
        }

        IsCalibrationPlaying = false;
        // Releases the clip only if no flush took over, since a newer owner may already be using
        // the source.
        if (generation == _generation)
        {
            StopAndReleaseClip();
        }
    }

    private IEnumerator PlaybackLoopCoroutine(int generation)
    {
        // Holds at most one sentence whose synthesis was started ahead of time during playback.
        Task<AudioClip> next = null;
        string nextText = null;
        // Continues while a prefetched task or a queued sentence remains and this loop is still
        // current.
        while (generation == _generation && (next != null || _queue.Count > 0))
        {
            if (next == null)
            {
                nextText = _queue.Dequeue();
                next = SynthesizeAsync(nextText, generation);
            }

            Task<AudioClip> current = next;
            string text = nextText;
            next = null;
            // The task is polled once per frame, so the coroutine never blocks the main thread.
            while (!current.IsCompleted)
            {
                yield return null;
            }

            if (generation != _generation)
            {
                yield break;
            }

            // A failed sentence is skipped, and the loop moves on to the prefetched or next queued
            // sentence.
            if (current.Result == null)
            {
                continue;
            }

            PlayClip(current.Result);
            OnSentencePlaybackStarted?.Invoke(text);
            while (generation == _generation && playbackSource.isPlaying)
            {
                // Prefetches at most one sentence ahead. For example, with A, B and C queued, B is
                // synthesized while A plays, and C only starts once B begins playing.
                if (next == null && _queue.Count > 0)
                {
                    nextText = _queue.Dequeue();
                    next = SynthesizeAsync(nextText, generation);
                }

                yield return null;
            }

            if (generation == _generation)
            {
                StopAndReleaseClip();
            }
        }

        // A superseded loop exits without touching _loopRunning or _loop, which may now belong to
        // a newer loop.
        if (generation != _generation)
        {
            yield break;
        }

        _loopRunning = false;
        _loop = null;
        OnPlaybackIdle?.Invoke();
    }

    private void PlayClip(AudioClip clip)
    {
        StopAndReleaseClip();
        _currentClip = clip;
        // Volume is left at full because VolumePercent is already applied as volumeScale during
        // synthesis.
        playbackSource.volume = 1f;
        playbackSource.clip = clip;
        playbackSource.Play();
    }

    private void StopAndReleaseClip()
    {
        if (playbackSource != null)
        {
            playbackSource.Stop();
            playbackSource.clip = null;
        }

        if (_currentClip != null)
        {
            // Synthesized clips are created at runtime, so they are destroyed here to free them
            // when they are replaced or stopped.
            Destroy(_currentClip);
            _currentClip = null;
        }
    }

    private void SetConnectionStatus(AivisConnectionStatus status)
    {
        AivisConnectionStatus previous = ConnectionStatus;
        ConnectionStatus = status;
        // Listeners are notified only when the kind, speaker count or message differs from the
        // previous status.
        if (previous.Kind != status.Kind || previous.SpeakerCount != status.SpeakerCount || previous.Message != status.Message)
        {
            OnConnectionStatusChanged?.Invoke(status);
        }
    }

    private int FindDefaultStyleId()
    {
        // Prefers the speaker with the default name that has at least one style; otherwise takes
        // the first speaker with styles.
        AivisSpeaker speaker = _speakers.Find(s => s != null && s.name?.Trim() == DefaultSpeakerName && s.styles != null && s.styles.Length > 0)
            ?? _speakers.Find(s => s != null && s.styles != null && s.styles.Length > 0);
        if (speaker == null)
        {
            return 0;
        }

        // Prefers the default style name and otherwise the speaker's first style; the result is 0
        // when nothing usable exists.
        AivisStyle style = Array.Find(speaker.styles, s => s != null && s.name?.Trim() == DefaultStyleName) ?? speaker.styles[0];
        return style != null ? style.id : 0;
    }

    /// <summary>
    /// The trailing slash is trimmed so that appending "/speakers" never produces a double slash.
    /// </summary>
    private string BaseUrl => (string.IsNullOrWhiteSpace(serverUrl) ? "http://127.0.0.1:10101" : serverUrl.Trim()).TrimEnd('/');

    /// <summary>GET /speakers を取得し、接続状態と話者一覧（失敗時 null）を返す。</summary>
    private async Task<(AivisConnectionStatus status, AivisSpeaker[] speakers)> FetchSpeakersAsync()
    {
        using (UnityWebRequest request = UnityWebRequest.Get(BaseUrl + "/speakers"))
        {
            await UnityWebRequestAwaiter.SendWebRequestAsync(request, 5);
            if (request.result != UnityWebRequest.Result.Success)
            {
                // Only a connection error is read as the engine not running; HTTP errors and other
                // failures count as Error.
                bool notRunning = request.result == UnityWebRequest.Result.ConnectionError;
                return (new AivisConnectionStatus(
                    notRunning ? AivisConnectionKind.NotRunning : AivisConnectionKind.Error,
                    (notRunning ? "Aivis Speech: 起動していません" : "Aivis Speech: 接続エラー") + " (" + request.error + ")",
                    0), null);
            }

            AivisSpeaker[] speakers;
            try
            {
                // A null items array, for example from a JSON null body, is treated as an empty
                // list.
                speakers = JsonUtility.FromJson<SpeakerList>("{\"items\":" + request.downloadHandler.text + "}")?.items ?? Array.Empty<AivisSpeaker>();
            }
            catch (Exception e)
            {
                return (new AivisConnectionStatus(AivisConnectionKind.Error, "Aivis Speech: 話者一覧を読めません (" + e.Message + ")", 0), null);
            }

            // An empty list is returned as non-null, so RefreshSpeakersAsync treats it as a
            // successful fetch with status NoSpeakers.
            return speakers.Length > 0
                ? (new AivisConnectionStatus(AivisConnectionKind.Connected, $"Aivis Speech: 接続済み（話者 {speakers.Length}）", speakers.Length), speakers)
                : (new AivisConnectionStatus(AivisConnectionKind.NoSpeakers, "Aivis Speech: 話者が登録されていません", 0), speakers);
        }
    }

    /// <summary>POST /audio_query → 話速・音量を書き換え → POST /synthesis で WAV を得て AudioClip にする。失敗時 null。</summary>
    private async Task<AudioClip> SynthesizeAsync(string text, int generation)
    {
        try
        {
            // Fetches speakers lazily when no style is set and none have been fetched yet.
            if (CurrentStyleId <= 0 && _speakers.Count == 0)
            {
                await RefreshSpeakersAsync();
            }

            int styleId = CurrentStyleId > 0 ? CurrentStyleId : FindDefaultStyleId();
            // The first generation check comes after the possible speaker fetch, so a flush during
            // that fetch also stops this synthesis.
            if (styleId <= 0 || generation != _generation)
            {
                return null;
            }

            string query;
            using (UnityWebRequest request = CreatePost(BaseUrl + "/audio_query?text=" + UnityWebRequest.EscapeURL(text) + "&speaker=" + styleId, null))
            {
                await UnityWebRequestAwaiter.SendWebRequestAsync(request, SynthesisTimeoutSeconds);
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("AivisSpeechPlayer: audio_query 失敗: " + request.error);
                    return null;
                }

                query = request.downloadHandler.text;
            }

            // The engine's query JSON is edited in place. For example, VolumePercent 80 writes
            // volumeScale 0.8.
            query = SetJsonNumber(query, "speedScale", SpeedScale);
            query = SetJsonNumber(query, "volumeScale", VolumePercent / 100f);
            if (generation != _generation)
            {
                return null;
            }

            using (UnityWebRequest request = CreatePost(BaseUrl + "/synthesis?speaker=" + styleId, query))
            {
                await UnityWebRequestAwaiter.SendWebRequestAsync(request, SynthesisTimeoutSeconds);
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("AivisSpeechPlayer: synthesis 失敗: " + request.error);
                    return null;
                }

                // Checking after the final await means a superseded synthesis returns null without
                // creating a clip.
                return generation == _generation ? CreateClipFromWav(request.downloadHandler.data, "aivis_" + styleId) : null;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("AivisSpeechPlayer: 音声合成に失敗しました: " + e.Message);
            return null;
        }
    }

    private static UnityWebRequest CreatePost(string url, string json)
    {
        // audio_query carries its parameters in the URL and sends no body; synthesis sends the
        // edited query JSON as UTF-8.
        var request = new UnityWebRequest(url, "POST", new DownloadHandlerBuffer(), json == null ? null : new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)));
        request.SetRequestHeader("Content-Type", "application/json");
        return request;
    }

    private static string SetJsonNumber(string json, string key, float value)
    {
        // The invariant culture ensures a period as the decimal point; "0.###" writes 1.25 as
        // "1.25" and 1 as "1".
        string number = value.ToString("0.###", CultureInfo.InvariantCulture);
        var pattern = new Regex("(\"" + key + "\"\\s*:\\s*)[-+0-9.eE]+");
        // Replaces only the first numeric value of the key. If the key is absent, the pair is
        // inserted right after the first brace, as in {"speedScale":1.0} becoming
        // {"speedScale":1.25}.
        return pattern.IsMatch(json)
            ? pattern.Replace(json, "${1}" + number, 1)
            : json.Insert(json.IndexOf('{') + 1, "\"" + key + "\":" + number + ",");
    }

    /// <summary>16bit PCM の WAV を AudioClip にする。</summary>
    private static AudioClip CreateClipFromWav(byte[] wav, string clipName)
    {
        // The first 12 bytes must hold "RIFF" at offset 0 and "WAVE" at offset 8 before any chunks
        // are read.
        if (wav == null || wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
        {
            Debug.LogWarning("AivisSpeechPlayer: WAV ではない応答です。");
            return null;
        }

        // Channels default to 1 while sample rate and bit depth default to 0, so a data chunk seen
        // before any fmt chunk is rejected.
        int channels = 1, sampleRate = 0, bits = 0;
        int pos = 12;
        // Walks the chunks after the 12-byte header; each chunk has a 4-byte id and a 4-byte size
        // before its body.
        while (pos + 8 <= wav.Length)
        {
            string chunkId = Encoding.ASCII.GetString(wav, pos, 4);
            int size = BitConverter.ToInt32(wav, pos + 4);
            int body = pos + 8;
            if (chunkId == "fmt ")
            {
                // Within the fmt body, the channel count is at offset 2, the sample rate at 4 and
                // the bits per sample at 14.
                channels = BitConverter.ToInt16(wav, body + 2);
                sampleRate = BitConverter.ToInt32(wav, body + 4);
                bits = BitConverter.ToInt16(wav, body + 14);
            }
            else if (chunkId == "data")
            {
                if (bits != 16 || sampleRate <= 0 || channels <= 0)
                {
                    Debug.LogWarning($"AivisSpeechPlayer: 未対応の WAV 形式です（{bits}bit / {sampleRate}Hz / {channels}ch）。");
                    return null;
                }

                // The size is limited to the bytes actually present, halved for 16-bit samples,
                // and trimmed to whole frames. For example, 10 bytes of stereo give 5 samples,
                // trimmed to 4.
                int count = Math.Min(size, wav.Length - body) / 2;
                count -= count % channels;
                var samples = new float[count];
                for (int i = 0; i < count; i++)
                {
                    // Dividing by 32768 maps the signed 16-bit range onto roughly -1 to 1, as
                    // AudioClip data expects.
                    samples[i] = BitConverter.ToInt16(wav, body + i * 2) / 32768f;
                }

                // The clip length is given in frames, that is, samples per channel.
                AudioClip clip = AudioClip.Create(clipName, count / channels, channels, sampleRate, false);
                clip.SetData(samples, 0);
                return clip;
            }

            // Chunks are padded to an even length, so an odd size skips one extra byte.
            pos = body + size + (size & 1);
        }

        Debug.LogWarning("AivisSpeechPlayer: WAV に data チャンクがありません。");
        return null;
    }
}
