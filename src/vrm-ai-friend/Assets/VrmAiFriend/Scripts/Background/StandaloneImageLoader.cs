/*
 * Checks image paths by extension and decodes PNG and JPEG files into new Texture2D objects. When
 * Unity cannot decode the raw bytes, a macOS-only conversion to PNG bytes gives a second attempt.
 * The caller owns any texture returned.
 */
using System;
using System.IO;
using UnityEngine;

public static class StandaloneImageLoader
{
    private static readonly string[] SupportedExtensions = { ".png", ".jpg", ".jpeg" };

    public static bool IsSupportedImageExtension(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Only the last extension counts: "a.png.bak" gives ".bak" and fails, and "noext" gives an
        // empty string and fails.
        string ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext))
        {
            return false;
        }

        ext = ext.ToLowerInvariant();
        for (int i = 0; i < SupportedExtensions.Length; i++)
        {
            if (ext == SupportedExtensions[i])
            {
                return true;
            }
        }

        return false;
    }

    public static bool TryLoadTextureFromFile(string path, out Texture2D texture)
    {
        texture = null;
        // A missing file returns false without a warning, unlike a wrong extension or a read
        // error.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        if (!IsSupportedImageExtension(path))
        {
            Debug.LogWarning("StandaloneImageLoader: 対応していない拡張子です (.png / .jpg / .jpeg)。");
            return false;
        }

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"StandaloneImageLoader: 読み込みに失敗しました: {ex.Message}");
            return false;
        }

        if (TryLoadTextureFromBytes(bytes, out texture))
        {
            return true;
        }

        // 読めない場合は macOS で PNG に変換してから再試行する。
        if (TryConvertFileToPngBytes(path, out byte[] pngBytes))
        {
            if (TryLoadTextureFromBytes(pngBytes, out texture))
            {
                return true;
            }
        }

        return false;
    }

    public static bool TryLoadTextureFromBytes(byte[] bytes, out Texture2D texture)
    {
        texture = null;
        if (bytes == null || bytes.Length == 0)
        {
            return false;
        }

        // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
        // decoded image. The format is RGBA32 with no mipmaps.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!tex.LoadImage(bytes))
        {
            // Destroys the texture that failed to decode, so no Unity object is left behind.
            UnityEngine.Object.Destroy(tex);
            return false;
        }

        texture = tex;
        return true;
    }

    private static bool TryConvertFileToPngBytes(string path, out byte[] pngBytes)
    {
        pngBytes = null;
        RuntimePlatform platform = Application.platform;
        // Other platforms get no fallback, so a file Unity cannot decode simply fails there.
        if (platform != RuntimePlatform.OSXPlayer && platform != RuntimePlatform.OSXEditor)
        {
            return false;
        }

        return MacOsImageFileConverter.TryConvertToPngBytes(path, out pngBytes);
    }
}
