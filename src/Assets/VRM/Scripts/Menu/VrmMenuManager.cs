/*
 * Owns the main menu and the VRM model on screen, and runs the startup sequence that picks which
 * model to show. Awake builds the view and four helper objects, passing this component to each as
 * IVrmMenuManagerHost, then wires the view's events to methods that forward to those helpers.
 * Start finds or adds the VroidHubManager and starts the SDK, then launches the async startup
 * appearance load and two coroutines. The helpers read and write the shared model reference,
 * loading/busy flags and applied ids through the explicit interface members at the end, then call
 * RefreshMenuUi so the view matches. DefaultExecutionOrder(-100) makes this component's Awake and
 * Start run before scripts at the default order.
 */
using System.Collections;
using System.Threading.Tasks;
using Pixiv.VroidSdk.Api.DataModel;
using UnityEngine;
using UniVRM10;

/// <summary>
/// VRMモデルの切り替えとMain Menuの表示を管理するクラス。
/// </summary>
[DefaultExecutionOrder(-100)]
public class VrmMenuManager : MonoBehaviour, IVrmMenuManagerHost
{
    /// <summary>
    /// The two timeouts plus a 5 second margin set how long startup waits for a Hub restore to
    /// settle: 15 + 90 + 5 = 110 seconds of real time from when the wait begins.
    /// </summary>
    const float StartupHubInitTimeoutSeconds = 15f;
    const float StartupHubRestoreTimeoutSeconds = 90f;

    /// <summary>現在表示されている VRM モデルのルートオブジェクト（Fern など）を指定してください</summary>
    [Tooltip("現在表示されている VRM モデルのルートオブジェクト（Fern など）を指定してください")]
    public GameObject currentModel;

    /// <summary>
    /// Not read in this class; helpers get the array through
    /// IVrmMenuManagerHost.FixedCharacterPrefabs.
    /// </summary>
    [Tooltip("固定 4 キャラそれぞれの Prefab（setId と対応）")]
    [SerializeField]
    FixedCharacterPrefabEntry[] fixedCharacterPrefabs;

    /// <summary>
    /// Set by helpers through the host IsLoading property and cleared in
    /// RunStartupAppearanceAsync's finally block. While true, RefreshMenuUi shows the loading
    /// overlay and disables Hub reset and character set controls.
    /// </summary>
    bool isLoading;
    /// <summary>
    /// Starts true and is reapplied to the view on every RefreshMenuUi, so the last SetMenuVisible
    /// call holds across refreshes.
    /// </summary>
    bool showMenu = true;

    /// <summary>
    /// These three are only written by helpers through the host properties; the applied id and
    /// bundled path also feed the startup diagnostic log.
    /// </summary>
    CharacterModel _activeHubModel;
    string _appliedHubModelId;
    string _appliedBundledRelativePath;
    /// <summary>
    /// Restore flags: settled starts true so "never attempted" counts as finished.
    /// MarkStartupHubRestoreAttempted clears settled and failed, and MarkStartupHubRestoreFinished
    /// sets settled and records failure.
    /// </summary>
    bool _startupHubRestoreAttempted;
    bool _startupHubRestoreFailed;
    bool _startupHubRestoreSettled = true;
    /// <summary>
    /// True only while RunStartupAppearanceAsync runs; together with an unsettled restore, it keeps
    /// the loading overlay up.
    /// </summary>
    bool _startupAppearanceLoading;
    Coroutine _modelSwitchAnimationCoroutine;

    [Tooltip("人格タブの system_instruction 生成・保存処理の詳細ログを出力する")]
    [SerializeField]
    bool logPersonality;

    VrmMenuView menuView;
    VroidHubManager hubManager;
    WindowController _windowController;
    /// <summary>
    /// Guards against double wiring, which would make each click fire its handler twice.
    /// </summary>
    bool _menuEventsWired;
    bool _personalityBusy;
    bool _personalityGenerating;
    bool _characterSetBusy;
    /// <summary>
    /// True during startup loading, then reset in the finally block; helpers read and write it
    /// through the host property.
    /// </summary>
    bool _suppressHubModelLoadErrorDialog;
    bool _geminiApiKeyEventsWired;
    bool _lastPersonalitySaveSucceeded;

