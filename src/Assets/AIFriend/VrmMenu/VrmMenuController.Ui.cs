/*
 * Drives the top-level menu UI held by a VrmMenuView: menu visibility, the Settings/Personality
 * tabs, the character sub-tabs, body collapse, the credit bar, the loading overlay, pointer
 * picking and one-time button wiring. The controller stores only the view reference; every piece
 * of state (active tab, flags, element references) lives in the view's fields, so other
 * controllers sharing that view see the same values. Navigation that would leave personality
 * editing while _personalityApplyActions.IsDirty is diverted to an unapplied-leave request, with
 * the matching *Internal method passed as the continuation, so the *Internal methods are the ones
 * that actually change state. Wiring methods use view flags so handlers are attached only once.
 */
using Pixiv.VroidSdk.Gateway.Web;
using UnityEngine;
using UnityEngine.UIElements;

internal sealed class VrmMenuShellController
{
    /// <summary>
    /// All mutable menu state is read and written directly on this view; the controller keeps
    /// nothing of its own.
    /// </summary>
    private readonly VrmMenuView _view;

    public VrmMenuShellController(VrmMenuView view)
    {
        _view = view;
    }

    public void SetVisible(bool visible)
    {
        // Only hiding a menu that is currently shown is guarded. The talk-mode draft is committed
        // before the dirty check, so it is saved even when the hide is deferred; while dirty, the
        // menu stays visible until the leave request runs the SetVisibleInternal(false)
        // continuation.
        if (!visible && _view._menuVisible)
        {
            _view.AiStatusPanel.CommitTalkModeDraft();
            if (_view._personalityApplyActions.IsDirty)
            {
                _view.RaisePersonalityUnappliedLeaveRequested(
                    () => SetVisibleInternal(false),
                    null);
                return;
            }
        }

        SetVisibleInternal(visible);
    }

    internal void SetVisibleInternal(bool visible)
    {
        // The flag is stored even when no menu root exists, so SetVisible's later check reflects
        // the requested state rather than what is drawn.
        _view._menuVisible = visible;
        _view.EnsureUiBuilt();
        if (_view._menuRoot != null)
        {
            VrmMenuView.SetDisplay(_view._menuRoot, visible);
        }
    }

    public void SetCreditBar(string text, string hubUrl, bool visible)
    {
        _view.EnsureUiBuilt();
        if (_view._creditBar == null)
        {
            return;
        }

        // A null URL is stored as empty, which OpenHubUrl treats as nothing to open when the bar
        // is clicked.
        _view._creditBarUrl = hubUrl ?? string.Empty;
        SetCreditBarText(_view._creditBar, text);
        ApplyTransparentLinkButtonStyle(_view._creditBar);
        ApplyCreditBarLinkStyle(_view._creditBar);
        // The bar shows only when both conditions hold; for example visible=true with text=""
        // hides it.
        VrmMenuView.SetDisplay(
            _view._creditBar,
            visible && !string.IsNullOrEmpty(text));
    }

    public void SetLoadingVisible(bool visible, string? message = null)
    {
        _view.EnsureUiBuilt();
        if (_view._loadingOverlay != null)
        {
            // The label is found by element name first, then by class name.
            var label = _view._loadingOverlay.Q<Label>("loading-overlay-text")
                ?? _view._loadingOverlay.Q<Label>(null, "loading-overlay-text");
            // Text changes only when showing; hiding leaves the previous text. A null or
            // whitespace message falls back to the default text.
            if (label != null && visible)
            {
                label.text = string.IsNullOrWhiteSpace(message)
                    ? "Loading..."
                    : message;
            }
        }

        VrmMenuView.SetDisplay(_view._loadingOverlay, visible);
    }

    public void OnVoiceTabSelectedPublic()
    {
        OnVoiceTabSelected();
    }

    public void OpenCharacterTalkModeMenu()
    {
        _view.EnsureUiBuilt();
        // The body is expanded first so the talk-mode screen that opens is actually visible.
        ExpandMenuBodyIfCollapsed();
        // The unapplied-changes prompt applies only when the Personality tab is already active and
        // dirty; OpenTalkModeScreen is the continuation run after the user's choice.
        if (_view._activeTab == MenuTab.Personality
            && _view._personalityApplyActions.IsDirty)
        {
            _view.PersonalityForm.RequestPersonalityUnappliedLeave(OpenTalkModeScreen, null);
            return;
        }

        OpenTalkModeScreen();

        void OpenTalkModeScreen()
        {
            SelectTabInternal(MenuTab.Personality);
            _view._characterMenuController?.OpenTalkMode();
        }
    }

