/*
 * Runs the talk-mode panel as an edit-then-apply form. Bind finds the mode buttons, the minute
 * fields and the apply and reset buttons by name, and Wire subscribes their handlers once. Edits
 * go into a TalkModeDraft rather than straight into the stores. The apply button commits at once
 * and editing continues, while CommitIfNeeded commits a pending draft when the menu closes. Both
 * hand the draft to TalkModeCommit.Apply with a callback that pushes the minutes to the live
 * conversation controller. Both announce the mode only when it differs from the stored mode read
 * beforehand, and then report the stored mode.
 */
using System;
using UnityEngine.UIElements;

public sealed class CharacterTalkModePanelBinder
{
    private Button _chatButton;
    private Button _workButton;
    private Button _consultButton;
    private Button _musicButton;
    private Button _focusButton;
    private Label _hintLabel;
    private IntegerField _chatMinutesField;
    private IntegerField _workMinutesField;
    private Button _applyButton;
    private Button _resetButton;
    /// <summary>
    /// Set once the handlers are attached, so repeated Wire calls do not attach them again; clicked
    /// and value callbacks accumulate with each +=.
    /// </summary>
    private bool _wired;
    /// <summary>
    /// True while RefreshDraftUi writes to the controls; the mode and minute handlers return early
    /// while it is set.
    /// </summary>
    private bool _uiUpdating;
    /// <summary>
    /// Marks an open edit session in _draft. Handlers load the draft from the stores on first use,
    /// and CommitIfNeeded clears the flag.
    /// </summary>
    private bool _draftActive;
    private TalkModeDraft _draft;
    private Action<SituationMode> _onCommittedModeChanged;
    private Action<SituationMode> _announceMode;
    private Func<LiveVoiceConversationController> _resolveController;

    public bool HasDraft
    {
        get { return _draftActive; }
    }

    public void Bind(
        VisualElement root,
        Action<SituationMode> onCommittedModeChanged,
        Action<SituationMode> announceMode,
        Func<LiveVoiceConversationController> resolveController)
    {
        _onCommittedModeChanged = onCommittedModeChanged;
        _announceMode = announceMode;
        _resolveController = resolveController;
        // A null root leaves the element fields as they were, but the callbacks are still
        // replaced. Any queried element may be null if its name is missing, and each later use
        // checks for that.
        if (root == null)
        {
            return;
        }

        _chatButton = root.Q<Button>("situation-mode-chat");
        _workButton = root.Q<Button>("situation-mode-work");
        _consultButton = root.Q<Button>("situation-mode-consult");
        _musicButton = root.Q<Button>("situation-mode-music");
        _focusButton = root.Q<Button>("situation-mode-focus");
        _hintLabel = root.Q<Label>("situation-mode-hint");
        _chatMinutesField = root.Q<IntegerField>("proactive-chat-inactivity-minutes");
        _workMinutesField = root.Q<IntegerField>("proactive-work-inactivity-minutes");
        _applyButton = root.Q<Button>("proactive-save");
        _resetButton = root.Q<Button>("proactive-reset");
        if (_applyButton != null)
        {
            _applyButton.text = "適用する";
        }
    }

    /// <summary>
    /// Lets Wire attach handlers again and drops the draft without saving. Call it only after Bind
    /// has found fresh elements; on the same controls, Wire would subscribe a second set of
    /// handlers.
    /// </summary>
    public void ResetWired()
    {
        _wired = false;
        _draftActive = false;
    }

