/*
 * Drives one shared modal on VrmMenuView for model terms, yes/no confirms, three-choice prompts,
 * the memory list and plain errors, plus separate API-key and AivisSpeech overlays. Each Show
 * method builds the UI if needed and returns quietly when key elements are missing. It then resets
 * the view's mode flags and pending callbacks, fills the title, body, thumbnail, link and buttons,
 * and shows the overlay. The button handlers, wired once by EnsureModalDialogWired, read those
 * flags to choose between raising view events and running stored callbacks; HideModal clears them.
 * Memory rows delete entries through CompanionMemoryManager and rebuild the list.
 */
using System;
using System.Collections.Generic;
using Pixiv.VroidSdk.Api.DataModel;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>モーダル・記憶・設定系ダイアログの生成（VrmMenuView から分離）。</summary>
internal sealed class VrmMenuDialogs
{
    /// <summary>
    /// All UI elements, mode flags and pending callbacks live on the view; this class reads and
    /// writes those fields directly and keeps no state of its own.
    /// </summary>
    private readonly VrmMenuView _view;

    public VrmMenuDialogs(VrmMenuView view)
    {
        _view = view;
    }

    /// <summary>About ウィンドウを表示する。</summary>
    public void ShowAboutDialog()
    {
        // Builds the UI first so that the root element can exist; if the document or its root is
        // still missing, nothing is shown.
        _view.EnsureUiBuilt();
        if (_view._uiDocument?.rootVisualElement == null)
        {
            return;
        }

        DesktopAboutDialog.Show(_view._uiDocument.rootVisualElement);
    }

    /// <summary>
    /// With confirmLoadMode true, the confirm button reads as an agreement, cancel is visible, and
    /// a confirm click raises the view's confirmed event. With false, only a close button is shown.
    /// A null model blanks the name, body and link and hides the thumbnail.
    /// </summary>
    public void ShowConditionsModal(CharacterModel model, bool confirmLoadMode)
    {
        _view.EnsureUiBuilt();
        if (_view._modalOverlay == null || _view._modalBody == null)
        {
            return;
        }

        // Every Show method sets all three flags and all three pending actions, so a callback left
        // over from an earlier dialog can never be run by this dialog's buttons.
        _view._modalConfirmLoadMode = confirmLoadMode;
        _view._modalGenericConfirmMode = false;
        _view._modalThreeOptionMode = false;
        _view._pendingModalConfirmAction = null;
        _view._pendingModalSecondaryAction = null;
        _view._pendingModalCancelAction = null;
        _view._modalTitle.text = "モデルデータ利用条件";
        if (_view._modalModelName != null)
        {
            _view._modalModelName.text = model != null ? VroidHubModelDisplay.Format(model) : string.Empty;
            VrmMenuView.SetDisplay(_view._modalModelName, model != null);
        }

        BindModalThumbnail(model);
        _view._modalBody.text = model != null ? VroidHubModelConditions.BuildModalText(model) : string.Empty;
        // The memory list shares this modal, so it is emptied and hidden here to keep rows from a
        // previous memory view from showing under the terms text.
        ClearModalMemoryList();
        _view._modalHubUrl = model != null ? VroidHubCreditInfo.BuildHubUrl(model) : string.Empty;
        if (_view._modalHubLink != null)
        {
            _view._modalHubLink.text = string.IsNullOrEmpty(_view._modalHubUrl)
                ? string.Empty
                : $"VRoid Hub: {_view._modalHubUrl}";
            // The link line is shown only when BuildHubUrl returned a non-empty URL.
            VrmMenuView.SetDisplay(_view._modalHubLink, !string.IsNullOrEmpty(_view._modalHubUrl));
        }

        if (_view._modalConfirmButton != null)
        {
            _view._modalConfirmButton.text = confirmLoadMode ? "同意して使用" : "閉じる";
        }

        VrmMenuView.SetDisplay(_view._modalSecondaryButton, false);
        VrmMenuView.SetDisplay(_view._modalCancelButton, confirmLoadMode);
        VrmMenuView.SetDisplay(_view._modalOverlay, true);
        // The layout hook is registered only on the first call. The extra scheduled call sizes the
        // thumbnail on a later panel update, once the new content has been laid out and
        // resolvedStyle widths are available.
        EnsureModalLayoutHook();
        _view._modalPanel?.schedule.Execute(UpdateModalThumbnailLayout);
    }

