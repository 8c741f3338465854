/*
 * Wraps the Unity microphone authorization check. It also opens the OS microphone privacy page
 * through a settings URL chosen by Application.platform, for macOS and Windows player or editor
 * only.
 */
using UnityEngine;

/// <summary>
/// マイク権限の確認と、拒否されたときに OS の設定画面（macOS / Windows）を開く補助。
/// </summary>
public static class MicrophonePermissionHelper
{
    public static bool IsAuthorized => Application.HasUserAuthorization(UserAuthorization.Microphone);

    public static bool CanOpenPrivacySettings => !string.IsNullOrEmpty(ResolvePrivacySettingsUrl());

    /// <summary>
    /// 権限が明確に拒否されたあと、プライバシー設定画面を開く。許可プロンプトの前には使わない。
    /// </summary>
    public static bool TryOpenPrivacySettings()
    {
        string url = ResolvePrivacySettingsUrl();
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }

        Application.OpenURL(url);
        return true;
    }

    /// <summary>
    /// Other platforms get null, which makes CanOpenPrivacySettings false and makes
    /// TryOpenPrivacySettings return false without opening anything.
    /// </summary>
    private static string ResolvePrivacySettingsUrl()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                return "x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone";

            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                return "ms-settings:privacy-microphone";

            default:
                return null;
        }
    }
}