    /// <summary>
    /// Returns without setting _tabsWired when any button or panel is missing, so a later call can
    /// retry once the elements exist. The final SelectTab applies display and button styles for
    /// whatever _activeTab already holds.
    /// </summary>
    internal void SetupTabNavigation()
    {
        if (_view._tabsWired)
        {
            return;
        }

        if (_view._tabSettingsButton == null || _view._tabPersonalityButton == null)
        {
            return;
        }

        if (_view._settingsPanel == null || _view._personalityPanel == null)
        {
            return;
        }

        _view._tabsWired = true;
        _view._tabSettingsButton.clicked += () => SelectTab(MenuTab.Settings);
        _view._tabPersonalityButton.clicked += () => SelectTab(MenuTab.Personality);
        SelectTab(_view._activeTab);
    }

    internal void SelectTab(MenuTab tab)
    {
        // Only leaving Personality with unapplied changes prompts; for example
        // Personality→Settings while dirty asks first, Settings→Personality never does.
        if (_view._activeTab == MenuTab.Personality
            && tab != MenuTab.Personality
            && _view._personalityApplyActions.IsDirty)
        {
            _view.PersonalityForm.RequestPersonalityUnappliedLeave(() => SelectTabInternal(tab), null);
            return;
        }

        SelectTabInternal(tab);
    }

    internal void SelectTabInternal(MenuTab tab)
    {
        // Skips the dirty check, so callers must have handled it. The talk-mode draft is committed
        // whenever Personality is left.
        if (_view._activeTab == MenuTab.Personality
            && tab != MenuTab.Personality)
        {
            _view.AiStatusPanel.CommitTalkModeDraft();
        }

        _view._activeTab = tab;
        // Exactly one of the two panels is shown for the chosen tab.
        VrmMenuView.SetDisplay(_view._settingsPanel, tab == MenuTab.Settings);
        VrmMenuView.SetDisplay(_view._personalityPanel, tab == MenuTab.Personality);
        UpdateTabButtonStyles();
        if (tab == MenuTab.Settings)
        {
            _view.SettingsPanelController.RefreshSettingsSection();
        }
        else if (tab == MenuTab.Personality)
        {
            // Selecting Personality again, even when it is already active, reruns the personality
            // setup and refresh.
            OnPersonalityTabSelected();
        }
    }

    internal void OnVoiceTabSelected()
    {
        _view.VoicePanelController.EnsureAivisModelListViewConfigured();
        // The model list view is configured on every visit, but choices are refreshed only when a
        // player exists and no speakers are loaded yet, so an already filled list is not fetched
        // again.
        if (_view._aivisPlayer != null && _view._aivisSpeakers.Count == 0)
        {
            _view.VoicePanelController.RefreshAivisModelChoices(false);
        }
    }

    internal void OnPersonalityTabSelected()
    {
        _view.PersonalityForm.EnsurePersonalitySectionWired();
        // With a character menu controller the view returns to its home screen and is notified;
        // without one, the form reloads from the store instead.
        if (_view._characterMenuController != null)
        {
            _view._characterMenuController.ShowHome();
            _view._characterMenuController.OnPersonalityTabOpened();
            return;
        }

        _view.PersonalityForm.RefreshPersonalitySectionFromStore();
    }

