/*
 * Handles set_expression by validating the requested emotion, building a JSON reply that tells the
 * model whether to keep talking, and queuing the expression on the VRM expression controller.
 * Everything runs on the main thread via RunOnMainThreadAsync. The reply can also carry an
 * affection tier change from AffectionRatingManager, which is adjusted for the same emotion while
 * the reply is built.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 感情に合わせて VRM の表情を設定する。口の形（aa 等）は制御しない。
/// </summary>
public sealed class SetExpressionFunction : AssistantFunction
{
    public const string FunctionName = "set_expression";
    private static readonly string[] ArgKeys = { "expression", "weight" };
    public override System.Collections.Generic.IReadOnlyList<string> ArgumentKeys => ArgKeys;

    private readonly Func<bool> _isEnabled;

    public SetExpressionFunction(Func<bool> isEnabled = null)
    {
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();

    public override string BuildDeclarationJson()
    {
        return
            "{" +
            "\"name\":\"set_expression\"," +
            "\"description\":\"発話の感情に合わせて VRM の表情を変える。会話のトーンが変わるたびに呼ぶ。好感度の段階が変わったとき、返答に affection_guidance が含まれる。\"," +
            "\"parameters\":{" +
            "\"type\":\"object\"," +
            "\"properties\":{" +
            "\"expression\":{\"type\":\"string\",\"enum\":[\"happy\",\"sad\",\"angry\",\"surprised\",\"relaxed\",\"neutral\"],\"description\":\"感情プリセット（calm/forward は relaxed として扱う）\"}," +
            "\"weight\":{\"type\":\"number\",\"description\":\"0.0〜1.0。省略時 0.8\"}" +
            "}," +
            "\"required\":[\"expression\"]" +
            "}" +
            "}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- 返答の感情・トーンに合わせて、発話の前に set_expression を呼び出してください。expression には happy / sad / angry / surprised / relaxed / neutral のいずれかを指定します。口の形（aa 等）は制御しないでください。感情が薄いときは neutral、または weight を 0.3〜0.5 程度にしてください。トーンが変わるたびに再呼び出ししてください。set_expression は Function Calling のみで行い、tool_code や set_expression(...) を音声や文字で絶対に読み上げないこと。まだユーザーへ話していないときだけ、set_expression のあと返答を音声で続けること。既に話し終わっている場合は同じ内容を繰り返さず、表情設定だけで終えてよい。好感度の段階が変わったとき、set_expression の返答に affection_guidance が含まれる。その場合は affection_guidance に従い、以降の口調・態度を更新すること。";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(ctx, call));
    }

    private static void ExecuteOnMainThread(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        if (!call.Args.TryGetValue("expression", out var expr) || string.IsNullOrWhiteSpace(expr))
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"expression is required\"}";
            return;
        }

        // Missing and unrecognized names give different error messages, and neither reaches
        // affection or the controller.
        if (!VrmExpressionController.TryParseExpressionName(expr, out var key))
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"unknown expression\"}";
            return;
        }

        // Weight defaults to 0.8 when it is absent or cannot be parsed with the invariant culture.
        // For example, "0,5" fails to parse and keeps 0.8, while "0.5" gives 0.5.
        var weight = 0.8f;
        if (call.Args.TryGetValue("weight", out var w) && float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var fw))
        {
            weight = fw;
        }

        // The echoed name is the caller's text trimmed and lowercased, not the parsed key: " Happy
        // " is echoed as "happy".
        var normalized = expr.Trim().ToLowerInvariant();
        // If the model has already spoken this cycle, the reply tells it to stop rather than
        // repeat itself; otherwise it is told to go on speaking. With no controller instance,
        // hasSpoken is false.
        var hasSpoken = LiveVoiceConversationController.Instance != null &&
                        LiveVoiceConversationController.Instance.HasModelSpokenThisCycle;

        var sb = new StringBuilder(256);
        sb.Append("{\"result\":\"ok\",\"message\":\"expression queued\",\"expression\":\"");
        sb.Append(AssistantFunctionJson.Escape(normalized));
        sb.Append('"');
        if (hasSpoken)
        {
            sb.Append(",\"continue_speaking\":false");
            sb.Append(",\"hint\":\"Expression applied. Do not repeat what you already said. " +
                      "If your spoken reply is complete, end the turn without more speech.\"");
        }
        else
        {
            sb.Append(",\"continue_speaking\":true");
            sb.Append(",\"hint\":\"Continue your spoken reply to the user now. Do not end the turn silently.\"");
        }

        // The affection adjustment runs before the expression controller is resolved, so the
        // rating can change even when the expression is never queued. The rating and guidance
        // fields are added only when the tier changed.
        var affectionManager = AffectionRatingManager.Resolve();
        if (affectionManager != null &&
            affectionManager.TryAdjustForQueuedEmotion(key, out var affectionResult) &&
            affectionResult.TierChanged)
        {
            sb.Append(",\"affection_rating\":").Append(affectionResult.NewRating);
            sb.Append(",\"affection_tier_changed\":true");
            sb.Append(",\"affection_guidance\":\"");
            sb.Append(AssistantFunctionJson.Escape(affectionResult.TierGuidance));
            sb.Append('"');
            Debug.Log($"<color=cyan>[好感度] 段階が変わりました → {affectionResult.NewRating} ({affectionResult.TierGuidance})</color>");
        }

        sb.Append('}');
        // The reply is final here. A missing controller below only logs a warning, and the model
        // still gets ok.
        call.ResponseJson = sb.ToString();

        var controller = ctx.ResolveExpressionController();
        if (controller == null)
        {
            Debug.LogWarning("SetExpressionFunction: VrmExpressionController が見つかりません。");
            return;
        }

        Debug.Log($"<color=lime>[Function Calling] set_expression → {expr} weight={weight:F2}</color>");
        controller.QueueConversationEmotion(key, weight);
    }
}
