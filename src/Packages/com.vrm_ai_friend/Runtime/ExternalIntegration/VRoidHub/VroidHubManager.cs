/*
 * Connects the app to VRoid Hub. VroidHubManager loads the SDK credentials, runs an OAuth login
 * through a local loopback listener, fetches the user's hearted models, builds VRM downloads into
 * GameObjects, and restores a saved model choice at startup. The OAuth client, the API object and
 * the SDK config are shared by all of these paths. Each path that sets IsBusy clears it again in
 * every one of its callbacks, sets StatusMessage and raises OnStateChanged, which is how the UI
 * follows progress. VroidHubModelConditions and VroidHubModelDisplay turn a CharacterModel into
 * Japanese license lines and a display name. VroidHubSdkConfigWrapper lets a login point the
 * redirect URI at the loopback listener for the length of the browser session.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Pixiv.VroidSdk;
using Pixiv.VroidSdk.Api;
using Pixiv.VroidSdk.Api.DataModel;
using Pixiv.VroidSdk.Networking.Drivers;
using Pixiv.VroidSdk.Oauth;
using UnityEngine;

/// <summary>
/// VRoid Hub との連携を一元管理する MonoBehaviour。
/// 
/// 役割は次の3つ:
///   1. VRoid SDK の初期化（credential.json を読み込んで OAuth / API / ModelLoader を準備）
///   2. OAuth ログイン（ブラウザ → loopback HTTP サーバー → アクセストークン保存）
///   3. 「ハートしたモデル」の取得（API を呼んで CharacterModel のリストを作る）
/// 
/// UI（Button / Label など）には触れない。状態変化は OnStateChanged で通知するだけ。
/// UI 側が購読して表示を更新する。
/// 
/// Unity 側の Start() で credential.json を Resources から読み、SDK を初期化する。
/// シーンに読み込まれた時点で自動で準備されるが、多重初期化は IsInitialized で防いでいる。
/// </summary>
public class VroidHubManager : MonoBehaviour
{
    /// <summary>
    /// Number of hearts requested. It is passed unchanged to VroidHubHeartsApi.FetchAll by both the
    /// heart listing and the restore search.
    /// </summary>
    [SerializeField] private int heartsFetchCount = 30;
    /// <summary>
    /// Passed to ModelLoader.Initialize as its cache password. Because the loader is initialized at
    /// most once per manager, later changes to this value have no effect.
    /// </summary>
    [SerializeField] private string modelCachePassword = "VrmAiFriend";

    /// <summary>
    /// Kept index-aligned with _heartedModelNames. Entry i of each list describes the same model,
    /// so a Dropdown index can select HeartedModels[i]. The two lists are always cleared and filled
    /// together.
    /// </summary>
    private readonly List<CharacterModel> _heartedModels = new List<CharacterModel>();
    private readonly List<string> _heartedModelNames = new List<string>();
    /// <summary>
    /// Replaced together with _api by RecreateOAuthClient on each fresh login and on logout. _api
    /// wraps whichever client is current.
    /// </summary>
    private Client _oauthClient;
    private DefaultApi _api;
    private ISdkConfig _config;
    /// <summary>
    /// Holds the loopback browser of the login in progress, or null. It is cleaned up before a new
    /// login, after either login callback, and on logout, so at most one listener is held.
    /// </summary>
    private IBrowserControllable _authBrowser;
    /// <summary>
    /// Ensures ModelLoader.Initialize runs at most once, even though both InitializeSdk and
    /// LoadHubModelAsync request it.
    /// </summary>
    private bool _modelLoaderInitialized;

    /// <summary>SDK の初期化が完了しているか。</summary>
    public bool IsInitialized { get; private set; }

    /// <summary>OAuth 認証（ログイン）が保存済みかどうか。</summary>
    public bool IsLoggedIn => _oauthClient != null && _oauthClient.IsAccountFileExist();

    /// <summary>
    /// API 経由の処理（OAuth/ハートしたモデル取得）の実行中かどうか。
    /// true の間はボタンを無効にして二重実行を防ぐ。
    /// </summary>
    public bool IsBusy { get; private set; }

    /// <summary>ハートしたモデルの表示名一覧（UI の Dropdown 用）。</summary>
    public IReadOnlyList<string> HeartedModelNames => _heartedModelNames;

    /// <summary>ハートしたモデルの生データ一覧。VRM 本体の読み込みに使う。</summary>
    public IReadOnlyList<CharacterModel> HeartedModels => _heartedModels;

    /// <summary>
    /// 現在のステータス文字列（failure 時のエラーメッセージや success 時の件数表示に使う）。
    /// UI はこの値を Label に表示する。
    /// </summary>
    public string StatusMessage { get; private set; } = "";

    /// <summary>
    /// 状態が変化したとき（初期化完了・OAuth 完了・取得完了・ログアウト）に発火する。
    /// UI は購読して表示を更新する。
    /// </summary>
    public event Action OnStateChanged;

    private void Start()
    {
        // The deep-link receiver is ensured before SDK setup, so it exists even when
        // initialization fails below.
        VroidHubDeepLinkReceiver.EnsureExists();
        InitializeSdk();
    }

    // ─────────────────────────────────────────────────────────────────────
    // 初期化
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Resources/credential.json を読んで VRoid SDK を初期化する。
    /// 既に初期化済みなら何もしない。成功すると IsInitialized = true になる。
    /// </summary>
    public void InitializeSdk()
    {
        if (IsInitialized)
        {
            return;
        }

        // Unity's Resources.Load omits the file extension, so the asset file credential.json.bytes
        // is found under the name "credential.json".
        TextAsset credentialAsset = Resources.Load<TextAsset>("credential.json");
        if (credentialAsset == null)
        {
            StatusMessage = "credential.json が Resources にありません。";
            Debug.LogError("VroidHubManager: credential.json.bytes を Resources に配置してください。");
            NotifyStateChanged();
            return;
        }

        // Only a SerializationException becomes a status message. Any other parsing exception
        // propagates out of InitializeSdk with IsInitialized still false.
        try
        {
            // The config is wrapped so the redirect URI can later be pointed at the loopback
            // listener, while every other setting still comes from the credential file.
            _config = new VroidHubSdkConfigWrapper(
                OauthProvider.CreateSdkConfig(credentialAsset.text));
        }
        catch (System.Runtime.Serialization.SerializationException)
        {
            StatusMessage = "credential.json の解析に失敗しました。";
            NotifyStateChanged();
            return;
        }

        // The driver receives the synchronization context that is current at call time. When this
        // runs from Start, that is Unity's main-thread context.
        HttpClientDriver httpDriver = new HttpClientDriver(SynchronizationContext.Current);
        _oauthClient = OauthProvider.CreateOauthClient(_config, httpDriver);
        _api = new DefaultApi(_oauthClient);

        // This runs while IsInitialized is still false. It needs only _config and _api, and both
        // are set just above.
        EnsureModelLoaderInitialized();
        IsInitialized = true;
        StatusMessage = "VRoid Hub: 準備完了";
        Debug.Log($"VroidHubManager: OAuth redirect_uri={_config.RedirectUri}");
        NotifyStateChanged();
    }

    // ─────────────────────────────────────────────────────────────────────
    // ハートしたモデルの取得
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 「ハートしたモデルを表示」ボタンから呼ばれるメインの API 処理。
    /// 
    /// アクセストークンが保存済みならそのまま API を叩き、切れていれば OAuth を挟む。
    /// 結果は HeartedModelNames / HeartedModels に格納し、OnStateChanged を発火する。
    /// UI はプロパティを Dropdown に流し込むだけでよい。
    /// </summary>
    public void SelectHeartedModels()
    {
        // A second click while a fetch or login is running is ignored, with no status change.
        if (!IsInitialized || IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "♡ したモデルを取得中...";
        // The lists are emptied before the request, so the UI shows no stale models while busy. If
        // the fetch fails, they stay empty.
        _heartedModels.Clear();
        _heartedModelNames.Clear();
        NotifyStateChanged();

        // A saved account file does not prove the token still works, so
        // TryFetchWithExistingSession validates it before fetching.
        if (_oauthClient.IsAccountFileExist())
        {
            TryFetchWithExistingSession();
            return;
        }

        BeginOAuthThenFetchHearts();
    }

    private void TryFetchWithExistingSession()
    {
        StatusMessage = "ログイン済み。♡ したモデルを API から取得中...";
        NotifyStateChanged();

        // GetAccount serves only as a probe of the saved token, and its result is discarded. On
        // failure the saved account is released and a full OAuth login starts, with IsBusy still
        // true throughout.
        _api.GetAccount(
            _ =>
            {
                Debug.Log("VroidHubManager: GetAccount 成功。GetHearts を開始します。");
                FetchHeartedModels();
            },
            error =>
            {
                Debug.LogWarning($"VroidHubManager: GetAccount 失敗。再認証します: {error?.message}");
                _oauthClient.ReleaseAuthorizedAccount();
                BeginOAuthThenFetchHearts();
            });
    }

    private void BeginOAuthThenFetchHearts()
    {
        // Tears down any listener left over from an earlier attempt and removes its redirect URI
        // before the new login begins.
        _authBrowser?.CleanUp();
        _authBrowser = null;

        if (_config is VroidHubSdkConfigWrapper sdkWrapper)
        {
            sdkWrapper.ClearLoopbackRedirectUri();
        }

        // Releases any still-saved account so the new login starts without it.
        if (_oauthClient.IsAccountFileExist())
        {
            _oauthClient.ReleaseAuthorizedAccount();
        }

        // The client is recreated before the browser is built. TryCreateOAuthBrowser reads this
        // new client's State, and the Login call below must run on that same client.
        RecreateOAuthClient();

        // On failure, TryCreateOAuthBrowser has already cleared IsBusy and reported the error, so
        // returning is enough.
        if (!TryCreateOAuthBrowser(out IBrowserControllable browser))
        {
            return;
        }

        _authBrowser = browser;
        StatusMessage = "VRoid Hub でアプリ連携を許可してください。\n（ブラウザで許可すると自動で続行します）";
        NotifyStateChanged();

        // Both callbacks first release the listener and restore the configured redirect URI. Only
        // success continues to the heart fetch, which clears IsBusy when it finishes.
        _oauthClient.Login(
            _authBrowser,
            _ =>
            {
                FinishOAuthBrowserSession();
                FetchHeartedModels();
            },
            error =>
            {
                FinishOAuthBrowserSession();
                IsBusy = false;
                StatusMessage = FormatError(error?.Message);
                Debug.LogError($"VroidHubManager: OAuth 失敗: {error?.Message}");
                NotifyStateChanged();
            });
    }

    /// <summary>
    /// Starts a loopback listener bound to the OAuth client's State and publishes the listener's
    /// URI as the config's redirect URI. If the listener cannot start, it returns false with IsBusy
    /// cleared and the UI notified.
    /// </summary>
    private bool TryCreateOAuthBrowser(out IBrowserControllable browser)
    {
        browser = null;

        VroidHubLoopbackBrowser loopbackBrowser = new VroidHubLoopbackBrowser(_oauthClient.State);
        try
        {
            loopbackBrowser.StartListening();
        }
        catch (Exception ex)
        {
            IsBusy = false;
            StatusMessage = "OAuth サーバーの起動に失敗しました。";
            Debug.LogError($"VroidHubManager: loopback 起動失敗: {ex.Message}");
            NotifyStateChanged();
            return false;
        }

        // The URI is set only after StartListening succeeds, so a failed start never leaves a
        // loopback URI in the config.
        if (_config is VroidHubSdkConfigWrapper sdkWrapper)
        {
            sdkWrapper.SetLoopbackRedirectUri(loopbackBrowser.RedirectUri);
        }

        Debug.Log($"VroidHubManager: loopback OAuth redirect_uri={_config.RedirectUri}");
        browser = loopbackBrowser;
        return true;
    }

    private void FinishOAuthBrowserSession()
    {
        _authBrowser?.CleanUp();
        _authBrowser = null;

        if (_config is VroidHubSdkConfigWrapper sdkWrapper)
        {
            sdkWrapper.ClearLoopbackRedirectUri();
        }
    }

    /// <summary>
    /// Shared by the login success path and the validated-session path. Both of its callbacks end
    /// in CompleteHeartedModelsFetch.
    /// </summary>
    private void FetchHeartedModels()
    {
        Debug.Log("VroidHubManager: GetHearts API 呼び出し開始");
        VroidHubHeartsApi.FetchAll(
            _api,
            _config,
            heartsFetchCount,
            models => CompleteHeartedModelsFetch(models, null),
            error => CompleteHeartedModelsFetch(null, error));
    }

    /// <summary>
    /// An error sets a formatted status and leaves the lists as they are. Otherwise the lists are
    /// rebuilt from the models that pass VroidHubHeartModelFilter. Example: 5 models returned with
    /// 2 rejected by the filter gives 3 names and the status "♡ かつアバター利用可: 3 件".
    /// </summary>
    private void CompleteHeartedModelsFetch(List<CharacterModel> models, ApiErrorFormat error)
    {
        if (error != null)
        {
            IsBusy = false;
            StatusMessage = FormatError(error.message);
            Debug.LogError($"VroidHubManager: GetHearts 失敗: {error.message}");
            NotifyStateChanged();
            return;
        }

        // The lists are cleared again here because the restore path calls this method without
        // SelectHeartedModels having emptied them first.
        _heartedModels.Clear();
        _heartedModelNames.Clear();

        // A null list is treated like an empty one and yields the no-models status.
        if (models != null)
        {
            foreach (CharacterModel model in models)
            {
                if (!VroidHubHeartModelFilter.IsHeartedAndAvatarUsable(model))
                {
                    continue;
                }

                _heartedModels.Add(model);
                string label = VroidHubModelDisplay.Format(model);
                _heartedModelNames.Add(label);
                Debug.Log($"VroidHubManager: ♡ モデル id={model.id} name={label}");
            }
        }

        IsBusy = false;
        StatusMessage = BuildHeartsStatusMessage(_heartedModelNames.Count);
        NotifyStateChanged();
    }

    // ─────────────────────────────────────────────────────────────────────
    // VRM 本体の取得
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Hub の CharacterModel から VRM を取得し、GameObject として生成して返す。
    /// 
    /// 呼び出し側は StartCoroutine せず await できる。
    /// 失敗時はキャッシュをクリアして一度だけ再試行する。
    /// </summary>
    public async Task<GameObject> LoadHubModelAsync(CharacterModel model, Action<float> onProgress = null)
    {
        // This throws instead of returning null, so callers must catch. The same exception covers
        // both the uninitialized case and the null-model case.
        if (!IsInitialized || model == null)
        {
            throw new InvalidOperationException("VRoid Hub が初期化されていないか、モデルが null です。");
        }

        // Repeated here in case the loader was not set up during initialization. It returns at
        // once if already done, or if the config or API is still missing.
        EnsureModelLoaderInitialized();

        // LoadHubModelFromNetworkAsync converts every other exception into ModelLoadFailException.
        // As a result, any failure of the first download or build gets exactly one retry.
        try
        {
            return await LoadHubModelFromNetworkAsync(model, onProgress);
        }
        catch (ModelLoadFailException ex)
        {
            Debug.LogWarning(
                $"VroidHubManager: モデルロードに失敗しました。キャッシュをクリアして再試行します: {ex.Message}");
            // If the failure message, once trimmed, is an absolute path, that file or directory is
            // removed before the full cache clear. Any other message is ignored here.
            TryDeleteCachePathFromError(ex.Message);
            return await RetryLoadHubModelAfterCacheRecoveryAsync(model, onProgress);
        }
    }

    private async Task<GameObject> LoadHubModelFromNetworkAsync(CharacterModel model, Action<float> onProgress)
    {
        try
        {
            // onProgress is handed to the SDK download; this method never reports progress itself.
            byte[] vrmBytes = await ModelLoader.FetchVrmBytesAsync(model, onProgress);
            if (vrmBytes == null || vrmBytes.Length == 0)
            {
                // A null or empty payload counts as a load failure, so it takes the same
                // cache-clear-and-retry route as a download error.
                throw new ModelLoadFailException("VRM data is empty.");
            }

            // The bytes are saved under the model id before the VRM is built, so the local copy is
            // written even if building the GameObject then fails.
            HubVrmLocalCache.Save(model.id, vrmBytes);
            return await ModelLoader.LoadVrmFromBytesAsync(vrmBytes);
        }
        catch (ModelLoadFailException)
        {
            // Rethrown unchanged so an already specific failure is not wrapped a second time.
            throw;
        }
        catch (Exception ex)
        {
            // Only the message is kept. The original exception type and stack trace are not
            // carried into the new exception.
            throw new ModelLoadFailException(ex.Message);
        }
    }

    /// <summary>
    /// Clears the model cache and tries once more. A second failure is logged and replaced by a
    /// user-facing InvalidOperationException; there is no third attempt.
    /// </summary>
    private async Task<GameObject> RetryLoadHubModelAfterCacheRecoveryAsync(CharacterModel model, Action<float> onProgress)
    {
        ClearModelCacheForRecovery();

        try
        {
            return await LoadHubModelFromNetworkAsync(model, onProgress);
        }
        catch (ModelLoadFailException ex)
        {
            Debug.LogError($"VroidHubManager: 再試行後もモデルロードに失敗しました: {ex.Message}");
            throw new InvalidOperationException(
                "Hub モデルの読み込みに失敗しました。ネットワーク接続と VRoid Hub での利用条件への同意を確認し、もう一度お試しください。");
        }
    }

    /// <summary>
    /// Prefers the SDK's own cache deletion and falls back to removing known cache paths by hand
    /// only if that call throws. Before the config exists, it does nothing.
    /// </summary>
    private void ClearModelCacheForRecovery()
    {
        if (_config == null)
        {
            return;
        }

        try
        {
            ModelLoader.DeleteModelCache(_config);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"VroidHubManager: SDK 経由のキャッシュ削除に失敗しました: {ex.Message}");
            DeleteModelCacheFilesManually();
        }
    }

    private void DeleteModelCacheFilesManually()
    {
        if (_config == null)
        {
            return;
        }

        // Both paths sit under Unity's temporary cache folder, inside the config's
        // BaseDirectoryName. The license cache name is built from the config's SymbolPrefix.
        string baseDir = System.IO.Path.Combine(Application.temporaryCachePath, _config.BaseDirectoryName);
        TryDeleteFileOrDirectory(System.IO.Path.Combine(baseDir, "character_model_version_cache_files"));
        TryDeleteFileOrDirectory(
            System.IO.Path.Combine(baseDir, $"{_config.SymbolPrefix}_download_license_cache"));
    }

    /// <summary>
    /// Whitespace around the message is trimmed first. A relative path or plain text never deletes
    /// anything.
    /// </summary>
    private static void TryDeleteCachePathFromError(string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
        {
            return;
        }

        string trimmed = errorMessage.Trim();
        if (!System.IO.Path.IsPathRooted(trimmed))
        {
            return;
        }

        TryDeleteFileOrDirectory(trimmed);
    }

    /// <summary>
    /// Deletes a directory recursively or a single file, and does nothing if neither exists. It
    /// logs instead of throwing on any I/O error, so cache cleanup cannot abort a load.
    /// </summary>
    private static void TryDeleteFileOrDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (System.IO.Directory.Exists(path))
            {
                System.IO.Directory.Delete(path, recursive: true);
            }
            else if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"VroidHubManager: キャッシュ削除をスキップしました ({path}): {ex.Message}");
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // 起動時のセッション自動復元
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// アプリ起動時に Hub セッションとモデルを自動復元する。
    /// セッションが無効なときは保存済みアカウントを破棄し、失敗として通知する。
    /// </summary>
    public void TryRestoreHubModel(
        string hubModelId,
        Action<CharacterModel> onSuccess,
        Action<HubRestoreFailureReason> onFailed)
    {
        // NotReady covers an uninitialized SDK, an empty model id and, just below, an operation
        // already running. None of these cases touch IsBusy or the status.
        if (!IsInitialized || string.IsNullOrEmpty(hubModelId))
        {
            onFailed?.Invoke(HubRestoreFailureReason.NotReady);
            return;
        }

        if (IsBusy)
        {
            onFailed?.Invoke(HubRestoreFailureReason.NotReady);
            return;
        }

        // Without a saved account, the restore reports NotLoggedIn instead of starting a browser
        // login.
        if (_oauthClient == null || !_oauthClient.IsAccountFileExist())
        {
            Debug.Log("VroidHubManager: Hub VRM 復元をスキップ（未ログイン）");
            onFailed?.Invoke(HubRestoreFailureReason.NotLoggedIn);
            return;
        }

        IsBusy = true;
        StatusMessage = "前回の Hub モデルを確認中...";
        NotifyStateChanged();

        // As in TryFetchWithExistingSession, GetAccount only validates the saved token. Here a
        // failure releases the account and reports SessionError without starting a new login.
        _api.GetAccount(
            _ =>
            {
                Debug.Log($"VroidHubManager: 復元用モデル取得を開始 id={hubModelId}");
                TryFetchModelForRestore(hubModelId, onSuccess, onFailed);
            },
            error =>
            {
                Debug.LogWarning($"VroidHubManager: 復元用 GetAccount 失敗: {error?.message}");
                _oauthClient.ReleaseAuthorizedAccount();
                // IsBusy is cleared before onFailed runs, so the callback can start another Hub
                // operation at once.
                FinishRestoreBusyState();
                onFailed?.Invoke(HubRestoreFailureReason.SessionError);
            });
    }

    /// <summary>
    /// First asks for the single model by id. If that request fails, or returns a model that is
    /// null, has another id or fails the heart filter, it falls back to searching the hearts list.
    /// </summary>
    private void TryFetchModelForRestore(
        string hubModelId,
        Action<CharacterModel> onSuccess,
        Action<HubRestoreFailureReason> onFailed)
    {
        _api.GetCharacterModels(
            hubModelId,
            detail =>
            {
                // detail may be null, in which case model is null and IsRestorableModel rejects
                // it.
                CharacterModel model = detail?.character_model;
                if (IsRestorableModel(model, hubModelId))
                {
                    Debug.Log($"VroidHubManager: 復元対象モデルを取得 id={model.id}");
                    FinishRestoreBusyState();
                    onSuccess?.Invoke(model);
                    return;
                }

                Debug.Log($"VroidHubManager: 単体取得では復元不可。GetHearts で検索します id={hubModelId}");
                FetchHeartsForRestore(hubModelId, onSuccess, onFailed);
            },
            _ =>
            {
                Debug.Log($"VroidHubManager: 単体取得失敗。GetHearts で検索します id={hubModelId}");
                FetchHeartsForRestore(hubModelId, onSuccess, onFailed);
            });
    }

    private void FetchHeartsForRestore(
        string hubModelId,
        Action<CharacterModel> onSuccess,
        Action<HubRestoreFailureReason> onFailed)
    {
        VroidHubHeartsApi.FetchAll(
            _api,
            _config,
            heartsFetchCount,
            models =>
            {
                // This also refreshes HeartedModels and HeartedModelNames.
                // CompleteHeartedModelsFetch clears IsBusy and sets the hearts-count status, so
                // the FinishRestoreBusyState calls below find IsBusy false and leave that status
                // in place.
                CompleteHeartedModelsFetch(models, null);
                CharacterModel model = FindRestorableModel(models, hubModelId);
                if (model != null)
                {
                    Debug.Log($"VroidHubManager: 復元対象モデルを発見 id={model.id}");
                    FinishRestoreBusyState();
                    onSuccess?.Invoke(model);
                    return;
                }

                Debug.LogWarning($"VroidHubManager: 復元対象モデルが見つかりません id={hubModelId}");
                FinishRestoreBusyState();
                onFailed?.Invoke(HubRestoreFailureReason.ModelNotFound);
            },
            error =>
            {
                // The error status set here stays visible, because FinishRestoreBusyState then
                // finds IsBusy already false and returns.
                CompleteHeartedModelsFetch(null, error);
                FinishRestoreBusyState();
                onFailed?.Invoke(HubRestoreFailureReason.NetworkError);
            });
    }

    /// <summary>
    /// A model is restorable only if it is non-null, its id matches exactly by ordinal string
    /// comparison, and it passes the same heart filter used for the list.
    /// </summary>
    private static bool IsRestorableModel(CharacterModel model, string hubModelId)
    {
        if (model == null || string.IsNullOrEmpty(hubModelId))
        {
            return false;
        }

        if (model.id != hubModelId)
        {
            return false;
        }

        return VroidHubHeartModelFilter.IsHeartedAndAvatarUsable(model);
    }

    /// <summary>
    /// Guarded so that a path whose busy state was already cleared does not overwrite the current
    /// status or notify a second time.
    /// </summary>
    private void FinishRestoreBusyState()
    {
        if (!IsBusy)
        {
            return;
        }

        IsBusy = false;
        StatusMessage = "VRoid Hub: 準備完了";
        NotifyStateChanged();
    }

    /// <summary>
    /// Returns the first match in list order. It returns null for a null list, an empty id or no
    /// match.
    /// </summary>
    private static CharacterModel FindRestorableModel(List<CharacterModel> models, string hubModelId)
    {
        if (models == null || string.IsNullOrEmpty(hubModelId))
        {
            return null;
        }

        foreach (CharacterModel model in models)
        {
            if (IsRestorableModel(model, hubModelId))
            {
                return model;
            }
        }

        return null;
    }

    /// <summary>
    /// Needs both the config and the API. Until InitializeSdk sets them, this returns without
    /// setting the flag, so a later call can still initialize the loader.
    /// </summary>
    private void EnsureModelLoaderInitialized()
    {
        if (_modelLoaderInitialized || _config == null || _api == null)
        {
            return;
        }

        ModelLoader.Initialize(
            _config,
            _api,
            modelCachePassword,
            10,
            SynchronizationContext.Current);
        _modelLoaderInitialized = true;
    }

    // ─────────────────────────────────────────────────────────────────────
    // ヘルパー（文字列整形など）
    // ─────────────────────────────────────────────────────────────────────

    private static string BuildHeartsStatusMessage(int count)
    {
        // Example: a count of 0 gives the no-models message, while 4 gives "♡ かつアバター利用可: 4 件".
        if (count > 0)
        {
            return $"♡ かつアバター利用可: {count} 件";
        }

        return "♡ かつアバター利用可なモデルがありません。";
    }

    private static string FormatError(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "VRoid Hub との通信に失敗しました。";
        }

        // An invalid_grant error, matched case-insensitively anywhere in the text, becomes a
        // prompt to press the button again. Other texts are shown as they are, and empty input
        // becomes a generic failure message.
        if (raw.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase))
        {
            return "ログインセッションが無効です。もう一度「ハートしたモデルを表示」を押してください。";
        }

        return raw;
    }

    /// <summary>
    /// ログアウト（OAuth アカウントファイル破棄）して初期状態に戻す。
    /// </summary>
    public void Logout()
    {
        if (!IsInitialized)
        {
            return;
        }

        // Performs the same cleanup as the start of a login: drop the listener, restore the
        // configured redirect URI, and release the saved account.
        _authBrowser?.CleanUp();
        _authBrowser = null;

        if (_config is VroidHubSdkConfigWrapper sdkWrapper)
        {
            sdkWrapper.ClearLoopbackRedirectUri();
        }

        if (_oauthClient != null && _oauthClient.IsAccountFileExist())
        {
            _oauthClient.ReleaseAuthorizedAccount();
        }

        // A fresh client replaces the released one, so the manager stays initialized. Because no
        // account file remains, a later SelectHeartedModels goes straight to OAuth.
        RecreateOAuthClient();
        _heartedModels.Clear();
        _heartedModelNames.Clear();
        // IsBusy is forced false here even if a request was still running.
        IsBusy = false;
        StatusMessage = "VRoid Hub: 準備完了";
        NotifyStateChanged();
    }

    /// <summary>
    /// Builds the client and API the same way InitializeSdk does. It does nothing until a config
    /// exists.
    /// </summary>
    private void RecreateOAuthClient()
    {
        if (_config == null)
        {
            return;
        }

        HttpClientDriver httpDriver = new HttpClientDriver(SynchronizationContext.Current);
        _oauthClient = OauthProvider.CreateOauthClient(_config, httpDriver);
        _api = new DefaultApi(_oauthClient);
    }

    /// <summary>
    /// The event is raised synchronously, so subscribers run before the calling method continues.
    /// </summary>
    private void NotifyStateChanged()
    {
        OnStateChanged?.Invoke();
    }
}

/// <summary>
/// Hub のモデル説明（character_models/show）に含まれる利用条件を、
/// UI 表示用の日本語ラベルに変換する。
/// </summary>
public static class VroidHubModelConditions
{
    /// <summary>
    /// The header line comes first, followed by one line per condition. TrimEnd drops the newline
    /// that AppendLine leaves after the last line. A null model gives an empty string.
    /// </summary>
    public static string BuildModalText(CharacterModel model)
    {
        if (model == null)
        {
            return string.Empty;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("【利用条件】");
        foreach (string line in BuildConditionLines(model))
        {
            sb.AppendLine(line);
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// A VRM 0.x license takes precedence whenever present. Only without it is the version checked
    /// for "1.0" and the VRM 1.0 meta used. For a non-null model the list is never empty: it holds
    /// 8 VRM 0.x lines, 11 VRM 1.0 lines, or a single no-data line.
    /// </summary>
    public static IReadOnlyList<string> BuildConditionLines(CharacterModel model)
    {
        List<string> lines = new List<string>();
        if (model == null)
        {
            return lines;
        }

        if (model.license != null)
        {
            AppendVrm0Conditions(model, lines);
            return lines;
        }

        if (model.getVRMVersion() == "1.0")
        {
            AppendVrm10Conditions(model, lines);
            return lines;
        }

        lines.Add("利用条件データがありません。");
        return lines;
    }

    private static void AppendVrm0Conditions(CharacterModel model, List<string> lines)
    {
        CharacterLicense license = model.license;
        if (license == null)
        {
            lines.Add("利用条件データがありません。");
            return;
        }

        // Personal commercial use and credit get their own formatters because their enum values
        // differ from Allow and Deny.
        lines.Add($"アバター: {FormatAllowDeny(license.WhatCanUseAvatar())}");
        lines.Add($"暴力表現: {FormatAllowDeny(license.WhatCanUseViolence())}");
        lines.Add($"性的表現: {FormatAllowDeny(license.WhatCanUseSexuality())}");
        lines.Add($"法人: {FormatAllowDeny(license.WhatCanUseCorporateCommercial())}");
        lines.Add($"個人商用: {FormatPersonalCommercial(license.WhatCanUsePersonalCommercial())}");
        lines.Add($"改変: {FormatAllowDeny(license.WhatModification())}");
        lines.Add($"再配布: {FormatAllowDeny(license.WhatRedistribution())}");
        lines.Add($"クレジット表記: {FormatCredit(license.WhatShowCredit())}");
    }

    private static void AppendVrm10Conditions(CharacterModel model, List<string> lines)
    {
        VRM10Meta meta = model.latest_character_model_version?.vrm_meta?.vrm10;
        if (meta == null)
        {
            lines.Add("利用条件データがありません。");
            return;
        }

        lines.Add($"アバター: {FormatAvatarPermission(meta.avatar_permission)}");
        lines.Add($"暴力表現: {FormatNullableBool(meta.allow_excessively_violent_usage)}");
        lines.Add($"性的表現: {FormatNullableBool(meta.allow_excessively_sexual_usage)}");
        lines.Add($"法人: {FormatCorporateUsage(meta.commercial_usage)}");
        lines.Add($"個人商用: {FormatIndividualCommercialUsage(meta.commercial_usage)}");
        lines.Add($"政治・宗教: {FormatNullableBool(meta.allow_political_or_religious_usage)}");
        lines.Add($"反社会的・ヘイト: {FormatNullableBool(meta.allow_antisocial_or_hate_usage)}");
        lines.Add($"再配布: {FormatNullableBool(meta.allow_redistribution)}");
        lines.Add($"改変: {FormatModification(meta.modification)}");
        lines.Add($"改変再配布: {FormatModificationRedistribution(meta.modification)}");
        lines.Add($"クレジット表記: {FormatCreditNotation(meta.credit_notation)}");
    }

    /// <summary>
    /// Any value other than Allow or Deny, including values meant for other fields, shows as unset.
    /// </summary>
    private static string FormatAllowDeny(EnumLicense value)
    {
        switch (value)
        {
            case EnumLicense.Allow:
                return "OK";
            case EnumLicense.Deny:
                return "NG";
            case EnumLicense.Unknown:
            default:
                return "未設定";
        }
    }

    private static string FormatPersonalCommercial(EnumLicense value)
    {
        switch (value)
        {
            case EnumLicense.AllowCommercial:
                return "OK";
            case EnumLicense.DoujinOnly:
                return "同人のみ";
            case EnumLicense.Deny:
                return "NG";
            case EnumLicense.Unknown:
            default:
                return "未設定";
        }
    }

    private static string FormatCredit(EnumLicense value)
    {
        switch (value)
        {
            case EnumLicense.ShowCredit:
                return "必要";
            case EnumLicense.NoShowCredit:
                return "不要";
            case EnumLicense.Unknown:
            default:
                return "未設定";
        }
    }

    /// <summary>
    /// The label reports only whether use is open to everyone. Both onlyAuthor and
    /// onlySeparatelyLicensedPerson show as NG, and any other string, including null, shows as
    /// unset.
    /// </summary>
    private static string FormatAvatarPermission(string value)
    {
        switch (value)
        {
            case "everyone":
                return "OK";
            case "onlyAuthor":
            case "onlySeparatelyLicensedPerson":
                return "NG";
            default:
                return "未設定";
        }
    }

    private static string FormatNullableBool(bool? value)
    {
        if (!value.HasValue)
        {
            return "未設定";
        }

        return value.Value ? "OK" : "NG";
    }

    /// <summary>
    /// The single commercial_usage value feeds two rows. corporation gives OK for both.
    /// personalProfit gives corporate NG and individual OK. personalNonProfit gives corporate NG
    /// and individual 同人のみ.
    /// </summary>
    private static string FormatCorporateUsage(string value)
    {
        switch (value)
        {
            case "corporation":
                return "OK";
            case "personalProfit":
            case "personalNonProfit":
                return "NG";
            default:
                return "未設定";
        }
    }

    private static string FormatIndividualCommercialUsage(string value)
    {
        switch (value)
        {
            case "corporation":
            case "personalProfit":
                return "OK";
            case "personalNonProfit":
                return "同人のみ";
            default:
                return "未設定";
        }
    }

    /// <summary>
    /// The modification value likewise feeds two rows. allowModificationRedistribution is OK for
    /// both, allowModification is OK only for modification, and prohibited is NG for both.
    /// </summary>
    private static string FormatModification(string value)
    {
        switch (value)
        {
            case "allowModification":
            case "allowModificationRedistribution":
                return "OK";
            case "prohibited":
                return "NG";
            default:
                return "未設定";
        }
    }

    private static string FormatModificationRedistribution(string value)
    {
        switch (value)
        {
            case "allowModificationRedistribution":
                return "OK";
            case "allowModification":
            case "prohibited":
                return "NG";
            default:
                return "未設定";
        }
    }

    private static string FormatCreditNotation(string value)
    {
        switch (value)
        {
            case "required":
                return "必要";
            case "unnecessary":
                return "不要";
            default:
                return "未設定";
        }
    }
}

/// <summary>
/// Hub モデル表示名の組み立て。
/// </summary>
public static class VroidHubModelDisplay
{
    /// <summary>
    /// キャラクター名（character.name）。なければモデル名を使う。
    /// </summary>
    public static string GetAiName(CharacterModel model)
    {
        // Unlike Format, this trims names, skips whitespace-only ones, and prefers the character
        // name over the model name. It returns null when neither has text.
        if (model == null)
        {
            return null;
        }

        if (model.character != null && !string.IsNullOrWhiteSpace(model.character.name))
        {
            return model.character.name.Trim();
        }

        if (!string.IsNullOrWhiteSpace(model.name))
        {
            return model.name.Trim();
        }

        return null;
    }

    /// <summary>
    /// Example: name "A" with character "B" gives "A (B)", while name and character both "A" give
    /// "A". With no names, it falls back to the model id and then to "Unknown". Names are not
    /// trimmed here.
    /// </summary>
    public static string Format(CharacterModel model)
    {
        if (model == null)
        {
            return "Unknown";
        }

        string explicitName = string.IsNullOrEmpty(model.name) ? null : model.name;
        string characterName = model.character?.name;

        if (!string.IsNullOrEmpty(explicitName)
            && !string.IsNullOrEmpty(characterName)
            && explicitName != characterName)
        {
            return $"{explicitName} ({characterName})";
        }

        if (!string.IsNullOrEmpty(explicitName))
        {
            return explicitName;
        }

        if (!string.IsNullOrEmpty(characterName))
        {
            return characterName;
        }

        return model.id ?? "Unknown";
    }

    public static string GetThumbnailUrl(CharacterModel model)
    {
        if (model?.portrait_image == null)
        {
            return null;
        }

        // The smallest portrait is picked first: sq150, then sq300, then sq600.
        WebImage image = model.portrait_image.sq150
            ?? model.portrait_image.sq300
            ?? model.portrait_image.sq600;

        // If the chosen image has an empty URL, the result is null even when a larger size has a
        // URL.
        return string.IsNullOrEmpty(image?.url) ? null : image.url;
    }
}

/// <summary>
/// SDK のリダイレクト URI を loopback（http://127.0.0.1:PORT/...）に差し替える。
/// 他のプロパティは credential.json の値をそのまま委譲する。
/// </summary>
public sealed class VroidHubSdkConfigWrapper : ISdkConfig
{
    private readonly ISdkConfig _inner;
    /// <summary>
    /// Set only while a loopback login is in progress; null otherwise.
    /// </summary>
    private string _loopbackRedirectUri;

    public VroidHubSdkConfigWrapper(ISdkConfig inner)
    {
        _inner = inner;
    }

    public string HttpHostUrl => _inner.HttpHostUrl;
    public string SymbolPrefix => _inner.SymbolPrefix;
    public string BaseDirectoryName => _inner.BaseDirectoryName;
    public string AccountFilePath => _inner.AccountFilePath;
    public Pixiv.VroidSdk.Oauth.DataModel.Credential Credential => _inner.Credential;
    public bool IsManualLogin => _inner.IsManualLogin;

    /// <summary>
    /// Precedence runs from the loopback URI while set, to the credential's own redirect URI, to
    /// the inner config's value. Clearing the loopback URI restores the earlier result.
    /// </summary>
    public string RedirectUri
    {
        get
        {
            if (!string.IsNullOrEmpty(_loopbackRedirectUri))
            {
                return _loopbackRedirectUri;
            }

            if (!string.IsNullOrEmpty(Credential?.RedirectUri))
            {
                return Credential.RedirectUri;
            }

            return _inner.RedirectUri;
        }
    }

    public void SetLoopbackRedirectUri(string redirectUri)
    {
        _loopbackRedirectUri = redirectUri;
    }

    public void ClearLoopbackRedirectUri()
    {
        _loopbackRedirectUri = null;
    }
}