    internal void EnsureCharacterSubTabsWired()
    {
        // Once wired, a call only reapplies visibility for the current sub-tab.
        if (_view._characterSubTabsWired)
        {
            ApplyCharacterSubTabVisibility();
            return;
        }

        // Elements are queried lazily from the document root when they were not found earlier.
        if (_view._characterSubTabBasicsButton == null)
        {
            var root = _view._uiDocument?.rootVisualElement;
            if (root != null)
            {
                QueryCharacterDetailUiElements(root);
            }
        }

        // All six sub-tab buttons are required; if any is missing the method returns with the flag
        // unset so it can be retried.
        if (_view._characterSubTabBasicsButton == null
            || _view._characterSubTabAppearanceButton == null
            || _view._characterSubTabVoiceButton == null
            || _view._characterSubTabPersonalityButton == null
            || _view._characterSubTabEmotionButton == null
            || _view._characterSubTabMemoryButton == null)
        {
            return;
        }

        _view._characterSubTabsWired = true;
        _view._characterSubTabBasicsButton.clicked += () => SelectCharacterSubTab(CharacterSubTab.Basics);
        _view._characterSubTabAppearanceButton.clicked += () => SelectCharacterSubTab(CharacterSubTab.Appearance);
        _view._characterSubTabVoiceButton.clicked += () => SelectCharacterSubTab(CharacterSubTab.Voice);
        _view._characterSubTabPersonalityButton.clicked += () => SelectCharacterSubTab(CharacterSubTab.Personality);
        _view._characterSubTabEmotionButton.clicked += () => SelectCharacterSubTab(CharacterSubTab.Emotion);
        _view._characterSubTabMemoryButton.clicked += () => SelectCharacterSubTab(CharacterSubTab.Memory);
        ApplyCharacterSubTabVisibility();
    }

    internal void QueryCharacterDetailUiElements(VisualElement? root)
    {
        // A null root leaves the existing references untouched; otherwise all twelve fields are
        // overwritten, with null for any name that is not found.
        if (root == null)
        {
            return;
        }

        _view._characterSubTabBasicsButton = root.Q<Button>("character-sub-tab-basics");
        _view._characterSubTabAppearanceButton = root.Q<Button>("character-sub-tab-appearance");
        _view._characterSubTabVoiceButton = root.Q<Button>("character-sub-tab-voice");
        _view._characterSubTabPersonalityButton = root.Q<Button>("character-sub-tab-personality");
        _view._characterSubTabEmotionButton = root.Q<Button>("character-sub-tab-emotion");
        _view._characterSubTabMemoryButton = root.Q<Button>("character-sub-tab-memory");
        _view._characterBasicsPanel = root.Q<VisualElement>("character-basics-panel");
        _view._personalityDetailPanel = root.Q<VisualElement>("personality-detail-panel");
        _view._characterMemoryPanel = root.Q<VisualElement>("character-memory-panel");
        _view._emotionPanel = root.Q<VisualElement>("emotion-panel");
        _view._hubPanel = root.Q<VisualElement>("hub-panel");
        _view._voicePanel = root.Q<VisualElement>("voice-panel");
    }

    internal void SelectCharacterSubTab(CharacterSubTab subTab)
    {
        // Prompts only when moving from Basics or Personality to a sub-tab that is neither; for
        // example Basics→Personality never prompts, while Personality→Voice prompts when dirty.
        if (_view._activeCharacterSubTab != subTab
            && IsPersonalityPromptEditingSubTab(_view._activeCharacterSubTab)
            && _view._personalityApplyActions.IsDirty
            && !IsPersonalityPromptEditingSubTab(subTab))
        {
            _view.PersonalityForm.RequestPersonalityUnappliedLeave(
                () => SelectCharacterSubTabInternal(subTab),
                null);
            return;
        }

        SelectCharacterSubTabInternal(subTab);
    }

    internal void SelectCharacterSubTabInternal(CharacterSubTab subTab)
    {
        // Appearance and Memory only change visibility; the other sub-tabs also run their own
        // setup.
        _view._activeCharacterSubTab = subTab;
        ApplyCharacterSubTabVisibility();
        if (subTab == CharacterSubTab.Basics || subTab == CharacterSubTab.Personality)
        {
            _view.PersonalityForm.EnsurePersonalitySectionWired();
        }
        else if (subTab == CharacterSubTab.Voice)
        {
            OnVoiceTabSelected();
        }
        else if (subTab == CharacterSubTab.Emotion)
        {
            _view.CameraEmotionSection.SetupEmotionSection();
        }
    }

    private static bool IsPersonalityPromptEditingSubTab(CharacterSubTab subTab)
    {
        return subTab == CharacterSubTab.Basics || subTab == CharacterSubTab.Personality;
    }

