/*
 * Converts timer instants to Japan time for display, falling back to a fixed +9 hours offset when
 * no Japan zone is found. It also turns those instants into spoken Japanese clock phrases and into
 * alarm list summaries.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>タイマー発火時刻の日本時間表示（設定は UTC、表示は JST）。</summary>
public static class TimerJapanTime
{
    public static DateTimeOffset ToJapan(DateTimeOffset utcOrAny)
    {
        // Any offset is normalised to UTC first, so the result is the same instant expressed in
        // Japan time.
        DateTimeOffset utc = utcOrAny.ToUniversalTime();
        if (TryFindJapanTimeZone(out TimeZoneInfo zone))
        {
            return TimeZoneInfo.ConvertTime(utc, zone);
        }

        return utc.ToOffset(TimeSpan.FromHours(9));
    }

    /// <summary>発火時刻の読み上げ・一覧用（例: 午後5時45分、明日の午後5時45分）。</summary>
    public static string FormatClockJa(DateTimeOffset fireAtUtc)
    {
        DateTimeOffset jst = ToJapan(fireAtUtc);
        DateTimeOffset nowJst = ToJapan(DateTimeOffset.UtcNow);

        // Uses a 12-hour form: hour 0 shows as 午前12時 and hour 12 as 午後12時. Minutes are not
        // zero-padded, so 17:05 reads 午後5時5分.
        string half = jst.Hour < 12 ? "午前" : "午後";
        int h12 = jst.Hour % 12;
        if (h12 == 0)
        {
            h12 = 12;
        }

        string body = $"{half}{h12}時{jst.Minute}分";
        // Dates are compared in Japan time. Today gets no prefix and tomorrow gets 明日の. Any other
        // day, past or later, gets a month and day prefix without the year.
        if (jst.Date == nowJst.Date)
        {
            return body;
        }

        if (jst.Date == nowJst.Date.AddDays(1))
        {
            return $"明日の{body}";
        }

        return $"{jst.Month}月{jst.Day}日{body}";
    }

    public static string BuildListSummaryJa(IReadOnlyList<OneShotTimerService.TimerSnapshot> timers)
    {
        if (timers == null || timers.Count == 0)
        {
            return "設定中のアラームはありません。";
        }

        // A single timer gets a singular sentence. More timers are counted, then listed in order
        // and joined by the Japanese comma.
        if (timers.Count == 1)
        {
            return $"{FormatClockJa(timers[0].FireAtUtc)}のアラームが1つあります。";
        }

        var sb = new StringBuilder();
        sb.Append($"アラームが{timers.Count}つあります。");
        for (int i = 0; i < timers.Count; i++)
        {
            if (i > 0)
            {
                sb.Append("、");
            }

            sb.Append(FormatClockJa(timers[i].FireAtUtc));
        }

        sb.Append("です。");
        return sb.ToString();
    }

    /// <summary>
    /// Tries the IANA id, then the Windows id; returns false with null when neither exists, and
    /// ToJapan then uses the fixed offset.
    /// </summary>
    public static bool TryFindJapanTimeZone(out TimeZoneInfo timeZone)
    {
        string[] ids = { "Asia/Tokyo", "Tokyo Standard Time" };
        for (int i = 0; i < ids.Length; i++)
        {
            try
            {
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(ids[i]);
                return true;
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }
        }

        timeZone = null;
        return false;
    }
}
