/*
 * Keeps "character sets" in step with the per-feature stores that drive the running app. Each set
 * holds personality config, voice selection, appearance (a bundled VRM path or a Hub model id) and
 * talk settings. Switching and factory reset follow one order: save the outgoing state, move the
 * selection and the per-set managers to the new id, hide and release the current model, apply
 * appearance, voice, personality and talk, then reconnect the live voice session. IsBusy is shared
 * by ApplyAsync, DeleteAsync and ResetSelectedPresetAsync, and each of them refuses to start while
 * it is set. The id "builtin-default" is special-cased: its state goes to builtin backup slots in
 * each store rather than into a user set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using VrmAiFriend;
using Pixiv.VroidSdk;
using Pixiv.VroidSdk.Api.DataModel;

/// <summary>
/// 人格・声・AIモデルを「今のAI」として保存し、選択で一括切替する。
/// Gemini Live は切替完了後に再接続する。
/// </summary>
public static class CharacterSetService
{
    /// <summary>
    /// Set to true while a switch or reset runs, and set back to false in a finally block. The
    /// three public switch, delete and reset methods return a "busy" message instead of starting
    /// while it is true.
    /// </summary>
    public static bool IsBusy { get; private set; }

    /// <summary>
    /// Fixed characters take their name from the preset catalog. For other ids, a missing set or a
    /// blank displayName gives the fixed fallback name; otherwise the trimmed displayName is
    /// returned.
    /// </summary>
    public static string GetSelectedDisplayName()
    {
        string id = CharacterSetStore.GetSelectedSetId();
        if (CharacterSetPresetCatalog.IsFixedCharacterId(id))
        {
            return CharacterSetPresetCatalog.GetFixedDisplayName(id);
        }

        if (!CharacterSetStore.TryGetSet(id, out CharacterSetStore.CharacterSet set) || set == null)
        {
            return "アイ";
        }

        return string.IsNullOrWhiteSpace(set.displayName)
            ? "アイ"
            : set.displayName.Trim();
    }

    /// <summary>ホーム表示名: セットの aiName を正規化して返す。</summary>
    public static string GetHomeAiDisplayName(string setId)
    {
        // A missing set passes null to NormalizeAiName, so the config store decides the default AI
        // name.
        if (!CharacterSetStore.TryGetSet(setId, out CharacterSetStore.CharacterSet set) || set == null)
        {
            return CharacterConfigStore.NormalizeAiName(null);
        }

        return CharacterConfigStore.NormalizeAiName(set.aiName);
    }

    /// <summary>設定ファイル・音声が外部変更されたあと、選択済みセットへ反映する。</summary>
    public static void SyncSelectedSetFromActiveConfig()
    {
        // Copies whatever the active stores now hold into the selected set. If the personality
        // config cannot be loaded, the method returns early and nothing is written: not voice,
        // appearance or talk either.
        if (!CharacterConfigStore.TryLoad(
                out string userName,
                out string aiName,
                out string aiGender,
                out int aiAge,
                out string otherInstructions,
                out CharacterConfigStore.PersonalityData personality,
                out string systemInstruction))
        {
            return;
        }

        // Talk settings are read once before branching, so the builtin backup and the user-set
        // update get the same snapshot.
        CharacterSetStore.ReadActiveTalkSettings(
            out string situationMode,
            out bool[] presetTopicEnabled,
            out string customTopicsText,
            out float inactivityMinutes,
            out float workSupportInactivityMinutes);

        string selectedSetId = CharacterSetStore.GetSelectedSetId();
        // A null hub id means the bundled model is in use. The same value chooses the "bundled" or
        // "hub" kind both for the diagnostic log and for the stored appearance below.
        string actorHubModelId = ResolveAppearanceHubIdForSync();
        CharacterAppearanceDiagnostics.LogPersistWrite(
            "sync",
            string.IsNullOrEmpty(actorHubModelId) ? "bundled" : "hub",
            actorHubModelId ?? string.Empty,
            CharacterSetStartupAppearance.ResolveBundledRelativePathForSelectedSet());
        // The builtin default is not updated as a user set. Its current personality, voice, hub id
        // and talk settings go to each store's builtin backup slot instead. The voice backup is
        // what ApplyVoiceDirect restores later for sets flagged isBuiltin.
        if (string.Equals(selectedSetId, "builtin-default", StringComparison.OrdinalIgnoreCase))
        {
            CharacterConfigStore.SaveBuiltinBackup(
                userName, aiName, aiGender, aiAge, otherInstructions, personality, systemInstruction);
            AivisVoiceSelectionStore.SaveBuiltinBackup(
                ResolveCurrentAivisSpeaker(),
                ResolveCurrentAivisStyle(),
                ResolveCurrentAivisStyleId(),
                ResolveCurrentAivisSpeed());
            HubVrmSelectionStore.SaveBuiltinBackup(actorHubModelId);
            CharacterSetStore.SaveBuiltinTalkBackup(
                situationMode,
                presetTopicEnabled,
                customTopicsText,
                inactivityMinutes,
                workSupportInactivityMinutes);
            return;
        }

        // The TryUpdateSelectedUserSet* return values are not checked. Each part is attempted in
        // turn whatever the earlier calls returned.
        CharacterSetStore.TryUpdateSelectedUserSetPersonality(
            userName, aiName, aiGender, aiAge, otherInstructions, personality, systemInstruction);
        CharacterSetStore.TryUpdateSelectedUserSetVoice(
            ResolveCurrentAivisSpeaker(),
            ResolveCurrentAivisStyle(),
            ResolveCurrentAivisStyleId(),
            ResolveCurrentAivisSpeed());
        CharacterSetStore.TryUpdateSelectedUserSetAppearance(
            string.IsNullOrEmpty(actorHubModelId) ? "bundled" : "hub",
            actorHubModelId ?? string.Empty);
        CharacterSetStore.TryUpdateSelectedUserSetTalk(
            situationMode,
            presetTopicEnabled,
            customTopicsText,
            inactivityMinutes,
            workSupportInactivityMinutes);
    }

    /// <summary>
    /// If a VrmMenuManager exists and HasAppliedAppearance(false, null, null) returns true, this
    /// returns null, so the sync records "bundled" even when a hub id is still stored. Otherwise it
    /// returns the stored hub id, which may itself be null or empty.
    /// </summary>
    private static string ResolveAppearanceHubIdForSync()
    {
        VrmMenuManager menu = UnityEngine.Object.FindAnyObjectByType<VrmMenuManager>();
        if (menu != null && menu.HasAppliedAppearance(false, null, null))
        {
            return null;
        }

        return HubVrmSelectionStore.LoadHubModelId();
    }

    /// <summary>モードと話題の保存字句をセットへ反映する。</summary>
    public static void SyncSelectedSetTalkFromActiveStores()
    {
        // A narrower form of SyncSelectedSetFromActiveConfig that copies only talk settings. It
        // does not depend on the personality config loading.
        CharacterSetStore.ReadActiveTalkSettings(
            out string situationMode,
            out bool[] presetTopicEnabled,
            out string customTopicsText,
            out float inactivityMinutes,
            out float workSupportInactivityMinutes);

        if (string.Equals(
                CharacterSetStore.GetSelectedSetId(),
                "builtin-default",
                StringComparison.OrdinalIgnoreCase))
        {
            CharacterSetStore.SaveBuiltinTalkBackup(
                situationMode,
                presetTopicEnabled,
                customTopicsText,
                inactivityMinutes,
                workSupportInactivityMinutes);
            return;
        }

        CharacterSetStore.TryUpdateSelectedUserSetTalk(
            situationMode,
            presetTopicEnabled,
            customTopicsText,
            inactivityMinutes,
            workSupportInactivityMinutes);
    }

    /// <summary>
    /// Captures the running configuration as a user set named displayName. existingIdOrEmpty is
    /// passed through to CaptureFromCurrentRuntime together with the loaded config. The result is
    /// an ok flag and a user-facing message, and any exception becomes a generic failure message
    /// with the detail logged.
    /// </summary>
    public static (bool ok, string message) SaveCurrentAs(string displayName, string existingIdOrEmpty)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return (false, "セット名を入力してください。");
            }

            displayName = displayName.Trim();
            // The name is compared after trimming. A name equal to the fallback name used by
            // GetSelectedDisplayName, or any name the catalog reserves, is rejected, so a user set
            // cannot look like a preset in the list.
            if (string.Equals(displayName, "アイ", StringComparison.Ordinal)
                || CharacterSetPresetCatalog.IsReservedDisplayName(displayName))
            {
                return (false, "プリセットと同じ名前では保存できません。");
            }

            // The set is built from the saved personality config, so a failed load stops the save
            // before anything is stored.
            if (!CharacterConfigStore.TryLoad(
                    out string userName,
                    out string aiName,
                    out string aiGender,
                    out int aiAge,
                    out string otherInstructions,
                    out CharacterConfigStore.PersonalityData personality,
                    out string systemInstruction))
            {
                return (false, "設定の読み取りに失敗しました。");
            }

            CharacterSetStore.CharacterSet set = CharacterSetStore.CaptureFromCurrentRuntime(
                displayName,
                existingIdOrEmpty,
                userName,
                aiName,
                aiGender,
                aiAge,
                otherInstructions,
                personality,
                systemInstruction,
                null);

            // 現在見えているカメラ位置を保存する。
            CameraController.Instance?.PersistNow();

            // After the upsert, the memory and affection managers are pointed at the saved set's
            // id. The background view is also reloaded.
            CharacterSetStore.UpsertUserSet(set, true);

            // EnsureExists results are used through ?. so a missing manager skips its step without
            // throwing.
            CompanionMemoryManager.EnsureExists()?.SwitchActiveSetMemory(set.id);
            AffectionRatingManager.EnsureExists()?.SwitchActiveSet(set.id);
            ConversationBackgroundView.Instance?.Reload(null);
            return (true, "「" + set.displayName + "」を保存しました。");
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterSetService: 保存失敗: " + ex.Message);
            return (false, "セットの保存に失敗しました。");
        }
    }

    /// <summary>
    /// 保存済みセットへ切り替え、Gemini Live に再接続する。
    /// </summary>
    public static async Task<(bool ok, string message)> ApplyAsync(string setId)
    {
        // The busy check comes before the set lookup, so a second call during a switch fails at
        // once without reading or touching any store.
        if (IsBusy)
        {
            return (false, "切り替え中です。");
        }

        // A missing set returns before IsBusy is set, so nothing needs undoing.
        if (!CharacterSetStore.TryGetSet(setId, out CharacterSetStore.CharacterSet set) || set == null)
        {
            return (false, "セットが見つかりません。");
        }

        // From here every exit clears IsBusy in finally. Each apply step catches its own
        // exceptions and adds a message to errors, so later steps still run after an earlier one
        // fails.
        IsBusy = true;
        List<string> errors = new List<string>();
        CharacterAppearanceDiagnostics.LogSwitchBegin(setId);

        try
        {
            // The active conversation log is persisted before SetSelectedSetId, while the outgoing
            // set is still the selected one.
            ConversationLogService.PersistActive();

            // The static instance is preferred, with a scene search as a fallback. With no
            // controller, the memory prepare and flush are skipped.
            LiveVoiceConversationController liveForMemory =
                LiveVoiceConversationController.Instance
                ?? UnityEngine.Object.FindAnyObjectByType<LiveVoiceConversationController>();
            if (liveForMemory != null)
            {
                // Prepare, then a save-only memory flush. Both are awaited before any state moves
                // to the new set.
                await liveForMemory.PrepareForCharacterSwitchAsync();
                await liveForMemory.FlushMemoryForActiveSetSaveOnlyAsync();
            }

            // Returns to the Unity main thread before scene objects such as CameraController are
            // used.
            await UnityMainThread.SwitchToAsync();

            // Camera framing is persisted while the outgoing set is still selected.
            CameraController.Instance?.PersistNow();

            // From this line on, code that reads the selected id sees the new set. This includes
            // ApplyMouseTrackForActiveSet and PersistAppearance.
            CharacterSetStore.SetSelectedSetId(set.id);
            CompanionMemoryManager.EnsureExists()?.SwitchActiveSetMemory(set.id);
            AffectionRatingManager.EnsureExists()?.SwitchActiveSet(set.id);
            ConversationLogService.LoadForSet(set.id);
            // Processing of the saved transcript is only scheduled for the new set, not awaited.
            CompanionMemoryBackgroundProcessor.ScheduleProcessSavedTranscript(set.id);

            // Switches to the main thread again before the scene-facing calls below.
            await UnityMainThread.SwitchToAsync();

            ConversationBackgroundView.Instance?.Reload(null);
            // Camera framing uses the switch-specific startup framing here. The factory reset path
            // uses ResetToDefaults instead.
            CameraController.Instance?.ApplyStartupFramingForCharacterSwitch();
            ApplyMouseTrackForActiveSet();

            // 外観適用前に、現在のガワと VRM を即座に破棄する。
            // 以後の失敗・取消・再試行でも、前のキャラクターを表示しない。
            await HideModelAndReleaseMemoryAsync();

            // Appearance comes first. Voice, personality and talk then rewrite the active stores,
            // and the reconnect runs last, so the new session starts after the config and function
            // registry have been updated.
            await ApplyAppearanceAsync(set, errors);
            ApplyVoice(set, errors);
            ApplyPersonality(set, errors);
            ApplyTalk(set, errors);
            await ReconnectVoiceAsync(errors);
        }
        catch (Exception ex)
        {
            // An exception skips every remaining step. The caller sees only a generic line, and
            // the detail goes to the log.
            Debug.LogError("CharacterSetService: 切替例外: " + ex.Message);
            errors.Add("切り替えに失敗しました");
        }
        finally
        {
            IsBusy = false;
        }

        // Each failed step adds one line to the message. For example, a failed appearance and a
        // failed reconnect give two lines joined by "\n". On failure the write-back below is
        // skipped.
        if (errors.Count > 0)
        {
            return (false, string.Join("\n", errors));
        }

        // On success the active stores are copied back into the selected set, so the set records
        // what actually loaded, such as the bundled model after a hub fallback.
        SyncSelectedSetFromActiveConfig();
        CharacterAppearanceDiagnostics.LogSwitchApplied(
            set.id, appearanceOk: true, "personality+appearance synced");

        // The name is read again after the switch, so a fixed character shows its catalog name.
        return (true, "「" + GetSelectedDisplayName() + "」に切り替えました。");
    }

    /// <summary>
    /// Deletes a user set and the data stored under its id. If that set was selected, it then
    /// switches to the builtin default.
    /// </summary>
    public static async Task<(bool ok, string message)> DeleteAsync(string setId)
    {
        if (IsBusy)
        {
            return (false, "切り替え中です。");
        }

        if (!CharacterSetStore.TryGetSet(setId, out CharacterSetStore.CharacterSet set) || set == null)
        {
            return (false, "削除できるセットが見つかりません。");
        }

        // Builtin, preset and protected ids are refused before anything is removed.
        if (set.isBuiltin || set.isPreset || CharacterSetStore.IsProtectedSetId(setId))
        {
            return (false, "固定キャラは削除できません。");
        }

        // Recorded before DeleteUserSet, so the later decision does not depend on what deletion
        // does to the stored selection.
        bool wasSelected = string.Equals(
            CharacterSetStore.GetSelectedSetId(),
            setId,
            StringComparison.OrdinalIgnoreCase);

        if (!CharacterSetStore.DeleteUserSet(setId))
        {
            return (false, "セットの削除に失敗しました。");
        }

        // 関連データも削除する
        CompanionMemoryManager.DeleteMemoryFileForSet(setId);
        // These per-set removals run only after DeleteUserSet reported success, and their results
        // are not checked.
        ConversationBackgroundStore.DeleteForSet(setId);
        CameraSettingsStore.DeleteForSet(setId);
        MouseTrackSettingsStore.DeleteForSet(setId);
        AffectionRatingStore.DeleteForSet(setId);

        if (wasSelected)
        {
            // The caller then receives the switch's result and message instead of the deletion
            // message, so a failed switch reports false even though the set is already gone.
            return await ApplyAsync("builtin-default");
        }

        return (true, "セットを削除しました。");
    }

    /// <summary>固定キャラの現在設定を削除し、初期状態に書き戻す。</summary>
    public static async Task<(bool ok, string message)> ResetSelectedPresetAsync()
    {
        if (IsBusy)
        {
            return (false, "切り替え中です。");
        }

        // The selected id is normalised first, so the fixed-character check and the factory lookup
        // use the canonical id.
        string selectedId = CharacterSetPresetCatalog.NormalizeFixedCharacterId(
            CharacterSetStore.GetSelectedSetId());
        if (!CharacterSetPresetCatalog.IsFixedCharacterId(selectedId))
        {
            return (false, "このセットは初期状態に戻せません。");
        }

        if (!CharacterSetPresetCatalog.TryCreateFactorySet(selectedId, out CharacterSetStore.CharacterSet factory)
            || factory == null)
        {
            return (false, "初期設定を取得できませんでした。");
        }

        // Overrides are cleared and, for the builtin default, every backup slot too, and the
        // factory personality is saved. All of this happens before IsBusy is set and outside the
        // try/finally below.
        CharacterSetStore.ClearAllOverridesForFixedCharacter(selectedId);
        if (string.Equals(selectedId, "builtin-default", StringComparison.OrdinalIgnoreCase))
        {
            CharacterConfigStore.ClearBuiltinBackup();
            AivisVoiceSelectionStore.ClearBuiltinBackup();
            HubVrmSelectionStore.ClearBuiltinBackup();
            CharacterSetStore.ClearBuiltinTalkBackup();
        }
        CharacterConfigStore.Save(
            factory.userName,
            factory.aiName,
            factory.aiGender,
            factory.aiAge,
            factory.otherInstructions,
            factory.personality ?? CharacterConfigStore.CreateDefaultPersonality(),
            factory.systemInstruction ?? string.Empty);

        // This try has no catch. An exception propagates to the caller after finally clears
        // IsBusy.
        IsBusy = true;
        List<string> errors = new List<string>();
        try
        {
            LiveVoiceConversationController liveForReset =
                LiveVoiceConversationController.Instance
                ?? UnityEngine.Object.FindAnyObjectByType<LiveVoiceConversationController>();
            if (liveForReset != null)
            {
                // Unlike ApplyAsync, no memory flush happens here, because the persisted data is
                // reset to factory values below.
                await liveForReset.PrepareForCharacterSwitchAsync();
            }

            await UnityMainThread.SwitchToAsync();

            // Cancel pending extraction, discard live state, then clear persisted data. All three
            // run on the main thread after the live controller has been prepared.
            CharacterFactoryReset.CancelPendingMemoryExtraction(selectedId);
            CharacterFactoryReset.DiscardLiveConversationState();
            CharacterFactoryReset.ClearPersistedDataToFactory(selectedId);

            CharacterSetStore.SetSelectedSetId(factory.id);
            CharacterSetStore.SaveSelectedFunctionFeatures(
                AssistantFunctionSettingsStore.NormalizeFeatures(factory.functionFeatureEnabled));
            CompanionMemoryManager.EnsureExists()?.SwitchActiveSetMemory(factory.id);
            // Only when the factory id equals the previously selected id is a forced memory reload
            // added after switching to the same id.
            if (string.Equals(selectedId, factory.id, StringComparison.OrdinalIgnoreCase))
            {
                CompanionMemoryManager.EnsureExists()?.ForceReloadMemory();
            }
            AffectionRatingManager.EnsureExists()?.SwitchActiveSet(factory.id);
            ConversationBackgroundView.Instance?.Reload(null);
            // Reset puts the camera back to defaults rather than the switch framing used by
            // ApplyAsync.
            CameraController.Instance?.ResetToDefaults();
            ApplyMouseTrackForActiveSet();
            // The hub selection and the set's appearance record are cleared before loading.
            // forceReload below then reloads the model even if one already looks applied.
            HubVrmSelectionStore.Clear();
            PersistAppearance(null);

            await HideModelAndReleaseMemoryAsync();

            await ApplyAppearanceAsync(factory, errors, forceReload: true);
            // preferSetVoice makes the factory set use its own voice fields, even if flagged
            // isBuiltin, instead of the builtin voice backup cleared above.
            ApplyVoice(factory, errors, preferSetVoice: true);
            ApplyPersonality(factory, errors);
            ApplyTalk(factory, errors);
            // Affection and expression state are reset only on this path, not in ApplyAsync.
            ResetEmotionToFactoryDefaults();
            await ReconnectVoiceAsync(errors);
        }
        finally
        {
            IsBusy = false;
        }

        if (errors.Count > 0)
        {
            return (false, string.Join("\n", errors));
        }

        return (true, "「" + CharacterSetPresetCatalog.GetFixedDisplayName(factory.id) + "」を初期状態に戻しました。");
    }

    private static void ApplyMouseTrackForActiveSet()
    {
        VrmTrackMouse mouseTrack = UnityEngine.Object.FindAnyObjectByType<VrmTrackMouse>();
        // Uses the selected id rather than a parameter, so it must run after SetSelectedSetId.
        mouseTrack?.ApplyForSet(CharacterSetStore.GetSelectedSetId());
    }

    private static void ApplyTalk(CharacterSetStore.CharacterSet set, List<string> errors)
    {
        try
        {
            // Each value falls back to a default when set is null.
            SituationModeStore.Save(CharacterSetStore.ResolveSituationMode(set));
            bool[] presetEnabled = CharacterSetStore.NormalizePresetTopics(
                set != null ? set.presetTopicEnabled : null);
            // Non-positive minutes fall back to the store defaults. For example, 0 chat minutes
            // becomes DefaultChatInactivityMinutes, while 5 stays 5.
            float inactivityMinutes = set != null && set.chatInactivityMinutes > 0f
                ? set.chatInactivityMinutes
                : ProactiveAiSettingsStore.DefaultChatInactivityMinutes;
            float workSupportInactivityMinutes = set != null && set.workSupportInactivityMinutes > 0f
                ? set.workSupportInactivityMinutes
                : ProactiveAiSettingsStore.DefaultWorkSupportInactivityMinutes;
            string customTopicsText = set?.customTopicsText ?? string.Empty;
            ProactiveAiSettingsStore.Save(
                true,
                inactivityMinutes,
                workSupportInactivityMinutes,
                presetEnabled,
                customTopicsText);
            // Tells the live controller to reload the proactive settings just saved. It is skipped
            // if no static instance exists.
            LiveVoiceConversationController.Instance?.ReloadProactiveAiSettings();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterSetService: 会話モード／話題の適用失敗: " + ex.Message);
            errors.Add("会話モード／話題の切替に失敗しました");
        }
    }

    private static void ApplyPersonality(CharacterSetStore.CharacterSet set, List<string> errors)
    {
        try
        {
            // A null personality is replaced with the default one, and a null instruction with an
            // empty string. An exception here is reported as a personality failure.
            CharacterConfigStore.Save(
                set.userName,
                set.aiName,
                set.aiGender,
                set.aiAge,
                set.otherInstructions,
                set.personality ?? CharacterConfigStore.CreateDefaultPersonality(),
                set.systemInstruction ?? string.Empty);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterSetService: 性格適用失敗: " + ex.Message);
            errors.Add("性格の切替に失敗しました");
        }
    }

    /// <summary>
    /// Restores only the system instruction of the selected fixed character's factory set. It then
    /// copies the active config into the selected set or the builtin backup. It returns false if no
    /// factory set is available or the write throws.
    /// </summary>
    public static bool TryResetSelectedSystemInstructionToFactory()
    {
        if (!CharacterSetPresetCatalog.TryCreateFactorySet(
                CharacterSetPresetCatalog.NormalizeFixedCharacterId(CharacterSetStore.GetSelectedSetId()),
                out CharacterSetStore.CharacterSet factory)
            || factory == null)
        {
            return false;
        }

        try
        {
            CharacterConfigStore.WriteSystemInstruction(factory.systemInstruction ?? string.Empty);
            SyncSelectedSetFromActiveConfig();
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterSetService: 指示文の初期化失敗: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Failures are only logged, never added to errors, so this step cannot make a reset report
    /// failure.
    /// </summary>
    private static void ResetEmotionToFactoryDefaults()
    {
        try
        {
            AffectionRatingManager.EnsureExists()?.ResetToDefault();
            VrmExpressionController expression =
                UnityEngine.Object.FindAnyObjectByType<VrmExpressionController>();
            expression?.NotifyInterrupted();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterSetService: 感情のリセット失敗: " + ex.Message);
        }
    }

    private static void ApplyVoice(
        CharacterSetStore.CharacterSet set, List<string> errors, bool preferSetVoice = false)
    {
        try
        {
            // After the store is written, the menu view re-reads the voice selection from the
            // store so its UI matches.
            ApplyVoiceDirect(set, preferSetVoice);
            VrmMenuView menuView = UnityEngine.Object.FindAnyObjectByType<VrmMenuView>();
            menuView?.ApplyAivisSelectionFromStore();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterSetService: 声適用失敗: " + ex.Message);
            errors.Add("声の切替に失敗しました");
        }
    }

    private static void ApplyVoiceDirect(CharacterSetStore.CharacterSet set, bool preferSetVoice)
    {
        // Sets flagged isBuiltin restore the voice backup written by the sync methods. With no
        // backup, the selection is cleared instead.
        if (set.isBuiltin && !preferSetVoice)
        {
            if (AivisVoiceSelectionStore.TryLoadBuiltinBackup(
                out string speaker,
                out string style,
                out int styleId,
                out float speed))
            {
                AivisVoiceSelectionStore.Save(speaker, style, styleId, speed);
            }
            else
            {
                AivisVoiceSelectionStore.Clear();
            }
            return;
        }

        // Counts as "no voice" only when the speaker is blank and styleId is 0 or less. For
        // example, ("", 0) clears the selection, while ("", 3) still saves style 3.
        if (string.IsNullOrWhiteSpace(set.speakerName) && set.styleId <= 0)
        {
            AivisVoiceSelectionStore.Clear();
            return;
        }

        // Speed is clamped before saving. Null names become empty strings.
        AivisVoiceSelectionStore.Save(
            set.speakerName ?? string.Empty,
            set.styleName ?? string.Empty,
            set.styleId,
            AivisVoiceSelectionStore.ClampSpeedScale(set.speedScale));
    }

    /// <summary>
    /// Renames the AI to the Hub model's name and keeps every other personality field from the
    /// loaded config. It writes nothing if the model is null, has no name, or the config cannot be
    /// loaded.
    /// </summary>
    public static void ApplyHubModelIdentity(CharacterModel model)
    {
        if (model == null)
        {
            return;
        }

        string aiName = VroidHubModelDisplay.GetAiName(model);
        if (string.IsNullOrWhiteSpace(aiName))
        {
            return;
        }

        if (!CharacterConfigStore.TryLoad(
                out string userName,
                out string normalizedAi,
                out string aiGender,
                out int aiAge,
                out string otherInstructions,
                out CharacterConfigStore.PersonalityData personality,
                out string systemInstruction))
        {
            return;
        }

        // The loaded AI name is ignored in favour of the normalised Hub name. The same value goes
        // to the active config and to the selected set or the builtin backup.
        string normalizedName = CharacterConfigStore.NormalizeAiName(aiName);
        CharacterConfigStore.Save(
            userName,
            normalizedName,
            aiGender,
            aiAge,
            otherInstructions,
            personality,
            systemInstruction);

        if (string.Equals(
                CharacterSetStore.GetSelectedSetId(),
                "builtin-default",
                StringComparison.OrdinalIgnoreCase))
        {
            CharacterConfigStore.SaveBuiltinBackup(
                userName,
                normalizedName,
                aiGender,
                aiAge,
                otherInstructions,
                personality,
                systemInstruction);
            return;
        }

        CharacterSetStore.TryUpdateSelectedUserSetPersonality(
            userName,
            normalizedName,
            aiGender,
            aiAge,
            otherInstructions,
            personality,
            systemInstruction);
    }

    /// <summary>
    /// Records which appearance is in use for the selected set. A blank id means bundled: hub
    /// selection, hub portrait and the builtin backup or the set's hub data are cleared. A
    /// non-blank id is stored as given, without trimming.
    /// </summary>
    public static void PersistAppearance(string hubModelId)
    {
        string selectedSetId = CharacterSetStore.GetSelectedSetId();
        bool isBuiltin = string.Equals(
            selectedSetId,
            "builtin-default",
            StringComparison.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(hubModelId))
        {
            HubVrmSelectionStore.Clear();
            CharacterHomeThumbCatalog.ClearHubPortrait(selectedSetId);
            if (isBuiltin)
            {
                HubVrmSelectionStore.ClearBuiltinBackup();
            }
            else
            {
                CharacterSetStore.TryUpdateSelectedUserSetAppearance("bundled", string.Empty);
            }

            string bundled = CharacterSetStartupAppearance.ResolveBundledRelativePathForSelectedSet();
            CharacterAppearanceDiagnostics.LogPersistWrite("bundled", "bundled", string.Empty, bundled);
            return;
        }

        HubVrmSelectionStore.Save(hubModelId);
        if (isBuiltin)
        {
            HubVrmSelectionStore.SaveBuiltinBackup(hubModelId);
        }
        else
        {
            CharacterSetStore.TryUpdateSelectedUserSetAppearance("hub", hubModelId);
        }

        CharacterAppearanceDiagnostics.LogPersistWrite(
            "hub", "hub", hubModelId, CharacterSetStartupAppearance.ResolveBundledRelativePathForSelectedSet());
    }

    /// <summary>
    /// Chooses a bundled or hub appearance. The hub path tries, in order: already applied, local
    /// cache, then a restore through VroidHubManager. Each hub failure tries a forced bundled
    /// reload before reporting an error, and every success path calls PersistAppearance so the
    /// stores match what is shown.
    /// </summary>
    private static async Task ApplyAppearanceAsync(
        CharacterSetStore.CharacterSet set, List<string> errors, bool forceReload = false)
    {
        bool useHub = ShouldUseHubAppearance(set);

        // The check above runs before this switch. The menu lookup and everything after it run on
        // the main thread.
        await UnityMainThread.SwitchToAsync();

        VrmMenuManager menu = ResolveMenuManager();

        if (!useHub)
        {
            if (menu == null)
            {
                Debug.LogWarning("CharacterSetService: VrmMenuManager が見つからないため見た目を切替できません。");
                errors.Add("見た目の切替に失敗しました");
                return;
            }

            // The hub selection is cleared before the bundled model is loaded.
            HubVrmSelectionStore.Clear();

            string bundledPath = ResolveBundledPath(set);
            // forceReload skips the already-applied check, so a reset always reloads. Otherwise an
            // identical bundled model already showing is kept.
            bool hasBundled =
                !forceReload
                && menu.HasAppliedAppearance(false, null, bundledPath);
            if (!hasBundled)
            {
                hasBundled = await menu.ReloadBundledAppearanceAsync(
                    bundledPath,
                    forceReload,
                    clearHubSelection: true);
            }

            CharacterAppearanceDiagnostics.LogAppearanceApply(
                "switch-bundled", false, bundledPath, set?.hubModelId, hasBundled);

            if (hasBundled)
            {
                PersistAppearance(null);
            }
            else
            {
                errors.Add("見た目の切替に失敗しました");
            }

            return;
        }

        // The hub id is stored before any load attempt. A later bundled fallback overwrites it
        // through PersistAppearance(null).
        HubVrmSelectionStore.Save(set.hubModelId);

        if (!forceReload
            && menu != null
            && menu.HasAppliedAppearance(true, set.hubModelId, null))
        {
            PersistAppearance(set.hubModelId);
            CharacterAppearanceDiagnostics.LogAppearanceApply(
                "switch-hub-already", true, ResolveBundledPath(set), set.hubModelId, true);
            return;
        }

        // With no menu, the cache is not tried and the flow goes on to the Hub manager path.
        bool cacheHit = menu != null;
        if (cacheHit)
        {
            cacheHit = await menu.TryApplyCachedHubAppearanceAsync(set.hubModelId);
        }

        if (cacheHit)
        {
            PersistAppearance(set.hubModelId);
            CharacterAppearanceDiagnostics.LogAppearanceApply(
                "switch-hub-cache", true, ResolveBundledPath(set), set.hubModelId, true);
            return;
        }

        VroidHubManager hub = UnityEngine.Object.FindAnyObjectByType<VroidHubManager>();
        if (hub == null)
        {
            // The && short-circuits, so a null menu skips the fallback and the hub error is
            // reported.
            bool fallbackAttempted = menu != null;
            bool fallback = fallbackAttempted && await TryReloadBundledFallbackAsync(menu, set, "hub-manager-missing");
            if (fallback)
            {
                return;
            }

            errors.Add("見た目（Hub）を読み込めませんでした");
            return;
        }

        // Initialisation is tried once, then checked again. A second failure falls back like a
        // missing manager.
        if (!hub.IsInitialized)
        {
            hub.InitializeSdk();
        }

        if (!hub.IsInitialized)
        {
            bool fallbackAttempted = menu != null;
            bool fallback = fallbackAttempted && await TryReloadBundledFallbackAsync(menu, set, "hub-not-initialized");
            if (fallback)
            {
                return;
            }

            errors.Add("見た目（Hub）を読み込めませんでした");
            return;
        }

        // Bridges the callback-based restore to await. Success continues in CompleteHubLoadAsync,
        // which sets the apply result, and failure sets false. TrySetResult leaves the first
        // result in place if a later completion arrives.
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
        hub.TryRestoreHubModel(
            set.hubModelId,
            (CharacterModel model) => { _ = CompleteHubLoadAsync(hub, model, tcs); },
            (HubRestoreFailureReason _) => { tcs.TrySetResult(false); });

        bool loaded = await tcs.Task;
        if (!loaded)
        {
            bool fallbackAttempted = menu != null;
            bool fallback = fallbackAttempted && await TryReloadBundledFallbackAsync(menu, set, "hub-restore-failed");
            if (fallback)
            {
                return;
            }

            errors.Add("見た目（Hub）を読み込めませんでした");
        }
    }

    /// <summary>
    /// The hub is used only when appearanceKind is "hub" and an id is present. For fixed characters
    /// the model must also exist in the local cache, or else bundled is used.
    /// </summary>
    private static bool ShouldUseHubAppearance(CharacterSetStore.CharacterSet set)
    {
        if (set == null
            || !string.Equals(set.appearanceKind, "hub", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(set.hubModelId))
        {
            return false;
        }

        string hubId = set.hubModelId.Trim();
        // A fixed character whose cached hub model is missing is logged as "skip-stale-hub" and
        // falls back to bundled. User sets are not checked against the cache.
        if (CharacterSetPresetCatalog.IsFixedCharacterId(set.id) && !HubVrmLocalCache.Exists(hubId))
        {
            CharacterAppearanceDiagnostics.LogAppearanceApply(
                "skip-stale-hub",
                false,
                ResolveBundledPath(set),
                hubId,
                true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Always forces a reload of the resolved bundled path. Success records bundled through
    /// PersistAppearance(null), and phase only labels the diagnostic entry.
    /// </summary>
    private static async Task<bool> TryReloadBundledFallbackAsync(
        VrmMenuManager menu,
        CharacterSetStore.CharacterSet set,
        string phase)
    {
        string bundledPath = ResolveBundledPath(set);
        bool reloaded = await menu.ReloadBundledAppearanceAsync(
            bundledPath,
            forceReload: true,
            clearHubSelection: true);
        CharacterAppearanceDiagnostics.LogAppearanceApply(
            phase, false, bundledPath, set?.hubModelId, reloaded);
        if (reloaded)
        {
            PersistAppearance(null);
        }

        return reloaded;
    }

    /// <summary>
    /// Started without awaiting from the success callback, so every path, exceptions included, sets
    /// tcs. Otherwise the awaiting ApplyAppearanceAsync would never continue.
    /// </summary>
    private static async Task CompleteHubLoadAsync(
        VroidHubManager hub,
        CharacterModel model,
        TaskCompletionSource<bool> tcs)
    {
        try
        {
            VrmMenuManager menu = ResolveMenuManager();
            if (hub == null || model == null || menu == null)
            {
                tcs.TrySetResult(false);
                return;
            }

            bool ok = await menu.ApplyHubModelAsync(hub, model);
            tcs.TrySetResult(ok);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterSetService: Hub 読み込み失敗: " + ex.Message);
            tcs.TrySetResult(false);
        }
    }

    /// <summary>
    /// Invalidates the function registry before reconnecting. A missing controller, a false result
    /// or an exception each add the same connection error.
    /// </summary>
    private static async Task ReconnectVoiceAsync(List<string> errors)
    {
        AssistantFunctionHost assistantHost =
            UnityEngine.Object.FindAnyObjectByType<AssistantFunctionHost>();
        assistantHost?.InvalidateFunctionRegistry();

        LiveVoiceConversationController live =
            LiveVoiceConversationController.Instance
            ?? UnityEngine.Object.FindAnyObjectByType<LiveVoiceConversationController>();
        if (live == null)
        {
            errors.Add("Gemini Liveへ接続できません");
            return;
        }

        try
        {
            bool startedImmediately = await live.ReconnectAfterConfigSaveAsync();
            if (!startedImmediately)
            {
                errors.Add("Gemini Liveへ接続できません");
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterSetService: 再接続失敗: " + ex.Message);
            errors.Add("Gemini Liveへ接続できません");
        }
    }

    /// <summary>
    /// Each voice helper reloads the store on its own and ignores TryLoad's result, falling back to
    /// the out defaults.
    /// </summary>
    private static string ResolveCurrentAivisSpeaker()
    {
        AivisVoiceSelectionStore.TryLoad(out string speaker, out _, out _, out _);
        return speaker ?? string.Empty;
    }

    private static string ResolveCurrentAivisStyle()
    {
        AivisVoiceSelectionStore.TryLoad(out _, out string style, out _, out _);
        return style ?? string.Empty;
    }

    private static int ResolveCurrentAivisStyleId()
    {
        AivisVoiceSelectionStore.TryLoad(out _, out _, out int styleId, out _);
        return styleId;
    }

    /// <summary>
    /// A stored speed scale wins. Otherwise the speed from the general voice load is clamped.
    /// </summary>
    private static float ResolveCurrentAivisSpeed()
    {
        if (AivisVoiceSelectionStore.TryLoadSpeedScale(out float speed))
        {
            return speed;
        }

        AivisVoiceSelectionStore.TryLoad(out _, out _, out _, out speed);
        return AivisVoiceSelectionStore.ClampSpeedScale(speed);
    }

    /// <summary>
    /// Priority: a fixed character with a blank or "bundled" kind uses the catalog path, then the
    /// set's own path, then the catalog path for the set id, then the catalog path for the selected
    /// id. For example, a fixed set with kind "hub" skips the first step.
    /// </summary>
    private static string ResolveBundledPath(CharacterSetStore.CharacterSet set)
    {
        if (set != null && CharacterSetPresetCatalog.IsFixedCharacterId(set.id))
        {
            bool bundled = string.IsNullOrWhiteSpace(set.appearanceKind)
                || string.Equals(set.appearanceKind, "bundled", StringComparison.OrdinalIgnoreCase);
            if (bundled)
            {
                return CharacterSetPresetCatalog.GetBundledVrmRelativePath(set.id);
            }
        }

        if (set != null && !string.IsNullOrWhiteSpace(set.bundledVrmRelativePath))
        {
            return set.bundledVrmRelativePath.Trim();
        }

        if (set != null && !string.IsNullOrWhiteSpace(set.id))
        {
            return CharacterSetPresetCatalog.GetBundledVrmRelativePath(set.id);
        }

        return CharacterSetPresetCatalog.GetBundledVrmRelativePath(CharacterSetStore.GetSelectedSetId());
    }

    /// <summary>
    /// Hides the model first, then awaits the memory release. With no menu, nothing happens.
    /// </summary>
    private static async Task HideModelAndReleaseMemoryAsync()
    {
        VrmMenuManager menu = ResolveMenuManager();
        if (menu == null)
        {
            return;
        }

        menu.HideCurrentModelForSwitch();
        await menu.ReleaseModelMemoryAsync();
    }

    private static VrmMenuManager ResolveMenuManager()
    {
        return UnityEngine.Object.FindAnyObjectByType<VrmMenuManager>();
    }
}
