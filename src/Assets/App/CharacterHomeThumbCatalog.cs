/*
 * Supplies face images for character cards from up to three sources, in order: a saved Hub
 * thumbnail PNG, the bundled thumbnail for fixed characters, and a one-pixel solid colour. Loaded
 * portraits are cached by file path together with the file's last write time, so a newly saved PNG
 * is reloaded on the next lookup. Placeholders are cached per setId, ignoring letter case, and are
 * built only once. SaveHubPortrait and ClearHubPortrait write and delete the files that
 * TryLoadPortrait reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// キャラの家カードの顔画像。Hub モデルのサムネイルを persistentDataPath/home_thumbs/&lt;setId&gt;.png に保存し、
/// 無ければ固定キャラの同梱サムネイル、それも無ければ単色の画像を使います。
/// </summary>
public static class CharacterHomeThumbCatalog
{
    private const string DirectoryName = "home_thumbs";

    /// <summary>
    /// One placeholder sprite per setId, compared without regard to case.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Placeholders = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by full file path; the write time decides whether the cached sprite is still current.
    /// </summary>
    private static readonly Dictionary<string, (DateTime writeTime, Sprite sprite)> Portraits = new Dictionary<string, (DateTime, Sprite)>(StringComparer.OrdinalIgnoreCase);

    /// <summary>保存済みの Hub サムネイル、または固定キャラの同梱サムネイル。どちらも無ければ null。</summary>
    public static Sprite TryLoadPortrait(string setId)
    {
        string path = GetPortraitPath(setId);
        // The bundled image is used only when no saved Hub thumbnail exists and the id is a fixed
        // character.
        if ((path == null || !File.Exists(path)) && CharacterSetPresetCatalog.IsFixedCharacterId(setId))
        {
            path = Path.Combine(Application.streamingAssetsPath, CharacterSetPresetCatalog.GetBundledThumbnailRelativePath(setId));
        }

        if (path == null || !File.Exists(path))
        {
            return null;
        }

        DateTime writeTime = File.GetLastWriteTimeUtc(path);
        // Reuses the cached sprite only if the file has not been rewritten and the sprite has not
        // been destroyed.
        if (Portraits.TryGetValue(path, out var cached) && cached.writeTime == writeTime && cached.sprite != null)
        {
            return cached.sprite;
        }

        if (!StandaloneImageLoader.TryLoadTextureFromFile(path, out Texture2D texture))
        {
            return null;
        }

        Sprite sprite = CreateSprite(texture);
        Portraits[path] = (writeTime, sprite);
        return sprite;
    }

    /// <summary>setId ごとに決まった色の単色画像（作成済みなら再利用）。</summary>
    public static Sprite GetOrCreateSolidPlaceholder(string setId)
    {
        // A null setId shares the placeholder for "".
        string key = setId ?? string.Empty;
        if (Placeholders.TryGetValue(key, out Sprite cached) && cached != null)
        {
            return cached;
        }

        // An int hash with 17 as seed and 31 as multiplier; overflow wraps, since C# arithmetic is
        // unchecked by default.
        int hash = 17;
        foreach (char c in key)
        {
            hash = hash * 31 + c;
        }

        // Each channel takes one byte of the hash, mapped to 0.55–0.95 for a light colour. For ""
        // the hash stays 17, giving red ≈ 0.577 with green and blue 0.55.
        var color = new Color(
            0.55f + (hash & 0xFF) / 255f * 0.4f,
            0.55f + ((hash >> 8) & 0xFF) / 255f * 0.4f,
            0.55f + ((hash >> 16) & 0xFF) / 255f * 0.4f);
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        Sprite sprite = CreateSprite(texture);
        Placeholders[key] = sprite;
        return sprite;
    }

    /// <summary>Hub モデルのサムネイルを PNG で保存します。</summary>
    public static void SaveHubPortrait(string setId, Texture2D texture)
    {
        string path = GetPortraitPath(setId);
        if (path == null || texture == null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Overwrites any earlier PNG, and the new write time makes TryLoadPortrait load it
            // again.
            File.WriteAllBytes(path, texture.EncodeToPNG());
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterHomeThumbCatalog: 保存失敗 → " + e.Message);
        }
    }

    public static void ClearHubPortrait(string setId)
    {
        string path = GetPortraitPath(setId);
        try
        {
            if (path != null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("CharacterHomeThumbCatalog: 削除失敗 → " + e.Message);
        }
    }

    private static Sprite CreateSprite(Texture2D texture)
    {
        // Uses the whole texture with a centre pivot.
        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    private static string GetPortraitPath(string setId)
    {
        if (string.IsNullOrWhiteSpace(setId))
        {
            return null;
        }

        // Uses the same file name cleaning as the conversation log store, with a .png extension.
        string safeId = string.Join("_", setId.Trim().Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(Application.persistentDataPath, DirectoryName, safeId + ".png");
    }
}
