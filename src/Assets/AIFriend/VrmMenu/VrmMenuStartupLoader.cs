/*
 * Loads the startup character appearance through the VrmMenuManager host in tiers: a locally
 * cached Hub VRM, then a restore through VroidHubManager, then a bundled model with a fixed sample
 * path as last resort. A Hub tier ends startup only when the host reports the model visible and
 * valid; otherwise control falls through to the next tier. The SDK restore records its attempt and
 * result on the host, and RunAsync reads StartupHubRestoreSucceeded afterwards. The callback-based
 * TryRestoreHubModel is bridged to await with a TaskCompletionSource that is polled once per
 * yielded frame until a timeout.
 */
using System.Threading.Tasks;
using Pixiv.VroidSdk.Api.DataModel;
using Pixiv.VroidSdk.Gateway.Web;
using UnityEngine;

/// <summary>
/// 既定の VRM 読み込みを <see cref="VrmMenuManager"/> から分離します。
/// </summary>
public sealed class VrmMenuStartupLoader
{
    /// <summary>
    /// Upper bound in real-time seconds for waiting on the SDK restore callbacks, separate from the
    /// shorter initialization wait.
    /// </summary>
    private const float StartupHubRestoreTimeoutSeconds = 90f;
    private readonly VrmMenuManager _host;

    public VrmMenuStartupLoader(VrmMenuManager host)
    {
        _host = host;
    }

    public async Task RunAsync(VroidHubManager? hubManager)
    {
        CharacterAppearanceDiagnostics.LogStartupBegin();
        CharacterSetStartupAppearance.TryCleanupStaleFixedPresetHubMetadata();
        // A null or empty id skips both Hub tiers and goes straight to the bundled model.
        string? hubModelId = CharacterSetStartupAppearance.GetSelectedHubModelId();
        CharacterAppearanceDiagnostics.LogStartupStep(
            "resolve",
            $"hubModelId={(string.IsNullOrEmpty(hubModelId) ? "(none)" : hubModelId)} bundled={CharacterSetStartupAppearance.ResolveBundledRelativePathForSelectedSet()}");

        // The cache tier runs only when an id is set and its file exists locally; success needs
        // both a successful apply and the visibility check.
        if (!string.IsNullOrEmpty(hubModelId) && HubVrmLocalCache.Exists(hubModelId))
        {
            Debug.Log($"VrmMenuManager: 保存済み Hub VRM を起動時に読みます id={hubModelId}");
            CharacterAppearanceDiagnostics.LogStartupStep("hub-cache", hubModelId!);
            if (await _host.TryApplyCachedHubAppearanceAsync(hubModelId!)
                && _host.IsStartupModelVisibleAndValid())
            {
                CharacterAppearanceDiagnostics.LogStartupStep("hub-cache", "success visible");
                return;
            }

            // The log only distinguishes a loaded but invisible model from a failed load; in both
            // cases execution continues to the SDK restore below.
            if (_host.HasLiveModel())
            {
                CharacterAppearanceDiagnostics.LogStartupStep("hub-cache", "loaded but not visible → bundled");
            }
            else
            {
                CharacterAppearanceDiagnostics.LogStartupStep("hub-cache", "failed → sdk/bundled");
            }

            Debug.LogWarning("VrmMenuManager: 保存済み Hub VRM の読み込みに失敗したため、Hub から復元します。");
            CharacterAppearanceDiagnostics.LogStartupStep("hub-cache", "failed → sdk");
        }

        if (!string.IsNullOrEmpty(hubModelId))
        {
            CharacterAppearanceDiagnostics.LogStartupStep("hub-sdk", hubModelId!);
            await RestoreStartupHubAppearanceAsync(hubManager, hubModelId!);
            // StartupHubRestoreSucceeded is set by MarkStartupHubRestoreFinished inside
            // RestoreStartupHubAppearanceAsync.
            if (_host.StartupHubRestoreSucceeded && _host.IsStartupModelVisibleAndValid())
            {
                CharacterAppearanceDiagnostics.LogStartupStep("hub-sdk", "success visible");
                return;
            }

            if (_host.StartupHubRestoreSucceeded)
            {
                CharacterAppearanceDiagnostics.LogStartupStep("hub-sdk", "restored but not visible → bundled");
            }

            Debug.Log("VrmMenuManager: Hub 復元ができなかったため同梱モデルを表示します。");
            CharacterAppearanceDiagnostics.LogStartupStep("hub-sdk", "failed → bundled");
        }
        else
        {
            CharacterAppearanceDiagnostics.LogStartupStep("bundled", "selected (no hub id)");
        }

        // Reached when no Hub id is selected or when both Hub tiers failed.
        await LoadDefaultBundledAsync();
    }