    /// <summary>
    /// Closes the shared modal without running any stored callback and clears every pending action.
    /// Button handlers must therefore copy the action they need before calling this.
    /// </summary>
    public void HideModal()
    {
        if (_view._modalOverlay != null)
        {
            VrmMenuView.SetDisplay(_view._modalOverlay, false);
        }

        _view._modalConfirmLoadMode = false;
        _view._modalGenericConfirmMode = false;
        _view._modalThreeOptionMode = false;
        _view._pendingModalConfirmAction = null;
        _view._pendingModalSecondaryAction = null;
        _view._pendingModalCancelAction = null;
        VrmMenuView.SetDisplay(_view._modalSecondaryButton, false);
        ClearModalMemoryList();
    }

    /// <summary>同じ汎用モーダルで確認 / キャンセルを表示する。</summary>
    public void ShowConfirmDialog(
        string title,
        string message,
        string confirmButtonText,
        Action onConfirm)
    {
        _view.EnsureUiBuilt();
        if (_view._modalOverlay == null || _view._modalBody == null)
        {
            return;
        }

        // Generic confirm mode: a confirm click hides the modal and then runs onConfirm, and a
        // cancel click only hides it, so this dialog has no cancel callback.
        _view._modalConfirmLoadMode = false;
        _view._modalGenericConfirmMode = true;
        _view._modalThreeOptionMode = false;
        _view._pendingModalConfirmAction = onConfirm;
        _view._pendingModalSecondaryAction = null;
        _view._pendingModalCancelAction = null;
        _view._modalTitle.text = title ?? string.Empty;
        if (_view._modalModelName != null)
        {
            _view._modalModelName.text = string.Empty;
            VrmMenuView.SetDisplay(_view._modalModelName, false);
        }

        BindModalThumbnail(null);
        // A null or whitespace-only message gives an empty body; any other message is trimmed, so
        // "  Delete?\n" shows as "Delete?".
        _view._modalBody.text = string.IsNullOrWhiteSpace(message) ? string.Empty : message.Trim();
        ClearModalMemoryList();
        if (_view._modalHubLink != null)
        {
            _view._modalHubLink.text = string.Empty;
            VrmMenuView.SetDisplay(_view._modalHubLink, false);
        }

        if (_view._modalConfirmButton != null)
        {
            // A blank confirm label falls back to "OK". The cancel label is set explicitly because
            // ShowThreeOptionDialog may have left custom text on that button.
            _view._modalConfirmButton.text = string.IsNullOrWhiteSpace(confirmButtonText)
                ? "OK"
                : confirmButtonText;
        }

        if (_view._modalCancelButton != null)
        {
            _view._modalCancelButton.text = "キャンセル";
        }

        VrmMenuView.SetDisplay(_view._modalSecondaryButton, false);
        VrmMenuView.SetDisplay(_view._modalCancelButton, true);
        VrmMenuView.SetDisplay(_view._modalOverlay, true);
        EnsureModalLayoutHook();
    }

