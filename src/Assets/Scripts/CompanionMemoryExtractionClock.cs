/*
 * Keeps one last-run UTC timestamp per normalized set ID so memory extraction can be held back
 * during a cooldown, and persists the map as JSON under Application.persistentDataPath. Record
 * stamps the current time and rewrites the file at once, and HasCompletedWithin compares that
 * stamp with the current UtcNow. Both paths load the file lazily on first use, and both normalize
 * the ID the same way, so a stamp written under one spelling is found under another that
 * normalizes to it. Read and write failures are only logged and never thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// 記憶抽出のクールタイム用に、セット ID ごとの最終実行時刻（UTC）を保存する。
/// </summary>
public static class CompanionMemoryExtractionClock
{
    private const string FileName = "memory_extraction_clock.json";
    /// <summary>
    /// Keys are normalized set IDs compared case-insensitively, and values are DateTime.Ticks in
    /// UTC.
    /// </summary>
    private static Dictionary<string, long> _ticksBySetId;
    /// <summary>
    /// Set once loading has been attempted, so a missing or unreadable file is not read again for
    /// the rest of the process.
    /// </summary>
    private static bool _loaded;

    public static bool HasCompletedWithin(string setId, float seconds)
    {
        // クールタイム計測は記憶抽出を開始した壁時計。システム時刻の UtcNow を参照してよい。
        if (seconds <= 0f)
        {
            // A zero or negative cooldown counts as already expired, and the file is not even
            // loaded.
            return false;
        }

        EnsureLoaded();
        if (!TryGetTicks(setId, out long ticks) || ticks <= 0)
        {
            return false;
        }

        // Example with seconds = 600: stamped at 10:00 UTC and checked at 10:05, 300 < 600 gives
        // true; at 10:10, 600 is not < 600 and gives false. A stamp in the future yields a
        // negative span, which also reads as within the cooldown.
        DateTime last = new DateTime(ticks, DateTimeKind.Utc);
        return (DateTime.UtcNow - last).TotalSeconds < seconds;
    }

    /// <summary>記憶更新を実行した（または開始した）直後に、クールタイム用の時刻を記録する。</summary>
    public static void Record(string setId)
    {
        // 記憶更新の開始・完了時刻を記録する基準。壁時計の UtcNow を参照してよい。
        string normalized = NormalizeSetId(setId);
        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }

        EnsureLoaded();
        // Overwrites any earlier stamp for the same ID, so only the latest run is kept.
        _ticksBySetId[normalized] = DateTime.UtcNow.Ticks;
        Save();
    }

    private static bool TryGetTicks(string setId, out long utcTicks)
    {
        utcTicks = 0;
        string normalized = NormalizeSetId(setId);
        if (string.IsNullOrEmpty(normalized))
        {
            return false;
        }

        return _ticksBySetId.TryGetValue(normalized, out utcTicks);
    }

    private static string NormalizeSetId(string setId)
    {
        if (string.IsNullOrWhiteSpace(setId))
        {
            return string.Empty;
        }

        return CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId.Trim());
    }

    private static void EnsureLoaded()
    {
        if (_loaded && _ticksBySetId != null)
        {
            return;
        }

        // Marked as loaded before the read, so a read that throws leaves an empty or partly filled
        // map and is not retried.
        _loaded = true;
        _ticksBySetId = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        string path = GetFilePath();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            Data data = JsonUtility.FromJson<Data>(File.ReadAllText(path));
            if (data?.entries == null)
            {
                return;
            }

            for (int i = 0; i < data.entries.Length; i++)
            {
                Entry entry = data.entries[i];
                // Entries with a blank ID or a non-positive tick count are dropped. When two IDs
                // normalize to the same key, the later entry wins.
                if (entry == null || string.IsNullOrWhiteSpace(entry.setId) || entry.utcTicks <= 0)
                {
                    continue;
                }

                _ticksBySetId[NormalizeSetId(entry.setId)] = entry.utcTicks;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"CompanionMemoryExtractionClock: 読み込みに失敗しました: {e.Message}");
        }
    }

    private static void Save()
    {
        var entries = new List<Entry>(_ticksBySetId.Count);
        foreach (var kv in _ticksBySetId)
        {
            // Skips the same invalid cases that loading skips, so the file holds only usable
            // stamps.
            if (string.IsNullOrEmpty(kv.Key) || kv.Value <= 0)
            {
                continue;
            }

            entries.Add(new Entry { setId = kv.Key, utcTicks = kv.Value });
        }

        try
        {
            Data data = new Data { entries = entries.ToArray() };
            // Rewrites the whole file on every Record. If the write fails, the in-memory stamp
            // stays valid until the process ends.
            File.WriteAllText(GetFilePath(), JsonUtility.ToJson(data, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning($"CompanionMemoryExtractionClock: 保存に失敗しました: {e.Message}");
        }
    }

    private static string GetFilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }

    [Serializable]
    private class Entry
    {
        public string setId;
        public long utcTicks;
    }

    [Serializable]
    private class Data
    {
        public Entry[] entries;
    }
}
