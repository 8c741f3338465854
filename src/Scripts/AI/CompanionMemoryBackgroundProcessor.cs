/*
 * Starts saved-transcript memory processing for one character set without making the caller wait.
 * Failures are logged, never thrown.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// セットごとに保存された会話記録からの記憶抽出を、呼び出し元を待たせずに裏で進める。
/// </summary>
public static class CompanionMemoryBackgroundProcessor
{
    /// <summary>指定セットの保存済み会話記録の処理を次のフレーム以降に行う。</summary>
    public static void ScheduleProcessSavedTranscript(string setId)
    {
        // Blank ids are ignored. The task is not awaited, so errors show up only as the warning
        // below.
        if (string.IsNullOrWhiteSpace(setId))
        {
            return;
        }

        _ = ProcessAsync(setId.Trim());
    }

    private static async Task ProcessAsync(string setId)
    {
        try
        {
            // Yielding first lets the caller's current work finish before the manager is found or
            // created.
            await Task.Yield();
            CompanionMemoryManager manager = CompanionMemoryManager.EnsureExists();
            if (manager != null)
            {
                await manager.ProcessSavedTranscriptAsync(setId);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"CompanionMemoryBackgroundProcessor: セット '{setId}' の会話記録の処理に失敗しました: {e.Message}");
        }
    }
}
