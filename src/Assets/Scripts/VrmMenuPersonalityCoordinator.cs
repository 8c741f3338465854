/*
 * Handles the character personality settings form: applying it, resetting parts of it, and
 * clearing or editing companion memory, each followed by a reconnect of the live voice
 * conversation. An apply collects the form, has CharacterPromptGenerator build a system prompt,
 * saves it through the config and set stores, and then reconnects. All of this runs as host
 * coroutines that poll async tasks once per frame. The host flags PersonalityBusy,
 * PersonalityGenerating and LastPersonalitySaveSucceeded are the state shared between those
 * coroutines and the callers that wait on them.
 */
using System;
using System.Collections;
using System.Threading.Tasks;

/// <summary>
/// 設定 > キャラクター性格の保存・初期化・再接続を担当する。
/// </summary>
public sealed class VrmMenuPersonalityCoordinator
{
    /// <summary>
    /// Supplies the menu view, the coroutine runner and the shared busy, generating and
    /// last-success flags; every entry point reads the view from here on each call rather than
    /// caching it.
    /// </summary>
    private readonly IVrmMenuManagerHost _host;

    public VrmMenuPersonalityCoordinator(IVrmMenuManagerHost host)
    {
        _host = host;
    }

    /// <summary>設定系メニューから戻る際、未適用のキャラクター項目があれば適用してから続行する。</summary>
    public void RequestProfileSettingsApplyIfDirty(Action onContinue)
    {
        VrmMenuView v = _host.MenuView;
        // With no view, or nothing unapplied, the caller continues at once, so leaving the menu
        // costs no save or reconnect.
        if (v == null || !v.IsPersonalityFormDirty)
        {
            onContinue?.Invoke();
            return;
        }

        // onContinue is deferred into the coroutine, so it runs only after a successful save and
        // never if the save fails.
        _host.StartRoutine(ApplyPersonalityThenContinueCoroutine(onContinue));
    }

    public void OnPersonalityUnappliedLeaveRequested(Action onContinue, Action onDiscard)
    {
        // Leaving with unapplied edits takes the same path as returning from settings: apply, then
        // continue only on success.
        RequestProfileSettingsApplyIfDirty(onContinue);
    }

    public void OnPersonalityApplyClicked()
    {
        VrmMenuView v = _host.MenuView;
        if (v == null || _host.PersonalityBusy) return;
        // Apply proceeds when either the dirty flag is set or the form no longer matches the
        // stored values; if neither holds, the click does nothing.
        if (!v.IsPersonalityFormDirty && !v.PersonalityFormDiffersFromStore()) return;
        if (!v.IsPersonalityFormDirty)
            v.RestorePersonalityFormDirty();
        StartPersonalitySaveFromCurrentUi();
    }

    public IEnumerator ApplyPersonalityThenContinueCoroutine(Action onContinue)
    {
        StartPersonalitySaveFromCurrentUi();
        // Waits frame by frame until the save clears PersonalityBusy; LastPersonalitySaveSucceeded
        // then decides whether the caller may continue.
        while (_host.PersonalityBusy)
            yield return null;
        if (_host.LastPersonalitySaveSucceeded)
            onContinue?.Invoke();
    }

    public void OnPersonalityBasicsResetClicked()
    {
        VrmMenuView v = _host.MenuView;
        if (v == null || _host.PersonalityBusy) return;
        // The reset only rewrites the UI and marks the form dirty; nothing is saved until an apply
        // or a leave triggers it.
        v.ShowConfirmDialog(
            "基本設定を初期設定に戻す",
            "あなたの名前・AIの名前・性別・年齢・その他指示を初期値に戻します。\n\n性格と会話で覚えた記憶は残ります。「適用する」または戻る／メニューを閉じると会話に反映されます。",
            "初期設定に戻す",
            ExecutePersonalityBasicsReset);
    }

