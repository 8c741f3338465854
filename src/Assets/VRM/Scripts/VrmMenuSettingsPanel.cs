/*
 * Drives the settings tab of the menu. It reads microphone level, mute and calibration state from
 * the live voice controller, Aivis connection state from the speech player, and speech volume from
 * the volume control, then writes them into UI Toolkit elements and flags held on the shared
 * VrmMenuView. Wiring methods subscribe button, focus and controller events once each, guarded by
 * boolean fields on the view, and the unwire methods and Dispose undo those subscriptions and stop
 * the polling coroutines. Two coroutines run on the view: one re-evaluates the microphone status
 * label on an interval, and the other launches an asynchronous Aivis probe each tick, which can
 * trigger a throttled speaker-list refresh. Most methods return early while their target elements
 * are null, so the public entry points call EnsureUiBuilt first.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// 設定タブ・マイク/Aivis 接続表示・Mute インジケーター・外部リンク・API キー / 音声調整ダイアログの UI 構築を担当する。
/// 状態は <see cref="VrmMenuView"/> フィールド、イベントはパブリック API でブリッジする。
/// </summary>
internal sealed class VrmMenuSettingsPanel
{
    /// <summary>
    /// The view owns every UI element and state flag; this panel keeps no state of its own and
    /// reads and writes everything through this reference.
    /// </summary>
    private readonly VrmMenuView _view;

    public VrmMenuSettingsPanel(VrmMenuView view)
    {
        _view = view;
    }

    /// <summary>
    /// Updates the level bar and the threshold peak-hold marker, but only while the UI is built,
    /// the menu is visible, the Settings tab is active and the fill element exists, so calling it
    /// often costs little while hidden. Without a controller the bar shows zero and unmuted.
    /// </summary>
    internal void RefreshMicLevelMeterIfNeeded()
    {
        if (!_view._uiBuilt || !_view._menuVisible || _view._activeTab != MenuTab.Settings || _view._micLevelFill == null)
        {
            return;
        }

        var level = 0f;
        var thresholdPeakHold = 0f;
        var muted = false;
        var controller = LiveVoiceConversationController.Instance;
        if (controller != null)
        {
            // Asks the controller to recompute its meter values before they are read, so the level
            // and peak hold below reflect the latest samples.
            controller.RefreshMicrophoneMeterDisplay();
            level = controller.MicrophoneMeterLevel;
            thresholdPeakHold = controller.MicrophonePeakHoldMeterLevel;
            muted = controller.IsMicrophoneMutedByUser;
        }

        // The level is clamped to 0..1 and turned into a percentage width: 0.37 becomes 37%, and
        // 1.4 becomes 100%.
        _view._micLevelFill.style.width = new StyleLength(new Length(Mathf.Clamp01(level) * 100f, LengthUnit.Percent));
        _view._micLevelFill.EnableInClassList("mic-level-fill-muted", muted);

        if (_view._micLevelThresholdMarker != null)
        {
            // A peak hold at or below 0.001 hides the marker, so a zero value does not leave a
            // marker pinned to the left edge.
            var showMarker = thresholdPeakHold > 0.001f;
            _view._micLevelThresholdMarker.style.display = showMarker ? DisplayStyle.Flex : DisplayStyle.None;
            if (showMarker)
            {
                // The marker's left offset uses the same clamp-to-percent mapping as the fill, so
                // the marker and the bar share one scale.
                _view._micLevelThresholdMarker.style.left = new StyleLength(new Length(Mathf.Clamp01(thresholdPeakHold) * 100f, LengthUnit.Percent));
            }
        }

        SyncMicSensitivityCalibrateButtonState(controller);
    }

    /// <summary>
    /// Handles the controller's calibration status event. It updates the button label using the
    /// reported phase, shows an error dialog on the Failed phase, and redraws the meter.
    /// </summary>
    internal void HandleMicEchoCalibrationStatusChanged(LiveVoiceConversationController.MicEchoCalibrationStatus status)
    {
        SyncMicSensitivityCalibrateButtonState(
            ResolveLiveVoiceController(),
            status.Phase);

        if (status.Phase == LiveVoiceConversationController.MicEchoCalibrationUiPhase.Failed)
        {
            ShowMicCalibrationErrorDialog(status.Message);
        }

        RefreshMicLevelMeterIfNeeded();
    }

    /// <summary>
    /// The label reads as in progress when the controller reports a running calibration or, failing
    /// that, when the optional phase is SilentMeasure or EchoMeasure. The phase lets an event
    /// update the label even before the controller flag says so. The button stays enabled in both
    /// states.
    /// </summary>
    internal void SyncMicSensitivityCalibrateButtonState(
        LiveVoiceConversationController controller,
        LiveVoiceConversationController.MicEchoCalibrationUiPhase? phase = null)
    {
        if (_view._micSensitivityCalibrateButton == null)
        {
            return;
        }

        var inProgress = controller != null && controller.IsMicSensitivityCalibrationInProgress;
        // The phase is consulted only when the controller reports no calibration: a controller
        // flag of false plus phase EchoMeasure still yields true.
        if (!inProgress && phase.HasValue)
        {
            inProgress = phase.Value == LiveVoiceConversationController.MicEchoCalibrationUiPhase.SilentMeasure
                         || phase.Value == LiveVoiceConversationController.MicEchoCalibrationUiPhase.EchoMeasure;
        }

        _view._micSensitivityCalibrateButton.text = inProgress ? "マイク感度を調整中..." : "マイク感度を調整";
        _view._micSensitivityCalibrateButton.SetEnabled(true);
    }

    /// <summary>
    /// Subscribes the calibration handler to the current controller once. If the resolved
    /// controller changed, the handler is first removed from the previous one, so a replaced
    /// controller no longer reaches this panel.
    /// </summary>
    internal void EnsureMicCalibrationEventsWired()
    {
        var controller = ResolveLiveVoiceController();
        if (controller == null)
        {
            return;
        }

        if (_view._micCalibrationEventsController != null && _view._micCalibrationEventsController != controller)
        {
            _view._micCalibrationEventsController.OnMicEchoCalibrationStatusChanged -= HandleMicEchoCalibrationStatusChanged;
            _view._micCalibrationControllerEventsWired = false;
        }

        if (_view._micCalibrationControllerEventsWired && _view._micCalibrationEventsController == controller)
        {
            return;
        }

        // Removing before adding keeps a single subscription even if the wired flag was reset
        // while the handler was still attached.
        controller.OnMicEchoCalibrationStatusChanged -= HandleMicEchoCalibrationStatusChanged;
        controller.OnMicEchoCalibrationStatusChanged += HandleMicEchoCalibrationStatusChanged;
        _view._micCalibrationEventsController = controller;
        _view._micCalibrationControllerEventsWired = true;
    }

    /// <summary>
    /// Prefers the static instance and falls back to a scene search that includes inactive objects,
    /// so a disabled controller can still be found; the result can be null.
    /// </summary>
    private static LiveVoiceConversationController ResolveLiveVoiceController()
    {
        if (LiveVoiceConversationController.Instance != null)
        {
            return LiveVoiceConversationController.Instance;
        }

        return UnityEngine.Object.FindAnyObjectByType<LiveVoiceConversationController>(FindObjectsInactive.Include);
    }

    /// <summary>
    /// Logs the message and shows it, replacing a null or blank message with a generic failure
    /// text. It builds the UI and wires dialogs and the settings section first. When a root exists,
    /// display is deferred to the root's scheduler so the dialog opens after the current event is
    /// processed.
    /// </summary>
    public void ShowMicCalibrationErrorDialog(string message)
    {
        var text = string.IsNullOrWhiteSpace(message)
            ? "マイク感度調整に失敗しました。"
            : message.Trim();
        Debug.LogWarning($"VrmMenuView: マイク感度調整 — {text}");
        _view.EnsureUiBuilt();
        _view.Dialogs.EnsureModalDialogWired();
        EnsureSettingsSectionWired();

        if (_view._uiDocument?.rootVisualElement != null)
        {
            _view._uiDocument.rootVisualElement.schedule.Execute(() => ShowMicCalibrationErrorDialogInternal(text));
        }
        else
        {
            ShowMicCalibrationErrorDialogInternal(text);
        }
    }

    /// <summary>
    /// Shows the simple error dialog first. If the shared modal overlay is not displayed
    /// afterwards, the Aivis alert overlay is reused as a fallback, with a single close button and
    /// no alert kind.
    /// </summary>
    internal void ShowMicCalibrationErrorDialogInternal(string message)
    {
        _view.Dialogs.ShowSimpleErrorDialog("マイク感度調整", message);
        // resolvedStyle holds the computed display, so this check tells whether the simple dialog
        // actually became visible.
        if (_view._modalOverlay != null && _view._modalOverlay.resolvedStyle.display != DisplayStyle.None)
        {
            return;
        }

        if (_view._aivisAlertModalOverlay == null || _view._aivisAlertModalMessageLabel == null)
        {
            return;
        }

        _view._aivisAlertDialogKind = AivisAlertDialogKind.None;
        _view._aivisAlertModalMessageLabel.text = message;
        if (_view._aivisAlertModalPrimaryButton != null)
        {
            _view._aivisAlertModalPrimaryButton.text = "閉じる";
        }

        // The cancel button is hidden so only the close action remains.
        VrmMenuView.SetDisplay(_view._aivisAlertModalCancelButton, false);
        VrmMenuView.SetDisplay(_view._aivisAlertModalOverlay, true);
    }

    /// <summary>
    /// Public entry point: builds the UI if needed, wires the section once, then refreshes every
    /// part of it.
    /// </summary>
    public void RefreshSettingsSection()
    {
        _view.EnsureUiBuilt();
        EnsureSettingsSectionWired();
        RefreshSettingsSectionContents();
    }

    /// <summary>
    /// Refreshes the hint text, header layout, Aivis and mic labels, calibration button wiring and
    /// event subscription, button label, meter, then volume slider wiring and value. The wiring
    /// calls are guarded by flags or by comparing against the stored controller or player, so
    /// repeating them on each refresh picks up a newly found controller or player without
    /// duplicating handlers.
    /// </summary>
    internal void RefreshSettingsSectionContents()
    {
        ApplyGeminiApiKeyFieldHint();
        SettingsServiceHeaderLayout.Apply(_view._uiDocument != null ? _view._uiDocument.rootVisualElement : null);
        RefreshAivisStatusLabel();
        RefreshMicStatusLabel();
        WireMicCalibrationUi();
        EnsureMicCalibrationEventsWired();
        SyncMicSensitivityCalibrateButtonState(ResolveLiveVoiceController());
        RefreshMicLevelMeterIfNeeded();
        WireSpeechVolumeUi();
        RefreshSpeechVolumeSlider();
    }

    /// <summary>
    /// NoSpeakers counts as connected because the engine answers even when it reports no voices;
    /// this matters for reconnect detection in UpdateAivisRuntimeStatusAsync.
    /// </summary>
    private static bool IsAivisConnectedEnough(AivisSpeechPlayer.AivisConnectionStatus status)
    {
        return status.Kind == AivisSpeechPlayer.AivisConnectionKind.Connected
               || status.Kind == AivisSpeechPlayer.AivisConnectionKind.NoSpeakers;
    }

    /// <summary>
    /// Evaluates the capture object with MicrophoneStatusProbe and maps the result kind to a badge;
    /// with no controller, a null capture is passed to the probe.
    /// </summary>
    internal void RefreshMicStatusLabel()
    {
        if (_view._micStatusLabel == null)
        {
            return;
        }

        var capture = ResolveMicrophoneCapture();
        var result = MicrophoneStatusProbe.Evaluate(capture);
        var badge = ResolveMicrophoneStatusBadge(result.Kind);
        VrmMenuView.SetConnectionStatusValue(_view._micStatusLabel, result.DisplayText, badge, "mic-status");
    }

    private static MicrophonePcmCapture ResolveMicrophoneCapture()
    {
        return LiveVoiceConversationController.Instance != null
            ? LiveVoiceConversationController.Instance.MicrophoneCapture
            : null;
    }

    /// <summary>
    /// Any kind not listed maps to None.
    /// </summary>
    private static ConnectionStatusBadge ResolveMicrophoneStatusBadge(MicrophoneStatusKind kind)
    {
        switch (kind)
        {
            case MicrophoneStatusKind.Ok:
                return ConnectionStatusBadge.Ok;
            case MicrophoneStatusKind.Warn:
                return ConnectionStatusBadge.Warn;
            case MicrophoneStatusKind.Error:
                return ConnectionStatusBadge.Error;
            case MicrophoneStatusKind.Idle:
                return ConnectionStatusBadge.Idle;
            default:
                return ConnectionStatusBadge.None;
        }
    }

    internal void RefreshAivisStatusLabel()
    {
        if (_view._aivisStatusLabel == null)
        {
            return;
        }

        ResolveAivisCombinedStatus(out var statusText, out var badge);
        VrmMenuView.SetConnectionStatusValue(_view._aivisStatusLabel, statusText, badge, "aivis-status");
    }

    /// <summary>
    /// Derives the text and badge from the last stored status. A connected-enough status is checked
    /// first: NoSpeakers or a speaker count of zero or less gives the no-speakers OK text with
    /// Warn, and anything else gives OK. Otherwise a missing installation is reported as Error
    /// before the switch on Checking, NotRunning and Error.
    /// </summary>
    internal void ResolveAivisCombinedStatus(out string statusText, out ConnectionStatusBadge badge)
    {
        if (IsAivisConnectedEnough(_view._lastAivisStatus))
        {
            if (_view._lastAivisStatus.Kind == AivisSpeechPlayer.AivisConnectionKind.NoSpeakers
                || _view._lastAivisStatus.SpeakerCount <= 0)
            {
                statusText = "OK（話者なし）";
                badge = ConnectionStatusBadge.Warn;
            }
            else
            {
                statusText = "OK";
                badge = ConnectionStatusBadge.Ok;
            }

            return;
        }

        if (!AivisSpeechPlayer.IsApplicationInstalled())
        {
            statusText = "インストールされていません";
            badge = ConnectionStatusBadge.Error;
            return;
        }

        switch (_view._lastAivisStatus.Kind)
        {
            case AivisSpeechPlayer.AivisConnectionKind.Connected:
                statusText = _view._lastAivisStatus.SpeakerCount > 0 ? "OK" : "OK（話者なし）";
                badge = _view._lastAivisStatus.SpeakerCount > 0
                    ? ConnectionStatusBadge.Ok
                    : ConnectionStatusBadge.Warn;
                break;
            case AivisSpeechPlayer.AivisConnectionKind.NoSpeakers:
                statusText = "OK（話者なし）";
                badge = ConnectionStatusBadge.Warn;
                break;
            case AivisSpeechPlayer.AivisConnectionKind.Checking:
                statusText = "確認中...";
                badge = ConnectionStatusBadge.Warn;
                break;
            case AivisSpeechPlayer.AivisConnectionKind.NotRunning:
                statusText = "起動していません";
                badge = ConnectionStatusBadge.Error;
                break;
            case AivisSpeechPlayer.AivisConnectionKind.Error:
                statusText = "接続できません";
                badge = ConnectionStatusBadge.Error;
                break;
            default:
                // For any other kind, the status's own message is shown, or a dash when it is
                // empty.
                statusText = string.IsNullOrEmpty(_view._lastAivisStatus.Message)
                    ? "-"
                    : _view._lastAivisStatus.Message;
                badge = ConnectionStatusBadge.None;
                break;
        }
    }

    /// <summary>
    /// A null or empty message hides the label; any other text is shown.
    /// </summary>
    public void SetGeminiApiKeyStatusMessage(string message)
    {
        if (_view._geminiApiKeyStatusLabel == null)
        {
            return;
        }

        _view._geminiApiKeyStatusLabel.text = message ?? string.Empty;
        VrmMenuView.SetDisplay(_view._geminiApiKeyStatusLabel, !string.IsNullOrEmpty(message));
    }

    /// <summary>
    /// The key field holds a visible hint instead of a key. Masking is turned off, the hint is
    /// written without raising change events, and the flag is set so the focus and save handlers
    /// can tell the hint from a typed key.
    /// </summary>
    internal void ApplyGeminiApiKeyFieldHint()
    {
        if (_view._geminiApiKeyField == null)
        {
            return;
        }

        _view._geminiApiKeyField.isPasswordField = false;
        _view._geminiApiKeyField.SetValueWithoutNotify(GeminiApiKeyFieldHint.Format());
        _view._geminiApiKeyFieldShowingHint = true;
    }

    /// <summary>
    /// On the first focus while the hint shows, the field is cleared and masked so the user types
    /// into an empty password field. Focusing again while a key is typed changes nothing.
    /// </summary>
    internal void OnGeminiApiKeyFieldFocusIn(FocusInEvent evt)
    {
        if (_view._geminiApiKeyField == null || !_view._geminiApiKeyFieldShowingHint)
        {
            return;
        }

        _view._geminiApiKeyFieldShowingHint = false;
        _view._geminiApiKeyField.isPasswordField = true;
        _view._geminiApiKeyField.SetValueWithoutNotify(string.Empty);
    }

    /// <summary>
    /// On blur, an empty or whitespace value, or one that still looks like the hint, brings the
    /// hint back; a typed key stays in place, masked.
    /// </summary>
    internal void OnGeminiApiKeyFieldFocusOut(FocusOutEvent evt)
    {
        if (_view._geminiApiKeyField == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_view._geminiApiKeyField.value)
            || GeminiApiKeyFieldHint.LooksLikeHint(_view._geminiApiKeyField.value))
        {
            ApplyGeminiApiKeyFieldHint();
        }
    }

    /// <summary>
    /// Wires buttons, focus callbacks and alert dialog buttons once. The flag is set only after the
    /// save button is confirmed, so a call made before the UI exists does nothing and a later call
    /// can still wire. The other elements are optional and are skipped when missing.
    /// </summary>
    internal void EnsureSettingsSectionWired()
    {
        if (_view._settingsUiWired)
        {
            return;
        }

        if (_view._geminiApiKeySaveButton == null)
        {
            return;
        }

        // Setting the flag here keeps a second call from adding the click handlers again.
        _view._settingsUiWired = true;
        _view._geminiApiKeySaveButton.clicked += OnGeminiApiKeySaveButtonClicked;
        if (_view._geminiAiStudioOpenButton != null)
        {
            _view._geminiAiStudioOpenButton.clicked += OnGeminiAiStudioOpenClicked;
        }

        if (_view._apiKeyModalSaveButton != null)
        {
            _view._apiKeyModalSaveButton.clicked += OnApiKeyModalSaveClicked;
        }

        if (_view._apiKeyModalCancelButton != null)
        {
            _view._apiKeyModalCancelButton.clicked += _view.Dialogs.HideApiKeyDialog;
        }

        if (_view._geminiApiKeyField != null)
        {
            _view._geminiApiKeyField.RegisterCallback<FocusInEvent>(OnGeminiApiKeyFieldFocusIn);
            _view._geminiApiKeyField.RegisterCallback<FocusOutEvent>(OnGeminiApiKeyFieldFocusOut);
            // Applied right after the focus callbacks are registered, so the field starts in hint
            // mode.
            ApplyGeminiApiKeyFieldHint();
        }

        if (_view._apiKeyModalInput != null)
        {
            // The modal's key input is always masked, unlike the settings field, which is masked
            // only while editing.
            _view._apiKeyModalInput.isPasswordField = true;
        }

        if (_view._aivisAlertModalPrimaryButton != null)
        {
            _view._aivisAlertModalPrimaryButton.clicked += _view.Dialogs.OnAivisAlertModalPrimaryClicked;
        }

        if (_view._aivisAlertModalCancelButton != null)
        {
            _view._aivisAlertModalCancelButton.clicked += _view.Dialogs.HideAivisAlertDialog;
        }

        WireSpeechVolumeUi();
        RefreshSettingsSectionContents();
    }

    /// <summary>
    /// The slider range and change callback are set once. The volume-change subscription moves to
    /// whichever player the control resolves now, and the previous player is unsubscribed, so a
    /// replaced player keeps the slider in sync. With no player, the existing subscription is kept.
    /// </summary>
    internal void WireSpeechVolumeUi()
    {
        if (_view._speechVolumeSlider == null)
        {
            return;
        }

        if (!_view._speechVolumeUiWired)
        {
            _view._speechVolumeUiWired = true;
            _view._speechVolumeSlider.lowValue = AivisSpeechVolumeStore.MinVolumePercent;
            _view._speechVolumeSlider.highValue = AivisSpeechVolumeStore.MaxVolumePercent;
            _view._speechVolumeSlider.RegisterValueChangedCallback(OnSpeechVolumeSliderChanged);
        }

        var player = AivisSpeechVolumeControl.ResolvePlayer();
        if (player == null || player == _view._speechVolumeEventSource)
        {
            return;
        }

        if (_view._speechVolumeEventSource != null)
        {
            _view._speechVolumeEventSource.OnVolumePercentChanged -= HandleSpeechVolumePercentChanged;
        }

        _view._speechVolumeEventSource = player;
        _view._speechVolumeEventSource.OnVolumePercentChanged += HandleSpeechVolumePercentChanged;
    }

    /// <summary>
    /// Ignores changes made while RefreshSpeechVolumeSlider writes the slider. Otherwise it clamps
    /// the value, updates the number label, and asks the control to apply it, discarding both out
    /// results.
    /// </summary>
    internal void OnSpeechVolumeSliderChanged(ChangeEvent<int> evt)
    {
        if (_view._speechVolumeUiUpdating)
        {
            return;
        }

        var value = AivisSpeechVolumeStore.Clamp(evt.newValue);
        if (_view._speechVolumeValueLabel != null)
        {
            _view._speechVolumeValueLabel.text = value.ToString(CultureInfo.InvariantCulture);
        }

        AivisSpeechVolumeControl.TrySetVolumePercent(value, out _, out _);
    }

    internal void HandleSpeechVolumePercentChanged(int volumePercent)
    {
        RefreshSpeechVolumeSlider(volumePercent);
    }

    internal void RefreshSpeechVolumeSlider(int? volumePercent = null)
    {
        // A value pushed by the player's event is used directly; otherwise the current volume is
        // read. Either way, the result is clamped to the store's range.
        var value = volumePercent ?? AivisSpeechVolumeControl.GetVolumePercent();
        value = AivisSpeechVolumeStore.Clamp(value);

        // The updating flag brackets these writes so the change callback ignores them, alongside
        // SetValueWithoutNotify.
        _view._speechVolumeUiUpdating = true;
        if (_view._speechVolumeSlider != null)
        {
            _view._speechVolumeSlider.SetValueWithoutNotify(value);
        }

        if (_view._speechVolumeValueLabel != null)
        {
            _view._speechVolumeValueLabel.text = value.ToString(CultureInfo.InvariantCulture);
        }

        _view._speechVolumeUiUpdating = false;
    }

    internal void OnGeminiAiStudioOpenClicked()
    {
        VrmMenuShellController.OpenHubUrl("https://aistudio.google.com/welcome?hl=ja");
    }

    /// <summary>
    /// The trimmed field value is rejected while the hint shows or when it matches the hint, and
    /// the status label prompts for a key. Otherwise the view raises its save event with the key.
    /// </summary>
    internal void OnGeminiApiKeySaveButtonClicked()
    {
        var key = _view._geminiApiKeyField?.value?.Trim();
        if (_view._geminiApiKeyFieldShowingHint
            || GeminiApiKeyFieldHint.LooksLikeHint(key))
        {
            SetGeminiApiKeyStatusMessage("API キーを入力してください。");
            return;
        }

        _view.RaiseGeminiApiKeySaveClicked(key);
    }

    /// <summary>
    /// The modal input is trimmed. A null or empty result leaves the dialog open with nothing
    /// saved; otherwise the key is raised and the dialog is hidden.
    /// </summary>
    internal void OnApiKeyModalSaveClicked()
    {
        var key = _view._apiKeyModalInput?.value?.Trim();
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        _view.RaiseGeminiApiKeySaveClicked(key);
        _view.Dialogs.HideApiKeyDialog();
    }

    /// <summary>
    /// Initial setup: wires the section, hooks Gemini Live status events on the AI status panel,
    /// and refreshes both connection labels and the header layout.
    /// </summary>
    internal void SetupSettingsSection()
    {
        EnsureSettingsSectionWired();
        _view.AiStatusPanel.WireGeminiLiveStatusEvents();
        RefreshAivisStatusLabel();
        RefreshMicStatusLabel();
        SettingsServiceHeaderLayout.Apply(_view._uiDocument != null ? _view._uiDocument.rootVisualElement : null);
    }

    /// <summary>
    /// Any running poll coroutine is stopped first, so only one loop runs on the view.
    /// </summary>
    internal void StartMicStatusPolling()
    {
        if (_view._micStatusPollCoroutine != null)
        {
            _view.StopCoroutine(_view._micStatusPollCoroutine);
        }

        _view._micStatusPollCoroutine = _view.StartCoroutine(PollMicStatusCoroutine());
    }

    internal void StopMicStatusPolling()
    {
        if (_view._micStatusPollCoroutine == null)
        {
            return;
        }

        _view.StopCoroutine(_view._micStatusPollCoroutine);
        _view._micStatusPollCoroutine = null;
    }

    /// <summary>
    /// An endless loop that refreshes the mic label, then waits the view's interval. It ends only
    /// when the view stops the coroutine.
    /// </summary>
    internal IEnumerator PollMicStatusCoroutine()
    {
        while (true)
        {
            RefreshMicStatusLabel();
            yield return new WaitForSeconds(VrmMenuView.MicStatusPollIntervalSeconds);
        }
    }

    /// <summary>
    /// Restarts Aivis polling the same way as mic polling, stopping any earlier loop first.
    /// </summary>
    internal void StartAivisStatusPolling()
    {
        if (_view._aivisStatusPollCoroutine != null)
        {
            _view.StopCoroutine(_view._aivisStatusPollCoroutine);
        }

        _view._aivisStatusPollCoroutine = _view.StartCoroutine(PollAivisStatusCoroutine());
    }

    internal void StopAivisStatusPolling()
    {
        if (_view._aivisStatusPollCoroutine == null)
        {
            return;
        }

        _view.StopCoroutine(_view._aivisStatusPollCoroutine);
        _view._aivisStatusPollCoroutine = null;
    }

    /// <summary>
    /// Each probe is started without being awaited, so a slow probe never delays the timer; probes
    /// can overlap when one outlasts the interval.
    /// </summary>
    internal IEnumerator PollAivisStatusCoroutine()
    {
        while (true)
        {
            _ = UpdateAivisRuntimeStatusAsync();
            yield return new WaitForSeconds(VrmMenuView.AivisStatusPollIntervalSeconds);
        }
    }

    /// <summary>
    /// Resolves the Aivis player lazily through the voice panel and records an Error status when
    /// none exists. Otherwise it probes, stores and displays the result. When the engine is
    /// connected and either just became connected or has no speakers loaded, it requests a speaker
    /// refresh, forced on the transition.
    /// </summary>
    internal async Task UpdateAivisRuntimeStatusAsync(bool showChecking = false)
    {
        if (_view._aivisStatusLabel == null)
        {
            return;
        }

        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = _view.VoicePanelController.ResolveAivisPlayer();
        }

        if (_view._aivisPlayer == null)
        {
            ApplyAivisStatusLabel(new AivisSpeechPlayer.AivisConnectionStatus(
                AivisSpeechPlayer.AivisConnectionKind.Error,
                "Aivis Speech: プレイヤー未初期化",
                0));
            return;
        }

        // Captured before the probe so a change from not connected to connected can be detected:
        // NotRunning followed by Connected gives becameConnected true.
        var wasConnected = IsAivisConnectedEnough(_view._lastAivisStatus);
        var status = await _view._aivisPlayer.ProbeConnectionStatusAsync(showChecking);
        ApplyAivisStatusLabel(status);

        var isConnected = IsAivisConnectedEnough(status);
        var becameConnected = !wasConnected && isConnected;
        var speakersMissing = _view._aivisPlayer.Speakers.Count == 0;

        if (isConnected && (becameConnected || speakersMissing))
        {
            await TryRefreshAivisSpeakersAfterReconnectAsync(force: becameConnected);
        }
    }

    /// <summary>
    /// Refreshes the speaker list only when none are loaded and no refresh is in flight, and
    /// unforced calls are limited to one per 5 seconds of real time. After a successful refresh,
    /// the saved or default voice is applied again, but only once the view marks the selection as
    /// ready.
    /// </summary>
    internal async Task TryRefreshAivisSpeakersAfterReconnectAsync(bool force)
    {
        if (_view._aivisPlayer == null || _view._aivisSpeakersRefreshInFlight)
        {
            return;
        }

        if (_view._aivisPlayer.Speakers.Count > 0)
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        if (!force && now < _view._nextAivisSpeakersRefreshRealtime)
        {
            return;
        }

        _view._aivisSpeakersRefreshInFlight = true;
        // The next allowed time is set before the await, so a refresh at 12.0 s blocks unforced
        // ones until 17.0 s, even from overlapping polls.
        _view._nextAivisSpeakersRefreshRealtime = now + 5f;
        try
        {
            var success = await _view._aivisPlayer.RefreshSpeakersAsync();
            if (success && _view._aivisSelectionReady)
            {
                _view.VoicePanelController.ApplySavedOrDefaultAivisSelection();
            }
        }
        finally
        {
            // Cleared in finally so a throwing refresh does not block later attempts.
            _view._aivisSpeakersRefreshInFlight = false;
        }
    }

    /// <summary>
    /// Stores the status pushed by the player and redraws the label.
    /// </summary>
    internal void HandleAivisConnectionStatusChanged(AivisSpeechPlayer.AivisConnectionStatus status)
    {
        _view._lastAivisStatus = status;
        RefreshAivisStatusLabel();
    }

    /// <summary>
    /// A mute toggle updates the meter's muted style, the mic status text and the overlay.
    /// </summary>
    internal void HandleMicrophoneMuteChanged(bool muted)
    {
        RefreshMicLevelMeterIfNeeded();
        RefreshMicStatusLabel();
        SetMuteIndicatorVisible(muted);
    }

    /// <summary>
    /// Records the state first, so SyncMuteIndicatorFromControllerIfChanged can compare against it,
    /// then finds or creates the overlay if needed. Unmuting only hides the overlay. Muting
    /// reapplies its style, shows it, and moves it last among its siblings so it draws over them.
    /// </summary>
    internal void SetMuteIndicatorVisible(bool muted)
    {
        _view.EnsureUiBuilt();
        _view._muteIndicatorActive = muted;

        if (_view._muteOverlay == null)
        {
            EnsureMuteIndicatorElements();
        }

        if (!muted)
        {
            VrmMenuView.SetDisplay(_view._muteOverlay, false);
            return;
        }

        _view.ApplyMuteOverlayStyle();
        VrmMenuView.SetDisplay(_view._muteOverlay, true);
        _view._muteOverlay?.BringToFront();
    }

    /// <summary>
    /// Finds the app root by name, falling back to the document root, then finds the overlay by
    /// name or creates it with a label when the layout lacks one. The overlay ignores picking, so
    /// clicks pass through to the elements beneath it.
    /// </summary>
    internal void EnsureMuteIndicatorElements()
    {
        if (_view._appRoot == null && _view._uiDocument != null)
        {
            _view._appRoot = _view._uiDocument.rootVisualElement?.Q<VisualElement>("app-root")
                            ?? _view._uiDocument.rootVisualElement;
        }

        if (_view._appRoot == null)
        {
            return;
        }

        if (_view._muteOverlay == null)
        {
            _view._muteOverlay = _view._appRoot.Q<VisualElement>("mute-overlay");
        }

        if (_view._muteOverlay == null)
        {
            _view._muteOverlay = new VisualElement { name = "mute-overlay" };
            _view._muteOverlay.AddToClassList("mute-overlay");
            _view._muteOverlay.AddToClassList("hidden");

            _view._muteOverlayText = new Label("Mute") { name = "mute-overlay-text" };
            _view._muteOverlayText.AddToClassList("mute-overlay-text");
            _view._muteOverlay.Add(_view._muteOverlayText);
            _view._appRoot.Add(_view._muteOverlay);
        }

        if (_view._muteOverlayText == null)
        {
            // For an overlay taken from the layout, the label is looked up by name and then by
            // class.
            _view._muteOverlayText = _view._muteOverlay.Q<Label>("mute-overlay-text")
                                   ?? _view._muteOverlay.Q<Label>(className: "mute-overlay-text");
        }

        if (_view._muteOverlay != null)
        {
            _view._muteOverlay.pickingMode = PickingMode.Ignore;
        }
    }

    /// <summary>
    /// Skips the overlay update when the cached state already matches the controller.
    /// </summary>
    internal void SyncMuteIndicatorFromControllerIfChanged()
    {
        var muted = IsMicrophoneCurrentlyMuted();
        if (muted == _view._muteIndicatorActive)
        {
            return;
        }

        SetMuteIndicatorVisible(muted);
    }

    /// <summary>
    /// Returns false when no controller exists.
    /// </summary>
    private static bool IsMicrophoneCurrentlyMuted()
    {
        return LiveVoiceConversationController.Instance != null
               && LiveVoiceConversationController.Instance.IsMicrophoneMutedByUser;
    }

    internal void SyncMuteIndicatorFromController()
    {
        SetMuteIndicatorVisible(IsMicrophoneCurrentlyMuted());
    }

    internal void ApplyAivisStatusLabel(AivisSpeechPlayer.AivisConnectionStatus status)
    {
        _view._lastAivisStatus = status;
        RefreshAivisStatusLabel();
    }

    internal void WireMicrophoneMuteEvents()
    {
        EnsureMicrophoneMuteEventsWired();
    }

    /// <summary>
    /// Subscribes to mute changes once, searching inactive objects too. It returns before setting
    /// the flag when no controller is found, so a later call can retry. After wiring, it syncs the
    /// overlay to the current mute state.
    /// </summary>
    internal void EnsureMicrophoneMuteEventsWired()
    {
        var controller = LiveVoiceConversationController.Instance
                         ?? UnityEngine.Object.FindAnyObjectByType<LiveVoiceConversationController>(FindObjectsInactive.Include);
        if (controller == null)
        {
            return;
        }

        if (_view._microphoneMuteEventsWired)
        {
            return;
        }

        controller.OnMicrophoneMuteChanged -= HandleMicrophoneMuteChanged;
        controller.OnMicrophoneMuteChanged += HandleMicrophoneMuteChanged;
        _view._microphoneMuteEventsWired = true;
        SyncMuteIndicatorFromControllerIfChanged();
    }

    /// <summary>
    /// Removes the mute handler from the current instance or, failing that, from the controller
    /// remembered for calibration events, and clears the flag in either case.
    /// </summary>
    internal void UnwireMicrophoneMuteEvents()
    {
        var controller = LiveVoiceConversationController.Instance
                         ?? _view._micCalibrationEventsController;
        if (controller != null)
        {
            controller.OnMicrophoneMuteChanged -= HandleMicrophoneMuteChanged;
        }

        _view._microphoneMuteEventsWired = false;
    }

    /// <summary>
    /// Detaches the calibration handler from the remembered controller and forgets it, so a later
    /// EnsureMicCalibrationEventsWired subscribes from scratch.
    /// </summary>
    internal void UnwireMicCalibrationEvents()
    {
        if (_view._micCalibrationEventsController != null)
        {
            _view._micCalibrationEventsController.OnMicEchoCalibrationStatusChanged -= HandleMicEchoCalibrationStatusChanged;
            _view._micCalibrationEventsController = null;
        }

        _view._micCalibrationControllerEventsWired = false;
    }

    /// <summary>
    /// Finds the calibrate button by name if it is not cached, and makes it clickable and focusable
    /// on every call. The click callback is registered only once.
    /// </summary>
    internal void WireMicCalibrationUi()
    {
        if (_view._micSensitivityCalibrateButton == null)
        {
            if (_view._uiDocument?.rootVisualElement != null)
            {
                _view._micSensitivityCalibrateButton = _view._uiDocument.rootVisualElement.Q<Button>("mic-sensitivity-calibrate");
            }
        }

        if (_view._micSensitivityCalibrateButton == null)
        {
            return;
        }

        _view._micSensitivityCalibrateButton.pickingMode = PickingMode.Position;
        _view._micSensitivityCalibrateButton.focusable = true;

        if (_view._micCalibrationUiWired)
        {
            return;
        }

        _view._micCalibrationUiWired = true;
        _view._micSensitivityCalibrateButton.RegisterCallback<ClickEvent>(OnMicSensitivityCalibrateButtonClickEvent);
    }

    /// <summary>
    /// Stopping propagation keeps the click from also reaching parent elements' handlers.
    /// </summary>
    internal void OnMicSensitivityCalibrateButtonClickEvent(ClickEvent evt)
    {
        evt.StopPropagation();
        OnMicSensitivityCalibrateButtonClicked();
    }

    /// <summary>
    /// Defers the action to the root's scheduler when one exists, so calibration starts outside the
    /// click dispatch.
    /// </summary>
    internal void OnMicSensitivityCalibrateButtonClicked()
    {
        if (_view._uiDocument?.rootVisualElement != null)
        {
            _view._uiDocument.rootVisualElement.schedule.Execute(ExecuteMicSensitivityCalibrateButtonClicked);
        }
        else
        {
            ExecuteMicSensitivityCalibrateButtonClicked();
        }
    }

    /// <summary>
    /// Reports a missing or disabled controller in a dialog. It wires status events before starting
    /// so the first phase change is received, ignores clicks while a calibration runs, and shows an
    /// error when the controller refuses to start.
    /// </summary>
    internal void ExecuteMicSensitivityCalibrateButtonClicked()
    {
        var controller = ResolveLiveVoiceController();
        if (controller == null)
        {
            ShowMicCalibrationErrorDialog("会話機能が見つかりません。シーンの設定を確認してください。");
            return;
        }

        if (!controller.isActiveAndEnabled)
        {
            ShowMicCalibrationErrorDialog("会話機能が無効です。シーンの LiveVoiceConversationController を確認してください。");
            return;
        }

        EnsureMicCalibrationEventsWired();

        if (controller.IsMicSensitivityCalibrationInProgress)
        {
            return;
        }

        if (!controller.StartMicSensitivityCalibration())
        {
            ShowMicCalibrationErrorDialog("マイク感度調整を開始できませんでした。");
            return;
        }

        RefreshMicLevelMeterIfNeeded();
    }

    /// <summary>
    /// Re-subscribes the status handler without duplicating it and applies the player's current
    /// status at once, so the label does not wait for the next event or poll.
    /// </summary>
    internal void WireAivisStatusEvents()
    {
        if (_view._aivisPlayer == null)
        {
            return;
        }

        _view._aivisPlayer.OnConnectionStatusChanged -= HandleAivisConnectionStatusChanged;
        _view._aivisPlayer.OnConnectionStatusChanged += HandleAivisConnectionStatusChanged;
        ApplyAivisStatusLabel(_view._aivisPlayer.ConnectionStatus);
    }

    internal void UnwireAivisStatusEvents()
    {
        if (_view._aivisPlayer == null)
        {
            return;
        }

        _view._aivisPlayer.OnConnectionStatusChanged -= HandleAivisConnectionStatusChanged;
    }

    /// <summary>
    /// Stops both polls, unhooks the AI status panel, dialog, Aivis, mute and calibration events,
    /// then detaches the volume handler and clears the remembered source.
    /// </summary>
    public void Dispose()
    {
        StopAivisStatusPolling();
        StopMicStatusPolling();
        _view.AiStatusPanel.UnwireGeminiLiveStatusEvents();
        _view.Dialogs.UnwireMemoryExtractionEvents();
        UnwireAivisStatusEvents();
        UnwireMicrophoneMuteEvents();
        UnwireMicCalibrationEvents();
        if (_view._speechVolumeEventSource != null)
        {
            _view._speechVolumeEventSource.OnVolumePercentChanged -= HandleSpeechVolumePercentChanged;
            _view._speechVolumeEventSource = null;
        }
    }
}
