/*
 * Runs the sub-screens of the character tab: a home list of the fixed characters, a settings grid,
 * and one panel per settings item. Bind finds the UI elements by name, wires the static buttons
 * once, builds the home rows and the grid, and shows Home. Every screen change goes through
 * NavigateTo or the back button. Each sets _screen, switches panel visibility in
 * ApplyScreenVisibility, then rebuilds the visible screen in RefreshScreenContent. Leaving the
 * talk screen commits its draft, and leaving the features screen reconnects the voice session if
 * toggles changed. Character switches await the manager behind a loading overlay and then rebuild
 * the home rows.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using VrmAiFriend;
using UnityEngine.UIElements;

/// <summary>
/// 右端メニューの「キャラ」タブ下階層（ホーム・設定）。配線はここに集約し、Inspector / uxml に触らず保つ。
/// </summary>
public sealed class CharacterMenuController
{
    /// <summary>
    /// Exposes the screen currently shown. It changes only through NavigateTo or the back button's
    /// finish step, both of which keep visibility and content in step with it.
    /// </summary>
    public CharacterMenuScreen CurrentScreen => _screen;

    /// <summary>
    /// Holds the view that owns the shared sections (personality form, voice, emotion, talk mode),
    /// dialogs and the loading overlay. This controller only asks it to refresh or commit.
    /// </summary>
    private readonly VrmMenuView _view;
    /// <summary>
    /// Holds the manager that applies character sets and profile changes. Character switches and
    /// dirty-form saves are routed through it.
    /// </summary>
    private readonly VrmMenuManager _manager;

    private VisualElement _personalityPanel;
    private VisualElement _navHeader;
    private Button _navBackButton;
    private Label _navTitleLabel;
    private VisualElement _homePanel;
    private VisualElement _homeList;
    private VisualElement _settingsGridPanel;
    private VisualElement _settingsGrid;
    private VisualElement _systemPromptPanel;
    private Label _systemPromptViewer;
    private TextField _systemPromptEditor;
    private Button _systemPromptEditButton;
    private Button _systemPromptSaveButton;
    private Button _systemPromptCancelButton;
    private Button _systemPromptResetButton;
    /// <summary>
    /// Holds the system instruction text last read from or written to the config store. Save
    /// compares the editor text against it to decide whether anything changed.
    /// </summary>
    private string _systemPromptLoaded = string.Empty;
    private VisualElement _featuresPanel;
    private VisualElement _featuresGrid;
    private VisualElement _todoPanel;
    private VisualElement _todoList;
    private TextField _todoInput;
    private Button _todoAddButton;
    private VisualElement _backgroundPanel;
    private VisualElement _conversationLogPanel;
    private ScrollView _conversationLogScroll;
    private VisualElement _conversationLogList;
    private Button _conversationLogClearButton;
    private Button _conversationLogSaveButton;
    private VisualElement _positionPanel;
    private Toggle _positionMouseTrackToggle;
    private Button _positionResetButton;
    /// <summary>
    /// Keeps the mouse-track toggle's value-changed callback from being registered more than once.
    /// </summary>
    private bool _positionMouseTrackWired;

    /// <summary>
    /// Set on the first WireStaticButtons call, so static buttons get handlers only once. It stays
    /// false when Bind got a null panel, and the public entry points check it to do nothing before
    /// a successful Bind.
    /// </summary>
    private bool _wired;
    /// <summary>
    /// Remembers which live controller carries the ConversationLogChanged subscription. The handler
    /// can then be removed from that same instance even if the static Instance later points
    /// elsewhere.
    /// </summary>
    private LiveVoiceConversationController _conversationLogEventsController;
    /// <summary>
    /// Non-null while a scroll-height recompute is pending. This lets several layout changes in one
    /// frame collapse into a single recompute.
    /// </summary>
    private IVisualElementScheduledItem _conversationLogHeightScheduled;

    // --- 内部ペインのパネル（項目を切替 表示するだけ） ---
    private VisualElement _basicsPanel;
    private VisualElement _hubPanel;
    private VisualElement _voicePanel;
    private VisualElement _personalityDetailPanel;
    private VisualElement _emotionPanel;
    private VisualElement _memoryPanel;
    private VisualElement _talkModePanel;
    private VisualElement _talkTopicsPanel;
    private VisualElement _talkTopicsGrid;

    /// <summary>
    /// Starts at Home, so the ShowHome call inside Bind hits NavigateTo's same-screen early return.
    /// That is why Bind calls ApplyScreenVisibility itself afterwards.
    /// </summary>
    private CharacterMenuScreen _screen = CharacterMenuScreen.Home;
    /// <summary>
    /// Records the set id in effect when the settings grid or talk screen was opened from the home
    /// list or the tab bar.
    /// </summary>
    private string _settingsContextSetId;
    /// <summary>
    /// True while the system instruction is shown in the editable field instead of the read-only
    /// label. RefreshSystemPromptPanel reads it to pick which controls to show.
    /// </summary>
    private bool _systemPromptEditing;

    // --- 機能スイッチ画面: 切り替え後の再接続 ---
    private bool _featuresNeedReconnect;

    /// <summary>
    /// Only stores the collaborators. No UI work happens until Bind supplies the panel root.
    /// </summary>
    public CharacterMenuController(VrmMenuView view, VrmMenuManager manager)
    {
        _view = view;
        _manager = manager;
    }

    /// <summary>
    /// Must run before any other public method does anything. Elements missing from the tree stay
    /// null, and every later use checks for null, so a missing panel just never shows.
    /// </summary>
    public void Bind(VisualElement personalityPanel)
    {
        _personalityPanel = personalityPanel;
        if (_personalityPanel == null)
            return;

        _navHeader = _personalityPanel.Q<VisualElement>("character-nav-header");
        _navBackButton = _personalityPanel.Q<Button>("character-nav-back");
        _navTitleLabel = _personalityPanel.Q<Label>("character-nav-title");

        _homePanel = _personalityPanel.Q<VisualElement>("character-home-panel");
        _homeList = _personalityPanel.Q<VisualElement>("character-home-list");

        _settingsGridPanel = _personalityPanel.Q<VisualElement>("character-settings-grid-panel");
        _settingsGrid = _personalityPanel.Q<VisualElement>("character-settings-grid");

        _systemPromptPanel = _personalityPanel.Q<VisualElement>("character-system-prompt-panel");
        _systemPromptViewer = _personalityPanel.Q<Label>("character-system-prompt-viewer");
        _systemPromptEditor = _personalityPanel.Q<TextField>("character-system-prompt-editor");
        _systemPromptEditButton = _personalityPanel.Q<Button>("character-system-prompt-edit");
        _systemPromptSaveButton = _personalityPanel.Q<Button>("character-system-prompt-save");
        _systemPromptCancelButton = _personalityPanel.Q<Button>("character-system-prompt-cancel");
        _systemPromptResetButton = _personalityPanel.Q<Button>("character-system-prompt-reset");

        _featuresPanel = _personalityPanel.Q<VisualElement>("character-features-panel");
        _featuresGrid = _personalityPanel.Q<VisualElement>("character-features-grid");

        _todoPanel = _personalityPanel.Q<VisualElement>("character-todo-panel");
        _todoList = _personalityPanel.Q<VisualElement>("character-todo-list");
        _todoInput = _personalityPanel.Q<TextField>("character-todo-input");
        _todoAddButton = _personalityPanel.Q<Button>("character-todo-add");

        _backgroundPanel = _personalityPanel.Q<VisualElement>("character-background-panel");
        _conversationLogPanel = _personalityPanel.Q<VisualElement>("character-conversation-log-panel");
        _conversationLogScroll = _personalityPanel.Q<ScrollView>("character-conversation-log-scroll");
        _conversationLogList = _personalityPanel.Q<VisualElement>("character-conversation-log-list");
        _conversationLogClearButton = _personalityPanel.Q<Button>("character-conversation-log-clear");
        _conversationLogSaveButton = _personalityPanel.Q<Button>("character-conversation-log-save");
        _positionPanel = _personalityPanel.Q<VisualElement>("character-position-panel");
        _positionMouseTrackToggle = _personalityPanel.Q<Toggle>("character-position-mouse-track");
        _positionResetButton = _personalityPanel.Q<Button>("character-position-reset");

        // 下階層の各画面（ペイン）
        _basicsPanel = _personalityPanel.Q<VisualElement>("character-basics-panel");
        _hubPanel = _personalityPanel.Q<VisualElement>("hub-panel");
        _voicePanel = _personalityPanel.Q<VisualElement>("voice-panel");
        _personalityDetailPanel = _personalityPanel.Q<VisualElement>("personality-detail-panel");
        _emotionPanel = _personalityPanel.Q<VisualElement>("emotion-panel");
        _memoryPanel = _personalityPanel.Q<VisualElement>("character-memory-panel");

        _talkModePanel = _personalityPanel.Q<VisualElement>("character-talk-mode-panel");
        _talkTopicsPanel = _personalityPanel.Q<VisualElement>("character-talk-topics-panel");
        _talkTopicsGrid = _personalityPanel.Q<VisualElement>("character-talk-topics-grid");

        // Wiring comes before building the rows and grid, and Home is shown last. By then the row
        // and grid containers exist, and the visibility pass hides every other panel.
        WireStaticButtons();
        // A layout change in the tab while the conversation log is open may change the space it
        // has, so its scroll height is recomputed.
        _personalityPanel.RegisterCallback<GeometryChangedEvent>(OnPersonalityPanelGeometryChanged);
        BuildHomeRows();
        BuildSettingsGrid();
        ShowHome();
        ApplyScreenVisibility();
    }

    public void ShowHome()
    {
        NavigateTo(CharacterMenuScreen.Home);
    }

    /// <summary>
    /// タブバー上の「対話モード」ボタンから呼び出し、トーク画面へ直接遷移する。
    /// </summary>
    public void OpenTalkMode()
    {
        // Does nothing before a successful Bind, because the talk panel and its wiring would not
        // exist yet.
        if (!_wired)
            return;
        _settingsContextSetId = CharacterSetStore.GetSelectedSetId();
        NavigateTo(CharacterMenuScreen.TalkMode);
    }

    public void RefreshHomeSelection()
    {
        // Marks only the row whose stored id matches the selected set id, ignoring case. Rows with
        // no id in userData are never marked.
        if (_homeList == null)
            return;
        string selectedId = CharacterSetStore.GetSelectedSetId();
        for (int i = 0; i < _homeList.childCount; i++)
        {
            VisualElement row = _homeList[i];
            string id = row.userData as string;
            bool selected = !string.IsNullOrEmpty(id)
                            && string.Equals(id, selectedId, StringComparison.OrdinalIgnoreCase);
            row.EnableInClassList("character-home-row-selected", selected);
        }
    }

    /// <summary>選択AI変更後のホーム行・下段ボタンを再描画する。</summary>
    public void RefreshHome()
    {
        if (!_wired)
            return;
        BuildHomeRows();
    }

    /// <summary>キャラ関連タブを開いたとき、現在の画面の表示を更新する。</summary>
    public void OnPersonalityTabOpened()
    {
        if (!_wired)
            return;
        // Reloads the selection highlight, the personality fields and action availability. The
        // store may have changed while another tab was open.
        RefreshHomeSelection();
        _view.RefreshPersonalitySectionFromStore();
        _manager.RefreshPersonalityActionAvailability();

        // 画面を開き直したときに、感情パネルのボタンが表示を外して作り直される可能性があるため、
        // 現在の画面が感情表現なら、ここで再度つなぎ直す。
        if (_screen == CharacterMenuScreen.Emotion)
            _view.SetupEmotionSectionPublic();
        // The voice panel also gets its per-open setup again when it is the current screen.
        if (_screen == CharacterMenuScreen.Voice)
            _view.OnVoiceTabSelectedPublic();
    }

    // --- 配線 ---

    private void WireStaticButtons()
    {
        // Sets the flag before attaching handlers, so a second call cannot double-subscribe the
        // clicked events.
        if (_wired)
            return;
        _wired = true;

        if (_navBackButton != null)
            _navBackButton.clicked += OnBackClicked;
        if (_systemPromptEditButton != null)
            _systemPromptEditButton.clicked += BeginSystemPromptEdit;
        if (_systemPromptSaveButton != null)
            _systemPromptSaveButton.clicked += SaveSystemPromptFromEditor;
        if (_systemPromptCancelButton != null)
            _systemPromptCancelButton.clicked += CancelSystemPromptEdit;
        if (_systemPromptResetButton != null)
            _systemPromptResetButton.clicked += ResetSystemPromptToDefault;
        if (_todoAddButton != null)
            _todoAddButton.clicked += OnTodoAddClicked;
        WireBackgroundPanelButtons();
        WireConversationLogButtons();
        WirePositionPanelButtons();
    }

    /// <summary>
    /// The reset button uses clicked. The toggle's value callback has its own flag because
    /// RegisterValueChangedCallback adds a new registration on each call.
    /// </summary>
    private void WirePositionPanelButtons()
    {
        if (_positionResetButton != null)
            _positionResetButton.clicked += ResetCharacterCameraPosition;

        if (_positionMouseTrackToggle != null && !_positionMouseTrackWired)
        {
            _positionMouseTrackToggle.RegisterValueChangedCallback(OnPositionMouseTrackChanged);
            _positionMouseTrackWired = true;
        }
    }

    /// <summary>
    /// These buttons are looked up inside the background panel, not stored in fields. Each may be
    /// missing, hence the null-conditional registration.
    /// </summary>
    private void WireBackgroundPanelButtons()
    {
        if (_backgroundPanel == null)
            return;
        _backgroundPanel.Q<Button>("character-background-pick")?.RegisterCallback<ClickEvent>(_ =>
            PickBackgroundImage());
        _backgroundPanel.Q<Button>("character-background-clear")?.RegisterCallback<ClickEvent>(_ =>
            ClearBackground());
        _backgroundPanel.Q<Button>("character-background-reset")?.RegisterCallback<ClickEvent>(_ =>
            ResetBackgroundToFactory());
    }

    /// <summary>
    /// Both handlers resolve the live conversation controller at click time, not at wiring time.
    /// </summary>
    private void WireConversationLogButtons()
    {
        if (_conversationLogClearButton != null)
            _conversationLogClearButton.clicked += OnConversationLogClearClicked;
        if (_conversationLogSaveButton != null)
            _conversationLogSaveButton.clicked += OnConversationLogSaveClicked;
    }

    /// <summary>
    /// Rebuilds every row from scratch in the catalog's fixed order, so names and busy state are
    /// current. The selection highlight is then reapplied, because new rows start unmarked.
    /// </summary>
    private void BuildHomeRows()
    {
        if (_homeList == null)
            return;

        _homeList.Clear();
        // Busy is read once and baked into each row. Rows built while a switch is running stay
        // inert until the next rebuild, which happens after each switch completes.
        bool busy = CharacterSetService.IsBusy;
        for (int i = 0; i < CharacterSetPresetCatalog.OrderedFixedCharacterIds.Length; i++)
        {
            string id = CharacterSetPresetCatalog.OrderedFixedCharacterIds[i];
            string displayName = CharacterSetService.GetHomeAiDisplayName(id);
            VisualElement row = CreateHomeRow(id, displayName, busy);
            _homeList.Add(row);
        }
        RefreshHomeSelection();
    }

    /// <summary>
    /// Builds one row: a clickable area with thumbnail and name that selects the character, and a
    /// separate open button that switches if needed and then goes to the settings grid. The set id
    /// is stored in userData for RefreshHomeSelection.
    /// </summary>
    private VisualElement CreateHomeRow(string setId, string displayName, bool busy)
    {
        var row = new VisualElement();
        row.AddToClassList("character-home-row");
        row.userData = setId;

        var select = new VisualElement();
        select.AddToClassList("character-home-row-select");
        select.RegisterCallback<ClickEvent>(_ =>
        {
            if (!busy)
                SelectCharacterFromHomeAsync(setId);
        });

        var thumb = new VisualElement();
        thumb.AddToClassList("character-home-row-thumb");
        // Uses the portrait if one loads, otherwise a placeholder for that id. If both come back
        // null, the thumbnail keeps whatever background the stylesheet gives it.
        Sprite portrait = CharacterHomeThumbCatalog.TryLoadPortrait(setId)
                          ?? CharacterHomeThumbCatalog.GetOrCreateSolidPlaceholder(setId);
        if (portrait != null)
            thumb.style.backgroundImage = new StyleBackground(portrait);

        var nameLabel = new Label(displayName);
        nameLabel.AddToClassList("character-home-row-name");

        select.Add(thumb);
        select.Add(nameLabel);

        // The returned Task is not awaited here. The async method rechecks IsBusy itself, so a row
        // built before busy started still cannot start a second switch.
        var openButton = new Button(() => OpenSettingsFromHomeAsync(setId));
        openButton.text = "▶";
        openButton.AddToClassList("character-home-row-open");
        openButton.SetEnabled(!busy);

        row.Add(select);
        row.Add(openButton);
        return row;
    }

    /// <summary>
    /// Builds one button per catalog item. Utility items get a colour per item, and every other
    /// group shares one colour per group.
    /// </summary>
    private void BuildSettingsGrid()
    {
        if (_settingsGrid == null)
            return;

        _settingsGrid.Clear();
        foreach (CharacterSettingsGridItem item in CharacterSettingsGridCatalog.Items)
        {
            CharacterSettingsGridItem captured = item;
            Color background = item.Group == CharacterSettingsGridGroup.Utility
                ? CharacterSettingsGridColorsMac.GetUtilityItemColor(item)
                : CharacterSettingsGridColorsMac.GetGroupColor(item.Group);
            AddGridButton(item.Label, background, () => OnSettingsGridItemClicked(captured));
        }
    }

    /// <summary>
    /// The factory-reset item opens a confirmation dialog and never navigates. Every other item
    /// navigates only if its screen id maps to a known screen.
    /// </summary>
    private void OnSettingsGridItemClicked(CharacterSettingsGridItem item)
    {
        if (item.ActionKind == CharacterSettingsGridActionKind.ResetFactory)
        {
            ConfirmResetPreset();
            return;
        }

        if (TryMapGridScreenId(item.ScreenId, out CharacterMenuScreen screen))
            NavigateTo(screen);
    }

    /// <summary>
    /// Maps the grid's string ids to screens. An unknown id returns false with Home as a
    /// placeholder, so a mistyped id makes the button do nothing rather than jump to Home. Home and
    /// SettingsGrid themselves cannot be reached through this map.
    /// </summary>
    private static bool TryMapGridScreenId(string screenId, out CharacterMenuScreen screen)
    {
        switch (screenId)
        {
            case "Basics":
                screen = CharacterMenuScreen.Basics;
                return true;
            case "Personality":
                screen = CharacterMenuScreen.Personality;
                return true;
            case "SystemPrompt":
                screen = CharacterMenuScreen.SystemPrompt;
                return true;
            case "Model":
                screen = CharacterMenuScreen.Model;
                return true;
            case "Voice":
                screen = CharacterMenuScreen.Voice;
                return true;
            case "Background":
                screen = CharacterMenuScreen.Background;
                return true;
            case "TalkMode":
                screen = CharacterMenuScreen.TalkMode;
                return true;
            case "TalkTopics":
                screen = CharacterMenuScreen.TalkTopics;
                return true;
            case "Features":
                screen = CharacterMenuScreen.Features;
                return true;
            case "Emotion":
                screen = CharacterMenuScreen.Emotion;
                return true;
            case "Memory":
                screen = CharacterMenuScreen.Memory;
                return true;
            case "Todo":
                screen = CharacterMenuScreen.Todo;
                return true;
            case "ConversationLog":
                screen = CharacterMenuScreen.ConversationLog;
                return true;
            case "Position":
                screen = CharacterMenuScreen.Position;
                return true;
            default:
                screen = CharacterMenuScreen.Home;
                return false;
        }
    }

    /// <summary>
    /// The button face shows a caption shortened by the catalog's formatter, while the tooltip
    /// keeps the full label. RefreshSettingsGridState finds the reset button by that tooltip.
    /// </summary>
    private void AddGridButton(string label, Color background, Action onClick)
    {
        string caption = CharacterSettingsGridCatalog.FormatGridCaption(label, 6);
        var button = new Button(onClick);
        button.text = caption;
        button.AddToClassList("character-settings-grid-button");
        button.style.backgroundColor = background;
        button.tooltip = label;
        _settingsGrid.Add(button);
    }

    /// <summary>
    /// Going to the current screen is a no-op, so its content is not refreshed again. The
    /// leave-hooks run while _screen still names the old screen, because the features check reads
    /// _screen.
    /// </summary>
    private void NavigateTo(CharacterMenuScreen screen)
    {
        if (_screen == screen)
            return;

        // 対話モード画面を離れるとき、編集中の段取りを必要に応じて履歴へ残してから次へ進む。
        if (_screen == CharacterMenuScreen.TalkMode && screen != CharacterMenuScreen.TalkMode)
            _view.CommitTalkModeDraft();

        // 機能スイッチ画面を離れるとき、AI の再接続が必要ならここで行う。
        if (LeavingFeaturesScreen())
            TryReconnectAfterFeaturesChange();

        // Order matters: state first, then visibility, then content. Content refresh reads _screen
        // and may depend on the panel already being displayed.
        _screen = screen;
        ApplyScreenVisibility();
        RefreshScreenContent();
    }

    /// <summary>
    /// Goes to the screen returned by CharacterMenuNavigation.ParentOf. When that equals the
    /// current screen there is nowhere to go, and the click is ignored.
    /// </summary>
    private void OnBackClicked()
    {
        var parent = CharacterMenuNavigation.ParentOf(_screen);
        if (parent == _screen)
            return;

        // On Basics or Personality with unsaved form edits, navigation is handed to the manager as
        // a callback. The back step happens only when the manager invokes it, so unsaved edits are
        // not silently left behind.
        if (_screen == CharacterMenuScreen.Basics || _screen == CharacterMenuScreen.Personality)
        {
            if (_view.IsPersonalityFormDirty)
            {
                _manager.RequestProfileSettingsApplyIfDirty(FinishNavigateBack);
                return;
            }
        }

        FinishNavigateBack();

        // The parent is captured before the possible deferral, so a delayed callback still returns
        // to the parent of the screen the user pressed back on. It repeats NavigateTo's
        // leave-hooks without the same-screen check.
        void FinishNavigateBack()
        {
            // 対話モードを離れるとき、編集中の段取りを履歴へ残してから戻る。
            if (_screen == CharacterMenuScreen.TalkMode)
                _view.CommitTalkModeDraft();
            // 機能スイッチ画面を離れるとき、AI の再接続が必要ならここで行う。
            if (LeavingFeaturesScreen())
                TryReconnectAfterFeaturesChange();

            _screen = parent;
            ApplyScreenVisibility();
            RefreshScreenContent();
        }
    }

    /// <summary>
    /// True only when leaving the features screen with a pending change. Merely visiting the screen
    /// without toggling does not reconnect.
    /// </summary>
    private bool LeavingFeaturesScreen()
    {
        return _screen == CharacterMenuScreen.Features && _featuresNeedReconnect;
    }

    /// <summary>
    /// The nav header and back button show on every screen except Home. Each panel is displayed
    /// only when _screen matches it, so at most one content panel is visible. The Model screen
    /// reuses the panel found by the name hub-panel.
    /// </summary>
    private void ApplyScreenVisibility()
    {
        bool inHub = _screen != CharacterMenuScreen.Home;

        SetDisplay(_navHeader, inHub);
        SetDisplay(_navBackButton, inHub);
        if (_navTitleLabel != null)
            _navTitleLabel.text = CharacterMenuNavigation.TitleOf(_screen);

        SetDisplay(_homePanel, _screen == CharacterMenuScreen.Home);
        SetDisplay(_settingsGridPanel, _screen == CharacterMenuScreen.SettingsGrid);
        SetDisplay(_basicsPanel, _screen == CharacterMenuScreen.Basics);
        SetDisplay(_hubPanel, _screen == CharacterMenuScreen.Model);
        SetDisplay(_voicePanel, _screen == CharacterMenuScreen.Voice);
        SetDisplay(_personalityDetailPanel, _screen == CharacterMenuScreen.Personality);
        SetDisplay(_emotionPanel, _screen == CharacterMenuScreen.Emotion);
        SetDisplay(_memoryPanel, _screen == CharacterMenuScreen.Memory);

        SetDisplay(_talkModePanel, _screen == CharacterMenuScreen.TalkMode);
        SetDisplay(_talkTopicsPanel, _screen == CharacterMenuScreen.TalkTopics);
        SetDisplay(_systemPromptPanel, _screen == CharacterMenuScreen.SystemPrompt);
        SetDisplay(_featuresPanel, _screen == CharacterMenuScreen.Features);
        SetDisplay(_todoPanel, _screen == CharacterMenuScreen.Todo);
        SetDisplay(_backgroundPanel, _screen == CharacterMenuScreen.Background);
        SetDisplay(_conversationLogPanel, _screen == CharacterMenuScreen.ConversationLog);
        SetDisplay(_positionPanel, _screen == CharacterMenuScreen.Position);
    }

    /// <summary>
    /// Reloads data for the newly shown screen. Screens with no case here, such as Model, only
    /// change visibility.
    /// </summary>
    private void RefreshScreenContent()
    {
        switch (_screen)
        {
            case CharacterMenuScreen.Home:
                BuildHomeRows();
                break;

            case CharacterMenuScreen.SettingsGrid:
                RefreshSettingsGridState();
                break;

            case CharacterMenuScreen.Basics:
            case CharacterMenuScreen.Personality:
                _view.RefreshPersonalitySectionFromStore();
                _manager.RefreshPersonalityActionAvailability();
                break;

            case CharacterMenuScreen.Voice:
                _view.OnVoiceTabSelectedPublic();
                break;

            case CharacterMenuScreen.Emotion:
                _view.SetupEmotionSectionPublic();
                break;

            case CharacterMenuScreen.TalkMode:
                // Wiring is ensured before the draft is started, so the draft loads into controls
                // that already have handlers.
                _view.EnsureCharacterTalkSectionWired();
                // 編集中の段取りを読み込む。
                _view.BeginTalkModeDraft();
                break;

            case CharacterMenuScreen.TalkTopics:
                _view.EnsureCharacterTalkSectionWired();
                _view.SyncAiSectionFromControllerPublic();
                BuildTalkTopicsGrid();
                break;

            case CharacterMenuScreen.SystemPrompt:
                RefreshSystemPromptPanel();
                break;

            case CharacterMenuScreen.Features:
                BuildFeaturesGrid();
                break;

            case CharacterMenuScreen.Todo:
                RebuildTodoList();
                break;

            case CharacterMenuScreen.Background:
                RefreshBackgroundPanel();
                break;

            case CharacterMenuScreen.ConversationLog:
                // The list is rebuilt, then subscribed for live updates, then sized. Sizing is
                // deferred, because the list's layout is not measured until after this pass.
                RebuildConversationLogList();
                WireConversationLogEvents();
                ScheduleConversationLogScrollHeightUpdate();
                break;

            case CharacterMenuScreen.Position:
                RefreshPositionPanel();
                break;
        }
    }

    /// <summary>
    /// Enables or disables existing buttons without rebuilding them. Everything is disabled while a
    /// set operation is busy. The reset button also needs the selected set to be a fixed preset,
    /// the same rule ConfirmResetPreset checks.
    /// </summary>
    private void RefreshSettingsGridState()
    {
        if (_settingsGrid == null)
            return;

        bool busy = CharacterSetService.IsBusy;
        bool resetAvailable = CharacterSetPresetCatalog.IsFixedCharacterId(
            CharacterSetStore.GetSelectedSetId());

        for (int i = 0; i < _settingsGrid.childCount; i++)
        {
            if (_settingsGrid[i] is not Button button)
                continue;

            if (button.tooltip == "初期に戻す")
                button.SetEnabled(!busy && resetAvailable);
            else
                button.SetEnabled(!busy);
        }
    }

    /// <summary>
    /// Applies the selected set's tracking settings to the scene's VrmTrackMouse, if one exists,
    /// before showing them. A set with no stored value shows the toggle as on.
    /// </summary>
    private void RefreshPositionPanel()
    {
        string setId = CharacterSetStore.GetSelectedSetId();
        VrmTrackMouse trackMouse = UnityEngine.Object.FindAnyObjectByType<VrmTrackMouse>();
        trackMouse?.ApplyForSet(setId);

        if (_positionMouseTrackToggle != null)
        {
            bool enabled = MouseTrackSettingsStore.LoadForSet(setId, out bool persisted)
                ? persisted
                : true;
            // Sets the value without raising a change event, so loading the panel does not run
            // OnPositionMouseTrackChanged.
            _positionMouseTrackToggle.SetValueWithoutNotify(enabled);
            // The toggle can only be used when a tracker exists and no set operation is running.
            _positionMouseTrackToggle.SetEnabled(trackMouse != null && !CharacterSetService.IsBusy);
        }

        if (_positionResetButton != null)
            _positionResetButton.SetEnabled(!CharacterSetService.IsBusy);
    }

    /// <summary>
    /// Looks up the tracker at change time, not cached, so a tracker recreated after a character
    /// switch is still found. With none in the scene, only a warning is logged.
    /// </summary>
    private void OnPositionMouseTrackChanged(ChangeEvent<bool> evt)
    {
        if (evt == null)
            return;

        VrmTrackMouse trackMouse = UnityEngine.Object.FindAnyObjectByType<VrmTrackMouse>();
        if (trackMouse == null)
        {
            Debug.LogWarning("CharacterMenuController: VrmTrackMouse が見つかりません。");
            return;
        }

        trackMouse.TrackMouseEnabled = evt.newValue;
    }

    /// <summary>
    /// Does nothing when no CameraController instance exists.
    /// </summary>
    private void ResetCharacterCameraPosition()
    {
        CameraController.Instance?.ResetToFactoryForActiveSet();
    }

    /// <summary>
    /// Switches the active character from a home row. It returns early while busy, or when the id
    /// already matches the selection ignoring case.
    /// </summary>
    private async Task SelectCharacterFromHomeAsync(string setId)
    {
        if (CharacterSetService.IsBusy)
            return;
        if (string.Equals(setId, CharacterSetStore.GetSelectedSetId(), StringComparison.OrdinalIgnoreCase))
            return;

        // Runs before ApplyCharacterSetAsync, while the old set is still the selected one.
        CharacterSetService.SyncSelectedSetFromActiveConfig();

        _view.SetLoadingVisible(true, "切り替え中…");
        (bool ok, string message) result;
        // The overlay is hidden in finally, so a throwing switch cannot leave it up. In that case
        // the exception propagates and the rows are not rebuilt.
        try
        {
            result = await _manager.ApplyCharacterSetAsync(setId);
        }
        finally
        {
            _view.SetLoadingVisible(false, null);
        }

        // Rows are rebuilt on success and on failure, so names, highlight and busy state match
        // whichever set ended up active. An error dialog is shown only on failure.
        BuildHomeRows();
        if (!result.ok)
            _view.ShowCharacterSetMessageDialog(result.message);
    }

    /// <summary>
    /// Only fixed preset ids can open settings. A different character is switched to first with the
    /// same overlay pattern as a row click, and a failed switch stays on Home after showing the
    /// message.
    /// </summary>
    private async Task OpenSettingsFromHomeAsync(string setId)
    {
        if (CharacterSetService.IsBusy)
            return;
        if (!CharacterSetPresetCatalog.IsFixedCharacterId(setId))
            return;

        if (!string.Equals(setId, CharacterSetStore.GetSelectedSetId(), StringComparison.OrdinalIgnoreCase))
        {
            CharacterSetService.SyncSelectedSetFromActiveConfig();

            _view.SetLoadingVisible(true, "切り替え中…");
            (bool ok, string message) result;
            try
            {
                result = await _manager.ApplyCharacterSetAsync(setId);
            }
            finally
            {
                _view.SetLoadingVisible(false, null);
            }

            BuildHomeRows();
            if (!result.ok)
            {
                _view.ShowCharacterSetMessageDialog(result.message);
                return;
            }
        }

        // Reached either when the set was already selected or after a successful switch, so the
        // grid always opens for the active set.
        _settingsContextSetId = setId;
        NavigateTo(CharacterMenuScreen.SettingsGrid);
    }

    /// <summary>
    /// Has the same guards as the reset button's enabled state: nothing while busy and nothing for
    /// non-preset sets. The reset itself starts only from the dialog's confirm callback.
    /// </summary>
    private void ConfirmResetPreset()
    {
        if (CharacterSetService.IsBusy)
            return;
        if (!CharacterSetPresetCatalog.IsFixedCharacterId(CharacterSetStore.GetSelectedSetId()))
            return;

        string name = CharacterSetService.GetSelectedDisplayName();
        _view.ShowConfirmDialog(
            "初期状態に戻す",
            CharacterFactoryReset.ConfirmMessage(name),
            "削除する",
            () => ResetSelectedPresetAsync());
    }

    /// <summary>
    /// Shows the overlay, awaits the service reset, then reloads the personality section and home
    /// rows. Any non-blank message is shown whether the reset succeeded or not, and the overlay is
    /// cleared in finally.
    /// </summary>
    private async Task ResetSelectedPresetAsync()
    {
        _view.SetLoadingVisible(true, "初期化中…");
        try
        {
            (bool ok, string message) result = await CharacterSetService.ResetSelectedPresetAsync();
            _view.RefreshPersonalitySectionFromStore();
            RefreshHome();

            if (!string.IsNullOrWhiteSpace(result.message))
                _view.ShowCharacterSetMessageDialog(result.message);
        }
        finally
        {
            _view.SetLoadingVisible(false, null);
        }
    }

    // --- 機能スイッチ画面 ---

    private async void TryReconnectAfterFeaturesChange()
    {
        // The flag is cleared before the await. A second leave while the reconnect is still
        // running does nothing instead of starting another reconnect.
        if (!_featuresNeedReconnect)
            return;
        _featuresNeedReconnect = false;

        // The function registry is invalidated again right before reconnecting, so the new session
        // sees the current feature switches.
        UnityEngine.Object.FindAnyObjectByType<AssistantFunctionHost>()?.InvalidateFunctionRegistry();
        await _view.ReconnectVoiceAfterConfigSaveAsync();
    }

    // --- ToDo画面 ---

    private void RebuildTodoList()
    {
        // Rebuilds the whole list from the store's active items on each call. Each remove button
        // captures its own item id, then rebuilds the list whatever TryRemove returned.
        if (_todoList == null)
            return;
        _todoList.Clear();
        List<CharacterTodoStore.TodoSnapshot> todos = CharacterTodoStore.GetActiveTodos();
        for (int i = 0; i < todos.Count; i++)
        {
            CharacterTodoStore.TodoSnapshot todo = todos[i];
            string id = todo.Id;
            var row = new VisualElement();
            row.AddToClassList("character-todo-row");
            var text = new Label(todo.Text);
            text.AddToClassList("character-todo-text");
            row.Add(text);
            var remove = new Button(() =>
            {
                CharacterTodoStore.TryRemove(id, out _);
                RebuildTodoList();
            });
            remove.text = "削除";
            remove.AddToClassList("character-todo-remove");
            row.Add(remove);
            _todoList.Add(row);
        }
    }

    /// <summary>
    /// Whitespace-only input is ignored. The input is cleared only when the add succeeds, so a
    /// failed add leaves the text for another try. A null error from the store falls back to a
    /// fixed message.
    /// </summary>
    private void OnTodoAddClicked()
    {
        string title = _todoInput != null ? (_todoInput.value ?? string.Empty).Trim() : string.Empty;
        if (string.IsNullOrWhiteSpace(title))
            return;
        if (!CharacterTodoStore.TryAdd(title, null, out _, out string error))
        {
            _view.ShowCharacterSetMessageDialog(error ?? "ToDo を追加できませんでした。");
            return;
        }
        if (_todoInput != null)
            _todoInput.value = string.Empty;
        RebuildTodoList();
    }

    // --- 背景画面 ---

    private void RefreshBackgroundPanel()
    {
        // The checks run in a fixed order. No image comes first, then camera feed, then a
        // user-saved photo, and anything else shows the default label. A camera-feed setup
        // therefore never reports as a photo even if one is saved.
        Label status = _backgroundPanel?.Q<Label>("character-background-status");
        if (status == null)
            return;
        if (!ConversationBackgroundStore.HasImage())
        {
            status.text = "未設定";
        }
        else if (ConversationBackgroundStore.UsesCameraFeed())
        {
            status.text = "カメラ";
        }
        else if (ConversationBackgroundStore.HasUserSavedImage())
        {
            status.text = "写真あり";
        }
        else
        {
            status.text = "既定";
        }
    }

    /// <summary>
    /// A cancelled picker returns null or empty and changes nothing. After a successful import the
    /// background view reloads before the status label updates.
    /// </summary>
    private void PickBackgroundImage()
    {
        string path = StandaloneFilePicker.TryPickImageFile();
        if (string.IsNullOrEmpty(path))
            return;
        if (!ConversationBackgroundStore.TryImportFromFile(path))
        {
            _view.ShowCharacterSetMessageDialog("写真を読み込めませんでした。\n.png / .jpg / .jpeg の画像を選んでください。");
            return;
        }
        ConversationBackgroundView.Instance?.Reload();
        RefreshBackgroundPanel();
    }

    /// <summary>
    /// Clear and factory reset follow the same sequence as picking: change the store, reload the
    /// live background view if present, then update the status label.
    /// </summary>
    private void ClearBackground()
    {
        ConversationBackgroundStore.Clear();
        ConversationBackgroundView.Instance?.Reload();
        RefreshBackgroundPanel();
    }

    private void ResetBackgroundToFactory()
    {
        ConversationBackgroundStore.ResetToFactoryDefault();
        ConversationBackgroundView.Instance?.Reload();
        RefreshBackgroundPanel();
    }

    // --- 会話ログ ---

    private void OnPersonalityPanelGeometryChanged(GeometryChangedEvent evt)
    {
        // The subscription stays registered on every screen, but the recompute is scheduled only
        // while the conversation log is showing.
        if (_screen == CharacterMenuScreen.ConversationLog)
            ScheduleConversationLogScrollHeightUpdate();
    }

    /// <summary>
    /// Does nothing while a recompute is already pending, so a burst of geometry events runs one
    /// update. Delay 0 runs it on a later scheduler tick, after layout has produced sizes.
    /// </summary>
    private void ScheduleConversationLogScrollHeightUpdate()
    {
        if (_conversationLogScroll == null || _conversationLogHeightScheduled != null)
            return;

        _conversationLogHeightScheduled = _conversationLogScroll.schedule.Execute(() =>
        {
            // The pending handle is cleared before updating, so a geometry change caused by the
            // new height can schedule another pass.
            _conversationLogHeightScheduled = null;
            UpdateConversationLogScrollHeight();
        });
        _conversationLogHeightScheduled.StartingIn(0);
    }

    /// <summary>
    /// Gives the scroll view a fixed height: the available viewport minus the other controls, minus
    /// 4 px. With flex grow and shrink off, the list cannot push the panel taller. For example,
    /// viewport 600 and chrome 150 give 446 px, and viewport 200 with chrome 150 gives 46, which is
    /// clamped up to 120.
    /// </summary>
    private void UpdateConversationLogScrollHeight()
    {
        if (_conversationLogScroll == null || _conversationLogPanel == null)
            return;
        if (_screen != CharacterMenuScreen.ConversationLog)
            return;

        float viewportHeight = ResolveTabContentViewportHeight();
        // A height of 1 px or less means layout has not run yet. The update is skipped, and a
        // later geometry change will trigger it again.
        if (viewportHeight <= 1f)
            return;

        float chromeHeight = MeasureConversationLogChromeHeight();
        float scrollMax = Mathf.Max(120f, viewportHeight - chromeHeight - 4f);

        _conversationLogScroll.style.flexGrow = 0f;
        _conversationLogScroll.style.flexShrink = 0f;
        _conversationLogScroll.style.height = scrollMax;
        _conversationLogScroll.style.maxHeight = scrollMax;
        _conversationLogScroll.style.minHeight = 120f;
    }

    /// <summary>
    /// Walks four ancestors up from the panel to reach the tab root. From the tab's height it
    /// subtracts the named header, the tab bar and the tab's vertical padding, with a floor of 120.
    /// For example, 800 − 60 − 40 − 16 gives 684.
    /// </summary>
    private float ResolveTabContentViewportHeight()
    {
        VisualElement body = _personalityPanel?.parent;
        VisualElement tabContentInner = body?.parent;
        VisualElement tabContents = tabContentInner?.parent;
        VisualElement personalityTab = tabContents?.parent;

        if (personalityTab != null && tabContents != null)
        {
            float tabHeight = personalityTab.layout.height;
            if (tabHeight > 1f)
            {
                float contentsMax = tabHeight;
                float headerH = personalityTab.Q<VisualElement>("menu-header")?.layout.height ?? 0f;
                float tabBarH = personalityTab.Q<VisualElement>("tab-bar")?.layout.height ?? 0f;
                float tabBodyPad = personalityTab.resolvedStyle.paddingTop
                                   + personalityTab.resolvedStyle.paddingBottom;
                return Mathf.Max(120f, contentsMax - headerH - tabBarH - tabBodyPad);
            }
        }

        // Falls back to the immediate parent's measured height, and then to a fixed 320 when
        // nothing has been laid out yet.
        if (body != null && body.layout.height > 1f)
            return body.layout.height;

        return 320f;
    }

    /// <summary>
    /// Adds up the vertical space taken by everything except the scroll view: the nav header when
    /// shown, the panel's padding, each visible sibling with its margins, and the scroll view's own
    /// margins. Hidden children take no space and are skipped.
    /// </summary>
    private float MeasureConversationLogChromeHeight()
    {
        float height = 0f;
        if (_navHeader != null && _navHeader.resolvedStyle.display != DisplayStyle.None)
        {
            height += _navHeader.layout.height;
            height += _navHeader.resolvedStyle.marginTop + _navHeader.resolvedStyle.marginBottom;
        }

        height += _conversationLogPanel.resolvedStyle.paddingTop
                  + _conversationLogPanel.resolvedStyle.paddingBottom;

        foreach (VisualElement child in _conversationLogPanel.Children())
        {
            if (child == _conversationLogScroll)
                continue;
            if (child.resolvedStyle.display == DisplayStyle.None)
                continue;
            height += child.layout.height;
            height += child.resolvedStyle.marginTop + child.resolvedStyle.marginBottom;
        }

        height += _conversationLogScroll.resolvedStyle.marginTop
                  + _conversationLogScroll.resolvedStyle.marginBottom;
        return height;
    }

    /// <summary>
    /// Clears and rebuilds every row from the live controller's entries. With no controller or no
    /// entries, one placeholder label is shown instead.
    /// </summary>
    private void RebuildConversationLogList()
    {
        if (_conversationLogList == null)
            return;

        _conversationLogList.Clear();
        LiveVoiceConversationController controller = ResolveLiveController();
        IReadOnlyList<ConversationLogEntry> entries = controller != null
            ? controller.ConversationLogEntries
            : Array.Empty<ConversationLogEntry>();

        if (entries.Count == 0)
        {
            var empty = new Label("会話ログはまだありません。");
            empty.AddToClassList("conversation-log-empty");
            _conversationLogList.Add(empty);
            return;
        }

        // Speaker names are read once for the whole list. Entries not marked as the user are
        // labelled with the AI name.
        LiveVoiceConversationController.GetConversationLogSpeakerNames(out string userName, out string aiName);

        for (int i = 0; i < entries.Count; i++)
        {
            ConversationLogEntry entry = entries[i];
            bool isUser = entry.Role == ConversationLogRole.User;

            var row = new VisualElement();
            row.AddToClassList("conversation-log-row");
            row.AddToClassList(isUser ? "conversation-log-row-user" : "conversation-log-row-ai");

            var speaker = new Label(isUser ? userName : aiName);
            speaker.AddToClassList("conversation-log-speaker");

            var text = new Label(entry.Text ?? string.Empty);
            text.AddToClassList("conversation-log-text");

            row.Add(speaker);
            row.Add(text);
            _conversationLogList.Add(row);
        }
    }

    /// <summary>
    /// Unsubscribes first, so repeated visits to the log screen hold a single subscription. It then
    /// subscribes to whichever controller resolves now.
    /// </summary>
    private void WireConversationLogEvents()
    {
        UnwireConversationLogEvents();
        _conversationLogEventsController = ResolveLiveController();
        if (_conversationLogEventsController != null)
            _conversationLogEventsController.ConversationLogChanged += OnConversationLogChanged;
    }

    private void UnwireConversationLogEvents()
    {
        if (_conversationLogEventsController != null)
            _conversationLogEventsController.ConversationLogChanged -= OnConversationLogChanged;
        _conversationLogEventsController = null;
    }

    /// <summary>
    /// Ignores changes while another screen is showing. The list is rebuilt the next time the log
    /// screen opens.
    /// </summary>
    private void OnConversationLogChanged()
    {
        if (_screen == CharacterMenuScreen.ConversationLog)
            RebuildConversationLogList();
    }

    /// <summary>
    /// After confirmation, both the live controller's in-memory log and the stored log for the
    /// selected set are cleared. The list is then rebuilt, and shows the empty placeholder.
    /// </summary>
    private void OnConversationLogClearClicked()
    {
        _view.ShowConfirmDialog(
            "会話ログを消去",
            "表示中の会話ログを消去しますか？",
            "消去する",
            () =>
            {
                LiveVoiceConversationController controller = ResolveLiveController();
                controller?.ClearConversationLog();
                CharacterConversationLogStore.Clear(CharacterSetStore.GetSelectedSetId());
                RebuildConversationLogList();
            });
    }

    /// <summary>
    /// Copies the live entries to the clipboard through the formatter. A dialog reports the result
    /// either way, and a null error falls back to a generic failure text.
    /// </summary>
    private void OnConversationLogSaveClicked()
    {
        LiveVoiceConversationController controller = ResolveLiveController();
        if (controller == null)
        {
            _view.ShowCharacterSetMessageDialog("会話ログをコピーできませんでした。");
            return;
        }

        bool ok = ConversationLogFormatter.TryCopyToClipboard(
            controller.ConversationLogEntries,
            out string error);
        _view.ShowCharacterSetMessageDialog(
            ok ? "会話ログをコピーしました。" : error ?? "会話ログのコピーに失敗しました。");
    }

    /// <summary>
    /// Prefers the static Instance and falls back to searching the scene. Returns null when neither
    /// finds one, and callers handle that.
    /// </summary>
    private static LiveVoiceConversationController ResolveLiveController()
    {
        LiveVoiceConversationController controller = LiveVoiceConversationController.Instance;
        if (controller == null)
            controller = UnityEngine.Object.FindAnyObjectByType<LiveVoiceConversationController>();
        return controller;
    }

    /// <summary>
    /// Missing elements are skipped, so panels absent from the layout never cause errors when
    /// screens change.
    /// </summary>
    private static void SetDisplay(VisualElement element, bool visible)
    {
        if (element == null)
            return;
        element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // --- システム指示画面 ---

    private void RefreshSystemPromptPanel()
    {
        // Each refresh reads the instruction from the config store again, after making sure a
        // bundled default exists. Entering edit mode therefore starts from the stored text, not
        // from leftover editor content.
        CharacterConfigStore.EnsureBundledSystemInstructionIfMissing();
        CharacterConfigStore.TryLoad(out _, out _, out _, out _, out _, out _, out string savedInstruction);

        _systemPromptLoaded = savedInstruction ?? string.Empty;
        bool editing = _systemPromptEditing;

        // View mode shows the label and edit button, and edit mode shows the editor with save and
        // cancel. The reset button's display is not touched here.
        SetDisplay(_systemPromptViewer, !editing);
        SetDisplay(_systemPromptEditor, editing);
        SetDisplay(_systemPromptEditButton, !editing);
        SetDisplay(_systemPromptSaveButton, editing);
        SetDisplay(_systemPromptCancelButton, editing);

        if (editing && _systemPromptEditor != null)
        {
            _systemPromptEditor.value = _systemPromptLoaded;
            return;
        }

        if (_systemPromptViewer != null)
        {
            // A blank or whitespace-only instruction shows a placeholder text instead of an empty
            // label.
            _systemPromptViewer.text = string.IsNullOrWhiteSpace(_systemPromptLoaded)
                ? "（まだ文がありません）"
                : _systemPromptLoaded;
        }
    }

    /// <summary>
    /// Begin and cancel only flip the mode and redraw. Cancel discards editor changes because the
    /// redraw reloads from the store.
    /// </summary>
    private void BeginSystemPromptEdit()
    {
        _systemPromptEditing = true;
        RefreshSystemPromptPanel();
    }

    private void CancelSystemPromptEdit()
    {
        _systemPromptEditing = false;
        RefreshSystemPromptPanel();
    }

    /// <summary>
    /// Compares the editor text with the loaded text using an ordinal compare. Only a real change
    /// is written, synced into the selected set and followed by a reconnect. Edit mode closes in
    /// every case, and the reconnect is awaited only after the panel is redrawn.
    /// </summary>
    private async void SaveSystemPromptFromEditor()
    {
        string next = _systemPromptEditor != null
            ? _systemPromptEditor.value ?? string.Empty
            : _systemPromptLoaded;

        bool changed = !string.Equals(next, _systemPromptLoaded, StringComparison.Ordinal);
        if (changed)
        {
            CharacterConfigStore.WriteSystemInstruction(next);
            _systemPromptLoaded = next;
            CharacterSetService.SyncSelectedSetFromActiveConfig();
        }

        _systemPromptEditing = false;
        RefreshSystemPromptPanel();

        if (changed)
            await _view.ReconnectVoiceAfterConfigSaveAsync();
    }

    /// <summary>
    /// When the service cannot restore the preset's instruction, a message is shown and the panel
    /// state is left as is. On success the restored text is reloaded, edit mode closes, and the
    /// voice session always reconnects.
    /// </summary>
    private async void ResetSystemPromptToDefault()
    {
        if (!CharacterSetService.TryResetSelectedSystemInstructionToFactory())
        {
            _view.ShowCharacterSetMessageDialog("このキャラの初期の指示文を取得できませんでした。");
            return;
        }

        CharacterConfigStore.TryLoad(
            out _,
            out _,
            out _,
            out _,
            out _,
            out _,
            out string instruction);
        _systemPromptLoaded = instruction ?? string.Empty;
        _systemPromptEditing = false;
        RefreshSystemPromptPanel();
        await _view.ReconnectVoiceAfterConfigSaveAsync();
    }

    // --- 機能スイッチ画面（オン/オフ切り替えボタン） ---

    private void BuildFeaturesGrid()
    {
        // The grid builder receives the toggle handler, and each button calls it with its feature.
        CharacterMenuToggleGrid.FillFeatures(_featuresGrid, ToggleAssistantFeature);
    }

    /// <summary>
    /// Lets outside code ask for a redraw of the talk-topics grid. It does nothing unless that
    /// screen is showing.
    /// </summary>
    public void RefreshTalkTopicsGrid()
    {
        if (_screen != CharacterMenuScreen.TalkTopics)
            return;
        BuildTalkTopicsGrid();
    }

    /// <summary>
    /// Reads each topic's state through the live controller. Without a controller every topic reads
    /// as off, and toggling is ignored.
    /// </summary>
    private void BuildTalkTopicsGrid()
    {
        LiveVoiceConversationController controller = LiveVoiceConversationController.Instance;
        CharacterMenuToggleGrid.FillTalkTopics(
            _talkTopicsGrid,
            index => controller != null && controller.GetProactivePresetTopicEnabled(index),
            ToggleTalkTopic);
    }

    /// <summary>
    /// Flips one topic by its storage index, saves the proactive settings to disk, syncs them into
    /// the selected set, then redraws the grid to show the new state.
    /// </summary>
    private void ToggleTalkTopic(int storageIndex)
    {
        LiveVoiceConversationController controller = LiveVoiceConversationController.Instance;
        if (controller == null)
            return;

        bool newState = !controller.GetProactivePresetTopicEnabled(storageIndex);
        controller.SetProactivePresetTopicEnabled(storageIndex, newState);
        controller.SaveProactiveAiSettingsToDisk();
        CharacterSetService.SyncSelectedSetTalkFromActiveStores();
        BuildTalkTopicsGrid();
    }

    /// <summary>
    /// Flips one feature in the settings store and invalidates the function registry at once. The
    /// costly voice reconnect is deferred by setting the flag, which the leave-hook in NavigateTo
    /// or the back button acts on.
    /// </summary>
    private void ToggleAssistantFeature(AssistantFunctionFeature feature)
    {
        bool next = !AssistantFunctionSettingsStore.IsEnabled(feature);
        AssistantFunctionSettingsStore.SetEnabled(feature, next);

        // タブを開いている間は AI の再接続を見送り、離れるときにまとめて再接続する。
        UnityEngine.Object.FindAnyObjectByType<AssistantFunctionHost>()?.InvalidateFunctionRegistry();
        _featuresNeedReconnect = true;

        BuildFeaturesGrid();
    }
}
