/*
 * Serializable shapes for stored memory (profile pairs plus dated fact strings) and for the update
 * the extractor's prompt asks the model to return, with the same userName, profile and facts
 * fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MemoryData
{
    public List<MemoryProfileEntry> profile = new List<MemoryProfileEntry>();
    public List<string> facts = new List<string>();

    /// <summary>
    /// Builds a new profile list and a new facts list. It drops null entries and blank keys, turns
    /// a null value into an empty string and trims facts, but copies keys untrimmed.
    /// </summary>
    public MemoryData Clone()
    {
        MemoryData clone = new MemoryData();

        if (profile != null)
        {
            foreach (MemoryProfileEntry item in profile)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.key)) continue;
                clone.profile.Add(new MemoryProfileEntry
                {
                    key = item.key,
                    value = item.value ?? string.Empty
                });
            }
        }

        if (facts != null)
        {
            foreach (string fact in facts)
            {
                if (string.IsNullOrWhiteSpace(fact)) continue;
                clone.facts.Add(fact.Trim());
            }
        }

        return clone;
    }

    public Dictionary<string, string> ToProfileDictionary()
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (profile == null) return dict;

        foreach (MemoryProfileEntry item in profile)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.key)) continue;
            // Keys are trimmed and compared case-insensitively, so "Name" followed by "name "
            // leaves one entry, still keyed "Name", holding the later value.
            dict[item.key.Trim()] = item.value?.Trim() ?? string.Empty;
        }
        return dict;
    }
}

[Serializable]
public class MemoryProfileEntry
{
    public string key;
    public string value;
}

[Serializable]
public class MemoryUpdatePayload
{
    public string userName;
    public List<MemoryProfileEntry> profile;
    public List<string> facts;
}