    VrmMenuAppearanceSwitcher _appearanceSwitcher;
    VrmMenuPersonalityCoordinator _personalityCoordinator;
    VrmMenuCharacterSetCoordinator _characterSetCoordinator;
    VrmMenuHubActions _hubActions;

    /// <summary>起動時 Hub 復元が試行されたか。</summary>
    public bool IsStartupHubRestoreAttempted => _startupHubRestoreAttempted;

    /// <summary>
    /// 起動時 Hub 復元が試行され、失敗していないか。
    /// </summary>
    public bool StartupHubRestoreSucceeded => _startupHubRestoreAttempted && !_startupHubRestoreFailed;

    /// <summary>起動時 Hub 復元が終了済み（未試行時も true）。</summary>
    public bool IsStartupHubRestoreSettled => _startupHubRestoreSettled;

    /// <summary>起動時 Hub 復元が失敗した。</summary>
    public bool DidStartupHubRestoreFail => _startupHubRestoreAttempted && _startupHubRestoreFailed;

    void Awake()
    {
        // Applies the inspector flag once here; OnValidate reapplies it when it is changed during
        // play.
        CharacterPersonalityLogger.SetEnabled(logPersonality);

        // The view must exist before the helpers are built and events wired, so one is added if
        // the GameObject lacks it.
        menuView = GetComponent<VrmMenuView>();
        if (menuView == null)
        {
            menuView = gameObject.AddComponent<VrmMenuView>();
        }

        // Order matters: the character set coordinator takes the switcher and personality
        // coordinator, and the Hub actions take the switcher, so those are built first.
        _appearanceSwitcher = new VrmMenuAppearanceSwitcher(this);
        _personalityCoordinator = new VrmMenuPersonalityCoordinator(this);
        _characterSetCoordinator = new VrmMenuCharacterSetCoordinator(this, _appearanceSwitcher, _personalityCoordinator);
        _hubActions = new VrmMenuHubActions(this, _appearanceSwitcher);

        // Runs while hubManager is still null; the hearted-models lambda uses hubManager?. so a
        // click before Start does nothing.
        WireMenuViewEvents();

        // 起動時の読み込みが終わるまで既存モデルは非表示にする。
        Transform defaultParent = GetDefaultModelParent();
        if (defaultParent != null)
        {
            VrmMenuAppearanceSwitcher.SetBodyMeshVisible(defaultParent.gameObject, false);
        }
        if (currentModel != null)
        {
            VrmMenuAppearanceSwitcher.SetBodyMeshVisible(currentModel, false);
        }
    }

    /// <summary>
    /// Unity honors targetFrameRate only when vSyncCount is 0, so both settings are needed to cap
    /// rendering at 30 fps.
    /// </summary>
    void Start()
    {
        // 安定動作のために
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 30;

        // Reuses any VroidHubManager in the scene; only if none exists does it add one to this
        // GameObject.
        hubManager = FindAnyObjectByType<VroidHubManager>();
        if (hubManager == null)
        {
            hubManager = gameObject.AddComponent<VroidHubManager>();
            Debug.Log("VrmMenuManager: VroidHubManager を自動追加しました。");
        }

        // Subscribing before InitializeSdk lets state changes raised during initialization refresh
        // the menu.
        hubManager.OnStateChanged += RefreshMenuUi;
        menuView.SetCreditButtonEnabled(false);
        hubManager.InitializeSdk();
        RefreshMenuUi();
        menuView?.RefreshPersonalitySectionFromStore();
        WireGeminiApiKeyEvents();
        // Not awaited: Start returns at once while the load continues across frames, and its
        // finally block clears the startup flags whether it completes or throws.
        RunStartupAppearanceAsync();
        StartCoroutine(EnsureGeminiApiKeyOnStartup());
        // 1 フレーム後に人格セクションを再読み込みする
        StartCoroutine(EnsurePersonalityUiWiredNextFrame());
    }