    public void Wire()
    {
        if (_wired)
        {
            return;
        }

        // With no mode button present, nothing is wired, including the minute fields and the apply
        // and reset buttons. _wired stays false, so a later Wire after a new Bind can still
        // succeed.
        if (_chatButton == null
            && _workButton == null
            && _consultButton == null
            && _musicButton == null
            && _focusButton == null)
        {
            return;
        }

        _wired = true;
        if (_chatButton != null)
        {
            _chatButton.clicked += delegate { SelectMode(SituationMode.Chat); };
        }

        if (_workButton != null)
        {
            _workButton.clicked += delegate { SelectMode(SituationMode.WorkSupport); };
        }

        if (_consultButton != null)
        {
            _consultButton.clicked += delegate { SelectMode(SituationMode.Consultation); };
        }

        if (_musicButton != null)
        {
            _musicButton.clicked += delegate { SelectMode(SituationMode.MusicListening); };
        }

        if (_focusButton != null)
        {
            _focusButton.clicked += delegate { SelectMode(SituationMode.Focus); };
        }

        if (_chatMinutesField != null)
        {
            _chatMinutesField.RegisterValueChangedCallback(OnChatMinutesChanged);
        }

        if (_workMinutesField != null)
        {
            _workMinutesField.RegisterValueChangedCallback(OnWorkMinutesChanged);
        }

        if (_applyButton != null)
        {
            _applyButton.clicked += ApplyNow;
        }

        if (_resetButton != null)
        {
            _resetButton.clicked += ResetDraftToDefaults;
        }
    }

    public void LoadDraftFromStores()
    {
        _draft = TalkModeDraft.FromStores();
        _draftActive = true;
        RefreshDraftUi();
    }

    /// <summary>メニュー終了時：未適用の下書きのみ保存（二重保存しない）。</summary>
    public bool CommitIfNeeded()
    {
        if (!_draftActive)
        {
            return false;
        }

        // Reads the minutes from the fields first, so the values shown there are committed even if
        // no change event reached the draft.
        CaptureMinutesFromFields();
        TalkModeDraft draftToApply = _draft;
        SituationMode modeBefore = SituationModeStore.Load();
        // Ends the session before Apply runs. Any later call then returns false instead of
        // applying again, whether or not this commit succeeds.
        _draftActive = false;
        bool committed = TalkModeCommit.Apply(draftToApply, () =>
        {
            ApplyRuntimeAfterStores(draftToApply);
        });
        // For example, with Chat stored and a Focus draft, a successful commit announces Focus. A
        // draft still on Chat only saves the minutes and announces nothing.
        if (committed && draftToApply.Mode != modeBefore)
        {
            _announceMode?.Invoke(draftToApply.Mode);
        }

        // Runs whether or not the commit succeeded, and reloads the store so listeners get the
        // mode that was actually saved.
        _onCommittedModeChanged?.Invoke(SituationModeStore.Load());
        return committed;
    }

    /// <summary>
    /// Unlike CommitIfNeeded, keeps the session open and rebuilds the draft from the stores
    /// afterwards. The panel then shows the stored values, which are the earlier ones if the commit
    /// did not succeed.
    /// </summary>
    private void ApplyNow()
    {
        if (!_draftActive)
        {
            LoadDraftFromStores();
        }

        CaptureMinutesFromFields();
        SituationMode modeBefore = SituationModeStore.Load();
        TalkModeDraft draftToApply = _draft;
        if (TalkModeCommit.Apply(draftToApply, () =>
        {
            ApplyRuntimeAfterStores(draftToApply);
        }) && draftToApply.Mode != modeBefore)
        {
            _announceMode?.Invoke(draftToApply.Mode);
        }

        _onCommittedModeChanged?.Invoke(SituationModeStore.Load());
        _draft = TalkModeDraft.FromStores();
        RefreshDraftUi();
    }

    private void ApplyRuntimeAfterStores(TalkModeDraft draft)
    {
        // A missing resolver or controller skips the runtime update without any message.
        LiveVoiceConversationController controller = _resolveController?.Invoke();
        if (controller == null)
        {
            return;
        }

        // Sets both minute values before a single save to disk.
        controller.SetChatInactivityMinutes(draft.ChatMinutes);
        controller.SetWorkSupportInactivityMinutes(draft.WorkMinutes);
        controller.SaveProactiveAiSettingsToDisk();
    }

    /// <summary>
    /// Changes only the draft; nothing is stored until the apply button or CommitIfNeeded commits
    /// it.
    /// </summary>
    private void ResetDraftToDefaults()
    {
        _draft = TalkModeDraft.Defaults();
        _draftActive = true;
        RefreshDraftUi();
    }