    public void ShowThreeOptionDialog(
        string title,
        string message,
        string primaryText,
        Action onPrimary,
        string secondaryText,
        Action onSecondary,
        string cancelText,
        Action onCancel)
    {
        _view.EnsureUiBuilt();
        if (_view._modalOverlay == null || _view._modalBody == null)
        {
            return;
        }

        // Both flags are set. The cancel handler checks the three-option flag first, so onCancel
        // runs, and the secondary button acts only while that flag is set.
        _view._modalConfirmLoadMode = false;
        _view._modalGenericConfirmMode = true;
        _view._modalThreeOptionMode = true;
        _view._pendingModalConfirmAction = onPrimary;
        _view._pendingModalSecondaryAction = onSecondary;
        _view._pendingModalCancelAction = onCancel;
        _view._modalTitle.text = title ?? string.Empty;
        if (_view._modalModelName != null)
        {
            _view._modalModelName.text = string.Empty;
            VrmMenuView.SetDisplay(_view._modalModelName, false);
        }

        BindModalThumbnail(null);
        _view._modalBody.text = string.IsNullOrWhiteSpace(message) ? string.Empty : message.Trim();
        ClearModalMemoryList();
        if (_view._modalHubLink != null)
        {
            _view._modalHubLink.text = string.Empty;
            VrmMenuView.SetDisplay(_view._modalHubLink, false);
        }

        if (_view._modalConfirmButton != null)
        {
            _view._modalConfirmButton.text = string.IsNullOrWhiteSpace(primaryText) ? "OK" : primaryText;
        }

        if (_view._modalSecondaryButton != null)
        {
            // Each blank label falls back to its own default text; the callbacks themselves may be
            // null and are then skipped on click.
            _view._modalSecondaryButton.text = string.IsNullOrWhiteSpace(secondaryText) ? "後で" : secondaryText;
        }

        if (_view._modalCancelButton != null)
        {
            _view._modalCancelButton.text = string.IsNullOrWhiteSpace(cancelText) ? "キャンセル" : cancelText;
        }

        VrmMenuView.SetDisplay(_view._modalSecondaryButton, true);
        VrmMenuView.SetDisplay(_view._modalCancelButton, true);
        VrmMenuView.SetDisplay(_view._modalOverlay, true);
        EnsureModalLayoutHook();
    }

    /// <summary>記憶の整理で発生したエラー内容を表示する。</summary>
    public void ShowMemoryExtractionErrorDialog(string message)
    {
        ShowSimpleErrorDialog("記憶の整理", message);
    }

    /// <summary>AIが覚えている記憶を一覧表示する。</summary>
    public void ShowMemoryViewDialog(CompanionMemoryManager manager)
    {
        _view.EnsureUiBuilt();
        if (_view._modalOverlay == null || _view._modalBody == null)
        {
            return;
        }

        // A null manager turns this call into the simple error dialog instead of an empty memory
        // view.
        if (manager == null)
        {
            ShowSimpleErrorDialog("記憶", "記憶を読み込めませんでした。");
            return;
        }

        _view._modalConfirmLoadMode = false;
        _view._modalGenericConfirmMode = false;
        _view._modalThreeOptionMode = false;
        _view._pendingModalConfirmAction = null;
        _view._pendingModalSecondaryAction = null;
        _view._pendingModalCancelAction = null;
        _view._modalTitle.text = "記憶";
        if (_view._modalModelName != null)
        {
            _view._modalModelName.text = string.Empty;
            VrmMenuView.SetDisplay(_view._modalModelName, false);
        }

        BindModalThumbnail(null);
        if (_view._modalHubLink != null)
        {
            _view._modalHubLink.text = string.Empty;
            VrmMenuView.SetDisplay(_view._modalHubLink, false);
        }

        // The body text is not set here because RebuildModalMemoryList writes the extraction
        // summary into it.
        RebuildModalMemoryList(manager);

        if (_view._modalConfirmButton != null)
        {
            _view._modalConfirmButton.text = "閉じる";
        }

        VrmMenuView.SetDisplay(_view._modalSecondaryButton, false);
        VrmMenuView.SetDisplay(_view._modalCancelButton, false);
        VrmMenuView.SetDisplay(_view._modalOverlay, true);
        EnsureModalLayoutHook();
    }

