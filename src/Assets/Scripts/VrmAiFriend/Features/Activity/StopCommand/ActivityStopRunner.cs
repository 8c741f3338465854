/*
 * Stops whichever of pose mode, dance and media playback are running and reports which ones it
 * actually stopped. The Stop*IfActive helpers return true only when they find an active controller
 * and call its stop method. StopAll and both Prepare methods are built from these helpers, and the
 * Prepare methods keep pose and dance from running together by stopping the other one first.
 */
using UnityEngine;

/// <summary>
/// 全アクティビティ停止の結果。
/// </summary>
public readonly struct ActivityStopResult
{
    public bool StoppedPose { get; }
    public bool StoppedDance { get; }
    public bool StoppedMedia { get; }
    public bool Any => StoppedPose || StoppedDance || StoppedMedia;

    public ActivityStopResult(bool stoppedPose, bool stoppedDance, bool stoppedMedia)
    {
        StoppedPose = stoppedPose;
        StoppedDance = stoppedDance;
        StoppedMedia = stoppedMedia;
    }
}

public static class ActivityStopRunner
{
    public static ActivityStopResult StopAll(
        PosePhotoController pose,
        DanceController dance,
        IMediaControlService media = null,
        bool pauseMedia = true)
    {
        // Pose and dance are checked independently. Media is tried only when pauseMedia is true,
        // because && skips TryPauseMedia otherwise, and a null media makes TryPauseMedia build one
        // from the factory.
        bool p = StopPoseIfActive(pose);
        bool d = StopDanceIfActive(dance);
        bool m = pauseMedia && TryPauseMedia(media);
        return new ActivityStopResult(p, d, m);
    }

    /// <summary>ダンス開始前に、ポーズモードを停止する。</summary>
    public static void PrepareForDanceStart(PosePhotoController pose = null)
    {
        if (pose == null)
            pose = UnityEngine.Object.FindAnyObjectByType<PosePhotoController>();
        if (StopPoseIfActive(pose))
            Debug.Log("<color=cyan>ActivityStopRunner: ダンス開始のためポーズを停止</color>");
    }

    /// <summary>ポーズ撮影を始める直前に、ダンスを停止する。</summary>
    public static void PrepareForPoseStart(DanceController dance = null)
    {
        if (dance == null)
            dance = UnityEngine.Object.FindAnyObjectByType<DanceController>();
        if (StopDanceIfActive(dance))
            Debug.Log("<color=cyan>ActivityStopRunner: ポーズ開始のためダンスを停止</color>");
    }

    public static bool StopPoseIfActive(PosePhotoController pose)
    {
        if (pose == null || !pose.IsPoseModeActive) return false;
        pose.StopPoseMode();
        return true;
    }

    public static bool StopDanceIfActive(DanceController dance)
    {
        if (dance == null || !dance.IsDanceActive) return false;
        dance.StopDance();
        return true;
    }

    public static bool TryPauseMedia(IMediaControlService media = null)
    {
        media ??= MediaControlServiceFactory.Create();
        if (media == null) return false;
        // A missing service or a refused pause returns false, so StopAll reports that no media was
        // stopped.
        if (!media.TryExecute(MediaAction.Pause, null, null, null, null, null, out string result)) return false;
        Debug.Log("<color=lime>ActivityStopRunner: メディア停止 → " + result + "</color>");
        return true;
    }
}
