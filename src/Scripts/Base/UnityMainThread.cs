using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 非同期処理の戻り先を Unity メインスレッドへ切り替える。
/// </summary>
public static class UnityMainThread
{
    /// <summary>
    /// Unity API を呼び出す前に Unity メインスレッドへ切り替える。
    /// </summary>
    public static async Task SwitchToAsync()
    {
        // Code after this await continues on the Unity main thread.
        await Awaitable.MainThreadAsync();
    }
}