    /// <summary>記憶一覧を生成・更新する。</summary>
    internal void RebuildModalMemoryList(CompanionMemoryManager manager)
    {
        // Reloads memory from the manager on every call, writes the summary into the body, then
        // adds a section label and one row per entry. Each row's delete callback calls this method
        // again after a successful removal, so the list always follows the stored memory. Clearing
        // first keeps a rebuild from appending duplicate rows.
        ClearModalMemoryList();
        if (manager == null || _view._modalBody == null)
        {
            return;
        }

        manager.LoadMemory();
        _view._modalBody.text = manager.GetLastExtractionSummaryText();
        VrmMenuView.SetDisplay(_view._modalBody, true);
        // Without a list element only the summary text is shown.
        if (_view._modalMemoryList == null)
        {
            return;
        }

        MemoryData memory = manager.CurrentMemory;
        // A null or empty profile or facts collection counts as absent. When both are absent, a
        // placeholder note is appended to the summary and the list stays hidden.
        bool hasProfile = memory?.profile != null && memory.profile.Count > 0;
        bool hasFacts = memory?.facts != null && memory.facts.Count > 0;
        if (!hasProfile && !hasFacts)
        {
            _view._modalBody.text = manager.GetLastExtractionSummaryText() +
                                    "\n\nまだ覚えていることはありません。\n会話を続けると、自動で整理・保存されます。";
            VrmMenuView.SetDisplay(_view._modalMemoryList, false);
            return;
        }

        VrmMenuView.SetDisplay(_view._modalMemoryList, true);

        if (hasProfile)
        {
            _view._modalMemoryList.Add(CreateMemorySectionLabel("【あなたについて】"));
            foreach (MemoryProfileEntry entry in memory.profile)
            {
                // Null entries and blank keys are skipped. For example, key " 名前 " with a null
                // value is shown as "名前：（未設定）", and the trimmed "名前" is the key passed to
                // TryRemoveProfileEntry.
                if (entry == null || string.IsNullOrWhiteSpace(entry.key))
                {
                    continue;
                }

                string key = entry.key.Trim();
                string value = entry.value?.Trim();
                string display = key + "：" + (string.IsNullOrEmpty(value) ? "（未設定）" : value);
                string keyCapture = key;
                _view._modalMemoryList.Add(CreateMemoryRow(display, () =>
                {
                    if (!manager.TryRemoveProfileEntry(keyCapture))
                    {
                        // A failed removal shows the error dialog, which replaces this modal's
                        // content and empties the memory list; a success raises the view's
                        // deletion event before the rebuild.
                        ShowPersonalitySaveErrorDialog("この項目の削除に失敗しました。");
                        return;
                    }

                    _view.RaisePersonalityMemoryItemDeleted();
                    RebuildModalMemoryList(manager);
                }));
            }
        }

        if (hasFacts)
        {
            _view._modalMemoryList.Add(CreateMemorySectionLabel("【覚えていること】"));
            // Non-blank facts are copied into a separate list before any rows are built, and the
            // rows are then made from that copy rather than from memory.facts.
            var factsSnapshot = new List<string>();
            foreach (string fact in memory.facts)
            {
                if (!string.IsNullOrWhiteSpace(fact))
                {
                    factsSnapshot.Add(fact);
                }
            }

            foreach (string fact in factsSnapshot)
            {
                string stored = fact.Trim();
                // The row shows the manager's formatted text but removes by the trimmed stored
                // string, so deletion does not depend on how the fact is displayed.
                string display = manager.FormatFactForUi(stored);
                string storedCapture = stored;
                _view._modalMemoryList.Add(CreateMemoryRow(display, () =>
                {
                    if (!manager.TryRemoveFact(storedCapture))
                    {
                        ShowPersonalitySaveErrorDialog("この項目の削除に失敗しました。");
                        return;
                    }

                    _view.RaisePersonalityMemoryItemDeleted();
                    RebuildModalMemoryList(manager);
                }));
            }
        }
    }

    private static Label CreateMemorySectionLabel(string text)
    {
        var label = new Label(text);
        label.AddToClassList("modal-memory-section-label");
        return label;
    }

    /// <summary>
    /// Builds one row from a text label and a "×" button, styled only through USS class names. Null
    /// text shows as empty, and a null onDelete makes the button do nothing.
    /// </summary>
    private static VisualElement CreateMemoryRow(string text, Action onDelete)
    {
        var row = new VisualElement();
        row.AddToClassList("modal-memory-row");

        var label = new Label(text ?? string.Empty);
        label.AddToClassList("modal-memory-row-text");
        row.Add(label);

        var deleteButton = new Button(() => onDelete?.Invoke()) { text = "×" };
        deleteButton.AddToClassList("modal-memory-delete-button");
        deleteButton.tooltip = "この記憶を削除";
        row.Add(deleteButton);

        return row;
    }

