/*
 * Handles the menu's hub, connection and character actions for a host that exposes the view, the
 * hub manager and the loading flags. It covers an API key check at startup, a key prompt after an
 * authentication failure, and saving a key, which then restarts the conversation. It can also
 * reset the model to the bundled default, run a two-step pick-then-confirm load of a hearted hub
 * model, and show credits. The only state of its own is the pending hub index, which links a list
 * selection to the later confirm or cancel of its modal.
 */
using System.Collections;
using Pixiv.VroidSdk.Api.DataModel;
using UnityEngine;

/// <summary>
/// メニュー: ハブ導線・接続・キャラクター会話モーダル（<see cref="VrmMenuManager"/> から呼ばれる）。
/// </summary>
public sealed class VrmMenuHubActions
{
    private readonly IVrmMenuManagerHost _host;
    private readonly VrmMenuAppearanceSwitcher _appearanceSwitcher;
    /// <summary>
    /// A value of -1 means no hub model is waiting for confirmation. OnHubModelSelected sets it,
    /// OnHubModalConfirmed takes it, and cancel and reset clear it.
    /// </summary>
    private int _pendingHubModelIndex = -1;

    public VrmMenuHubActions(IVrmMenuManagerHost host, VrmMenuAppearanceSwitcher appearanceSwitcher)
    {
        _host = host;
        _appearanceSwitcher = appearanceSwitcher;
    }

    public IEnumerator EnsureGeminiApiKeyOnStartup()
    {
        // Waits one frame, then builds the UI and refreshes settings, all before the stored key is
        // checked.
        yield return null;
        _host.MenuView?.EnsureUiBuilt();
        _host.MenuView?.RefreshSettingsSection();
        // With a stored key the coroutine ends quietly; otherwise the dialog opens with required
        // set to false.
        if (GeminiApiKeyStore.HasKey())
        {
            yield break;
        }

        _host.MenuView?.ShowApiKeyDialog(
            "GEMINI API キーが未設定です。会話を開始するには API キーを入力してください。",
            required: false);
    }

    public void HandleGeminiAuthenticationFailed(string message)
    {
        // An empty or whitespace message falls back to the fixed re-entry prompt.
        _host.MenuView?.ShowApiKeyDialog(
            string.IsNullOrWhiteSpace(message)
                ? "GEMINI API キーでの認証に失敗しました。API キーを再設定してください。"
                : message,
            required: false);
    }

    public async void OnGeminiApiKeySaveClicked(string apiKey)
    {
        // Empty or whitespace input is ignored with no status message, and a valid key is trimmed
        // before saving.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return;
        }

        try
        {
            GeminiApiKeyStore.SaveKey(apiKey.Trim());
            _host.MenuView?.SetGeminiApiKeyStatusMessage("API キーを保存しました。");
            _host.MenuView?.RefreshSettingsSection();
            _host.MenuView?.HideApiKeyDialog();
            GeminiRestClient.Instance.ResetConnectionState();

            // The controller comes from the static Instance first, then from a scene search; if
            // neither finds one, only the key is saved.
            LiveVoiceConversationController controller = LiveVoiceConversationController.Instance;
            if (controller == null)
            {
                controller = Object.FindAnyObjectByType<LiveVoiceConversationController>();
            }

            if (controller != null)
            {
                await controller.RestartConversationAfterApiKeyConfiguredAsync();
            }
        }
        catch (System.Exception ex)
        {
            // Any exception from saving, the UI updates or the restart ends here, so the dialog
            // may already be hidden when the failure status is shown.
            Debug.LogError($"VrmMenuManager: API キーの保存に失敗しました:\n{ex}");
            _host.MenuView?.SetGeminiApiKeyStatusMessage("API キーの保存に失敗しました。");
        }
    }

    /// <summary>
    /// どのキャラクター（VRM要素）も使っていない初期値（バンドルVRoidモデル＝内蔵デフォルト）へ戻す（確認なし）。
    /// </summary>
    public async void OnHubResetModelClicked()
    {
        VroidHubManager hub = _host.HubManager;
        VrmMenuView view = _host.MenuView;
        // Ignored while loading or while the hub is busy; a null hub does not block the reset.
        if (_host.IsLoading || (hub != null && hub.IsBusy))
        {
            return;
        }

        view.HideModal();
        // Clears any pending pick so a later confirm only closes the modal.
        _pendingHubModelIndex = -1;
        _host.RefreshMenuUi();
        try
        {
            await _appearanceSwitcher.ResetModelToBundledDefaultAsync();

            // The built-in default set drops its stored backup, and any other set records the
            // bundled appearance with an empty value.
            string setId = CharacterSetStore.GetSelectedSetId();
            CharacterHomeThumbCatalog.ClearHubPortrait(setId);
            if (string.Equals(setId, "builtin-default", System.StringComparison.OrdinalIgnoreCase))
            {
                HubVrmSelectionStore.ClearBuiltinBackup();
            }
            else
            {
                CharacterSetStore.TryUpdateSelectedUserSetAppearance("bundled", string.Empty);
            }

            view?.RefreshCharacterMenuHome();
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"VrmMenuManager: モデルの初期値への復帰に失敗しました:\n{ex}");
        }
        finally
        {
            // Runs whether or not the reset threw, so the loading flag is false and the menu is
            // refreshed afterward.
            _host.IsLoading = false;
            _host.RefreshMenuUi();
        }
    }

    public void OnHubModelSelected(int index)
    {
        VroidHubManager hub = _host.HubManager;
        if (_host.IsLoading || _host.CharacterSetBusy || hub == null || hub.IsBusy)
        {
            return;
        }

        // An out-of-range index is ignored, for example index 3 when three models are hearted.
        if (index < 0 || index >= hub.HeartedModels.Count)
        {
            return;
        }

        // Only remembers the pick and opens the conditions modal in confirm mode; the load waits
        // for OnHubModalConfirmed.
        _pendingHubModelIndex = index;
        CharacterModel model = hub.HeartedModels[index];
        _host.MenuView.ShowConditionsModal(model, confirmLoadMode: true);
    }

    public void OnHubModalConfirmed()
    {
        VroidHubManager hub = _host.HubManager;
        if (_pendingHubModelIndex < 0)
        {
            _host.MenuView.HideModal();
            return;
        }

        if (_host.IsLoading || _host.CharacterSetBusy || hub == null || hub.IsBusy)
        {
            _host.MenuView.HideModal();
            return;
        }

        // The index is copied and cleared before loading, so a repeated confirm finds -1 and only
        // closes the modal.
        int index = _pendingHubModelIndex;
        _pendingHubModelIndex = -1;
        // The returned task is not awaited, so this method returns before the model has loaded.
        _appearanceSwitcher.LoadHubModelByIndexAsync(index);
    }

    public void OnHubModalCancelled()
    {
        _pendingHubModelIndex = -1;
        _host.MenuView.HideModal();
    }

    public void OnShowCreditClicked()
    {
        if (_host.ActiveHubModel == null)
        {
            return;
        }

        // With confirmLoadMode false the same conditions modal shows credits for the active model
        // without offering a load.
        _host.MenuView.ShowConditionsModal(_host.ActiveHubModel, confirmLoadMode: false);
    }
}
