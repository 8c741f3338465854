/*
 * Drives the AI tab's proactive-topics field, the conversation log modal, the situation-mode
 * header badge and the Gemini Live status labels. It keeps no state of its own: every wired flag,
 * the modal-open flag, the pending rebuild handle and the cached speech player live on the shared
 * VrmMenuView, so any code reading those fields sees the same state. The conversation controller
 * is looked up on each call, through its Instance and in several places a scene search as a
 * fallback. Event subscriptions come in pairs, wired on show or setup and unwired on hide, each
 * guarded by a flag or a controller reference so repeated calls don't subscribe twice.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// AIタブ・状況モード表示周りのUI制御。
/// </summary>
internal sealed class VrmMenuAiStatusPanel
{
    /// <summary>
    /// The view that owns all UI elements and flags this panel reads and writes; it is set once in
    /// the constructor.
    /// </summary>
    private readonly VrmMenuView _view;

    public VrmMenuAiStatusPanel(VrmMenuView view) => _view = view;

    internal void SetupAiSection()
    {
        // The talk-mode binder is wired on every call, before the one-time guard below, so only
        // the remaining setup is limited to the first call.
        _view._talkModeBinder?.Wire();

        if (_view._aiUiWired)
            return;
        // The flag is set before any callbacks are registered, so later calls through
        // EnsureCharacterTalkSectionWired or BeginTalkModeDraft don't add duplicate handlers to
        // the field or the buttons.
        _view._aiUiWired = true;

        if (_view._proactiveCustomTopicsField != null)
        {
            _view._proactiveCustomTopicsField.RegisterCallback<FocusOutEvent>(_ => ApplyCustomTopicsFromUi());
            // Return and KeypadEnter both commit the text at once and then drop focus, so a
            // single-line entry is applied without clicking elsewhere.
            _view._proactiveCustomTopicsField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    ApplyCustomTopicsFromUi();
                    _view._proactiveCustomTopicsField.Blur();
                }
            });
        }

        // The buttons are looked up by name under the personality panel; if the panel or a button
        // is missing, that click is simply never wired.
        Button proactiveSaveButton = _view._personalityPanel?.Q<Button>("proactive-save-topics");
        Button proactiveResetButton = _view._personalityPanel?.Q<Button>("proactive-reset-topics");
        if (proactiveSaveButton != null)
            proactiveSaveButton.clicked += OnProactiveSaveClicked;
        if (proactiveResetButton != null)
            proactiveResetButton.clicked += OnProactiveResetButtonClicked;

        // Fills the field from the controller and paints the badge from the stored mode. The badge
        // is painted again here because SyncAiSectionFromController returns early when no
        // controller exists.
        SyncAiSectionFromController();
        RefreshHeaderSituationModeBadge(SituationModeStore.Load());
    }

    internal void ShowConversationLogModal()
    {
        // EnsureUiBuilt runs first so the overlay and list references can exist; if either is
        // still null, the modal stays closed and its open flag stays false.
        _view.EnsureUiBuilt();
        if (_view._conversationLogModalOverlay == null || _view._conversationLogList == null)
            return;

        // The open flag is set before events are wired, so a log change that arrives during the
        // first rebuild is not ignored.
        _view._conversationLogModalOpen = true;
        WireConversationLogEvents();
        RebuildConversationLogList();
        VrmMenuView.SetDisplay(_view._conversationLogModalOverlay, true);
        ScrollConversationLogToEnd();
    }

    internal void HideConversationLogModal()
    {
        // The flag is cleared first, so a rebuild already scheduled by OnConversationLogChanged
        // finds the modal closed and does nothing.
        _view._conversationLogModalOpen = false;
        UnwireConversationLogEvents();
        if (_view._conversationLogModalOverlay != null)
            VrmMenuView.SetDisplay(_view._conversationLogModalOverlay, false);
    }

    internal void WireConversationLogEvents()
    {
        var controller = LiveVoiceConversationController.Instance;
        if (controller == null)
            controller = Object.FindAnyObjectByType<LiveVoiceConversationController>();

        // Returning when the controller is the same avoids a second subscription on repeated
        // opens; this also covers the case where both are null.
        if (_view._conversationLogEventsController == controller)
            return;

        // The old controller is unsubscribed before the reference is replaced, so at most one
        // controller delivers log changes to this panel.
        UnwireConversationLogEvents();
        _view._conversationLogEventsController = controller;
        if (_view._conversationLogEventsController != null)
            _view._conversationLogEventsController.ConversationLogChanged += OnConversationLogChanged;
    }

    internal void UnwireConversationLogEvents()
    {
        if (_view._conversationLogEventsController == null)
            return;

        _view._conversationLogEventsController.ConversationLogChanged -= OnConversationLogChanged;
        _view._conversationLogEventsController = null;
    }

    internal void OnConversationLogChanged()
    {
        if (!_view._conversationLogModalOpen)
            return;
        if (_view._conversationLogList == null)
            return;
        // Changes are coalesced: while a rebuild is pending, more changes are dropped. For
        // example, three log changes within 50 ms lead to one rebuild and one scroll.
        if (_view._conversationLogRebuildScheduled != null)
            return;

        _view._conversationLogRebuildScheduled = _view._conversationLogList.schedule.Execute(() =>
        {
            // The handle is cleared before rebuilding, so a change arriving after this point
            // schedules a fresh rebuild instead of being lost.
            _view._conversationLogRebuildScheduled = null;
            if (!_view._conversationLogModalOpen)
                return;
            RebuildConversationLogList();
            ScrollConversationLogToEnd();
        }).StartingIn(50);
    }

    internal void RebuildConversationLogList()
    {
        if (_view._conversationLogList == null)
            return;

        // The whole list is rebuilt from scratch each time, one row per entry, rather than
        // appending new rows.
        _view._conversationLogList.Clear();

        var controller = LiveVoiceConversationController.Instance;
        if (controller == null)
            controller = Object.FindAnyObjectByType<LiveVoiceConversationController>();

        IReadOnlyList<ConversationLogEntry> entries = controller != null
            ? controller.ConversationLogEntries
            : System.Array.Empty<ConversationLogEntry>();

        // With no controller or no entries, a single placeholder label is shown and speaker names
        // are not fetched.
        if (entries.Count == 0)
        {
            var emptyLabel = new Label("まだ会話ログはありません。話しかけた内容がここに残ります。");
            emptyLabel.AddToClassList("conversation-log-empty");
            _view._conversationLogList.Add(emptyLabel);
            return;
        }

        LiveVoiceConversationController.GetConversationLogSpeakerNames(
            out var userSpeakerName,
            out var aiSpeakerName);

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Any role other than User is shown with the AI speaker name and the AI row style.
            var isUser = entry.Role == ConversationLogRole.User;
            var speakerName = isUser ? userSpeakerName : aiSpeakerName;

            var row = new VisualElement();
            row.AddToClassList("conversation-log-row");
            row.AddToClassList(isUser ? "conversation-log-row-user" : "conversation-log-row-ai");

            var speakerLabel = new Label(speakerName + "：");
            speakerLabel.AddToClassList("conversation-log-speaker");
            row.Add(speakerLabel);

            // A null text is shown as an empty label.
            var textLabel = new Label(entry.Text ?? string.Empty);
            textLabel.AddToClassList("conversation-log-text");
            row.Add(textLabel);

            _view._conversationLogList.Add(row);
        }
    }

    internal void ScrollConversationLogToEnd()
    {
        if (_view._conversationLogScroll == null || _view._conversationLogList == null)
            return;

        // The scroll runs on a later scheduler pass instead of immediately, and it reads
        // childCount again then, so it targets whatever row is last at that moment.
        _view._conversationLogScroll.schedule.Execute(() =>
        {
            if (_view._conversationLogList.childCount == 0)
                return;
            var lastChild = _view._conversationLogList[_view._conversationLogList.childCount - 1];
            if (lastChild != null)
                _view._conversationLogScroll.ScrollTo(lastChild);
        });
    }

    internal void OnConversationLogClearClicked()
    {
        // Clearing only happens in the confirm callback. The list is rebuilt afterwards even when
        // no controller was found, which then shows the placeholder.
        _view.Dialogs.ShowConfirmDialog(
            "会話ログ",
            "起動中の会話ログを消去しますか？（記憶には影響しません）",
            "消去する",
            () =>
            {
                var controller = LiveVoiceConversationController.Instance;
                if (controller == null)
                    controller = Object.FindAnyObjectByType<LiveVoiceConversationController>();
                controller?.ClearConversationLog();
                RebuildConversationLogList();
            });
    }

    internal void OnConversationLogSaveClicked()
    {
        var controller = LiveVoiceConversationController.Instance;
        if (controller == null)
            controller = Object.FindAnyObjectByType<LiveVoiceConversationController>();
        if (controller == null)
        {
            _view.Dialogs.ShowSimpleErrorDialog("会話ログ", "会話コントローラが見つかりません。");
            return;
        }

        var copied = ConversationLogFormatter.TryCopyToClipboard(
            controller.ConversationLogEntries,
            out var errorMessage);

        // Success and failure are both shown through the simple error dialog; a blank error
        // message is replaced by a generic failure text.
        if (copied)
            _view.Dialogs.ShowSimpleErrorDialog("会話ログ", "会話ログをコピーしました。");
        else
            _view.Dialogs.ShowSimpleErrorDialog(
                "会話ログ",
                string.IsNullOrWhiteSpace(errorMessage) ? "コピーに失敗しました。" : errorMessage);
    }

    internal void WireSituationModeBadgeClick()
    {
        // If the label is missing, the flag stays false, so a later call can still wire the click
        // once the label exists.
        if (_view._situationModeBadgeWired || _view._situationModeBadgeLabel == null)
            return;
        _view._situationModeBadgeWired = true;

        // Position picking lets the label receive the ClickEvent that opens the talk-mode menu.
        _view._situationModeBadgeLabel.pickingMode = PickingMode.Position;
        _view._situationModeBadgeLabel.AddToClassList("situation-mode-badge-clickable");
        _view._situationModeBadgeLabel.RegisterCallback<ClickEvent>(_ => _view.Shell.OpenCharacterTalkModeMenu());
    }

    internal void OnSituationModeChangedFromStore(SituationMode mode)
    {
        RefreshHeaderSituationModeBadge(mode);
    }

    internal void RefreshHeaderSituationModeBadge(SituationMode mode)
    {
        if (_view._situationModeBadgeLabel == null)
            return;

        Color color = SituationModeInfo.GetUiColor(mode);
        _view._situationModeBadgeLabel.text = SituationModeInfo.GetDisplayName(mode);
        _view._situationModeBadgeLabel.style.backgroundColor = color;

        // The border is the badge color darkened by 18%. For example, a color of (1, 0.5, 0) gives
        // a border of (0.82, 0.41, 0). The text color is a fixed dark tone whatever the mode is.
        Color border = DarkenColor(color, 0.18f);
        _view._situationModeBadgeLabel.style.borderTopColor = border;
        _view._situationModeBadgeLabel.style.borderBottomColor = border;
        _view._situationModeBadgeLabel.style.borderLeftColor = border;
        _view._situationModeBadgeLabel.style.borderRightColor = border;
        _view._situationModeBadgeLabel.style.color = new Color(0.06f, 0.09f, 0.16f, 1f);
    }

    private static Color DarkenColor(Color color, float amount)
    {
        // Amount is clamped to 0..1, so 0 leaves the color unchanged, 1 turns it black, and alpha
        // is always kept.
        amount = Mathf.Clamp01(amount);
        return new Color(
            color.r * (1f - amount),
            color.g * (1f - amount),
            color.b * (1f - amount),
            color.a);
    }

    internal void TryAnnounceSituationMode(SituationMode mode)
    {
        // The player is resolved lazily and cached on the view; later calls reuse it without
        // resolving again.
        if (_view._aivisPlayer == null)
            _view._aivisPlayer = _view.VoicePanelController.ResolveAivisPlayer();

        if (_view._aivisPlayer == null)
            return;
        // The announcement is skipped silently unless the player is connected and has a positive
        // style id.
        if (_view._aivisPlayer.ConnectionStatus.Kind != AivisSpeechPlayer.AivisConnectionKind.Connected)
            return;
        if (_view._aivisPlayer.CurrentStyleId <= 0)
            return;

        _view._aivisPlayer.EnqueueSentence(SituationModeInfo.GetConfirmPhrase(mode));
    }

    internal void OnProactiveResetButtonClicked()
    {
        // This uses the lookup that logs a warning, so a missing controller shows up in the
        // console while the click does nothing.
        LiveVoiceConversationController controller = ResolveConversationController();
        if (controller == null)
            return;

        // After the reset, the field and the topics grid are refreshed from the controller so the
        // UI shows the default values.
        controller.ResetProactiveAiSettingsToDefaults();
        SyncAiSectionFromController();
        _view._characterMenuController?.RefreshTalkTopicsGrid();
    }

    internal void OnProactiveSaveClicked()
    {
        // Text still in the field is applied first, so the save includes edits that were never
        // committed by focus-out or Enter.
        ApplyCustomTopicsFromUi();

        LiveVoiceConversationController controller = LiveVoiceConversationController.Instance;
        if (controller == null)
            return;

        controller.SaveProactiveAiSettingsToDisk();
    }

    internal LiveVoiceConversationController ResolveConversationController()
    {
        LiveVoiceConversationController controller = LiveVoiceConversationController.Instance;
        if (controller == null)
            controller = Object.FindAnyObjectByType<LiveVoiceConversationController>();

        // The warning is the only report; callers get null and must handle it.
        if (controller == null)
            Debug.LogWarning("VrmMenuView: LiveVoiceConversationController が見つかりません。");

        return controller;
    }

    internal void ApplyCustomTopicsFromUi()
    {
        // Returns while SyncAiSectionFromController is writing the field, so a programmatic fill
        // is never pushed back to the controller.
        if (_view._aiUiUpdating || _view._proactiveCustomTopicsField == null)
            return;
        LiveVoiceConversationController controller = LiveVoiceConversationController.Instance;
        if (controller == null)
            return;
        controller.SetProactiveCustomTopicsText(_view._proactiveCustomTopicsField.value);
    }

    internal void SyncAiSectionFromController()
    {
        LiveVoiceConversationController controller = LiveVoiceConversationController.Instance;
        if (controller == null)
            return;

        // The updating flag brackets the write; SetValueWithoutNotify also keeps the field from
        // raising a change event for this write.
        _view._aiUiUpdating = true;

        if (_view._proactiveCustomTopicsField != null)
            _view._proactiveCustomTopicsField.SetValueWithoutNotify(controller.ProactiveCustomTopicsText ?? string.Empty);

        _view._aiUiUpdating = false;
        RefreshHeaderSituationModeBadge(SituationModeStore.Load());
    }

    /// <summary>
    /// Setup runs before the draft is loaded, so the binder is wired; CommitTalkModeDraft is the
    /// matching step that applies the draft.
    /// </summary>
    public void BeginTalkModeDraft()
    {
        EnsureCharacterTalkSectionWired();
        _view._talkModeBinder?.LoadDraftFromStores();
    }

    public void CommitTalkModeDraft()
    {
        _view._talkModeBinder?.CommitIfNeeded();
    }

    public void RefreshAiSectionFromController()
    {
        SyncAiSectionFromController();
        _view._characterMenuController?.RefreshTalkTopicsGrid();
    }

    internal void WireGeminiLiveStatusEvents()
    {
        if (_view._geminiLiveStatusEventsWired)
            return;

        LiveVoiceConversationController controller = LiveVoiceConversationController.Instance;
        if (controller == null)
            return;

        // Removing before adding ensures a single subscription per handler even if this panel was
        // already attached to the controller.
        controller.OnGeminiLiveConnectionStatusChanged -= HandleGeminiLiveConnectionStatusChanged;
        controller.OnGeminiLiveConnectionStatusChanged += HandleGeminiLiveConnectionStatusChanged;
        controller.OnGeminiLiveModelNameChanged -= HandleGeminiLiveModelNameChanged;
        controller.OnGeminiLiveModelNameChanged += HandleGeminiLiveModelNameChanged;
        // The flag is set only after a controller was found, so a call made before the controller
        // exists will try again later.
        _view._geminiLiveStatusEventsWired = true;

        // The labels are filled from the current state because events raised before wiring are
        // missed. In any other state the labels keep their current text.
        if (controller.IsSessionReady && controller.GeminiSession != null)
        {
            SetGeminiLiveModelName(controller.GeminiSession.ModelName);
            SetGeminiLiveConnectionStatus("OK");
        }
        else if (controller.IsReconnecting)
        {
            SetGeminiLiveConnectionStatus("再接続中...");
        }
    }

    internal void UnwireGeminiLiveStatusEvents()
    {
        if (!_view._geminiLiveStatusEventsWired)
            return;

        LiveVoiceConversationController controller = LiveVoiceConversationController.Instance;
        if (controller != null)
        {
            controller.OnGeminiLiveConnectionStatusChanged -= HandleGeminiLiveConnectionStatusChanged;
            controller.OnGeminiLiveModelNameChanged -= HandleGeminiLiveModelNameChanged;
        }

        // The flag is cleared even when no controller is found, so the next
        // WireGeminiLiveStatusEvents subscribes again.
        _view._geminiLiveStatusEventsWired = false;
    }

    internal void HandleGeminiLiveConnectionStatusChanged(string status)
    {
        SetGeminiLiveConnectionStatus(status);
    }

    internal void HandleGeminiLiveModelNameChanged(string modelName)
    {
        SetGeminiLiveModelName(modelName);
    }

    internal void SetGeminiLiveModelName(string modelName)
    {
        if (_view._geminiLiveModelLabel == null)
            return;

        // An empty or null name is shown as "-", so the label reads "モデル: models/-".
        string value = string.IsNullOrEmpty(modelName) ? "-" : modelName;
        _view._geminiLiveModelLabel.text = "モデル: models/" + value;
    }

    internal void SetGeminiLiveConnectionStatus(string status)
    {
        VrmMenuView.SetConnectionStatusValue(
            _view._geminiLiveStatusLabel,
            status,
            ResolveGeminiLiveStatusBadge(status),
            "gemini-status");
    }

    /// <summary>
    /// Maps the Live status text to a badge color. For example, "再接続中..." gives Warn and "未接続"
    /// gives None; any text not listed counts as Error.
    /// </summary>
    private static ConnectionStatusBadge ResolveGeminiLiveStatusBadge(string status)
    {
        if (status == "OK")
            return ConnectionStatusBadge.Ok;
        if (status == "APIキー未設定" || status == "認証失敗")
            return ConnectionStatusBadge.Error;
        if (status == "接続中..." || status == "セットアップ中..." || status == "再接続中...")
            return ConnectionStatusBadge.Warn;
        if (status == "未接続")
            return ConnectionStatusBadge.None;
        return ConnectionStatusBadge.Error;
    }

    /// <summary>
    /// Does the same for REST status text, with "待機中" and "未使用" as Idle; unknown text again maps to
    /// Error.
    /// </summary>
    private static ConnectionStatusBadge ResolveGeminiRestStatusBadge(string status)
    {
        if (status == "OK")
            return ConnectionStatusBadge.Ok;
        if (status == "待機中" || status == "未使用")
            return ConnectionStatusBadge.Idle;
        if (status == "接続中..." || status == "抽出中..." || status == "生成中..." || status == "レート制限"
            || status == "再試行待機")
            return ConnectionStatusBadge.Warn;
        return ConnectionStatusBadge.Error;
    }

    /// <summary>
    /// Public entry that runs the same setup; only the binder wiring repeats on later calls.
    /// </summary>
    public void EnsureCharacterTalkSectionWired()
    {
        SetupAiSection();
    }

    public void SyncAiSectionFromControllerPublic() => SyncAiSectionFromController();
}