    private void SelectMode(SituationMode mode)
    {
        // Ignores clicks raised while RefreshDraftUi is writing the controls.
        if (_uiUpdating)
        {
            return;
        }

        if (!_draftActive)
        {
            LoadDraftFromStores();
        }

        // Reads the fields before RefreshDraftUi writes the draft's minutes back into them, so
        // values currently shown are not replaced by older draft values.
        CaptureMinutesFromFields();
        // Selecting the mode the draft already has does nothing and leaves the UI as it is.
        if (_draft.Mode == mode)
        {
            return;
        }

        _draft.Mode = mode;
        RefreshDraftUi();
    }

    private void OnChatMinutesChanged(ChangeEvent<int> evt)
    {
        if (_uiUpdating || evt == null)
        {
            return;
        }

        if (!_draftActive)
        {
            LoadDraftFromStores();
        }

        // The field keeps the raw value that was entered; the clamped value appears there only
        // after the next RefreshDraftUi.
        _draft.ChatMinutes = TalkModeDraft.ClampMinutes(evt.newValue);
    }

    private void OnWorkMinutesChanged(ChangeEvent<int> evt)
    {
        if (_uiUpdating || evt == null)
        {
            return;
        }

        if (!_draftActive)
        {
            LoadDraftFromStores();
        }

        _draft.WorkMinutes = TalkModeDraft.ClampMinutes(evt.newValue);
    }

    /// <summary>
    /// Without an open session the fields are not read, so nothing is written into a draft that no
    /// commit will use.
    /// </summary>
    private void CaptureMinutesFromFields()
    {
        if (!_draftActive)
        {
            return;
        }

        if (_chatMinutesField != null)
        {
            _draft.ChatMinutes = TalkModeDraft.ClampMinutes(_chatMinutesField.value);
        }

        if (_workMinutesField != null)
        {
            _draft.WorkMinutes = TalkModeDraft.ClampMinutes(_workMinutesField.value);
        }
    }

    private void RefreshDraftUi()
    {
        // The flag covers every control write. SetValueWithoutNotify already suppresses change
        // events, and the flag also keeps SelectMode and the minute handlers out.
        _uiUpdating = true;
        ApplyButtonStyle(_chatButton, SituationMode.Chat, _draft.Mode == SituationMode.Chat);
        ApplyButtonStyle(_workButton, SituationMode.WorkSupport, _draft.Mode == SituationMode.WorkSupport);
        ApplyButtonStyle(_consultButton, SituationMode.Consultation, _draft.Mode == SituationMode.Consultation);
        ApplyButtonStyle(_musicButton, SituationMode.MusicListening, _draft.Mode == SituationMode.MusicListening);
        ApplyButtonStyle(_focusButton, SituationMode.Focus, _draft.Mode == SituationMode.Focus);
        if (_hintLabel != null)
        {
            _hintLabel.text = SituationModeStore.BuildEffectivePolicyHint(_draft.Mode);
        }

        if (_chatMinutesField != null)
        {
            _chatMinutesField.SetValueWithoutNotify(_draft.ChatMinutes);
        }

        if (_workMinutesField != null)
        {
            _workMinutesField.SetValueWithoutNotify(_draft.WorkMinutes);
        }

        _uiUpdating = false;
    }

    private static void ApplyButtonStyle(Button button, SituationMode buttonMode, bool active)
    {
        if (button == null)
        {
            return;
        }

        // The base class is added on every refresh. Inactive buttons only lose the on class and,
        // unlike CreateButton's buttons, get no off class.
        button.AddToClassList("character-settings-grid-button");
        string label = SituationModeInfo.GetDisplayName(buttonMode);
        string caption = SituationModeInfo.GetButtonCaption(buttonMode);
        button.text = active ? "✓\n" + caption : caption;
        button.tooltip = label;
        button.style.backgroundColor = active
            ? SituationModeInfo.GetUiColor(buttonMode)
            : CharacterMenuToggleGrid.OffColor;
        if (active)
        {
            button.AddToClassList("character-feature-button-on");
        }
        else
        {
            button.RemoveFromClassList("character-feature-button-on");
        }
    }
}
