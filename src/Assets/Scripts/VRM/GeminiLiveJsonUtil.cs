/*
 * Builds and reads JSON text by plain string scanning, without a parser or object model.
 * EscapeJsonString prepares a value for insertion between quotes. The three extractors share
 * FindValueStart, which finds the first quoted key in the text that is followed by a colon and
 * returns where its value begins. Nesting is not tracked, so a matching key inside a nested object
 * is returned if it comes first.
 */
using System;
using System.Globalization;
using System.Text;

/// <summary>
/// Gemini Live の JSON を組み立て・読み取りするための小さな文字列処理。
/// キーは最初に「"key":」として現れた位置の値を読む。
/// </summary>
public static class GeminiLiveJsonUtil
{
    /// <summary>JSON 文字列リテラルの中身としてエスケープする（前後の引用符は付けない）。</summary>
    public static string EscapeJsonString(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Sixteen extra characters leave room for a few escapes before the builder has to grow.
        var sb = new StringBuilder(value.Length + 16);
        foreach (var c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20)
                        sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else
                        sb.Append(c);
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>文字列値（エスケープ解除済み）。無い・文字列でない場合は null。</summary>
    public static string TryExtractJsonStringField(string json, string key)
    {
        var i = FindValueStart(json, key);
        // A value that is not a string, such as 5 or null, gives null.
        if (i < 0 || json[i] != '"')
        {
            return null;
        }

        var sb = new StringBuilder();
        for (i++; i < json.Length; i++)
        {
            var c = json[i];
            if (c == '"')
                return sb.ToString();
            if (c != '\\')
            {
                sb.Append(c);
                continue;
            }

            // A backslash as the last character means the string never closes, so the loop ends
            // and null is returned.
            if (++i >= json.Length)
                break;
            switch (json[i])
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u':
                    if (i + 4 < json.Length
                        && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                    {
                        sb.Append((char)code);
                        i += 4;
                    }
                    break;
                // Any other escaped character is kept as is, which turns an escaped quote into a
                // quote and a doubled backslash into one backslash.
                default: sb.Append(json[i]); break;
            }
        }

        return null;
    }

    /// <summary>数値リテラルをそのままの文字列で返す。無い・数値でない場合は null。</summary>
    public static string TryExtractJsonNumberField(string json, string key)
    {
        var start = FindValueStart(json, key);
        if (start < 0)
        {
            return null;
        }

        var end = start;
        // Takes the longest run of sign, digit, dot and exponent characters, so "n": -1.5e3} gives
        // -1.5e3. A string value gives an empty run, which fails the parse check and returns null.
        while (end < json.Length && "+-0123456789.eE".IndexOf(json[end]) >= 0)
            end++;
        var literal = json.Substring(start, end - start);
        return double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? literal : null;
    }

    /// <summary>真偽値を "true" / "false" で返す。無い・真偽値でない場合は null。</summary>
    public static string TryExtractJsonBoolField(string json, string key)
    {
        var start = FindValueStart(json, key);
        if (start < 0)
            return null;
        // Only the four or five characters at the start of the value are compared.
        if (string.CompareOrdinal(json, start, "true", 0, 4) == 0)
            return "true";
        if (string.CompareOrdinal(json, start, "false", 0, 5) == 0)
            return "false";
        return null;
    }

    private static int FindValueStart(string json, string key)
    {
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
        {
            return -1;
        }

        var quoted = "\"" + key + "\"";
        var from = 0;
        while (true)
        {
            // Ordinal search for the quoted key. When a hit is not followed by a colon, as when
            // the key text appears as a value, the search restarts one character later. For
            // example, in {"a":"key","key":1} the second hit is used.
            var index = json.IndexOf(quoted, from, StringComparison.Ordinal);
            if (index < 0)
                return -1;
            var i = SkipWhitespace(json, index + quoted.Length);
            if (i < json.Length && json[i] == ':')
            {
                i = SkipWhitespace(json, i + 1);
                // A colon at the very end of the text gives -1.
                return i < json.Length ? i : -1;
            }

            from = index + 1;
        }
    }

    private static int SkipWhitespace(string json, int i)
    {
        while (i < json.Length && char.IsWhiteSpace(json[i]))
            i++;
        return i;
    }
}
