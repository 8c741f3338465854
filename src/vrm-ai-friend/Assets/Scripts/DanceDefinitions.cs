/*
 * Holds the fixed list of dance folder keys with their spoken aliases, and at type initialization
 * derives two lookups from it: aliases by folder key, and a flat phrase-to-folder list sorted
 * longest phrase first. DanceNameMatcher uses NormalizeFolderKey to compare folder ids and uses
 * the phrase list to rewrite input text into folder keys before it scores anything.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Resources/Dances の有効フォルダと呼び方エイリアス（正本・ビルドに必ず含まれる）。
/// </summary>
public static class DanceDefinitions
{
    public readonly struct Entry
    {
        public readonly string FolderKey;
        public readonly string[] Aliases;

        /// <summary>
        /// Null arguments become an empty key or an empty alias array, so later code can iterate
        /// without null checks.
        /// </summary>
        public Entry(string folderKey, params string[] aliases)
        {
            FolderKey = folderKey ?? string.Empty;
            Aliases = aliases ?? Array.Empty<string>();
        }
    }

    /// <summary>
    /// TryGetAliases compares keys ordinally, so folder keys here are written as NormalizeFolderKey
    /// would produce them, and callers need to normalize before looking up.
    /// </summary>
    public static readonly Entry[] Entries =
    {
        new("chouzetsukawaii", "超絶かわいい", "超絶", "cute", "kawaii"),
        new("konkonkonkonkon", "コンコン", "こんこん", "コンコンダンス", "konkon"),
        new(
            "carameldansen",
            "キャラメルダンス", "キャラメル", "きゃらめるだんす", "きゃらめる", "caramel", "caramelldansen", "carameldansen"),
        new(
            "umaumaparapara",
            "ウマウマパラパラ", "うまうまぱらぱら", "umauma_parapara", "ウマウマ", "うまうま", "umauma", "パラパラ", "ぱらぱら"),
    };

    /// <summary>
    /// These initializers read Entries, so they must stay declared after it; static fields
    /// initialize in textual order.
    /// </summary>
    private static readonly Dictionary<string, string[]> AliasesByFolderKey = BuildAliasLookup();
    private static readonly (string Phrase, string FolderId)[] PhraseReplacements = BuildPhraseReplacements();

    public static string NormalizeFolderKey(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return string.Empty;
        }

        // Example: " Uma_Para " → "umapara".
        return folderId.Trim().ToLowerInvariant().Replace("_", string.Empty);
    }

    public static bool TryGetAliases(string folderKey, out string[] aliases)
    {
        if (string.IsNullOrEmpty(folderKey))
        {
            aliases = null;
            return false;
        }

        return AliasesByFolderKey.TryGetValue(folderKey, out aliases);
    }

    public static IReadOnlyList<(string Phrase, string FolderId)> GetPhraseReplacements()
    {
        return PhraseReplacements;
    }

    private static Dictionary<string, string[]> BuildAliasLookup()
    {
        Dictionary<string, string[]> lookup = new(StringComparer.Ordinal);
        foreach (Entry entry in Entries)
        {
            if (!string.IsNullOrEmpty(entry.FolderKey))
            {
                // If a folder key appeared twice, the later entry's aliases would replace the
                // earlier ones.
                lookup[entry.FolderKey] = entry.Aliases ?? Array.Empty<string>();
            }
        }

        return lookup;
    }

    private static (string Phrase, string FolderId)[] BuildPhraseReplacements()
    {
        List<(string Phrase, string FolderId)> items = new();
        foreach (Entry entry in Entries)
        {
            if (string.IsNullOrEmpty(entry.FolderKey) || entry.Aliases == null)
            {
                continue;
            }

            foreach (string alias in entry.Aliases)
            {
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    items.Add((alias.Trim(), entry.FolderKey));
                }
            }
        }

        // Longest phrases come first, so a long alias is replaced whole before any shorter alias
        // it contains can replace only part of it. Equal lengths keep no fixed order, because
        // List.Sort is not stable.
        items.Sort((left, right) => right.Phrase.Length.CompareTo(left.Phrase.Length));
        return items.ToArray();
    }
}
