/*
 * Models the outcome of an HTTP request, and turns an area-hierarchy JSON document into a
 * four-level lookup that maps a free-text place name to area codes. TryParse runs the JSON through
 * a hand-written scanner that fills one dictionary per level, keyed by area code. Each node links
 * upward through Parent and downward through Children. Resolve normalizes the query and tries
 * exact name matches level by level, then partial matches, and turns the first unique hit into
 * codes by walking Parent links up to the office. The dictionaries are written only while parsing
 * and are only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Immutable result of an HTTP request: a success carries a body and no error, a failure carries an
/// error and no body, and both keep the status code.
/// </summary>
public readonly struct WeatherHttpResponse
{
    public bool Ok { get; }
    public long StatusCode { get; }
    public string Body { get; }
    public string Error { get; }

    public WeatherHttpResponse(bool ok, long statusCode, string body, string error)
    {
        Ok = ok;
        StatusCode = statusCode;
        Body = body;
        Error = error;
    }

    /// <summary>
    /// A null body becomes an empty string, so callers that get a success can read Body without a
    /// null check.
    /// </summary>
    public static WeatherHttpResponse Success(long statusCode, string body) =>
        new WeatherHttpResponse(true, statusCode, body ?? string.Empty, null);

    /// <summary>
    /// Body is null on failure, and a null error text is replaced by a fixed message, so Error is
    /// never null from this factory.
    /// </summary>
    public static WeatherHttpResponse Failure(long statusCode, string error) =>
        new WeatherHttpResponse(false, statusCode, null, error ?? "request failed");
}

/// <summary>
/// Instances are created only through TryParse, and only the private loader writes to the
/// dictionaries.
/// </summary>
public sealed class JmaAreaCatalog
{
    /// <summary>
    /// Each level is keyed by area code. The From methods walk class20 → class15 → class10 → office
    /// through Parent codes, so a missing link at any level makes resolution fail.
    /// </summary>
    private readonly Dictionary<string, AreaNode> _offices = new Dictionary<string, AreaNode>();
    private readonly Dictionary<string, AreaNode> _class10s = new Dictionary<string, AreaNode>();
    private readonly Dictionary<string, AreaNode> _class15s = new Dictionary<string, AreaNode>();
    private readonly Dictionary<string, AreaNode> _class20s = new Dictionary<string, AreaNode>();

    /// <summary>
    /// Parent is the code of the node one level up and Children holds codes one level down.
    /// Children is an empty array, not null, when the field is absent.
    /// </summary>
    private struct AreaNode
    {
        public string Code;
        public string Name;
        public string Parent;
        public string[] Children;
    }

    /// <summary>
    /// Null, empty or whitespace text fails before any scanning. On any failure catalog comes back
    /// null and error holds a reason.
    /// </summary>
    public static bool TryParse(string areaJson, out JmaAreaCatalog catalog, out string error)
    {
        catalog = null;
        error = null;
        if (string.IsNullOrWhiteSpace(areaJson))
        {
            error = "area json empty";
            return false;
        }

        catalog = new JmaAreaCatalog();
        if (!catalog.LoadFromJson(areaJson, out error))
        {
            catalog = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Offices and class10s must both yield entries, while class15s and class20s may be empty. Any
    /// exception during scanning becomes a false result carrying its message.
    /// </summary>
    private bool LoadFromJson(string json, out string error)
    {
        error = null;
        try
        {
            // Each section is searched for independently across the whole text, so the order of
            // sections in the JSON does not matter.
            ParseSection(json, "offices", _offices);
            ParseSection(json, "class10s", _class10s);
            ParseSection(json, "class15s", _class15s);
            ParseSection(json, "class20s", _class20s);
            if (_offices.Count == 0 || _class10s.Count == 0)
            {
                error = "area sections missing";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Finds the first occurrence of the quoted section name anywhere in the text and reads its
    /// object as code → node pairs. Parsing stops quietly at the first member that is not "key":
    /// {object} and keeps what was read so far. A repeated code overwrites the earlier node.
    /// </summary>
    private static void ParseSection(string json, string sectionName, Dictionary<string, AreaNode> dest)
    {
        dest.Clear();
        string marker = "\"" + sectionName + "\"";
        int start = json.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0)
        {
            return;
        }

        // The first '{' after the section name is taken as the start of the section object.
        int objStart = json.IndexOf('{', start + marker.Length);
        if (objStart < 0)
        {
            return;
        }

        // Find matching close brace for this section object.
        int depth = 0;
        bool inStr = false;
        bool esc = false;
        int end = objStart;
        // Braces inside string literals are ignored, and an escaped quote does not end the string.
        // If the braces never balance, end runs to the end of the text and the whole remainder is
        // used.
        for (; end < json.Length; end++)
        {
            char ch = json[end];
            if (inStr)
            {
                if (esc)
                {
                    esc = false;
                }
                else if (ch == '\\')
                {
                    esc = true;
                }
                else if (ch == '"')
                {
                    inStr = false;
                }
                continue;
            }
            if (ch == '"')
            {
                inStr = true;
                continue;
            }
            if (ch == '{')
            {
                depth++;
            }
            else if (ch == '}')
            {
                depth--;
                if (depth == 0)
                {
                    end++;
                    break;
                }
            }
        }

        string inner = json.Substring(objStart, end - objStart);
        // Starts at 1 to step past the section's own opening brace.
        int i = 1;
        while (i < inner.Length)
        {
            SkipWs(inner, ref i);
            if (i >= inner.Length || inner[i] == '}')
            {
                break;
            }
            if (inner[i] != '"')
            {
                break;
            }
            string code = ReadString(inner, ref i);
            SkipWs(inner, ref i);
            if (i >= inner.Length || inner[i] != ':')
            {
                break;
            }
            i++;
            SkipWs(inner, ref i);
            if (i >= inner.Length || inner[i] != '{')
            {
                break;
            }
            // Repeats the brace-depth scan, now for one member's object, so that nested objects
            // stay inside nodeJson.
            int nodeStart = i;
            int nodeDepth = 0;
            bool nodeStr = false;
            bool nodeEsc = false;
            for (; i < inner.Length; i++)
            {
                char ch = inner[i];
                if (nodeStr)
                {
                    if (nodeEsc)
                    {
                        nodeEsc = false;
                    }
                    else if (ch == '\\')
                    {
                        nodeEsc = true;
                    }
                    else if (ch == '"')
                    {
                        nodeStr = false;
                    }
                    continue;
                }
                if (ch == '"')
                {
                    nodeStr = true;
                    continue;
                }
                if (ch == '{')
                {
                    nodeDepth++;
                }
                else if (ch == '}')
                {
                    nodeDepth--;
                    if (nodeDepth == 0)
                    {
                        i++;
                        break;
                    }
                }
            }

            string nodeJson = inner.Substring(nodeStart, i - nodeStart);
            // A missing name becomes an empty string, a missing parent stays null, and missing
            // children become an empty array.
            AreaNode node = new AreaNode
            {
                Code = code,
                Name = ExtractStringField(nodeJson, "name") ?? string.Empty,
                Parent = ExtractStringField(nodeJson, "parent"),
                Children = ExtractStringArrayField(nodeJson, "children")
            };
            dest[code] = node;

            // A single comma between members is consumed; anything else is left for the key check
            // at the top of the loop.
            SkipWs(inner, ref i);
            if (i < inner.Length && inner[i] == ',')
            {
                i++;
            }
        }
    }

    private static void SkipWs(string s, ref int pos)
    {
        while (pos < s.Length && char.IsWhiteSpace(s[pos]))
        {
            pos++;
        }
    }

    /// <summary>
    /// Returns null unless pos is on a quote. Otherwise it reads up to the closing quote and leaves
    /// pos just after it. A backslash adds the next character as it stands, so \" yields a quote
    /// but \n yields the letter n.
    /// </summary>
    private static string ReadString(string s, ref int pos)
    {
        if (pos >= s.Length || s[pos] != '"')
        {
            return null;
        }
        pos++;
        StringBuilder sb = new StringBuilder();
        while (pos < s.Length)
        {
            char ch = s[pos++];
            if (ch == '\\' && pos < s.Length)
            {
                sb.Append(s[pos++]);
                continue;
            }
            if (ch == '"')
            {
                break;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Searches for the first occurrence of the quoted field name anywhere in the object text,
    /// nested objects included. It returns null unless a string value follows the colon.
    /// </summary>
    private static string ExtractStringField(string objJson, string field)
    {
        string marker = "\"" + field + "\"";
        int p = objJson.IndexOf(marker, StringComparison.Ordinal);
        if (p < 0)
        {
            return null;
        }
        int colon = objJson.IndexOf(':', p + marker.Length);
        if (colon < 0)
        {
            return null;
        }
        int pos = colon + 1;
        SkipWs(objJson, ref pos);
        if (pos >= objJson.Length || objJson[pos] != '"')
        {
            return null;
        }
        return ReadString(objJson, ref pos);
    }

    /// <summary>
    /// Collects string items after the field's '[' and stops at ']' or at the first item that is
    /// not a string, so a mixed array yields only its leading strings.
    /// </summary>
    private static string[] ExtractStringArrayField(string objJson, string field)
    {
        string marker = "\"" + field + "\"";
        int p = objJson.IndexOf(marker, StringComparison.Ordinal);
        if (p < 0)
        {
            return Array.Empty<string>();
        }
        int bracket = objJson.IndexOf('[', p + marker.Length);
        if (bracket < 0)
        {
            return Array.Empty<string>();
        }
        int pos = bracket + 1;
        List<string> list = new List<string>();
        while (pos < objJson.Length)
        {
            SkipWs(objJson, ref pos);
            if (pos < objJson.Length && objJson[pos] == ']')
            {
                break;
            }
            if (pos >= objJson.Length || objJson[pos] != '"')
            {
                break;
            }
            list.Add(ReadString(objJson, ref pos));
            SkipWs(objJson, ref pos);
            if (pos < objJson.Length && objJson[pos] == ',')
            {
                pos++;
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// The tiers run in a fixed order, and the first tier with exactly one hit wins. Several exact
    /// hits are not reported as ambiguous; they fall through to the next tier. A partial tier with
    /// several hits returns at once, so coarser levels are not tried after it.
    /// </summary>
    public WeatherAreaResolution Resolve(string regionQuery)
    {
        if (string.IsNullOrWhiteSpace(regionQuery))
        {
            return new WeatherAreaResolution { Ok = false, Error = WeatherErrorKind.InvalidArgument };
        }

        string query = NormalizeName(regionQuery);
        // The stem drops one administrative suffix, so "A市" becomes "A". It is tried only when the
        // full query finds nothing.
        string stem = StripAdminSuffix(query);

        // class20s（市町村細区）
        List<AreaNode> class20Hits = FindExact(_class20s, query);
        // Exact class20 matching uses the full query only, never the stem, and shows the catalog
        // name.
        if (class20Hits.Count == 1)
        {
            return FromClass20(class20Hits[0], class20Hits[0].Name);
        }

        // class15s
        List<AreaNode> class15Hits = FindExact(_class15s, query);
        if (class15Hits.Count == 0 && stem != query)
        {
            class15Hits = FindExact(_class15s, stem);
        }
        if (class15Hits.Count == 1)
        {
            // The label is the user's trimmed text rather than the catalog name.
            string display = PreferDisplayName(regionQuery, class15Hits[0].Name);
            return FromClass15(class15Hits[0], display);
        }

        // offices（都道府県）
        List<AreaNode> officeHits = FindExact(_offices, query);
        if (officeHits.Count == 0 && stem != query)
        {
            officeHits = FindExact(_offices, stem);
        }
        if (officeHits.Count == 1)
        {
            return FromOffice(officeHits[0]);
        }

        // 部分一致
        List<AreaNode> class20Partial = FindPartial(_class20s, query, stem);
        if (class20Partial.Count == 1)
        {
            return FromClass20(class20Partial[0], class20Partial[0].Name);
        }
        if (class20Partial.Count > 1)
        {
            // Several ward hits that share one class10 resolve to that class10. The result is
            // labelled with the first hit's class15 name and carries the first hit's class20 code.
            if (TryUnifyClass20(class20Partial, out AreaNode class10, out string unified))
            {
                return FromClass10(class10, unified, class20Partial[0].Code);
            }
            return Ambiguous(CollectNames(class20Partial));
        }

        List<AreaNode> c15Partial = FindPartial(_class15s, query, stem);
        if (c15Partial.Count == 1)
        {
            return FromClass15(c15Partial[0], PreferDisplayName(regionQuery, c15Partial[0].Name));
        }
        if (c15Partial.Count > 1)
        {
            return Ambiguous(CollectNames(c15Partial));
        }

        List<AreaNode> officePartial = FindPartial(_offices, query, stem);
        if (officePartial.Count == 1)
        {
            return FromOffice(officePartial[0]);
        }
        if (officePartial.Count > 1)
        {
            return Ambiguous(CollectNames(officePartial));
        }

        return new WeatherAreaResolution { Ok = false, Error = WeatherErrorKind.AreaNotFound };
    }

    /// <summary>
    /// Compares each normalized catalog name with the query, which the caller has already
    /// normalized, in a linear scan of the level.
    /// </summary>
    private static List<AreaNode> FindExact(Dictionary<string, AreaNode> map, string query)
    {
        List<AreaNode> hits = new List<AreaNode>();
        foreach (KeyValuePair<string, AreaNode> kv in map)
        {
            if (NormalizeName(kv.Value.Name) == query)
            {
                hits.Add(kv.Value);
            }
        }
        return hits;
    }

    /// <summary>
    /// A node matches when its name and the query contain each other in either direction, when its
    /// name contains the query stem, when both stems are equal, or when the query stem contains the
    /// node's stem. For example, query "A市" (stem "A") matches a node named "A区" through the stem
    /// "A".
    /// </summary>
    private static List<AreaNode> FindPartial(Dictionary<string, AreaNode> map, string query, string queryStem)
    {
        List<AreaNode> hits = new List<AreaNode>();
        foreach (KeyValuePair<string, AreaNode> kv in map)
        {
            string n = NormalizeName(kv.Value.Name);
            string stem = StripAdminSuffix(n);
            bool match =
                n.Contains(query) ||
                query.Contains(n) ||
                (!string.IsNullOrEmpty(queryStem) &&
                    (n.Contains(queryStem) || stem == queryStem ||
                     (!string.IsNullOrEmpty(stem) && queryStem.Contains(stem))));
            if (match)
            {
                hits.Add(kv.Value);
            }
        }
        return hits;
    }

    /// <summary>Several class20 (ward) lines under one class10 — pick a common parent chain and stop.</summary>
    private bool TryUnifyClass20(
        List<AreaNode> class20Hits,
        out AreaNode class10,
        out string displayName)
    {
        // Each hit must reach an existing class15 and class10 through Parent codes. Any broken
        // link, or a second distinct class10, makes this return false.
        class10 = default;
        displayName = null;
        string class10Code = null;
        string parentName = null;
        foreach (AreaNode ward in class20Hits)
        {
            if (!_class15s.TryGetValue(ward.Parent ?? string.Empty, out AreaNode sub))
            {
                return false;
            }
            if (!_class10s.TryGetValue(sub.Parent ?? string.Empty, out AreaNode mid))
            {
                return false;
            }
            if (class10Code == null)
            {
                class10Code = mid.Code;
                class10 = mid;
                parentName = sub.Name;
            }
            else if (class10Code != mid.Code)
            {
                return false;
            }
        }

        // The label comes from the first hit's class15.
        displayName = parentName ?? class10.Name;
        return class10Code != null;
    }

    /// <summary>
    /// Requires the full chain class20 → class15 → class10 → office. A missing parent is reported
    /// as Parse, a data error, rather than as AreaNotFound.
    /// </summary>
    private WeatherAreaResolution FromClass20(AreaNode class20, string displayName)
    {
        if (!_class15s.TryGetValue(class20.Parent ?? string.Empty, out AreaNode class15) ||
            !_class10s.TryGetValue(class15.Parent ?? string.Empty, out AreaNode class10) ||
            !_offices.TryGetValue(class10.Parent ?? string.Empty, out AreaNode office))
        {
            return new WeatherAreaResolution { Ok = false, Error = WeatherErrorKind.Parse };
        }
        return new WeatherAreaResolution
        {
            Ok = true,
            Error = WeatherErrorKind.None,
            ResolvedAreaName = displayName,
            OfficeCode = office.Code,
            OfficeName = office.Name,
            Class10Code = class10.Code,
            Class10Name = class10.Name,
            Class20Code = class20.Code
        };
    }

    /// <summary>
    /// Follows the same chain as FromClass20, starting at class15. The result carries no
    /// Class20Code.
    /// </summary>
    private WeatherAreaResolution FromClass15(AreaNode class15, string displayName)
    {
        if (!_class10s.TryGetValue(class15.Parent ?? string.Empty, out AreaNode class10) ||
            !_offices.TryGetValue(class10.Parent ?? string.Empty, out AreaNode office))
        {
            return new WeatherAreaResolution { Ok = false, Error = WeatherErrorKind.Parse };
        }
        return new WeatherAreaResolution
        {
            Ok = true,
            Error = WeatherErrorKind.None,
            ResolvedAreaName = displayName,
            OfficeCode = office.Code,
            OfficeName = office.Name,
            Class10Code = class10.Code,
            Class10Name = class10.Name
        };
    }

    /// <summary>
    /// Only the office link is checked here, because TryUnifyClass20 has already looked up the
    /// class10.
    /// </summary>
    private WeatherAreaResolution FromClass10(AreaNode class10, string displayName, string class20Code)
    {
        if (!_offices.TryGetValue(class10.Parent ?? string.Empty, out AreaNode office))
        {
            return new WeatherAreaResolution { Ok = false, Error = WeatherErrorKind.Parse };
        }
        return new WeatherAreaResolution
        {
            Ok = true,
            Error = WeatherErrorKind.None,
            ResolvedAreaName = displayName,
            OfficeCode = office.Code,
            OfficeName = office.Name,
            Class10Code = class10.Code,
            Class10Name = class10.Name,
            Class20Code = class20Code
        };
    }

    /// <summary>
    /// Uses the office's first child code as the class10, unless a child's class10 name contains
    /// "地方", in which case the first such child wins. For example, children [X, Y] where only Y's
    /// name contains it gives Y. No children, or an unknown code, yields Parse.
    /// </summary>
    private WeatherAreaResolution FromOffice(AreaNode office)
    {
        string class10Code = office.Children != null && office.Children.Length > 0
            ? office.Children[0]
            : null;
        if (office.Children != null)
        {
            foreach (string childCode in office.Children)
            {
                if (_class10s.TryGetValue(childCode, out AreaNode child) &&
                    child.Name != null && child.Name.Contains("地方"))
                {
                    class10Code = childCode;
                    break;
                }
            }
        }
        if (class10Code == null || !_class10s.TryGetValue(class10Code, out AreaNode class10))
        {
            return new WeatherAreaResolution { Ok = false, Error = WeatherErrorKind.Parse };
        }
        return new WeatherAreaResolution
        {
            Ok = true,
            Error = WeatherErrorKind.None,
            ResolvedAreaName = office.Name,
            OfficeCode = office.Code,
            OfficeName = office.Name,
            Class10Code = class10.Code,
            Class10Name = class10.Name
        };
    }

    /// <summary>
    /// The candidates are the catalog names of the hits, in dictionary enumeration order.
    /// </summary>
    private static WeatherAreaResolution Ambiguous(List<string> names)
    {
        return new WeatherAreaResolution
        {
            Ok = false,
            Error = WeatherErrorKind.AmbiguousArea,
            AmbiguousCandidates = names
        };
    }

    private static List<string> CollectNames(List<AreaNode> nodes)
    {
        List<string> names = new List<string>(nodes.Count);
        foreach (AreaNode n in nodes)
        {
            names.Add(n.Name);
        }
        return names;
    }

    /// <summary>
    /// Resolve rejects blank queries, so here the trimmed user text is what comes back. Spaces
    /// inside it are kept, unlike in NormalizeName.
    /// </summary>
    private static string PreferDisplayName(string query, string catalogName)
    {
        if (!string.IsNullOrWhiteSpace(query))
        {
            return query.Trim();
        }
        return catalogName;
    }

    /// <summary>
    /// Trims, then removes every ASCII space and ideographic space (U+3000), so "A 市" and "A市"
    /// compare equal. Null gives an empty string.
    /// </summary>
    public static string NormalizeName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }
        return name.Trim().Replace(" ", string.Empty).Replace("\u3000", string.Empty);
    }

    /// <summary>
    /// Removes at most one suffix: the first one in list order that matches. "特別区" is checked
    /// before "区", so it is removed whole. A name that is only a suffix, such as "市", is returned
    /// unchanged.
    /// </summary>
    public static string StripAdminSuffix(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        string[] suffixes = { "特別区", "市", "区", "町", "村", "都", "道", "府", "県" };
        foreach (string suffix in suffixes)
        {
            if (name.EndsWith(suffix, StringComparison.Ordinal) && name.Length > suffix.Length)
            {
                return name.Substring(0, name.Length - suffix.Length);
            }
        }
        return name;
    }
}
