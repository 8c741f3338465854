/*
 * Drives the personality tab and the character-set controls of a `VrmMenuView`, and keeps all of
 * its state in fields of that view rather than in this object. Wiring first looks up the UI
 * elements, then attaches callbacks. The form is then filled from `CharacterConfigStore` with
 * `_personalityUiUpdating` raised, so those programmatic writes do not count as user edits. Later
 * user edits mark the shared apply-actions object dirty, and `TryCollectPersonalityData` reads the
 * form back. `PersonalityFormDiffersFromStore` compares the form with the saved values.
 * Character-set methods keep the dropdown's labels and `_characterSetChoices` index-aligned and
 * route selection, creation, deletion and naming through events raised on the view.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// VrmMenuView の人格タブを担当する内部コンポーネント。
/// </summary>
internal sealed class VrmMenuPersonalityForm
{
    /// <summary>
    /// Owning view; every element reference, guard flag and callback cache this component uses
    /// lives on it, so several instances over one view would share that state.
    /// </summary>
    private readonly VrmMenuView _view;

    public VrmMenuPersonalityForm(VrmMenuView view)
    {
        _view = view;
    }

    /// <summary>
    /// Entry point used during setup; all work, including the first load from the store, happens in
    /// `EnsurePersonalitySectionWired`.
    /// </summary>
    internal void SetupPersonalitySection()
    {
        EnsurePersonalitySectionWired();
    }

    /// <summary>
    /// Looks up elements, attaches callbacks and subscribes the six button handlers. On the first
    /// successful pass it also fills the form from the store. Calling it again is cheap: handlers
    /// are unsubscribed before being subscribed, and the helper methods keep their own once-only
    /// flags.
    /// </summary>
    internal void EnsurePersonalitySectionWired()
    {
        // Reentrancy guard: the first successful pass calls `RefreshPersonalitySectionFromStore`,
        // which calls back into this method. The flag makes that nested call return at once
        // instead of recursing.
        if (_view._personalitySectionWiring)
        {
            return;
        }

        _view._personalitySectionWiring = true;
        try
        {
            RequeryPersonalityUiElements();
            WirePersonalitySliderDescLabels();
            WirePersonalityAiGenderGroup();
            ConfigurePersonalityAiAgeField();
            WirePersonalityFormChangeCallbacks();

            // If any of the six buttons is missing, pointer setup and click handling are skipped.
            // `_personalityUiWired` stays false, so a later successful pass still performs the
            // initial load.
            if (_view._personalityBasicsApplyButton == null ||
                _view._personalityTraitsApplyButton == null ||
                _view._personalityBasicsResetButton == null ||
                _view._personalityTraitsResetButton == null ||
                _view._personalityViewMemoryButton == null ||
                _view._personalityClearMemoryButton == null)
            {
                Debug.LogWarning("VrmMenuView: 人格タブのボタンが見つかりません。UXML (personality-basics-apply/traits-apply/basics-reset/traits-reset/view-memory/clear-memory) を確認してください。");
                _view._personalityUiWired = false;
                return;
            }

            ConfigurePersonalityPointerTargets();

            // Removing before adding keeps exactly one subscription per button however often
            // wiring runs; method-group delegates compare equal, so the removal matches the
            // earlier addition.
            _view._personalityBasicsApplyButton.clicked -= HandlePersonalityApplyButtonClicked;
            _view._personalityBasicsApplyButton.clicked += HandlePersonalityApplyButtonClicked;
            _view._personalityTraitsApplyButton.clicked -= HandlePersonalityApplyButtonClicked;
            _view._personalityTraitsApplyButton.clicked += HandlePersonalityApplyButtonClicked;
            _view._personalityBasicsResetButton.clicked -= HandlePersonalityBasicsResetButtonClicked;
            _view._personalityBasicsResetButton.clicked += HandlePersonalityBasicsResetButtonClicked;
            _view._personalityTraitsResetButton.clicked -= HandlePersonalityTraitsResetButtonClicked;
            _view._personalityTraitsResetButton.clicked += HandlePersonalityTraitsResetButtonClicked;
            _view._personalityViewMemoryButton.clicked -= HandlePersonalityViewMemoryButtonClicked;
            _view._personalityViewMemoryButton.clicked += HandlePersonalityViewMemoryButtonClicked;
            _view._personalityClearMemoryButton.clicked -= HandlePersonalityClearMemoryButtonClicked;
            _view._personalityClearMemoryButton.clicked += HandlePersonalityClearMemoryButtonClicked;

            // Only the first complete wiring logs and loads stored values; later passes just
            // refresh subscriptions.
            if (!_view._personalityUiWired)
            {
                _view._personalityUiWired = true;
                CharacterPersonalityLogger.Log("人格タブ UI の配線が完了しました。");
                RefreshPersonalitySectionFromStore();
            }
        }
        finally
        {
            // Cleared in `finally` so that a throwing step does not leave the guard set and block
            // every later wiring attempt.
            _view._personalitySectionWiring = false;
        }
    }

    /// <summary>
    /// Re-resolves every personality element by name from the document root and overwrites the
    /// cached references. With no document or root it returns without touching them, so the old
    /// references stay in place.
    /// </summary>
    internal void RequeryPersonalityUiElements()
    {
        if (_view._uiDocument?.rootVisualElement == null)
        {
            return;
        }

        var root = _view._uiDocument.rootVisualElement;
        _view._personalityPanel = root.Q<VisualElement>("personality-panel");
        _view._characterBasicsPanel = root.Q<VisualElement>("character-basics-panel");
        _view._personalityUserNameField = root.Q<TextField>("personality-user-name");
        _view._personalityAiNameField = root.Q<TextField>("personality-ai-name");
        _view._personalityAiGenderGroup = root.Q<RadioButtonGroup>("personality-ai-gender-group");
        _view._personalityAiAgeField = root.Q<IntegerField>("personality-ai-age");
        _view._personalityOtherInstructionsField = root.Q<TextField>("personality-other-instructions");
        ConfigurePersonalityOtherInstructionsField();

        // The loop runs to the smaller of the definition count and the slider array length, so
        // neither array is indexed out of range. For each definition key it looks up the slider
        // `personality-slider-{key}` and the label `personality-slider-{key}-desc`.
        int sliderCount = CharacterPromptGenerator.PersonalityDefinitions.Length;
        for (int i = 0; i < sliderCount && i < _view._personalitySliders.Length; i++)
        {
            string key = CharacterPromptGenerator.PersonalityDefinitions[i].Key;
            _view._personalitySliders[i] = root.Q<SliderInt>($"personality-slider-{key}");
            _view._personalitySliderDescLabels[i] = root.Q<Label>($"personality-slider-{key}-desc");
        }

        _view._personalityBasicsApplyButton = root.Q<Button>("personality-basics-apply");
        _view._personalityTraitsApplyButton = root.Q<Button>("personality-traits-apply");
        _view._personalityBasicsResetButton = root.Q<Button>("personality-basics-reset");
        _view._personalityTraitsResetButton = root.Q<Button>("personality-traits-reset");
        _view._personalityViewMemoryButton = root.Q<Button>("personality-view-memory");
        _view._personalityClearMemoryButton = root.Q<Button>("personality-clear-memory");
        // Looked up inside the panel by class name; a missing panel yields null rather than an
        // exception.
        _view._personalityButtonRow = _view._personalityPanel?.Q(className: "personality-button-row");
    }

    /// <summary>
    /// Applies the scroll settings now and again through the field's scheduler. This way a
    /// `ScrollView` inside the field that exists only after this call also receives them.
    /// </summary>
    internal void ConfigurePersonalityOtherInstructionsField()
    {
        if (_view._personalityOtherInstructionsField == null)
        {
            return;
        }

        ApplyPersonalityOtherInstructionsScrollSettings();
        _view._personalityOtherInstructionsField.schedule.Execute(ApplyPersonalityOtherInstructionsScrollSettings);
    }

    /// <summary>
    /// Forces the multi-line field to always show its vertical scroller and never its horizontal
    /// one. Both the field and its inner `ScrollView`, when present, are set.
    /// </summary>
    internal void ApplyPersonalityOtherInstructionsScrollSettings()
    {
        if (_view._personalityOtherInstructionsField == null)
        {
            return;
        }

        _view._personalityOtherInstructionsField.verticalScrollerVisibility = ScrollerVisibility.AlwaysVisible;
        var internalScrollView = _view._personalityOtherInstructionsField.Q<ScrollView>();
        if (internalScrollView == null)
        {
            return;
        }

        internalScrollView.verticalScrollerVisibility = ScrollerVisibility.AlwaysVisible;
        internalScrollView.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
    }

    /// <summary>
    /// Gives each slider one value-changed callback that rewrites its description label and marks
    /// the form dirty. It also fills each label from the slider's current value right away.
    /// </summary>
    internal void WirePersonalitySliderDescLabels()
    {
        int sliderCount = CharacterPromptGenerator.PersonalityDefinitions.Length;
        for (int i = 0; i < sliderCount && i < _view._personalitySliders.Length; i++)
        {
            var slider = _view._personalitySliders[i];
            if (slider == null)
            {
                continue;
            }

            // Lambdas cannot be removed unless the same instance is kept. The previous callback is
            // therefore cached per slider and unregistered here, so rewiring never stacks
            // duplicates.
            if (_view._personalitySliderDescCallbacks[i] != null)
            {
                slider.UnregisterValueChangedCallback(_view._personalitySliderDescCallbacks[i]);
                _view._personalitySliderDescCallbacks[i] = null;
            }

            // Copies the loop variable because a `for` loop shares one variable across iterations.
            // Capturing `i` directly would make every callback see the final count.
            int index = i;
            EventCallback<ChangeEvent<int>> callback = evt =>
            {
                // Programmatic writes raise this flag, so only user moves update the label here
                // and mark the form dirty.
                if (_view._personalityUiUpdating)
                {
                    return;
                }

                UpdatePersonalitySliderDescLabel(index, evt.newValue);
                MarkPersonalityFormDirty();
            };
            _view._personalitySliderDescCallbacks[i] = callback;
            slider.RegisterValueChangedCallback(callback);

            UpdatePersonalitySliderDescLabel(index, slider.value);
        }
    }

    /// <summary>
    /// Indexes outside the definition table are ignored. The text comes from
    /// `CharacterPromptGenerator.GetPersonalityScaleLabel` for the slider's key and value.
    /// </summary>
    internal void UpdatePersonalitySliderDescLabel(int index, int value)
    {
        if (index < 0 || index >= CharacterPromptGenerator.PersonalityDefinitions.Length)
        {
            return;
        }

        var label = ResolvePersonalitySliderDescLabel(index);
        if (label == null)
        {
            return;
        }

        string key = CharacterPromptGenerator.PersonalityDefinitions[index].Key;
        label.text = CharacterPromptGenerator.GetPersonalityScaleLabel(key, value);
    }

    /// <summary>
    /// Returns the cached label when present. Otherwise it queries the root by the slider's label
    /// name, then falls back to any `personality-slider-desc` label under the slider's parent. The
    /// result is cached, but a null result is not reused: the next call searches again.
    /// </summary>
    internal Label ResolvePersonalitySliderDescLabel(int index)
    {
        if (index < 0 || index >= _view._personalitySliderDescLabels.Length)
        {
            return null;
        }

        var cached = _view._personalitySliderDescLabels[index];
        if (cached != null)
        {
            return cached;
        }

        if (index >= CharacterPromptGenerator.PersonalityDefinitions.Length)
        {
            return null;
        }

        string key = CharacterPromptGenerator.PersonalityDefinitions[index].Key;
        var root = _view._uiDocument?.rootVisualElement;
        if (root == null)
        {
            return null;
        }

        var label = root.Q<Label>($"personality-slider-{key}-desc");
        if (label == null && _view._personalitySliders[index] != null)
        {
            label = _view._personalitySliders[index].parent?.Q<Label>(className: "personality-slider-desc");
        }

        _view._personalitySliderDescLabels[index] = label;
        return label;
    }

    /// <summary>
    /// Walks the whole slider array. Indexes beyond the definition table are dropped by the bounds
    /// check in `UpdatePersonalitySliderDescLabel`.
    /// </summary>
    internal void RefreshAllPersonalitySliderDescLabels()
    {
        for (int i = 0; i < _view._personalitySliders.Length; i++)
        {
            var slider = _view._personalitySliders[i];
            if (slider == null)
            {
                continue;
            }

            UpdatePersonalitySliderDescLabel(i, slider.value);
        }
    }

    /// <summary>
    /// Sets `PickingMode.Position` on the panels, button row, buttons and gender group so they
    /// receive pointer events. It also explicitly enables both memory buttons, then hands the
    /// current buttons to the apply-actions object.
    /// </summary>
    internal void ConfigurePersonalityPointerTargets()
    {
        if (_view._personalityPanel != null)
        {
            _view._personalityPanel.pickingMode = PickingMode.Position;
        }

        if (_view._characterBasicsPanel != null)
        {
            _view._characterBasicsPanel.pickingMode = PickingMode.Position;
        }

        if (_view._characterMemoryPanel != null)
        {
            _view._characterMemoryPanel.pickingMode = PickingMode.Position;
        }

        if (_view._personalityButtonRow != null)
        {
            _view._personalityButtonRow.pickingMode = PickingMode.Position;
        }

        if (_view._personalityBasicsApplyButton != null)
        {
            _view._personalityBasicsApplyButton.pickingMode = PickingMode.Position;
        }

        if (_view._personalityTraitsApplyButton != null)
        {
            _view._personalityTraitsApplyButton.pickingMode = PickingMode.Position;
        }

        if (_view._personalityBasicsResetButton != null)
        {
            _view._personalityBasicsResetButton.pickingMode = PickingMode.Position;
        }

        if (_view._personalityTraitsResetButton != null)
        {
            _view._personalityTraitsResetButton.pickingMode = PickingMode.Position;
        }

        if (_view._personalityViewMemoryButton != null)
        {
            _view._personalityViewMemoryButton.pickingMode = PickingMode.Position;
            _view._personalityViewMemoryButton.SetEnabled(true);
        }

        if (_view._personalityClearMemoryButton != null)
        {
            _view._personalityClearMemoryButton.pickingMode = PickingMode.Position;
            _view._personalityClearMemoryButton.SetEnabled(true);
        }

        if (_view._personalityAiGenderGroup != null)
        {
            _view._personalityAiGenderGroup.pickingMode = PickingMode.Position;
        }

        BindPersonalityApplyActions();
    }

    /// <summary>
    /// Passes the currently resolved six buttons, any of which may be null, to
    /// `_personalityApplyActions`. It is called again after requeries and before enabling actions
    /// so that object always holds the latest instances.
    /// </summary>
    internal void BindPersonalityApplyActions()
    {
        _view._personalityApplyActions.Bind(
            _view._personalityBasicsApplyButton,
            _view._personalityTraitsApplyButton,
            _view._personalityBasicsResetButton,
            _view._personalityTraitsResetButton,
            _view._personalityViewMemoryButton,
            _view._personalityClearMemoryButton);
    }

    /// <summary>
    /// Both the basics and the traits apply buttons route here, so the view raises the same apply
    /// event for either one.
    /// </summary>
    internal void HandlePersonalityApplyButtonClicked()
    {
        _view.RaisePersonalityApplyClicked();
    }

    internal void HandlePersonalityBasicsResetButtonClicked()
    {
        _view.RaisePersonalityBasicsResetClicked();
    }

    internal void HandlePersonalityTraitsResetButtonClicked()
    {
        _view.RaisePersonalityTraitsResetClicked();
    }

    /// <summary>
    /// Uses the singleton if set, otherwise searches the scene. The result, possibly still null,
    /// goes to the memory dialog unchanged.
    /// </summary>
    internal void HandlePersonalityViewMemoryButtonClicked()
    {
        var manager = CompanionMemoryManager.Instance;
        if (manager == null)
        {
            manager = Object.FindAnyObjectByType<CompanionMemoryManager>();
        }

        _view.Dialogs.ShowMemoryViewDialog(manager);
    }

    internal void HandlePersonalityClearMemoryButtonClicked()
    {
        _view.RaisePersonalityClearMemoryClicked();
    }

    /// <summary>
    /// With no unapplied edits, `onContinue` runs immediately. Otherwise both callbacks go out
    /// through the view's leave-requested event, and whoever handles it decides which one to run.
    /// </summary>
    public void RequestPersonalityUnappliedLeave(System.Action onContinue, System.Action onDiscard = null)
    {
        if (!_view._personalityApplyActions.IsDirty)
        {
            onContinue?.Invoke();
            return;
        }

        _view.RaisePersonalityUnappliedLeaveRequested(onContinue, onDiscard);
    }

    public void ClearPersonalityDirty()
    {
        _view._personalityApplyActions.ClearDirty();
    }

    public void RestorePersonalityFormDirty()
    {
        _view._personalityApplyActions.RestoreDirty();
    }

    /// <summary>
    /// Skipped while the form is being written programmatically, so loading stored or default
    /// values never marks it dirty.
    /// </summary>
    internal void MarkPersonalityFormDirty()
    {
        if (_view._personalityUiUpdating)
        {
            return;
        }

        _view._personalityApplyActions.MarkDirty();
    }

    /// <summary>
    /// Returns true as soon as any basic field or trait stage differs from what
    /// `CharacterConfigStore.TryLoad` returns; its success flag is ignored. The form side is
    /// already normalized by `TryCollectPersonalityData`, so only the saved side is normalized
    /// here.
    /// </summary>
    public bool PersonalityFormDiffersFromStore()
    {
        if (!TryCollectPersonalityData(out string userName, out string aiName, out string aiGender, out int aiAge, out string otherInstructions, out var personality, out _))
        {
            return false;
        }

        CharacterConfigStore.TryLoad(
            out string savedUserName,
            out string savedAiName,
            out string savedAiGender,
            out int savedAiAge,
            out string savedOtherInstructions,
            out var savedPersonality,
            out _);

        // Gender is compared by resolved index, so "女" and "女性" count as equal. Ages are clamped
        // on both sides, so saved 0 and form 1 both become 1 and match. Null instructions count as
        // empty.
        if (!string.Equals(userName, CharacterConfigStore.NormalizeUserName(savedUserName), System.StringComparison.Ordinal) ||
            !string.Equals(aiName, CharacterConfigStore.NormalizeAiName(savedAiName), System.StringComparison.Ordinal) ||
            ResolvePersonalityAiGenderIndex(aiGender) != ResolvePersonalityAiGenderIndex(savedAiGender) ||
            NormalizePersonalityAiAge(aiAge) != NormalizePersonalityAiAge(savedAiAge) ||
            !string.Equals(otherInstructions ?? string.Empty, savedOtherInstructions ?? string.Empty, System.StringComparison.Ordinal))
        {
            return true;
        }

        // A missing saved personality is treated as the defaults, so default slider values do not
        // count as a difference.
        savedPersonality ??= CharacterConfigStore.CreateDefaultPersonality();
        return personality.kindness != savedPersonality.kindness
            || personality.politeness != savedPersonality.politeness
            || personality.initiative != savedPersonality.initiative
            || personality.honesty != savedPersonality.honesty
            || personality.humor != savedPersonality.humor
            || personality.mental != savedPersonality.mental
            || personality.thinking != savedPersonality.thinking;
    }

    /// <summary>
    /// Mirrors a user name learned from memory into the form. It does so only when the form has no
    /// unapplied edits, so user typing is never overwritten. The set id must match the selected set
    /// after fixed-id normalization, ignoring case.
    /// </summary>
    internal void OnUserNameAppliedFromMemory(string setId, string userName)
    {
        if (_view.IsPersonalityFormDirty)
        {
            return;
        }

        string selectedSetId = CharacterSetStore.GetSelectedSetId();
        string savedSetId = CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId);
        string selectedFixedId = CharacterSetPresetCatalog.NormalizeFixedCharacterId(selectedSetId);
        if (!string.Equals(savedSetId, selectedFixedId, System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_view._personalityUserNameField == null)
        {
            return;
        }

        _view._personalityUiUpdating = true;
        _view._personalityUserNameField.SetValueWithoutNotify(CharacterConfigStore.NormalizeUserName(userName));
        _view._personalityUiUpdating = false;
    }

    /// <summary>
    /// Registers change callbacks once each. The basics panel listens for string, int and bool
    /// change events that bubble up from its child fields. The named fields get their own
    /// callbacks, which are anonymous and cannot be removed, hence the once-only flags.
    /// </summary>
    internal void WirePersonalityFormChangeCallbacks()
    {
        if (_view._characterBasicsPanel != null && !_view._personalityBasicsPanelChangeWired)
        {
            _view._personalityBasicsPanelChangeWired = true;
            _view._characterBasicsPanel.RegisterCallback<ChangeEvent<string>>(OnPersonalityBasicsFieldChanged);
            _view._characterBasicsPanel.RegisterCallback<ChangeEvent<int>>(OnPersonalityBasicsFieldChanged);
            _view._characterBasicsPanel.RegisterCallback<ChangeEvent<bool>>(OnPersonalityBasicsFieldChanged);
        }

        if (_view._personalityFormChangeCallbacksWired)
        {
            return;
        }

        if (_view._personalityUserNameField != null)
        {
            _view._personalityUserNameField.RegisterValueChangedCallback(_ => MarkPersonalityFormDirty());
        }

        if (_view._personalityAiNameField != null)
        {
            _view._personalityAiNameField.RegisterValueChangedCallback(_ => MarkPersonalityFormDirty());
        }

        if (_view._personalityOtherInstructionsField != null)
        {
            _view._personalityOtherInstructionsField.RegisterValueChangedCallback(_ => MarkPersonalityFormDirty());
        }

        if (_view._personalityAiAgeField != null)
        {
            _view._personalityAiAgeField.RegisterValueChangedCallback(_ => MarkPersonalityFormDirty());
        }

        // Set even when some fields were null, so fields that appear after a later requery get no
        // per-field callback from here.
        _view._personalityFormChangeCallbacksWired = true;
    }

    /// <summary>
    /// Handles change events that bubble from anything in the basics panel. Events are ignored
    /// during programmatic updates and when their target is the basics apply or reset button; any
    /// other target marks the form dirty.
    /// </summary>
    internal void OnPersonalityBasicsFieldChanged(EventBase evt)
    {
        if (_view._personalityUiUpdating || evt == null)
        {
            return;
        }

        if (evt.target is VisualElement target)
        {
            if (target == _view._personalityBasicsApplyButton || target == _view._personalityBasicsResetButton)
            {
                return;
            }
        }

        MarkPersonalityFormDirty();
    }

    /// <summary>
    /// Full reload: builds the UI and wires it, re-resolves and rewires every element, then loads
    /// the stored configuration into the form. Dirty is cleared last, after the apply-actions
    /// object is rebound, so the load itself never leaves the form looking edited.
    /// </summary>
    public void RefreshPersonalitySectionFromStore()
    {
        _view.EnsureUiBuilt();
        EnsurePersonalitySectionWired();
        RequeryPersonalityUiElements();
        WirePersonalitySliderDescLabels();
        WirePersonalityAiGenderGroup();
        ConfigurePersonalityAiAgeField();
        WirePersonalityFormChangeCallbacks();
        CharacterConfigStore.TryLoad(out var userName, out var aiName, out var aiGender, out var aiAge, out var otherInstructions, out var personality, out var systemInstruction);
        ApplyPersonalityFormToUi(userName, aiName, aiGender, aiAge, otherInstructions, personality, systemInstruction);
        BindPersonalityApplyActions();
        ClearPersonalityDirty();
    }

    /// <summary>
    /// Writes the store's defaults into every field and slider and clears dirty. Nothing is saved;
    /// the store is only asked for default values.
    /// </summary>
    public void ApplyPersonalityDefaultsToUi()
    {
        CharacterConfigStore.ApplyDefaults(out var userName, out var aiName, out var aiGender, out var aiAge, out var otherInstructions, out var personality, out var systemInstruction);
        ApplyPersonalityFormToUi(userName, aiName, aiGender, aiAge, otherInstructions, personality, systemInstruction);
        ClearPersonalityDirty();
    }

    /// <summary>
    /// Resets only the basics fields: both names to "未設定", gender to "女性", age to 17 and empty
    /// instructions. Sliders, the system instruction and the dirty state are left as they are.
    /// </summary>
    public void ApplyBasicsDefaultsToUi()
    {
        _view._personalityUiUpdating = true;

        if (_view._personalityUserNameField != null)
        {
            _view._personalityUserNameField.SetValueWithoutNotify("未設定");
        }

        if (_view._personalityAiNameField != null)
        {
            _view._personalityAiNameField.SetValueWithoutNotify("未設定");
        }

        WritePersonalityAiGender("女性");

        if (_view._personalityAiAgeField != null)
        {
            _view._personalityAiAgeField.SetValueWithoutNotify(17);
        }

        if (_view._personalityOtherInstructionsField != null)
        {
            _view._personalityOtherInstructionsField.SetValueWithoutNotify(string.Empty);
        }

        _view._personalityUiUpdating = false;
    }

    /// <summary>
    /// Resets only the sliders to the store's default personality. The slider writes also refresh
    /// the description labels.
    /// </summary>
    public void ApplyTraitsDefaultsToUi()
    {
        _view._personalityUiUpdating = true;
        WritePersonalityToSliders(CharacterConfigStore.CreateDefaultPersonality());
        _view._personalityUiUpdating = false;
    }

    /// <summary>
    /// Reads the form, substituting defaults for missing elements. A missing age field gives 17,
    /// clamped to 1–99, and a missing gender group gives "女性". Names are normalized by the store,
    /// and the system instruction comes from the view field rather than a control. As written, it
    /// always returns true.
    /// </summary>
    public bool TryCollectPersonalityData(out string userName, out string aiName, out string aiGender, out int aiAge, out string otherInstructions, out CharacterConfigStore.PersonalityData personality, out string systemInstruction)
    {
        userName = CharacterConfigStore.NormalizeUserName(_view._personalityUserNameField?.value);
        aiName = CharacterConfigStore.NormalizeAiName(_view._personalityAiNameField?.value);
        aiGender = ReadPersonalityAiGender();
        aiAge = NormalizePersonalityAiAge(_view._personalityAiAgeField?.value ?? 17);
        otherInstructions = _view._personalityOtherInstructionsField?.value ?? string.Empty;
        systemInstruction = _view._personalitySystemInstruction ?? string.Empty;
        personality = ReadPersonalityFromSliders();
        return true;
    }

    /// <summary>
    /// Stores the hidden system instruction that `TryCollectPersonalityData` returns; null becomes
    /// empty.
    /// </summary>
    public void SetPersonalityInstruction(string text)
    {
        _view._personalitySystemInstruction = text ?? string.Empty;
    }

    /// <summary>
    /// Only logs the message; blank or whitespace input logs a status-cleared line instead.
    /// </summary>
    public void SetPersonalityStatusMessage(string message)
    {
        CharacterPersonalityLogger.Log(string.IsNullOrWhiteSpace(message) ? "人格タブ: ステータスクリア" : $"人格タブ: {message}");
    }

    /// <summary>
    /// Rebinds the apply actions first, so the enable state lands on the current button instances.
    /// </summary>
    public void SetPersonalityActionsEnabled(bool enabled)
    {
        _view.EnsureUiBuilt();
        BindPersonalityApplyActions();
        _view._personalityApplyActions.SetActionsAllowed(enabled);
    }

    /// <summary>
    /// Sets the dropdown and both buttons, then reapplies the button rule. With `enabled` true, the
    /// delete button still ends up disabled while the built-in set is selected.
    /// </summary>
    public void SetCharacterSetControlsEnabled(bool enabled)
    {
        _view.EnsureUiBuilt();
        if (_view._characterSetDropdown != null)
        {
            _view._characterSetDropdown.SetEnabled(enabled);
        }

        if (_view._characterSetCreateButton != null)
        {
            _view._characterSetCreateButton.SetEnabled(enabled);
        }

        if (_view._characterSetDeleteButton != null)
        {
            _view._characterSetDeleteButton.SetEnabled(enabled);
        }

        UpdateCharacterSetActionButtons(enabled);
    }

    public void ShowCharacterSetMessageDialog(string message)
    {
        _view.Dialogs.ShowSimpleErrorDialog("キャラセット", message);
    }

    /// <summary>
    /// Maps the dropdown index into `_characterSetChoices`, which `RefreshCharacterSetDropdown`
    /// keeps index-aligned with the labels. If no dropdown exists or the index is out of range,
    /// such as -1 for an empty list, it falls back to the store's selected id. A null id maps to
    /// "builtin-default".
    /// </summary>
    public string GetSelectedCharacterSetId()
    {
        _view.EnsureUiBuilt();
        EnsureCharacterSetSectionWired();
        int index = _view._characterSetDropdown != null ? _view._characterSetDropdown.index : -1;
        if (index < 0 || index >= _view._characterSetChoices.Count)
        {
            return CharacterSetStore.GetSelectedSetId();
        }

        return _view._characterSetChoices[index].id ?? "builtin-default";
    }

    public void RefreshCharacterSetDropdown(string preferredSetId = null)
    {
        // Runs before the null check, so the character menu's home selection refreshes even when
        // there is no dropdown.
        _view._characterMenuController?.RefreshHomeSelection();
        if (_view._characterSetDropdown == null)
        {
            return;
        }

        _view.EnsureUiBuilt();
        EnsureCharacterSetSectionWired();

        // An explicit id is trimmed and takes priority; otherwise the store's selected id is
        // preselected.
        string preferred = string.IsNullOrWhiteSpace(preferredSetId)
            ? CharacterSetStore.GetSelectedSetId()
            : preferredSetId.Trim();

        _view._characterSetChoices.Clear();
        var sets = CharacterSetStore.LoadAllSets();
        var choiceLabels = new List<string>(sets.Count);
        int selectedIndex = 0;
        for (int i = 0; i < sets.Count; i++)
        {
            var set = sets[i];
            // Null sets are skipped in both lists together, keeping label index and set index
            // equal. For example, sets [A, null, B] with preferred "b" (and B's id "B") give two
            // choices and select index 1.
            if (set == null)
            {
                continue;
            }

            _view._characterSetChoices.Add(set);
            // A blank display name falls back to the id as the visible label.
            choiceLabels.Add(string.IsNullOrWhiteSpace(set.displayName) ? set.id : set.displayName);
            if (string.Equals(set.id, preferred, System.StringComparison.OrdinalIgnoreCase))
            {
                selectedIndex = _view._characterSetChoices.Count - 1;
            }
        }

        // Raised while choices and index change, so `OnCharacterSetDropdownChanged` does not
        // report this refresh as a user selection. No match leaves index 0; an empty list gives
        // -1.
        _view._characterSetUiUpdating = true;
        _view._characterSetDropdown.choices = choiceLabels;
        _view._characterSetDropdown.index = choiceLabels.Count == 0 ? -1 : selectedIndex;
        _view._characterSetUiUpdating = false;
        UpdateCharacterSetActionButtons(true);
    }

    /// <summary>
    /// If the modal or its input is missing, `onSave` runs at once with the initial name, so
    /// creation still proceeds without a dialog. Otherwise the callback is held until Save or
    /// Cancel.
    /// </summary>
    public void ShowCharacterSetNameDialog(string initialName, System.Action<string> onSave)
    {
        _view.EnsureUiBuilt();
        if (_view._characterSetNameModalOverlay == null || _view._characterSetNameModalInput == null)
        {
            onSave?.Invoke(initialName ?? string.Empty);
            return;
        }

        _view._pendingCharacterSetNameSave = onSave;
        if (_view._characterSetNameModalTitleLabel != null)
        {
            _view._characterSetNameModalTitleLabel.text = "新しいキャラセット";
        }

        if (_view._characterSetNameModalMessageLabel != null)
        {
            _view._characterSetNameModalMessageLabel.text = "今の見た目・声・性格に名前を付けて保存します。";
        }

        if (_view._characterSetNameModalSaveButton != null)
        {
            _view._characterSetNameModalSaveButton.text = "作成";
        }

        _view._characterSetNameModalInput.value = initialName ?? string.Empty;
        VrmMenuView.SetDisplay(_view._characterSetNameModalOverlay, true);
        _view._characterSetNameModalInput.Focus();
    }

    /// <summary>
    /// Dropping the pending callback makes a cancelled dialog never call `onSave`.
    /// </summary>
    public void HideCharacterSetNameDialog()
    {
        _view._pendingCharacterSetNameSave = null;
        if (_view._characterSetNameModalOverlay != null)
        {
            VrmMenuView.SetDisplay(_view._characterSetNameModalOverlay, false);
        }
    }

    /// <summary>
    /// Uses the singleton or a scene search. With no controller it finishes without doing anything;
    /// otherwise it awaits the controller's reconnect.
    /// </summary>
    public async Task ReconnectVoiceAfterConfigSaveAsync()
    {
        var controller = LiveVoiceConversationController.Instance;
        if (controller == null)
        {
            controller = UnityEngine.Object.FindAnyObjectByType<LiveVoiceConversationController>();
        }

        if (controller != null)
        {
            await controller.ReconnectAfterConfigSaveAsync();
        }
    }

    public CharacterMenuController GetCharacterMenu()
    {
        return _view._characterMenuController;
    }

    public void RefreshCharacterMenuHome()
    {
        _view._characterMenuController?.RefreshHome();
    }

    /// <summary>
    /// Needs the personality panel and a `VrmMenuManager`, looked up first on the view's own
    /// GameObject and then anywhere in the scene. If either is missing, no controller is created
    /// and the dropdown is not filled.
    /// </summary>
    internal void InitializeCharacterMenu()
    {
        if (_view._personalityPanel == null)
        {
            return;
        }

        var manager = _view.GetComponent<VrmMenuManager>();
        if (manager == null)
        {
            manager = UnityEngine.Object.FindAnyObjectByType<VrmMenuManager>();
        }

        if (manager == null)
        {
            return;
        }

        _view._characterMenuController = new CharacterMenuController(_view, manager);
        _view._characterMenuController.Bind(_view._personalityPanel);
        RefreshCharacterSetDropdown();
        // Runs after the dropdown refresh, so the conversation log loads for the set that is
        // selected at that point.
        ConversationLogService.LoadSelectedSet();
    }

    /// <summary>
    /// Attaches the set callbacks once, and only after the dropdown and both buttons exist. The
    /// create and delete handlers are lambdas and cannot be unsubscribed, so the flag is what stops
    /// duplicates.
    /// </summary>
    internal void EnsureCharacterSetSectionWired()
    {
        if (_view._characterSetUiWired || _view._characterSetDropdown == null)
        {
            return;
        }

        if (_view._characterSetCreateButton == null || _view._characterSetDeleteButton == null)
        {
            return;
        }

        // Set before calling `UpdateCharacterSetActionButtons`. That method reaches
        // `GetSelectedCharacterSetId`, which calls back into this method; the raised flag makes
        // that nested call return instead of recursing.
        _view._characterSetUiWired = true;
        _view._characterSetDropdown.RegisterValueChangedCallback(OnCharacterSetDropdownChanged);
        _view._characterSetCreateButton.clicked += () => _view.RaiseCharacterSetCreateClicked();
        _view._characterSetDeleteButton.clicked += () => _view.RaiseCharacterSetDeleteClicked();

        if (_view._characterSetNameModalSaveButton != null)
        {
            _view._characterSetNameModalSaveButton.clicked += OnCharacterSetNameModalSaveClicked;
        }

        if (_view._characterSetNameModalCancelButton != null)
        {
            _view._characterSetNameModalCancelButton.clicked += HideCharacterSetNameDialog;
        }

        UpdateCharacterSetActionButtons(true);
    }

    /// <summary>
    /// Caches the dropdown, buttons and name-modal elements by name; a null root leaves the old
    /// references unchanged.
    /// </summary>
    internal void QueryCharacterSetUiElements(VisualElement root)
    {
        if (root == null)
        {
            return;
        }

        _view._characterSetDropdown = root.Q<DropdownField>("character-set-dropdown");
        _view._characterSetCreateButton = root.Q<Button>("character-set-create");
        _view._characterSetDeleteButton = root.Q<Button>("character-set-delete");
        _view._characterSetNameModalOverlay = root.Q<VisualElement>("character-set-name-modal-overlay");
        _view._characterSetNameModalTitleLabel = root.Q<Label>("character-set-name-modal-title");
        _view._characterSetNameModalMessageLabel = root.Q<Label>("character-set-name-modal-message");
        _view._characterSetNameModalInput = root.Q<TextField>("character-set-name-modal-input");
        _view._characterSetNameModalSaveButton = root.Q<Button>("character-set-name-modal-save");
        _view._characterSetNameModalCancelButton = root.Q<Button>("character-set-name-modal-cancel");
    }

    /// <summary>
    /// Ignores changes made by `RefreshCharacterSetDropdown`; a user pick raises the selection
    /// event with the resolved id and then updates the buttons.
    /// </summary>
    internal void OnCharacterSetDropdownChanged(ChangeEvent<string> evt)
    {
        if (_view._characterSetUiUpdating)
        {
            return;
        }

        string setId = GetSelectedCharacterSetId();
        _view.RaiseCharacterSetSelected(setId);
        UpdateCharacterSetActionButtons(true);
    }

    /// <summary>
    /// The callback is taken before hiding, because `HideCharacterSetNameDialog` clears it. The
    /// name is trimmed, and a missing input field gives an empty name.
    /// </summary>
    internal void OnCharacterSetNameModalSaveClicked()
    {
        string inputName = _view._characterSetNameModalInput != null
            ? (_view._characterSetNameModalInput.value ?? string.Empty).Trim()
            : string.Empty;
        var save = _view._pendingCharacterSetNameSave;
        HideCharacterSetNameDialog();
        save?.Invoke(inputName);
    }

    /// <summary>
    /// Create follows `controlsEnabled`. Delete also requires that the selected set is not
    /// "builtin-default" (compared ignoring case), so the built-in set cannot be deleted from here.
    /// </summary>
    internal void UpdateCharacterSetActionButtons(bool controlsEnabled)
    {
        bool deleteEnabled = !string.Equals(GetSelectedCharacterSetId(), "builtin-default", System.StringComparison.OrdinalIgnoreCase);

        if (_view._characterSetCreateButton != null)
        {
            _view._characterSetCreateButton.SetEnabled(controlsEnabled);
        }

        if (_view._characterSetDeleteButton != null)
        {
            _view._characterSetDeleteButton.SetEnabled(controlsEnabled && deleteEnabled);
        }
    }

    /// <summary>
    /// With `isDelayed` false, the integer field reports a value change on every edit rather than
    /// only on Enter or focus loss, so typing an age marks the form dirty immediately.
    /// </summary>
    internal void ConfigurePersonalityAiAgeField()
    {
        if (_view._personalityAiAgeField == null)
        {
            return;
        }

        _view._personalityAiAgeField.isDelayed = false;
    }

    /// <summary>
    /// Keeps ages within 1–99: 0 becomes 1, 150 becomes 99.
    /// </summary>
    private static int NormalizePersonalityAiAge(int aiAge)
    {
        return Mathf.Clamp(aiAge, 1, 99);
    }

    /// <summary>
    /// Fills the radio group's choices once per group instance. A requery that returns a new
    /// element gets filled again; the same instance is skipped. The gender updating flag mutes the
    /// group's value callback while the choices are replaced.
    /// </summary>
    internal void EnsurePersonalityAiGenderChoices()
    {
        if (_view._personalityAiGenderGroup == null)
        {
            return;
        }

        if (_view._personalityAiGenderChoicesGroup == _view._personalityAiGenderGroup)
        {
            return;
        }

        _view._personalityAiGenderUiUpdating = true;
        _view._personalityAiGenderGroup.choices = VrmMenuView.PersonalityAiGenderDisplayValues;
        _view._personalityAiGenderGroup.pickingMode = PickingMode.Position;
        _view._personalityAiGenderUiUpdating = false;
        _view._personalityAiGenderChoicesGroup = _view._personalityAiGenderGroup;
    }

    /// <summary>
    /// Ensures the choices exist, then registers a group value callback and per-radio callbacks
    /// once. Both are suppressed during programmatic updates.
    /// </summary>
    internal void WirePersonalityAiGenderGroup()
    {
        if (_view._personalityAiGenderGroup == null)
        {
            return;
        }

        EnsurePersonalityAiGenderChoices();

        if (_view._personalityAiGenderGroupWired)
        {
            return;
        }

        _view._personalityAiGenderGroupWired = true;
        _view._personalityAiGenderGroup.RegisterValueChangedCallback(evt =>
        {
            if (_view._personalityAiGenderUiUpdating || _view._personalityUiUpdating)
            {
                return;
            }

            MarkPersonalityFormDirty();
        });

        WirePersonalityAiGenderRadioClicks();
    }

    internal void WirePersonalityAiGenderRadioClicks()
    {
        if (_view._personalityAiGenderGroup == null)
        {
            return;
        }

        // Each radio marks the form dirty only when it becomes checked. When the selection moves,
        // the radio being unchecked does not report a second change.
        var radios = _view._personalityAiGenderGroup.Query<RadioButton>().ToList();
        for (int i = 0; i < radios.Count; i++)
        {
            var radio = radios[i];
            radio.pickingMode = PickingMode.Position;
            radio.RegisterValueChangedCallback(evt =>
            {
                if (_view._personalityAiGenderUiUpdating || _view._personalityUiUpdating)
                {
                    return;
                }

                if (evt == null || !evt.newValue)
                {
                    return;
                }

                MarkPersonalityFormDirty();
            });
        }
    }

    /// <summary>
    /// Maps stored or displayed gender text to a radio index: "男性" and "男" give 0, "指定しない" gives 2,
    /// and blank, "女性", "女" or anything unrecognized give 1.
    /// </summary>
    private static int ResolvePersonalityAiGenderIndex(string aiGender)
    {
        if (string.IsNullOrWhiteSpace(aiGender))
        {
            return 1;
        }

        switch (aiGender.Trim())
        {
            case "男性":
            case "男":
                return 0;
            case "女性":
            case "女":
                return 1;
            case "指定しない":
                return 2;
            default:
                return 1;
        }
    }

    /// <summary>
    /// Converts the selected index back to its stored string. A missing group or an index outside
    /// the stored-values table, such as -1 when nothing is selected, yields "女性".
    /// </summary>
    internal string ReadPersonalityAiGender()
    {
        if (_view._personalityAiGenderGroup == null)
        {
            return "女性";
        }

        int index = _view._personalityAiGenderGroup.value;
        if (index >= 0 && index < VrmMenuView.PersonalityAiGenderStoredValues.Length)
        {
            return VrmMenuView.PersonalityAiGenderStoredValues[index];
        }

        return "女性";
    }

    internal void WritePersonalityAiGender(string aiGender)
    {
        if (_view._personalityAiGenderGroup == null)
        {
            return;
        }

        // Choices must exist before the index is set; otherwise the index would point past the
        // group's options.
        EnsurePersonalityAiGenderChoices();
        int index = ResolvePersonalityAiGenderIndex(aiGender);
        _view._personalityAiGenderUiUpdating = true;
        _view._personalityAiGenderGroup.SetValueWithoutNotify(index);
        _view._personalityAiGenderUiUpdating = false;
    }

    /// <summary>
    /// Writes every field and slider from the given values, normalizing names, clamping the age and
    /// turning null text into empty. The updating flag stays raised throughout, so no write marks
    /// the form dirty.
    /// </summary>
    internal void ApplyPersonalityFormToUi(string userName, string aiName, string aiGender, int aiAge, string otherInstructions, CharacterConfigStore.PersonalityData personality, string systemInstruction)
    {
        _view._personalityUiUpdating = true;

        if (_view._personalityUserNameField != null)
        {
            _view._personalityUserNameField.SetValueWithoutNotify(CharacterConfigStore.NormalizeUserName(userName));
        }

        if (_view._personalityAiNameField != null)
        {
            _view._personalityAiNameField.SetValueWithoutNotify(CharacterConfigStore.NormalizeAiName(aiName));
        }

        WritePersonalityAiGender(aiGender);

        if (_view._personalityAiAgeField != null)
        {
            _view._personalityAiAgeField.SetValueWithoutNotify(NormalizePersonalityAiAge(aiAge));
        }

        if (_view._personalityOtherInstructionsField != null)
        {
            _view._personalityOtherInstructionsField.SetValueWithoutNotify(otherInstructions ?? string.Empty);
        }

        // The system instruction has no control of its own; it is kept on the view for
        // `TryCollectPersonalityData`.
        _view._personalitySystemInstruction = systemInstruction ?? string.Empty;

        WritePersonalityToSliders(personality);
        _view._personalityUiUpdating = false;
    }

    /// <summary>
    /// Starts from the default personality, so a trait whose slider is missing keeps its default
    /// stage. Each slider value is normalized before being stored under the field named by its
    /// definition key; unknown keys are ignored.
    /// </summary>
    internal CharacterConfigStore.PersonalityData ReadPersonalityFromSliders()
    {
        var personality = CharacterConfigStore.CreateDefaultPersonality();
        int sliderCount = CharacterPromptGenerator.PersonalityDefinitions.Length;
        for (int i = 0; i < sliderCount && i < _view._personalitySliders.Length; i++)
        {
            var slider = _view._personalitySliders[i];
            if (slider == null)
            {
                continue;
            }

            int stage = CharacterConfigStore.NormalizePersonalityStage(slider.value);
            switch (CharacterPromptGenerator.PersonalityDefinitions[i].Key)
            {
                case "kindness":
                    personality.kindness = stage;
                    break;
                case "politeness":
                    personality.politeness = stage;
                    break;
                case "initiative":
                    personality.initiative = stage;
                    break;
                case "honesty":
                    personality.honesty = stage;
                    break;
                case "humor":
                    personality.humor = stage;
                    break;
                case "mental":
                    personality.mental = stage;
                    break;
                case "thinking":
                    personality.thinking = stage;
                    break;
            }
        }

        return personality;
    }

    /// <summary>
    /// A null personality is treated as the defaults. A key not listed in the switch writes 3,
    /// after normalization. Labels are refreshed at the end because `SetValueWithoutNotify` does
    /// not run the slider callbacks that normally update them.
    /// </summary>
    internal void WritePersonalityToSliders(CharacterConfigStore.PersonalityData personality)
    {
        if (personality == null)
        {
            personality = CharacterConfigStore.CreateDefaultPersonality();
        }

        int sliderCount = CharacterPromptGenerator.PersonalityDefinitions.Length;
        for (int i = 0; i < sliderCount && i < _view._personalitySliders.Length; i++)
        {
            var slider = _view._personalitySliders[i];
            if (slider == null)
            {
                continue;
            }

            int value = 3;
            switch (CharacterPromptGenerator.PersonalityDefinitions[i].Key)
            {
                case "kindness":
                    value = personality.kindness;
                    break;
                case "politeness":
                    value = personality.politeness;
                    break;
                case "initiative":
                    value = personality.initiative;
                    break;
                case "honesty":
                    value = personality.honesty;
                    break;
                case "humor":
                    value = personality.humor;
                    break;
                case "mental":
                    value = personality.mental;
                    break;
                case "thinking":
                    value = personality.thinking;
                    break;
            }

            slider.SetValueWithoutNotify(CharacterConfigStore.NormalizePersonalityStage(value));
        }

        RefreshAllPersonalitySliderDescLabels();
    }
}
