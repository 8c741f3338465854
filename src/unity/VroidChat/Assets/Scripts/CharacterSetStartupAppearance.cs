/*
 * Reads the selected set to decide the startup appearance without waiting for the menu. A hub id
 * is returned only when the set is hub-backed and, for fixed characters, the model is in the local
 * cache; otherwise callers use a bundled VRM relative path. The same cache check lets the cleanup
 * method reset a fixed character whose cached model is gone back to bundled.
 */
using System;
using UnityEngine;

/// <summary>
/// 起動直後のガワ表示。メニュー初期化を待たず選択済みセットへ切り替える。
/// </summary>
public static class CharacterSetStartupAppearance
{
    public static string GetSelectedHubModelId()
    {
        if (!CharacterSetStore.TryGetSet(
                CharacterSetStore.GetSelectedSetId(), out CharacterSetStore.CharacterSet set)
            || set == null
            || !string.Equals(set.appearanceKind, "hub", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(set.hubModelId))
        {
            return null;
        }

        string hubId = set.hubModelId.Trim();
        // Fixed characters must have the model cached locally. A user set's hub id is returned
        // without checking the cache.
        if (CharacterSetPresetCatalog.IsFixedCharacterId(set.id) && !HubVrmLocalCache.Exists(hubId))
        {
            return null;
        }

        return hubId;
    }

    /// <summary>アプリ外で VRM 削除された固定キャラのキャッシュ id を残さない。</summary>
    public static void TryCleanupStaleFixedPresetHubMetadata()
    {
        string selectedId = CharacterSetStore.GetSelectedSetId();
        if (!CharacterSetStore.TryGetSet(selectedId, out CharacterSetStore.CharacterSet set) || set == null)
        {
            return;
        }

        if (!CharacterSetPresetCatalog.IsFixedCharacterId(set.id))
        {
            return;
        }

        if (!string.Equals(set.appearanceKind, "hub", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(set.hubModelId))
        {
            return;
        }

        if (HubVrmLocalCache.Exists(set.hubModelId.Trim()))
        {
            return;
        }

        // Clears the hub selection and the builtin or set hub data, and records the bundled
        // appearance.
        CharacterSetService.PersistAppearance(null);
        CharacterAppearanceDiagnostics.LogStartupStep(
            "cleanup", "stale hub metadata cleared for " + selectedId);
    }

    public static string ResolveBundledRelativePathForSelectedSet()
    {
        string id = CharacterSetStore.GetSelectedSetId();
        if (CharacterSetStore.TryGetSet(id, out CharacterSetStore.CharacterSet set) && set != null)
        {
            return ResolveBundledRelativePath(set);
        }

        return CharacterSetPresetCatalog.GetBundledVrmRelativePath(id);
    }

    public static string ResolveBundledRelativePath(CharacterSetStore.CharacterSet set)
    {
        if (set == null)
        {
            return CharacterSetPresetCatalog.GetBundledVrmRelativePath(CharacterSetStore.GetSelectedSetId());
        }

        // Fixed characters always use the catalog path here, whatever their appearanceKind.
        if (CharacterSetPresetCatalog.IsFixedCharacterId(set.id))
        {
            return CharacterSetPresetCatalog.GetBundledVrmRelativePath(set.id);
        }

        if (!string.IsNullOrWhiteSpace(set.bundledVrmRelativePath))
        {
            return set.bundledVrmRelativePath.Trim();
        }

        return CharacterSetPresetCatalog.GetBundledVrmRelativePath(set.id);
    }
}
