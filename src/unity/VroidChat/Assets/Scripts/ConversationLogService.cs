/*
 * Copies log entries between the scene's conversation controller and the per-set log store. Saving
 * always uses the selected set's id. Loading takes any id and replaces the controller's entries
 * wholesale. The controller is the static Instance or, when that is null, the first one found in
 * the scene; if there is neither, both save and load do nothing.
 */
using UnityEngine;

/// <summary>
/// 会話コントローラーの会話ログを選択中セットのファイルへ保存し、セット切り替え時に読み込み直します。
/// </summary>
public static class ConversationLogService
{
    /// <summary>表示中の会話ログを選択中セットへ保存します。</summary>
    public static void PersistActive()
    {
        LiveVoiceConversationController controller = ResolveController();
        if (controller != null)
        {
            CharacterConversationLogStore.Save(CharacterSetStore.GetSelectedSetId(), controller.ConversationLogEntries);
        }
    }

    /// <summary>指定セットの会話ログを会話コントローラーへ読み込みます。</summary>
    public static void LoadForSet(string setId)
    {
        ResolveController()?.ReplaceConversationLogEntries(CharacterConversationLogStore.Load(setId));
    }

    public static void LoadSelectedSet()
    {
        LoadForSet(CharacterSetStore.GetSelectedSetId());
    }

    private static LiveVoiceConversationController ResolveController()
    {
        return LiveVoiceConversationController.Instance
            ?? Object.FindAnyObjectByType<LiveVoiceConversationController>();
    }
}