    /// <summary>
    /// Removes every child row and hides the list; it does nothing when the list element was never
    /// found.
    /// </summary>
    internal void ClearModalMemoryList()
    {
        if (_view._modalMemoryList == null)
        {
            return;
        }

        _view._modalMemoryList.Clear();
        VrmMenuView.SetDisplay(_view._modalMemoryList, false);
    }

    /// <summary>人格設定の保存失敗時などにモーダルでメッセージを表示する。</summary>
    public void ShowPersonalitySaveErrorDialog(string message)
    {
        ShowSimpleErrorDialog("人格設定", message);
    }

    public void ShowHubModelLoadErrorDialog(string message)
    {
        ShowSimpleErrorDialog("モデルの読み込み", message);
    }

    /// <summary>
    /// Shows only the close button, with no mode flags set, so a confirm click just hides the
    /// modal. A blank message falls back to a generic error sentence.
    /// </summary>
    internal void ShowSimpleErrorDialog(string title, string message)
    {
        _view.EnsureUiBuilt();
        if (_view._modalOverlay == null || _view._modalBody == null)
        {
            return;
        }

        _view._modalConfirmLoadMode = false;
        _view._modalGenericConfirmMode = false;
        _view._modalThreeOptionMode = false;
        _view._pendingModalConfirmAction = null;
        _view._pendingModalSecondaryAction = null;
        _view._pendingModalCancelAction = null;
        _view._modalTitle.text = title ?? string.Empty;
        if (_view._modalModelName != null)
        {
            _view._modalModelName.text = string.Empty;
            VrmMenuView.SetDisplay(_view._modalModelName, false);
        }

        BindModalThumbnail(null);
        _view._modalBody.text = string.IsNullOrWhiteSpace(message) ? "処理中にエラーが発生しました。" : message.Trim();
        ClearModalMemoryList();
        if (_view._modalHubLink != null)
        {
            _view._modalHubLink.text = string.Empty;
            VrmMenuView.SetDisplay(_view._modalHubLink, false);
        }

        if (_view._modalConfirmButton != null)
        {
            _view._modalConfirmButton.text = "閉じる";
        }

        VrmMenuView.SetDisplay(_view._modalSecondaryButton, false);
        VrmMenuView.SetDisplay(_view._modalCancelButton, false);
        VrmMenuView.SetDisplay(_view._modalOverlay, true);
        EnsureModalLayoutHook();
    }

    /// <summary>API キー入力ダイアログを表示する。</summary>
    public void ShowApiKeyDialog(string message, bool required)
    {
        // This uses its own overlay, separate from the shared modal. When required is true the
        // cancel button is hidden. The input is emptied without raising a change event and is
        // masked, the shell switches to the Settings tab, and the input then receives focus.
        _view.EnsureUiBuilt();
        if (_view._apiKeyModalOverlay == null || _view._apiKeyModalInput == null)
        {
            return;
        }

        _view._apiKeyModalRequired = required;
        if (_view._apiKeyModalMessageLabel != null)
        {
            _view._apiKeyModalMessageLabel.text = message ?? string.Empty;
        }

        _view._apiKeyModalInput.SetValueWithoutNotify(string.Empty);
        _view._apiKeyModalInput.isPasswordField = true;
        if (_view._apiKeyModalCancelButton != null)
        {
            VrmMenuView.SetDisplay(_view._apiKeyModalCancelButton, !required);
        }

        VrmMenuView.SetDisplay(_view._apiKeyModalOverlay, true);
        _view.Shell.SelectTab(MenuTab.Settings);
        _view._apiKeyModalInput.Focus();
    }

    public void HideApiKeyDialog()
    {
        if (_view._apiKeyModalOverlay != null)
        {
            VrmMenuView.SetDisplay(_view._apiKeyModalOverlay, false);
        }

        // Clearing the flag here means a later optional prompt does not inherit the required
        // state.
        _view._apiKeyModalRequired = false;
    }