    public void OnPersonalityTraitsResetClicked()
    {
        VrmMenuView v = _host.MenuView;
        if (v == null || _host.PersonalityBusy) return;
        v.ShowConfirmDialog(
            "性格を初期設定に戻す",
            "性格スライダーを初期値に戻します。\n\n基本設定と会話で覚えた記憶は残ります。「適用する」または戻る／メニューを閉じると会話に反映されます。",
            "初期設定に戻す",
            ExecutePersonalityTraitsReset);
    }

    public void OnPersonalityClearMemoryClicked()
    {
        VrmMenuView v = _host.MenuView;
        if (v == null || _host.PersonalityBusy) return;
        v.ShowConfirmDialog(
            "記憶を削除",
            "覚えた名前や出来事をすべて忘れます。削除前にタイムスタンプ付きバックアップが作成され、最新10件まで保持されます。\n\nキャラの性格設定は変わりません。",
            "削除する",
            () => _host.StartRoutine(ClearCompanionMemoryCoroutine()));
    }

    /// <summary>
    /// Deleting a single memory item only reconnects so the conversation picks up the change; it is
    /// ignored while another personality operation is busy.
    /// </summary>
    public void OnPersonalityMemoryItemDeleted()
    {
        if (_host.PersonalityBusy) return;
        _host.StartRoutine(ReconnectAfterMemoryItemDeletedCoroutine());
    }

    public void StartPersonalitySaveFromCurrentUi()
    {
        VrmMenuView v = _host.MenuView;
        if (v == null || _host.PersonalityBusy) return;

        string userName, aiName, aiGender, otherInstructions;
        int aiAge;
        CharacterConfigStore.PersonalityData personality;
        string promptForUi;

        // If the form cannot be read, nothing is cleared or started and only an error dialog is
        // shown.
        if (!v.TryCollectPersonalityData(
                out userName, out aiName, out aiGender, out aiAge, out otherInstructions,
                out personality, out promptForUi))
        {
            v.ShowPersonalitySaveErrorDialog("設定の読み取りに失敗しました。");
            return;
        }

        // The dirty flag is cleared before the save begins; every failure path in the save
        // coroutine restores it so the edits stay pending.
        v.ClearPersonalityDirty();
        _host.StartRoutine(PersonalitySaveCoroutine(
            userName, aiName, aiGender, aiAge, otherInstructions, personality));
    }

