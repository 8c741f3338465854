/*
 * Drives the running app end to end: each fact starts it with StartQuiet, feeds it synthetic mouse
 * and keyboard input or text commands, and polls with app.Until until the avatar's Unity
 * components reach the expected state. The static helpers look the scene up again on every read,
 * covering the model, its Animator, expression weights and the current base-layer clip. That way
 * they keep working after a character-set switch replaces the model. Each test disposes its app
 * through using. The tests after the first group check fallback and interaction rules rather than
 * whole jobs.
 */
using System.IO;
using System.Linq;
using Kirurobo;
using UnityEngine;
using UnityEngine.InputSystem;
using UniVRM10;
using Xunit;

/// <summary>The character on screen: one test per job, then the rules they rest on.</summary>
public class AvatarJobTests
{
    /// <summary>
    /// Looked up on each access instead of cached, because switching sets destroys one
    /// Vrm10Instance and creates another, and every helper below goes through it.
    /// </summary>
    static Vrm10Instance Model => Object.FindAnyObjectByType<Vrm10Instance>();
    static Animator Body => Model.GetComponent<Animator>();
    static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();
    static float Weight(ExpressionKey key) => Model.Runtime.Expression.GetWeight(key);
    /// <summary>
    /// Takes the largest of the five vowel weights, so lip sync shows as a value above zero
    /// whichever vowel is being driven.
    /// </summary>
    static float MouthWeight => new[] { ExpressionKey.Aa, ExpressionKey.Ih, ExpressionKey.Ou, ExpressionKey.Ee, ExpressionKey.Oh }.Max(Weight);
    static string Clip => Find<IdleMotion>().GetBaseLayerClipName();

    /// <summary>
    /// Projects a bone's world position through the main camera into screen pixels, the coordinates
    /// the mouse click calls take; callers use only x and y.
    /// </summary>
    static Vector3 ScreenPoint(HumanBodyBones bone) => Camera.main.WorldToScreenPoint(Body.GetBoneTransform(bone).position);

    /// <summary>
    /// prepareData receives the data directory so a test can write files before the app starts.
    /// </summary>
    static App StartQuiet(System.Action<string> prepareData = null)
    {
        // The cursor is centred before start so cursor following does not turn the body from the
        // first frame.
        Mouse.current.MoveTo(Screen.width / 2f, Screen.height / 2f);
        var app = App.Start(prepareData: prepareData);
        // Waits, with a limit of 20, for a ready voice session, no speech and an assigned animator
        // controller, so every test begins from an idle, connected avatar.
        app.Until(() => LiveVoiceConversationController.Instance.IsSessionReady && !LiveVoiceState.IsSpeaking() && Body.runtimeAnimatorController != null, 20);
        return app;
    }

    static void HideMenu(App app)
    {
        // Escape closes the menu that is open after start; waiting for IsMenuVisible to drop keeps
        // later clicks from landing on the menu instead of the model.
        Keyboard.current.PressForOneFrame("escape");
        app.Until(() => !Find<VrmMenuView>().IsMenuVisible);
    }

    [Fact]
    public void SelectedSetsModelLoadsUnderPlayerFacingTheCameraAndSwitchesWithTheSet()
    {
        using var app = StartQuiet();
        Assert.Equal("AvatarSample_M_VRM10", Model.name);
        Assert.Equal("Player", Model.transform.parent.name);
        Assert.True(Model.GetComponentInChildren<Renderer>().enabled);
        // Zeroing y compares heading only; a dot product above 0.99 means the model faces within
        // about 8 degrees of the camera.
        Vector3 toCamera = Camera.main.transform.position - Model.transform.position;
        toCamera.y = 0f;
        Assert.True(Vector3.Dot(Model.transform.forward, toCamera.normalized) > 0.99f);

        app.Click("tab-personality");
        app.Click("はるか");
        // Model is null-checked because there can be a moment between the old instance going away
        // and the new one appearing.
        app.Until(() => !CharacterSetService.IsBusy && Model != null && Model.name == "AvatarSample_Y_VRM10");
        // A single instance shows the previous model was not left in the scene.
        Assert.Single(Object.FindObjectsByType<Vrm10Instance>(FindObjectsSortMode.None));
        Assert.Equal("Player", Model.transform.parent.name);
    }

