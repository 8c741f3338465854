/*
 * Hosts the application's UI Toolkit menu and acts as the single surface that other components
 * call, while eight lazily created section controllers do the work. Each controller receives this
 * component and reads and writes its internal element fields and flags, so all sections share one
 * set of element references and wiring state. EnsureUiBuilt loads the layout, binds every named
 * element and then runs each section's setup in a fixed order, with more wiring deferred to the
 * panel scheduler. Update retries mic, mute and affection wiring on every frame once built. User
 * actions leave through the public events, which the controllers fire via the Raise methods.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pixiv.VroidSdk.Api.DataModel;
using UnityEngine;
using VrmAiFriend;
using UnityEngine.UIElements;
using FontAsset = UnityEngine.TextCore.Text.FontAsset;

/// <summary>
/// メニュー UI。Resources/UI/VrmMenu.uxml + VrmMenu.uss（UI Toolkit）。旧 uGUI（VrmMenuCanvas）は使用しない。
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(VrmMenuManager))]
[RequireComponent(typeof(UIDocument))]
public class VrmMenuView : MonoBehaviour
{
    internal const string DefaultAivisSpeakerName = "コハク";
    internal const string DefaultAivisStyleName = "ノーマル";
    internal const string MenuUxmlPath = "UI/VrmMenu";
    internal const string MenuUssPath = "UI/VrmMenu";
    internal const string ThemePath = "UI/VrmMenuTheme";
    internal const string VroidHubHomeUrl = "https://hub.vroid.com/";
    internal const string GeminiAiStudioUrl = "https://aistudio.google.com/welcome?hl=ja";
    internal const string MenuFontPath = "Fonts/Inter-Regular";
    internal const string MenuFontAssetPath = "UI/MenuFontAsset";
    internal const string ModalTitle = "モデルデータ利用条件";

    /// <summary>
    /// Each controller is created on first access and then reused, so every call path, including
    /// OnEnable's handler subscriptions and OnDestroy's Dispose calls, works with the same
    /// instance; accessing one for the first time from OnDestroy creates it just to dispose it.
    /// </summary>
    internal VrmMenuShellController Shell => _shellController ?? (_shellController = new VrmMenuShellController(this));
    internal VrmMenuDialogs Dialogs => _dialogs ?? (_dialogs = new VrmMenuDialogs(this));
    internal VrmMenuSettingsPanel SettingsPanelController => _settingsPanelController ?? (_settingsPanelController = new VrmMenuSettingsPanel(this));
    internal VrmMenuVoicePanel VoicePanelController => _voicePanelController ?? (_voicePanelController = new VrmMenuVoicePanel(this));
    internal VrmMenuAiStatusPanel AiStatusPanel => _aiStatusPanel ?? (_aiStatusPanel = new VrmMenuAiStatusPanel(this));
    internal VrmMenuPersonalityForm PersonalityForm => _personalityForm ?? (_personalityForm = new VrmMenuPersonalityForm(this));
    internal VrmMenuHubSection HubSection => _hubSection ?? (_hubSection = new VrmMenuHubSection(this));
    internal VrmMenuCameraEmotionSection CameraEmotionSection => _cameraEmotionSection ?? (_cameraEmotionSection = new VrmMenuCameraEmotionSection(this));

    /// <summary>
    /// Raised only through the internal Raise methods below, so the section controllers can signal
    /// user actions without holding references to subscribers.
    /// </summary>
    public event Action OnSelectHeartedModelsClicked;
    public event Action OnHubResetModelClicked;
    public event Action<int> OnHubModelSelected;
    public event Action OnModalConfirmed;
    public event Action OnModalCancelled;
    public event Action OnShowCreditClicked;
    /// <summary>
    /// The two actions passed to subscribers are the continue and discard callbacks that
    /// RaisePersonalityUnappliedLeaveRequested receives.
    /// </summary>
    public event Action<Action, Action> OnPersonalityUnappliedLeaveRequested;
    public event Action OnPersonalityApplyClicked;
    public event Action OnPersonalityBasicsResetClicked;
    public event Action OnPersonalityTraitsResetClicked;
    public event Action OnPersonalityClearMemoryClicked;
    public event Action OnPersonalityMemoryItemDeleted;
    public event Action<string> OnCharacterSetSelected;
    public event Action OnCharacterSetCreateClicked;
    public event Action OnCharacterSetDeleteClicked;
    public event Action<string> OnGeminiApiKeySaveClicked;
    public event Action OnTransparencyToggleClicked;

    /// <summary>
    /// Taken from the component or added in EnsureUiBuilt, which makes it non-null after the first
    /// build attempt even if the layout asset is missing.
    /// </summary>
    internal UIDocument _uiDocument;
    /// <summary>
    /// Created once and reused across rebuilds; EnsurePanelSettings rewrites its scale mode,
    /// sorting order and theme on each build.
    /// </summary>
    internal PanelSettings _runtimePanelSettings;

    /// <summary>
    /// Applied only when _menuFontInitialized is true; ApplyLoadingOverlayStyle,
    /// ApplyMuteOverlayStyle and ApplyFontToElement all skip the font when the flag is false.
    /// </summary>
    internal FontDefinition _menuFontDefinition;
    internal bool _menuFontInitialized;

    // UI Toolkit elements
    internal VisualElement _appRoot;
    internal VisualElement _menuRoot;
    internal Label _hubStatusValueLabel;
    internal Button _hubSelectHeartedButton;
    internal Button _hubShowCreditButton;
    internal Button _hubOpenButton;
    internal Button _hubResetModelButton;
    internal ListView _hubHeartsList;
    /// <summary>
    /// These three arrays run in parallel by index: BindUiReferences fills slot i of the slider and
    /// description label for the i-th personality definition, and only up to seven slots are ever
    /// bound.
    /// </summary>
    internal readonly SliderInt[] _personalitySliders = new SliderInt[7];
    internal readonly Label[] _personalitySliderDescLabels = new Label[7];
    internal readonly EventCallback<ChangeEvent<int>>[] _personalitySliderDescCallbacks = new EventCallback<ChangeEvent<int>>[7];
    internal VisualElement _loadingOverlay;
    internal VisualElement _muteOverlay;
    internal Label _muteOverlayText;
    /// <summary>
    /// The many bool fields ending in Wired record which handlers have already been attached to the
    /// current element tree; ResetUiWireFlagsForNewTree clears most of them when the tree's root
    /// changes.
    /// </summary>
    internal bool _muteIndicatorActive;
    internal bool _microphoneMuteEventsWired;
    internal Button _transparencyToggleButton;
    internal Button _menuCollapseToggleButton;
    internal VisualElement _menuBody;
    internal Button _creditBar;
    internal Button _modalHubLink;
    internal string _creditBarUrl;
    internal string _modalHubUrl;
    internal VisualElement _modalOverlay;
    internal VisualElement _modalPanel;
    internal ScrollView _modalScroll;
    internal VisualElement _modalScrollContent;
    internal Label _modalTitle;
    internal Label _modalModelName;
    internal VisualElement _modalThumbnail;
    internal Label _modalBody;
    internal VisualElement _modalMemoryList;
    internal Button _modalConfirmButton;
    internal Button _modalSecondaryButton;
    internal Button _modalCancelButton;
    internal ListView _aivisModelList;
    internal DropdownField _aivisStyleDropdown;
    internal Button _aivisOpenButton;
    internal Button _aivisRefreshButton;
    internal Button _voiceResetButton;
    internal Slider _voiceSpeedSlider;
    internal Label _voiceSpeedValueLabel;
    internal bool _voiceSpeedUiWired;
    /// <summary>
    /// Flags ending in Updating mark programmatic value changes so the matching change callbacks
    /// can tell them apart from user edits.
    /// </summary>
    internal bool _voiceSpeedUiUpdating;
    internal Label _aivisStatusLabel;
    internal SliderInt _speechVolumeSlider;
    internal Label _speechVolumeValueLabel;
    internal bool _speechVolumeUiWired;
    internal bool _speechVolumeUiUpdating;
    internal AivisSpeechPlayer _speechVolumeEventSource;
    internal Label _micStatusLabel;
    internal VisualElement _micLevelFill;
    internal VisualElement _micLevelThresholdMarker;
    internal Button _micSensitivityCalibrateButton;
    internal bool _micCalibrationUiWired;
    internal bool _micCalibrationControllerEventsWired;
    internal LiveVoiceConversationController _micCalibrationEventsController;
    internal bool _modalDialogWired;
    internal TextField _proactiveCustomTopicsField;
    internal CharacterTalkModePanelBinder _talkModeBinder;
    internal Button _conversationLogViewButton;
    internal VisualElement _conversationLogModalOverlay;
    internal ScrollView _conversationLogScroll;
    internal VisualElement _conversationLogList;
    internal Button _conversationLogClearButton;
    internal Button _conversationLogSaveButton;
    internal Button _conversationLogCloseButton;
    internal bool _conversationLogModalOpen;
    /// <summary>
    /// Handle of a pending scheduled rebuild of the conversation log list, so a later request can
    /// tell whether one is already queued.
    /// </summary>
    internal IVisualElementScheduledItem _conversationLogRebuildScheduled;
    internal LiveVoiceConversationController _conversationLogEventsController;
    internal bool _situationModeBadgeWired;
    internal Label _geminiLiveModelLabel;
    internal Label _geminiLiveStatusLabel;
    internal TextField _geminiApiKeyField;
    /// <summary>API キー欄がプレースホルダー説明のみ表示している場合 true（TextField value を空にしている）。</summary>
    internal bool _geminiApiKeyFieldShowingHint;
    internal Button _geminiAiStudioOpenButton;
    internal Button _geminiApiKeySaveButton;
    internal Label _geminiApiKeyStatusLabel;
    internal VisualElement _apiKeyModalOverlay;
    internal Label _apiKeyModalMessageLabel;
    internal TextField _apiKeyModalInput;
    internal Button _apiKeyModalSaveButton;
    internal Button _apiKeyModalCancelButton;
    internal bool _apiKeyModalRequired;
    internal VisualElement _aivisAlertModalOverlay;
    internal Label _aivisAlertModalMessageLabel;
    internal Button _aivisAlertModalPrimaryButton;
    internal Button _aivisAlertModalCancelButton;
    internal AivisAlertDialogKind _aivisAlertDialogKind;
    internal bool _settingsUiWired;
    internal bool _memoryExtractionEventsWired;
    internal TextField _personalityUserNameField;
    internal TextField _personalityAiNameField;
    internal RadioButtonGroup _personalityAiGenderGroup;
    internal RadioButtonGroup _personalityAiGenderChoicesGroup;
    internal bool _personalityAiGenderGroupWired;
    internal bool _personalityAiGenderUiUpdating;
    internal IntegerField _personalityAiAgeField;
    internal TextField _personalityOtherInstructionsField;
    internal Button _personalityBasicsApplyButton;
    internal Button _personalityTraitsApplyButton;
    internal Button _personalityBasicsResetButton;
    internal Button _personalityTraitsResetButton;
    internal Button _personalityViewMemoryButton;
    internal Button _personalityClearMemoryButton;
    internal VisualElement _personalityButtonRow;
    internal string _personalitySystemInstruction = string.Empty;
    internal readonly PersonalityApplyActions _personalityApplyActions = new PersonalityApplyActions();
    internal bool _personalityBasicsPanelChangeWired;
    internal bool _personalityFormChangeCallbacksWired;
    internal Button _cameraResetButton;
    internal Toggle _mouseTrackEnabledToggle;
    internal Label _situationModeBadgeLabel;
    internal Button _tabSettingsButton;
    internal Button _tabAiButton;
    internal Button _tabPersonalityButton;
    internal VisualElement _settingsPanel;
    internal VisualElement _hubPanel;
    internal VisualElement _aiPanel;
    internal VisualElement _emotionPanel;
    internal VisualElement _personalityPanel;
    internal VisualElement _voicePanel;
    internal DropdownField _characterSetDropdown;
    internal Button _characterSetCreateButton;
    internal Button _characterSetDeleteButton;
    internal VisualElement _characterSetNameModalOverlay;
    internal Label _characterSetNameModalTitleLabel;
    internal Label _characterSetNameModalMessageLabel;
    internal TextField _characterSetNameModalInput;
    internal Button _characterSetNameModalSaveButton;
    internal Button _characterSetNameModalCancelButton;
    /// <summary>
    /// Holds the character sets in the dropdown's order, so a dropdown index maps back to a set
    /// entry.
    /// </summary>
    internal readonly List<CharacterSetStore.CharacterSet> _characterSetChoices = new List<CharacterSetStore.CharacterSet>();
    internal bool _characterSetUiUpdating;
    internal bool _characterSetUiWired;
    /// <summary>
    /// Callback stored while the set-name dialog is open and invoked with the entered name on save.
    /// </summary>
    internal Action<string> _pendingCharacterSetNameSave;
    internal Button _characterSubTabBasicsButton;
    internal Button _characterSubTabAppearanceButton;
    internal Button _characterSubTabVoiceButton;
    internal Button _characterSubTabPersonalityButton;
    internal Button _characterSubTabEmotionButton;
    internal Button _characterSubTabMemoryButton;
    internal VisualElement _characterBasicsPanel;
    internal VisualElement _personalityDetailPanel;
    internal VisualElement _characterMemoryPanel;
    internal bool _characterSubTabsWired;
    internal CharacterMenuController _characterMenuController;
    internal CharacterSubTab _activeCharacterSubTab;
    internal VisualElement _tabContent;
    internal Label _affectionRatingValueLabel;
    internal Label _affectionTierGuidanceLabel;
    /// <summary>
    /// Sized by the store's heart slot count; BindUiReferences binds slot i to the element named
    /// affection-heart-i.
    /// </summary>
    internal readonly Label[] _affectionHeartLabels = new Label[AffectionRatingStore.HeartSlotCount];
    internal Button _affectionResetButton;
    internal AffectionRatingManager _affectionRatingManager;
    internal bool _emotionSectionWired;
    internal bool _affectionRatingEventsWired;
    /// <summary>
    /// Row heights in pixels for the hub hearts list and the voice model list.
    /// </summary>
    internal const int HubHeartsItemHeight = 52;
    internal const int AivisModelItemHeight = 52;
    /// <summary>
    /// Both status polls repeat every 4 seconds of the coroutines kept in _aivisStatusPollCoroutine
    /// and _micStatusPollCoroutine.
    /// </summary>
    internal const float AivisStatusPollIntervalSeconds = 4f;
    internal const float MicStatusPollIntervalSeconds = 4f;
    internal readonly List<AivisSpeechPlayer.AivisSpeaker> _aivisSpeakers = new List<AivisSpeechPlayer.AivisSpeaker>();
    internal readonly List<string> _aivisStyleChoices = new List<string>();
    internal readonly List<CharacterModel> _heartedModels = new List<CharacterModel>();
    internal const string CharacterSetTestPhrase = "準備できたよ";
    internal const string VoiceChangedPhraseFallback = "この声に変わったよ";
    internal MenuTab _activeTab;
    internal bool _tabsWired;
    /// <summary>
    /// Starts true, so the first build shows menu-root unless SetVisible(false) ran earlier.
    /// </summary>
    internal bool _menuVisible = true;
    internal bool _uiBuilt;
    /// <summary>
    /// Re-entrancy guard for EnsureUiBuilt: set during a build and cleared in its finally block, so
    /// a nested call made while building returns at once.
    /// </summary>
    internal bool _uiBuilding;
    /// <summary>
    /// The rootVisualElement the current references were bound to; BindUiReferences compares
    /// against it to detect a new tree.
    /// </summary>
    internal VisualElement _boundUiRoot;
    internal bool _eventsWired;
    internal bool _menuCollapsed;
    internal bool _aivisUiWired;
    internal bool _aivisUiUpdating;
    internal bool _aivisModelListEventsWired;
    /// <summary>
    /// Starts as Checking so the first real status reading always differs from the stored value.
    /// </summary>
    internal AivisSpeechPlayer.AivisConnectionStatus _lastAivisStatus = AivisSpeechPlayer.AivisConnectionStatus.Checking;
    internal bool _aivisSelectionReady;
    internal bool _aivisSpeakersRefreshInFlight;
    internal float _nextAivisSpeakersRefreshRealtime;
    internal bool _aiUiWired;
    internal bool _aiUiUpdating;
    internal bool _geminiLiveStatusEventsWired;
    internal bool _cameraResetWired;
    internal bool _mouseTrackToggleWired;
    internal CameraController _cameraController;
    internal VrmTrackMouse _vrmTrackMouse;
    internal bool _personalityUiWired;
    internal bool _personalityUiUpdating;
    internal bool _personalitySectionWiring;

    /// <summary>
    /// Parallel arrays: display index i is stored as stored index i, so the form shows "男" but
    /// saves "男性", and "指定しない" is the same in both.
    /// </summary>
    internal static readonly string[] PersonalityAiGenderDisplayValues = { "男", "女", "指定しない" };
    internal static readonly string[] PersonalityAiGenderStoredValues = { "男性", "女性", "指定しない" };
    internal AivisSpeechPlayer _aivisPlayer;
    internal int _selectedSpeakerIndex;
    internal int _selectedStyleIndex;
    /// <summary>
    /// These three mode flags and the three pending actions describe what the shared modal is
    /// currently showing and which callback each button runs.
    /// </summary>
    internal bool _modalConfirmLoadMode;
    internal bool _modalGenericConfirmMode;
    internal bool _modalThreeOptionMode;
    internal Action _pendingModalConfirmAction;
    internal Action _pendingModalSecondaryAction;
    internal Action _pendingModalCancelAction;
    internal bool _modalLayoutHooked;
    internal VroidHubThumbnailLoader _thumbnailLoader;
    internal AivisSpeakerInfoLoader _aivisSpeakerInfoLoader;
    internal Coroutine _aivisStatusPollCoroutine;
    internal Coroutine _micStatusPollCoroutine;

    internal static readonly Color CreditBarLinkColor = new Color(0f, 0.4f, 0.8f);
    internal static readonly Color LoadingOverlayColor = new Color(1f, 0f, 1f);

    private VrmMenuShellController _shellController;
    private VrmMenuDialogs _dialogs;
    private VrmMenuSettingsPanel _settingsPanelController;
    private VrmMenuVoicePanel _voicePanelController;
    private VrmMenuAiStatusPanel _aiStatusPanel;
    private VrmMenuPersonalityForm _personalityForm;
    private VrmMenuHubSection _hubSection;
    private VrmMenuCameraEmotionSection _cameraEmotionSection;

    /// <summary>
    /// Each Raise method uses a null-conditional invoke, so raising with no subscribers does
    /// nothing.
    /// </summary>
    internal void RaiseSelectHeartedModelsClicked() => OnSelectHeartedModelsClicked?.Invoke();
    internal void RaiseHubResetModelClicked() => OnHubResetModelClicked?.Invoke();
    internal void RaiseHubModelSelected(int index) => OnHubModelSelected?.Invoke(index);
    internal void RaiseModalConfirmed() => OnModalConfirmed?.Invoke();
    internal void RaiseModalCancelled() => OnModalCancelled?.Invoke();
    internal void RaiseShowCreditClicked() => OnShowCreditClicked?.Invoke();
    internal void RaisePersonalityUnappliedLeaveRequested(Action onContinue, Action onDiscard)
        => OnPersonalityUnappliedLeaveRequested?.Invoke(onContinue, onDiscard);
    internal void RaisePersonalityApplyClicked() => OnPersonalityApplyClicked?.Invoke();
    internal void RaisePersonalityBasicsResetClicked() => OnPersonalityBasicsResetClicked?.Invoke();
    internal void RaisePersonalityTraitsResetClicked() => OnPersonalityTraitsResetClicked?.Invoke();
    internal void RaisePersonalityClearMemoryClicked() => OnPersonalityClearMemoryClicked?.Invoke();
    internal void RaisePersonalityMemoryItemDeleted() => OnPersonalityMemoryItemDeleted?.Invoke();
    internal void RaiseCharacterSetSelected(string setId) => OnCharacterSetSelected?.Invoke(setId);
    internal void RaiseCharacterSetCreateClicked() => OnCharacterSetCreateClicked?.Invoke();
    internal void RaiseCharacterSetDeleteClicked() => OnCharacterSetDeleteClicked?.Invoke();
    internal void RaiseGeminiApiKeySaveClicked(string apiKey) => OnGeminiApiKeySaveClicked?.Invoke(apiKey);
    internal void RaiseTransparencyToggleClicked() => OnTransparencyToggleClicked?.Invoke();

    /// <summary>
    /// The state getters read the fields directly and never trigger a build.
    /// </summary>
    public bool IsMenuVisible => _menuVisible;
    public bool IsMenuCollapsed => _menuCollapsed;
    public bool IsUiBuilt => _uiBuilt;

    /// <summary>
    /// The public methods from here on pass straight through to one section controller; the first
    /// call to each creates that controller through its lazy property.
    /// </summary>
    public void SetVisible(bool visible) => Shell.SetVisible(visible);

    public void ShowAboutDialog() => Dialogs.ShowAboutDialog();

    public void SetCreditBar(string text, string hubUrl, bool visible) => Shell.SetCreditBar(text, hubUrl, visible);

    public void SetCreditButtonEnabled(bool enabled) => HubSection.SetCreditButtonEnabled(enabled);

    public void ShowConditionsModal(CharacterModel model, bool confirmLoadMode)
        => Dialogs.ShowConditionsModal(model, confirmLoadMode);

    public void HideModal() => Dialogs.HideModal();

    public void ShowConfirmDialog(string title, string message, string confirmButtonText, Action onConfirm)
        => Dialogs.ShowConfirmDialog(title, message, confirmButtonText, onConfirm);

    public void ShowThreeOptionDialog(
        string title,
        string message,
        string primaryText,
        Action onPrimary,
        string secondaryText,
        Action onSecondary,
        string cancelText,
        Action onCancel)
        => Dialogs.ShowThreeOptionDialog(title, message, primaryText, onPrimary, secondaryText, onSecondary, cancelText, onCancel);

    public void ShowMemoryExtractionErrorDialog(string message) => Dialogs.ShowMemoryExtractionErrorDialog(message);

    public void ShowMemoryViewDialog(CompanionMemoryManager manager) => Dialogs.ShowMemoryViewDialog(manager);

    public void ShowPersonalitySaveErrorDialog(string message) => Dialogs.ShowPersonalitySaveErrorDialog(message);

    public void ShowHubModelLoadErrorDialog(string message) => Dialogs.ShowHubModelLoadErrorDialog(message);

    public void ShowApiKeyDialog(string message, bool required) => Dialogs.ShowApiKeyDialog(message, required);

    public void HideApiKeyDialog() => Dialogs.HideApiKeyDialog();

    public void RefreshSettingsSection() => SettingsPanelController.RefreshSettingsSection();

    public void ShowAivisNotInstalledDialog() => Dialogs.ShowAivisNotInstalledDialog();

    public void ShowMicrophonePermissionDialog() => Dialogs.ShowMicrophonePermissionDialog();

    public void HideAivisAlertDialog() => Dialogs.HideAivisAlertDialog();

    public void SetGeminiApiKeyStatusMessage(string message)
        => SettingsPanelController.SetGeminiApiKeyStatusMessage(message);

    public void SetHubResetModelEnabled(bool enabled) => HubSection.SetHubResetModelEnabled(enabled);

    public void SetLoadingVisible(bool visible, string message = null)
        => Shell.SetLoadingVisible(visible, message);

    public void BeginTalkModeDraft() => AiStatusPanel.BeginTalkModeDraft();

    public void CommitTalkModeDraft() => AiStatusPanel.CommitTalkModeDraft();

    public void RefreshAiSectionFromController() => AiStatusPanel.RefreshAiSectionFromController();

    public void RequestPersonalityUnappliedLeave(Action onContinue, Action onDiscard = null)
        => PersonalityForm.RequestPersonalityUnappliedLeave(onContinue, onDiscard);

    /// <summary>
    /// Reads the shared apply-actions object directly rather than going through the personality
    /// form controller.
    /// </summary>
    public bool IsPersonalityFormDirty => _personalityApplyActions.IsDirty;

    public void ClearPersonalityDirty() => PersonalityForm.ClearPersonalityDirty();

    public void RestorePersonalityFormDirty() => PersonalityForm.RestorePersonalityFormDirty();

    public bool PersonalityFormDiffersFromStore() => PersonalityForm.PersonalityFormDiffersFromStore();

    public void RefreshPersonalitySectionFromStore() => PersonalityForm.RefreshPersonalitySectionFromStore();

    public void ApplyPersonalityDefaultsToUi() => PersonalityForm.ApplyPersonalityDefaultsToUi();

    public void ApplyBasicsDefaultsToUi() => PersonalityForm.ApplyBasicsDefaultsToUi();

    public void ApplyTraitsDefaultsToUi() => PersonalityForm.ApplyTraitsDefaultsToUi();

    public bool TryCollectPersonalityData(
        out string userName,
        out string aiName,
        out string aiGender,
        out int aiAge,
        out string otherInstructions,
        out CharacterConfigStore.PersonalityData personality,
        out string systemInstruction)
        => PersonalityForm.TryCollectPersonalityData(out userName, out aiName, out aiGender, out aiAge, out otherInstructions, out personality, out systemInstruction);

    public void SetPersonalityInstruction(string text) => PersonalityForm.SetPersonalityInstruction(text);

    public void SetPersonalityStatusMessage(string message) => PersonalityForm.SetPersonalityStatusMessage(message);

    public void SetPersonalityActionsEnabled(bool enabled) => PersonalityForm.SetPersonalityActionsEnabled(enabled);

    public void SetCharacterSetControlsEnabled(bool enabled) => PersonalityForm.SetCharacterSetControlsEnabled(enabled);

    public void ShowCharacterSetMessageDialog(string message) => PersonalityForm.ShowCharacterSetMessageDialog(message);

    public string GetSelectedCharacterSetId() => PersonalityForm.GetSelectedCharacterSetId();

    public void RefreshCharacterSetDropdown(string preferredSetId = null)
        => PersonalityForm.RefreshCharacterSetDropdown(preferredSetId);

    public void ShowCharacterSetNameDialog(string initialName, Action<string> onSave)
        => PersonalityForm.ShowCharacterSetNameDialog(initialName, onSave);

    public void HideCharacterSetNameDialog() => PersonalityForm.HideCharacterSetNameDialog();

    public void EnsureCharacterTalkSectionWired() => AiStatusPanel.EnsureCharacterTalkSectionWired();

    public void SyncAiSectionFromControllerPublic() => AiStatusPanel.SyncAiSectionFromControllerPublic();

    public void OnVoiceTabSelectedPublic() => Shell.OnVoiceTabSelectedPublic();

    public void SetupEmotionSectionPublic() => CameraEmotionSection.SetupEmotionSectionPublic();

    public Task ReconnectVoiceAfterConfigSaveAsync() => PersonalityForm.ReconnectVoiceAfterConfigSaveAsync();

    public CharacterMenuController GetCharacterMenu() => PersonalityForm.GetCharacterMenu();

    public void RefreshCharacterMenuHome() => PersonalityForm.RefreshCharacterMenuHome();

    public Task SaveCharacterHomeHubPortraitAsync(string setId, CharacterModel model)
        => HubSection.SaveCharacterHomeHubPortraitAsync(setId, model);

    public void OpenCharacterTalkModeMenu() => Shell.OpenCharacterTalkModeMenu();

    public void ApplyAivisSelectionFromStore() => VoicePanelController.ApplyAivisSelectionFromStore();

    public void PersistCurrentAivisSelectionToStore() => VoicePanelController.PersistCurrentAivisSelectionToStore();

    public bool TryPlayCharacterSetTestPhrase() => VoicePanelController.TryPlayCharacterSetTestPhrase();

    public void RefreshAffectionRatingDisplay(int rating) => CameraEmotionSection.RefreshAffectionRatingDisplay(rating);

    public void RefreshCameraSection() => CameraEmotionSection.RefreshCameraSection();

    public void RefreshHubSection(
        bool hubAvailable,
        bool hubInitialized,
        string statusMessage,
        bool isBusy,
        IReadOnlyList<CharacterModel> heartedModels)
        => HubSection.RefreshHubSection(hubAvailable, hubInitialized, statusMessage, isBusy, heartedModels);

    public void ShowMicCalibrationErrorDialog(string message) => SettingsPanelController.ShowMicCalibrationErrorDialog(message);

    /// <summary>
    /// UI Toolkit の TextField にキーフォーカスがあるか（カメラ移動・WM_CHAR 割り込み判定用）。
    /// </summary>
    public bool IsTextInputFocused()
    {
        // Building first makes the focus lookup run against the real element tree even when this
        // is called before OnEnable.
        EnsureUiBuilt();
        // A null root means the build failed, so nothing in the menu can have focus.
        if (_uiDocument?.rootVisualElement == null)
        {
            return false;
        }

        // A null focus controller is treated the same as no focused element.
        var focused = _uiDocument.rootVisualElement.focusController?.focusedElement;
        if (focused == null)
        {
            return false;
        }

        if (focused is TextField)
        {
            return true;
        }

        // The walk starts at the focused element itself and climbs the parent chain, so focus on
        // an inner text input element of a TextField still counts; any other focused element
        // returns false.
        if (focused is VisualElement ve)
        {
            for (var node = ve; node != null; node = node.parent)
            {
                if (node is TextField)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the UI and attaches static store events each time the component is enabled.
    /// </summary>
    private void OnEnable()
    {
        EnsureUiBuilt();
        SettingsPanelController.EnsureMicrophoneMuteEventsWired();
        // Removing before adding keeps exactly one subscription across repeated enable cycles; it
        // works because the lazy controllers hand back the same instance, so the method-group
        // delegates compare equal.
        SituationModeStore.Changed -= AiStatusPanel.OnSituationModeChangedFromStore;
        SituationModeStore.Changed += AiStatusPanel.OnSituationModeChangedFromStore;
        CompanionMemoryUserNameApplier.Applied -= PersonalityForm.OnUserNameAppliedFromMemory;
        CompanionMemoryUserNameApplier.Applied += PersonalityForm.OnUserNameAppliedFromMemory;
        // Loads the stored situation mode right away so the header badge is correct without
        // waiting for a change event.
        AiStatusPanel.RefreshHeaderSituationModeBadge(SituationModeStore.Load());
    }

    /// <summary>
    /// Detaches the same static handlers OnEnable attached, so a disabled menu no longer reacts to
    /// store changes, and closes the conversation log.
    /// </summary>
    private void OnDisable()
    {
        SituationModeStore.Changed -= AiStatusPanel.OnSituationModeChangedFromStore;
        CompanionMemoryUserNameApplier.Applied -= PersonalityForm.OnUserNameAppliedFromMemory;
        AiStatusPanel.UnwireConversationLogEvents();
        AiStatusPanel.HideConversationLogModal();
    }

    /// <summary>
    /// Runs every frame, so the mic level meter and mute indicator refresh continuously; while the
    /// UI is not built, only the meter refresh runs.
    /// </summary>
    private void Update()
    {
        SettingsPanelController.RefreshMicLevelMeterIfNeeded();
        // Affection wiring is retried each frame until its flag turns true, so it catches up if it
        // could not be wired during the build.
        if (_uiBuilt && !_affectionRatingEventsWired)
        {
            CameraEmotionSection.EnsureAffectionRatingWired();
        }

        // These mic calibration and mute wiring calls repeat on every frame after the build and
        // rely on their own wired flags to avoid attaching handlers twice.
        if (_uiBuilt)
        {
            SettingsPanelController.WireMicCalibrationUi();
            SettingsPanelController.EnsureMicCalibrationEventsWired();
            SettingsPanelController.EnsureMicrophoneMuteEventsWired();
            SettingsPanelController.SyncMuteIndicatorFromControllerIfChanged();
        }
    }

    /// <summary>
    /// Loads and wires the menu. Safe to call repeatedly: it returns at once when already built or
    /// while a build is in progress. A failed build leaves _uiBuilt false so the next call tries
    /// again.
    /// </summary>
    public void EnsureUiBuilt()
    {
        // Runs before the early returns, so a legacy child canvas is removed on every call, even
        // after the UI is built.
        RemoveLegacyUguiCanvas();
        // Checks _appRoot as well, so a build is repeated if references were lost while the flag
        // stayed true.
        if (_uiBuilt && _appRoot != null)
        {
            return;
        }
        if (_uiBuilding)
        {
            return;
        }

        _uiBuilding = true;

        try
        {
            // The RequireComponent attribute normally supplies the document; adding one covers the
            // case where it is missing.
            _uiDocument = GetComponent<UIDocument>();
            if (_uiDocument == null)
            {
                _uiDocument = gameObject.AddComponent<UIDocument>();
            }

            // Must run after _uiDocument is assigned because it writes panelSettings onto it.
            EnsurePanelSettings();

            var uxml = Resources.Load<VisualTreeAsset>(MenuUxmlPath);
            // Without the layout asset nothing can be bound, so the build stops here with _uiBuilt
            // still false; the finally block still clears _uiBuilding.
            if (uxml == null)
            {
                Debug.LogError("VrmMenuView: UXML が見つかりません (Resources/" + MenuUxmlPath + ")");
                return;
            }

            // Assigning the asset makes rootVisualElement hold the cloned tree, which
            // BindUiReferences then queries by name.
            _uiDocument.visualTreeAsset = uxml;
            // Binding comes before every Setup call because those methods read the element fields
            // it fills; on a new root it also clears the wired flags so the setups wire the new
            // elements.
            BindUiReferences();
            Shell.ConfigurePointerPassThrough();
            _thumbnailLoader = VroidHubThumbnailLoader.GetOrCreate(this);
            _aivisSpeakerInfoLoader = AivisSpeakerInfoLoader.GetOrCreate(this);
            HubSection.SetupHeartsListView();
            VoicePanelController.SetupAivisVoiceSection();
            SettingsPanelController.SetupSettingsSection();
            Dialogs.WireMemoryExtractionEvents();
            AiStatusPanel.SetupAiSection();
            PersonalityForm.SetupPersonalitySection();
            PersonalityForm.InitializeCharacterMenu();
            // Deferred to the panel scheduler, so the personality wiring runs on a later tick,
            // after the synchronous setups below have finished.
            _uiDocument.rootVisualElement.schedule.Execute(PersonalityForm.EnsurePersonalitySectionWired);
            CameraEmotionSection.SetupEmotionSection();
            CameraEmotionSection.SetupCameraSection();
            Shell.SetupTabNavigation();
            // Runs after all the sections are set up, so the menu style sheet and overlay styles
            // are applied to the fully populated tree.
            ApplyRuntimeStyles();
            Shell.WireStaticEvents();
            Dialogs.EnsureModalDialogWired();
            SettingsPanelController.WireMicCalibrationUi();
            SettingsPanelController.EnsureMicCalibrationEventsWired();

            // Every overlay starts hidden and the menu root follows _menuVisible, so a rebuild
            // never shows a stale modal or loading screen.
            SetDisplay(_creditBar, false);
            SetDisplay(_modalOverlay, false);
            SetDisplay(_loadingOverlay, false);
            SetDisplay(_muteOverlay, false);
            SetDisplay(_menuRoot, _menuVisible);

            if (_modalScroll != null)
            {
                _modalScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            }

            // Set before the deferred work is queued, so callbacks that call EnsureUiBuilt again
            // return immediately instead of rebuilding.
            _uiBuilt = true;
            // This deferred pass refreshes the camera and personality sections from their stores
            // and retries the mic wiring once the panel has had a tick to process the new tree.
            _uiDocument.rootVisualElement.schedule.Execute(() =>
            {
                CameraEmotionSection.EnsureCameraSectionWired();
                CameraEmotionSection.RefreshCameraSection();
                PersonalityForm.RefreshPersonalitySectionFromStore();
                SettingsPanelController.WireMicCalibrationUi();
                SettingsPanelController.EnsureMicCalibrationEventsWired();
            });
        }
        finally
        {
            // Always clears the guard, including after the missing-layout return or an exception,
            // so a later call can build again.
            _uiBuilding = false;
        }
    }

    /// <summary>
    /// Writes a status text and its badge class to one label. A null label is ignored, and a null
    /// or empty status shows "-".
    /// </summary>
    internal static void SetConnectionStatusValue(Label valueLabel, string statusValue, ConnectionStatusBadge badge, string classPrefix)
    {
        if (valueLabel == null)
        {
            return;
        }

        valueLabel.text = string.IsNullOrEmpty(statusValue) ? "-" : statusValue;
        ApplyConnectionStatusBadge(valueLabel, badge, classPrefix);
    }

    /// <summary>
    /// Strips all sixteen badge classes across the gemini, aivis, hub and mic prefixes before
    /// adding one, so a label ends up with a single badge class whatever prefix was used before.
    /// </summary>
    internal static void ApplyConnectionStatusBadge(Label label, ConnectionStatusBadge badge, string classPrefix)
    {
        if (label == null)
        {
            return;
        }

        label.RemoveFromClassList("gemini-status-ok");
        label.RemoveFromClassList("gemini-status-warn");
        label.RemoveFromClassList("gemini-status-error");
        label.RemoveFromClassList("gemini-status-idle");
        label.RemoveFromClassList("aivis-status-ok");
        label.RemoveFromClassList("aivis-status-warn");
        label.RemoveFromClassList("aivis-status-error");
        label.RemoveFromClassList("aivis-status-idle");
        label.RemoveFromClassList("hub-status-ok");
        label.RemoveFromClassList("hub-status-warn");
        label.RemoveFromClassList("hub-status-error");
        label.RemoveFromClassList("hub-status-idle");
        label.RemoveFromClassList("mic-status-ok");
        label.RemoveFromClassList("mic-status-warn");
        label.RemoveFromClassList("mic-status-error");
        label.RemoveFromClassList("mic-status-idle");

        // The added class is the prefix plus the state; for example classPrefix "hub-status" with
        // Warn gives "hub-status-warn". An enum value with no case leaves the label with no badge
        // class.
        switch (badge)
        {
            case ConnectionStatusBadge.Ok:
                label.AddToClassList(classPrefix + "-ok");
                break;
            case ConnectionStatusBadge.Warn:
                label.AddToClassList(classPrefix + "-warn");
                break;
            case ConnectionStatusBadge.Error:
                label.AddToClassList(classPrefix + "-error");
                break;
            case ConnectionStatusBadge.Idle:
                label.AddToClassList(classPrefix + "-idle");
                break;
        }
    }

    /// <summary>完了・エラーは最終ステータス用なので Warn 扱いにしない。</summary>
    internal static ConnectionStatusBadge ResolveHubStatusBadge(bool isBusy, string statusMessage)
    {
        // Busy always wins: any message while busy is shown as Warn.
        if (isBusy)
        {
            return ConnectionStatusBadge.Warn;
        }

        // A null or empty message while not busy means no status yet, so Idle.
        if (string.IsNullOrEmpty(statusMessage))
        {
            return ConnectionStatusBadge.Idle;
        }

        // The ready and available-models prefixes are checked before the in-progress phrases, so a
        // final success message is Ok even if it also contains one of those phrases.
        if (statusMessage.StartsWith("VRoid Hub: 準備完了", StringComparison.Ordinal)
            || statusMessage.StartsWith("♡ かつアバター利用可:", StringComparison.Ordinal))
        {
            return ConnectionStatusBadge.Ok;
        }

        // Waiting or in-progress phrases map to Warn; for example a message containing "ログイン済み"
        // with isBusy false returns Warn.
        if (statusMessage.Contains("許可してください", StringComparison.Ordinal)
            || statusMessage.Contains("取得中", StringComparison.Ordinal)
            || statusMessage.Contains("確認中", StringComparison.Ordinal)
            || statusMessage.Contains("ログイン済み", StringComparison.Ordinal))
        {
            return ConnectionStatusBadge.Warn;
        }

        // The no-available-models message does not match the earlier prefix, because that prefix
        // needs a colon right after "利用可", so it reaches this check and gets Idle.
        if (statusMessage.Contains("♡ かつアバター利用可なモデルがありません", StringComparison.Ordinal))
        {
            return ConnectionStatusBadge.Idle;
        }

        // Any other non-empty message, such as an error text, falls through to Error.
        return ConnectionStatusBadge.Error;
    }

    /// <summary>
    /// Turns a hub status message into the short text for the status value label, mostly keyed on
    /// the same phrases that ResolveHubStatusBadge uses.
    /// </summary>
    internal static string FormatHubStatusDisplayValue(bool isBusy, string statusMessage)
    {
        // While busy only the two progress phrases are shortened; a busy message with neither
        // phrase falls through to the checks below, for example busy with "ログイン済み" still returns
        // "取得中...".
        if (isBusy)
        {
            if (!string.IsNullOrEmpty(statusMessage) && statusMessage.Contains("取得中", StringComparison.Ordinal))
            {
                return "取得中...";
            }

            if (!string.IsNullOrEmpty(statusMessage) && statusMessage.Contains("確認中", StringComparison.Ordinal))
            {
                return "確認中...";
            }
        }

        // Null or empty shows "-", matching SetConnectionStatusValue's placeholder.
        if (string.IsNullOrEmpty(statusMessage))
        {
            return "-";
        }

        // Only the exact ready message becomes "OK"; a longer message that merely starts with it
        // falls through and is shown unchanged.
        if (statusMessage == "VRoid Hub: 準備完了")
        {
            return "OK";
        }

        // The available-models message is shown in full because it carries its own detail after
        // the colon.
        if (statusMessage.StartsWith("♡ かつアバター利用可:", StringComparison.Ordinal))
        {
            return statusMessage;
        }

        if (statusMessage.Contains("許可してください", StringComparison.Ordinal))
        {
            return "連携待ち";
        }

        if (statusMessage.Contains("ログイン済み", StringComparison.Ordinal))
        {
            return "取得中...";
        }

        // Unrecognized messages, including error texts, are shown as they are.
        return statusMessage;
    }

    /// <summary>
    /// Disposes the three controllers that own resources; the first access through a lazy property
    /// creates a controller just so it can be disposed.
    /// </summary>
    private void OnDestroy()
    {
        CameraEmotionSection.Dispose();
        SettingsPanelController.Dispose();
        VoicePanelController.Dispose();
    }

    /// <summary>
    /// Setting the keyword Null removes the inline background image, so whatever the style sheet
    /// defines applies again; a null element is ignored.
    /// </summary>
    internal static void ClearHubThumbnail(VisualElement thumb)
    {
        if (thumb == null)
        {
            return;
        }

        thumb.style.backgroundImage = StyleKeyword.Null;
    }

    /// <summary>
    /// Shows a texture as the element's background, or clears the background when the texture is
    /// null.
    /// </summary>
    internal static void ApplyHubThumbnail(VisualElement thumb, Texture2D texture)
    {
        if (thumb == null)
        {
            return;
        }

        if (texture == null)
        {
            ClearHubThumbnail(thumb);
            return;
        }

        // Cover scales the image to fill the element while keeping its aspect ratio, cropping the
        // overflow instead of leaving empty bands.
        thumb.style.backgroundImage = new StyleBackground(texture);
        thumb.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
    }

    /// <summary>
    /// Builds or reuses the runtime panel settings and attaches them to the document.
    /// </summary>
    private void EnsurePanelSettings()
    {
        if (_runtimePanelSettings == null)
        {
            _runtimePanelSettings = ScriptableObject.CreateInstance<PanelSettings>();
        }

        // Constant pixel size keeps the menu at the same pixel size at any screen resolution, and
        // a sorting order of 100 draws this panel above panels with a lower order.
        _runtimePanelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
        _runtimePanelSettings.sortingOrder = 100f;

        // Falls back to a built-in runtime theme with a warning; if neither loads, the theme
        // already on the settings object stays as it is.
        var theme = Resources.Load<ThemeStyleSheet>(ThemePath);
        if (theme == null)
        {
            theme = Resources.Load<ThemeStyleSheet>("UI/UnityDefaultRuntimeTheme");
            Debug.LogWarning("VrmMenuView: テーマ " + ThemePath + " が見つかりません。デフォルトランタイムテーマを使用します。");
        }

        if (theme != null)
        {
            _runtimePanelSettings.themeStyleSheet = theme;
        }

        // The document is given the same settings object on every build.
        _uiDocument.panelSettings = _runtimePanelSettings;
    }

    /// <summary>
    /// Adds the menu style sheet to the root and then restyles the loading and mute overlays.
    /// </summary>
    private void ApplyRuntimeStyles()
    {
        var root = _uiDocument.rootVisualElement;
        var styleSheet = Resources.Load<StyleSheet>(MenuUssPath);
        if (styleSheet == null)
        {
            Debug.LogError("VrmMenuView: USS が見つかりません (Resources/" + MenuUssPath + ")");
            return;
        }

        // The containment check keeps repeated builds from adding the same style sheet to the root
        // twice.
        if (!root.styleSheets.Contains(styleSheet))
        {
            root.styleSheets.Add(styleSheet);
        }

        // The overlay styles are still applied when the sheet is present; a missing sheet returns
        // early and skips them.
        ApplyLoadingOverlayStyle();
        ApplyMuteOverlayStyle();
    }

    /// <summary>
    /// Only sets the menu font on the loading text, and only when a font has been initialized;
    /// colour and layout come from the style sheet.
    /// </summary>
    private void ApplyLoadingOverlayStyle()
    {
        if (_loadingOverlay == null)
        {
            return;
        }

        var label = _loadingOverlay.Q<Label>(className: "loading-overlay-text");
        if (label == null)
        {
            return;
        }

        if (_menuFontInitialized)
        {
            label.style.unityFontDefinition = _menuFontDefinition;
        }
    }

    /// <summary>
    /// Finds the mute label if binding missed it, trying the element name first and then the class
    /// name, and forces its look with inline styles, which take precedence over style sheet rules.
    /// </summary>
    internal void ApplyMuteOverlayStyle()
    {
        if (_muteOverlayText == null && _muteOverlay != null)
        {
            _muteOverlayText = _muteOverlay.Q<Label>("mute-overlay-text")
                ?? _muteOverlay.Q<Label>(className: "mute-overlay-text");
        }

        if (_muteOverlayText == null)
        {
            return;
        }

        if (_menuFontInitialized)
        {
            _muteOverlayText.style.unityFontDefinition = _menuFontDefinition;
        }

        // Magenta bold 32 px text on a black background at 55% opacity, with 14 px horizontal and
        // 6 px vertical padding, and the text fixed to "Mute".
        _muteOverlayText.style.color = LoadingOverlayColor;
        _muteOverlayText.style.fontSize = 32;
        _muteOverlayText.style.unityFontStyleAndWeight = FontStyle.Bold;
        _muteOverlayText.style.backgroundColor = new Color(0f, 0f, 0f, 0.55f);
        _muteOverlayText.style.paddingLeft = 14;
        _muteOverlayText.style.paddingRight = 14;
        _muteOverlayText.style.paddingTop = 6;
        _muteOverlayText.style.paddingBottom = 6;
        _muteOverlayText.text = "Mute";
    }

    private void EnsureMenuFont()
    {
        if (_menuFontInitialized)
        {
            return;
        }

        var sdfFont = Resources.Load<FontAsset>(MenuFontAssetPath);
        if (sdfFont != null)
        {
            _menuFontDefinition = FontDefinition.FromSDFFont(sdfFont);
            _menuFontInitialized = true;
            return;
        }

        var font = Resources.Load<Font>(MenuFontPath);
        if (font == null)
        {
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        if (font == null)
        {
            Debug.LogError("VrmMenuView: メニュー用フォントを読み込めませんでした。");
            return;
        }

        _menuFontDefinition = FontDefinition.FromFont(font);
        _menuFontInitialized = true;
    }

    private void ApplyFontDefinition(VisualElement root)
    {
        if (!_menuFontInitialized || root == null)
        {
            return;
        }

        root.Query<TextElement>().ForEach(element =>
        {
            if (element is Label legacyMuteLabel && legacyMuteLabel.ClassListContains("mute-overlay-text"))
            {
                return;
            }

            element.style.unityFontDefinition = _menuFontDefinition;
            if (element is Button)
            {
                return;
            }

            element.style.color = Color.black;
        });

        root.Query<Button>().ForEach(button =>
        {
            button.style.unityFontDefinition = _menuFontDefinition;
            if (button.ClassListContains("credit-bar"))
            {
                VrmMenuShellController.ApplyCreditBarLinkStyle(button);
                VrmMenuShellController.ApplyTransparentLinkButtonStyle(button);
            }
            else if (button.ClassListContains("modal-hub-link"))
            {
                button.style.color = new Color(0f, 0.3137255f, 0.7058824f);
                VrmMenuShellController.ApplyTransparentLinkButtonStyle(button);
            }
        });

        root.Query<Label>().ForEach(label =>
        {
            if (label.ClassListContains("mute-overlay-text"))
            {
                return;
            }

            label.style.unityFontDefinition = _menuFontDefinition;
            label.style.color = Color.black;
        });
    }

    /// <summary>
    /// Gives one newly created element the menu font and black text; non-text elements, a null
    /// element or an uninitialized font leave it unchanged.
    /// </summary>
    internal void ApplyFontToElement(VisualElement element)
    {
        if (!_menuFontInitialized || element == null)
        {
            return;
        }

        // Button derives from TextElement, so buttons passed in also get black text.
        if (element is TextElement textElement)
        {
            textElement.style.unityFontDefinition = _menuFontDefinition;
            textElement.style.color = Color.black;
        }
    }

    /// <summary>ドメインリロード直後に _uiBuilt が残っても UXML は磁等のため再構築する。</summary>
    private void ResetUiWireFlagsForNewTree()
    {
        // Clearing _uiBuilt lets EnsureUiBuilt run its setups again, and clearing the wired flags
        // lets each section attach handlers to the new elements instead of skipping them.
        _uiBuilt = false;
        _microphoneMuteEventsWired = false;
        _muteIndicatorActive = false;
        _micCalibrationUiWired = false;
        _micCalibrationControllerEventsWired = false;
        _micCalibrationEventsController = null;
        _modalDialogWired = false;
        _settingsUiWired = false;
        _aivisUiWired = false;
        _aivisModelListEventsWired = false;
        _aiUiWired = false;
        // The talk mode binder keeps its own wired state, so it is reset through its method rather
        // than a field here.
        _talkModeBinder?.ResetWired();
        _situationModeBadgeWired = false;
        _tabsWired = false;
        _eventsWired = false;
        _personalityUiWired = false;
        _personalityAiGenderGroupWired = false;
        // The cached gender choices group points into the old tree, so it is dropped together with
        // the flags.
        _personalityAiGenderChoicesGroup = null;
        _personalityFormChangeCallbacksWired = false;
        _personalityBasicsPanelChangeWired = false;
        _characterSubTabsWired = false;
        _cameraResetWired = false;
        _mouseTrackToggleWired = false;
        _emotionSectionWired = false;
        _geminiLiveStatusEventsWired = false;
    }

    /// <summary>
    /// Looks up every named element in the current document tree and stores it in the shared
    /// fields; a name missing from the layout leaves its field null, and the section code checks
    /// for null before use.
    /// </summary>
    private void BindUiReferences()
    {
        var root = _uiDocument.rootVisualElement;

        // A different root means the layout was recreated, so all references and wiring from the
        // old tree are stale and the wire flags are reset first.
        if (_boundUiRoot != root)
        {
            ResetUiWireFlagsForNewTree();
            _boundUiRoot = root;
        }

        // Without an app-root element the document root itself serves as the application root,
        // which keeps _appRoot non-null for EnsureUiBuilt's built check.
        _appRoot = root.Q<VisualElement>("app-root") ?? root;
        _menuRoot = root.Q<VisualElement>("menu-root");
        _menuBody = root.Q<VisualElement>("menu-body");
        _menuCollapseToggleButton = root.Q<Button>("menu-collapse-toggle");
        _hubStatusValueLabel = root.Q<Label>("hub-status-value");
        _hubSelectHeartedButton = root.Q<Button>("hub-select-hearted");
        _hubShowCreditButton = root.Q<Button>("hub-show-credit");
        _hubOpenButton = root.Q<Button>("hub-open");
        _hubResetModelButton = root.Q<Button>("hub-reset-model");
        _hubHeartsList = root.Q<ListView>("hub-hearts-list");
        _loadingOverlay = root.Q<VisualElement>("loading-overlay");
        _muteOverlay = root.Q<VisualElement>("mute-overlay");
        // Looks up by name across the whole tree first, then falls back to a class-name search
        // inside the mute overlay.
        _muteOverlayText = root.Q<Label>("mute-overlay-text")
            ?? (_muteOverlay != null ? _muteOverlay.Q<Label>(className: "mute-overlay-text") : null);
        _transparencyToggleButton = root.Q<Button>("transparency-toggle");
        _creditBar = root.Q<Button>("credit-bar");
        _modalOverlay = root.Q<VisualElement>("modal-overlay");
        _modalPanel = root.Q<VisualElement>("modal-panel");
        _modalScroll = root.Q<ScrollView>("modal-scroll");
        _modalScrollContent = root.Q<VisualElement>("modal-scroll-content");
        _modalTitle = root.Q<Label>("modal-title");
        _modalModelName = root.Q<Label>("modal-model-name");
        _modalThumbnail = root.Q<VisualElement>("modal-thumbnail");
        _modalBody = root.Q<Label>("modal-body");
        _modalMemoryList = root.Q<VisualElement>("modal-memory-list");
        _modalHubLink = root.Q<Button>("modal-hub-link");
        _modalConfirmButton = root.Q<Button>("modal-confirm");
        _modalSecondaryButton = root.Q<Button>("modal-secondary");
        _modalCancelButton = root.Q<Button>("modal-cancel");
        _aivisModelList = root.Q<ListView>("aivis-model-list");
        _aivisStyleDropdown = root.Q<DropdownField>("aivis-style-dropdown");
        _aivisOpenButton = root.Q<Button>("aivis-open");
        _aivisRefreshButton = root.Q<Button>("aivis-refresh");
        _voiceResetButton = root.Q<Button>("voice-reset");
        _voiceSpeedSlider = root.Q<Slider>("voice-speed-slider");
        _voiceSpeedValueLabel = root.Q<Label>("voice-speed-value");
        _aivisStatusLabel = root.Q<Label>("aivis-status");
        _speechVolumeSlider = root.Q<SliderInt>("speech-volume-slider");
        _speechVolumeValueLabel = root.Q<Label>("speech-volume-value");
        _micStatusLabel = root.Q<Label>("mic-status");
        _micLevelFill = root.Q<VisualElement>("mic-level-fill");
        _micLevelThresholdMarker = root.Q<VisualElement>("mic-level-threshold-marker");
        _micSensitivityCalibrateButton = root.Q<Button>("mic-sensitivity-calibrate");
        // The binder is created once and then bound again to whichever root is current, receiving
        // the AI panel's badge, announce and controller-resolve callbacks.
        if (_talkModeBinder == null)
        {
            _talkModeBinder = new CharacterTalkModePanelBinder();
        }

        _talkModeBinder.Bind(
            root,
            AiStatusPanel.RefreshHeaderSituationModeBadge,
            AiStatusPanel.TryAnnounceSituationMode,
            AiStatusPanel.ResolveConversationController);
        _proactiveCustomTopicsField = root.Q<TextField>("proactive-custom-topics");
        _conversationLogViewButton = root.Q<Button>("conversation-log-view");
        _conversationLogModalOverlay = root.Q<VisualElement>("conversation-log-modal-overlay");
        _conversationLogScroll = root.Q<ScrollView>("conversation-log-scroll");
        _conversationLogList = root.Q<VisualElement>("conversation-log-list");
        _conversationLogClearButton = root.Q<Button>("conversation-log-clear");
        _conversationLogSaveButton = root.Q<Button>("conversation-log-save");
        _conversationLogCloseButton = root.Q<Button>("conversation-log-close");
        if (_conversationLogViewButton != null) _conversationLogViewButton.clicked += AiStatusPanel.ShowConversationLogModal;
        if (_conversationLogClearButton != null) _conversationLogClearButton.clicked += AiStatusPanel.OnConversationLogClearClicked;
        if (_conversationLogSaveButton != null) _conversationLogSaveButton.clicked += AiStatusPanel.OnConversationLogSaveClicked;
        if (_conversationLogCloseButton != null) _conversationLogCloseButton.clicked += AiStatusPanel.HideConversationLogModal;
        _geminiLiveModelLabel = root.Q<Label>("gemini-live-model");
        _geminiLiveStatusLabel = root.Q<Label>("gemini-live-status");
        _geminiApiKeyField = root.Q<TextField>("gemini-api-key-field");
        _geminiAiStudioOpenButton = root.Q<Button>("gemini-ai-studio-open");
        _geminiApiKeySaveButton = root.Q<Button>("gemini-api-key-save");
        _geminiApiKeyStatusLabel = root.Q<Label>("gemini-api-key-status");
        _apiKeyModalOverlay = root.Q<VisualElement>("api-key-modal-overlay");
        _apiKeyModalMessageLabel = root.Q<Label>("api-key-modal-message");
        _apiKeyModalInput = root.Q<TextField>("api-key-modal-input");
        _apiKeyModalSaveButton = root.Q<Button>("api-key-modal-save");
        _apiKeyModalCancelButton = root.Q<Button>("api-key-modal-cancel");
        _aivisAlertModalOverlay = root.Q<VisualElement>("aivis-alert-modal-overlay");
        _aivisAlertModalMessageLabel = root.Q<Label>("aivis-alert-modal-message");
        _aivisAlertModalPrimaryButton = root.Q<Button>("aivis-alert-modal-primary");
        _aivisAlertModalCancelButton = root.Q<Button>("aivis-alert-modal-cancel");
        _personalityUserNameField = root.Q<TextField>("personality-user-name");
        _personalityAiNameField = root.Q<TextField>("personality-ai-name");
        _personalityAiGenderGroup = root.Q<RadioButtonGroup>("personality-ai-gender-group");
        _personalityAiAgeField = root.Q<IntegerField>("personality-ai-age");
        _personalityOtherInstructionsField = root.Q<TextField>("personality-other-instructions");
        // Runs right after the field lookup because it configures the element just assigned.
        PersonalityForm.ConfigurePersonalityOtherInstructionsField();
        // Element names are built from each definition's key, for example key k gives
        // personality-slider-k and personality-slider-k-desc; the loop stops at the shorter of the
        // definitions list and the seven slots.
        for (var i = 0; i < CharacterPromptGenerator.PersonalityDefinitions.Length && i < _personalitySliders.Length; i++)
        {
            var key = CharacterPromptGenerator.PersonalityDefinitions[i].Key;
            _personalitySliders[i] = root.Q<SliderInt>("personality-slider-" + key);
            _personalitySliderDescLabels[i] = root.Q<Label>("personality-slider-" + key + "-desc");
        }
        _personalityBasicsApplyButton = root.Q<Button>("personality-basics-apply");
        _personalityTraitsApplyButton = root.Q<Button>("personality-traits-apply");
        _personalityBasicsResetButton = root.Q<Button>("personality-basics-reset");
        _personalityTraitsResetButton = root.Q<Button>("personality-traits-reset");
        _personalityViewMemoryButton = root.Q<Button>("personality-view-memory");
        _personalityClearMemoryButton = root.Q<Button>("personality-clear-memory");
        _cameraResetButton = root.Q<Button>("camera-reset");
        _mouseTrackEnabledToggle = root.Q<Toggle>("mouse-track-enabled");
        _situationModeBadgeLabel = root.Q<Label>("situation-mode-badge");
        _tabSettingsButton = root.Q<Button>("tab-settings");
        _tabAiButton = root.Q<Button>("tab-ai");
        _tabPersonalityButton = root.Q<Button>("tab-personality");
        _settingsPanel = root.Q<VisualElement>("settings-panel");
        _hubPanel = root.Q<VisualElement>("hub-panel");
        _aiPanel = root.Q<VisualElement>("ai-panel");
        _emotionPanel = root.Q<VisualElement>("emotion-panel");
        _personalityPanel = root.Q<VisualElement>("personality-panel");
        _voicePanel = root.Q<VisualElement>("voice-panel");
        PersonalityForm.QueryCharacterSetUiElements(root);
        Shell.QueryCharacterDetailUiElements(root);
        _tabContent = root.Q<VisualElement>("tab-content");
        _affectionRatingValueLabel = root.Q<Label>("affection-rating-value");
        _affectionTierGuidanceLabel = root.Q<Label>("affection-tier-guidance");
        // Heart labels are named from index 0, so a store with five slots binds affection-heart-0
        // through affection-heart-4.
        for (var i = 0; i < _affectionHeartLabels.Length; i++)
        {
            _affectionHeartLabels[i] = root.Q<Label>(string.Format("affection-heart-{0}", i));
        }

        _affectionResetButton = root.Q<Button>("affection-reset");
        // Applied last, after every element reference is stored.
        SettingsServiceHeaderLayout.Apply(root);
    }

    /// <summary>
    /// Shows or hides an element by toggling the hidden class and also writing the inline display
    /// style, so both mechanisms agree; a null element is ignored.
    /// </summary>
    internal static void SetDisplay(VisualElement element, bool visible)
    {
        if (element == null)
        {
            return;
        }

        // For example SetDisplay(x, false) adds "hidden" and sets display None, and SetDisplay(x,
        // true) removes "hidden" and sets display Flex.
        if (visible)
        {
            element.RemoveFromClassList("hidden");
        }
        else
        {
            element.AddToClassList("hidden");
        }

        // UI Toolkit 6000 の BindingStyleHelper は null の inlineStyle を参照して
        // ManipulateStyle をスキップすことがあるため、display は常に書き込む。
        element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>旧 uGUI（VrmMenuCanvas）の残骸を削除。他スクリプトが子オブジェクトを参照してもエラーにしない。</summary>
    private void RemoveLegacyUguiCanvas()
    {
        // Finds only a direct child with this exact name; if there is none the method does
        // nothing.
        var legacy = transform.Find("VrmMenuCanvas");
        if (legacy == null)
        {
            return;
        }

        // Destroy is deferred to the end of the frame and is for play mode, while edit mode needs
        // DestroyImmediate because deferred destruction does not run outside play mode.
        if (Application.isPlaying)
        {
            Destroy(legacy.gameObject);
        }
        else
        {
            DestroyImmediate(legacy.gameObject);
        }
    }
}