    private async Task RestoreStartupHubAppearanceAsync(VroidHubManager? hub, string hubModelId)
    {
        // The attempt is marked first, and every path below ends with
        // MarkStartupHubRestoreFinished.
        _host.MarkStartupHubRestoreAttempted();

        if (hub == null)
        {
            _host.MarkStartupHubRestoreFinished(false);
            return;
        }

        // Waits up to 8 real-time seconds, yielding, for the hub to initialize on its own, then
        // makes one direct InitializeSdk call.
        float initDeadline = Time.realtimeSinceStartup + 8f;
        while (!hub.IsInitialized && Time.realtimeSinceStartup < initDeadline)
        {
            await Task.Yield();
        }

        if (!hub.IsInitialized)
        {
            hub.InitializeSdk();
        }

        if (!hub.IsInitialized || !hub.IsLoggedIn)
        {
            Debug.Log("VrmMenuManager: 起動時 Hub 復元をスキップ（未初期化または未ログイン）");
            _host.MarkStartupHubRestoreFinished(false);
            return;
        }

        // Completed by either callback; TrySetResult ignores any second completion.
        var tcs = new TaskCompletionSource<bool>();

        hub.TryRestoreHubModel(
            hubModelId,
            model => _ = CompleteStartupHubRestoreAsync(hub, model, tcs),
            reason =>
            {
                Debug.Log($"VrmMenuManager: 起動時 Hub 復元失敗 ({reason})");
                tcs.TrySetResult(false);
            });

        // On timeout the restore counts as failed; a result arriving later has no waiter.
        float restoreDeadline = Time.realtimeSinceStartup + StartupHubRestoreTimeoutSeconds;
        while (!tcs.Task.IsCompleted && Time.realtimeSinceStartup < restoreDeadline)
        {
            await Task.Yield();
        }

        bool succeeded = false;
        if (tcs.Task.IsCompleted)
        {
            // Awaiting an already completed task returns its result immediately.
            succeeded = await tcs.Task;
        }
        else
        {
            Debug.LogWarning("VrmMenuManager: 起動時 Hub 復元がタイムアウトしたため、同梱モデルを表示します。");
        }

        _host.MarkStartupHubRestoreFinished(succeeded);
    }

    private async Task CompleteStartupHubRestoreAsync(
        VroidHubManager? hub,
        CharacterModel? model,
        TaskCompletionSource<bool> tcs)
    {
        try
        {
            // True only when the host reports that the Hub model was applied.
            bool applied = await _host.ApplyHubModelAsync(hub, model);
            tcs.TrySetResult(applied);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"VrmMenuManager: 起動時 Hub 適用失敗: {ex.Message}");
            tcs.TrySetResult(false);
        }
    }

    private async Task LoadDefaultBundledAsync()
    {
        // Tries the selected set's bundled path first. The fallback runs only when that path
        // differs, ignoring case, from the fixed sample path, so the same file is never loaded
        // twice.
        string relativePath = CharacterSetStartupAppearance.ResolveBundledRelativePathForSelectedSet();
        CharacterAppearanceDiagnostics.LogStartupStep("bundled-load", relativePath);
        if (await _host.ReloadBundledAppearanceAsync(relativePath, true, false))
        {
            // On success a null appearance is persisted, as the fallback branch also does.
            CharacterSetService.PersistAppearance(null);
            CharacterAppearanceDiagnostics.LogStartupStep("bundled-load", "success");
            return;
        }

        const string fallbackPath = "VRM/Sample.vrm";
        if (string.Equals(relativePath, fallbackPath, System.StringComparison.OrdinalIgnoreCase))
        {
            CharacterAppearanceDiagnostics.LogStartupStep("bundled-load", "failed (no fallback path)");
            return;
        }

        CharacterAppearanceDiagnostics.LogStartupStep("bundled-fallback", fallbackPath);
        bool fallbackLoaded = await _host.ReloadBundledAppearanceAsync(fallbackPath, true, false);
        if (fallbackLoaded)
        {
            CharacterSetService.PersistAppearance(null);
        }

        CharacterAppearanceDiagnostics.LogStartupStep(
            "bundled-fallback",
            fallbackLoaded
                ? "success"
                : "failed");
    }
}
