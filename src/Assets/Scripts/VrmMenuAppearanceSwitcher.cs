/*
 * Swaps and shows the avatar in the settings menu, loading either a bundled VRM (a preloaded
 * prefab or a file under StreamingAssets) or a VRoid Hub model (downloaded, or read from a local
 * cache). The shared state lives on the host: the current model, the applied bundled path or Hub
 * id, the loading flag, the active Hub model and the switch-motion coroutine handle, and this
 * class reads and writes it. The loaders follow one sequence: hide the old body meshes, set
 * IsLoading and refresh the UI, import, then place the result. Placement either takes over the old
 * model's transform or goes under the default parent. The loader then records which appearance is
 * applied, forces visibility and clears IsLoading in a finally block. When the host has lost its
 * model reference, most methods re-find any Vrm10Instance in the scene; a swap ends by destroying
 * the old root and playing a short switch motion through IdleMotion.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UniGLTF;
using UniVRM10;
using uLipSync;
using Debug = UnityEngine.Debug;
using Pixiv.VroidSdk;
using Pixiv.VroidSdk.Api.DataModel;

/// <summary>
/// 設定メニュー用 VRM の表示有効化及び入れ替え
/// </summary>
public sealed class VrmMenuAppearanceSwitcher
{
    /// <summary>
    /// The host provides every piece of state this class changes, plus UI refresh, object
    /// destruction, coroutine start and stop, and lip sync setup.
    /// </summary>
    private readonly IVrmMenuManagerHost _host;

    /// <summary>切替演出用モーション。</summary>
    private const string ModelSwitchAnimationResourcePath = "Animations/Touch/WAIT03";
    /// <summary>
    /// One value serves as the crossfade time into and out of the switch clip and as the extra wait
    /// around it. A 2 s clip with 0.2 s blends keeps the coroutine running about 0.2 + 2 + 0.2 s
    /// after the clip starts.
    /// </summary>
    private const float ModelSwitchAnimationBlendSeconds = 0.2f;

    public VrmMenuAppearanceSwitcher(IVrmMenuManagerHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Re-finds the model if the host reference is null, then forces its hierarchy active and its
    /// meshes on. It does nothing when no Vrm10Instance exists in the scene.
    /// </summary>
    public void EnsureStartupModelVisible()
    {
        if (_host.CurrentModel == null)
            TryRecoverCurrentModelReference();

        if (_host.CurrentModel != null)
            EnsureModelVisible(_host.CurrentModel);
    }

    /// <summary>
    /// The model counts as visible only when three things hold: its root is active in the
    /// hierarchy, a Vrm10Instance sits below it, and the first Renderer found (inactive children
    /// included) is enabled. Other renderers are not checked.
    /// </summary>
    public bool IsCurrentModelVisibleAndValid()
    {
        if (_host.CurrentModel == null)
            TryRecoverCurrentModelReference();

        if (_host.CurrentModel == null)
            return false;
        if (!_host.CurrentModel.activeInHierarchy)
            return false;
        if (_host.CurrentModel.GetComponentInChildren<Vrm10Instance>(true) == null)
            return false;

        var renderer = _host.CurrentModel.GetComponentInChildren<Renderer>(true);
        return renderer != null && renderer.enabled;
    }

    /// <summary>
    /// A model is live when the current root, active or not, has a Vrm10Instance somewhere below
    /// it.
    /// </summary>
    public bool HasLiveModel()
    {
        if (_host.CurrentModel == null)
            TryRecoverCurrentModelReference();
        return _host.CurrentModel != null
            && _host.CurrentModel.GetComponentInChildren<Vrm10Instance>(true) != null;
    }

    /// <summary>
    /// 現在アバタが、要求された外観(同梱 VRM / Hub モデル)を表示しているか。
    /// "hub" フラグで Hub か同梱 かを判定する。
    /// </summary>
    public bool HasAppliedAppearance(bool hub, string hubModelId, string bundledRelativePath = null)
    {
        if (!HasLiveModel())
            return false;

        // For a Hub request only the recorded Hub id matters, and it must match exactly; an empty
        // requested id never matches.
        if (hub)
            return !string.IsNullOrEmpty(hubModelId)
                && string.Equals(_host.AppliedHubModelId, hubModelId, StringComparison.Ordinal);

        // A recorded Hub id means a Hub model is showing, so no bundled request can match.
        if (!string.IsNullOrEmpty(_host.AppliedHubModelId))
            return false;

        // With no path requested, any live model not marked as Hub counts as applied, since
        // HasLiveModel already passed above.
        if (string.IsNullOrWhiteSpace(bundledRelativePath))
            return !string.IsNullOrEmpty(_host.AppliedBundledRelativePath) || HasLiveModel();

        // Paths compare after trimming and ignoring case, so a request of " VRM/A.vrm" matches a
        // stored "vrm/a.vrm".
        return string.Equals(
            _host.AppliedBundledRelativePath,
            bundledRelativePath.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Meshes are hidden before the root is destroyed. The host reference is left null, which sends
    /// a later placement down the default-parent route.
    /// </summary>
    public void HideCurrentModelForSwitch()
    {
        if (_host.CurrentModel == null)
            TryRecoverCurrentModelReference();

        if (_host.CurrentModel != null)
        {
            SetBodyMeshVisible(_host.CurrentModel, false);
            DestroyCurrentModelRoot();
        }
    }


    /// <summary>
    /// Only forwards to VrmModelMemoryReleaser; callers await it after a model has been destroyed.
    /// </summary>
    public async Task ReleaseModelMemoryAsync()
    {
        await VrmModelMemoryReleaser.ReleaseAfterModelDestroyAsync();
    }

    /// <summary>
    /// Used on failure paths to bring back whichever model can be found; does nothing when none
    /// exists.
    /// </summary>
    public void RestoreCurrentModelVisibility()
    {
        if (_host.CurrentModel == null)
            TryRecoverCurrentModelReference();
        EnsureModelVisible(_host.CurrentModel);
    }

    /// <summary>
    /// Returns true when the bundled model is showing afterwards. The model is the one at the given
    /// path or, when none is given, the one for the selected character set. Returns false if a load
    /// is busy, the file is missing or empty, the import fails or no parent exists.
    /// </summary>
    public async Task<bool> ReloadBundledAppearanceAsync(
        string bundledRelativePath = null,
        bool forceReload = false,
        bool clearHubSelection = true)
    {
        // Everything after this touches Unity objects, so the method resumes on the main thread
        // first.
        await UnityMainThread.SwitchToAsync();

        string relativePath = string.IsNullOrWhiteSpace(bundledRelativePath)
            ? CharacterSetPresetCatalog.GetBundledVrmRelativePath(CharacterSetStore.GetSelectedSetId())
            : bundledRelativePath.Trim();

        // Without a forced reload, an already applied path is only made visible again, which skips
        // the file read and the import.
        if (!forceReload && HasAppliedAppearance(false, null, relativePath))
        {
            EnsureModelVisible(_host.CurrentModel);
            return true;
        }

        // A forced reload waits up to 30 s of real time for another load to finish, yielding
        // between checks. If that load is still running after that, the skip below applies.
        if (_host.IsLoading && forceReload)
        {
            var deadline = Time.realtimeSinceStartup + 30f;
            while (_host.IsLoading && Time.realtimeSinceStartup < deadline)
                await Task.Yield();
        }

        if (_host.IsLoading)
        {
            Debug.LogWarning("VrmMenuManager: 同梱 VRM の再読み込みをスキップ（読み込み中）");
            return false;
        }

        // Forgetting the recorded appearance keeps the checks from matching the old model while
        // this reload runs.
        if (forceReload)
        {
            _host.AppliedBundledRelativePath = null;
            _host.AppliedHubModelId = null;
        }

        if (_host.CurrentModel == null)
            TryRecoverCurrentModelReference();
        // Only the meshes are hidden here. The old model stays in place so the new one can take
        // its transform and Animator controller in SwitchToLoadedModelAsync.
        SetBodyMeshVisible(_host.CurrentModel, false);

        _host.AppliedHubModelId = null;
        _host.ActiveHubModel = null;
        if (clearHubSelection)
            HubVrmSelectionStore.Clear();
        // IsLoading is set only after all the early returns, and the finally block below resets it
        // on every exit from the try.
        _host.IsLoading = true;
        _host.RefreshMenuUi();

        try
        {
            // A preloaded prefab for a fixed character is used in place of the file when one
            // exists; the finally block still clears IsLoading.
            if (await TryLoadBundledFromPrefabAsync(relativePath))
                return true;

            string absolutePath = Path.Combine(Application.streamingAssetsPath, relativePath);
            if (!File.Exists(absolutePath))
            {
                CharacterAppearanceDiagnostics.LogBundledLoad(forceReload ? "reload" : "switch", relativePath, false, false, "file not found");
                Debug.LogError("VrmMenuManager: 同梱 VRM が見つかりません: " + absolutePath);
                RestoreCurrentModelVisibility();
                return false;
            }

            byte[] bytes = VrmStreamingBytes.ReadAndPrepare(absolutePath);
            if (bytes == null || bytes.Length == 0)
            {
                CharacterAppearanceDiagnostics.LogBundledLoad(forceReload ? "reload" : "switch", relativePath, true, false, "empty bytes");
                Debug.LogError("VrmMenuManager: 同梱 VRM を読み込めません: " + absolutePath);
                RestoreCurrentModelVisibility();
                return false;
            }

            var vrmInstance = await Vrm10.LoadBytesAsync(bytes);
            // The import's continuation may run off the main thread, so the method switches back
            // before touching the new GameObject.
            await UnityMainThread.SwitchToAsync();

            if (vrmInstance == null)
            {
                RestoreCurrentModelVisibility();
                return false;
            }

            var newModel = vrmInstance.gameObject;
            newModel.name = Path.GetFileNameWithoutExtension(relativePath);
            EnsureModelHierarchyVisible(newModel);

            // A current model that belongs to a scene (non-empty scene name) is swapped in place;
            // otherwise the new model goes under the default parent.
            if (_host.CurrentModel != null && !string.IsNullOrEmpty(_host.CurrentModel.scene.name))
            {
                await SwitchToLoadedModelAsync(newModel);
                await UnityMainThread.SwitchToAsync();
            }
            else
            {
                var parent = _host.GetDefaultModelParent();
                if (parent == null)
                {
                    CharacterAppearanceDiagnostics.LogBundledLoad(forceReload ? "reload" : "switch", relativePath, true, false, "model parent not found");
                    Debug.LogError("VrmMenuManager: VRM の配置先 (Player) が見つかりません。");
                    // The imported model is destroyed so no orphan avatar stays in the scene when
                    // there is nowhere to put it.
                    _host.DestroyUnityObject(newModel);
                    return false;
                }

                PlaceLoadedModelUnderParent(newModel, parent);
            }

            _host.AppliedBundledRelativePath = relativePath;
            _host.AppliedHubModelId = null;
            EnsureModelVisible(_host.CurrentModel);

            // Any of the three checks counts as success, so an existing live model alone is enough
            // to return true.
            bool applied = HasAppliedAppearance(false, null, relativePath)
                || HasLoadedBundledModel(relativePath)
                || HasLiveModel();
            CharacterAppearanceDiagnostics.LogBundledLoad(
                forceReload ? "reload" : "switch",
                relativePath,
                true,
                applied,
                applied ? null : "apply verification failed");
            if (!applied)
            {
                Debug.LogWarning(
                    "VrmMenuManager: 同梱 VRM の適用確認に失敗しました path=" + relativePath
                    + " " + $"currentModel={_host.CurrentModel != null}");
            }

            return applied;
        }
        catch (Exception ex)
        {
            // Any exception restores visibility of whatever model is found and reports false;
            // IsLoading is still cleared in finally.
            CharacterAppearanceDiagnostics.LogBundledLoad(forceReload ? "reload" : "switch", relativePath, true, false, ex.Message);
            Debug.LogError("VrmMenuManager: 同梱 VRM 再読み込み失敗: " + ex.Message);
            RestoreCurrentModelVisibility();
            return false;
        }
        finally
        {
            _host.IsLoading = false;
            _host.RefreshMenuUi();
        }
    }

    public async Task<bool> ApplyHubModelAsync(VroidHubManager hub, CharacterModel model)
    {
        if (hub == null || model == null)
            return false;

        // The current model is destroyed before the download starts, so the new model is placed
        // under the default parent rather than into the old transform.
        HideCurrentModelForSwitch();

        bool ok = await LoadHubModelByCharacterModelAsync(model);
        if (ok)
        {
            _host.AppliedHubModelId = model.id;
            _host.AppliedBundledRelativePath = null;
        }

        return ok;
    }

    /// <summary>
    /// セット Hub モデルの VRM バイト列（ローカルキャッシュ）から、再ダウンロードせずに適用する。
    /// キャッシュが無ければ false（呼び出し側でフォールバック）。
    /// </summary>
    public async Task<bool> TryApplyCachedHubAppearanceAsync(string hubModelId)
    {
        // Returns false while another load is running rather than waiting for it.
        if (string.IsNullOrEmpty(hubModelId) || _host.IsLoading)
            return false;

        // 既に同じ Hub モデルが見えているなら何もしない（ダウンロード・再インポートを避ける）
        if (HasAppliedAppearance(true, hubModelId, null))
        {
            EnsureModelVisible(_host.CurrentModel);
            return true;
        }

        // A cache miss returns false before anything is hidden, leaving the current model
        // untouched.
        if (!HubVrmLocalCache.TryRead(hubModelId, out var bytes))
            return false;

        // From here the old model is gone, so the loaded one is placed under the default parent.
        HideCurrentModelForSwitch();
        _host.IsLoading = true;
        _host.RefreshMenuUi();

        try
        {
            // The Hub id becomes the GameObject name.
            var loaded = await LoadVrmGameObjectFromBytesAsync(bytes, hubModelId);
            if (loaded == null)
                return false;

            if (!await TryApplyLoadedHubModelAsync(loaded))
            {
                // Placement failed, so the freshly imported object is destroyed to avoid leaving
                // it in the scene.
                _host.DestroyUnityObject(loaded);
                return false;
            }

            _host.AppliedHubModelId = hubModelId;
            _host.AppliedBundledRelativePath = null;
            EnsureModelVisible(_host.CurrentModel);
            // Success is checked again through the recorded Hub id and a live Vrm10Instance
            // instead of being assumed.
            return HasAppliedAppearance(true, hubModelId, null);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("VrmMenuManager: 保存済み Hub VRM の適用に失敗しました: " + ex.Message);
            RestoreCurrentModelVisibility();
            return false;
        }
        finally
        {
            _host.IsLoading = false;
            _host.RefreshMenuUi();
        }
    }

    /// <summary>
    /// A fire-and-forget entry point for a hearted model chosen by list position. An index outside
    /// the hearted list is ignored, and the modal then stays open.
    /// </summary>
    public async void LoadHubModelByIndexAsync(int index)
    {
        VroidHubManager hub = _host.HubManager;
        if (hub == null || index < 0 || index >= hub.HeartedModels.Count)
            return;

        _host.MenuView.HideModal();
        await LoadHubModelByCharacterModelAsync(hub.HeartedModels[index]);
    }

    /// <summary>
    /// Loads through the Hub manager and places the result. On failure it shows an error dialog,
    /// unless startup loading is running or the host's suppress flag is set.
    /// </summary>
    public async Task<bool> LoadHubModelByCharacterModelAsync(CharacterModel model)
    {
        VroidHubManager hub = _host.HubManager;
        if (hub == null || model == null)
        {
            Debug.LogWarning("VrmMenuManager: Hub モデルロードをスキップ（manager または model が null）");
            return false;
        }
        _host.IsLoading = true;
        _host.RefreshMenuUi();

        try
        {
            GameObject newModel = await hub.LoadHubModelAsync(model);
            if (newModel != null)
            {
                newModel.name = VroidHubModelDisplay.Format(model);
                // Recorded before placement is tried; UpdateCreditUi below reads it to fill the
                // credit bar.
                _host.ActiveHubModel = model;

                if (!await TryApplyLoadedHubModelAsync(newModel))
                {
                    Debug.LogWarning("VrmMenuManager: Hub モデルの配置に失敗しました。");
                    _host.DestroyUnityObject(newModel);
                    if (!ShouldSuppressHubModelLoadErrorDialog())
                        _host.MenuView?.ShowHubModelLoadErrorDialog("モデルを切り替えられる状態ではありません。しばらく待ってからもう一度お試しください。");
                    return false;
                }

                _host.AppliedHubModelId = model.id;
                _host.AppliedBundledRelativePath = null;
                EnsureModelVisible(_host.CurrentModel);
                UpdateCreditUi();

                // While the character set is busy, the new model is shown but neither saved to the
                // set nor used for its portrait.
                if (!_host.CharacterSetBusy)
                {
                    CharacterSetService.PersistAppearance(model.id);
                    CharacterSetService.ApplyHubModelIdentity(model);
                    string setId = CharacterSetStore.GetSelectedSetId();
                    if (_host.MenuView != null)
                    {
                        await _host.MenuView.SaveCharacterHomeHubPortraitAsync(setId, model);
                        _host.MenuView.RefreshPersonalitySectionFromStore();
                        _host.MenuView.RefreshCharacterMenuHome();
                    }
                }
                return true;
            }
            else
            {
                if (!ShouldSuppressHubModelLoadErrorDialog())
                    _host.MenuView?.ShowHubModelLoadErrorDialog("Hub モデルの読み込みに失敗しました。ネットワーク接続と VRoid Hub での利用条件への同意を確認し、もう一度お試しください。");
                return false;
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Hub モデルのロード中にエラーが発生しました:\n{e}");
            if (!ShouldSuppressHubModelLoadErrorDialog())
            {
                // An InvalidOperationException has its own message shown to the user; other
                // exceptions get the generic network message.
                string message = e is InvalidOperationException invalidOperation
                    ? invalidOperation.Message
                    : "Hub モデルの読み込みに失敗しました。ネットワーク接続を確認し、もう一度お試しください。";
                _host.MenuView?.ShowHubModelLoadErrorDialog(message);
            }
            return false;
        }
        finally
        {
            _host.IsLoading = false;
            _host.RefreshMenuUi();
        }
    }

    /// <summary>
    /// Clears the stored Hub selection, then loads the selected set's bundled VRM. If that returns
    /// false, it loads VRM/Sample.vrm instead.
    /// </summary>
    public async Task ResetModelToBundledDefaultAsync()
    {
        HubVrmSelectionStore.Clear();
        _host.ActiveHubModel = null;
        await LoadSelectedBundledAppearanceAsync();
        UpdateCreditUi();
    }

    /// <summary>
    /// With no active Hub model, the credit bar is emptied and its button disabled. Otherwise the
    /// text, the Hub URL and whether credit is required all come from the model.
    /// </summary>
    public void UpdateCreditUi()
    {
        VrmMenuView view = _host.MenuView;
        if (view == null)
            return;

        CharacterModel activeModel = _host.ActiveHubModel;
        if (activeModel == null)
        {
            view.SetCreditBar(string.Empty, string.Empty, false);
            view.SetCreditButtonEnabled(false);
            return;
        }

        view.SetCreditBar(
            VroidHubCreditInfo.BuildOneLine(activeModel),
            VroidHubCreditInfo.BuildHubUrl(activeModel),
            VroidHubCreditInfo.IsCreditRequired(activeModel));
        view.SetCreditButtonEnabled(true);
    }

    /// <summary>
    /// The host reference is cleared before destruction. The object holding a Vrm10Instance is
    /// destroyed in place of the stored root when one is found, and that search covers active
    /// children only.
    /// </summary>
    private void DestroyCurrentModelRoot()
    {
        GameObject modelToDestroy = _host.CurrentModel;
        _host.CurrentModel = null;

        if (modelToDestroy == null)
            return;

        var instance = modelToDestroy.GetComponentInChildren<Vrm10Instance>();
        GameObject rootToDestroy = instance != null ? instance.gameObject : modelToDestroy;

        if (rootToDestroy != null)
            _host.DestroyUnityObject(rootToDestroy);
    }

    /// <summary>
    /// True only for fixed-character paths that also resolve to a prefab in the host's list.
    /// </summary>
    private bool ShouldUsePreloadedPrefab(string relativePath)
    {
        if (!FixedCharacterPrefabCatalog.IsFixedCharacterBundledPath(relativePath))
            return false;

        return TryGetPreloadedPrefab(relativePath, out _);
    }

    private bool TryGetPreloadedPrefab(string relativePath, out GameObject prefab)
    {
        prefab = null;
        if (!FixedCharacterPrefabCatalog.TryGetSetIdForBundledPath(relativePath, out string setId))
            return false;

        return FixedCharacterPrefabCatalog.TryGetPrefab(_host.FixedCharacterPrefabs, null, setId, out prefab);
    }

    /// <summary>
    /// Returns false with no side effects when no prefab applies, letting the caller read the file
    /// instead.
    /// </summary>
    private async Task<bool> TryLoadBundledFromPrefabAsync(string relativePath)
    {
        if (!ShouldUsePreloadedPrefab(relativePath))
            return false;

        if (!TryGetPreloadedPrefab(relativePath, out GameObject prefab) || prefab == null)
            return false;

        // The object holding Vrm10Instance, not the prefab root, becomes the model; without one
        // the instance is destroyed.
        var instance = UnityEngine.Object.Instantiate(prefab);
        if (instance == null)
            return false;

        var vrm = instance.GetComponentInChildren<Vrm10Instance>(true);
        if (vrm == null)
        {
            _host.DestroyUnityObject(instance);
            return false;
        }

        GameObject newModel = vrm.gameObject;
        newModel.name = Path.GetFileNameWithoutExtension(relativePath);
        EnsureModelHierarchyVisible(newModel);

        if (_host.CurrentModel != null && !string.IsNullOrEmpty(_host.CurrentModel.scene.name))
        {
            await SwitchToLoadedModelAsync(newModel);
            await UnityMainThread.SwitchToAsync();
        }
        else
        {
            var parent = _host.GetDefaultModelParent();
            if (parent == null)
            {
                _host.DestroyUnityObject(newModel);
                return false;
            }

            PlaceLoadedModelUnderParent(newModel, parent);
        }

        _host.AppliedBundledRelativePath = relativePath;
        _host.AppliedHubModelId = null;
        EnsureModelVisible(_host.CurrentModel);
        CharacterAppearanceDiagnostics.LogBundledLoad("prefab", relativePath, true, true, null);
        Debug.Log("VrmMenuManager: VRM を Prefab から配置しました: " + relativePath);
        return HasAppliedAppearance(false, null, relativePath)
            || HasLoadedBundledModel(relativePath)
            || HasLiveModel();
    }

    /// <summary>
    /// Forces every node active and every kind of renderer on, not only mesh renderers, so hidden
    /// parts in the prefab or import are shown.
    /// </summary>
    private static void EnsureModelHierarchyVisible(GameObject model)
    {
        if (model == null)
            return;

        model.SetActive(true);
        foreach (Transform node in model.GetComponentsInChildren<Transform>(true))
            node.gameObject.SetActive(true);

        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            if (r != null)
                r.enabled = true;
        }
    }

    /// <summary>
    /// Unlike HasAppliedAppearance, this ignores any recorded Hub id and needs a non-blank path.
    /// </summary>
    private bool HasLoadedBundledModel(string relativePath)
    {
        if (_host.CurrentModel == null)
            TryRecoverCurrentModelReference();

        if (_host.CurrentModel == null
            || _host.CurrentModel.GetComponentInChildren<Vrm10Instance>(true) == null
            || string.IsNullOrWhiteSpace(relativePath))
            return false;

        return string.Equals(
            _host.AppliedBundledRelativePath,
            relativePath.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The input goes through VrmStreamingBytes.MaybeDecompressGzip before import. An empty result
    /// or a failed import returns null, and a null or empty name becomes "HubVrm".
    /// </summary>
    private async Task<GameObject> LoadVrmGameObjectFromBytesAsync(byte[] bytes, string objectName)
    {
        if (bytes == null || bytes.Length == 0)
            return null;

        bytes = VrmStreamingBytes.MaybeDecompressGzip(bytes);
        if (bytes == null || bytes.Length == 0)
            return null;

        var vrmInstance = await Vrm10.LoadBytesAsync(bytes);
        await UnityMainThread.SwitchToAsync();

        if (vrmInstance == null)
            return null;

        var go = vrmInstance.gameObject;
        go.name = string.IsNullOrEmpty(objectName) ? "HubVrm" : objectName;
        return go;
    }

    /// <summary>
    /// SpringBone / Cloth などが別 GameObject にぶら下がっていても、
    /// レンダラの子孫へ表示状態を伝播させる。
    /// </summary>
    public static void SetBodyMeshVisible(GameObject model, bool visible)
    {
        if (model == null)
            return;

        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null)
                continue;

            // Only skinned and plain mesh renderers are toggled; other renderer types keep their
            // state.
            if (r is SkinnedMeshRenderer || r is MeshRenderer)
                r.enabled = visible;
        }
    }

    /// <summary>
    /// Activates the root and every descendant, then turns the mesh renderers on; returns quietly
    /// for null.
    /// </summary>
    public static void EnsureModelVisible(GameObject model)
    {
        if (model == null)
            return;

        model.SetActive(true);
        foreach (Transform node in model.GetComponentsInChildren<Transform>(true))
            node.gameObject.SetActive(true);

        SetBodyMeshVisible(model, true);
    }


    /// <summary>
    /// Error dialogs stay hidden during startup appearance loading or when the host asks for
    /// silence.
    /// </summary>
    private bool ShouldSuppressHubModelLoadErrorDialog()
    {
        return _host.SuppressHubModelLoadErrorDialog || _host.StartupAppearanceLoading;
    }

    /// <summary>
    /// Success means the host now points at newModel. A different model that is in a scene is
    /// swapped; otherwise the new one goes under the default parent, and the method returns false
    /// when that parent is missing.
    /// </summary>
    private async Task<bool> TryApplyLoadedHubModelAsync(GameObject newModel)
    {
        if (newModel == null)
            return false;

        if (_host.CurrentModel != null
            && _host.CurrentModel != newModel
            && !string.IsNullOrEmpty(_host.CurrentModel.scene.name))
        {
            CharacterAppearanceDiagnostics.LogStartupStep(
                "place-hub",
                "switch-from=" + _host.CurrentModel.name + " to=" + newModel.name);
            await SwitchToLoadedModelAsync(newModel);
            return _host.CurrentModel == newModel;
        }

        Transform parent = _host.GetDefaultModelParent();
        if (parent == null)
        {
            CharacterAppearanceDiagnostics.LogStartupStep("place-hub", "parent missing");
            return false;
        }

        CharacterAppearanceDiagnostics.LogStartupStep(
            "place-hub",
            "under-parent=" + parent.name + " model=" + newModel.name);
        PlaceLoadedModelUnderParent(newModel, parent);
        return _host.CurrentModel == newModel;
    }

    /// <summary>
    /// Zeroes local position and rotation under the parent and resets the parent's rotation. It
    /// then flattens each Animator's local x and z while keeping y, so (0.3, 1.2, -0.1) becomes (0,
    /// 1.2, 0).
    /// </summary>
    private void PlaceLoadedModelUnderParent(GameObject newModel, Transform parent)
    {
        if (newModel == null)
            return;

        if (parent != null)
        {
            newModel.transform.SetParent(parent, false);
            newModel.transform.localPosition = Vector3.zero;
            newModel.transform.localRotation = Quaternion.identity;

            // モデルの向きは VrmFacingUtility.AlignRootTowardCamera で決める。
            // Player 側の回転は常に正面化する。
            parent.localRotation = Quaternion.identity;

            foreach (Animator a in newModel.GetComponentsInChildren<Animator>(true))
            {
                if (a == null) continue;
                Vector3 childRelativePosition = a.transform.localPosition;
                a.transform.localPosition = new Vector3(0f, childRelativePosition.y, 0f);
            }
        }

        // Facing is applied even with no parent. The host reference and lip sync are set only
        // after the model is made visible.
        VrmFacingUtility.AlignRootTowardCamera(newModel);
        EnsureModelVisible(newModel);
        _host.CurrentModel = newModel;
        _host.SetupLipSyncDynamically(newModel);
    }

    /// <summary>
    /// Takes whichever Vrm10Instance Unity finds, and leaves the reference unchanged when none
    /// exists.
    /// </summary>
    private void TryRecoverCurrentModelReference()
    {
        Vrm10Instance instance = UnityEngine.Object.FindAnyObjectByType<Vrm10Instance>();
        if (instance != null)
            _host.CurrentModel = instance.gameObject;
    }

    /// <summary>
    /// With no distinct current model, this falls back to plain placement. Otherwise the new model
    /// takes the old one's world pose and parent and becomes the host model. The old root is
    /// deactivated, and then destroyed after a 50 ms delay and the Animator transfer.
    /// </summary>
    private async Task SwitchToLoadedModelAsync(GameObject newModel)
    {
        if (_host.CurrentModel == null || _host.CurrentModel == newModel)
        {
            PlaceLoadedModelUnderParent(newModel, _host.GetDefaultModelParent());
            return;
        }

        // World pose is copied first. Assigning parent keeps the world pose, so the new model
        // stands exactly where the old one stood.
        newModel.transform.position = _host.CurrentModel.transform.position;
        newModel.transform.rotation = _host.CurrentModel.transform.rotation;
        newModel.transform.parent = _host.CurrentModel.transform.parent;
        VrmFacingUtility.AlignRootTowardCamera(newModel);

        GameObject oldModel = _host.CurrentModel;
        // The host reference moves before the await, so anything reading it during the delay
        // already sees the new model.
        _host.CurrentModel = newModel;

        var oldInstance = oldModel.GetComponentInChildren<Vrm10Instance>();
        GameObject rootToDestroy = oldInstance != null ? oldInstance.gameObject : oldModel;
        // Deactivating hides the old avatar at once; the destroy waits for the finally block.
        rootToDestroy.SetActive(false);

        await Task.Delay(50);

        try
        {
            // Errors during the transfer are only logged. The old root is still destroyed and the
            // switch motion still plays.
            TransferComponents(oldModel, newModel);
            foreach (Transform node in newModel.GetComponentsInChildren<Transform>(true))
                node.gameObject.SetActive(true);

            foreach (Renderer r in newModel.GetComponentsInChildren<Renderer>(true))
                r.enabled = true;
            foreach (AudioSource source in newModel.GetComponentsInChildren<AudioSource>(true))
                source.enabled = true;
            _host.SetupLipSyncDynamically(newModel);
            EnsureModelVisible(newModel);
        }
        catch (Exception e)
        {
            Debug.LogError($"コンポーネント引き継ぎエラー:\n{e}");
        }
        finally
        {
            _host.DestroyUnityObject(rootToDestroy);
            _host.RefreshMenuUi();
            PlayModelSwitchAnimation();
        }
    }

    /// <summary>
    /// A running switch motion is stopped first. If it left the idle motion interrupted, the
    /// interrupt is released before the new run starts.
    /// </summary>
    private void PlayModelSwitchAnimation()
    {
        if (_host.ModelSwitchAnimationCoroutine != null)
        {
            _host.StopRoutine(_host.ModelSwitchAnimationCoroutine);
            _host.ModelSwitchAnimationCoroutine = null;

            IdleMotion stuckIdle = FindIdleMotion();
            if (stuckIdle != null && stuckIdle.IsInterrupted)
                stuckIdle.ReleaseInterrupt();
        }

        _host.ModelSwitchAnimationCoroutine = _host.StartRoutine(PlayModelSwitchAnimationCoroutine());
    }

    /// <summary>
    /// Waits for the Animator, crossfades to the default state, plays the clip once and waits for
    /// its length plus the blend times. It then returns control to the idle motion; each exit
    /// clears the host's handle.
    /// </summary>
    private IEnumerator PlayModelSwitchAnimationCoroutine()
    {
        IdleMotion idle = FindIdleMotion();
        if (idle == null)
        {
            Debug.LogWarning("VrmMenuManager: IdleMotion が見つからないため、切替アニメを再生できません。");
            _host.ModelSwitchAnimationCoroutine = null;
            yield break;
        }

        yield return idle.WaitForAnimatorReadyCoroutine();

        AnimationClip clip = Resources.Load<AnimationClip>(ModelSwitchAnimationResourcePath);
        if (clip == null)
        {
            Debug.LogWarning($"VrmMenuManager: Resources/{ModelSwitchAnimationResourcePath} が見つかりません。");
            _host.ModelSwitchAnimationCoroutine = null;
            yield break;
        }

        // The idle motion is taken over before the crossfade; both exits after this point release
        // the interrupt.
        idle.BeginControlledPlayback();
        float blend = ModelSwitchAnimationBlendSeconds;

        yield return idle.CrossfadeToDefaultStateAtStartCoroutine(blend);

        if (!idle.PlayClipOnce(clip, blend))
        {
            Debug.LogWarning($"VrmMenuManager: '{clip.name}' を再生できませんでした。");
            idle.ReleaseInterrupt();
            _host.ModelSwitchAnimationCoroutine = null;
            yield break;
        }

        if (blend > 0f)
            yield return new WaitForSeconds(blend);

        // Mathf.Max keeps a wait even for a zero-length clip: 0 s becomes 0.01 s.
        yield return new WaitForSeconds(Mathf.Max(0.01f, clip.length));
        idle.FinishExternalClipPlayback(blend);
        if (blend > 0f)
            yield return new WaitForSeconds(blend);

        idle.ReleaseInterrupt();
        _host.ModelSwitchAnimationCoroutine = null;
    }

    /// <summary>
    /// Searches the current model and its parents first, then anywhere in the scene.
    /// </summary>
    private IdleMotion FindIdleMotion()
    {
        if (_host.CurrentModel != null)
        {
            IdleMotion onModel = _host.CurrentModel.GetComponentInParent<IdleMotion>();
            if (onModel != null)
                return onModel;
        }

        return UnityEngine.Object.FindAnyObjectByType<IdleMotion>();
    }

    /// <summary>
    /// Only the Animator controller moves over, and Rebind plus Update(0) apply it to the new rig
    /// at once. The source search includes inactive children because the old root was just
    /// deactivated.
    /// </summary>
    private void TransferComponents(GameObject source, GameObject target)
    {
        Animator srcAnim = source.GetComponentInChildren<Animator>(true);
        Animator dstAnim = target.GetComponentInChildren<Animator>();

        if (srcAnim != null && dstAnim != null)
        {
            dstAnim.runtimeAnimatorController = srcAnim.runtimeAnimatorController;
            dstAnim.Rebind();
            dstAnim.Update(0f);
        }
    }

    /// <summary>
    /// Falls back to the sample VRM whenever the bundled reload returns false, including when it
    /// was skipped because another load was running.
    /// </summary>
    private async Task LoadSelectedBundledAppearanceAsync()
    {
        string bundledPath = CharacterSetStartupAppearance.ResolveBundledRelativePathForSelectedSet();
        if (await ReloadBundledAppearanceAsync(bundledPath, forceReload: false, clearHubSelection: true))
            return;

        await LoadLegacyDefaultSampleAsync();
    }

    /// <summary>
    /// A fixed fallback file under StreamingAssets; every failure here is only logged.
    /// </summary>
    private async Task LoadLegacyDefaultSampleAsync()
    {
        string relativePath = "VRM/Sample.vrm";
        string path = Path.Combine(Application.streamingAssetsPath, relativePath);

        if (!File.Exists(path))
        {
            Debug.LogError("VrmMenuManager: フォールバック Sample VRM が見つかりません: " + path);
            return;
        }

        byte[] bytes = VrmStreamingBytes.ReadAndPrepare(path);
        if (bytes == null || bytes.Length == 0)
        {
            Debug.LogError("VrmMenuManager: フォールバック Sample VRM を読み込めません: " + path);
            return;
        }

        var vrmInstance = await Vrm10.LoadBytesAsync(bytes);
        if (vrmInstance == null)
        {
            Debug.LogError("VrmMenuManager: フォールバック Sample VRM の読み込みに失敗しました。");
            return;
        }

        GameObject newModel = vrmInstance.gameObject;
        newModel.name = "Sample";
        // An existing scene model is swapped as in the other loaders. Otherwise the model is
        // placed directly here, without the Animator flattening and parent reset done by
        // PlaceLoadedModelUnderParent.
        if (_host.CurrentModel != null && !string.IsNullOrEmpty(_host.CurrentModel.scene.name))
        {
            await SwitchToLoadedModelAsync(newModel);
            return;
        }

        Transform parent = _host.GetDefaultModelParent();
        if (parent != null)
        {
            newModel.transform.SetParent(parent, false);
            newModel.transform.localPosition = Vector3.zero;
            newModel.transform.localRotation = Quaternion.identity;
        }

        VrmFacingUtility.AlignRootTowardCamera(newModel);

        _host.CurrentModel = newModel;
        _host.AppliedBundledRelativePath = relativePath;
        _host.AppliedHubModelId = null;
        _host.SetupLipSyncDynamically(newModel);
        EnsureModelVisible(newModel);
    }
}
