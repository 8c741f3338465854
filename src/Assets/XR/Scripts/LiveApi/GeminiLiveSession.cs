/*
 * Runs one WebSocket session with the Gemini Live API. ConnectAsync closes any earlier socket,
 * opens a new one with the stored key and starts a background receive loop. It then sends a setup
 * message built from character, tool, memory and mode settings, and polls until the server
 * confirms setup or 15 seconds pass. Outgoing audio, text and tool replies all go through
 * SendTextAsync, which allows one write at a time. The receive loop parses messages off the main
 * thread and queues callbacks for Update, each tied to the socket that produced it. Closes, goAway
 * and receive errors all end in HandleSocketClosed, which separates authentication failures from
 * other lost connections.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using VrmAiFriend;

/// <summary>
/// Gemini Live API（BidiGenerateContent）と WebSocket でつなぎ、マイク音声・テキストを送り、文字起こしや割り込み等を受け取る。
/// イベントはすべてメインスレッド（Update）で発火する。
/// </summary>
[DisallowMultipleComponent]
public class GeminiLiveSession : MonoBehaviour
{
    /// <summary>
    /// Used to strip the prefix for ModelName and to add it back for the setup message, so the
    /// serialized field works with or without it.
    /// </summary>
    private const string ModelsPrefix = "models/";
    private const string AuthErrorMessage = "認証エラー: API キーが無効です";

    [Tooltip("Live API の WebSocket エンドポイント（API キーは ?key= で付ける）")]
    [SerializeField] private string endpoint = "wss://generativelanguage.googleapis.com/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContent";

    [Tooltip("Live API のモデル名（models/ 付き）")]
    [SerializeField] private string modelName = "models/gemini-2.5-flash-native-audio-preview-09-2025";

    public event Action OnSetupComplete;
    public event Action OnTurnComplete;
    public event Action OnInterrupted;
    public event Action<string> OnOutputTranscription;
    public event Action<string> OnInputTranscription;
    public event Action<string> OnSessionError;
    public event Action<GeminiConnectionLostEventArgs> OnConnectionLost;

    /// <summary>
    /// Work from the receive thread and from the function host waits here until Update runs it on
    /// the main thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> _mainThreadActions = new ConcurrentQueue<Action>();
    /// <summary>
    /// Allows one SendAsync at a time, because a ClientWebSocket allows only one send in progress.
    /// CloseSocketAsync takes the same lock, so a close frame never overlaps a send.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    private ClientWebSocket _socket;
    private CancellationTokenSource _receiveCts;
    private AssistantFunctionHost _functionHost;
    /// <summary>
    /// Set to true only by the queued setupComplete callback on the main thread, and reset by every
    /// close and every new connection.
    /// </summary>
    private volatile bool _setupComplete;
    /// <summary>
    /// Records that the socket closed because of an authentication error, so ConnectAsync can raise
    /// the error again after it returns.
    /// </summary>
    private bool _authFailed;

    public bool IsConnected
    {
        get
        {
            // The field is read once into a local, so a close that nulls it cannot cause a null
            // dereference between the check and the state read.
            var socket = _socket;
            return socket != null && socket.State == WebSocketState.Open;
        }
    }

    public bool IsSetupComplete => IsConnected && _setupComplete;

    /// <summary>"models/" を除いたモデル名。</summary>
    public string ModelName => modelName.StartsWith(ModelsPrefix, StringComparison.Ordinal)
        ? modelName.Substring(ModelsPrefix.Length)
        : modelName;

    /// <summary>接続してセットアップを送り、setupComplete（OnSetupComplete の発火）まで最大 15 秒待つ。</summary>
    public async Task<bool> ConnectAsync()
    {
        var apiKey = GeminiApiKeyStore.LoadKey();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // キー未設定の表示は呼び出し側が行う（認証失敗ではない）。
            return false;
        }

        // Closing first also cancels the old receive loop and detaches the old socket, so its
        // queued callbacks are skipped.
        await CloseSocketAsync().ConfigureAwait(true);
        // Binding must happen before BuildSetupJson, so the host's tool declarations and usage
        // hints are part of the setup message.
        BindFunctionHost();
        var setupJson = BuildSetupJson();

        var socket = new ClientWebSocket();
        // Picks '&' when the endpoint already has a query string, so the key is added as one more
        // parameter.
        var separator = endpoint.IndexOf('?') >= 0 ? "&" : "?";
        try
        {
            // Only the handshake is limited to 15 seconds. On failure the unused socket is
            // disposed, and the field stays null from the close above.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                await socket.ConnectAsync(new Uri(endpoint + separator + "key=" + Uri.EscapeDataString(apiKey)), timeout.Token)
                    .ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            socket.Dispose();
            GeminiApiErrorLogger.Log(nameof(GeminiLiveSession), "接続に失敗しました: " + ex.Message);
            return false;
        }

        // The field is assigned only after a successful handshake, so IsConnected stays false
        // while the attempt is in progress.
        _socket = socket;
        _setupComplete = _authFailed = false;
        _receiveCts = new CancellationTokenSource();
        var token = _receiveCts.Token;
        // The loop receives this socket and this token rather than reading fields, so it keeps
        // serving the socket it started with after the fields change.
        _ = Task.Run(() => ReceiveLoopAsync(socket, token));
        // Setup is the first message sent on the new socket. SendTextAsync drops it without error
        // if the socket has already closed.
        await SendTextAsync(setupJson).ConfigureAwait(true);
        // Yields once per frame for up to 15 seconds of real time, and stops early once the
        // setupComplete callback has run in Update or the socket has closed.
        for (var until = Time.realtimeSinceStartup + 15f; IsConnected && !_setupComplete && Time.realtimeSinceStartup < until;)
            await Task.Yield();
        if (_authFailed) // 待機中に認証エラーで閉じた: 呼び出し側の「未接続」処理の後に認証失敗を通知し直す
            _mainThreadActions.Enqueue(() => OnSessionError?.Invoke(AuthErrorMessage));
        return IsConnected;
    }

    public async Task DisconnectAsync(bool suppressCaptureError)
    {
        // A close error is reported through OnSessionError unless the caller asks to suppress it.
        var error = await CloseSocketAsync().ConfigureAwait(true);
        if (error != null && !suppressCaptureError)
        {
            OnSessionError?.Invoke("切断時にエラーが発生しました: " + error);
        }
    }

    /// <summary>接続が残っていれば閉じる。</summary>
    public Task EnsureDisconnectedAsync() => DisconnectAsync(suppressCaptureError: true);

    /// <summary>16 kHz モノラル 16bit PCM を送る。</summary>
    public Task SendAudioPcm16Async(byte[] pcm)
    {
        if (pcm == null || pcm.Length == 0)
        {
            return Task.CompletedTask;
        }

        // The PCM is sent as base64. Example: a 3,200-byte chunk (100 ms at 16 kHz, mono, 16-bit)
        // becomes 4,268 base64 characters.
        return SendTextAsync("{\"realtimeInput\":{\"audio\":{\"data\":\"" + Convert.ToBase64String(pcm)
            + "\",\"mimeType\":\"audio/pcm;rate=16000\"}}}");
    }

    /// <summary>ユーザーのテキスト 1 ターンを送る。</summary>
    public Task SendUserTextAsync(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Task.CompletedTask;
        }

        // The text is JSON-escaped and sent as one user turn with turnComplete set to true.
        return SendTextAsync("{\"clientContent\":{\"turns\":[{\"role\":\"user\",\"parts\":[{\"text\":\""
            + GeminiLiveJsonUtil.EscapeJsonString(text) + "\"}]}],\"turnComplete\":true}}");
    }

    private void Update()
    {
        // Drains everything in the queue, including actions added while the loop runs. An
        // exception in one action is logged and the remaining actions still run.
        while (_mainThreadActions.TryDequeue(out var action))
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Debug.LogError("GeminiLiveSession: イベント処理で例外が発生しました: " + ex);
            }
        }
    }

    private void OnDestroy()
    {
        // Not awaited. Clearing the socket field at once makes any callbacks still queued for that
        // socket skip.
        _ = CloseSocketAsync();
    }

    private void BindFunctionHost()
    {
        // Looks for a host on this GameObject first, then anywhere in the scene. Without a host
        // the session runs with no tools.
        if (_functionHost == null)
            _functionHost = GetComponent<AssistantFunctionHost>();
        if (_functionHost == null)
            _functionHost = FindAnyObjectByType<AssistantFunctionHost>();
        if (_functionHost != null)
            _functionHost.Bind(() => IsConnected, _mainThreadActions.Enqueue, RunOnMainThreadAsync, SendTextAsync);
    }

    private Task RunOnMainThreadAsync(Action action)
    {
        // RunContinuationsAsynchronously stops awaiting code from resuming inline inside Update's
        // drain loop.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _mainThreadActions.Enqueue(() =>
        {
            try
            {
                action();
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    private string BuildSetupJson()
    {
        // Only the system instruction is taken from the stored character config. A null
        // instruction becomes an empty string.
        CharacterConfigStore.TryLoad(out _, out _, out _, out _, out _, out _, out string systemInstruction);
        var instruction = new StringBuilder(systemInstruction ?? string.Empty);
        string tools = null;
        if (_functionHost != null)
        {
            // The appendices are added in this order: tool usage hints, user name, remembered
            // profile and facts, situation mode, then affection rating.
            instruction.Append(_functionHost.BuildUsageHintsAppendix());
            tools = _functionHost.BuildToolsJsonFragment();
        }

        instruction.Append(CompanionMemoryUserNameApplier.BuildSystemInstructionAppendix());
        MemoryData memory = CompanionMemoryManager.Instance != null ? CompanionMemoryManager.Instance.CurrentMemory : null;
        // The memory section is added only when there is at least one profile entry or fact,
        // written as lines such as '- key: value' and '- fact'.
        if (memory != null && memory.profile.Count + memory.facts.Count > 0)
        {
            instruction.Append("\n\n# ユーザーについて覚えていること\n");
            foreach (var entry in memory.profile)
                instruction.Append("- ").Append(entry.key).Append(": ").Append(entry.value).Append('\n');
            foreach (var fact in memory.facts)
                instruction.Append("- ").Append(fact).Append('\n');
        }

        instruction.Append(SituationModeStore.BuildSystemInstructionAppendix(SituationModeStore.Load()));
        instruction.Append(AffectionRatingStore.BuildSystemInstructionAppendix(AffectionRatingStore.Load()));

        // The model is always sent with the models/ prefix.
        var model = modelName.StartsWith(ModelsPrefix, StringComparison.Ordinal) ? modelName : ModelsPrefix + modelName;
        var sb = new StringBuilder(instruction.Length + 4096);
        // The JSON is built by hand: audio-only responses, the system instruction as one text
        // part, then the optional tools, then empty transcription objects that request transcripts
        // of both sides.
        sb.Append("{\"setup\":{\"model\":\"").Append(GeminiLiveJsonUtil.EscapeJsonString(model))
            .Append("\",\"generationConfig\":{\"responseModalities\":[\"AUDIO\"]}")
            .Append(",\"systemInstruction\":{\"parts\":[{\"text\":\"")
            .Append(GeminiLiveJsonUtil.EscapeJsonString(instruction.ToString())).Append("\"}]}");
        // The tools fragment is inserted as-is after a comma, so it must be one complete JSON
        // member.
        if (!string.IsNullOrEmpty(tools))
            sb.Append(',').Append(tools);
        sb.Append(",\"inputAudioTranscription\":{},\"outputAudioTranscription\":{}}}");
        return sb.ToString();
    }

    private async Task SendTextAsync(string json)
    {
        // With no open socket the message is dropped silently, so callers need not check the
        // connection first.
        var socket = _socket;
        if (socket == null || socket.State != WebSocketState.Open)
        {
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(json);
        // ConfigureAwait(false) lets the rest of the send continue on a thread-pool thread instead
        // of the main thread.
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // State is checked again inside the lock, because the socket may have closed while
            // this call waited.
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)
                    .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Send failures are only logged and never reach the caller.
            Debug.LogWarning("GeminiLiveSession: 送信に失敗しました: " + ex.Message);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>現在のソケットを閉じる。以後そのソケットからのイベントは発火しない。失敗時はその内容を返す。</summary>
    private async Task<string> CloseSocketAsync()
    {
        // Fields are cleared before any await, so IsConnected turns false at once and EnqueueFor
        // drops this socket's callbacks while the close is still running.
        var socket = _socket;
        var cts = _receiveCts;
        _socket = null;
        _receiveCts = null;
        _setupComplete = false;
        if (socket == null)
        {
            return null;
        }

        string error = null;
        await _sendLock.WaitAsync().ConfigureAwait(true);
        try
        {
            // A close frame is sent only while the socket can still send. CloseOutputAsync does
            // not wait for the server's close reply, and the send itself is limited to 2 seconds.
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "client closing", timeout.Token)
                        .ConfigureAwait(true);
                }
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            _sendLock.Release();
            // Cancelling the token ends the receive loop without it reporting a lost connection.
            // The socket is disposed even when the close failed.
            cts?.Cancel();
            socket.Dispose();
        }

        return error;
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        // The buffer holds 64 KB. Larger messages come in several frames and are collected in the
        // stream until EndOfMessage.
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        string reason = "接続が閉じられました";
        WebSocketCloseStatus? closeStatus = null;
        try
        {
            while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    closeStatus = result.CloseStatus;
                    // Example: a close with status 1008 and a description gives "1008 " followed
                    // by the description. HandleSocketClosed later searches this text for API key
                    // wording.
                    reason = $"{(int?)result.CloseStatus} {result.CloseStatusDescription}";
                    break;
                }

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                // GetBuffer avoids a copy but can be longer than the data, so only Length bytes
                // are decoded. SetLength(0) then reuses the stream for the next message.
                var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                HandleServerMessage(socket, json);
            }
        }
        catch (Exception ex)
        {
            reason = ex.Message;
        }

        // A cancelled token means the client closed the socket itself, so no closed event is
        // raised.
        if (!token.IsCancellationRequested)
        {
            EnqueueFor(socket, () => HandleSocketClosed(closeStatus, reason));
        }
    }

    /// <summary>受信スレッドで JSON を読み、イベントをメインスレッドへ積む。</summary>
    private void HandleServerMessage(ClientWebSocket socket, string json)
    {
        try
        {
            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return;
                // One message may carry several parts. Each known key is checked on its own and
                // queues its own callback, in this order.
                if (root.TryGetProperty("setupComplete", out _))
                    EnqueueFor(socket, () =>
                    {
                        // The flag is set just before the event, on the main thread, so
                        // ConnectAsync's polling loop sees it.
                        _setupComplete = true;
                        OnSetupComplete?.Invoke();
                    });
                if (root.TryGetProperty("serverContent", out var content) && content.ValueKind == JsonValueKind.Object)
                {
                    var input = GetTranscriptionText(content, "inputTranscription");
                    if (!string.IsNullOrEmpty(input))
                        EnqueueFor(socket, () => OnInputTranscription?.Invoke(input));
                    var output = GetTranscriptionText(content, "outputTranscription");
                    if (!string.IsNullOrEmpty(output))
                        EnqueueFor(socket, () => OnOutputTranscription?.Invoke(output));
                    if (content.TryGetProperty("interrupted", out var interrupted) && interrupted.ValueKind == JsonValueKind.True)
                        EnqueueFor(socket, () => OnInterrupted?.Invoke());
                    if (content.TryGetProperty("turnComplete", out var turnComplete) && turnComplete.ValueKind == JsonValueKind.True)
                        EnqueueFor(socket, () => OnTurnComplete?.Invoke());
                }

                if (root.TryGetProperty("toolCall", out _))
                    EnqueueFor(socket, () =>
                    {
                        if (_functionHost != null)
                            _functionHost.HandleToolCallMessage(json);
                    });
                // goAway is handled as an immediate close, and the raw goAway body becomes the
                // reason text.
                if (root.TryGetProperty("goAway", out var goAway))
                {
                    var info = "goAway " + goAway.GetRawText();
                    EnqueueFor(socket, () => HandleSocketClosed(null, info));
                }
            }
        }
        catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
        {
            Debug.LogWarning("GeminiLiveSession: 受信メッセージを解析できません: " + ex.Message);
        }
    }

    private static string GetTranscriptionText(JsonElement content, string name)
    {
        // Returns the text only when the named member is an object with a string 'text' member;
        // otherwise returns null.
        return content.TryGetProperty(name, out var transcription)
            && transcription.ValueKind == JsonValueKind.Object
            && transcription.TryGetProperty("text", out var text)
            && text.ValueKind == JsonValueKind.String
                ? text.GetString()
                : null;
    }

    /// <summary>そのソケットがまだ現在の接続である場合だけ、メインスレッドで実行する。</summary>
    private void EnqueueFor(ClientWebSocket socket, Action action)
    {
        _mainThreadActions.Enqueue(() =>
        {
            // The check runs when the action executes, not when it is queued, so callbacks still
            // waiting after the socket was closed or replaced are dropped.
            if (ReferenceEquals(_socket, socket))
                action();
        });
    }

    /// <summary>サーバー側からの切断（goAway・close・受信エラー）。</summary>
    private void HandleSocketClosed(WebSocketCloseStatus? closeStatus, string reason)
    {
        // Closing first makes IsConnected false before any handler runs, and drops later callbacks
        // from this socket.
        _ = CloseSocketAsync();
        // An authentication failure is recognised only from the reason text: "API key" in any
        // case, or "API_KEY" exactly.
        var authFailed = reason.IndexOf("API key", StringComparison.OrdinalIgnoreCase) >= 0
            || reason.IndexOf("API_KEY", StringComparison.Ordinal) >= 0;
        if (authFailed)
        {
            GeminiApiErrorLogger.Log(nameof(GeminiLiveSession), reason);
            // This flag lets a ConnectAsync that is still polling raise the error again after it
            // returns.
            _authFailed = true;
            OnSessionError?.Invoke(AuthErrorMessage);
            GeminiApiKeyStore.NotifyAuthenticationFailed();
            return;
        }

        // Any close except policy violation (1008) counts as recoverable. goAway and receive
        // errors have no status, so they are recoverable too.
        OnConnectionLost?.Invoke(new GeminiConnectionLostEventArgs
        {
            IsRecoverable = closeStatus != WebSocketCloseStatus.PolicyViolation,
            Message = reason,
        });
    }
}