    [Fact]
    public void IdleClipsChangeAndStandbyPosesRunWhileDisconnected()
    {
        using var app = StartQuiet();
        var seen = new System.Collections.Generic.HashSet<string>();
        // HashSet.Add is true only for a clip not seen before, so repeats keep the condition
        // false; it passes once two distinct clips other than StandingIdle have played.
        app.Until(() => seen.Add(Clip) && seen.Count(c => c != "StandingIdle") >= 2, 15); // two random idle clips in turn

        var standby = Find<StandbyAnimationController>();
        // The drop command ends the session; the avatar must enter standby with the
        // StandbyLookDown clip and stay visible.
        app.Command("drop");
        app.Until(() => standby.IsStandbyActive && Clip == "StandbyLookDown" && Model.GetComponentInChildren<Renderer>().enabled);

        LiveVoiceConversationController.Instance.SetMicrophoneMutedByUser(true);
        LiveVoiceConversationController.Instance.SetMicrophoneMutedByUser(false); // unmuting reconnects
        app.Until(() => !standby.IsStandbyPresentationActive && LiveVoiceConversationController.Instance.IsSessionReady
            && Model.GetComponentInChildren<Renderer>().enabled);
    }

    [Fact]
    public void BlinkConversationExpressionAndLipSync()
    {
        using var app = StartQuiet();
        app.Until(() => Weight(ExpressionKey.Blink) > 0f, 8);

        app.Command("tool set_expression {\"expression\":\"sad\",\"weight\":0.9}");
        float mouth = 0f;
        // The assignment inside the lambda keeps the highest mouth weight seen across polls, since
        // lip sync can fall to zero between syllables; the wait ends once the mouth moved at all
        // and sad is near the requested 0.9.
        app.Until(() => (mouth = Mathf.Max(mouth, MouthWeight)) > 0f && Weight(ExpressionKey.Sad) > 0.85f);
        // After the reply ends the expression must return to zero, and the one check that follows
        // requires a closed mouth.
        app.Until(() => Weight(ExpressionKey.Sad) == 0f && !LiveVoiceState.IsSpeaking());
        Assert.Equal(0f, MouthWeight);
    }

    [Fact]
    public void ClickOnTheHeadPlaysItsReactionSoundExpressionAndRaisesAffection()
    {
        using var app = StartQuiet();
        // Hidden first because a touch under the open menu is ignored.
        HideMenu(app);
        var touch = Find<TouchReactor>();
        var head = ScreenPoint(HumanBodyBones.Head);
        Mouse.current.ClickForOneFrame(head.x, head.y);
        app.Until(() => touch.IsReactionPlaying);
        app.Until(() => Weight(ExpressionKey.Happy) > 0.9f);
        // touchTargets[0] is treated as the head's target: the playing clip must be one of its
        // default animations, it holds four voice clips, and one touch lifts affection from a
        // fresh start to 1.
        Assert.Contains(Clip, touch.touchTargets[0].defaultAnimationNames);
        Assert.Equal(4, touch.touchTargets[0].voiceClips.Length);
        Assert.Equal(1, AffectionRatingManager.Resolve().Rating);
        app.Until(() => !touch.IsReactionPlaying && Weight(ExpressionKey.Happy) == 0f);
    }

    [Fact]
    public void DanceAndPosePhotoModeStartAndStop()
    {
        using var app = StartQuiet();
        var dance = Find<DanceController>();
        var pose = Find<PosePhotoController>();
        app.Command("tool play_dance {\"dance_name\":\"キャラメルダンス\"}");
        app.Until(() => dance.IsDanceActive && Clip == "carameldansen");
        app.Command("tool stop_activity {}");
        app.Until(() => !dance.IsDanceActive);

        // P toggles pose photo mode, whose clips start with Pose; the start_pose_mode tool reaches
        // the same mode and stop_activity ends it as it ends a dance.
        Keyboard.current.PressForOneFrame("p");
        app.Until(() => pose.IsPoseModeActive && Clip.StartsWith("Pose"));
        Keyboard.current.PressForOneFrame("p");
        app.Until(() => !pose.IsPoseModeActive);
        app.Command("tool start_pose_mode {}");
        app.Until(() => pose.IsPoseModeActive);
        app.Command("tool stop_activity {}");
        app.Until(() => !pose.IsPoseModeActive);
    }