    /// <summary>AivisSpeech 未インストール時の案内モーダルを表示する。</summary>
    public void ShowAivisNotInstalledDialog()
    {
        ShowAivisAlertDialog(
            "AivisSpeech がインストールされていません。\n\n" +
            "音声合成には AivisSpeech のインストールが必要です。",
            AivisAlertDialogKind.NotInstalled);
    }

    /// <summary>マイク利用不可時の案内モーダルを表示する。</summary>
    public void ShowMicrophonePermissionDialog()
    {
        _view.EnsureUiBuilt();
        _view.Shell.SelectTab(MenuTab.Settings);
        // CanOpenPrivacySettings chooses both the hint sentence and the confirm label; when it is
        // false the confirm click only closes the dialog.
        string settingsHint = MicrophonePermissionHelper.CanOpenPrivacySettings
            ? "「設定を開く」からマイクのプライバシー設定を開き、このアプリを許可してください。"
            : "OS の設定アプリからマイクのプライバシー設定を開き、このアプリを許可してください。";
        ShowConfirmDialog(
            "マイクの権限",
            "マイクへのアクセスが拒否されています。\n\n" +
            "音声会話にはマイクの許可が必要です。一度拒否すると OS は再度ダイアログを出さないことがあります。\n" +
            settingsHint +
            "\n\n許可後はこのアプリに戻ると自動で再試行します。",
            MicrophonePermissionHelper.CanOpenPrivacySettings ? "設定を開く" : "閉じる",
            () =>
            {
                // The flag is checked again when the callback runs, so the settings page is opened
                // only where the helper reports that it can be.
                if (MicrophonePermissionHelper.CanOpenPrivacySettings)
                {
                    MicrophonePermissionHelper.TryOpenPrivacySettings();
                }
            });
    }

    /// <summary>
    /// The stored kind decides what the primary button does. Its label always reads as opening the
    /// download page, but OnAivisAlertModalPrimaryClicked opens it only for NotInstalled.
    /// </summary>
    internal void ShowAivisAlertDialog(string message, AivisAlertDialogKind kind)
    {
        _view.EnsureUiBuilt();
        if (_view._aivisAlertModalOverlay == null)
        {
            return;
        }

        _view._aivisAlertDialogKind = kind;
        if (_view._aivisAlertModalMessageLabel != null)
        {
            _view._aivisAlertModalMessageLabel.text = message ?? string.Empty;
        }

        if (_view._aivisAlertModalPrimaryButton != null)
        {
            _view._aivisAlertModalPrimaryButton.text = "ダウンロードページを開く";
        }

        VrmMenuView.SetDisplay(_view._aivisAlertModalOverlay, true);
        _view.Shell.SelectTab(MenuTab.Settings);
    }

    public void HideAivisAlertDialog()
    {
        if (_view._aivisAlertModalOverlay != null)
        {
            VrmMenuView.SetDisplay(_view._aivisAlertModalOverlay, false);
        }

        // Resetting the kind to None means a later primary click with no alert kind set only hides
        // the overlay.
        _view._aivisAlertDialogKind = AivisAlertDialogKind.None;
    }

    /// <summary>
    /// The event is static, so the subscription outlives this instance until it is unwired. The
    /// flag blocks repeat wiring, and removing the handler before adding it keeps a second copy
    /// from being attached.
    /// </summary>
    internal void WireMemoryExtractionEvents()
    {
        if (_view._memoryExtractionEventsWired)
        {
            return;
        }

        CompanionMemoryManager.OnMemoryExtractionFailed -= HandleMemoryExtractionFailed;
        CompanionMemoryManager.OnMemoryExtractionFailed += HandleMemoryExtractionFailed;
        _view._memoryExtractionEventsWired = true;
    }

    internal void UnwireMemoryExtractionEvents()
    {
        if (!_view._memoryExtractionEventsWired)
        {
            return;
        }

        CompanionMemoryManager.OnMemoryExtractionFailed -= HandleMemoryExtractionFailed;
        _view._memoryExtractionEventsWired = false;
    }