    private IEnumerator PersonalitySaveCoroutine(
        string userName, string aiName, string aiGender, int aiAge, string otherInstructions,
        CharacterConfigStore.PersonalityData personality)
    {
        VrmMenuView menuView = _host.MenuView;
        _host.PersonalityBusy = true;
        _host.PersonalityGenerating = true;
        menuView.SetLoadingVisible(true, "設定を反映しています。しばらくお待ちください。");
        _host.RefreshMenuUi();
        // Reset to false up front, so any caller waiting on PersonalityBusy sees failure unless
        // this run reaches the success point.
        _host.LastPersonalitySaveSucceeded = false;

        CharacterPersonalityLogger.Log(
            $"保存開始（適用）: user={userName}, ai={aiName}, age={aiAge}, canRequest={GeminiRestClient.Instance.CanAttemptRequest()}, preferredModel={GeminiRestClient.Instance.PreferredModelName}");

        Task<CharacterPromptGenerator.GenerateResult> generateTask = CharacterPromptGenerator.GenerateAsync(
            userName, aiName, aiGender, aiAge, otherInstructions, personality);
        // The task is polled each frame instead of awaited, which keeps the rest of the coroutine
        // on the Unity main thread.
        while (!generateTask.IsCompleted)
            yield return null;

        CharacterPromptGenerator.GenerateResult generated;
        string promptForSave;
        if (generateTask.IsFaulted)
        {
            Exception ex = generateTask.Exception?.GetBaseException();
            CharacterPersonalityLogger.LogError($"生成例外: {ex}");
            UnityEngine.Debug.LogError($"VrmMenuManager: システムプロンプト生成に失敗しました:\n{ex}");
            HidePersonalityGeneratingOverlay();
            menuView.RestorePersonalityFormDirty();
            menuView.ShowPersonalitySaveErrorDialog("システムプロンプトの生成中にエラーが発生しました。");
            FinishPersonalitySaveCoroutine();
            yield break;
        }

        generated = generateTask.Result;
        CharacterPersonalityLogger.Log(
            $"生成完了: success={generated.Success}, textLength={(generated.GeneratedText?.Length ?? 0)}, status={generated.StatusMessage}");
        // Empty or whitespace generated text counts as failure whatever Success says; a non-blank
        // StatusMessage is shown as the error, otherwise a generic message.
        if (string.IsNullOrWhiteSpace(generated.GeneratedText))
        {
            HidePersonalityGeneratingOverlay();
            menuView.RestorePersonalityFormDirty();
            menuView.ShowPersonalitySaveErrorDialog(
                string.IsNullOrWhiteSpace(generated.StatusMessage)
                    ? "システムプロンプトの生成に失敗しました。"
                    : generated.StatusMessage);
            FinishPersonalitySaveCoroutine();
            yield break;
        }

        promptForSave = generated.GeneratedText;
        // The generated prompt is written into the form before the stores are saved.
        menuView.SetPersonalityInstruction(promptForSave);

        try
        {
            CharacterConfigStore.Save(
                userName, aiName, aiGender, aiAge, otherInstructions, personality, promptForSave);
            // The selected set id is compared ignoring case, so the built-in set also gets a
            // backup copy; any other selection instead updates the selected user set.
            if (string.Equals(CharacterSetStore.GetSelectedSetId(),
                    "builtin-default",
                    StringComparison.OrdinalIgnoreCase))
            {
                // 初期セット選択時は本体に保存しつつ、内蔵バックアップにも同じ設定を記録
                CharacterConfigStore.SaveBuiltinBackup(
                    userName, aiName, aiGender, aiAge, otherInstructions, personality, promptForSave);
            }
            else
            {
                CharacterSetStore.TryUpdateSelectedUserSetPersonality(
                    userName, aiName, aiGender, aiAge, otherInstructions, personality, promptForSave);
            }
        }
        catch (Exception ex)
        {
            CharacterPersonalityLogger.LogError($"保存例外: {ex}");
            UnityEngine.Debug.LogError($"VrmMenuManager: 人格設定の保存に失敗しました:\n{ex}");
            HidePersonalityGeneratingOverlay();
            menuView.RestorePersonalityFormDirty();
            menuView.ShowPersonalitySaveErrorDialog("人格設定の保存に失敗しました。");
            FinishPersonalitySaveCoroutine();
            yield break;
        }

        // Success is recorded once the stores are written; a later reconnect failure only shows a
        // dialog and does not undo it.
        _host.LastPersonalitySaveSucceeded = true;
        HidePersonalityGeneratingOverlay();

        Task<bool> reconnectTask = ReconnectAfterConfigSaveAsync();
        while (!reconnectTask.IsCompleted)
            yield return null;

        if (reconnectTask.IsFaulted)
        {
            Exception ex = reconnectTask.Exception?.GetBaseException();
            CharacterPersonalityLogger.LogError($"再接続例外: {ex}");
            UnityEngine.Debug.LogError($"VrmMenuManager: 保存後の再接続に失敗しました:\n{ex}");
            menuView.ShowPersonalitySaveErrorDialog("設定は保存しましたが、会話の再接続に失敗しました。");
        }
        else if (!reconnectTask.Result)
        {
            menuView.ShowPersonalitySaveErrorDialog("設定は保存しましたが、会話の再接続に失敗しました。");
        }
        else
        {
            CharacterPersonalityLogger.Log("生成・保存が完了しました。");
        }

        FinishPersonalitySaveCoroutine();
    }

    /// <summary>
    /// Clears only the generating flag and the loading overlay; PersonalityBusy stays set until
    /// FinishPersonalitySaveCoroutine runs.
    /// </summary>
    private void HidePersonalityGeneratingOverlay()
    {
        _host.PersonalityGenerating = false;
        _host.MenuView?.SetLoadingVisible(false, null);
    }

