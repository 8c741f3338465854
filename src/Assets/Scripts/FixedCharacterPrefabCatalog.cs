/*
 * Maps bundled VRM paths and set ids to fixed characters, and picks the Prefab configured for a
 * given fixed character.
 */
using System;
using UnityEngine;

/// <summary>
/// 同梱 VRM の相対パスと固定キャラの対応を引き、Inspector で設定した Prefab を探します。
/// </summary>
public static class FixedCharacterPrefabCatalog
{
    /// <summary>相対パスが固定キャラの同梱 VRM なら true。</summary>
    public static bool IsFixedCharacterBundledPath(string relativePath)
    {
        return TryGetSetIdForBundledPath(relativePath, out _);
    }

    /// <summary>同梱 VRM の相対パスから固定キャラの setId を引きます。</summary>
    public static bool TryGetSetIdForBundledPath(string relativePath, out string setId)
    {
        setId = null;
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        // Backslashes become slashes before a case-insensitive comparison, so "Models\\a.vrm"
        // matches "models/a.vrm". The first id in OrderedFixedCharacterIds that matches wins.
        string normalized = relativePath.Trim().Replace('\\', '/');
        foreach (string id in CharacterSetPresetCatalog.OrderedFixedCharacterIds)
        {
            if (string.Equals(CharacterSetPresetCatalog.GetBundledVrmRelativePath(id), normalized, StringComparison.OrdinalIgnoreCase))
            {
                setId = id;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// <paramref name="entries"/> から setId に対応する Prefab を探します。見つからなければ <paramref name="fallbackPrefab"/>。
    /// </summary>
    public static bool TryGetPrefab(FixedCharacterPrefabEntry[] entries, GameObject fallbackPrefab, string setId, out GameObject prefab)
    {
        prefab = null;
        // Both sides pass through NormalizeFixedCharacterId before a case-insensitive comparison.
        // The first entry with a Prefab wins, and null entries or entries without a Prefab are
        // skipped.
        string normalized = CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId);
        if (entries != null)
        {
            foreach (FixedCharacterPrefabEntry entry in entries)
            {
                if (entry != null && entry.prefab != null
                    && string.Equals(CharacterSetPresetCatalog.NormalizeFixedCharacterId(entry.setId), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    prefab = entry.prefab;
                    return true;
                }
            }
        }

        // True can also mean that the fallback was used; it is false only when no entry matched
        // and the fallback is null.
        prefab = fallbackPrefab;
        return prefab != null;
    }
}
