/*
 * Drives the camera and affection parts of a menu view. All element references, wiring flags and
 * resolved scene components are kept on the shared VrmMenuView rather than in this class. Camera
 * elements are looked up by name again before each wiring pass, and per-element flags on the view
 * stop a handler from being attached twice. Scene components are found through a singleton
 * Instance or FindAnyObjectByType and cached on the view. The affection display is filled from the
 * stored rating at setup and then from the manager's OnRatingChanged event, which Dispose
 * detaches.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>カメラ（マウス追従）と相棒レベルセクション。</summary>
internal sealed class VrmMenuCameraEmotionSection
{
    /// <summary>
    /// Every method reads and writes this view's fields directly, so the view owns the section's
    /// state.
    /// </summary>
    private readonly VrmMenuView _view;

    public VrmMenuCameraEmotionSection(VrmMenuView view)
    {
        _view = view;
    }

    internal void SetupCameraSection()
    {
        EnsureCameraSectionWired();
    }

    /// <summary>初回構築後や UI 再生成後も、同一 VisualElement を参照し続けないため Q を毎回やり直す。</summary>
    internal void RequeryCameraUiElements()
    {
        // Prefers _appRoot and falls back to the UIDocument root; with neither, the previously
        // held references stay as they were.
        VisualElement app = _view._appRoot;
        if (app == null && _view._uiDocument != null)
        {
            app = _view._uiDocument.rootVisualElement;
        }

        if (app == null)
        {
            return;
        }

        // Q returns null when no element has that name, and the wiring and refresh methods check
        // for that.
        _view._cameraResetButton = app.Q<Button>("camera-reset");
        _view._mouseTrackEnabledToggle = app.Q<Toggle>("mouse-track-enabled");
    }

    internal void EnsureCameraSectionWired()
    {
        RequeryCameraUiElements();

        // Each flag is set only after its handler is attached, so a call made while an element is
        // missing leaves the flag false and a later call can still wire it.
        if (_view._cameraResetButton != null && !_view._cameraResetWired)
        {
            _view._cameraResetButton.clicked += OnCameraResetButtonClicked;
            _view._cameraResetWired = true;
        }

        if (_view._mouseTrackEnabledToggle != null && !_view._mouseTrackToggleWired)
        {
            _view._mouseTrackEnabledToggle.RegisterValueChangedCallback(OnMouseTrackEnabledChanged);
            _view._mouseTrackToggleWired = true;
        }
    }

    /// <summary>
    /// Writes the toggle value straight to TrackMouseEnabled; with a null event or no component, it
    /// only returns or logs, and the toggle keeps what the user clicked.
    /// </summary>
    internal void OnMouseTrackEnabledChanged(ChangeEvent<bool> evt)
    {
        if (evt == null)
        {
            return;
        }

        VrmTrackMouse track = ResolveVrmTrackMouse();
        if (track == null)
        {
            Debug.LogWarning("VrmMenuView: VrmTrackMouse が見つかりません。");
            return;
        }

        track.TrackMouseEnabled = evt.newValue;
    }

    internal void OnCameraResetButtonClicked()
    {
        CameraController camera = ResolveCameraController();
        if (camera == null)
        {
            Debug.LogWarning("VrmMenuView: CameraController が見つかりません。");
            return;
        }

        camera.ResetToDefaults();
        // Reads the tracking state back into the toggle after the camera reset.
        RefreshCameraSection();
    }

    /// <summary>
    /// A live singleton Instance wins and replaces the cached reference; the scene search runs only
    /// when both are null.
    /// </summary>
    internal CameraController ResolveCameraController()
    {
        if (CameraController.Instance != null)
        {
            _view._cameraController = CameraController.Instance;
            return _view._cameraController;
        }

        if (_view._cameraController != null)
        {
            return _view._cameraController;
        }

        _view._cameraController = Object.FindAnyObjectByType<CameraController>();
        return _view._cameraController;
    }

    /// <summary>
    /// A scene search runs on each call for as long as nothing is cached, so a component created
    /// later is still found.
    /// </summary>
    internal VrmTrackMouse ResolveVrmTrackMouse()
    {
        if (_view._vrmTrackMouse != null)
        {
            return _view._vrmTrackMouse;
        }

        _view._vrmTrackMouse = Object.FindAnyObjectByType<VrmTrackMouse>();
        return _view._vrmTrackMouse;
    }

    public void RefreshCameraSection()
    {
        // Nothing is refreshed until the view reports its UI as built.
        if (!_view._uiBuilt)
        {
            return;
        }

        RefreshMouseTrackToggle();
    }

    internal void RefreshMouseTrackToggle()
    {
        if (_view._mouseTrackEnabledToggle == null)
        {
            return;
        }

        VrmTrackMouse track = ResolveVrmTrackMouse();
        // With no VrmTrackMouse the toggle shows on and is disabled, so it cannot be changed when
        // no component exists to receive the value.
        bool enabled = track != null ? track.TrackMouseEnabled : true;
        // SetValueWithoutNotify keeps OnMouseTrackEnabledChanged from firing and writing the same
        // value back.
        _view._mouseTrackEnabledToggle.SetValueWithoutNotify(enabled);
        _view._mouseTrackEnabledToggle.SetEnabled(track != null);
    }

    public void SetupEmotionSectionPublic()
    {
        SetupEmotionSection();
    }

    internal void SetupEmotionSection()
    {
        // Without the value label, nothing is shown or wired, including the reset button.
        if (_view._affectionRatingValueLabel == null)
        {
            return;
        }

        // Shows the persisted rating first so the label is filled even with no manager;
        // EnsureAffectionRatingWired then replaces it with the live rating once a manager is
        // found.
        RefreshAffectionRatingDisplay(AffectionRatingStore.Load());
        EnsureAffectionRatingWired();

        // The reset click handler is attached once per view, while the display refresh above runs
        // on every call.
        if (_view._emotionSectionWired)
        {
            return;
        }

        _view._emotionSectionWired = true;

        if (_view._affectionResetButton != null)
        {
            _view._affectionResetButton.clicked += OnAffectionResetButtonClicked;
        }
    }

    internal void OnAffectionResetButtonClicked()
    {
        // Looked up fresh each click and not cached, unlike the manager kept by
        // EnsureAffectionRatingWired.
        AffectionRatingManager manager = AffectionRatingManager.Instance;
        if (manager == null)
        {
            manager = Object.FindAnyObjectByType<AffectionRatingManager>();
        }

        if (manager == null)
        {
            Debug.LogWarning("VrmMenuView: AffectionRatingManager が見つかりません。");
            return;
        }

        manager.ResetToDefault();
        // Shows DefaultRating directly rather than reading the rating back from the manager.
        RefreshAffectionRatingDisplay(AffectionRatingStore.DefaultRating);
    }

    internal void EnsureAffectionRatingWired()
    {
        // If no manager is found, the flag stays false, so the next SetupEmotionSection tries
        // again.
        if (_view._affectionRatingEventsWired)
        {
            return;
        }

        _view._affectionRatingManager = AffectionRatingManager.Instance;
        if (_view._affectionRatingManager == null)
        {
            _view._affectionRatingManager = Object.FindAnyObjectByType<AffectionRatingManager>();
        }

        if (_view._affectionRatingManager == null)
        {
            return;
        }

        _view._affectionRatingEventsWired = true;
        // This is the only subscription that Dispose removes.
        _view._affectionRatingManager.OnRatingChanged += HandleAffectionRatingChanged;
        RefreshAffectionRatingDisplay(_view._affectionRatingManager.Rating);
    }

    internal void HandleAffectionRatingChanged(int rating)
    {
        RefreshAffectionRatingDisplay(rating);
    }

    public void RefreshAffectionRatingDisplay(int rating)
    {
        // Clamping first gives the label, tier text and heart count the same value; a rating above
        // MaxRating displays as "MaxRating / MaxRating".
        rating = Mathf.Clamp(rating, AffectionRatingStore.MinRating, AffectionRatingStore.MaxRating);

        if (_view._affectionRatingValueLabel != null)
        {
            _view._affectionRatingValueLabel.text =
                $"{rating} / {AffectionRatingStore.MaxRating}（{AffectionRatingStore.GetTierDisplayName(rating)}）";
        }

        if (_view._affectionTierGuidanceLabel != null)
        {
            _view._affectionTierGuidanceLabel.text = AffectionRatingStore.GetTierGuidance(rating);
        }

        // Hearts with an index below the filled count are solid and get the filled class; with 3
        // filled and five labels, indices 0–2 are solid and 3–4 hollow. Null entries are skipped.
        int filled = AffectionRatingStore.GetFilledHeartCount(rating);
        for (int i = 0; i < _view._affectionHeartLabels.Length; i++)
        {
            Label label = _view._affectionHeartLabels[i];
            if (label == null)
            {
                continue;
            }

            bool on = i < filled;
            label.text = on ? "♥" : "♡";
            label.EnableInClassList("affection-heart-filled", on);
        }
    }

    /// <summary>
    /// Only the rating event is detached; the button and toggle callbacks stay on their elements.
    /// </summary>
    public void Dispose()
    {
        if (_view._affectionRatingManager != null)
        {
            _view._affectionRatingManager.OnRatingChanged -= HandleAffectionRatingChanged;
        }
    }
}