    async Task RunStartupAppearanceAsync()
    {
        // Set before any await so that refreshes raised by the loader already see startup state.
        _startupAppearanceLoading = true;
        _suppressHubModelLoadErrorDialog = true;

        // The startup loader runs first and may begin a Hub restore; the bundled fallback then
        // waits for that restore before deciding.
        try
        {
            var startupLoader = new VrmMenuStartupLoader(this);
            await startupLoader.RunAsync(hubManager);
            await EnsureStartupBundledIfNeededAsync();
        }
        finally
        {
            // Runs after success or exception: it clears both startup flags and isLoading, shows
            // whatever model is current, reloads the camera for the active set, logs the result
            // and refreshes the menu.
            _startupAppearanceLoading = false;
            _suppressHubModelLoadErrorDialog = false;
            isLoading = false;
            EnsureStartupModelVisible();
            CameraController.Instance?.ReloadForActiveSet();
            CharacterAppearanceDiagnostics.LogStartupResult(
                IsCurrentModelVisibleAndValid(),
                _appliedBundledRelativePath,
                _appliedHubModelId);
            RefreshMenuUi();
        }
    }

    async Task EnsureStartupBundledIfNeededAsync()
    {
        // Real time is used so the deadline is unaffected by Time.timeScale.
        float hubRestoreDeadline = Time.realtimeSinceStartup
            + StartupHubInitTimeoutSeconds
            + StartupHubRestoreTimeoutSeconds
            + 5f;
        // Waits only while a restore was attempted and has not settled; if none was attempted,
        // settled is already true and the loop is skipped. After 110 seconds it stops waiting even
        // if the restore never finishes.
        while (
            _startupHubRestoreAttempted
            && !_startupHubRestoreSettled
            && Time.realtimeSinceStartup < hubRestoreDeadline)
        {
            await Task.Yield();
        }

        // A visible model from the loader or the Hub restore means no bundled fallback is needed.
        if (IsCurrentModelVisibleAndValid())
        {
            return;
        }

        Debug.LogWarning("VrmMenuManager: 表示可能な VRM がないため同梱モデルを読み込みます。");
        // forceReload reloads even if this path is already applied, and clearHubSelection false
        // keeps any Hub selection in place.
        string relativePath = CharacterSetStartupAppearance.ResolveBundledRelativePathForSelectedSet();
        bool ok = await ReloadBundledAppearanceAsync(relativePath, forceReload: true, clearHubSelection: false);
        if (ok)
        {
            // Appearance is persisted only after a successful bundled load.
            CharacterSetService.PersistAppearance(null);
            return;
        }

        // If the set's path already equals the fallback (case-insensitive, e.g. "vrm/sample.vrm"),
        // it has just failed, so no second attempt is made and no model may be shown.
        const string fallbackPath = "VRM/Sample.vrm";
        if (string.Equals(relativePath, fallbackPath, System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ok = await ReloadBundledAppearanceAsync(fallbackPath, forceReload: true, clearHubSelection: false);
        if (ok)
        {
            CharacterSetService.PersistAppearance(null);
        }
    }

    /// <summary>起動時の読み込み後に currentModel を表示する。</summary>
    public void EnsureStartupModelVisible()
    {
        _appearanceSwitcher.EnsureStartupModelVisible();
    }

    /// <summary>currentModel が表示可能か。</summary>
    public bool IsStartupModelVisibleAndValid()
    {
        return IsCurrentModelVisibleAndValid();
    }

    bool IsCurrentModelVisibleAndValid()
    {
        return _appearanceSwitcher.IsCurrentModelVisibleAndValid();
    }

    /// <summary>
    /// Begins a restore window: until MarkStartupHubRestoreFinished is called,
    /// EnsureStartupBundledIfNeededAsync keeps waiting and the startup overlay stays up.
    /// </summary>
    public void MarkStartupHubRestoreAttempted()
    {
        _startupHubRestoreAttempted = true;
        _startupHubRestoreSettled = false;
        _startupHubRestoreFailed = false;
    }

    /// <summary>
    /// ok false makes both DidStartupHubRestoreFail true and StartupHubRestoreSucceeded false;
    /// either way the wait loop ends.
    /// </summary>
    public void MarkStartupHubRestoreFinished(bool ok)
    {
        _startupHubRestoreSettled = true;
        _startupHubRestoreFailed = !ok;
    }

    /// <summary>表示可能な VRM（Hub または同梱）がシーンにあるか</summary>
    public bool HasLiveModel()
    {
        return _appearanceSwitcher.HasLiveModel();
    }

    /// <summary>
    /// Called from Start; the flag keeps the save handler and the static authentication event from
    /// being subscribed twice.
    /// </summary>
    void WireGeminiApiKeyEvents()
    {
        if (_geminiApiKeyEventsWired || menuView == null)
        {
            return;
        }

        _geminiApiKeyEventsWired = true;
        menuView.OnGeminiApiKeySaveClicked += OnGeminiApiKeySaveClicked;
        GeminiApiKeyStore.OnAuthenticationFailed += HandleGeminiAuthenticationFailed;
    }

    /// <summary>
    /// The authentication event is static, so without this removal it would keep a delegate
    /// pointing at this destroyed component.
    /// </summary>
    void OnDestroy()
    {
        GeminiApiKeyStore.OnAuthenticationFailed -= HandleGeminiAuthenticationFailed;

        if (menuView != null)
        {
            menuView.OnGeminiApiKeySaveClicked -= OnGeminiApiKeySaveClicked;
        }

        if (hubManager != null)
        {
            hubManager.OnStateChanged -= RefreshMenuUi;
        }
    }

    IEnumerator EnsureGeminiApiKeyOnStartup()
    {
        return _hubActions.EnsureGeminiApiKeyOnStartup();
    }

    void HandleGeminiAuthenticationFailed(string message)
    {
        _hubActions.HandleGeminiAuthenticationFailed(message);
    }

    void OnGeminiApiKeySaveClicked(string apiKey)
    {
        _hubActions.OnGeminiApiKeySaveClicked(apiKey);
    }

    /// <summary>
    /// Reloads the personality section once more, one frame after Start has already done so.
    /// </summary>
    IEnumerator EnsurePersonalityUiWiredNextFrame()
    {
        yield return null;
        menuView?.RefreshPersonalitySectionFromStore();
    }

    /// <summary>メニュー表示を切り替える</summary>
    public void SetMenuVisible(bool visible)
    {
        showMenu = visible;
        if (menuView != null)
        {
            menuView.SetVisible(showMenu);
        }
    }

    /// <summary>
    /// Editor callback; it only reapplies the flag during play, since Awake handles it at scene
    /// start.
    /// </summary>
    void OnValidate()
    {
        if (Application.isPlaying)
        {
            CharacterPersonalityLogger.SetEnabled(logPersonality);
        }
    }

    /// <summary>
    /// Every view event is routed to a method below that forwards to a helper; only the
    /// hearted-models lambda and the transparency toggle act directly.
    /// </summary>
    void WireMenuViewEvents()
    {
        if (_menuEventsWired || menuView == null)
        {
            return;
        }

        _menuEventsWired = true;
        menuView.OnSelectHeartedModelsClicked += () => hubManager?.SelectHeartedModels();
        menuView.OnHubResetModelClicked += OnHubResetModelClicked;
        menuView.OnHubModelSelected += OnHubModelSelected;
        menuView.OnModalConfirmed += OnHubModalConfirmed;
        menuView.OnModalCancelled += OnHubModalCancelled;
        menuView.OnShowCreditClicked += OnShowCreditClicked;
        menuView.OnPersonalityUnappliedLeaveRequested += OnPersonalityUnappliedLeaveRequested;
        menuView.OnPersonalityApplyClicked += OnPersonalityApplyClicked;
        menuView.OnPersonalityBasicsResetClicked += OnPersonalityBasicsResetClicked;
        menuView.OnPersonalityTraitsResetClicked += OnPersonalityTraitsResetClicked;
        menuView.OnPersonalityClearMemoryClicked += OnPersonalityClearMemoryClicked;
        menuView.OnPersonalityMemoryItemDeleted += OnPersonalityMemoryItemDeleted;
        menuView.OnCharacterSetSelected += OnCharacterSetSelected;
        menuView.OnCharacterSetCreateClicked += OnCharacterSetCreateClicked;
        menuView.OnCharacterSetDeleteClicked += OnCharacterSetDeleteClicked;
        menuView.OnTransparencyToggleClicked += OnTransparencyToggleClicked;
    }

    /// <summary>
    /// Reports only the service's busy state, not the local _characterSetBusy flag that
    /// RefreshMenuUi also checks.
    /// </summary>
    public bool IsCharacterSetBusy => CharacterSetService.IsBusy;

    public void RequestProfileSettingsApplyIfDirty(System.Action onContinue)
    {
        _personalityCoordinator.RequestProfileSettingsApplyIfDirty(onContinue);
    }

    public Task<(bool ok, string error)> ApplyCharacterSetAsync(string setId)
    {
        return _characterSetCoordinator.ApplyCharacterSetAsync(setId);
    }

    public bool HasAppliedAppearance(bool hub, string hubModelId, string bundledRelativePath = null)
    {
        return _appearanceSwitcher.HasAppliedAppearance(hub, hubModelId, bundledRelativePath);
    }

    public void HideCurrentModelForSwitch()
    {
        _appearanceSwitcher.HideCurrentModelForSwitch();
    }

    public Task ReleaseModelMemoryAsync()
    {
        return _appearanceSwitcher.ReleaseModelMemoryAsync();
    }

    public void RestoreCurrentModelVisibility()
    {
        _appearanceSwitcher.RestoreCurrentModelVisibility();
    }

    /// <summary>
    /// Defaults: path null, no forced reload, and the Hub selection is cleared; startup passes
    /// forceReload true and clearHubSelection false.
    /// </summary>
    public Task<bool> ReloadBundledAppearanceAsync(
        string bundledRelativePath = null,
        bool forceReload = false,
        bool clearHubSelection = true)
    {
        return _appearanceSwitcher.ReloadBundledAppearanceAsync(bundledRelativePath, forceReload, clearHubSelection);
    }

    public Task<bool> ApplyHubModelAsync(VroidHubManager hub, CharacterModel model)
    {
        return _appearanceSwitcher.ApplyHubModelAsync(hub, model);
    }

    public Task<bool> TryApplyCachedHubAppearanceAsync(string hubModelId)
    {
        return _appearanceSwitcher.TryApplyCachedHubAppearanceAsync(hubModelId);
    }

    void OnCharacterSetSelected(string setId)
    {
        _characterSetCoordinator.OnCharacterSetSelected(setId);
    }

    void OnCharacterSetCreateClicked()
    {
        _characterSetCoordinator.OnCharacterSetCreateClicked();
    }

    void OnCharacterSetCreateNameEntered(string displayName)
    {
        _characterSetCoordinator.OnCharacterSetCreateNameEntered(displayName);
    }

    void OnCharacterSetDeleteClicked()
    {
        _characterSetCoordinator.OnCharacterSetDeleteClicked();
    }

    void DeleteCharacterSet(string setId)
    {
        _characterSetCoordinator.DeleteCharacterSet(setId);
    }

    /// <summary>
    /// The WindowController is looked up lazily and cached; if none exists, each click searches
    /// again and logs a warning.
    /// </summary>
    void OnTransparencyToggleClicked()
    {
        if (_windowController == null)
        {
            _windowController = FindAnyObjectByType<WindowController>();
        }

        if (_windowController == null)
        {
            Debug.LogWarning("VrmMenuManager: WindowController が見つかりません。");
            return;
        }

        _windowController.ToggleTransparencyAndMenu();
    }

    void OnPersonalityUnappliedLeaveRequested(System.Action onContinue, System.Action onDiscard)
    {
        _personalityCoordinator.OnPersonalityUnappliedLeaveRequested(onContinue, onDiscard);
    }

    void OnPersonalityApplyClicked()
    {
        _personalityCoordinator.OnPersonalityApplyClicked();
    }

    void OnApplicationFocus(bool hasFocus)
    {
    }

    IEnumerator ApplyPersonalityThenContinueCoroutine(System.Action onContinue)
    {
        return _personalityCoordinator.ApplyPersonalityThenContinueCoroutine(onContinue);
    }

    void OnPersonalityBasicsResetClicked()
    {
        _personalityCoordinator.OnPersonalityBasicsResetClicked();
    }

    void OnPersonalityTraitsResetClicked()
    {
        _personalityCoordinator.OnPersonalityTraitsResetClicked();
    }

    void StartPersonalitySaveFromCurrentUi()
    {
        _personalityCoordinator.StartPersonalitySaveFromCurrentUi();
    }

    void OnPersonalityClearMemoryClicked()
    {
        _personalityCoordinator.OnPersonalityClearMemoryClicked();
    }

    void OnPersonalityMemoryItemDeleted()
    {
        _personalityCoordinator.OnPersonalityMemoryItemDeleted();
    }

    void OnHubResetModelClicked()
    {
        _hubActions.OnHubResetModelClicked();
    }

    void OnHubModelSelected(int index)
    {
        _hubActions.OnHubModelSelected(index);
    }

    void OnHubModalConfirmed()
    {
        _hubActions.OnHubModalConfirmed();
    }

    void OnHubModalCancelled()
    {
        _hubActions.OnHubModalCancelled();
    }

    void OnShowCreditClicked()
    {
        _hubActions.OnShowCreditClicked();
    }

    /// <summary>
    /// Uses the same condition as the personality line in RefreshMenuUi, so helpers can update
    /// those buttons without a full refresh.
    /// </summary>
    public void RefreshPersonalityActionAvailability()
    {
        if (menuView == null)
        {
            return;
        }

        menuView.SetPersonalityActionsEnabled(
            !_personalityBusy && !CharacterSetService.IsBusy && !_characterSetBusy);
    }

    /// <summary>
    /// Overlay priority: personality generation shows its message first. While a character set
    /// operation is busy, the overlay is left untouched. Otherwise it is on for isLoading, for
    /// startup loading with an unsettled restore, or for a busy Hub; for example, startup loading
    /// with restore still pending shows it even when isLoading is false.
    /// </summary>
    void RefreshMenuUi()
    {
        if (menuView == null)
        {
            return;
        }

        menuView.SetVisible(showMenu);

        if (_personalityGenerating)
        {
            menuView.SetLoadingVisible(true, "設定を反映しています。しばらくお待ちください。");
        }
        else if (!CharacterSetService.IsBusy && !_characterSetBusy)
        {
            bool loadingOverlay = isLoading
                || (_startupAppearanceLoading && !_startupHubRestoreSettled)
                || (hubManager != null && hubManager.IsBusy);
            menuView.SetLoadingVisible(loadingOverlay, null);
        }

        // A missing hubManager yields a disabled, non-interactable Hub section with an empty
        // status and null hearted list.
        bool hubUIEnabled = hubManager != null;
        bool hubUIInteractable = hubManager != null && hubManager.IsInitialized;
        string hubStatusMessage = hubManager != null ? hubManager.StatusMessage : string.Empty;
        bool hubIsBusy = hubManager != null && hubManager.IsBusy;

        menuView.RefreshHubSection(
            hubUIEnabled,
            hubUIInteractable,
            hubStatusMessage,
            hubIsBusy,
            hubManager != null ? hubManager.HeartedModels : null);
        // Hub reset is allowed only when no model load, Hub work or character set operation is in
        // progress.
        menuView.SetHubResetModelEnabled(
            !isLoading &&
            !hubIsBusy &&
            !CharacterSetService.IsBusy &&
            !_characterSetBusy);
        menuView.SetPersonalityActionsEnabled(
            !_personalityBusy && !CharacterSetService.IsBusy && !_characterSetBusy);
        // Character set controls also lock during personality work, which the personality buttons
        // do not check in reverse.
        menuView.SetCharacterSetControlsEnabled(
            !CharacterSetService.IsBusy && !_characterSetBusy && !_personalityBusy && !isLoading);
    }

    /// <summary>
    /// Search order: currentModel's parent, then any VrmPlayerSetup's transform, then a GameObject
    /// named "Player"; null if none is found.
    /// </summary>
    Transform GetDefaultModelParent()
    {
        if (currentModel != null && currentModel.transform.parent != null)
        {
            return currentModel.transform.parent;
        }

        var playerSetup = FindAnyObjectByType<VrmPlayerSetup>();
        if (playerSetup != null)
        {
            return playerSetup.transform;
        }

        var playerGO = GameObject.Find("Player");
        return playerGO != null ? playerGO.transform : null;
    }

    /// <summary>
    /// newModel is only checked here for a Vrm10Instance in its children; the refresh call takes no
    /// argument, and nothing happens if no LiveVoiceLipSyncSetup instance exists.
    /// </summary>
    void SetupLipSyncDynamically(GameObject newModel)
    {
        if (newModel == null) return;

        if (newModel.GetComponentInChildren<Vrm10Instance>() == null)
        {
            Debug.LogError("VrmMenuManager: [" + newModel.name + "] に Vrm10Instance が見つかりません。");
            return;
        }

        if (LiveVoiceLipSyncSetup.Instance != null)
        {
            LiveVoiceLipSyncSetup.Instance.RefreshLipSyncForCurrentModel();
        }
    }

    #region IVrmMenuManagerHost

    /// <summary>
    /// Helpers get and set the shown model through this property; it writes the same inspector
    /// field.
    /// </summary>
    GameObject IVrmMenuManagerHost.CurrentModel
    {
        get => currentModel;
        set => currentModel = value;
    }

    FixedCharacterPrefabEntry[] IVrmMenuManagerHost.FixedCharacterPrefabs => fixedCharacterPrefabs;

    VrmMenuView IVrmMenuManagerHost.MenuView => menuView;

    VroidHubManager IVrmMenuManagerHost.HubManager => hubManager;

    bool IVrmMenuManagerHost.IsLoading
    {
        get => isLoading;
        set => isLoading = value;
    }

    bool IVrmMenuManagerHost.CharacterSetBusy
    {
        get => _characterSetBusy;
        set => _characterSetBusy = value;
    }

    bool IVrmMenuManagerHost.PersonalityBusy
    {
        get => _personalityBusy;
        set => _personalityBusy = value;
    }

    bool IVrmMenuManagerHost.PersonalityGenerating
    {
        get => _personalityGenerating;
        set => _personalityGenerating = value;
    }

    bool IVrmMenuManagerHost.LastPersonalitySaveSucceeded
    {
        get => _lastPersonalitySaveSucceeded;
        set => _lastPersonalitySaveSucceeded = value;
    }

    /// <summary>
    /// These three are read-only to helpers; only this class and the Mark methods change startup
    /// state.
    /// </summary>
    bool IVrmMenuManagerHost.StartupAppearanceLoading => _startupAppearanceLoading;

    bool IVrmMenuManagerHost.StartupHubRestoreAttempted => _startupHubRestoreAttempted;

    bool IVrmMenuManagerHost.StartupHubRestoreSettled => _startupHubRestoreSettled;

    bool IVrmMenuManagerHost.SuppressHubModelLoadErrorDialog
    {
        get => _suppressHubModelLoadErrorDialog;
        set => _suppressHubModelLoadErrorDialog = value;
    }

    string IVrmMenuManagerHost.AppliedHubModelId
    {
        get => _appliedHubModelId;
        set => _appliedHubModelId = value;
    }

    string IVrmMenuManagerHost.AppliedBundledRelativePath
    {
        get => _appliedBundledRelativePath;
        set => _appliedBundledRelativePath = value;
    }

    CharacterModel IVrmMenuManagerHost.ActiveHubModel
    {
        get => _activeHubModel;
        set => _activeHubModel = value;
    }

    Coroutine IVrmMenuManagerHost.ModelSwitchAnimationCoroutine
    {
        get => _modelSwitchAnimationCoroutine;
        set => _modelSwitchAnimationCoroutine = value;
    }

    /// <summary>
    /// The helpers are created with new, so starting and stopping coroutines and destroying objects
    /// go through this component.
    /// </summary>
    Coroutine IVrmMenuManagerHost.StartRoutine(IEnumerator routine) => StartCoroutine(routine);

    void IVrmMenuManagerHost.StopRoutine(Coroutine coroutine) => StopCoroutine(coroutine);

    void IVrmMenuManagerHost.DestroyUnityObject(Object obj) => Destroy(obj);

    void IVrmMenuManagerHost.RefreshMenuUi() => RefreshMenuUi();

    Transform IVrmMenuManagerHost.GetDefaultModelParent() => GetDefaultModelParent();

    void IVrmMenuManagerHost.SetupLipSyncDynamically(GameObject newModel) => SetupLipSyncDynamically(newModel);

    #endregion
}