    /// <summary>
    /// Each panel is shown only when its sub-tab is active; the Appearance sub-tab maps to the hub
    /// panel.
    /// </summary>
    internal void ApplyCharacterSubTabVisibility()
    {
        VrmMenuView.SetDisplay(_view._characterBasicsPanel, _view._activeCharacterSubTab == CharacterSubTab.Basics);
        VrmMenuView.SetDisplay(_view._hubPanel, _view._activeCharacterSubTab == CharacterSubTab.Appearance);
        VrmMenuView.SetDisplay(_view._voicePanel, _view._activeCharacterSubTab == CharacterSubTab.Voice);
        VrmMenuView.SetDisplay(_view._personalityDetailPanel, _view._activeCharacterSubTab == CharacterSubTab.Personality);
        VrmMenuView.SetDisplay(_view._emotionPanel, _view._activeCharacterSubTab == CharacterSubTab.Emotion);
        VrmMenuView.SetDisplay(_view._characterMemoryPanel, _view._activeCharacterSubTab == CharacterSubTab.Memory);

        SetTabButtonActive(_view._characterSubTabBasicsButton, _view._activeCharacterSubTab == CharacterSubTab.Basics);
        SetTabButtonActive(_view._characterSubTabAppearanceButton, _view._activeCharacterSubTab == CharacterSubTab.Appearance);
        SetTabButtonActive(_view._characterSubTabVoiceButton, _view._activeCharacterSubTab == CharacterSubTab.Voice);
        SetTabButtonActive(_view._characterSubTabPersonalityButton, _view._activeCharacterSubTab == CharacterSubTab.Personality);
        SetTabButtonActive(_view._characterSubTabEmotionButton, _view._activeCharacterSubTab == CharacterSubTab.Emotion);
        SetTabButtonActive(_view._characterSubTabMemoryButton, _view._activeCharacterSubTab == CharacterSubTab.Memory);
    }

    internal void UpdateTabButtonStyles()
    {
        SetTabButtonActive(_view._tabSettingsButton, _view._activeTab == MenuTab.Settings);
        SetTabButtonActive(_view._tabPersonalityButton, _view._activeTab == MenuTab.Personality);
    }

    /// <summary>
    /// Active styling is carried entirely by a USS class; null buttons are ignored.
    /// </summary>
    private static void SetTabButtonActive(Button? button, bool active)
    {
        if (button == null)
        {
            return;
        }

        if (active)
        {
            button.AddToClassList("tab-button-active");
        }
        else
        {
            button.RemoveFromClassList("tab-button-active");
        }
    }

    /// <summary>
    /// The app root ignores the pointer so clicks pass through its empty areas, while the menu,
    /// credit bar, modals and loading overlay take hits where they are drawn. The mute overlay also
    /// ignores the pointer.
    /// </summary>
    internal void ConfigurePointerPassThrough()
    {
        if (_view._appRoot != null)
        {
            _view._appRoot.pickingMode = PickingMode.Ignore;
        }

        if (_view._menuRoot != null)
        {
            _view._menuRoot.pickingMode = PickingMode.Position;
        }

        if (_view._creditBar != null)
        {
            _view._creditBar.pickingMode = PickingMode.Position;
        }

        if (_view._modalOverlay != null)
        {
            _view._modalOverlay.pickingMode = PickingMode.Position;
        }

        if (_view._apiKeyModalOverlay != null)
        {
            _view._apiKeyModalOverlay.pickingMode = PickingMode.Position;
        }

        if (_view._aivisAlertModalOverlay != null)
        {
            _view._aivisAlertModalOverlay.pickingMode = PickingMode.Position;
        }

        if (_view._loadingOverlay != null)
        {
            _view._loadingOverlay.pickingMode = PickingMode.Position;
        }

        if (_view._muteOverlay != null)
        {
            _view._muteOverlay.pickingMode = PickingMode.Ignore;
        }
    }

