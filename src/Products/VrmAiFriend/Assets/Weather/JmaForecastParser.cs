/*
 * Pulls one day's or several days' forecast out of a forecast JSON array by scanning the text
 * directly rather than building a document tree. Top-level array elements are cut out by bracket
 * matching: element 0 is read first and element 1 is the fallback. Inside an element, the
 * timeSeries objects are sliced out, and each area's string arrays (weathers, weatherCodes, pops,
 * temps, tempsMin, tempsMax) are lined up by index with that series' timeDefines. A value belongs
 * to the target day when its timeDefine's calendar date, in its own offset, equals it.
 * TryExtractWeeklyForecast first gathers the dates, then runs TryExtractDailyForecast once per
 * date over the whole JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// 気象庁の予報JSONから指定日の天気を取り出すクラス
/// JSONライブラリは使わず、文字列を走査して必要な項目だけを読み取る
/// </summary>
public static class JmaForecastParser
{
    /// <summary>
    /// 指定日の天気・降水確率・気温を取り出す
    /// 短期予報で見つからなければ週間予報から探す
    /// </summary>
    public static bool TryExtractDailyForecast(string forecastJson, string class10Code, string officeCode, DateTime targetDateJst, out WeatherForecastResult partial, out string error)
    {
        partial = null;
        error = null;

        if (string.IsNullOrWhiteSpace(forecastJson))
        {
            error = "forecast json empty";
            return false;
        }

        // Only '{...}' objects directly inside the first '[' become elements, and an empty array
        // is treated as a parse failure, so elements[0] below is always present.
        if (!TrySplitTopLevelArray(forecastJson, out var elements) || elements.Count == 0)
        {
            error = "forecast array parse failed";
            return false;
        }

        // 1つ目の要素は短期予報
        if (TryExtractFromForecastElement(elements[0], class10Code, officeCode, targetDateJst, true,
                out var reportDatetime, out var weatherText, out var weatherCode,
                out var popPercent, out var tempMin, out var tempMax, out var foundWeather)
            && foundWeather)
        {
            // A hit in element 0 returns at once, so element 1 is never consulted when element 0
            // has weather for the date, even if element 0 lacks pops or temperatures for it.
            partial = BuildPartial(reportDatetime, weatherText, weatherCode, popPercent, tempMin, tempMax);
            return true;
        }

        // 2つ目の要素は週間予報
        if (elements.Count > 1
            && TryExtractFromForecastElement(elements[1], class10Code, officeCode, targetDateJst, false,
                out var weeklyReportDatetime, out weatherText, out weatherCode,
                out popPercent, out tempMin, out tempMax, out foundWeather)
            && foundWeather)
        {
            // Element 1 is searched without class10 preference, so it matches officeCode first and
            // then its first area. Its reportDatetime wins, falling back to the one read from
            // element 0 during the failed first attempt.
            partial = BuildPartial(weeklyReportDatetime ?? reportDatetime, weatherText, weatherCode, popPercent, tempMin, tempMax);
            return true;
        }

        // Reached when, in both elements, no timeDefine of a weather series falls on the target
        // date or the matched index has no weather entry.
        error = "date out of range or area missing";
        return false;
    }

    /// <summary>
    /// 予報に含まれる日付ごとに天気を取り出す
    /// </summary>
    public static bool TryExtractWeeklyForecast(string forecastJson, string class10Code, string officeCode, out List<WeatherForecastResult> days, out DateTimeOffset? reportDatetime, out string error)
    {
        days = new List<WeatherForecastResult>();
        reportDatetime = null;
        error = null;

        if (string.IsNullOrWhiteSpace(forecastJson))
        {
            error = "forecast json empty";
            return false;
        }

        if (!TrySplitTopLevelArray(forecastJson, out var elements) || elements.Count == 0)
        {
            error = "forecast array parse failed";
            return false;
        }

        // 週間予報があればそちらの日付を優先する
        var primaryElement = elements.Count > 1 ? elements[1] : elements[0];
        // Dates come from element 1 when it exists; if that yields none, element 0 is tried, and
        // its reportDatetime is used only when element 1 had none.
        if (!TryCollectDatesFromElement(primaryElement, out var dates, out reportDatetime) || dates.Count == 0)
        {
            // With a single element, primaryElement already was element 0, so no second attempt is
            // made.
            if (elements.Count > 1 && TryCollectDatesFromElement(elements[0], out dates, out var fallbackReportDatetime))
            {
                if (!reportDatetime.HasValue)
                {
                    reportDatetime = fallbackReportDatetime;
                }
            }
        }

        if (dates == null || dates.Count == 0)
        {
            error = "no dates in forecast";
            return false;
        }

        foreach (var date in dates)
        {
            // Each date re-parses the whole JSON, so a date that element 0 also covers takes its
            // weather, pops and temperatures from element 0. Dates without weather are skipped
            // instead of failing the call, and the per-day error is discarded.
            if (TryExtractDailyForecast(forecastJson, class10Code, officeCode, date, out var day, out _))
            {
                // BuildPartial does not set DateJst, so it is filled here from the loop date.
                day.DateJst = date.Date;
                if (!string.IsNullOrEmpty(day.WeatherCode))
                {
                    // The text changes only when it was the '天気コード' placeholder; real forecast
                    // text passes through ToShortJa unchanged.
                    day.WeatherText = WeatherCodeLabels.ToShortJa(day.WeatherCode, day.WeatherText);
                }
                days.Add(day);
            }
        }

        // A non-empty date list can still end here when no date yields weather in either element.
        if (days.Count == 0)
        {
            error = "no daily forecasts extracted";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads the element's reportDatetime and the distinct calendar dates of the first timeSeries
    /// entry that has timeDefines and a weathers or weatherCodes key; returns false when that gives
    /// no dates.
    /// </summary>
    static bool TryCollectDatesFromElement(string elementJson, out List<DateTime> dates, out DateTimeOffset? reportDatetime)
    {
        dates = new List<DateTime>();
        reportDatetime = null;

        var reportText = ExtractStringField(elementJson, "reportDatetime");
        if (!string.IsNullOrEmpty(reportText)
            && DateTimeOffset.TryParse(reportText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedReport))
        {
            reportDatetime = parsedReport;
        }

        if (!TryExtractTimeSeriesObjects(elementJson, out var seriesList))
        {
            return false;
        }

        var seenDates = new HashSet<string>();
        foreach (var series in seriesList)
        {
            if (!TryExtractStringArrayField(series, "timeDefines", out var timeDefines))
            {
                continue;
            }

            // 天気を持つ系列の日付だけを使う
            if (!series.Contains("\"weatherCodes\"") && !series.Contains("\"weathers\""))
            {
                continue;
            }

            foreach (var timeDefine in timeDefines)
            {
                if (TryParseJstDate(timeDefine, out var date))
                {
                    var key = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // The yyyy-MM-dd key drops repeats, so timeDefines at 00:00 and 12:00 on one
                    // day add a single date.
                    if (seenDates.Add(key))
                    {
                        dates.Add(date.Date);
                    }
                }
            }

            // Stops after the first weather series that produced dates, so later series never add
            // dates.
            if (dates.Count > 0)
            {
                break;
            }
        }

        return dates.Count > 0;
    }

    static WeatherForecastResult BuildPartial(DateTimeOffset? reportDatetime, string weatherText, string weatherCode, int? pop, int? tempMin, int? tempMax)
    {
        return new WeatherForecastResult
        {
            Ok = true,
            Error = WeatherErrorKind.None,
            WeatherText = weatherText,
            WeatherCode = weatherCode,
            PopPercent = pop,
            TempMinC = tempMin,
            TempMaxC = tempMax,
            ReportDatetime = reportDatetime,
        };
    }

    /// <summary>
    /// Walks every timeSeries object of one element and fills each output from the first series
    /// that supplies it: weather is kept once found, pops once set, and temperatures are filled
    /// until both min and max have values. Returns foundWeather, so pops or temperatures found
    /// without weather are reported as false.
    /// </summary>
    static bool TryExtractFromForecastElement(string elementJson, string class10Code, string officeCode, DateTime targetDateJst, bool preferClass10Weather,
        out DateTimeOffset? reportDatetime, out string weatherText, out string weatherCode,
        out int? popPercent, out int? tempMin, out int? tempMax, out bool foundWeather)
    {
        reportDatetime = null;
        weatherText = null;
        weatherCode = null;
        popPercent = null;
        tempMin = null;
        tempMax = null;
        foundWeather = false;

        var reportText = ExtractStringField(elementJson, "reportDatetime");
        if (!string.IsNullOrEmpty(reportText)
            && DateTimeOffset.TryParse(reportText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedReport))
        {
            reportDatetime = parsedReport;
        }

        if (!TryExtractTimeSeriesObjects(elementJson, out var seriesList))
        {
            return false;
        }

        foreach (var series in seriesList)
        {
            // A series without timeDefines or without a non-empty areas array is skipped.
            if (!TryExtractStringArrayField(series, "timeDefines", out var timeDefines) || !TryExtractAreas(series, out var areas))
            {
                continue;
            }

            // These flags only say that some area has the list; the area actually read is chosen
            // separately and may lack it, which the null checks below cover.
            var hasWeathers = areas.Exists(area => area.Weathers != null && area.Weathers.Count > 0);
            var hasWeatherCodes = areas.Exists(area => area.WeatherCodes != null && area.WeatherCodes.Count > 0);
            var hasPops = areas.Exists(area => area.Pops != null && area.Pops.Count > 0);
            var hasTemps = areas.Exists(area => area.Temps != null && area.Temps.Count > 0);
            var hasTempsMinMax = areas.Exists(area => area.TempsMin != null || area.TempsMax != null);

            // 天気
            if ((hasWeathers || hasWeatherCodes) && !foundWeather)
            {
                var weatherArea = SelectWeatherArea(areas, class10Code, officeCode, preferClass10Weather);
                if (weatherArea != null)
                {
                    // The index into the area's lists is the position of the first timeDefine on
                    // the target date; a list shorter than that index leaves its value null.
                    var index = FindDateIndex(timeDefines, targetDateJst);
                    if (index >= 0)
                    {
                        if (weatherArea.Weathers != null && index < weatherArea.Weathers.Count)
                        {
                            weatherText = NormalizeWeatherText(weatherArea.Weathers[index]);
                        }
                        if (weatherArea.WeatherCodes != null && index < weatherArea.WeatherCodes.Count)
                        {
                            weatherCode = weatherArea.WeatherCodes[index];
                        }

                        // Weather counts as found when either text or code is non-empty. A code
                        // alone gives placeholder text, e.g. code "200" becomes "天気コード200".
                        foundWeather = !string.IsNullOrEmpty(weatherText) || !string.IsNullOrEmpty(weatherCode);
                        if (foundWeather && string.IsNullOrEmpty(weatherText) && !string.IsNullOrEmpty(weatherCode))
                        {
                            weatherText = "天気コード" + weatherCode;
                        }
                    }
                }
            }

            // 降水確率
            if (hasPops && !popPercent.HasValue)
            {
                // Pops use the same area choice as weather, not SelectTempArea.
                var popArea = SelectWeatherArea(areas, class10Code, officeCode, preferClass10Weather);
                if (popArea?.Pops != null)
                {
                    // Gives null when no entry on that date parses as an integer, which leaves
                    // later series free to try.
                    popPercent = MaxPopForDate(timeDefines, popArea.Pops, targetDateJst);
                }
            }

            // 短期予報の気温
            if (hasTemps && (!tempMin.HasValue || !tempMax.HasValue))
            {
                var tempArea = SelectTempArea(areas);
                if (tempArea?.Temps != null)
                {
                    // Passed by ref so values from an earlier series are kept and only tightened:
                    // min can only fall and max can only rise.
                    ExtractTempsForDate(timeDefines, tempArea.Temps, targetDateJst, ref tempMin, ref tempMax);
                }
            }

            // 週間予報の最低／最高気温
            if (hasTempsMinMax && (!tempMin.HasValue || !tempMax.HasValue))
            {
                var tempArea = SelectTempArea(areas);
                // Min/max arrays are read at the date's single index and fill only whichever of
                // the two is still null, so temps found earlier take priority.
                var index = FindDateIndex(timeDefines, targetDateJst);
                if (tempArea != null && index >= 0)
                {
                    if (!tempMin.HasValue && tempArea.TempsMin != null && index < tempArea.TempsMin.Count)
                    {
                        tempMin = ParseIntOrNull(tempArea.TempsMin[index]);
                    }
                    if (!tempMax.HasValue && tempArea.TempsMax != null && index < tempArea.TempsMax.Count)
                    {
                        tempMax = ParseIntOrNull(tempArea.TempsMax[index]);
                    }
                }
            }
        }

        return foundWeather;
    }

    /// <summary>
    /// Returns the area whose code equals class10Code (only when preferClass10 is set), else the
    /// one equal to officeCode, else the first area. The result is null only for an empty list, and
    /// the string comparison is ordinal and exact.
    /// </summary>
    static AreaBlock SelectWeatherArea(List<AreaBlock> areas, string class10Code, string officeCode, bool preferClass10)
    {
        if (preferClass10 && !string.IsNullOrEmpty(class10Code))
        {
            foreach (var area in areas)
            {
                if (area.Code == class10Code)
                {
                    return area;
                }
            }
        }

        if (!string.IsNullOrEmpty(officeCode))
        {
            foreach (var area in areas)
            {
                if (area.Code == officeCode)
                {
                    return area;
                }
            }
        }

        return areas.Count > 0 ? areas[0] : null;
    }

    /// <summary>
    /// Always the first area; the class10 and office codes play no part in choosing temperatures.
    /// </summary>
    static AreaBlock SelectTempArea(List<AreaBlock> areas)
    {
        return areas.Count > 0 ? areas[0] : null;
    }

    /// <summary>
    /// Compares calendar dates only, so the time of day is ignored; unparsable entries are skipped,
    /// and -1 means no match.
    /// </summary>
    static int FindDateIndex(List<string> timeDefines, DateTime targetDateJst)
    {
        for (var i = 0; i < timeDefines.Count; i++)
        {
            if (TryParseJstDate(timeDefines[i], out var date) && date.Date == targetDateJst.Date)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// 指定日の時間帯ごとの降水確率のうち最大のものを返す
    /// </summary>
    static int? MaxPopForDate(List<string> timeDefines, List<string> pops, DateTime targetDateJst)
    {
        int? maxPop = null;
        // Only indexes present in both lists are read. Example: timeDefines at 00:00, 06:00 and
        // 12:00 on the target day with pops "10", "", "30" give 30, because the blank entry parses
        // to null and is skipped.
        var count = Math.Min(timeDefines.Count, pops.Count);
        for (var i = 0; i < count; i++)
        {
            if (!TryParseJstDate(timeDefines[i], out var date) || date.Date != targetDateJst.Date)
            {
                continue;
            }

            var pop = ParseIntOrNull(pops[i]);
            if (pop.HasValue && (!maxPop.HasValue || pop.Value > maxPop.Value))
            {
                maxPop = pop.Value;
            }
        }
        return maxPop;
    }

    /// <summary>
    /// 0時の値を最低気温、それ以外の時刻の値を最高気温として扱う
    /// </summary>
    static void ExtractTempsForDate(List<string> timeDefines, List<string> temps, DateTime targetDateJst, ref int? tempMin, ref int? tempMax)
    {
        var count = Math.Min(timeDefines.Count, temps.Count);
        for (var i = 0; i < count; i++)
        {
            if (!TryParseJstDateTime(timeDefines[i], out var dateTime) || dateTime.Date != targetDateJst.Date)
            {
                continue;
            }

            var temp = ParseIntOrNull(temps[i]);
            if (!temp.HasValue)
            {
                continue;
            }

            // Hour is read in the timestamp's own offset. Example: on the target day, "5" at 00:00
            // and "18" at 09:00 give min 5 and max 18; a further "20" at 12:00 raises max to 20.
            if (dateTime.Hour == 0)
            {
                if (!tempMin.HasValue || temp.Value < tempMin.Value)
                {
                    tempMin = temp;
                }
            }
            else if (!tempMax.HasValue || temp.Value > tempMax.Value)
            {
                tempMax = temp;
            }
        }
    }

    static bool TryParseJstDate(string raw, out DateTime date)
    {
        date = default;
        if (!TryParseJstDateTime(raw, out var dateTime))
        {
            return false;
        }
        // DateTimeOffset.Date is the calendar date in the parsed offset, not in UTC, so a +09:00
        // timestamp keeps its Japan date.
        date = dateTime.Date;
        return true;
    }

    static bool TryParseJstDateTime(string raw, out DateTimeOffset dto)
    {
        // Under DateTimeStyles.None, a string without an offset is given the local machine's
        // offset.
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out dto);
    }

    static int? ParseIntOrNull(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Text that does not parse, such as "1.5" or a value beyond int range, gives null instead
        // of throwing.
        if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// 全角スペースを半角にして前後の空白を除く
    /// </summary>
    static string NormalizeWeatherText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return text.Replace('\u3000', ' ').Trim();
    }

    static bool TryExtractAreas(string seriesJson, out List<AreaBlock> areas)
    {
        areas = new List<AreaBlock>();

        const string key = "\"areas\"";
        // Only the first quoted "areas" key in the series text is used.
        var keyIndex = seriesJson.IndexOf(key, StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return false;
        }

        var bracketIndex = seriesJson.IndexOf('[', keyIndex + key.Length);
        if (bracketIndex < 0)
        {
            return false;
        }

        if (!TryReadJsonArraySlice(seriesJson, bracketIndex, out var areaArray))
        {
            return false;
        }

        // Each area object becomes one AreaBlock. A list whose key is absent stays null, while an
        // empty JSON array gives an empty list.
        foreach (var areaJson in EnumerateTopLevelObjects(areaArray))
        {
            var area = new AreaBlock
            {
                Code = ExtractNestedString(areaJson, "area", "code"),
                Name = ExtractNestedString(areaJson, "area", "name"),
            };

            if (TryExtractStringArrayField(areaJson, "weathers", out var weathers))
            {
                area.Weathers = weathers;
            }
            if (TryExtractStringArrayField(areaJson, "weatherCodes", out var weatherCodes))
            {
                area.WeatherCodes = weatherCodes;
            }
            if (TryExtractStringArrayField(areaJson, "pops", out var pops))
            {
                area.Pops = pops;
            }
            if (TryExtractStringArrayField(areaJson, "temps", out var temps))
            {
                area.Temps = temps;
            }
            if (TryExtractStringArrayField(areaJson, "tempsMin", out var tempsMin))
            {
                area.TempsMin = tempsMin;
            }
            if (TryExtractStringArrayField(areaJson, "tempsMax", out var tempsMax))
            {
                area.TempsMax = tempsMax;
            }

            areas.Add(area);
        }

        // False for an empty or unreadable array, so the caller skips the series.
        return areas.Count > 0;
    }

    static string ExtractNestedString(string objJson, string objectField, string innerField)
    {
        var key = "\"" + objectField + "\"";
        var keyIndex = objJson.IndexOf(key, StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return null;
        }

        var start = objJson.IndexOf('{', keyIndex + key.Length);
        if (start < 0)
        {
            return null;
        }

        // Braces are counted without tracking strings: the slice runs from the first '{' after the
        // outer key to its balancing '}', and the inner field is searched only there. If the
        // braces never balance, end reaches the text length.
        var depth = 0;
        var end = start;
        for (; end < objJson.Length; end++)
        {
            if (objJson[end] == '{')
            {
                depth++;
            }
            else if (objJson[end] == '}')
            {
                depth--;
                if (depth == 0)
                {
                    end++;
                    break;
                }
            }
        }

        return ExtractStringField(objJson.Substring(start, end - start), innerField);
    }

    /// <summary>
    /// Cuts out the first timeSeries array and lists its direct object members. Returns false when
    /// the key, the bracket or every member is missing.
    /// </summary>
    static bool TryExtractTimeSeriesObjects(string elementJson, out List<string> series)
    {
        series = new List<string>();

        const string key = "\"timeSeries\"";
        var keyIndex = elementJson.IndexOf(key, StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return false;
        }

        var bracketIndex = elementJson.IndexOf('[', keyIndex + key.Length);
        if (bracketIndex < 0)
        {
            return false;
        }

        if (!TryReadJsonArraySlice(elementJson, bracketIndex, out var seriesArray))
        {
            return false;
        }

        series.AddRange(EnumerateTopLevelObjects(seriesArray));
        return series.Count > 0;
    }

    static bool TrySplitTopLevelArray(string json, out List<string> elements)
    {
        elements = new List<string>();

        // The first '[' anywhere in the text is taken as the root. The method returns true even
        // for an empty array, and the caller checks the count.
        var bracketIndex = json.IndexOf('[');
        if (bracketIndex < 0)
        {
            return false;
        }

        if (!TryReadJsonArraySlice(json, bracketIndex, out var array))
        {
            return false;
        }

        elements.AddRange(EnumerateTopLevelObjects(array));
        return true;
    }

    /// <summary>
    /// 指定位置の '[' から対応する ']' までを切り出す（文字列中の括弧は無視）
    /// </summary>
    static bool TryReadJsonArraySlice(string json, int bracketIndex, out string sliceIncludingBrackets)
    {
        sliceIncludingBrackets = null;

        if (bracketIndex < 0 || bracketIndex >= json.Length || json[bracketIndex] != '[')
        {
            return false;
        }

        // The opening '[' raises depth to 1, and the slice ends at the ']' that brings it back to
        // 0. Quote and backslash tracking stops brackets inside strings from counting, e.g. for
        // ["a]",[1]] the whole text is returned.
        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var i = bracketIndex; i < json.Length; i++)
        {
            var ch = json[i];
            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                }
                else if (ch == '\\')
                {
                    escaped = true;
                }
                else if (ch == '"')
                {
                    inString = false;
                }
            }
            else if (ch == '"')
            {
                inString = true;
            }
            else if (ch == '[')
            {
                depth++;
            }
            else if (ch == ']')
            {
                depth--;
                if (depth == 0)
                {
                    sliceIncludingBrackets = json.Substring(bracketIndex, i - bracketIndex + 1);
                    return true;
                }
            }
        }

        // Unbalanced input, such as truncated JSON, gives false.
        return false;
    }

    /// <summary>
    /// 配列の直下にあるオブジェクトを順に返す
    /// </summary>
    static IEnumerable<string> EnumerateTopLevelObjects(string arraySlice)
    {
        // Index 0 is the slice's '['. Whitespace and commas are skipped, and the first member not
        // starting with '{' (a string, number, nested array or the closing ']') ends the
        // enumeration, so no member after it is returned.
        var pos = 1;
        while (pos < arraySlice.Length)
        {
            if (char.IsWhiteSpace(arraySlice[pos]) || arraySlice[pos] == ',')
            {
                pos++;
                continue;
            }

            if (arraySlice[pos] == ']' || arraySlice[pos] != '{')
            {
                yield break;
            }

            var start = pos;
            var depth = 0;
            var inString = false;
            var escaped = false;
            while (pos < arraySlice.Length)
            {
                var ch = arraySlice[pos];
                if (inString)
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (ch == '\\')
                    {
                        escaped = true;
                    }
                    else if (ch == '"')
                    {
                        inString = false;
                    }
                }
                else if (ch == '"')
                {
                    inString = true;
                }
                else if (ch == '{')
                {
                    depth++;
                }
                else if (ch == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        // pos moves past the '}' before slicing, so the yielded text includes it
                        // and the outer loop resumes after it.
                        pos++;
                        yield return arraySlice.Substring(start, pos - start);
                        break;
                    }
                }
                pos++;
            }
        }
    }

    static bool TryExtractStringArrayField(string json, string field, out List<string> values)
    {
        values = new List<string>();

        // Quoting the key keeps "temps" from matching "tempsMin"; the first occurrence anywhere in
        // the text is used, nested or not.
        var key = "\"" + field + "\"";
        var keyIndex = json.IndexOf(key, StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return false;
        }

        var bracketIndex = json.IndexOf('[', keyIndex + key.Length);
        if (bracketIndex < 0)
        {
            return false;
        }

        // Only string members are read. At ']' the result is true, even for an empty array; at the
        // first non-string member it is true only if some strings came first, e.g. ["1",null]
        // gives ["1"] and true, while [null] gives false.
        var pos = bracketIndex + 1;
        while (pos < json.Length)
        {
            if (char.IsWhiteSpace(json[pos]))
            {
                pos++;
                continue;
            }

            if (json[pos] == ']')
            {
                return true;
            }

            if (json[pos] != '"')
            {
                return values.Count > 0;
            }

            values.Add(ReadJsonString(json, ref pos));

            while (pos < json.Length && char.IsWhiteSpace(json[pos]))
            {
                pos++;
            }

            if (pos < json.Length && json[pos] == ',')
            {
                pos++;
            }
        }

        // Reached when the text ends before a closing ']'.
        return values.Count > 0;
    }

    internal static string ExtractStringField(string json, string field)
    {
        var key = "\"" + field + "\"";
        var keyIndex = json.IndexOf(key, StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return null;
        }

        // Takes the first quoted key anywhere in the text and the next colon; only a string value
        // is returned, and a number, null, object or array gives null.
        var colonIndex = json.IndexOf(':', keyIndex + key.Length);
        if (colonIndex < 0)
        {
            return null;
        }

        var pos = colonIndex + 1;
        while (pos < json.Length && char.IsWhiteSpace(json[pos]))
        {
            pos++;
        }

        if (pos >= json.Length || json[pos] != '"')
        {
            return null;
        }

        return ReadJsonString(json, ref pos);
    }

    /// <summary>
    /// pos にある '"' から文字列を読み、エスケープを戻して返す
    /// </summary>
    static string ReadJsonString(string s, ref int pos)
    {
        if (pos >= s.Length || s[pos] != '"')
        {
            return null;
        }

        // Skips the opening quote. Reading stops after the first unescaped quote, leaving pos just
        // past it, or at the end of the text.
        pos++;
        var builder = new StringBuilder();
        while (pos < s.Length)
        {
            var ch = s[pos++];
            // A backslash as the final character is kept as a plain character.
            if (ch == '\\' && pos < s.Length)
            {
                var escape = s[pos++];
                switch (escape)
                {
                    case 'n':
                        builder.Append('\n');
                        break;

                    case 't':
                        builder.Append('\t');
                        break;

                    case 'r':
                        builder.Append('\r');
                        break;

                    case 'u':
                        if (pos + 4 <= s.Length
                            && int.TryParse(s.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                        {
                            builder.Append((char)code);
                            pos += 4;
                        }
                        break;

                    default:
                        // Other escapes, such as \" , \\ and \/, append the escaped character
                        // itself.
                        builder.Append(escape);
                        break;
                }
                continue;
            }

            if (ch == '"')
            {
                break;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// One area object of a series. Each list is index-aligned with that series' timeDefines.
    /// </summary>
    sealed class AreaBlock
    {
        public string Code;
        public string Name;
        public List<string> Weathers;
        public List<string> WeatherCodes;
        public List<string> Pops;
        public List<string> Temps;
        public List<string> TempsMin;
        public List<string> TempsMax;
    }
}
