/*
 * Answers weather questions for a free-form region name using Japan Meteorological Agency JSON
 * feeds. A query first goes through ResolveAreaAsync, which uses an area catalog cached for 24
 * hours to find office and class10 codes. It then goes through EnsureForecastJsonAsync, which
 * caches raw forecast JSON per office code for 30 minutes, and then through JmaForecastParser for
 * one day or a week. The service overwrites each parsed day's area fields, shortens its weather
 * text from the weather code and builds a Japanese summary. Failures come back as result objects
 * carrying a WeatherErrorKind and a Japanese message, but cancellation is rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 地域名から気象庁予報を取得するサービス。
/// </summary>
public sealed class WeatherAreaResolution
{
    /// <summary>
    /// When Ok is false, Error says why: ResolveAreaAsync sets Network itself, and FailFromArea
    /// turns AmbiguousArea, AreaNotFound or any other kind into a user-facing message.
    /// </summary>
    public bool Ok;
    public WeatherErrorKind Error;
    public string ResolvedAreaName;
    public string OfficeCode;
    public string OfficeName;
    public string Class10Code;
    public string Class10Name;
    public string Class20Code;
    /// <summary>
    /// FailFromArea joins these names with 、 into the message and hands the list on to the failed
    /// result.
    /// </summary>
    public List<string> AmbiguousCandidates;
}

/// <summary>
/// Holds one day's forecast. The parser fills the weather fields, and on success the service
/// overwrites the area fields, DateJst, WeatherText and SummaryJa.
/// </summary>
public sealed class WeatherForecastResult
{
    public bool Ok;
    public WeatherErrorKind Error;
    public string ResolvedAreaName;
    public string OfficeCode;
    public string Class10Code;
    public string Class10Name;
    public DateTime DateJst;
    public string WeatherText;
    public string WeatherCode;
    /// <summary>
    /// Null means the parser supplied no value; both summary builders then leave that phrase out.
    /// </summary>
    public int? PopPercent;
    public int? TempMinC;
    public int? TempMaxC;
    public DateTimeOffset? ReportDatetime;
    public string SummaryJa;
    public List<string> AmbiguousCandidates;

    /// <summary>
    /// Builds a failed result where a null summary becomes an empty string and every forecast field
    /// keeps its default.
    /// </summary>
    public static WeatherForecastResult Fail(WeatherErrorKind error, string summaryJa, List<string> ambiguousCandidates = null)
    {
        return new WeatherForecastResult
        {
            Ok = false,
            Error = error,
            SummaryJa = summaryJa ?? string.Empty,
            AmbiguousCandidates = ambiguousCandidates
        };
    }
}

public sealed class WeatherWeeklyForecastResult
{
    public bool Ok;
    public WeatherErrorKind Error;
    public string ResolvedAreaName;
    public string OfficeCode;
    public string Class10Code;
    public string Class10Name;
    public DateTimeOffset? ReportDatetime;
    public List<WeatherForecastResult> Days;
    public string SummaryJa;
    public List<string> AmbiguousCandidates;

    /// <summary>
    /// Unlike the daily Fail, this sets Days to an empty list rather than null, so callers can
    /// iterate it without a null check.
    /// </summary>
    public static WeatherWeeklyForecastResult Fail(WeatherErrorKind error, string summaryJa, List<string> ambiguousCandidates = null)
    {
        return new WeatherWeeklyForecastResult
        {
            Ok = false,
            Error = error,
            SummaryJa = summaryJa ?? string.Empty,
            Days = new List<WeatherForecastResult>(),
            AmbiguousCandidates = ambiguousCandidates
        };
    }
}

public sealed class WeatherForecastService
{
    public const string AreaJsonUrl = "https://www.jma.go.jp/bosai/common/const/area.json";
    public const string ForecastJsonUrlFormat = "https://www.jma.go.jp/bosai/forecast/data/forecast/{0}.json";

    /// <summary>
    /// Area definitions are reused for 24 hours and each office's forecast JSON for 30 minutes,
    /// both measured from the injected clock.
    /// </summary>
    static readonly TimeSpan AreaCacheTtl = TimeSpan.FromHours(24);
    static readonly TimeSpan ForecastCacheTtl = TimeSpan.FromMinutes(30);

    static readonly object InstanceLock = new object();
    static WeatherForecastService _instance;

    /// <summary>
    /// Lazily creates one shared service with double-checked locking; the unlocked read returns
    /// early once an instance exists.
    /// </summary>
    public static WeatherForecastService Instance
    {
        get
        {
            if (_instance != null)
            {
                return _instance;
            }

            lock (InstanceLock)
            {
                if (_instance == null)
                {
                    // The default instance uses the Unity HTTP client with its default timeout and
                    // the real UTC clock.
                    _instance = new WeatherForecastService(new UnityWeatherHttpClient(UnityWeatherHttpClient.DefaultTimeoutSeconds));
                }

                return _instance;
            }
        }
    }

    /// <summary>
    /// Replaces the shared instance under the same lock; passing null makes the next Instance
    /// access build a fresh default one.
    /// </summary>
    public static void SetInstanceForTests(WeatherForecastService instance)
    {
        lock (InstanceLock)
        {
            _instance = instance;
        }
    }

    readonly IWeatherHttpClient _http;
    readonly Func<DateTime> _utcNow;

    JmaAreaCatalog _areaCatalog;
    DateTime _areaCatalogFetchedUtc;
    /// <summary>
    /// Keyed by office code, so every class10 area under one office shares a single cached
    /// download.
    /// </summary>
    readonly Dictionary<string, CachedForecast> _forecastCache = new Dictionary<string, CachedForecast>();

    public WeatherForecastService(IWeatherHttpClient httpClient, Func<DateTime> utcNow = null)
    {
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // The clock is injectable so cache expiry and "today" in JST can be driven from a fixed
        // time.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Checks the arguments, rejects past dates, resolves the area, loads the office JSON, then
    /// extracts the single target date and decorates it.
    /// </summary>
    public async Task<WeatherForecastResult> GetForecastAsync(
        string regionQuery,
        WeatherDaySpec daySpec,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(regionQuery))
        {
            return WeatherForecastResult.Fail(WeatherErrorKind.InvalidArgument, "地域名が指定されていません。");
        }

        // Week requests need the multi-day result type, so this method refuses them.
        if (daySpec.Kind == WeatherDayKind.Week)
        {
            return WeatherForecastResult.Fail(
                WeatherErrorKind.InvalidArgument,
                "週間予報は GetWeeklyForecastAsync を使ってください。");
        }

        DateTime nowUtc = _utcNow();
        DateTime todayJst = WeatherDateResolver.GetTodayJst(nowUtc);
        DateTime targetDate = WeatherDateResolver.ResolveTargetDateJst(daySpec, nowUtc);

        // Yesterday is rejected by kind as well as by comparing dates, so a Yesterday spec is
        // refused whatever date the resolver returns for it.
        if (targetDate < todayJst || daySpec.Kind == WeatherDayKind.Yesterday)
        {
            return WeatherForecastResult.Fail(
                WeatherErrorKind.PastNotSupported,
                "過去の天気（実況）には対応していません。今日以降の予報をお尋ねください。");
        }

        WeatherAreaResolution area = await ResolveAreaAsync(regionQuery, cancellationToken);
        if (!area.Ok)
        {
            return FailFromArea(area, regionQuery);
        }

        string forecastJson;
        try
        {
            forecastJson = await EnsureForecastJsonAsync(area.OfficeCode, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"WeatherForecastService: forecast 取得失敗 office={area.OfficeCode}: {ex.Message}");
            return WeatherForecastResult.Fail(WeatherErrorKind.Network, "天気予報の取得に失敗しました。");
        }

        // parseErr is not used; any extraction failure is reported as OutOfRange with the target
        // date, for example "3月9日の予報は取得できませんでした。".
        if (!JmaForecastParser.TryExtractDailyForecast(forecastJson, area.Class10Code, area.OfficeCode, targetDate,
                out WeatherForecastResult daily, out string parseErr))
        {
            return WeatherForecastResult.Fail(WeatherErrorKind.OutOfRange, $"{FormatDateJa(targetDate)}の予報は取得できませんでした。");
        }

        // Ok must be set before BuildSummaryJa, because that method returns the existing SummaryJa
        // for results that are not Ok.
        daily.Ok = true;
        daily.Error = WeatherErrorKind.None;
        daily.ResolvedAreaName = area.ResolvedAreaName;
        daily.OfficeCode = area.OfficeCode;
        daily.Class10Code = area.Class10Code;
        daily.Class10Name = area.Class10Name;
        daily.DateJst = targetDate;

        if (!string.IsNullOrEmpty(daily.WeatherCode))
        {
            // The parser's own text is passed along with the code, and the label lookup's result
            // replaces WeatherText.
            daily.WeatherText = WeatherCodeLabels.ToShortJa(daily.WeatherCode, daily.WeatherText);
        }

        daily.SummaryJa = BuildSummaryJa(daily);
        return daily;
    }

    /// <summary>気象庁 週間予報</summary>
    public async Task<WeatherWeeklyForecastResult> GetWeeklyForecastAsync(
        string regionQuery,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(regionQuery))
        {
            return WeatherWeeklyForecastResult.Fail(WeatherErrorKind.InvalidArgument, "地域名が指定されていません。");
        }

        WeatherAreaResolution area = await ResolveAreaAsync(regionQuery, cancellationToken);
        if (!area.Ok)
        {
            return FailWeeklyFromArea(area, regionQuery);
        }

        string forecastJson;
        try
        {
            forecastJson = await EnsureForecastJsonAsync(area.OfficeCode, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"WeatherForecastService: forecast 取得失敗 office={area.OfficeCode}: {ex.Message}");
            return WeatherWeeklyForecastResult.Fail(WeatherErrorKind.Network, "天気予報の取得に失敗しました。");
        }

        // The weekly path passes no target date; the parser returns every day it finds plus the
        // report time.
        if (!JmaForecastParser.TryExtractWeeklyForecast(
                forecastJson,
                area.Class10Code,
                area.OfficeCode,
                out List<WeatherForecastResult> days,
                out DateTimeOffset? reportDt,
                out string parseErr))
        {
            return WeatherWeeklyForecastResult.Fail(WeatherErrorKind.OutOfRange, "週間予報を取得できませんでした。");
        }

        // Each day gets the same decoration as the single-day path, so every day in Days carries
        // its own summary.
        foreach (WeatherForecastResult d in days)
        {
            d.Ok = true;
            d.Error = WeatherErrorKind.None;
            d.ResolvedAreaName = area.ResolvedAreaName;
            d.OfficeCode = area.OfficeCode;
            d.Class10Code = area.Class10Code;
            d.Class10Name = area.Class10Name;
            if (!string.IsNullOrEmpty(d.WeatherCode))
            {
                d.WeatherText = WeatherCodeLabels.ToShortJa(d.WeatherCode, d.WeatherText);
            }

            d.SummaryJa = BuildSummaryJa(d);
        }

        return new WeatherWeeklyForecastResult
        {
            Ok = true,
            Error = WeatherErrorKind.None,
            ResolvedAreaName = area.ResolvedAreaName,
            OfficeCode = area.OfficeCode,
            Class10Code = area.Class10Code,
            Class10Name = area.Class10Name,
            ReportDatetime = reportDt,
            Days = days,
            SummaryJa = BuildWeeklySummaryJa(area.ResolvedAreaName, days)
        };
    }

    /// <summary>
    /// Any failure to load or parse the catalog other than cancellation becomes a Network
    /// resolution; the result of catalog.Resolve is returned unchanged.
    /// </summary>
    async Task<WeatherAreaResolution> ResolveAreaAsync(string regionQuery, CancellationToken cancellationToken)
    {
        try
        {
            JmaAreaCatalog catalog = await EnsureAreaCatalogAsync(cancellationToken);
            return catalog.Resolve(regionQuery);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"WeatherForecastService: area 取得失敗: {ex.Message}");
            return new WeatherAreaResolution { Ok = false, Error = WeatherErrorKind.Network };
        }
    }

    /// <summary>
    /// Maps a failed resolution to a user message. For example, candidates ["A","B"] give
    /// "地域が複数該当します（A、B）。", and an empty candidate list gives "地域が特定できませんでした。".
    /// </summary>
    static WeatherForecastResult FailFromArea(WeatherAreaResolution area, string regionQuery)
    {
        if (area.Error == WeatherErrorKind.AmbiguousArea)
        {
            string joined = area.AmbiguousCandidates != null && area.AmbiguousCandidates.Count > 0
                ? string.Join("、", area.AmbiguousCandidates)
                : string.Empty;
            return WeatherForecastResult.Fail(
                WeatherErrorKind.AmbiguousArea,
                string.IsNullOrEmpty(joined)
                    ? "地域が特定できませんでした。"
                    : $"地域が複数該当します（{joined}）。",
                area.AmbiguousCandidates);
        }

        if (area.Error == WeatherErrorKind.AreaNotFound)
        {
            // Trim is safe here because both public entry points have already rejected null or
            // whitespace queries.
            return WeatherForecastResult.Fail(WeatherErrorKind.AreaNotFound, $"「{regionQuery.Trim()}」の地域が見つかりませんでした。");
        }

        if (area.Error == WeatherErrorKind.Network)
        {
            return WeatherForecastResult.Fail(WeatherErrorKind.Network, "地域データの取得に失敗しました。");
        }

        return WeatherForecastResult.Fail(area.Error, "地域の解決に失敗しました。");
    }

    /// <summary>
    /// Reuses the daily mapping so the weekly and daily paths word their errors identically.
    /// </summary>
    static WeatherWeeklyForecastResult FailWeeklyFromArea(WeatherAreaResolution area, string regionQuery)
    {
        WeatherForecastResult baseFail = FailFromArea(area, regionQuery);
        return WeatherWeeklyForecastResult.Fail(
            baseFail.Error,
            baseFail.SummaryJa,
            baseFail.AmbiguousCandidates);
    }

    /// <summary>
    /// Lists at most seven days, each as date, weather and optional maximum. For example, area 東京
    /// with days 3/5 晴 max 18 and 3/6 with no text gives "東京の週間予報。3月5日は晴（最高18℃）。 3月6日は不明。".
    /// </summary>
    public static string BuildWeeklySummaryJa(string areaName, List<WeatherForecastResult> days)
    {
        if (days == null || days.Count == 0)
        {
            return "週間予報を取得できませんでした。";
        }

        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(areaName))
        {
            sb.Append(areaName);
            sb.Append("の週間予報。");
        }
        else
        {
            sb.Append("週間予報。");
        }

        // Any days beyond the seventh stay in Days but are left out of the summary.
        int n = Math.Min(days.Count, 7);
        for (int i = 0; i < n; i++)
        {
            WeatherForecastResult d = days[i];
            if (i > 0)
            {
                sb.Append(' ');
            }

            sb.Append(FormatDateJa(d.DateJst));
            sb.Append("は");
            sb.Append(string.IsNullOrEmpty(d.WeatherText) ? "不明" : d.WeatherText);
            if (d.TempMaxC != null)
            {
                sb.Append("（最高");
                sb.Append(d.TempMaxC.Value);
                sb.Append("℃）");
            }

            sb.Append('。');
        }

        return sb.ToString();
    }

    async Task<JmaAreaCatalog> EnsureAreaCatalogAsync(CancellationToken ct)
    {
        // The injected clock's value is converted to UTC before it is compared with the stored
        // fetch time.
        DateTime now = _utcNow().ToUniversalTime();
        if (_areaCatalog != null && now - _areaCatalogFetchedUtc < AreaCacheTtl)
        {
            return _areaCatalog;
        }

        WeatherHttpResponse res = await _http.GetStringAsync(AreaJsonUrl, ct);
        if (!res.Ok || string.IsNullOrEmpty(res.Body))
        {
            // Failures are thrown rather than returned so that ResolveAreaAsync handles fetch and
            // parse errors in one place.
            throw new InvalidOperationException(res.Error ?? "area fetch failed");
        }

        if (!JmaAreaCatalog.TryParse(res.Body, out JmaAreaCatalog catalog, out string parseErr))
        {
            throw new InvalidOperationException(parseErr ?? "area parse failed");
        }

        // The catalog and its timestamp are replaced only after a successful parse; after a
        // failure the expired catalog stays, so the next call tries again.
        _areaCatalog = catalog;
        _areaCatalogFetchedUtc = now;
        return _areaCatalog;
    }

    async Task<string> EnsureForecastJsonAsync(string officeCode, CancellationToken ct)
    {
        DateTime now = _utcNow().ToUniversalTime();
        // A cache hit needs a matching office, an age under 30 minutes and non-empty JSON.
        if (_forecastCache.TryGetValue(officeCode, out CachedForecast cached)
            && now - cached.FetchedUtc < ForecastCacheTtl
            && !string.IsNullOrEmpty(cached.Json))
        {
            return cached.Json;
        }

        string url = string.Format(ForecastJsonUrlFormat, officeCode);
        WeatherHttpResponse res = await _http.GetStringAsync(url, ct);
        if (!res.Ok || string.IsNullOrEmpty(res.Body))
        {
            throw new InvalidOperationException(res.Error ?? "forecast fetch failed");
        }

        // The body is stored before it is parsed, so JSON that later fails extraction is still
        // served from cache until it expires.
        _forecastCache[officeCode] = new CachedForecast { Json = res.Body, FetchedUtc = now };
        return res.Body;
    }

    /// <summary>
    /// Builds the single-day sentence. For example, 3/5, 東京 with class10 東京地方, 晴れ, 20%, min 10 and
    /// max 18 gives "3月5日の東京（東京地方）は晴れ。降水確率20%。気温10〜18℃。". The class10 name is shown in brackets
    /// only when it differs from the resolved name.
    /// </summary>
    public static string BuildSummaryJa(WeatherForecastResult r)
    {
        if (r == null || !r.Ok)
        {
            return r?.SummaryJa ?? string.Empty;
        }

        var sb = new StringBuilder();
        sb.Append(FormatDateJa(r.DateJst));
        sb.Append("の");
        if (!string.IsNullOrEmpty(r.ResolvedAreaName))
        {
            sb.Append(r.ResolvedAreaName);
            if (!string.IsNullOrEmpty(r.Class10Name) && r.Class10Name != r.ResolvedAreaName)
            {
                sb.Append('（');
                sb.Append(r.Class10Name);
                sb.Append('）');
            }
        }
        else if (!string.IsNullOrEmpty(r.Class10Name))
        {
            sb.Append(r.Class10Name);
        }

        sb.Append("は");
        sb.Append(string.IsNullOrEmpty(r.WeatherText) ? "予報不明" : r.WeatherText);
        if (r.PopPercent != null)
        {
            sb.Append("。降水確率");
            sb.Append(r.PopPercent.Value);
            sb.Append('%');
        }

        // With only one bound known, the sentence names it as 最高 or 最低 instead of giving a range.
        if (r.TempMinC != null || r.TempMaxC != null)
        {
            sb.Append('。');
            if (r.TempMinC != null && r.TempMaxC != null)
            {
                sb.Append("気温");
                sb.Append(r.TempMinC.Value);
                sb.Append('〜');
                sb.Append(r.TempMaxC.Value);
                sb.Append('℃');
            }
            else if (r.TempMaxC != null)
            {
                sb.Append("最高");
                sb.Append(r.TempMaxC.Value);
                sb.Append('℃');
            }
            else if (r.TempMinC != null)
            {
                sb.Append("最低");
                sb.Append(r.TempMinC.Value);
                sb.Append('℃');
            }
        }

        sb.Append('。');
        return sb.ToString();
    }

    /// <summary>
    /// Produces month and day with no zero padding and no year, for example "3月5日".
    /// </summary>
    static string FormatDateJa(DateTime dateJst)
    {
        return $"{dateJst.Month}月{dateJst.Day}日";
    }

    struct CachedForecast
    {
        public string Json;
        public DateTime FetchedUtc;
    }
}
