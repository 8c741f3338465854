/*
 * Turns a weather code into a short Japanese label from a fixed table, keeping any real forecast
 * text it is given and falling back to placeholder text when no label exists.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 気象庁の天気コードを短い日本語の表記に変換する
/// </summary>
public static class WeatherCodeLabels
{
    /// <summary>
    /// Keys are exact code strings, and several keys share the same label.
    /// </summary>
    static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
    {
        { "100", "晴れ" },
        { "101", "晴れ時々くもり" },
        { "102", "晴れ一時雨" },
        { "104", "晴れ一時雪" },
        { "110", "晴れのちくもり" },
        { "111", "晴れのちくもり" },
        { "112", "晴れのち雨" },
        { "115", "晴れのち雪" },
        { "200", "くもり" },
        { "201", "くもり時々晴れ" },
        { "202", "くもり一時雨" },
        { "203", "くもり時々雨" },
        { "204", "くもり一時雪" },
        { "206", "くもり一時雨か雪" },
        { "210", "くもりのち晴れ" },
        { "211", "くもりのち晴れ" },
        { "212", "くもりのち雨" },
        { "213", "くもりのち雨" },
        { "214", "くもりのち雨" },
        { "218", "くもりのち雪" },
        { "300", "雨" },
        { "301", "雨時々晴れ" },
        { "302", "雨時々止む" },
        { "303", "雨時々雪" },
        { "308", "雨で暴風を伴う" },
        { "311", "雨のち晴れ" },
        { "313", "雨のちくもり" },
        { "314", "雨のち雪" },
        { "400", "雪" },
        { "401", "雪時々晴れ" },
        { "402", "雪時々止む" },
        { "403", "雪時々雨" },
        { "411", "雪のち晴れ" },
        { "413", "雪のちくもり" },
        { "414", "雪のち雨" },
    };

    /// <summary>
    /// 予報の文章があればそれを優先し、無ければコードから表記を引く
    /// </summary>
    public static string ToShortJa(string weatherCode, string fallbackText = null)
    {
        // Text that begins with the '天気コード' placeholder is treated as absent, so a code lookup can
        // replace it.
        if (!string.IsNullOrEmpty(fallbackText) && !fallbackText.StartsWith("天気コード", StringComparison.Ordinal))
        {
            return fallbackText;
        }

        if (string.IsNullOrEmpty(weatherCode))
        {
            // With no code, a placeholder is returned as it is, and missing text gives '不明'.
            return !string.IsNullOrEmpty(fallbackText) ? fallbackText : "不明";
        }

        if (Labels.TryGetValue(weatherCode.Trim(), out var label))
        {
            return label;
        }

        // 先頭3桁で再検索
        var shortCode = weatherCode.Trim();
        // Codes longer than three characters are cut to their first three, so a four-character
        // code whose first three characters are a key gets that key's label.
        if (shortCode.Length > 3)
        {
            shortCode = shortCode.Substring(0, 3);
        }

        if (Labels.TryGetValue(shortCode, out label))
        {
            return label;
        }

        if (!string.IsNullOrEmpty(fallbackText))
        {
            return fallbackText;
        }

        return "天気コード" + weatherCode;
    }
}