    [Fact]
    public void WheelZoomAndAltArrowOrbitAreKeptPerSetAndReset()
    {
        using var app = StartQuiet();
        var camera = CameraController.Instance;
        // One wheel step of 240 must bring PositionZ to 8; the next line checks the real camera
        // transform to three decimal places.
        Mouse.current.ScrollForOneFrame(240f);
        app.Until(() => camera.PositionZ == 8f);
        Assert.Equal(8f, Camera.main.transform.position.z, 3);
        // Alt plus Left orbits the camera; YawY above 180 checks only the direction of the turn.
        Keyboard.current.PressForOneFrame("alt", "left");
        app.Until(() => camera.YawY > 180f);
        // The zoom is written under camera/builtin-default/, the folder of the set shown at start.
        Assert.Contains("\"positionZ\":8", File.ReadAllText(Path.Combine(app.DataPath, "camera/builtin-default/camera_settings.json")));

        app.Click("tab-personality");
        app.Click("はるか");
        // The other set loads its own default distance, and returning restores the stored 8 and
        // orbit, which shows both are kept per set.
        app.Until(() => !CharacterSetService.IsBusy && camera.PositionZ == CameraSettingsStore.HarukaDefaultPositionZ);
        app.Click("アイ");
        app.Until(() => !CharacterSetService.IsBusy && camera.PositionZ == 8f && camera.YawY > 180f);

        app.Click("tab-settings");
        app.Click("camera-reset");
        // Reset takes effect at once, so the store defaults are compared without a wait.
        Assert.Equal((CameraSettingsStore.DefaultPositionZ, CameraSettingsStore.DefaultYawY), (camera.PositionZ, camera.YawY));
    }

    [Fact]
    public void BodyHeadAndEyesFollowTheCursorFreezeWithFAndTheSettingPersists()
    {
        using var app = StartQuiet();
        var head = Body.GetBoneTransform(HumanBodyBones.Head);
        // With the input system's origin at the bottom left, (Screen.width, 0) is the bottom-right
        // corner.
        Mouse.current.MoveTo(Screen.width, 0f); // bottom right
        app.Run(3);
        // DeltaAngle maps the 0 to 360 Euler value into −180 to 180, so a body yaw of 340 reads as
        // −20, inside the −22.5 to −15 band.
        Assert.InRange(Mathf.DeltaAngle(0f, Model.transform.localEulerAngles.y), -22.5f, -15f);
        // The loop's step runs app.Run(0.1f) after each check, sampling head pitch five times over
        // about half a second.
        for (int i = 0; i < 5; i++, app.Run(0.1f)) // the head looks down and stays so
            Assert.InRange(Mathf.DeltaAngle(0f, head.localEulerAngles.x), 10f, 19.5f);
        // Negative look-at yaw means the eyes also turn toward the cursor's side.
        Assert.True(Model.Runtime.LookAt.LookAtInput.YawPitch.Value.Yaw < 0f);

        // F freezes tracking; after the cursor moves to the opposite top-left corner the body must
        // still be turned as before.
        Keyboard.current.PressForOneFrame("f");
        app.Run(0.2f);
        Mouse.current.MoveTo(0f, Screen.height);
        app.Run(1);
        Assert.True(Mathf.DeltaAngle(0f, Model.transform.localEulerAngles.y) < -15f);

        // Switching the setting off shows on the component and is saved to
        // mouse_track_settings.json in the same set folder.
        app.Set("mouse-track-enabled", "false");
        Assert.False(Find<VrmTrackMouse>().TrackMouseEnabled);
        Assert.Contains("\"trackMouseEnabled\":false", File.ReadAllText(Path.Combine(app.DataPath, "camera/builtin-default/mouse_track_settings.json")));
    }

    [Fact]
    public void EscapeTogglesTransparencyAndMenuAndClickThroughFollowsTheMenu()
    {
        using var app = StartQuiet();
        var window = UniWindowController.current;
        app.Run(0.2f);
        // With the menu open at start, the window is opaque, hit testing is off and clicks are not
        // passed through.
        Assert.Equal((false, false, false), (window.isTransparent, window.isHitTestEnabled, window.isClickThrough));
        HideMenu(app);
        app.Run(0.2f);
        // Closing the menu turns on transparency and hit testing; reopening it turns both off
        // again.
        Assert.Equal((true, true), (window.isTransparent, window.isHitTestEnabled));
        Assert.False(app.Shown("menu-root"));
        Keyboard.current.PressForOneFrame("escape");
        app.Until(() => Find<VrmMenuView>().IsMenuVisible);
        app.Run(0.2f);
        Assert.Equal((false, false), (window.isTransparent, window.isHitTestEnabled));
        Assert.False(DesktopMenuBridge.IsSupported); // LinuxPlayer has no native menu bridge
    }

