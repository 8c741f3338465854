/*
 * Handles the start_timer assistant call, which schedules a one-shot timer that speaks when it
 * fires. TryResolveSchedule turns the string arguments into either a relative duration in seconds
 * or an absolute instant; absolute times are read as Japan wall-clock time unless they carry an
 * offset. ExecuteOnMainThread runs through the context's main-thread runner. It resolves the
 * OneShotTimerService, binds the speech player, starts the timer and builds a JSON reply with the
 * timer id, active count and seconds until firing. ExecuteAsync wraps that work with log lines
 * before and after it. Each failure path writes an error object to call.ResponseJson and returns
 * early.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 「〇分のタイマー」「〇秒後に教えて」を検知したときに呼ぶ。
/// </summary>
public sealed class StartTimerFunction : AssistantFunction
{
    public const string FunctionName = "start_timer";

    private readonly Func<bool> _isEnabled;
    /// <summary>
    /// Invoked on every call; a null delegate or a null result produces the timer service
    /// unavailable error.
    /// </summary>
    private readonly Func<OneShotTimerService> _resolveTimerService;

    public StartTimerFunction(Func<bool> isEnabled, Func<OneShotTimerService> resolveTimerService)
    {
        _isEnabled = isEnabled ?? (() => false);
        _resolveTimerService = resolveTimerService;
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    public override string BuildDeclarationJson()
    {
        return
            "{\"name\":\"start_timer\",\"description\":\"ユーザーがタイマーや指定時刻のリマインダーを頼んだときに呼び出す。時間になったらアバターが音声で通知する。相対なら duration_minutes / duration_seconds、絶対日時なら fire_at（日本時間 JST、例: 2026-07-21T15:00）のどちらかを渡す。『2時』のように午前・午後が不明なときは、この関数を呼ばず先に確認すること。複数の時刻を頼まれたら、この関数を複数回呼ぶ。\",\"parameters\":{\"type\":\"object\",\"properties\":{\"duration_seconds\":{\"type\":\"number\",\"description\":\"秒数（1以上）。秒で指定するとき\"},\"duration_minutes\":{\"type\":\"number\",\"description\":\"分数。分で指定するとき。秒と両方ある場合は秒を優先\"},\"fire_at\":{\"type\":\"string\",\"description\":\"日本時間の絶対日時。ISO風文字列。例: 2026-07-21T15:00 または 2026-07-21T15:00:00+09:00。午前／午後が確定してから渡すこと\"},\"label\":{\"type\":\"string\",\"description\":\"何のタイマー／リマインダーか（例: 休憩、会議）\"}},\"required\":[]}}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが「〇分後に」「タイマー」「〇秒後に教えて」「明日の15時に教えて」「〇月〇日の10時に知らせて」等と言ったら、会話で答える前に必ず start_timer を呼び出してください。相対なら duration_minutes / duration_seconds、絶対日時なら fire_at に日本時間（JST）の日時文字列を渡す。ただし『2時にアラーム』『3時に教えて』のように 1〜12 時だけで、午前／午後／朝／昼／夕方／夜／深夜などが無いときは、start_timer を呼ばず、『午前2時ですか、午後2時ですか？』と確認してから設定すること。『14時』『午後2時』『夜の9時』など一意なら確認不要。複数指定（例: 3分後と午後5時）なら start_timer を回数分呼ぶ。必要なら label も付ける。成功したら短く何時／何分のタイマーにしたか伝えてください（午前／午後も分かる言い方）。失敗レスポンスのときはタイマーは動いていないので、その旨を伝えてください。一覧や削除は list_timers / cancel_timer を使います。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"timer_failed\"}";
    }

    public override async Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        string callId = call?.Id ?? string.Empty;
        string argsLog = FormatArgs(call?.Args);
        Debug.Log($"<color=cyan>[Function Calling] start_timer 呼び出し id={callId} args={{{argsLog}}}</color>");

        // ResponseJson is written inside the main-thread work, so the following log shows the
        // reply only once this await completes.
        await ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));

        Debug.Log($"<color=cyan>[Function Calling] start_timer 応答 id={callId} → {call?.ResponseJson ?? "(null)"}</color>");
    }

    private void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        string callId = call.Id ?? string.Empty;
        Debug.Log($"<color=cyan>[Function Calling] start_timer 実行開始 id={callId} args={{{FormatArgs(call.Args)}}}</color>");

        // Failures here come from the schedule step, such as no usable time argument or an
        // unparsable fire_at.
        if (!TryResolveSchedule(
                call.Args,
                out float? durationSeconds,
                out DateTimeOffset? fireAtUtc,
                out DateTimeOffset? fireAtJst,
                out string argError))
        {
            call.ResponseJson =
                "{\"result\":\"error\",\"message\":\"" + AssistantFunctionJson.Escape(argError) + "\"}";
            Debug.LogWarning($"[Function Calling] start_timer 失敗 id={callId} → {argError}");
            return;
        }

        // label is optional; when it is absent it stays null and is passed to the service as is.
        call.Args.TryGetValue("label", out string label);

        OneShotTimerService svc = _resolveTimerService?.Invoke();
        if (svc == null)
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"timer service unavailable\"}";
            Debug.LogWarning($"[Function Calling] start_timer 失敗 id={callId} → OneShotTimerService がありません");
            return;
        }

        // The speech player is rebound before every start, so the timer announces through
        // whichever player the context resolves at this moment.
        svc.BindSpeechPlayer(ctx.ResolveAivisSpeechPlayer());
        bool started;
        string timerId;
        string error;
        // An absolute time takes priority. Otherwise durationSeconds is guaranteed to have a
        // value, because TryResolveSchedule returns true only after setting one of the two.
        if (fireAtUtc.HasValue)
        {
            started = svc.TryStartAt(fireAtUtc.Value, label, out timerId, out error);
        }
        else
        {
            started = svc.TryStart(durationSeconds.Value, label, out timerId, out error);
        }

        if (!started)
        {
            call.ResponseJson =
                "{\"result\":\"error\",\"message\":\"" + AssistantFunctionJson.Escape(error ?? "timer_failed") + "\"}";
            Debug.LogWarning($"[Function Calling] start_timer 拒否 id={callId} → {error}");
            return;
        }

        var sb = new StringBuilder(256);
        sb.Append("{\"result\":\"ok\",\"message\":\"timer started\",\"timer_id\":\"");
        sb.Append(AssistantFunctionJson.Escape(timerId));
        sb.Append("\",\"active_count\":");
        sb.Append(svc.ActiveCount.ToString(CultureInfo.InvariantCulture));

        if (fireAtJst.HasValue)
        {
            sb.Append(",\"fire_at_jst\":\"");
            sb.Append(AssistantFunctionJson.Escape(
                fireAtJst.Value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)));
            sb.Append("\"");

            // Remaining seconds are measured from now rather than from the parse, then rounded and
            // clamped to at least 1. For example, a fire time 90.4 s away reports 90, and a
            // negative gap would report 1.
            int sec = Mathf.Max(1, Mathf.RoundToInt((float)(fireAtUtc.Value - DateTimeOffset.UtcNow).TotalSeconds));
            sb.Append(",\"duration_seconds\":");
            sb.Append(sec.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            // The duration is echoed rounded to whole seconds with the same lower bound of 1; for
            // example, 0.3 reports 1 and 150.0 reports 150.
            int seconds = Mathf.Max(1, Mathf.RoundToInt(durationSeconds.Value));
            sb.Append(",\"duration_seconds\":");
            sb.Append(seconds.ToString(CultureInfo.InvariantCulture));
        }
        sb.Append('}');

        call.ResponseJson = sb.ToString();
        Debug.Log($"<color=lime>[Function Calling] start_timer 開始 id={callId} → timer_id={timerId} response={call.ResponseJson}</color>");
    }

    /// <summary>
    /// Builds key=value pairs joined by a comma, used only for log lines. Null or empty args give
    /// an empty string, and null values print as empty.
    /// </summary>
    private static string FormatArgs(IReadOnlyDictionary<string, string> args)
    {
        if (args == null || args.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (var kv in args)
        {
            if (sb.Length > 0)
            {
                sb.Append(", ");
            }

            sb.Append(kv.Key).Append('=').Append(kv.Value ?? string.Empty);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Precedence is fire_at, datetime, duration_seconds, seconds, duration_minutes, minutes, and
    /// the first usable key wins. A present but unparsable fire_at fails outright and does not fall
    /// back to a duration. Minutes become seconds, so 2.5 minutes gives 150.
    /// </summary>
    private static bool TryResolveSchedule(
        IReadOnlyDictionary<string, string> args,
        out float? durationSeconds,
        out DateTimeOffset? fireAtUtc,
        out DateTimeOffset? fireAtJst,
        out string errorMessage)
    {
        durationSeconds = null;
        fireAtUtc = null;
        fireAtJst = null;
        // This default message is returned only when no key yields a usable value.
        errorMessage = "duration_seconds, duration_minutes, or fire_at is required";

        if (args == null || args.Count == 0)
        {
            return false;
        }

        if (TryGetNonEmpty(args, "fire_at", out string fireAtText)
            || TryGetNonEmpty(args, "datetime", out fireAtText))
        {
            if (!TryParseFireAtJst(fireAtText, out DateTimeOffset jst, out DateTimeOffset utc, out string parseError))
            {
                errorMessage = parseError;
                return false;
            }

            fireAtJst = jst;
            fireAtUtc = utc;
            errorMessage = null;
            return true;
        }

        if (TryGetPositiveFloat(args, "duration_seconds", out float seconds)
            || TryGetPositiveFloat(args, "seconds", out seconds))
        {
            durationSeconds = seconds;
            errorMessage = null;
            return true;
        }

        if (TryGetPositiveFloat(args, "duration_minutes", out float minutes)
            || TryGetPositiveFloat(args, "minutes", out minutes))
        {
            durationSeconds = minutes * 60f;
            errorMessage = null;
            return true;
        }

        return false;
    }

    private static bool TryGetNonEmpty(IReadOnlyDictionary<string, string> args, string key, out string value)
    {
        // Whitespace-only text counts as missing, and the value handed back is trimmed.
        value = null;
        if (!args.TryGetValue(key, out string raw))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        value = raw.Trim();
        return true;
    }

    /// <summary>fire_at をユーザーの体感どおり日本時間として解釈する。</summary>
    private static bool TryParseFireAtJst(string text, out DateTimeOffset fireAtJst, out DateTimeOffset fireAtUtc, out string errorMessage)
    {
        // An offset-looking string that parses keeps its own offset. Any other text is a Japan
        // wall-clock time, converted with the system zone, or with a fixed +9 hours when that zone
        // cannot be found. An offset-looking string that fails DateTimeOffset parsing still falls
        // through to the wall-clock formats below.
        fireAtJst = default;
        fireAtUtc = default;
        errorMessage = "invalid fire_at";

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string trimmed = text.Trim();

        if (LooksLikeDateTimeWithOffset(trimmed))
        {
            if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset withOffset))
            {
                fireAtUtc = withOffset.ToUniversalTime();
                if (!TryConvertUtcToJapan(fireAtUtc, out fireAtJst))
                {
                    // A fixed +9 hours matches Japan time, because Japan observes no daylight
                    // saving.
                    fireAtJst = fireAtUtc.ToOffset(TimeSpan.FromHours(9));
                }

                errorMessage = null;
                return true;
            }
        }

        if (!TryFindJapanTimeZone(out TimeZoneInfo jst))
        {
            if (DateTime.TryParseExact(trimmed, FireAtFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fallback)
                || DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out fallback))
            {
                fireAtJst = new DateTimeOffset(DateTime.SpecifyKind(fallback, DateTimeKind.Unspecified), TimeSpan.FromHours(9));
                fireAtUtc = fireAtJst.ToUniversalTime();
                errorMessage = null;
                return true;
            }

            errorMessage = "invalid fire_at format";
            return false;
        }

        if (!DateTime.TryParseExact(trimmed, FireAtFormats,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
            && !DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
        {
            errorMessage = "invalid fire_at format";
            return false;
        }

        DateTime unspecified = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
        DateTime utc = TimeZoneInfo.ConvertTimeToUtc(unspecified, jst);
        fireAtUtc = new DateTimeOffset(utc, TimeSpan.Zero);
        // fireAtJst is derived back from the UTC instant, so both outputs denote the same moment.
        fireAtJst = TimeZoneInfo.ConvertTime(fireAtUtc, jst);
        errorMessage = null;
        return true;
    }

    /// <summary>
    /// Counts a trailing Z, any '+', or a '-' after the T (or the first space) as an explicit
    /// offset. Only dashes after that separator count, so the date's own dashes are ignored. For
    /// example, 15:00-05:00 after the T matches, while a bare date with no T or space returns
    /// false.
    /// </summary>
    private static bool LooksLikeDateTimeWithOffset(string text)
    {
        if (text.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (text.IndexOf('+') >= 0)
        {
            return true;
        }

        int tIdx = text.IndexOf('T');
        if (tIdx < 0)
        {
            tIdx = text.IndexOf(' ');
        }

        if (tIdx < 0)
        {
            return false;
        }

        string tail = text.Substring(tIdx + 1);
        return tail.LastIndexOf('-') > 0;
    }

    private static bool TryConvertUtcToJapan(DateTimeOffset utc, out DateTimeOffset jst)
    {
        jst = default;
        if (!TryFindJapanTimeZone(out TimeZoneInfo zone))
        {
            return false;
        }

        jst = TimeZoneInfo.ConvertTime(utc, zone);
        return true;
    }

    /// <summary>
    /// Tries the IANA id first and then the Windows id, because which naming a system's zone store
    /// accepts differs by platform. A missing or invalid zone moves on to the next id; false with
    /// null means neither id resolved.
    /// </summary>
    private static bool TryFindJapanTimeZone(out TimeZoneInfo timeZone)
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
                // 次のIDを試す
            }
            catch (InvalidTimeZoneException)
            {
                // 次のIDを試す
            }
        }

        timeZone = null;
        return false;
    }

    /// <summary>
    /// Parses with the invariant culture first and then the current culture, so a comma-decimal
    /// form can succeed on machines that use it. Zero, negative values and unparsable text return
    /// false, which lets TryResolveSchedule try the next key.
    /// </summary>
    private static bool TryGetPositiveFloat(
        IReadOnlyDictionary<string, string> args,
        string key,
        out float value)
    {
        value = 0f;
        if (!args.TryGetValue(key, out string raw))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        if (!float.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            if (!float.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return false;
            }
        }

        return value > 0f;
    }

    /// <summary>
    /// Besides the declared parameter names, this list includes the seconds, minutes and datetime
    /// aliases that TryResolveSchedule also accepts.
    /// </summary>
    private static readonly string[] ArgKeys =
    {
        "duration_seconds",
        "duration_minutes",
        "seconds",
        "minutes",
        "fire_at",
        "datetime",
        "label",
    };

    /// <summary>
    /// Exact layouts tried before the lenient parse; whichever one matches is read as Japan
    /// wall-clock time.
    /// </summary>
    private static readonly string[] FireAtFormats =
    {
        "yyyy-MM-dd'T'HH:mm:ss",
        "yyyy-MM-dd'T'HH:mm",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm",
        "yyyy/MM/dd HH:mm:ss",
        "yyyy/MM/dd HH:mm",
    };
}
