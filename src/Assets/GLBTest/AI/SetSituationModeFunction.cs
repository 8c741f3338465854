/*
 * Handles set_situation_mode by parsing the mode argument and asking SituationModeStore to switch
 * to it. It returns a JSON reply with the result, the mode, a changed flag and the store's
 * message. Work runs on the main thread through RunOnMainThreadAsync, and no speech fallback is
 * scheduled here. The store can refuse a change and reports whether the mode actually changed, so
 * ok with changed=false takes the no-change branch.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// ユーザーの状況説明からシチュエーションモードを切り替える。
/// 明示コマンド（相談モードにして 等）も同じ関数で処理する。
/// </summary>
public sealed class SetSituationModeFunction : AssistantFunction
{
    public const string FunctionName = "set_situation_mode";
    private static readonly string[] ArgKeys = { "mode" };
    public override System.Collections.Generic.IReadOnlyList<string> ArgumentKeys => ArgKeys;

    private readonly Func<bool> _isEnabled;

    public SetSituationModeFunction(Func<bool> isEnabled = null)
    {
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();

    public override string BuildDeclarationJson()
    {
        return
            "{" +
            "\"name\":\"set_situation_mode\"," +
            "\"description\":\"ユーザーの状況・希望に合わせてシチュエーションモードを切り替える。相談したい・聞いてほしい → consultation。雑談・軽く話す → chat。作業中・たまにちょうだい → work_support。音楽聴いてる・曲かけてる・静かに聴きたい → music_listening。集中したい・邪魔しないで・黙ってて → focus。単なる会話の続きだけでは呼ばない。成功時は mode_guidance に従い短く確認して話す。\"," +
            "\"parameters\":{" +
            "\"type\":\"object\"," +
            "\"properties\":{" +
            "\"mode\":{\"type\":\"string\",\"enum\":[\"work_support\",\"consultation\",\"chat\",\"music_listening\",\"focus\"],\"description\":\"切り替えるモード\"}" +
            "}," +
            "\"required\":[\"mode\"]" +
            "}" +
            "}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが今の関わり方・状況・希望を示したときだけ set_situation_mode を呼び出してください。" +
            "例: 相談したい／聞いてほしい／悩んでて → consultation。雑談／軽く話そ／話す相手ほしい → chat。" +
            "作業中／たまにちょうだい／応援して → work_support。音楽聴いてる／曲かけてる／静かに聴きたい → music_listening。" +
            "集中したい／邪魔しないで／黙ってて → focus。「お悩み相談にして」等の明示コマンドも同様。" +
            "単なる会話の続きや相槌だけでは呼び出さない。set_situation_mode の返答に mode_guidance が含まれるときはそれに従い、短くモード切替を伝えてから話すこと。";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(call));
    }

    private static void ExecuteOnMainThread(AssistantFunctionCall call)
    {
        var id = call.Id ?? string.Empty;
        // The return value is ignored. A missing key leaves modeArg null, and it becomes an empty
        // string so the log line and the blank check share one path.
        call.Args.TryGetValue("mode", out var modeArg);
        modeArg ??= string.Empty;
        Debug.Log($"<color=cyan>[Function Calling] set_situation_mode 受信 id={id} mode='{modeArg}'</color>");

        if (string.IsNullOrWhiteSpace(modeArg))
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"mode is required\"}";
            Debug.LogWarning("[Function Calling] set_situation_mode 失敗 → mode が未指定です。");
            return;
        }

        // Empty and unknown modes fail before the store is touched.
        if (!SituationModeInfo.TryParseApiValue(modeArg, out var target))
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"unknown mode\"}";
            Debug.LogWarning($"[Function Calling] set_situation_mode 失敗 → 未知の mode='{modeArg}'");
            return;
        }

        // The previous mode is read before TrySetMode so the log lines can show the old label.
        var previous = SituationModeStore.Load();
        var ok = SituationModeStore.TrySetMode(
            target,
            SituationModeChangeSource.FunctionCalling,
            out var changed,
            out var message);

        var targetLabel = SituationModeInfo.GetDisplayName(target);
        var targetApi = SituationModeInfo.ToApiValue(target);
        var previousLabel = SituationModeInfo.GetDisplayName(previous);
        var sb = new StringBuilder(384);
        sb.Append("{\"result\":\"");
        // On refusal the reply still names the requested mode, with result=error, so the model
        // sees which mode was declined.
        sb.Append(ok ? "ok" : "error");
        sb.Append("\",\"mode\":\"");
        sb.Append(AssistantFunctionJson.Escape(targetApi));
        sb.Append("\",\"changed\":");
        sb.Append(changed ? "true" : "false");
        sb.Append(",\"message\":\"");
        // A null message from the store is written as an empty string.
        sb.Append(AssistantFunctionJson.Escape(message ?? string.Empty));
        sb.Append('"');

        // mode_guidance is added only when the switch succeeded and actually changed. This matches
        // the hint that tells the model to follow it when present.
        if (ok && changed)
        {
            sb.Append(",\"mode_guidance\":\"");
            sb.Append(AssistantFunctionJson.Escape(SituationModeStore.BuildModeGuidance(target)));
            sb.Append('"');
        }

        sb.Append('}');
        call.ResponseJson = sb.ToString();

        // Three outcomes are logged: refused with the old mode kept, applied with old and new
        // labels, or ok with no change.
        if (!ok)
        {
            Debug.LogWarning($"[Function Calling] set_situation_mode 拒否 → {previousLabel} のまま (要求: {targetLabel} / {targetApi}, reason={message})");
            return;
        }

        if (changed)
        {
            Debug.Log($"<color=lime>[Function Calling] set_situation_mode 適用 → {previousLabel} → {targetLabel} ({targetApi})</color>");
        }
        else
        {
            Debug.Log($"<color=yellow>[Function Calling] set_situation_mode 変更なし → 既に {targetLabel} ({targetApi}, {message})</color>");
        }
    }
}
