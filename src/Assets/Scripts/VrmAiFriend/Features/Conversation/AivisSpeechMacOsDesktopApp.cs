/*
 * Finds and starts the AivisSpeech desktop app on macOS by checking two Applications folders and
 * running the system open command. TryLaunch gives up if neither bundle folder exists. Otherwise
 * it opens the app by name and, if that cannot start, tries each existing bundle path in turn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// AivisSpeech Desktop App（AivisSpeech.app）の検出と起動。
/// </summary>
public static class AivisSpeechMacOsDesktopApp
{
    public const string ApplicationBundleName = "AivisSpeech.app";

    /// <summary>Desktop App 連携が利用可能かどうか。</summary>
    public static bool IsDesktopAppIntegrationAvailable => true;

    public static bool IsApplicationInstalled()
    {
        foreach (string path in GetApplicationBundlePaths())
        {
            if (Directory.Exists(path)) return true;
        }

        return false;
    }

    public static IReadOnlyList<string> GetApplicationBundlePaths()
    {
        string userApplications = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Applications",
            ApplicationBundleName);

        // The system-wide Applications folder is checked first, then the one in the user's home
        // folder.
        return new[]
        {
            Path.Combine("/Applications", ApplicationBundleName),
            userApplications,
        };
    }

    public static bool TryLaunch()
    {
        if (!IsApplicationInstalled())
        {
            Debug.LogWarning("AivisSpeechMacOsDesktopApp: AivisSpeech.app が見つかりません。");
            return false;
        }

        if (TryRunOpenCommand("-a AivisSpeech")) return true;

        foreach (string path in GetApplicationBundlePaths())
        {
            // The path is wrapped in quotes, with inner quotes escaped, so it stays one argument
            // inside the single arguments string.
            if (Directory.Exists(path) && TryRunOpenCommand("\"" + path.Replace("\"", "\\\"") + "\"")) return true;
        }

        Debug.LogWarning("AivisSpeechMacOsDesktopApp: AivisSpeech.app の起動に失敗しました。");
        return false;
    }

    private static bool TryRunOpenCommand(string arguments)
    {
        try
        {
            using var process = new Process();
            process.StartInfo.FileName = "open";
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            // True only means the open process started; the method does not wait, so open failing
            // to find the app afterwards still counts as success.
            return process.Start();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("AivisSpeechMacOsDesktopApp: open コマンドの実行に失敗しました: " + ex.Message);
            return false;
        }
    }
}
