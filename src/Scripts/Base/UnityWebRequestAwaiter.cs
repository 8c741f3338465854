/*
 * Turns a UnityWebRequest send into an awaitable Task: SendWebRequestAsync sets the timeout,
 * starts the request and awaits its AsyncOperation, which a TaskCompletionSource completes from
 * the completed event.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// UnityWebRequest の完了待機を TaskCompletionSource で行う。
/// </summary>
public static class UnityWebRequestAwaiter
{
    public const int DefaultTimeoutSeconds = 10;

    public static async Task AwaitAsyncOperationAsync(AsyncOperation operation)
    {
        if (operation == null || operation.isDone)
        {
            return;
        }

        var tcs = new TaskCompletionSource<bool>();
        operation.completed += _ => tcs.TrySetResult(true);
        await tcs.Task;
    }

    public static async Task<UnityWebRequest> SendWebRequestAsync(
        UnityWebRequest request,
        int timeoutSeconds = DefaultTimeoutSeconds)
    {
        if (request == null)
        {
            return null;
        }

        // A zero or negative timeout becomes 1 second.
        request.timeout = Mathf.Max(1, timeoutSeconds);
        await AwaitAsyncOperationAsync(request.SendWebRequest());
        return request;
    }
}
