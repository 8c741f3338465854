/*
 * Writes character-appearance diagnostics to the Unity console and, with a local timestamp, to a
 * trace file in persistentDataPath. Each public method formats one event from startup, character
 * switching, appearance application or persistence. The startup, startup-complete and switch
 * methods also append a snapshot of the persisted selection, read back from the stores.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// キャラ外観（セットID・同梱VRM/マイVRM）の問題切り分け用ログ。
/// バンドルフォルダではなく persistentDataPath の trace ファイルを正とする。
/// </summary>
public static class CharacterAppearanceDiagnostics
{
    private const string LogPrefix = "[CharAppearance]";
    private const string TraceFileName = "char_appearance_trace.log";

    /// <summary>
    /// Static per process, so only the first LogStartupBegin records the trace file path.
    /// </summary>
    private static bool _tracePathLogged;

    public static string TraceFilePath =>
        Path.Combine(Application.persistentDataPath, TraceFileName);

    public static void LogStartupBegin()
    {
        EnsureTracePathLogged();
        Write("=== 起動時スナップショット ===");
        LogPersistedState("startup");
    }

    public static void LogStartupStep(string step, string detail = null)
    {
        if (string.IsNullOrEmpty(detail))
            Write($"起動: {step}");
        else
            Write($"起動: {step} | {detail}");
    }

    public static void LogStartupResult(bool modelVisible, string appliedBundledPath, string appliedHubId)
    {
        Write(
            $"起動完了 visible={modelVisible} " +
            $"appliedBundled={appliedBundledPath ?? "(none)"} " +
            $"appliedHub={appliedHubId ?? "(none)"}");
        LogPersistedState("startup-complete");
    }

    public static void LogSwitchBegin(string targetSetId)
    {
        Write($"=== キャラ切替開始 target={targetSetId} ===");
        LogPersistedState("switch-before");
    }

    public static void LogSwitchApplied(string targetSetId, bool appearanceOk, string detail = null)
    {
        if (string.IsNullOrEmpty(detail))
            Write($"切替適用 ok={appearanceOk} target={targetSetId}");
        else
            Write($"切替適用 ok={appearanceOk} target={targetSetId} | {detail}");
        LogPersistedState("switch-after");
    }

    public static void LogAppearanceApply(
        string phase,
        bool useHub,
        string bundledPath,
        string hubModelId,
        bool success)
    {
        Write(
            $"見た目適用 phase={phase} useHub={useHub} success={success} " +
            $"bundled={bundledPath ?? "(none)"} hub={hubModelId ?? "(none)"}");
    }

    public static void LogPersistWrite(
        string source,
        string appearanceKind,
        string hubModelId,
        string bundledPath)
    {
        Write(
            $"永続化 source={source} kind={appearanceKind} " +
            $"hub={(string.IsNullOrEmpty(hubModelId) ? "(empty)" : hubModelId)} " +
            $"bundled={bundledPath ?? "(none)"}");
    }

    public static void LogSelectedSetSaved(string setId)
    {
        Write($"selectedSetId 保存: {setId}");
    }

    public static void LogBundledLoad(string phase, string relativePath, bool fileExists, bool success, string error = null)
    {
        Write(
            $"同梱読込 phase={phase} path={relativePath} exists={fileExists} success={success}" +
            (string.IsNullOrEmpty(error) ? string.Empty : $" error={error}"));
    }

    /// <summary>独立プロセス・再起動後に prefs へ書かれた値だけを記録（メモリ内の静的変数は見ない）。</summary>
    public static void LogPersistedState(string context)
    {
        var selectedId = CharacterSetStore.GetSelectedSetId();
        // The bool result is ignored; a missing set leaves set null, and the bundled path is then
        // looked up in the preset catalog by id instead.
        CharacterSetStore.TryGetSet(selectedId, out var set);

        var hubStore = HubVrmSelectionStore.LoadHubModelId();
        var bundled = set != null
            ? CharacterSetStartupAppearance.ResolveBundledRelativePath(set)
            : CharacterSetPresetCatalog.GetBundledVrmRelativePath(selectedId);

        var hubCache = "(n/a)";
        // The local cache is checked only for sets whose kind is "hub" (any case) with a non-blank
        // model id; otherwise "(n/a)" is logged.
        if (set != null
            && string.Equals(set.appearanceKind, "hub", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(set.hubModelId))
        {
            hubCache = HubVrmLocalCache.Exists(set.hubModelId.Trim()).ToString();
        }

        // Only the AI friend name is used from the config; the other out values and the result are
        // discarded.
        _ = CharacterConfigStore.TryLoad(
            out _,
            out var aiFriendName,
            out _,
            out _,
            out _,
            out _,
            out _);

        Write(
            $"[{context}] selected={selectedId} kind={set?.appearanceKind ?? "(null)"} " +
            $"hubId={(string.IsNullOrWhiteSpace(set?.hubModelId) ? "(empty)" : set.hubModelId.Trim())} " +
            $"bundled={bundled} hubStore={hubStore ?? "(empty)"} hubCache={hubCache} " +
            $"aiName={aiFriendName ?? "(empty)"} " +
            $"charSets={CharacterSetStore.GetFilePath()} " +
            $"hubSel={Path.Combine(Application.persistentDataPath, "hub_vrm_selection.json")}");
    }

    private static void EnsureTracePathLogged()
    {
        if (_tracePathLogged)
            return;

        _tracePathLogged = true;
        Write($"traceFile={TraceFilePath}");
    }

    private static void Write(string message)
    {
        // The file line gets local time to the millisecond, while the console line gets the tag
        // prefix instead.
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        Debug.Log($"{LogPrefix} {message}");
        try
        {
            // Appends one line per call, creating the file if needed; nothing here truncates it.
            // An IO failure becomes a console warning, so logging problems do not reach the
            // caller.
            File.AppendAllText(TraceFilePath, line + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"{LogPrefix} トレースファイル書き込み失敗: {ex.Message}");
        }
    }
}
