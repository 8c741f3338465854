/*
 * Saves a talk-mode draft only if it differs from what the stores hold, and returns whether it
 * saved. It merges the draft's minutes with the proactive settings already saved, preferring the
 * active character set's topic flags and custom topics, then sets the mode, syncs the character
 * set from the stores and calls the callback.
 */
using System;
using UnityEngine;

/// <summary>会話モードパネルの確定処理（保存・永続化）。</summary>
public static class TalkModeCommit
{
    /// <summary>下書きを保存する。変更がなければ何もしない。</summary>
    public static bool Apply(TalkModeDraft draft, Action afterStoresSaved)
    {
        // The comparison baseline is built with TalkModeDraft.FromStores, so equal mode and
        // minutes skip every write and the callback.
        TalkModeDraft committed = TalkModeDraft.FromStores();
        if (draft.SameAs(committed))
        {
            return false;
        }

        if (!ProactiveAiSettingsStore.TryLoad(
                out bool presetEnabled,
                out _,
                out _,
                out bool[] presetFlags,
                out string customTopics))
        {
            // If loading fails, defaults are used: presets on, default topic flags and no custom
            // topics.
            presetEnabled = true;
            presetFlags = ProactiveAiSettingsStore.CreateDefaultPresetTopicEnabled();
            customTopics = string.Empty;
        }

        CharacterSetStore.ReadActiveTalkSettings(
            out _,
            out bool[] savedFlags,
            out string savedCustomTopics,
            out _,
            out _);
        // Non-null values from the character set replace those from the proactive store;
        // presetEnabled always comes from the store or its default.
        if (savedFlags != null)
        {
            presetFlags = savedFlags;
        }

        if (savedCustomTopics != null)
        {
            customTopics = savedCustomTopics;
        }

        ProactiveAiSettingsStore.Save(
            presetEnabled,
            draft.ChatMinutes,
            draft.WorkMinutes,
            presetFlags,
            customTopics);

        // A failed mode change is only logged; the sync, the callback and the true result still
        // follow.
        if (!SituationModeStore.TrySetMode(
                draft.Mode,
                SituationModeChangeSource.Menu,
                out _,
                out _))
        {
            Debug.LogWarning("TalkModeCommit: 会話モードの確定に失敗しました。");
        }

        CharacterSetService.SyncSelectedSetTalkFromActiveStores();
        afterStoresSaved?.Invoke();
        return true;
    }
}
