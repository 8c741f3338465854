/*
 * Applies, saves and deletes character sets, each bundling an appearance (bundled model or Hub
 * model), an Aivis voice selection and personality settings. ApplyCharacterSetAsync hands the
 * whole switch to CharacterSetService. Selection and deletion instead run
 * ApplyCharacterSetCoroutine on the host. That coroutine marks the host busy, switches the
 * selected id and memory, then applies appearance, voice and personality in that order, gathering
 * failures into one message dialog. If the personality form has unsaved edits, selecting or saving
 * first runs the personality coordinator's apply coroutine and continues from its callback. Tasks
 * are waited on inside coroutines by yielding one frame at a time until IsCompleted.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pixiv.VroidSdk.Api.DataModel;
using UnityEngine;

/// <summary>キャラセットの適用・保存・削除（Hub / Voice / Personality）。</summary>
public sealed class VrmMenuCharacterSetCoordinator
{
    /// <summary>
    /// Limit, in real-time seconds, on waiting for the Hub manager to initialize before the Hub
    /// appearance is reported as failed.
    /// </summary>
    private const float CharacterSetHubInitTimeoutSeconds = 20f;

    private readonly IVrmMenuManagerHost _host;
    private readonly VrmMenuAppearanceSwitcher _appearanceSwitcher;
    private readonly VrmMenuPersonalityCoordinator _personalityCoordinator;

    public VrmMenuCharacterSetCoordinator(
        IVrmMenuManagerHost host,
        VrmMenuAppearanceSwitcher appearanceSwitcher,
        VrmMenuPersonalityCoordinator personalityCoordinator)
    {
        _host = host;
        _appearanceSwitcher = appearanceSwitcher;
        _personalityCoordinator = personalityCoordinator;
    }

    public async Task<(bool ok, string error)> ApplyCharacterSetAsync(string setId)
    {
        VrmMenuView menuView = _host.MenuView;
        // Refuses while the service reports work in progress, before the loading overlay is shown.
        if (CharacterSetService.IsBusy)
        {
            return (false, "切り替え中です。");
        }

        menuView?.SetLoadingVisible(true, "切り替え中…");

        try
        {
            CharacterSetService.SyncSelectedSetFromActiveConfig();
            var (ok, error) = await CharacterSetService.ApplyAsync(setId);
            if (ok)
            {
                menuView?.RefreshPersonalitySectionFromStore();
                menuView?.RefreshCharacterMenuHome();
                menuView?.RefreshCharacterSetDropdown();
                menuView?.TryPlayCharacterSetTestPhrase();
            }

            // The menu refresh runs on failure too, and the finally block hides the overlay even
            // if ApplyAsync throws.
            _host.RefreshMenuUi();
            return (ok, error);
        }
        finally
        {
            menuView?.SetLoadingVisible(false, null);
        }
    }

    public void OnCharacterSetSelected(string setId)
    {
        VrmMenuView menuView = _host.MenuView;
        // Selections made during a set switch or a personality apply are dropped, not queued.
        if (menuView == null || _host.CharacterSetBusy || _host.PersonalityBusy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(setId))
        {
            // An empty selection maps to the built-in default set id.
            setId = "builtin-default";
        }

        // Case-insensitive comparison, so choosing the current set again does nothing.
        if (string.Equals(setId, CharacterSetStore.GetSelectedSetId(), System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (menuView.IsPersonalityFormDirty)
        {
            // Pending edits are applied first, and the set switch starts as a new routine from the
            // continuation.
            string targetSetId = setId;
            _host.StartRoutine(
                _personalityCoordinator.ApplyPersonalityThenContinueCoroutine(
                    () => _host.StartRoutine(ApplyCharacterSetCoroutine(targetSetId))));
            return;
        }

        _host.StartRoutine(ApplyCharacterSetCoroutine(setId));
    }

    public void OnCharacterSetCreateClicked()
    {
        _host.MenuView?.ShowCharacterSetNameDialog(string.Empty, OnCharacterSetCreateNameEntered);
    }

    public void OnCharacterSetCreateNameEntered(string displayName)
    {
        VrmMenuView menuView = _host.MenuView;
        if (menuView == null)
        {
            return;
        }

        // Null counts as empty and whitespace is trimmed, so a name of only spaces is rejected.
        displayName = (displayName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            menuView.ShowCharacterSetMessageDialog("セット名を入力してください。");
            return;
        }

        // An exact, case-sensitive match of this name is refused, as the dialog explains.
        if (string.Equals(displayName, "アイ", System.StringComparison.Ordinal))
        {
            menuView.ShowCharacterSetMessageDialog("初期キャラと同じ名前では保存できません。");
            return;
        }

        // Only a matching user set asks to overwrite, passing its id so it is replaced. A built-in
        // match falls through and is saved as a new set with an empty id.
        if (CharacterSetStore.TryFindByDisplayName(displayName, out CharacterSetStore.CharacterSet existing) &&
            existing != null &&
            !existing.isBuiltin)
        {
            menuView.ShowConfirmDialog(
                "セットを上書き",
                $"「{displayName}」は既にあります。上書きしますか？",
                "上書きする",
                () => SaveCharacterSet(displayName, existing.id));
            return;
        }

        SaveCharacterSet(displayName, string.Empty);
    }

    public void OnCharacterSetDeleteClicked()
    {
        // The selected id is read when the user confirms, not when the dialog opens.
        _host.MenuView?.ShowConfirmDialog("セットを削除", "選択中のセットを削除しますか？", "削除する", () => DeleteCharacterSet(_host.MenuView.GetSelectedCharacterSetId()));
    }

    public void DeleteCharacterSet(string setId)
    {
        VrmMenuView menuView = _host.MenuView;
        if (menuView == null)
        {
            return;
        }

        // Worked out before deleting, so it reflects the selection as it stood.
        bool deletingSelected = string.Equals(
            CharacterSetStore.GetSelectedSetId(),
            setId,
            System.StringComparison.OrdinalIgnoreCase);

        if (!CharacterSetStore.DeleteUserSet(setId))
        {
            menuView.ShowCharacterSetMessageDialog("セットの削除に失敗しました。");
            return;
        }

        // The memory file is removed only after the store deletion succeeds; the dropdown then
        // points at the default set.
        CompanionMemoryManager.DeleteMemoryFileForSet(setId);
        menuView.RefreshCharacterSetDropdown("builtin-default");

        if (deletingSelected)
        {
            // The default set is applied in full only when the deleted set was active; otherwise
            // only the dropdown changes.
            _host.StartRoutine(ApplyCharacterSetCoroutine("builtin-default"));
        }
    }

    private void SaveCharacterSet(string displayName, string existingId)
    {
        VrmMenuView menuView = _host.MenuView;
        if (menuView == null)
        {
            return;
        }

        // Re-enters this method from the callback, which checks the dirty flag again before
        // saving.
        if (menuView.IsPersonalityFormDirty)
        {
            _host.StartRoutine(
                _personalityCoordinator.ApplyPersonalityThenContinueCoroutine(
                    () => SaveCharacterSet(displayName, existingId)));
            return;
        }

        // Stores the menu's current voice choice before the set is captured.
        menuView.PersistCurrentAivisSelectionToStore();

        if (!menuView.TryCollectPersonalityData(
                out string userName,
                out string aiName,
                out string aiGender,
                out int aiAge,
                out string otherInstructions,
                out CharacterConfigStore.PersonalityData personality,
                out string personalityOriginalSettings))
        {
            menuView.ShowCharacterSetMessageDialog("設定の読み取りに失敗しました。");
            return;
        }

        // Replaces the form's original-settings text with the saved one and reads the compiled
        // system instruction; the other outputs and the return value are ignored.
        CharacterConfigStore.TryLoad(
                out personalityOriginalSettings,
                out string _, out string _, out int _, out string _, out CharacterConfigStore.PersonalityData _,
                out string compiledSystemInstruction);

        try
        {
            CharacterSetStore.CharacterSet set = CharacterSetStore.CaptureFromCurrentRuntime(
                displayName,
                existingId,
                userName,
                aiName,
                aiGender,
                aiAge,
                otherInstructions,
                personality,
                compiledSystemInstruction,
                null);

            // Any exception from capture or upsert ends in a warning log and a failure dialog
            // instead of propagating.
            CharacterSetStore.UpsertUserSet(set, true);
            menuView.RefreshCharacterSetDropdown(set.id);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"VrmMenuManager: キャラセットの保存に失敗しました: {e.Message}");
            menuView.ShowCharacterSetMessageDialog("セットの保存に失敗しました。");
        }
    }

    private IEnumerator ApplyCharacterSetCoroutine(string setId)
    {
        VrmMenuView menuView = _host.MenuView;
        if (menuView == null)
        {
            yield break;
        }

        // For an unknown id, only a message is shown and the dropdown reset; no state changes.
        if (!CharacterSetStore.TryGetSet(setId, out CharacterSetStore.CharacterSet set) || set == null)
        {
            menuView.ShowCharacterSetMessageDialog("セットが見つかりません。");
            menuView.RefreshCharacterSetDropdown("builtin-default");
            yield break;
        }

        // The flags are set before the first yield, so OnCharacterSetSelected ignores clicks
        // during the switch, and Hub load failures go into errors instead of their own dialog.
        _host.CharacterSetBusy = true;
        _host.SuppressHubModelLoadErrorDialog = true;
        _host.RefreshMenuUi();
        menuView.SetLoadingVisible(true, "切り替え中…");
        var errors = new List<string>();

        try
        {
            // The selected id and memory switch first, so they stay changed even if later steps
            // fail.
            CharacterSetStore.SetSelectedSetId(set.id);

            if (CompanionMemoryManager.Instance != null)
            {
                CompanionMemoryManager.Instance.SwitchActiveSetMemory(set.id);
            }

            // Each failing step appends to errors and the next step still runs.
            yield return ApplyAppearanceFromSetCoroutine(set, errors);
            ApplyVoiceFromSet(set, errors);
            yield return ApplyPersonalityFromSetCoroutine(set, errors);

            menuView.RefreshCharacterSetDropdown(set.id);
            menuView.TryPlayCharacterSetTestPhrase();
        }
        finally
        {
            // Clears the busy flags and hides the overlay whether the steps finish or throw.
            _host.SuppressHubModelLoadErrorDialog = false;
            _host.CharacterSetBusy = false;
            menuView.SetLoadingVisible(false, null);
            _host.RefreshMenuUi();
        }

        // Collected errors are shown one per line after the overlay is hidden.
        if (errors.Count > 0)
        {
            menuView.ShowCharacterSetMessageDialog(string.Join("\n", errors));
        }
    }

    private IEnumerator ApplyAppearanceFromSetCoroutine(CharacterSetStore.CharacterSet set, List<string> errors)
    {
        // The set's Hub id falls back to the stored Hub selection. Hub is used only when
        // appearanceKind is "hub" (any case) and an id exists; otherwise the bundled model is
        // restored.
        string hubModelId = set?.hubModelId;
        if (string.IsNullOrWhiteSpace(hubModelId))
        {
            hubModelId = HubVrmSelectionStore.LoadHubModelId();
        }

        bool useHub = set != null
            && string.Equals(set.appearanceKind, "hub", System.StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(hubModelId);

        if (!useHub)
        {
            Task resetTask = _appearanceSwitcher.ResetModelToBundledDefaultAsync();
            while (!resetTask.IsCompleted)
            {
                yield return null;
            }

            if (resetTask.IsFaulted)
            {
                Debug.LogWarning($"VrmMenuManager: 同梱モデルへの切替に失敗: {resetTask.Exception?.GetBaseException().Message}");
                errors.Add("見た目の切替に失敗しました");
            }

            yield break;
        }

        VroidHubManager hubManager = _host.HubManager;
        // realtimeSinceStartup keeps the timeout independent of time scale, and HubManager is read
        // again each frame in case it is assigned later.
        float hubReadyDeadline = Time.realtimeSinceStartup + CharacterSetHubInitTimeoutSeconds;
        while ((hubManager == null || !hubManager.IsInitialized) && Time.realtimeSinceStartup < hubReadyDeadline)
        {
            yield return null;
            hubManager = _host.HubManager;
        }

        if (hubManager == null || !hubManager.IsInitialized)
        {
            errors.Add("見た目（Hub）を読み込めませんでした");
            yield break;
        }

        bool restoreDone = false;
        CharacterModel restoredModel = null;
        // Used only in the log, when the success callback is never reached and no model is
        // returned.
        HubRestoreFailureReason failureReason = HubRestoreFailureReason.NotReady;
        hubManager.TryRestoreHubModel(
            hubModelId,
            model =>
            {
                restoredModel = model;
                restoreDone = true;
            },
            reason =>
            {
                failureReason = reason;
                restoreDone = true;
            });
        // No timeout here: waits until one of the two callbacks sets the flag.
        while (!restoreDone)
        {
            yield return null;
        }

        if (restoredModel == null)
        {
            Debug.LogWarning($"VrmMenuManager: セットの Hub 見た目復元に失敗 reason={failureReason}");
            errors.Add("見た目（Hub）を読み込めませんでした");
            yield break;
        }

        Task<bool> loadTask = _appearanceSwitcher.LoadHubModelByCharacterModelAsync(restoredModel);
        while (!loadTask.IsCompleted)
        {
            yield return null;
        }

        // IsFaulted is checked first because reading Result on a faulted task throws.
        if (loadTask.IsFaulted || !loadTask.Result)
        {
            errors.Add("見た目（Hub）を読み込めませんでした");
        }
    }

    private void ApplyVoiceFromSet(CharacterSetStore.CharacterSet set, List<string> errors)
    {
        VrmMenuView menuView = _host.MenuView;
        if (menuView == null || set == null)
        {
            return;
        }

        try
        {
            // A built-in set restores the voice backup or clears the selection. A user set with no
            // speaker and styleId ≤ 0 clears it. Otherwise it saves the set's voice with speed
            // clamped.
            if (set.isBuiltin)
            {
                if (AivisVoiceSelectionStore.TryLoadBuiltinBackup(
                        out string speakerName,
                        out string styleName,
                        out int styleId,
                        out float speedScale))
                {
                    AivisVoiceSelectionStore.Save(speakerName, styleName, styleId, speedScale);
                }
                else
                {
                    AivisVoiceSelectionStore.Clear();
                }
            }
            else if (string.IsNullOrWhiteSpace(set.speakerName) && set.styleId <= 0)
            {
                AivisVoiceSelectionStore.Clear();
            }
            else
            {
                AivisVoiceSelectionStore.Save(
                    set.speakerName ?? string.Empty,
                    set.styleName ?? string.Empty,
                    set.styleId,
                    AivisVoiceSelectionStore.ClampSpeedScale(set.speedScale));
            }

            // Pushes the stored selection into the menu's voice controls.
            menuView.ApplyAivisSelectionFromStore();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"VrmMenuManager: セットの声適用に失敗: {e.Message}");
            errors.Add("声の切替に失敗しました");
        }
    }

    private IEnumerator ApplyPersonalityFromSetCoroutine(CharacterSetStore.CharacterSet set, List<string> errors)
    {
        VrmMenuView menuView = _host.MenuView;
        if (menuView == null || set == null)
        {
            yield break;
        }

        try
        {
            // A null personality becomes the default one and a null system instruction becomes an
            // empty string.
            CharacterConfigStore.Save(
                set.userName,
                set.aiName,
                set.aiGender,
                set.aiAge,
                set.otherInstructions,
                set.personality ?? CharacterConfigStore.CreateDefaultPersonality(),
                set.systemInstruction ?? string.Empty);

            menuView.RefreshPersonalitySectionFromStore();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"VrmMenuManager: セットの性格保存に失敗: {e.Message}");
            errors.Add("性格の切替に失敗しました");
            // Reconnecting is skipped when saving fails.
            yield break;
        }

        Task<bool> reconnectTask = VrmMenuPersonalityCoordinator.ReconnectAfterConfigSaveAsync();
        while (!reconnectTask.IsCompleted)
        {
            yield return null;
        }

        // A faulted task or a false result is reported as a Gemini Live connection failure.
        if (reconnectTask.IsFaulted || !reconnectTask.Result)
        {
            errors.Add("Gemini Liveへ接続できません");
        }
    }
}
