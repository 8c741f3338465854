/*
 * Drives the voice section of the menu: a speaker list, a style dropdown, a speed slider and
 * buttons that pick, refresh, reset and persist the speech player's voice. The panel keeps no
 * state of its own; selection indices, wiring flags, cached lists and the resolved
 * AivisSpeechPlayer all live on the shared VrmMenuView. SetupAivisVoiceSection wires events once
 * and starts InitializeAivisDropdownAsync, which waits for a player, loads speakers and restores
 * the saved or default voice. The view's _aivisUiUpdating flag is raised around programmatic UI
 * changes so that user-event handlers skip them. Each user choice flows through
 * ApplySelectedAivisStyleId, which sets the player's style id and writes it to
 * AivisVoiceSelectionStore and, when possible, to the selected character set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

internal sealed class VrmMenuVoicePanel
{
    /// <summary>
    /// Holds the view whose fields this panel reads and mutates; every method works through it.
    /// </summary>
    private readonly VrmMenuView _view;

    public VrmMenuVoicePanel(VrmMenuView view)
    {
        _view = view;
    }

    /// <summary>
    /// Wires the voice UI at most once, guarded by _aivisUiWired, and returns early without setting
    /// the flag when the model list or style dropdown is missing, so a later call can still wire
    /// them.
    /// </summary>
    internal void SetupAivisVoiceSection()
    {
        if (_view._aivisUiWired)
        {
            return;
        }

        if (_view._aivisModelList == null || _view._aivisStyleDropdown == null)
        {
            return;
        }

        // The flag is set before any handler is attached so a re-entrant call cannot register
        // duplicate handlers.
        _view._aivisUiWired = true;
        SetupAivisModelListView();

        // User style changes only: programmatic updates raise _aivisUiUpdating, and an index of -1
        // (choices cleared) is ignored rather than stored.
        _view._aivisStyleDropdown.RegisterValueChangedCallback(_ =>
        {
            if (_view._aivisUiUpdating)
            {
                return;
            }

            if (_view._aivisStyleDropdown.index < 0)
            {
                return;
            }

            _view._selectedStyleIndex = _view._aivisStyleDropdown.index;
            ApplySelectedAivisStyleId(announceChange: true, persist: true);
        });

        if (_view._aivisOpenButton != null)
        {
            // Launches the application when installed, otherwise opens the download page; either
            // way the status check runs immediately so the label reflects the new state.
            _view._aivisOpenButton.clicked += () =>
            {
                if (AivisSpeechPlayer.IsApplicationInstalled())
                {
                    AivisSpeechPlayer.TryLaunchAivisSpeechApplication();
                }
                else
                {
                    AivisSpeechPlayer.TryOpenDownloadPage();
                }

                _view.SettingsPanelController.UpdateAivisRuntimeStatusAsync(true);
            };
        }

        if (_view._aivisRefreshButton != null)
        {
            // Re-queries speakers and rebuilds the list while keeping the current selection; the
            // saved selection is reapplied only when the refresh succeeded, otherwise the
            // connection status is shown instead.
            _view._aivisRefreshButton.clicked += async () =>
            {
                if (_view._aivisPlayer == null)
                {
                    _view._aivisPlayer = ResolveAivisPlayer();
                }

                if (_view._aivisPlayer == null)
                {
                    return;
                }

                bool ok = await _view._aivisPlayer.RefreshSpeakersAsync();
                RefreshAivisModelChoices(resetSelection: false);
                if (ok)
                {
                    ApplySavedOrDefaultAivisSelection();
                }
                else
                {
                    _view.SettingsPanelController.ApplyAivisStatusLabel(_view._aivisPlayer.ConnectionStatus);
                }
            };
        }

        if (_view._voiceResetButton != null)
        {
            _view._voiceResetButton.clicked += OnVoiceResetButtonClicked;
        }

        WireVoiceSpeedSlider();
        RefreshVoiceSpeedSliderFromPlayer();
        // Fire-and-forget: setup returns at once while initialisation continues asynchronously.
        _ = InitializeAivisDropdownAsync();
    }

    /// <summary>
    /// Configures the slider once; its range comes from the store's speed limits so slider values
    /// match what ClampSpeedScale accepts.
    /// </summary>
    internal void WireVoiceSpeedSlider()
    {
        if (_view._voiceSpeedUiWired || _view._voiceSpeedSlider == null)
        {
            return;
        }

        _view._voiceSpeedUiWired = true;
        _view._voiceSpeedSlider.lowValue = AivisVoiceSelectionStore.MinSpeedScale;
        _view._voiceSpeedSlider.highValue = AivisVoiceSelectionStore.MaxSpeedScale;
        _view._voiceSpeedSlider.RegisterValueChangedCallback(OnVoiceSpeedSliderChanged);
    }

    /// <summary>
    /// Applies the new speed to the player and label, then persists it together with the current
    /// voice; when no complete voice selection exists, only the speed is saved.
    /// </summary>
    internal void OnVoiceSpeedSliderChanged(ChangeEvent<float> evt)
    {
        if (_view._voiceSpeedUiUpdating)
        {
            return;
        }

        // Clamped again so a value outside the store's limits is never applied or saved.
        float speed = AivisVoiceSelectionStore.ClampSpeedScale(evt.newValue);

        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        if (_view._aivisPlayer != null)
        {
            _view._aivisPlayer.SetSpeedScale(speed);
        }

        UpdateVoiceSpeedValueLabel(speed);
        if (!TryPersistCurrentAivisSelection(speed))
        {
            AivisVoiceSelectionStore.SaveSpeedScale(speed);
        }
    }

    /// <summary>
    /// Pushes the player's speed into the slider without triggering OnVoiceSpeedSliderChanged, so
    /// showing a value never writes it back to the store; 1 is shown when no player is found.
    /// </summary>
    internal void RefreshVoiceSpeedSliderFromPlayer()
    {
        if (_view._voiceSpeedSlider == null)
        {
            return;
        }

        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        float speed = _view._aivisPlayer != null
            ? AivisVoiceSelectionStore.ClampSpeedScale(_view._aivisPlayer.SpeedScale)
            : 1f;

        // SetValueWithoutNotify already suppresses the change event; the flag also blocks the
        // handler if some other path raises it during the update.
        _view._voiceSpeedUiUpdating = true;
        _view._voiceSpeedSlider.SetValueWithoutNotify(speed);
        _view._voiceSpeedUiUpdating = false;
        UpdateVoiceSpeedValueLabel(speed);
    }

    internal void UpdateVoiceSpeedValueLabel(float speed)
    {
        if (_view._voiceSpeedValueLabel == null)
        {
            return;
        }

        // Two decimals, so 1 shows as "1.00" and 1.255 rounds to two places.
        _view._voiceSpeedValueLabel.text = speed.ToString("0.00");
    }

    /// <summary>
    /// Saves the voice currently shown in the UI and returns false when there is nothing complete
    /// to save: no player, no speakers, no styles for the chosen speaker, or a style id of zero or
    /// less.
    /// </summary>
    internal bool TryPersistCurrentAivisSelection(float? speedOverride = null)
    {
        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        if (_view._aivisPlayer == null)
        {
            return false;
        }

        IReadOnlyList<AivisSpeechPlayer.AivisSpeaker> speakers = _view._aivisPlayer.Speakers;
        if (speakers.Count == 0)
        {
            return false;
        }

        // GetSelectedAivisSpeakerIndex returns 0 for an empty list, so the range check matters
        // only for a stale selection.
        int speakerIdx = GetSelectedAivisSpeakerIndex(speakers);
        if (speakerIdx < 0 || speakerIdx >= speakers.Count)
        {
            return false;
        }

        AivisSpeechPlayer.AivisStyle[] styles = speakers[speakerIdx].styles;
        if (styles == null || styles.Length == 0)
        {
            return false;
        }

        // The style comes from the dropdown rather than _selectedStyleIndex; a dropdown index of
        // -1 clamps to 0, and 5 with three styles clamps to 2.
        int styleIdx = Mathf.Clamp(
            _view._aivisStyleDropdown != null ? _view._aivisStyleDropdown.index : 0,
            0,
            styles.Length - 1);
        int styleId = styles[styleIdx].id;
        if (styleId <= 0)
        {
            return false;
        }

        // The slider passes its fresh value here; other callers take the player's current speed.
        float speed = speedOverride
            ?? AivisVoiceSelectionStore.ClampSpeedScale(_view._aivisPlayer.SpeedScale);

        AivisVoiceSelectionStore.Save(
            speakers[speakerIdx].name,
            styles[styleIdx].name,
            styleId,
            speed);

        // While the built-in set is selected, a separate backup copy of the voice is written as
        // well.
        if (string.Equals(CharacterSetStore.GetSelectedSetId(), "builtin-default", System.StringComparison.OrdinalIgnoreCase))
        {
            AivisVoiceSelectionStore.SaveBuiltinBackup(
                speakers[speakerIdx].name,
                styles[styleIdx].name,
                styleId,
                speed);
        }

        // Also writes the voice into the selected user character set.
        CharacterSetStore.TryUpdateSelectedUserSetVoice(
            speakers[speakerIdx].name,
            styles[styleIdx].name,
            styleId,
            speed);
        return true;
    }

    /// <summary>
    /// Clears the saved voice, resets speed to 1, then reapplies; with no saved voice left,
    /// ApplySavedOrDefaultAivisSelection picks the default speaker and persists it.
    /// </summary>
    internal void OnVoiceResetButtonClicked()
    {
        AivisVoiceSelectionStore.Clear();

        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        _view._aivisPlayer?.SetSpeedScale(1f);
        ApplySavedOrDefaultAivisSelection();
        RefreshVoiceSpeedSliderFromPlayer();

        // Announces even when the style id did not change, unlike ApplySelectedAivisStyleId; the
        // speaker index is only read when the list is non-empty, where
        // GetSelectedAivisSpeakerIndex returns a valid index.
        TryPlayVoiceChangedAnnouncement(
            _view._aivisPlayer != null && _view._aivisPlayer.Speakers.Count > 0
                ? _view._aivisPlayer.Speakers[GetSelectedAivisSpeakerIndex(_view._aivisPlayer.Speakers)].name
                : string.Empty);
    }

    /// <summary>
    /// Reapplies the item callbacks on every call but subscribes to selection changes only once,
    /// tracked by _aivisModelListEventsWired so Dispose knows whether to unsubscribe.
    /// </summary>
    internal void SetupAivisModelListView()
    {
        if (_view._aivisModelList == null)
        {
            return;
        }

        EnsureAivisModelListViewConfigured();

        if (_view._aivisModelListEventsWired)
        {
            return;
        }

        _view._aivisModelListEventsWired = true;
        _view._aivisModelList.selectionType = SelectionType.Single;
        _view._aivisModelList.selectedIndicesChanged += OnAivisModelSelectedIndicesChanged;
    }

    /// <summary>
    /// Handles list selection made by keyboard or the ListView itself; only the first selected
    /// index is used, falling back to selectedIndex when the event carries none.
    /// </summary>
    internal void OnAivisModelSelectedIndicesChanged(IEnumerable<int> selectedIndices)
    {
        if (_view._aivisUiUpdating)
        {
            return;
        }

        int index = -1;
        if (selectedIndices != null)
        {
            foreach (int i in selectedIndices)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            index = _view._aivisModelList != null ? _view._aivisModelList.selectedIndex : -1;
        }

        if (index < 0 || index >= _view._aivisSpeakers.Count)
        {
            return;
        }

        // Returning on the same index keeps a reselect, or the event following a click that
        // already set the index, from reapplying and announcing twice.
        if (index == _view._selectedSpeakerIndex)
        {
            return;
        }

        _view._selectedSpeakerIndex = index;
        // A new speaker starts at its first style, since style indices differ per speaker.
        _view._selectedStyleIndex = 0;
        RefreshAivisStyleChoices();
        ApplySelectedAivisStyleId(announceChange: true, persist: true);
    }

    /// <summary>
    /// Fixed-height virtualization reuses a pool of item elements, so bind and unbind must fully
    /// reset each element; that is why BindAivisModelListItem rewrites userData and callbacks every
    /// time.
    /// </summary>
    internal void EnsureAivisModelListViewConfigured()
    {
        if (_view._aivisModelList == null)
        {
            return;
        }

        _view._aivisModelList.makeItem = MakeAivisModelListItem;
        _view._aivisModelList.bindItem = BindAivisModelListItem;
        _view._aivisModelList.unbindItem = UnbindAivisModelListItem;
        _view._aivisModelList.fixedItemHeight = VrmMenuView.AivisModelItemHeight;
        _view._aivisModelList.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
    }

    /// <summary>
    /// Builds one pooled row: a thumbnail container and a label, each given both a name and a class
    /// so binding can find them by either.
    /// </summary>
    internal VisualElement MakeAivisModelListItem()
    {
        VisualElement item = new VisualElement();
        item.AddToClassList("aivis-model-item");

        VisualElement thumb = new VisualElement { name = "aivis-model-thumb" };
        thumb.AddToClassList("aivis-model-thumb");
        item.Add(thumb);

        Label label = new Label { name = "aivis-model-name" };
        label.AddToClassList("aivis-model-name");
        _view.ApplyFontToElement(label);
        item.Add(label);

        return item;
    }

    /// <summary>
    /// Fills a recycled row for speaker index: sets the label, clears the old thumbnail, stamps the
    /// row with a load key and starts an asynchronous portrait load.
    /// </summary>
    internal void BindAivisModelListItem(VisualElement element, int index)
    {
        if (index < 0 || index >= _view._aivisSpeakers.Count)
        {
            return;
        }

        AivisSpeechPlayer.AivisSpeaker speaker = _view._aivisSpeakers[index];
        VisualElement thumb = element.Q("aivis-model-thumb") ?? element.Q(null, "aivis-model-thumb");
        Label label = element.Q<Label>("aivis-model-name") ?? element.Q<Label>(null, "aivis-model-name");
        if (label != null)
        {
            // Unnamed speakers show as "Speaker 3" for index 3.
            label.text = string.IsNullOrEmpty(speaker.name)
                ? $"Speaker {index}"
                : speaker.name;
        }

        VrmMenuView.ClearHubThumbnail(thumb);

        string speakerUuid = speaker.speaker_uuid;
        // The key ties a pending portrait to this binding; for example, a row bound as "3:abc" and
        // rebound to "7:def" before its image arrives drops the late image for speaker 3.
        string loadKey = $"{index}:{speakerUuid}";
        // Reuses the row's existing holder when present, so the key check in the callback reads
        // the latest binding.
        var data = element.userData as AivisModelItemUserData ?? new AivisModelItemUserData();
        data.Index = index;
        data.LoadKey = loadKey;
        element.userData = data;

        // Unregistering first keeps exactly one click handler on a row that is bound repeatedly.
        element.UnregisterCallback<ClickEvent>(OnAivisModelItemClicked);
        element.RegisterCallback<ClickEvent>(OnAivisModelItemClicked);

        // Without a speaker uuid there is no portrait to fetch, so the row keeps its cleared
        // thumbnail.
        if (string.IsNullOrEmpty(speakerUuid))
        {
            return;
        }

        if (_view._aivisSpeakerInfoLoader == null)
        {
            _view._aivisSpeakerInfoLoader = AivisSpeakerInfoLoader.GetOrCreate(_view);
        }

        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        if (_view._aivisPlayer == null)
        {
            return;
        }

        _view._aivisSpeakerInfoLoader.LoadSpeakerPortrait(
            _view._aivisPlayer.ServerUrl,
            speakerUuid,
            texture =>
            {
                // The row may have been unbound (userData null) or rebound to another speaker
                // before the texture arrived; in either case the texture is not applied.
                if (element.userData is not AivisModelItemUserData current ||
                    current.LoadKey != loadKey)
                {
                    return;
                }

                VrmMenuView.ApplyHubThumbnail(thumb, texture);
            });
    }

    /// <summary>
    /// Clearing userData makes any portrait still loading for this row fail the key check and be
    /// discarded.
    /// </summary>
    internal void UnbindAivisModelListItem(VisualElement element, int index)
    {
        element.UnregisterCallback<ClickEvent>(OnAivisModelItemClicked);
        element.userData = null;
    }

    /// <summary>
    /// Handles pointer clicks on a row; the row index comes from the userData stamped at bind time,
    /// and clicking the already selected speaker does nothing.
    /// </summary>
    internal void OnAivisModelItemClicked(ClickEvent evt)
    {
        if (_view._aivisUiUpdating)
        {
            return;
        }

        if (evt.currentTarget is not VisualElement element ||
            element.userData is not AivisModelItemUserData data)
        {
            return;
        }

        if (data.Index < 0 || data.Index >= _view._aivisSpeakers.Count)
        {
            return;
        }

        if (_view._selectedSpeakerIndex == data.Index)
        {
            return;
        }

        _view._selectedSpeakerIndex = data.Index;
        _view._selectedStyleIndex = 0;
        // The guard covers the list selection change so OnAivisModelSelectedIndicesChanged does
        // not reapply the same choice.
        _view._aivisUiUpdating = true;
        SetAivisModelListSelection(data.Index);
        _view._aivisUiUpdating = false;

        RefreshAivisStyleChoices();
        ApplySelectedAivisStyleId(announceChange: true, persist: true);
    }

    /// <summary>
    /// Records index as the selected speaker even when the list is absent; the list itself gets a
    /// clamped index, so 5 with three speakers selects row 2, and a negative index or an empty list
    /// clears the selection.
    /// </summary>
    internal void SetAivisModelListSelection(int index)
    {
        _view._selectedSpeakerIndex = index;
        if (_view._aivisModelList == null)
        {
            return;
        }

        if (index < 0 || _view._aivisSpeakers.Count == 0)
        {
            _view._aivisModelList.ClearSelection();
            return;
        }

        int clamped = Mathf.Clamp(index, 0, _view._aivisSpeakers.Count - 1);
        _view._aivisModelList.SetSelectionWithoutNotify(new[] { clamped });
    }

    /// <summary>
    /// Resolves which speaker is selected: the stored index when in range, then the list's
    /// selection clamped to the list, then 0; callers must check the list is non-empty before
    /// indexing with the result.
    /// </summary>
    internal int GetSelectedAivisSpeakerIndex(IReadOnlyList<AivisSpeechPlayer.AivisSpeaker> speakers)
    {
        if (speakers == null || speakers.Count == 0)
        {
            return 0;
        }

        if (_view._selectedSpeakerIndex >= 0 && _view._selectedSpeakerIndex < speakers.Count)
        {
            return _view._selectedSpeakerIndex;
        }

        if (_view._aivisModelList != null && _view._aivisModelList.selectedIndex >= 0)
        {
            return Mathf.Clamp(_view._aivisModelList.selectedIndex, 0, speakers.Count - 1);
        }

        return 0;
    }

    /// <summary>
    /// Ignores speaker updates until initialisation finishes, since InitializeAivisDropdownAsync
    /// populates and restores the selection itself.
    /// </summary>
    internal void HandleAivisSpeakersUpdated()
    {
        if (!_view._aivisSelectionReady)
        {
            return;
        }

        RefreshAivisModelChoices(resetSelection: false);
        ApplySavedOrDefaultAivisSelection();
    }

    /// <summary>
    /// Finds the player in priority order: the cached one, the live conversation controller's
    /// player, the static instance, then a scene search; the result is cached on the view and may
    /// still be null.
    /// </summary>
    internal AivisSpeechPlayer ResolveAivisPlayer()
    {
        if (_view._aivisPlayer != null)
        {
            return _view._aivisPlayer;
        }

        LiveVoiceConversationController live = LiveVoiceConversationController.Instance;
        if (live != null && live.AivisPlayer != null)
        {
            _view._aivisPlayer = live.AivisPlayer;
            return _view._aivisPlayer;
        }

        _view._aivisPlayer = AivisSpeechPlayer.Instance;
        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = Object.FindAnyObjectByType<AivisSpeechPlayer>();
        }

        return _view._aivisPlayer;
    }

    /// <summary>
    /// Polls for a player up to 180 times, yielding between attempts, so setup works when the
    /// player component is created after the menu; gives up with an error if none appears.
    /// </summary>
    internal async Task InitializeAivisDropdownAsync()
    {
        for (int i = 0; i < 180; i++)
        {
            if (_view._aivisPlayer == null)
            {
                _view._aivisPlayer = ResolveAivisPlayer();
            }

            if (_view._aivisPlayer != null)
            {
                break;
            }

            await Task.Yield();
        }

        if (_view._aivisPlayer == null)
        {
            Debug.LogError("VrmMenuView: AivisSpeechPlayer の待機がタイムアウトしました。Player にコンポーネントがあるか確認してください。");
            return;
        }

        // Removing before adding keeps a single subscription when this runs more than once.
        _view._aivisPlayer.OnSpeakersUpdated -= HandleAivisSpeakersUpdated;
        _view._aivisPlayer.OnSpeakersUpdated += HandleAivisSpeakersUpdated;
        _view.SettingsPanelController.WireAivisStatusEvents();
        _view.SettingsPanelController.WireMicrophoneMuteEvents();
        _view.SettingsPanelController.StartAivisStatusPolling();
        _view.SettingsPanelController.StartMicStatusPolling();
        _view.SettingsPanelController.UpdateAivisRuntimeStatusAsync(true);

        // Fetches speakers only when the player has none yet; a failed fetch leaves the list empty
        // and the selection methods below then return early.
        if (_view._aivisPlayer.Speakers.Count == 0)
        {
            await _view._aivisPlayer.RefreshSpeakersAsync();
        }

        RefreshAivisModelChoices(resetSelection: false);
        ApplySavedOrDefaultAivisSelection();
        _view.AiStatusPanel.SyncAiSectionFromController();
        _view.AiStatusPanel.WireGeminiLiveStatusEvents();
        // Set last so HandleAivisSpeakersUpdated starts reacting only after the first full
        // restore.
        _view._aivisSelectionReady = true;
    }

    public void ApplyAivisSelectionFromStore()
    {
        ApplySavedOrDefaultAivisSelection();
    }

    /// <summary>
    /// Persists the voice with persist on and no announcement, then stores the speed separately so
    /// it survives even if the voice could not be saved.
    /// </summary>
    public void PersistCurrentAivisSelectionToStore()
    {
        ApplySelectedAivisStyleId(announceChange: false, persist: true);
        if (_view._aivisPlayer != null)
        {
            AivisVoiceSelectionStore.SaveSpeedScale(
                AivisVoiceSelectionStore.ClampSpeedScale(_view._aivisPlayer.SpeedScale));
        }
    }

    /// <summary>
    /// Queues a fixed test phrase only when the player is connected and has a valid style id; the
    /// false return means nothing was spoken.
    /// </summary>
    public bool TryPlayCharacterSetTestPhrase()
    {
        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        if (_view._aivisPlayer == null)
        {
            return false;
        }

        if (_view._aivisPlayer.ConnectionStatus.Kind != AivisSpeechPlayer.AivisConnectionKind.Connected)
        {
            return false;
        }

        int styleId = _view._aivisPlayer.CurrentStyleId;
        if (styleId <= 0)
        {
            return false;
        }

        _view._aivisPlayer.EnqueueSentence("準備できたよ");
        return true;
    }

    /// <summary>
    /// Speaks a short confirmation of the new voice, including the trimmed speaker name when there
    /// is one; it needs a connected player and a style id above zero, like the test phrase.
    /// </summary>
    internal bool TryPlayVoiceChangedAnnouncement(string speakerName)
    {
        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        if (_view._aivisPlayer == null)
        {
            return false;
        }

        if (_view._aivisPlayer.ConnectionStatus.Kind != AivisSpeechPlayer.AivisConnectionKind.Connected)
        {
            return false;
        }

        int styleId = _view._aivisPlayer.CurrentStyleId;
        if (styleId <= 0)
        {
            return false;
        }

        string trimmed = (speakerName ?? string.Empty).Trim();
        string announcement = string.IsNullOrEmpty(trimmed)
            ? "この声に変わったよ"
            : trimmed + "の声だよ";

        _view._aivisPlayer.EnqueueSentence(announcement);
        return true;
    }

    /// <summary>
    /// Restores the stored voice and speed into the player and UI, or, with nothing stored, selects
    /// a default speaker and style and persists that choice.
    /// </summary>
    internal void ApplySavedOrDefaultAivisSelection()
    {
        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        if (_view._aivisPlayer == null || _view._aivisModelList == null || _view._aivisStyleDropdown == null)
        {
            return;
        }

        IReadOnlyList<AivisSpeechPlayer.AivisSpeaker> speakers = _view._aivisPlayer.Speakers;
        if (speakers.Count == 0)
        {
            return;
        }

        bool hasSaved = AivisVoiceSelectionStore.TryLoad(
            out string savedSpeaker,
            out string savedStyle,
            out int savedStyleId,
            out float savedSpeedFromVoice);

        // Speed precedence: the separately stored speed first, then the speed saved with the
        // voice, else 1.
        float restoredSpeed = 1f;
        if (AivisVoiceSelectionStore.TryLoadSpeedScale(out float storedSpeed))
        {
            restoredSpeed = storedSpeed;
        }
        else if (hasSaved)
        {
            restoredSpeed = savedSpeedFromVoice;
        }

        _view._aivisPlayer.SetSpeedScale(restoredSpeed);
        RefreshVoiceSpeedSliderFromPlayer();

        if (hasSaved)
        {
            // The saved style id goes to the player before the UI lookup, so the voice is restored
            // even when the saved speaker or style is not in the current list.
            _view._aivisPlayer.SetStyleId(savedStyleId);

            int savedSpeakerIdx = FindSpeakerIndexByName(speakers, savedSpeaker);
            if (savedSpeakerIdx < 0)
            {
                Debug.LogWarning($"VrmMenuView: 保存済み音声モデル '{savedSpeaker}' が一覧に無いため UI 復元を保留します（styleId={savedStyleId} は維持）。");
                return;
            }

            AivisSpeechPlayer.AivisStyle[] styles = speakers[savedSpeakerIdx].styles ?? System.Array.Empty<AivisSpeechPlayer.AivisStyle>();
            // Matches by saved id first, then by name, so a renamed style with an unchanged id is
            // still found.
            int uiStyleIdx = FindStyleIndexByName(styles, savedStyle, savedStyleId);
            if (uiStyleIdx < 0)
            {
                Debug.LogWarning($"VrmMenuView: 保存済みスタイル '{savedStyle}' (id={savedStyleId}) が一覧に無いため UI 復元を保留します。");
                return;
            }

            // All UI changes happen under the guard; the clamped indices are then applied with
            // persist off because they came from the store.
            _view._aivisUiUpdating = true;
            _view._selectedSpeakerIndex = savedSpeakerIdx;
            _view._selectedStyleIndex = uiStyleIdx;
            SetAivisModelListSelection(savedSpeakerIdx);
            RefreshAivisStyleChoices();
            _view._aivisStyleDropdown.index = uiStyleIdx;
            _view._aivisUiUpdating = false;

            ApplySelectedAivisStyleId(announceChange: false, persist: false);
            return;
        }

        // Falls back to a fixed speaker name, then to the first speaker, and to a fixed style name
        // (id 0 means match by name only), then to the first style.
        int defaultSpeakerIdx = FindSpeakerIndexByName(speakers, "コハク");
        if (defaultSpeakerIdx < 0)
        {
            defaultSpeakerIdx = 0;
        }

        AivisSpeechPlayer.AivisStyle[] defaultStyles = speakers[defaultSpeakerIdx].styles ?? System.Array.Empty<AivisSpeechPlayer.AivisStyle>();
        int defaultStyleIdx = FindStyleIndexByName(defaultStyles, "ノーマル", 0);
        if (defaultStyleIdx < 0)
        {
            defaultStyleIdx = 0;
        }

        _view._aivisUiUpdating = true;
        _view._selectedSpeakerIndex = defaultSpeakerIdx;
        _view._selectedStyleIndex = defaultStyleIdx;
        SetAivisModelListSelection(defaultSpeakerIdx);
        RefreshAivisStyleChoices();
        // A speaker with no styles leaves the dropdown empty at -1; ApplySelectedAivisStyleId then
        // returns without setting a style.
        _view._aivisStyleDropdown.index = defaultStyles.Length == 0 ? -1 : defaultStyleIdx;
        _view._aivisUiUpdating = false;

        ApplySelectedAivisStyleId(announceChange: false, persist: true);
    }

    /// <summary>
    /// Ordinal match after trimming both sides; returns -1 for a null or empty name or no match.
    /// </summary>
    private static int FindSpeakerIndexByName(IReadOnlyList<AivisSpeechPlayer.AivisSpeaker> speakers, string name)
    {
        if (speakers == null || speakers.Count == 0 || string.IsNullOrEmpty(name))
        {
            return -1;
        }

        string normalized = name.Trim();
        for (int i = 0; i < speakers.Count; i++)
        {
            if (string.Equals(speakers[i].name?.Trim(), normalized, System.StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the index of the style whose id equals preferredId when preferredId is positive;
    /// otherwise, or if no id matches, the first style whose trimmed name matches; -1 when neither
    /// matches.
    /// </summary>
    private static int FindStyleIndexByName(AivisSpeechPlayer.AivisStyle[] styles, string name, int preferredId)
    {
        if (styles == null || styles.Length == 0)
        {
            return -1;
        }

        if (preferredId > 0)
        {
            for (int i = 0; i < styles.Length; i++)
            {
                if (styles[i].id == preferredId)
                {
                    return i;
                }
            }
        }

        if (string.IsNullOrEmpty(name))
        {
            return -1;
        }

        string normalized = name.Trim();
        for (int i = 0; i < styles.Length; i++)
        {
            if (string.Equals(styles[i].name?.Trim(), normalized, System.StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Copies the player's speakers into the view's list used as the ListView source, rebuilds the
    /// rows and restores the selection, then refreshes the style dropdown for that speaker.
    /// </summary>
    internal void RefreshAivisModelChoices(bool resetSelection)
    {
        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        if (_view._aivisPlayer == null || _view._aivisModelList == null)
        {
            return;
        }

        EnsureAivisModelListViewConfigured();

        // The list is refilled in place, so the ListView keeps the same source object.
        _view._aivisSpeakers.Clear();
        IReadOnlyList<AivisSpeechPlayer.AivisSpeaker> speakers = _view._aivisPlayer.Speakers;
        for (int i = 0; i < speakers.Count; i++)
        {
            _view._aivisSpeakers.Add(speakers[i]);
        }

        _view._aivisUiUpdating = true;
        _view._aivisModelList.itemsSource = _view._aivisSpeakers;
        _view._aivisModelList.Rebuild();
        if (resetSelection)
        {
            _view._selectedSpeakerIndex = 0;
        }

        // Max(0, …) keeps the upper bound non-negative: with no speakers this clamps to 0 and
        // SetAivisModelListSelection clears the selection.
        SetAivisModelListSelection(Mathf.Clamp(_view._selectedSpeakerIndex, 0, Mathf.Max(0, _view._aivisSpeakers.Count - 1)));
        _view._aivisUiUpdating = false;

        RefreshAivisStyleChoices();
    }

    /// <summary>
    /// Rebuilds the dropdown from the selected speaker's styles, each shown as "name (id)", e.g. a
    /// style named Calm with id 3 becomes "Calm (3)", and unnamed ones as "Style 2".
    /// </summary>
    internal void RefreshAivisStyleChoices()
    {
        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        if (_view._aivisPlayer == null || _view._aivisStyleDropdown == null)
        {
            return;
        }

        _view._aivisStyleChoices.Clear();
        IReadOnlyList<AivisSpeechPlayer.AivisSpeaker> speakers = _view._aivisPlayer.Speakers;
        if (speakers.Count == 0)
        {
            // The previous guard value is restored rather than cleared, so a caller that already
            // holds the guard keeps it.
            bool wasUpdating = _view._aivisUiUpdating;
            _view._aivisUiUpdating = true;
            _view._aivisStyleDropdown.choices = _view._aivisStyleChoices;
            _view._aivisStyleDropdown.index = -1;
            _view._aivisUiUpdating = wasUpdating;
            return;
        }

        int speakerIdx = GetSelectedAivisSpeakerIndex(speakers);
        AivisSpeechPlayer.AivisStyle[] styles = speakers[speakerIdx].styles ?? System.Array.Empty<AivisSpeechPlayer.AivisStyle>();
        for (int i = 0; i < styles.Length; i++)
        {
            string styleName = string.IsNullOrEmpty(styles[i].name)
                ? $"Style {i}"
                : styles[i].name;
            _view._aivisStyleChoices.Add($"{styleName} ({styles[i].id})");
        }

        bool updating = _view._aivisUiUpdating;
        _view._aivisUiUpdating = true;
        _view._aivisStyleDropdown.choices = _view._aivisStyleChoices;
        // The kept style index is clamped to the new choices, so index 4 becomes 1 when the
        // speaker has two styles.
        _view._selectedStyleIndex = Mathf.Clamp(_view._selectedStyleIndex, 0, Mathf.Max(0, _view._aivisStyleChoices.Count - 1));
        _view._aivisStyleDropdown.index = _view._aivisStyleChoices.Count == 0 ? -1 : _view._selectedStyleIndex;
        _view._aivisUiUpdating = updating;
    }

    /// <summary>
    /// Turns the selected speaker and style indices into a style id, applies it to the player and
    /// optionally saves it and announces the change.
    /// </summary>
    internal void ApplySelectedAivisStyleId(bool announceChange = false, bool persist = true)
    {
        if (_view._aivisPlayer == null)
        {
            _view._aivisPlayer = ResolveAivisPlayer();
        }

        if (_view._aivisPlayer == null)
        {
            return;
        }

        IReadOnlyList<AivisSpeechPlayer.AivisSpeaker> speakers = _view._aivisPlayer.Speakers;
        if (speakers.Count == 0)
        {
            return;
        }

        int speakerIdx = Mathf.Clamp(_view._selectedSpeakerIndex, 0, speakers.Count - 1);
        AivisSpeechPlayer.AivisStyle[] styles = speakers[speakerIdx].styles;
        if (styles == null || styles.Length == 0)
        {
            return;
        }

        // Clamped indices are written back to the view, so after this call the stored selection
        // always points at a real speaker and style.
        int styleIdx = Mathf.Clamp(_view._selectedStyleIndex, 0, styles.Length - 1);
        int styleId = styles[styleIdx].id;

        if (styleId <= 0)
        {
            Debug.LogWarning($"VrmMenuView: スタイル ID が無効です speaker={speakers[speakerIdx].name} style={styles[styleIdx].name} id={styleId}");
            return;
        }

        // Read before SetStyleId so the announcement plays only when the id actually changed.
        int previousStyleId = _view._aivisPlayer.CurrentStyleId;
        _view._selectedSpeakerIndex = speakerIdx;
        _view._selectedStyleIndex = styleIdx;
        _view._aivisPlayer.SetStyleId(styleId);

        if (persist)
        {
            float speed = AivisVoiceSelectionStore.ClampSpeedScale(_view._aivisPlayer.SpeedScale);
            AivisVoiceSelectionStore.Save(
                speakers[speakerIdx].name,
                styles[styleIdx].name,
                styleId,
                speed);

            if (string.Equals(CharacterSetStore.GetSelectedSetId(), "builtin-default", System.StringComparison.OrdinalIgnoreCase))
            {
                AivisVoiceSelectionStore.SaveBuiltinBackup(
                    speakers[speakerIdx].name,
                    styles[styleIdx].name,
                    styleId,
                    speed);
            }

            // The character-set write is skipped while the manager reports the set as busy; the
            // voice store is still updated.
            VrmMenuManager manager = _view.GetComponent<VrmMenuManager>();
            if (manager == null || !manager.IsCharacterSetBusy)
            {
                try
                {
                    CharacterSetStore.TryUpdateSelectedUserSetVoice(
                        speakers[speakerIdx].name,
                        styles[styleIdx].name,
                        styleId,
                        speed);
                }
                catch (System.Exception e)
                {
                    // A failed write-back is logged and the style change stands.
                    Debug.LogWarning($"VrmMenuView: キャラセットへの音声書き戻しに失敗しました: {e.Message}");
                }
            }
        }

        if (announceChange && styleId != previousStyleId)
        {
            TryPlayVoiceChangedAnnouncement(speakers[speakerIdx].name);
        }
    }

    /// <summary>
    /// Removes the speaker-update subscription and the list selection handler added during setup.
    /// </summary>
    public void Dispose()
    {
        if (_view._aivisPlayer != null)
        {
            _view._aivisPlayer.OnSpeakersUpdated -= HandleAivisSpeakersUpdated;
        }

        if (_view._aivisModelList != null && _view._aivisModelListEventsWired)
        {
            _view._aivisModelList.selectedIndicesChanged -= OnAivisModelSelectedIndicesChanged;
        }
    }

    /// <summary>
    /// Per-row state stored in userData: the speaker index for clicks and the key that validates
    /// late portrait loads.
    /// </summary>
    private sealed class AivisModelItemUserData
    {
        public int Index;
        public string LoadKey;
    }
}
