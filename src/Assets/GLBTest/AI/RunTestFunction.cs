/*
 * Test tool that answers run_test with its fixed default ok JSON and logs the call on the main
 * thread. The response is set synchronously and the returned task is already complete, so the
 * queued log line may run after the model has the result.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// query_tool 試験用: 「テストを実行して」で呼ばれ、ローカルでテスト処理を実行する。
/// </summary>
public sealed class RunTestFunction : AssistantFunction
{
    public const string FunctionName = "run_test";

    private readonly Func<bool> _isEnabled;

    public RunTestFunction(Func<bool> isEnabled = null)
    {
        // With no delegate passed, IsEnabled is always false.
        _isEnabled = isEnabled ?? (() => false);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();

    public override string BuildDeclarationJson()
    {
        return
            "{" +
            "\"name\":\"run_test\"," +
            "\"description\":\"ユーザーが「テストを実行して」と言ったときに呼び出す。ローカルでテスト処理を実行する。\"" +
            "}";
    }

    public override string BuildUsageHint()
    {
        return
            "\n- ユーザーが「テストを実行して」と言ったら、必ず run_test 関数を呼び出してください。";
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"ok\",\"message\":\"run_test completed\"}";
    }

    public override Task ExecuteAsync(AssistantFunctionContext ctx, AssistantFunctionCall call)
    {
        call.ResponseJson = BuildDefaultResponseJson();
        ctx.EnqueueMain(() =>
        {
            Debug.Log("<color=lime>[Function Calling] run_test が呼び出されました（テスト実行）</color>");
        });
        return Task.CompletedTask;
    }
}
