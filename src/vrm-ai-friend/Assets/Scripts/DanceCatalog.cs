/*
 * Builds a merged dance list from the serialized entries and the DanceDefinitions table.
 * Serialized entries come first, in their own order, each gaining the defined aliases for its
 * normalized folder key. Definitions whose key never appeared are appended after them with their
 * own aliases. Keys are compared after normalization in an ordinal set, so the first entry with a
 * given key wins.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ダンス一覧（Resources/Dances/DanceCatalog）。照合には DanceDefinitions のフォルダとエイリアスを合わせて使う。
/// </summary>
public class DanceCatalog : ScriptableObject
{
    [SerializeField] private List<DanceCatalogEntry> entries = new List<DanceCatalogEntry>();

    /// <summary>登録エントリに DanceDefinitions のエイリアスを足し、未登録の定義フォルダも加えた一覧。</summary>
    public IReadOnlyList<DanceCatalogEntry> GetResolvedEntries()
    {
        var resolved = new List<DanceCatalogEntry>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        if (entries != null)
        {
            foreach (DanceCatalogEntry entry in entries)
            {
                string key = DanceDefinitions.NormalizeFolderKey(entry?.folderId);
                // Entries whose normalized key is empty are skipped, as are later entries that
                // repeat a key already seen.
                if (key.Length == 0 || !seenKeys.Add(key))
                {
                    continue;
                }

                var aliases = new List<string>(entry.aliases ?? Array.Empty<string>());
                if (DanceDefinitions.TryGetAliases(key, out string[] defined))
                {
                    foreach (string alias in defined)
                    {
                        // The entry's own aliases keep their order, and a defined alias is added
                        // only if it is not already present, compared exactly. For example, own
                        // ["a"] plus defined ["a","b"] gives ["a","b"].
                        if (!aliases.Contains(alias))
                        {
                            aliases.Add(alias);
                        }
                    }
                }

                resolved.Add(new DanceCatalogEntry { folderId = entry.folderId.Trim(), aliases = aliases.ToArray() });
            }
        }

        foreach (DanceDefinitions.Entry definition in DanceDefinitions.Entries)
        {
            if (seenKeys.Add(DanceDefinitions.NormalizeFolderKey(definition.FolderKey)))
            {
                resolved.Add(new DanceCatalogEntry { folderId = definition.FolderKey, aliases = definition.Aliases });
            }
        }

        return resolved;
    }
}
