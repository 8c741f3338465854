/*
 * Exposes music and video playback control to the assistant's function-calling model. It publishes
 * a JSON schema and a usage hint that steer when and how the model calls it. For each call, it
 * turns the string arguments into typed values, passes them to a media control service, and writes
 * a JSON result into call.ResponseJson. Work runs inside ctx.RunOnMainThreadAsync. The query
 * actions get_volume, get_now_playing and get_shuffle return structured fields and a spoken
 * fallback phrase, while other actions report a playback state derived from the service message. A
 * failed validation returns an error JSON early, without calling the service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// 音楽・動画再生の操作（「カラオケかけて」等）。
/// </summary>
public sealed class ControlMediaFunction : AssistantFunction
{
    public const string FunctionName = "control_media";

    /// <summary>
    /// Evaluated on every IsEnabled read, so the function can be switched on or off while running;
    /// a null delegate is replaced by one returning false, which keeps the function disabled.
    /// </summary>
    private readonly Func<bool> _isEnabled;
    private readonly IMediaControlService _media;

    public ControlMediaFunction(Func<bool> isEnabled)
    {
        _isEnabled = isEnabled ?? (() => false);
        // Created once per instance and reused for every call.
        _media = MediaControlServiceFactory.Create();
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    /// <summary>
    /// Names looked up in call.Args by ExecuteOnMainThread; the values arrive as strings even where
    /// the schema declares integer or boolean, which is why volume and shuffle are parsed by hand.
    /// </summary>
    private static readonly string[] ArgKeys =
    {
        "action", "query", "kind", "artist", "volume", "shuffle",
    };

    public override string BuildDeclarationJson()
    {
        // The description text carries the routing rules for the model. An action value sent from
        // the enum is parsed by MediaActionParse.TryParse, and a value it rejects ends the call
        // with the invalid-action error.
        return
            "{\"name\":\"control_media\"," +
            "\"description\":\"音楽や動画の再生を操作する。" +
            "プレイリスト名・曲名が曖昧なときや複数候補があり得るときは、この関数を呼ぶ前にユーザーへ確認すること。" +
            "アーティスト名だけの依頼では、曲名を聞く前にこの関数を呼ばないこと。" +
            "意図が確定してから action=play と kind / query（必要なら artist / shuffle）を渡す。" +
            "kind=playlist の query はユーザーが言ったプレイリスト名をできるだけそのまま使う。修飾があるときは落とさない（例: 「プレイリストの琴のカラオケを再生して」→ query=琴のカラオケ、「カラオケを再生して」→ query=カラオケ）。会話の文脈から言っていないアーティスト名などを勝手に足さない。" +
            "kind=artist はユーザーが全部／すべて等と答えたあと、ライブラリ内のそのアーティスト曲をすべて再生するときだけ使う。" +
            "「次の曲」「スキップ」は action=next。" +
            "「前の曲」「前に戻して」は action=previous。" +
            "〇〇をシャッフル再生／ランダム再生（プレイリスト・曲名など対象あり）→ action=play と kind/query と shuffle=true。" +
            "シャッフルモードオン／ランダム再生（対象なし）→ action=shuffle_on。" +
            "「シャッフルモードオフ／やめて／順番再生」→ action=shuffle_off。" +
            "shuffle_on/off は再生を開始しない（設定だけ切り替える）。" +
            "「シャッフルモードは？」「シャッフルオン？」→ action=get_shuffle（推測で答えず、必ず結果の shuffle を伝える）。" +
            "「今何の曲？」「曲名教えて」「誰の歌？」は action=get_now_playing（推測で答えず、必ず結果の artist / title を伝える）。" +
            "現在の音楽の音量を聞かれたら action=get_volume（推測で答えず、必ずこの関数の結果の volume を伝える）。キャラの声の音量には control_speech_volume を使う。" +
            "音量を数値で指定するときは action=set_volume と volume に 0〜100 の整数を渡す（例: volume=40）。volume に action などの文字列を入れない。上げ下げだけなら volume_up / volume_down。" +
            "見つかるかどうかは推測せず、この関数の結果で判断する。" +
            "action は play_pause / play / pause / next / previous / shuffle_on / shuffle_off / get_shuffle / get_now_playing / volume_up / volume_down / set_volume / get_volume / mute_toggle。\"," +
            "\"parameters\":{\"type\":\"object\",\"properties\":{" +
            "\"action\":{\"type\":\"string\",\"enum\":[\"play_pause\",\"play\",\"pause\",\"next\",\"previous\",\"shuffle_on\",\"shuffle_off\",\"get_shuffle\",\"get_now_playing\",\"volume_up\",\"volume_down\",\"set_volume\",\"get_volume\",\"mute_toggle\"]," +
            "\"description\":\"実行する操作。next=次の曲 / previous=前の曲 / shuffle_on=シャッフルモードON / shuffle_off=シャッフルモードOFF / get_shuffle=シャッフル状態確認 / get_now_playing=再生中の曲名・アーティスト\"}," +
            "\"kind\":{\"type\":\"string\",\"enum\":[\"playlist\",\"track\",\"artist\"]," +
            "\"description\":\"play 時の対象種別。playlist=プレイリスト、track=曲、artist=ライブラリ内のそのアーティスト曲をすべて再生（全部／すべて等のあと）\"}," +
            "\"query\":{\"type\":\"string\"," +
            "\"description\":\"再生したいプレイリスト名・曲名・アーティスト名。ユーザーの言い方をそのまま使う（勝手に言い換え・付加禁止）。例: カラオケ, アニソン, DESIRE\"}," +
            "\"artist\":{\"type\":\"string\"," +
            "\"description\":\"kind=track のときのアーティスト名（任意）。例: 小田和正\"}," +
            "\"shuffle\":{\"type\":\"boolean\"," +
            "\"description\":\"action=play のときのみ。true=シャッフルで再生、false=順番再生。省略=シャッフル設定を変更しない\"}," +
            "\"volume\":{\"type\":\"integer\",\"minimum\":0,\"maximum\":100," +
            "\"description\":\"action=set_volume のときの音量（0〜100）。例: 50\"}" +
            "},\"required\":[\"action\"]}}";
    }

    public override string BuildUsageHint()
    {
        // Begins with a newline and a dash, so it forms one bullet item; it also sends dance,
        // voice-volume and stop requests to other functions instead of this one.
        return
            "\n- ユーザーが再生・スキップ・音楽の音量・シャッフル・再生中の曲情報などを依頼したら control_media を使います。" +
            "ただし「〜ダンス踊って」等のダンス依頼には play_dance を使い、control_media は呼ばない。ダンスの BGM は play_dance が内蔵再生する。" +
            "ただしプレイリスト／曲のどれか曖昧なとき、同名曲が複数あり得るとき、自信がないときは、先にユーザーへ確認し、確定してから呼び出してください（確認前に呼び出さない）。" +
            "アーティスト名だけの依頼（例: 「中森明菜を再生して」）では control_media を呼ばず、先に「どの曲を再生しますか？」と聞いてください。" +
            "ユーザーが「全部」「すべて」「全部の曲」などと答えたら action=play と kind=artist と query=アーティスト名で呼び出します。" +
            "曲名が確定したら kind=track（分かるとき artist も付ける）。プレイリストは kind=playlist。" +
            "query はユーザーが言った名前をそのまま使う。「〇〇のカラオケ」など修飾付きなら query も修飾込み（削らない）。言っていない名前を会話文脈から勝手に付けない。" +
            "「アニソンのプレイリストをシャッフル再生」「カラオケをランダム再生」など対象あり → action=play, kind=playlist（または track）, query=…, shuffle=true。" +
            "「カラオケのプレイリストを再生」などシャッフル言及なし → action=play, kind=playlist, query=…（shuffle は省略）。" +
            "「シャッフルモードオン」「ランダム再生」（対象なし）→ action=shuffle_on。" +
            "「シャッフルモードオフ」「やめて」「順番再生」→ action=shuffle_off。" +
            "shuffle_on/off は再生を開始しない。" +
            "「シャッフルモードは？」「シャッフルオン？」「ランダム再生になってる？」→ action=get_shuffle（返ってきた shuffle をそのまま伝える。推測禁止）。" +
            "「次の曲」「スキップして」は action=next。" +
            "「前の曲」「前に戻して」は action=previous。" +
            "「今何の曲？」「曲名教えて」「誰の歌？」は action=get_now_playing で取得し、返ってきた artist / title をそのまま伝えてください（推測禁止）。" +
            "「音楽の音量は？」「今の音量は？」などは action=get_volume で取得し、返ってきた volume（0〜100）をそのまま伝えてください（推測禁止）。" +
            "「音量を40にして」など数値指定は action=set_volume と volume=40（整数 0〜100。文字列不可）。上げて／下げてだけなら volume_up / volume_down。" +
            "「声の音量」「あなたの声」は control_speech_volume を使います。" +
            "「ストップ」「停止」「やめて」「音楽停止」「ミュージック停止」は stop_activity を使ってください（control_media ではない）。" +
            "関数が error を返したときだけ見つからなかったと伝え、candidates があれば候補を案内してください。" +
            "playback が started のときだけ再生できたと伝えてください。";
    }

    public override string BuildDefaultResponseJson()
    {
        // A generic failure result with no action or playback fields.
        return "{\"result\":\"error\",\"message\":\"media_control_failed\"}";
    }

    public override System.Threading.Tasks.Task ExecuteAsync(
        AssistantFunctionContext ctx,
        AssistantFunctionCall call)
    {
        // All argument handling and service calls happen inside the delegate given to
        // RunOnMainThreadAsync, and the caller awaits the task it returns.
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        // A missing id becomes an empty string so the log lines still format.
        string id = call.Id ?? string.Empty;
        // TryGetValue leaves the variable null when the key is absent. Each value is then
        // normalized, with blank strings becoming null, so the service sees either null or trimmed
        // text; kind is also lowercased, e.g. " Playlist " becomes "playlist".
        call.Args.TryGetValue("action", out var actionRaw);
        call.Args.TryGetValue("query", out var query);
        call.Args.TryGetValue("kind", out var kind);
        call.Args.TryGetValue("artist", out var artist);
        call.Args.TryGetValue("volume", out var volumeRaw);
        call.Args.TryGetValue("shuffle", out var shuffleRaw);
        query = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
        kind = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToLowerInvariant();
        artist = string.IsNullOrWhiteSpace(artist) ? null : artist.Trim();
        // Parsed before the action is validated; an unparseable volume simply becomes null and
        // only matters for set_volume.
        int? volumePct = TryParseVolumePercent(volumeRaw);
        // Null means the argument was absent or unrecognized and is passed on unchanged; the
        // schema defines omission as leaving the shuffle setting as it is.
        bool? shuffle = TryParseShuffleFlag(shuffleRaw);

        // Logs the raw volume and shuffle strings rather than the parsed values, so a parse miss
        // shows up when compared with the service result.
        Debug.Log(
            $"<color=cyan>[Function Calling] control_media 呼び出し id={id} action='{actionRaw}' kind='{kind}' query='{query}' artist='{artist}' volume='{volumeRaw}' shuffle='{shuffleRaw}'</color>");

        if (!MediaActionParse.TryParse(actionRaw, out var action))
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"action is required or invalid\"}";
            Debug.LogWarning($"[Function Calling] control_media 失敗 id={id} → invalid action");
            return;
        }

        // set_volume needs a number before the service is touched, e.g. volume "loud" parses to
        // null and the call stops here with an error.
        if (action == MediaAction.SetVolume && !volumePct.HasValue)
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"volume (0-100) is required for set_volume\"}";
            Debug.LogWarning($"[Function Calling] control_media 失敗 id={id} → set_volume without volume");
            return;
        }

        // The one service call for every action; the branches below only shape the response from
        // ok and message.
        bool ok = _media.TryExecute(action, query, kind, artist, volumePct, shuffle, out string message);
        // get_volume reads the level from a separate system volume service instead of parsing
        // message. If that read fails, the result stays ok but carries only the message, with no
        // volume or muted fields.
        if (ok && action == MediaAction.GetVolume)
        {
            if (SystemVolumeServiceFactory.Create().TryGetVolume(out int pct, out bool muted, out _))
            {
                call.ResponseJson =
                    "{\"result\":\"ok\",\"action\":\"get_volume\"," +
                    $"\"volume\":{pct},\"muted\":{(muted ? "true" : "false")}," +
                    $"\"message\":\"{AssistantFunctionJson.Escape(message ?? $"volume {pct}")}\"}}";
                ctx?.ScheduleQueryToolSpeechFallback(BuildGetVolumeFallbackPhrase(pct, muted));
            }
            else
            {
                call.ResponseJson =
                    "{\"result\":\"ok\",\"action\":\"get_volume\"," +
                    $"\"message\":\"{AssistantFunctionJson.Escape(message ?? string.Empty)}\"}}";
            }
        }
        else if (ok && action == MediaAction.GetNowPlaying &&
                 MacMediaControlService.TryParseNowPlayingMessage(message, out var nowArtist, out var nowTitle))
        {
            call.ResponseJson =
                "{\"result\":\"ok\",\"action\":\"get_now_playing\"," +
                $"\"artist\":\"{AssistantFunctionJson.Escape(nowArtist)}\"," +
                $"\"title\":\"{AssistantFunctionJson.Escape(nowTitle)}\"," +
                $"\"message\":\"{AssistantFunctionJson.Escape(BuildNowPlayingFallbackPhrase(nowArtist, nowTitle))}\"}}";
            ctx?.ScheduleQueryToolSpeechFallback(
                BuildNowPlayingFallbackPhrase(nowArtist, nowTitle));
        }
        else if (ok && action == MediaAction.GetShuffle &&
                 MacMediaControlService.TryParseGetShuffleMessage(message, out var shuffleOn, out var shuffleApp))
        {
            call.ResponseJson =
                "{\"result\":\"ok\",\"action\":\"get_shuffle\"," +
                $"\"shuffle\":{(shuffleOn ? "true" : "false")}," +
                $"\"app\":\"{AssistantFunctionJson.Escape(shuffleApp ?? string.Empty)}\"," +
                $"\"message\":\"{AssistantFunctionJson.Escape(BuildGetShuffleFallbackPhrase(shuffleOn))}\"}}";
            ctx?.ScheduleQueryToolSpeechFallback(BuildGetShuffleFallbackPhrase(shuffleOn));
        }
        else
        {
            // Used for all other actions, and for query actions whose message failed to parse. The
            // response carries result, the action in its wire form, a playback state and the raw
            // message.
            string playback = ResolvePlaybackState(ok, message);
            call.ResponseJson =
                $"{{\"result\":\"{(ok ? "ok" : "error")}\"," +
                $"\"action\":\"{AssistantFunctionJson.Escape(MediaActionParse.ToWireString(action))}\"," +
                $"\"playback\":\"{playback}\"," +
                $"\"message\":\"{AssistantFunctionJson.Escape(message ?? string.Empty)}\"}}";
            // A spoken hint telling the user to pick the item themselves is scheduled only when
            // the service reports that it opened a player instead of starting playback.
            if (ok && playback == "player_opened")
            {
                ctx?.ScheduleQueryToolSpeechFallback(BuildPlayerOpenedFallbackPhrase(query, kind));
            }
        }

        // Success is logged at Log level and failure at warning level, both with the parsed action
        // and the service message.
        if (ok)
        {
            Debug.Log(
                $"<color=lime>[Function Calling] control_media 実行 id={id} → {action} ({message})</color>");
        }
        else
        {
            Debug.LogWarning(
                $"[Function Calling] control_media 失敗 id={id} → {action} ({message})");
        }
    }

    /// <summary>
    /// Public, unlike the other phrase builders here.
    /// </summary>
    public static string BuildGetShuffleFallbackPhrase(bool enabled)
    {
        return enabled ? "シャッフルはオンです。" : "シャッフルはオフです。";
    }

    private static string BuildGetVolumeFallbackPhrase(int pct, bool muted)
    {
        // A muted state still reports the level, e.g. pct 30 with muted true gives the sentence
        // with 30 plus a muted note.
        if (muted)
        {
            return $"音楽の音量は{pct}で、ミュート中です。";
        }

        return $"音楽の音量は{pct}です。";
    }

    /// <summary>
    /// Picks the fullest sentence the data allows, in this order: artist and title, title only,
    /// artist only, or a could-not-read message. Null and whitespace-only values count as missing,
    /// e.g. artist "  " with title "DESIRE" yields the title-only sentence.
    /// </summary>
    private static string BuildNowPlayingFallbackPhrase(string artist, string title)
    {
        string a = (artist ?? string.Empty).Trim();
        string t = (title ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(t))
        {
            return $"今かかっているのは{a}の{t}です。";
        }

        if (!string.IsNullOrEmpty(t))
        {
            return $"今かかっているのは{t}です。";
        }

        if (!string.IsNullOrEmpty(a))
        {
            return $"今かかっているのは{a}の曲です。";
        }

        return "再生中の曲情報が取れませんでした。";
    }

    /// <summary>
    /// The wording depends on whether a query exists and on kind. kind is compared ignoring case,
    /// and track or a null kind both fall through to the last, generic sentence.
    /// </summary>
    private static string BuildPlayerOpenedFallbackPhrase(string query, string kind)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return "音楽プレイヤーを開いたよ。そこで聴きたい曲を選んで再生してね。";
        }

        if (string.Equals(kind, "playlist", StringComparison.OrdinalIgnoreCase))
        {
            return $"音楽プレイヤーを開いたよ。プレイリストの「{query}」を探して再生してね。";
        }

        if (string.Equals(kind, "artist", StringComparison.OrdinalIgnoreCase))
        {
            return $"音楽プレイヤーを開いたよ。「{query}」の曲を探して再生してね。";
        }

        return $"音楽プレイヤーを開いたよ。「{query}」を探して再生してね。";
    }

    /// <summary>0～100 を音量%として解釈する（小数・「%」付きも丸める）。</summary>
    private static int? TryParseVolumePercent(string raw)
    {
        // Blank or missing input means no volume, not zero.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Only trailing percent signs are removed. The code tries an invariant integer parse, then
        // a ja-JP integer parse, then an invariant float parse rounded by Mathf.RoundToInt, each
        // only if the previous one failed; e.g. "40%" gives 40, "40.6" gives 41 and "abc" gives
        // null.
        string trimmed = raw.Trim().TrimEnd('%');
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
        {
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.GetCultureInfo("ja-JP"), out parsed))
            {
                if (!float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                {
                    return null;
                }

                parsed = Mathf.RoundToInt(f);
            }
        }

        // Out-of-range numbers are clamped rather than rejected, e.g. "150" becomes 100 and "-5"
        // becomes 0.
        return Mathf.Clamp(parsed, 0, 100);
    }

    /// <summary>
    /// After trimming and lowercasing, accepts true/1/yes/on and false/0/no/off, e.g. " ON " gives
    /// true. Anything else, such as "maybe", gives null rather than false, so an unrecognized value
    /// leaves shuffle unchanged instead of forcing sequential play.
    /// </summary>
    private static bool? TryParseShuffleFlag(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string t = raw.Trim().ToLowerInvariant();
        if (t == "true" || t == "1" || t == "yes" || t == "on")
        {
            return true;
        }

        if (t == "false" || t == "0" || t == "no" || t == "off")
        {
            return false;
        }

        return null;
    }

    /// <summary>
    /// Maps the service outcome to the playback field: "failed" when not ok, "player_opened" when
    /// message contains that token anywhere (ignoring case), otherwise "started". Successful
    /// non-play actions such as next or volume_up therefore also report "started".
    /// </summary>
    private static string ResolvePlaybackState(bool ok, string message)
    {
        if (!ok)
        {
            return "failed";
        }

        if (!string.IsNullOrEmpty(message) &&
            message.IndexOf("player_opened", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "player_opened";
        }

        return "started";
    }
}
