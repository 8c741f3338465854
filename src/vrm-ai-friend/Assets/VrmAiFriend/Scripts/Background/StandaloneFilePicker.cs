/*
 * Shows a native macOS file dialog through AppleScript and returns the chosen image's POSIX path,
 * or null when the script fails, prints nothing, or returns an unsupported extension. The final
 * check reuses StandaloneImageLoader's extension rule.
 */
using System;
using UnityEngine;

/// <summary>
/// スタンドアロンで画像ファイルをパスで選ぶ。
/// macOS は osascript のみ。
/// </summary>
public static class StandaloneFilePicker
{
    public static string TryPickImageFile()
    {
        return TryPickImageFileMacOs();
    }

    private static string TryPickImageFileMacOs()
    {
        const string script = "POSIX path of (choose file with prompt \"背景画像を選ぶ\" of type {\"public.png\", \"public.jpeg\", \"PNG\", \"JPEG\", \"jpg\", \"jpeg\", \"png\"})";
        if (!ShellCommandRunner.TryRunAppleScript(script, 60000, out string stdout, out string stderr))
        {
            if (!string.IsNullOrEmpty(stderr))
            {
                Debug.LogWarning($"StandaloneFilePicker: macOS ファイル選択失敗: {stderr}");
            }

            return null;
        }

        stdout = stdout?.Trim();
        if (string.IsNullOrWhiteSpace(stdout))
        {
            return null;
        }

        // The extension is lowercased before matching, so "/tmp/a.JPG" is returned, while a path
        // not ending in .png, .jpg or .jpeg gives null.
        return StandaloneImageLoader.IsSupportedImageExtension(stdout) ? stdout : null;
    }
}
