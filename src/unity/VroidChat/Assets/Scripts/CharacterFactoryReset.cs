/*
 * Resets a character set in three steps that a caller combines. The transcript waiting for memory
 * extraction is dropped only when the set is the selected one. The live controller's transcript
 * and log are thrown away without saving. Every per-set store then deletes its data for the given
 * id. The steps do not depend on each other, so a caller can run any of them alone or in any
 * order.
 */
using UnityEngine;
using VrmAiFriend;

/// <summary>
/// 固定キャラを初期状態へ戻すときに、進行中の会話・記憶抽出の取り消しとセットごとの保存データの削除を行います。
/// </summary>
public static class CharacterFactoryReset
{
    /// <summary>確認ダイアログの本文。</summary>
    public static string ConfirmMessage(string name)
    {
        return "「" + name + "」の設定・記憶・会話ログ・ToDo・背景・好感度を削除して、初期状態に戻します。\nこの操作は元に戻せません。よろしいですか？";
    }

    /// <summary>次回起動時に処理する予定だった会話の記憶抽出を取り消します（選択中のセットのみ）。</summary>
    public static void CancelPendingMemoryExtraction(string setId)
    {
        // Ids are compared ignoring case, so "Set1" matches a selected "set1". A set that is not
        // selected keeps its saved transcript.
        if (string.Equals(setId, CharacterSetStore.GetSelectedSetId(), System.StringComparison.OrdinalIgnoreCase))
        {
            CompanionMemoryManager.Instance?.ClearSavedTranscript();
        }
    }

    /// <summary>進行中の会話の文字起こしと会話ログを保存せずに捨てます。</summary>
    public static void DiscardLiveConversationState()
    {
        LiveVoiceConversationController controller = LiveVoiceConversationController.Instance
            ?? Object.FindAnyObjectByType<LiveVoiceConversationController>();
        if (controller == null)
        {
            return;
        }

        controller.DiscardTranscriptWithoutSaving();
        controller.ClearConversationLog();
    }

    /// <summary>セットの記憶・会話ログ・ToDo・背景・カメラ・マウス追従・好感度の保存データを削除します。</summary>
    public static void ClearPersistedDataToFactory(string setId)
    {
        CompanionMemoryManager.DeleteMemoryFileForSet(setId);
        CharacterConversationLogStore.Clear(setId);
        CharacterTodoStore.DeleteForSet(setId);
        ConversationBackgroundStore.DeleteForSet(setId);
        CameraSettingsStore.DeleteForSet(setId);
        MouseTrackSettingsStore.DeleteForSet(setId);
        AffectionRatingStore.DeleteForSet(setId);
    }
}
