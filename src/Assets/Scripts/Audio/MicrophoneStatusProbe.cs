/*
 * Reduces microphone state to one display text and a MicrophoneStatusKind, checking in a fixed
 * order and returning at the first match. The order is: pending permission request, no devices, no
 * physical device, no permission, live audio, the capture's no-audio failure, starting, other
 * failure, and finally ready. With a null capture, only the device and permission checks apply.
 */
using UnityEngine;

public readonly struct MicrophoneStatusResult
{
    public MicrophoneStatusResult(string displayText, MicrophoneStatusKind kind)
    {
        DisplayText = displayText;
        Kind = kind;
    }

    public string DisplayText { get; }

    public MicrophoneStatusKind Kind { get; }
}

/// <summary>
/// UI 用にマイク入力の準備状態を 1 つのメッセージへまとめる。
/// </summary>
public static class MicrophoneStatusProbe
{
    public static MicrophoneStatusResult Evaluate(MicrophonePcmCapture capture = null)
    {
        if (capture != null && capture.IsPermissionRequestInFlight)
        {
            return new MicrophoneStatusResult("権限確認中...", MicrophoneStatusKind.Warn);
        }

        string[] devices = Microphone.devices;
        if (devices == null || devices.Length == 0)
        {
            return new MicrophoneStatusResult("見つかりません", MicrophoneStatusKind.Error);
        }

        // A list of only virtual devices reports no physical microphone even though devices exist.
        if (MicrophoneDeviceFilter.GetPhysicalMicrophoneDevices().Length == 0)
        {
            return new MicrophoneStatusResult("物理マイクが見つかりません", MicrophoneStatusKind.Error);
        }

        if (!Application.HasUserAuthorization(UserAuthorization.Microphone))
        {
            return new MicrophoneStatusResult("権限なし（設定を確認）", MicrophoneStatusKind.Error);
        }

        if (capture != null && capture.IsReceivingAudio)
        {
            string activeDevice = capture.ActiveDeviceName;
            // Audio flowing from a virtual device still counts as an error. "(default)" is skipped
            // because it names the OS default rather than a real device.
            if (!string.IsNullOrEmpty(activeDevice)
                && activeDevice != "(default)"
                && MicrophoneDeviceFilter.IsLikelyVirtualDevice(activeDevice))
            {
                return new MicrophoneStatusResult("物理マイクが見つかりません", MicrophoneStatusKind.Error);
            }

            return new MicrophoneStatusResult("OK", MicrophoneStatusKind.Ok);
        }

        // Compares against the exact text MicrophonePcmCapture sets after 12 seconds without data,
        // so both strings must change together.
        if (capture != null && capture.LastStartFailureMessage == "音声が来ません")
        {
            return new MicrophoneStatusResult("他アプリが使用中の可能性", MicrophoneStatusKind.Error);
        }

        if (capture != null && (capture.IsCapturing || capture.IsStarting))
        {
            return new MicrophoneStatusResult("初期化中...", MicrophoneStatusKind.Warn);
        }

        if (capture != null && !string.IsNullOrEmpty(capture.LastStartFailureMessage))
        {
            return new MicrophoneStatusResult("マイク待機中", MicrophoneStatusKind.Warn);
        }

        return new MicrophoneStatusResult("準備完了", MicrophoneStatusKind.Ok);
    }
}