    /// <summary>
    /// When the root element exists, the dialog is shown through the panel scheduler on a later
    /// update instead of inside the event raise. Otherwise it is called directly, and its
    /// EnsureUiBuilt call may build the UI.
    /// </summary>
    internal void HandleMemoryExtractionFailed(string message)
    {
        if (_view._uiDocument?.rootVisualElement != null)
        {
            _view._uiDocument.rootVisualElement.schedule.Execute(() =>
                ShowMemoryExtractionErrorDialog(message));
        }
        else
        {
            ShowMemoryExtractionErrorDialog(message);
        }
    }

    /// <summary>
    /// The overlay is hidden for every kind, and hiding resets the kind to None.
    /// </summary>
    internal void OnAivisAlertModalPrimaryClicked()
    {
        if (_view._aivisAlertDialogKind == AivisAlertDialogKind.NotInstalled)
        {
            AivisSpeechPlayer.TryOpenDownloadPage();
        }

        HideAivisAlertDialog();
    }

    /// <summary>
    /// Clears the old texture, then shows the thumbnail only for a non-null model. The URL stored
    /// in userData acts as a token: if model A's load finishes after model B was bound, userData
    /// holds B's URL and A's texture is dropped.
    /// </summary>
    internal void BindModalThumbnail(CharacterModel model)
    {
        if (_view._modalThumbnail == null)
        {
            return;
        }

        VrmMenuView.ClearHubThumbnail(_view._modalThumbnail);
        VrmMenuView.SetDisplay(_view._modalThumbnail, model != null);
        if (model == null)
        {
            return;
        }

        string url = VroidHubModelDisplay.GetThumbnailUrl(model);
        _view._modalThumbnail.userData = url;
        if (string.IsNullOrEmpty(url) || _view._thumbnailLoader == null)
        {
            return;
        }

        _view._thumbnailLoader.Load(url, texture =>
        {
            if (_view._modalThumbnail.userData as string != url)
            {
                return;
            }

            VrmMenuView.ApplyHubThumbnail(_view._modalThumbnail, texture);
            UpdateModalThumbnailLayout();
        });
    }

    /// <summary>
    /// Registers geometry-change callbacks on the panel, scroll view and app root so the thumbnail
    /// is resized whenever any of them changes size. The flag is set before registration, so
    /// elements that were null at that moment are never hooked later.
    /// </summary>
    internal void EnsureModalLayoutHook()
    {
        if (_view._modalLayoutHooked)
        {
            return;
        }

        _view._modalLayoutHooked = true;
        if (_view._modalPanel != null)
        {
            _view._modalPanel.RegisterCallback<GeometryChangedEvent>(_ => UpdateModalThumbnailLayout());
        }

        if (_view._modalScroll != null)
        {
            _view._modalScroll.RegisterCallback<GeometryChangedEvent>(_ => UpdateModalThumbnailLayout());
        }

        if (_view._appRoot != null)
        {
            _view._appRoot.RegisterCallback<GeometryChangedEvent>(_ => UpdateModalThumbnailLayout());
        }
    }

    /// <summary>
    /// Returns early while the overlay or the thumbnail is hidden, either by display none or by the
    /// "hidden" class.
    /// </summary>
    internal void UpdateModalThumbnailLayout()
    {
        if (_view._modalThumbnail == null || _view._modalOverlay == null)
        {
            return;
        }

        if (_view._modalOverlay.resolvedStyle.display == DisplayStyle.None)
        {
            return;
        }

        if (_view._modalThumbnail.ClassListContains("hidden") ||
            _view._modalThumbnail.resolvedStyle.display == DisplayStyle.None)
        {
            return;
        }

        float contentWidth = ResolveModalContentWidth();
        // The size is the smaller of content width and 28% of screen height, kept within 96 and
        // that maximum. For a 1000 px screen the maximum is 280; a 400 px content width gives 280,
        // and an 80 px width gives 96. A zero screen height is treated as 1080.
        float screenHeight = Screen.height > 0 ? Screen.height : 1080f;
        float maxSize = screenHeight * 0.28f;
        float size = Mathf.Min(contentWidth, maxSize);
        size = Mathf.Clamp(size, 96f, maxSize);

        _view._modalThumbnail.style.width = size;
        _view._modalThumbnail.style.height = size;
        _view._modalThumbnail.style.maxWidth = contentWidth;
        _view._modalThumbnail.style.minHeight = 96f;
        _view._modalThumbnail.style.maxHeight = size;
    }