    /// <summary>
    /// The shared exit for every save path: overlay off, busy released, character menu home
    /// refreshed only after a success, then the whole menu UI refreshed.
    /// </summary>
    private void FinishPersonalitySaveCoroutine()
    {
        HidePersonalityGeneratingOverlay();
        _host.PersonalityBusy = false;
        if (_host.LastPersonalitySaveSucceeded)
            _host.MenuView?.RefreshCharacterMenuHome();
        _host.RefreshMenuUi();
    }

    /// <summary>
    /// Looks up the controller through its Instance and then by scene search; returns false without
    /// reconnecting if neither finds one.
    /// </summary>
    public static async Task<bool> ReconnectAfterConfigSaveAsync()
    {
        LiveVoiceConversationController live = LiveVoiceConversationController.Instance;
        if (live == null)
            live = UnityEngine.Object.FindAnyObjectByType<LiveVoiceConversationController>();
        if (live == null)
            return false;

        CharacterPersonalityLogger.Log("保存後に Gemini Live 再接続を実行します。");
        return await live.ReconnectAfterConfigSaveAsync();
    }

    private void ExecutePersonalityBasicsReset()
    {
        VrmMenuView v = _host.MenuView;
        if (v == null || _host.PersonalityBusy) return;
        v.ApplyBasicsDefaultsToUi();
        v.RestorePersonalityFormDirty();
    }

    private void ExecutePersonalityTraitsReset()
    {
        VrmMenuView v = _host.MenuView;
        if (v == null || _host.PersonalityBusy) return;
        v.ApplyTraitsDefaultsToUi();
        v.RestorePersonalityFormDirty();
    }

    private IEnumerator ReconnectAfterMemoryItemDeletedCoroutine()
    {
        Task<bool> reconnectTask = ReconnectAfterConfigSaveAsync();
        while (!reconnectTask.IsCompleted)
            yield return null;

        // A fault or a false result is only logged here, with no dialog and no busy flag involved.
        if (reconnectTask.IsFaulted || !reconnectTask.Result)
            UnityEngine.Debug.LogWarning("VrmMenuManager: 記憶の個別削除後の再接続に失敗しました。");
    }

    private IEnumerator ClearCompanionMemoryCoroutine()
    {
        // Busy is held across both the clear and the reconnect so that other personality actions
        // are refused meanwhile.
        _host.PersonalityBusy = true;
        _host.RefreshMenuUi();

        // If the clear fails, no reconnect is attempted and the busy flag is released immediately.
        if (!ClearCompanionPersistedMemory())
        {
            _host.MenuView?.ShowPersonalitySaveErrorDialog("記憶の削除に失敗しました。");
            _host.PersonalityBusy = false;
            _host.RefreshMenuUi();
            yield break;
        }

        Task<bool> reconnectTask = ReconnectAfterConfigSaveAsync();
        while (!reconnectTask.IsCompleted)
            yield return null;

        if (reconnectTask.IsFaulted || !reconnectTask.Result)
            _host.MenuView?.ShowPersonalitySaveErrorDialog("記憶は削除しましたが、会話の再接続に失敗しました。");

        _host.PersonalityBusy = false;
        _host.RefreshMenuUi();
    }

    /// <summary>
    /// Returns false when no CompanionMemoryManager exists; otherwise returns whatever its
    /// backup-and-clear call reports.
    /// </summary>
    private static bool ClearCompanionPersistedMemory()
    {
        CompanionMemoryManager mm = CompanionMemoryManager.Instance;
        if (mm == null)
            mm = UnityEngine.Object.FindAnyObjectByType<CompanionMemoryManager>();

        if (mm == null)
        {
            UnityEngine.Debug.LogWarning("VrmMenuManager: CompanionMemoryManager が見つかりません。記憶ファイルの削除をスキップします。");
            return false;
        }

        return mm.BackupAndClearPersistedMemory();
    }
}