    // Rules: a missing file and a file that is not a VRM both fall back to VRM/Sample.vrm.
    [Theory]
    [InlineData("VRM/Missing.vrm")]
    [InlineData("Backgrounds/bg1.png")]
    public void UnloadableBundledModelFallsBackToSample(string path)
    {
        // The selected user set's bundled path points at an unusable file before start, so the
        // very first load must fall back.
        using var app = StartQuiet(data => File.WriteAllText(Path.Combine(data, "character_sets.json"),
            "{\"version\":3,\"selectedSetId\":\"user-x\",\"userSets\":[{\"id\":\"user-x\",\"displayName\":\"X\",\"appearanceKind\":\"bundled\",\"bundledVrmRelativePath\":\"" + path + "\"}]}"));
        Assert.Equal("Sample", Model.name);
        Assert.Equal("Player", Model.transform.parent.name);
    }

    // Rules: a bundled reload that fails keeps the character that was shown.
    [Fact]
    public void FailedBundledReloadKeepsTheShownCharacter()
    {
        using var app = StartQuiet();
        // forceReload reloads although a model is shown; the returned task completes while
        // app.Until runs frames.
        var reload = Find<VrmMenuManager>().ReloadBundledAppearanceAsync("VRM/Missing.vrm", forceReload: true, clearHubSelection: false);
        app.Until(() => reload.IsCompleted);
        // The extra 0.2 lets the app settle after the failure before checking that the old model
        // is still shown.
        app.Run(0.2f);
        Assert.False(reload.Result);
        Assert.Equal("AvatarSample_M_VRM10", Model.name);
        Assert.True(Model.GetComponentInChildren<Renderer>().enabled);
    }

    // Rules: a touch is ignored while the menu is open; a touch during a dance stops it and still reacts.
    [Fact]
    public void TouchIsIgnoredUnderTheOpenMenuAndStopsADance()
    {
        using var app = StartQuiet();
        var touch = Find<TouchReactor>();
        // The first click lands while the menu is still open and must not start a reaction.
        var chest = ScreenPoint(HumanBodyBones.Chest);
        Mouse.current.ClickForOneFrame(chest.x, chest.y);
        app.Run(0.3f);
        Assert.False(touch.IsReactionPlaying);

        HideMenu(app);
        var dance = Find<DanceController>();
        app.Command("tool play_dance {\"dance_name\":\"umaumaparapara\"}");
        // play_dance also makes the avatar speak; the touch comes only after that speech ends.
        app.Until(() => dance.IsDanceActive && LiveVoiceState.IsSpeaking());
        app.Until(() => !LiveVoiceState.IsSpeaking());
        Mouse.current.ClickForOneFrame(chest.x, chest.y);
        app.Until(() => touch.IsReactionPlaying && Weight(ExpressionKey.Surprised) > 0.5f);
        Assert.False(dance.IsDanceActive);
    }

    // Rules: a touch during standby ends it, reconnects, and the character stays shown afterwards.
    [Fact]
    public void TouchDuringStandbyEndsItAndTheCharacterStaysShown()
    {
        using var app = StartQuiet();
        HideMenu(app);
        var standby = Find<StandbyAnimationController>();
        var touch = Find<TouchReactor>();
        app.Command("drop");
        // Visibility is checked here too, since standby must not hide the model.
        app.Until(() => standby.IsStandbyActive && Model.GetComponentInChildren<Renderer>().enabled);
        var head = ScreenPoint(HumanBodyBones.Head);
        Mouse.current.ClickForOneFrame(head.x, head.y);
        // The touch itself ends standby, before any reconnect completes.
        app.Until(() => touch.IsReactionPlaying && !standby.IsStandbyActive);
        app.Until(() => !touch.IsReactionPlaying && LiveVoiceConversationController.Instance.IsSessionReady);
        Assert.True(Model.GetComponentInChildren<Renderer>().enabled);
        Assert.False(standby.IsStandbyPresentationActive);
    }
}