    /// <summary>
    /// Falls back from content width to scroll width minus 16, and from scroll width to panel width
    /// minus 24 when the panel has a usable width. For example, an unresolved content and scroll
    /// with a 400 px panel gives 376 and then 360. A null panel gives 336 and then 320, and an
    /// unusable panel width gives 344. The result is never below 96.
    /// </summary>
    internal float ResolveModalContentWidth()
    {
        VisualElement content = _view._modalScrollContent ?? _view._modalThumbnail?.parent;
        float contentWidth = content?.resolvedStyle.width ?? 0f;
        if (float.IsNaN(contentWidth) || contentWidth <= 0f)
        {
            float scrollWidth = _view._modalScroll?.resolvedStyle.width ?? 0f;
            if (float.IsNaN(scrollWidth) || scrollWidth <= 0f)
            {
                float panelWidth = _view._modalPanel?.resolvedStyle.width ?? 360f;
                scrollWidth = float.IsNaN(panelWidth) || panelWidth <= 0f ? 360f : panelWidth - 24f;
            }

            contentWidth = scrollWidth - 16f;
        }

        return Mathf.Max(contentWidth, 96f);
    }

    /// <summary>
    /// The handlers are subscribed once. If neither the confirm nor the cancel button exists yet,
    /// nothing is marked as wired, so a later call can try again.
    /// </summary>
    internal void EnsureModalDialogWired()
    {
        if (_view._modalDialogWired)
        {
            return;
        }

        if (_view._modalConfirmButton == null && _view._modalCancelButton == null)
        {
            return;
        }

        _view._modalDialogWired = true;
        if (_view._modalConfirmButton != null)
        {
            _view._modalConfirmButton.clicked += () =>
            {
                // In load mode the confirmed event is raised before HideModal, so its handlers
                // still see the modal's flags as they were.
                if (_view._modalConfirmLoadMode)
                {
                    _view.RaiseModalConfirmed();
                    _view.Dialogs.HideModal();
                    return;
                }

                if (_view._modalGenericConfirmMode)
                {
                    // The callback is copied first because HideModal clears the pending action;
                    // the modal is then closed before the callback runs, so the callback may open
                    // another dialog.
                    Action onConfirm = _view._pendingModalConfirmAction;
                    _view.Dialogs.HideModal();
                    onConfirm?.Invoke();
                    return;
                }

                _view.Dialogs.HideModal();
            };
        }

        if (_view._modalSecondaryButton != null)
        {
            _view._modalSecondaryButton.clicked += () =>
            {
                // Outside three-option mode a click on the secondary button has no effect.
                if (!_view._modalThreeOptionMode)
                {
                    return;
                }

                Action onSecondary = _view._pendingModalSecondaryAction;
                _view.Dialogs.HideModal();
                onSecondary?.Invoke();
            };
        }

        if (_view._modalCancelButton != null)
        {
            _view._modalCancelButton.clicked += () =>
            {
                // Three-option mode is checked first because it also sets the generic flag, and
                // only this branch runs the stored cancel callback.
                if (_view._modalThreeOptionMode)
                {
                    Action onCancel = _view._pendingModalCancelAction;
                    _view.Dialogs.HideModal();
                    onCancel?.Invoke();
                    return;
                }

                if (_view._modalGenericConfirmMode)
                {
                    _view.Dialogs.HideModal();
                    return;
                }

                // In terms mode, and in any state with no mode flag set, cancel raises the view's
                // cancelled event and does not call HideModal itself.
                _view.RaiseModalCancelled();
            };
        }
    }
}
