/*
 * Turns a conversation transcript into memory-update JSON through the shared GeminiRestClient
 * instance. The extraction method first checks for blank input and the client's retry wait, then
 * builds a Japanese prompt that embeds the existing memory and the conversation time in JST, and
 * sends one low-temperature JSON request. The client's result flags become a (json, skipped) pair,
 * where skipped is true only for the retry wait or a rate limit. Connection status and model name
 * are mirrored into CompanionMemoryRestStatus, both from the early exits and through a status
 * callback during the request.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using VrmAiFriend;

/// <summary>
/// Gemini REST API で、記憶の「抽出」（JSON 文字列）だけ実行する。会話記録からの記憶更新に利用する。
/// </summary>
public static class CompanionMemoryExtractor
{
    /// <summary>
    /// 優先モデル名。
    /// </summary>
    public static string PreferredModelName => GeminiRestClient.Instance.PreferredModelName;
    /// <summary>
    /// 抽出リクエストを実行可能か。全候補失敗後の再試行待機中は false。
    /// </summary>
    public static bool CanAttemptExtraction()
    {
        // Pure pass-through to the client. No extraction-specific state is kept here.
        return GeminiRestClient.Instance.CanAttemptRequest();
    }

    /// <summary>再試行可能になるまでの概算分数（待機中のみ有効）。</summary>
    public static float GetMinutesUntilNextAttempt()
    {
        return GeminiRestClient.Instance.GetMinutesUntilNextAttempt();
    }

    /// <summary>
    /// 会話ログから記憶用の JSON を抽出する。戻り値は（JSON 文字列, 待機中またはレート制限で見送ったか）。
    /// </summary>
    /// <param name="retryOnRateLimit">
    /// true: 429 で 10 分待機を立てる（日次記憶更新用）。
    /// false: 429 時はスキップのみで待機状態を立てない（記憶プレビュー等）。
    /// </param>
    public static async Task<System.ValueTuple<string, bool>> ExtractFactsJsonAsync(
        string conversationTranscript,
        string existingMemoryJson = "",
        DateTime? conversationUtc = null,
        bool retryOnRateLimit = true)
    {
        // Blank input returns (null, false) without calling the client or changing the shown
        // status.
        if (string.IsNullOrWhiteSpace(conversationTranscript))
        {
            return new System.ValueTuple<string, bool>(null, false);
        }

        // Checked before building the prompt, so no request text is built while the client is
        // waiting to retry.
        if (!CanAttemptExtraction())
        {
            float minutes = GetMinutesUntilNextAttempt();
            CompanionMemoryRestStatus.SetConnectionStatus("再試行待機");
            Debug.Log($"<color=yellow>CompanionMemoryExtractor: 全モデル失敗後の再試行待機中です（あと約 {minutes:F1} 分）。</color>");
            return new System.ValueTuple<string, bool>(null, true);
        }

        // DateTime.ToUniversalTime treats Local and Unspecified kinds as local time and leaves Utc
        // values unchanged. The prompt then converts this value to JST.
        DateTime conversationTimeUtc = (conversationUtc ?? DateTime.UtcNow).ToUniversalTime();
        string prompt = BuildExtractionPrompt(conversationTranscript, existingMemoryJson, conversationTimeUtc);
        // A low temperature and a JSON MIME type push the model toward the single JSON object the
        // prompt asks for. HandleStatusChanged forwards each model and status change while the
        // client works.
        var request = new GeminiRestRequest
        {
            Prompt = prompt,
            Temperature = 0.1f,
            ResponseMimeType = "application/json",
            LogContext = "CompanionMemoryExtractor",
            BusyStatus = "抽出中...",
            OnStatusChanged = HandleStatusChanged,
        };
        GeminiRestResult outcome = await GeminiRestClient.Instance.GenerateContentAsync(request);

        // Key problems are checked before the cooldown and text, and they return skipped = false,
        // so callers do not treat them as something to retry later.
        if (outcome.ApiKeyMissing)
        {
            CompanionMemoryRestStatus.SetConnectionStatus("エラー");
            return new System.ValueTuple<string, bool>(null, false);
        }

        if (outcome.ApiKeyInvalid)
        {
            CompanionMemoryRestStatus.SetConnectionStatus("認証失敗");
            return new System.ValueTuple<string, bool>(null, false);
        }

        if (outcome.CooldownActive)
        {
            return new System.ValueTuple<string, bool>(null, true);
        }

        // Any non-blank text wins over the rate-limit flag checked below. Only code fences and
        // outer whitespace are stripped, and the JSON is not parsed here.
        if (!string.IsNullOrWhiteSpace(outcome.Text))
        {
            return new System.ValueTuple<string, bool>(NormalizeJsonPayload(outcome.Text), false);
        }

        if (outcome.RateLimitExceeded)
        {
            // In this method the flag only decides whether GeminiApiErrorLogger.LogRateLimit is
            // called. Both branches return skipped = true.
            string message = retryOnRateLimit
                ? "全モデルの接続に失敗しました。10 分後に FallbackModelNames の先頭から再試行します。"
                : "レート制限 (HTTP 429) のため事実抽出を見送りました。会話記録は次回起動時に再試行されます。";
            if (retryOnRateLimit)
            {
                GeminiApiErrorLogger.LogRateLimit("CompanionMemoryExtractor", message);
            }

            return new System.ValueTuple<string, bool>(null, true);
        }

        // Every other failure, such as an empty reply without a rate limit, returns (null, false).
        return new System.ValueTuple<string, bool>(null, false);
    }

    /// <summary>記憶抽出の接続状態を <see cref="CompanionMemoryRestStatus"/> へ反映する。</summary>
    private static void HandleStatusChanged(string modelName, string status)
    {
        // The model name is set before the status, so the status shown belongs to the reported
        // model.
        CompanionMemoryRestStatus.SetModelName(modelName);
        CompanionMemoryRestStatus.SetConnectionStatus(status);
    }

    private static string BuildExtractionPrompt(string conversationTranscript, string existingMemoryJson, DateTime conversationUtc)
    {
        // The same JST string fills the example date format and the default date rule, so fact
        // prefixes match the conversation time unless the log states another date.
        string conversationJst = CompanionMemoryManager.FormatConversationDateTimeJst(conversationUtc);

        var builder = new System.Text.StringBuilder(2048);
        builder.AppendLine("以下の会話ログから、ユーザーについて「数日〜数週間後の会話でも役立つ」重要な情報だけを抽出してください。");
        builder.AppendLine("迷ったら記憶しないでください。少数精鋭で構いません。");
        builder.AppendLine("既存の記憶と重複・言い換えにすぎる内容は含めず、新しい情報のみ返してください。");
        builder.AppendLine("該当が無い場合は空の配列を返してください（無理に埋めない）。");
        builder.AppendLine();
        builder.AppendLine("## 記憶してよいもの（例）");
        builder.AppendLine("- 名前・呼び方、家族・恋人・ペットなど人間関係");
        builder.AppendLine("- 仕事・学校・趣味・好み・苦手なこと（継続的なもの）");
        builder.AppendLine("- 健康・生活上の継続的な事情（アレルギー、通勤、習慣など）");
        builder.AppendLine("- ユーザーが「覚えて」「これから〜する」と明示した予定や目標");
        builder.AppendLine("- AI キャラへの接し方・口調・やってほしい／ほしくないこと");
        builder.AppendLine();
        builder.AppendLine("## 記憶してはいけないもの（例）");
        builder.AppendLine("- その場限りの確認：今何時、今日何日、今日の天気、ニュース、バッテリー残量");
        builder.AppendLine("- あいづち・つぶやきだけ：「うん」「へえ」「う〜」「どうしよう…」「うーん」（事情や予定が一緒に無いもの）");
        builder.AppendLine("- 言いよどみ・言い直しだけで、内容が確定していない発話");
        builder.AppendLine("- 常識・一般知識・雑学・用語説明・クイズの答え（太陽は東から昇る、等。ユーザー固有でない）");
        builder.AppendLine("- AI がその場で答えた一般論や雑談のオチ");
        builder.AppendLine("- 単発の操作：曲・プレイリスト再生、音量、アプリ起動、検索、タイマー設定そのもの");
        builder.AppendLine("- 一時的な PC／端末の状態、エラー、接続トラブル、いま何をしているかだけの瞬間");
        builder.AppendLine("- Function Calling／ツール実行のログや結果そのもの（天気の数値、検索結果、曲名の羅列）");
        builder.AppendLine("- つなぎ直しの一言（聞こえてるよ、等）");
        builder.AppendLine("- ユーザーが「覚えて」と言っても、上記に当たる内容は記憶しない");
        builder.AppendLine();
        builder.AppendLine("操作の裏にある継続的な好み（例: 雨の日は外出したくない）は記憶してよい。");
        builder.AppendLine("つぶやきに続ける事情が付いているとき（例: どうしよう、来月から一人暮らし）は、事情・予定だけ記憶する。");
        builder.AppendLine();
        builder.AppendLine("この会話の日時（日本時間）は " + conversationJst + " です。");
        builder.AppendLine("facts の各要素は、必ず次の形式にしてください: \"YYYY-MM-DD HH:mm: 事実の内容\"");
        builder.AppendLine("日時は原則として会話日時 " + conversationJst + " を使ってください（会話中に別の日時が明示されていればそちらを優先）。");
        builder.AppendLine("プロフィール（profile）には日時を付けないでください。");
        builder.AppendLine("profile の key は短い項目名（例: 名前、職業、趣味）にしてください。");
        builder.AppendLine("userName には、ユーザー本人の呼び名だけを入れてください（例: 太郎、先輩）。");
        builder.AppendLine("家族・ペット・苗字だけの事実は userName に入れず、profile または facts へ。");
        builder.AppendLine("「名前では呼ばない」のような接し方は profile へ。分からなければ userName は空文字。");
        builder.AppendLine("返答は必ず次の JSON 形式のみで返してください（説明文や Markdown は不要）:");
        // The sample shape, with userName, profile as key/value pairs and facts as strings,
        // matches the fields of MemoryUpdatePayload in MemoryData.cs.
        builder.AppendLine("{\"userName\":\"太郎\",\"profile\":[{\"key\":\"項目名\",\"value\":\"値\"}],\"facts\":[\"2026-07-21 15:30: 事実1\"]}");
        builder.AppendLine();
        builder.AppendLine("## 既存の記憶");
        // Blank existing memory is sent as "{}", so the section is never empty.
        builder.AppendLine(string.IsNullOrWhiteSpace(existingMemoryJson) ? "{}" : existingMemoryJson.Trim());
        builder.AppendLine();
        builder.AppendLine("## 会話ログ");
        // The transcript goes last and is trimmed, with no trailing newline.
        builder.Append(conversationTranscript.Trim());
        return builder.ToString();
    }

    /// <summary>
    /// 接続状態と表示用の状態を初期化する。
    /// </summary>
    public static void ResetConnectionState()
    {
        // Clears the client's retry wait and failure state first, then sets the display back to
        // idle, so the two do not disagree.
        GeminiRestClient.Instance.ResetConnectionState();
        CompanionMemoryRestStatus.ResetToIdle();
    }

    /// <summary>
    /// 応答から JSON 本体だけを取り出す（コードフェンス除去・前後空白除去）。
    /// </summary>
    private static string NormalizeJsonPayload(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        text = text.Trim();
        // Example: "```json\n{...}\n```" loses its first line ("```json"), then the closing fence,
        // leaving "{...}". The closing fence is only removed when the text also starts with a
        // fence.
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            int firstNewline = text.IndexOf('\n');
            if (firstNewline >= 0)
            {
                text = text.Substring(firstNewline + 1).Trim();
            }

            if (text.EndsWith("```", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - 3).Trim();
            }
        }

        return text;
    }
}