    internal void WireStaticEvents()
    {
        // The flag is set before any wiring, and missing buttons are simply skipped, so a repeat
        // call attaches nothing even if buttons appeared later.
        if (_view._eventsWired)
        {
            return;
        }

        _view._eventsWired = true;

        if (_view._hubResetModelButton != null)
        {
            _view._hubResetModelButton.clicked += () => _view.RaiseHubResetModelClicked();
        }

        if (_view._hubSelectHeartedButton != null)
        {
            _view._hubSelectHeartedButton.clicked += () => _view.RaiseSelectHeartedModelsClicked();
        }

        if (_view._hubShowCreditButton != null)
        {
            _view._hubShowCreditButton.clicked += () => _view.RaiseShowCreditClicked();
        }

        if (_view._hubOpenButton != null)
        {
            _view._hubOpenButton.clicked += () => OpenHubUrl("https://hub.vroid.com/");
        }

        if (_view._transparencyToggleButton != null)
        {
            _view._transparencyToggleButton.clicked += () => _view.RaiseTransparencyToggleClicked();
        }

        _view.AiStatusPanel.WireSituationModeBadgeClick();

        if (_view._menuCollapseToggleButton != null)
        {
            _view._menuCollapseToggleButton.clicked += ToggleMenuCollapsed;
        }

        if (_view._creditBar != null)
        {
            // After opening the URL, the button is blurred and its transparent style and link
            // color are reapplied.
            _view._creditBar.clicked += () =>
            {
                OpenHubUrl(_view._creditBarUrl);
                ResetLinkButtonAppearance(_view._creditBar, VrmMenuView.CreditBarLinkColor);
            };
        }

        if (_view._modalHubLink != null)
        {
            _view._modalHubLink.clicked += () =>
            {
                OpenHubUrl(_view._modalHubUrl);
                ResetLinkButtonAppearance(
                    _view._modalHubLink,
                    new Color(0f, 80f / 255f, 180f / 255f, 1f));
            };
        }

        _view.Dialogs.EnsureModalDialogWired();
        // Syncs the body, the toggle arrow and the root class with the stored collapse state once
        // wiring is done.
        ApplyMenuCollapsedState();
    }

    internal void ToggleMenuCollapsed()
    {
        _view._menuCollapsed = !_view._menuCollapsed;
        ApplyMenuCollapsedState();
    }

    internal void ExpandMenuBodyIfCollapsed()
    {
        if (!_view._menuCollapsed)
        {
            return;
        }

        _view._menuCollapsed = false;
        ApplyMenuCollapsedState();
    }

    internal void ApplyMenuCollapsedState()
    {
        // The body and the toggle text are updated even when the menu root is missing; only the
        // root class needs the root.
        VrmMenuView.SetDisplay(_view._menuBody, !_view._menuCollapsed);

        if (_view._menuCollapseToggleButton != null)
        {
            _view._menuCollapseToggleButton.text = _view._menuCollapsed ? "▼" : "▲";
        }

        if (_view._menuRoot == null)
        {
            return;
        }

        if (_view._menuCollapsed)
        {
            _view._menuRoot.AddToClassList("menu-panel-collapsed");
        }
        else
        {
            _view._menuRoot.RemoveFromClassList("menu-panel-collapsed");
        }
    }

    /// <summary>
    /// Escapes the text, then underlines it; empty input gives an empty label with no tag. For
    /// example "A&lt;B" becomes "&lt;u&gt;A&amp;lt;B&lt;/u&gt;".
    /// </summary>
    private static void SetCreditBarText(Button button, string plainText)
    {
        if (button == null)
        {
            return;
        }

        button.enableRichText = true;
        string escaped = EscapeRichText(plainText);
        button.text = string.IsNullOrEmpty(escaped) ? string.Empty : $"<u>{escaped}</u>";
    }

    private static string EscapeRichText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Ampersands are replaced first so the entities added by the later replacements are not
        // escaped twice; "<" becomes "&lt;", not "&amp;lt;".
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
    }

    internal static void ApplyCreditBarLinkStyle(Button button)
    {
        if (button == null)
        {
            return;
        }

        button.enableRichText = true;
        button.style.color = VrmMenuView.CreditBarLinkColor;
    }

    /// <summary>
    /// Clears the background and zeroes all four borders so the button looks like plain text.
    /// </summary>
    internal static void ApplyTransparentLinkButtonStyle(Button button)
    {
        if (button == null)
        {
            return;
        }

        button.style.backgroundColor = new StyleColor(Color.clear);
        button.style.borderTopWidth = 0f;
        button.style.borderBottomWidth = 0f;
        button.style.borderLeftWidth = 0f;
        button.style.borderRightWidth = 0f;
    }

    /// <summary>
    /// Blur drops focus after a click; the transparent style and the given text color are then
    /// reapplied.
    /// </summary>
    private static void ResetLinkButtonAppearance(Button button, Color textColor)
    {
        if (button == null)
        {
            return;
        }

        button.Blur();
        ApplyTransparentLinkButtonStyle(button);
        button.style.color = textColor;
    }

    /// <summary>
    /// A null or empty URL opens nothing.
    /// </summary>
    internal static void OpenHubUrl(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        Application.OpenURL(url);
    }
}
