/*
 * Resolves a WeatherDaySpec to a calendar date in Japan time, and parses user words or date
 * strings into a WeatherDaySpec. The Japan date is UTC plus a fixed nine-hour offset, with no
 * daylight saving.
 */
using System;
using System.Globalization;

/// <summary>
/// 日本時間での対象日を求める
/// </summary>
public static class WeatherDateResolver
{
    static readonly TimeSpan JapanOffset = TimeSpan.FromHours(9d);

    public static DateTime GetTodayJst(DateTime? nowUtc = null)
    {
        // ToUniversalTime treats an Unspecified input as local time and leaves Utc input
        // unchanged. Example: 15:00 UTC plus nine hours is 00:00 of the next day, so the result is
        // the following date.
        var utc = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        return utc.Add(JapanOffset).Date;
    }

    public static DateTime ResolveTargetDateJst(WeatherDaySpec daySpec, DateTime? nowUtc = null)
    {
        var today = GetTodayJst(nowUtc);

        switch (daySpec.Kind)
        {
            case WeatherDayKind.Today:
                return today;

            case WeatherDayKind.Tomorrow:
                return today.AddDays(1d);

            case WeatherDayKind.DayAfterTomorrow:
                return today.AddDays(2d);

            case WeatherDayKind.Yesterday:
                return today.AddDays(-1d);

            // Week, like any unknown kind, resolves to today.
            case WeatherDayKind.Week:
                return today;

            case WeatherDayKind.AbsoluteDate:
                return daySpec.AbsoluteDateJst.Date;

            default:
                return today;
        }
    }

    /// <summary>
    /// 「2024-05-01」「5/1」「5月1日」などの日付を読み取る
    /// 年が無い場合は今年とする
    /// </summary>
    public static bool TryParseAbsoluteDate(string raw, out WeatherDaySpec daySpec)
    {
        daySpec = default;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var formats = new[] { "yyyy-MM-dd", "yyyy/M/d", "yyyy/MM/dd", "M/d", "M月d日" };
        // Parsing is exact against the listed patterns in the invariant culture, so extra words or
        // a time of day make it fail.
        if (!DateTime.TryParseExact(raw.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return false;
        }

        var today = GetTodayJst();
        // A parsed year below 1000 is replaced by the current Japan-time year, keeping the month
        // and day.
        if (date.Year < 1000)
        {
            date = new DateTime(today.Year, date.Month, date.Day);
        }

        daySpec = WeatherDaySpec.AbsoluteDate(date);
        return true;
    }

    /// <summary>
    /// 「今日」「明日」「週間」などの言葉を読み取る
    /// 該当しなければ日付として読み取る
    /// </summary>
    public static bool TryParseDayKeyword(string raw, out WeatherDaySpec daySpec)
    {
        daySpec = default;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Trimming and ToLowerInvariant make the English keywords case-insensitive, while the
        // Japanese ones must match exactly.
        switch (raw.Trim().ToLowerInvariant())
        {
            case "today":
            case "今日":
            case "きょう":
                daySpec = WeatherDaySpec.Today();
                return true;

            case "tomorrow":
            case "明日":
            case "あした":
            case "あす":
                daySpec = WeatherDaySpec.Tomorrow();
                return true;

            case "day_after_tomorrow":
            case "明後日":
            case "あさって":
                daySpec = WeatherDaySpec.DayAfterTomorrow();
                return true;

            case "yesterday":
            case "昨日":
            case "きのう":
                daySpec = WeatherDaySpec.Yesterday();
                return true;

            case "week":
            case "weekly":
            case "今週":
            case "一週間":
            case "1週間":
            case "１週間":
            case "週間":
                daySpec = WeatherDaySpec.Week();
                return true;

            default:
                // Anything else, including an unknown word, goes to TryParseAbsoluteDate and fails
                // there if it is not a date.
                return TryParseAbsoluteDate(raw, out daySpec);
        }
    }
}
