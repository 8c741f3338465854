/*
 * Converts an image file to PNG bytes by running the macOS sips tool into a uniquely named
 * temporary file and reading that file back. A missing source, a failed tool run, a missing or
 * empty output and any thrown exception all return false. The temporary file is deleted on every
 * path.
 */
using System.IO;
using UnityEngine;

// macOS 専用。sips で画像を PNG に変換する。
internal static class MacOsImageFileConverter
{
    internal static bool TryConvertToPngBytes(string sourcePath, out byte[] pngBytes)
    {
        pngBytes = null;
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return false;
        }

        // The GUID in "N" format is 32 hex digits, so concurrent conversions write to different
        // output files.
        string tempPath = Path.Combine(
            Path.GetTempPath(),
            "vrmaifriend_bg_" + System.Guid.NewGuid().ToString("N") + ".png");

        try
        {
            string arguments = "-s format png " + QuoteArg(sourcePath) + " --out " + QuoteArg(tempPath);
            bool ok = ShellCommandRunner.TryRun(
                "/usr/bin/sips",
                arguments,
                30000,
                out _,
                out string error);

            if (!ok)
            {
                Debug.LogWarning("MacOsImageFileConverter: sips 変換に失敗しました: " + error);
                return false;
            }

            if (!File.Exists(tempPath))
            {
                return false;
            }

            pngBytes = File.ReadAllBytes(tempPath);
            // An empty output file counts as failure even when sips itself reported success.
            return pngBytes != null && pngBytes.Length > 0;
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("MacOsImageFileConverter: 変換に失敗しました: " + ex.Message);
            return false;
        }
        finally
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Paths with spaces stay one argument; embedded double quotes get a backslash, and null or
    /// empty becomes an empty quoted argument.
    /// </summary>
    private static string QuoteArg(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "\"\"";
        }

        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}
