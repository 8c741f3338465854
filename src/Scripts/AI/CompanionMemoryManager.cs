/*
 * Keeps the long-term memory of one active character set and stores each set as JSON under a
 * companion_memory folder, next to a per-set pending-transcript file. Conversation text is first
 * saved as pending. It is later sent to the extractor along with the existing memory, and the
 * returned profile entries and facts are merged and written back. Only the processed part of the
 * pending text is then removed. A per-set guard stops two extractions for the same set from
 * running at once, and the set chosen in Awake or SwitchActiveSetMemory decides which set the
 * instance members act on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using VrmAiFriend;

/// <summary>
/// キャラクターセットごとの長期記憶（companion_memory/&lt;セットID&gt;.json）の読み書きと、
/// 会話記録からの記憶抽出・統合、次回起動用の会話記録の保存を行う。
/// </summary>
[DisallowMultipleComponent]
public class CompanionMemoryManager : MonoBehaviour
{
    private const string DirectoryName = "companion_memory";
    private const string BackupDirectoryName = "backups";
    /// <summary>
    /// Memory and pending files share the same file key and differ only by this suffix.
    /// </summary>
    private const string PendingSuffix = ".pending_transcript.json";
    private const int MaxBackups = 10;

    [Serializable]
    private class PendingTranscript
    {
        public string transcript;
        /// <summary>
        /// The last transcription time as UTC ticks. Zero means unknown, and processing then uses
        /// the current time.
        /// </summary>
        public long lastTranscriptionUtcTicks;
    }

    /// <summary>
    /// Set ids with an extraction in progress. Like all set-id checks here, comparison ignores
    /// case.
    /// </summary>
    private readonly HashSet<string> _extractingSetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last extraction summary for each set, kept only for this run of the program.
    /// </summary>
    private readonly Dictionary<string, string> _summaryBySetId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private string _activeSetId;
    /// <summary>
    /// Holds the active set's memory. Other sets are read from disk when needed.
    /// </summary>
    private MemoryData _memory = new MemoryData();

    public static CompanionMemoryManager Instance { get; private set; }

    /// <summary>記憶抽出の失敗を UI へ知らせる。</summary>
    public static event Action<string> OnMemoryExtractionFailed;

    /// <summary>記憶を消去したあとに呼ばれる。</summary>
    public event Action OnMemoryCleared;

    /// <summary>読み込み済みの記憶（選択中セット）。</summary>
    public MemoryData CurrentMemory => _memory;

    private void Awake()
    {
        // A second manager removes only its own component, keeps its GameObject and leaves
        // Instance unchanged.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;
        _activeSetId = NormalizeSetId(CharacterSetStore.GetSelectedSetId());
        LoadMemory();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>既存のマネージャーを返す。無ければ専用の GameObject を作る。</summary>
    public static CompanionMemoryManager EnsureExists()
    {
        if (Instance != null)
        {
            return Instance;
        }

        CompanionMemoryManager found = FindAnyObjectByType<CompanionMemoryManager>();
        if (found != null)
        {
            return found;
        }

        // The new object survives scene loads. AddComponent runs Awake at once, which sets
        // Instance and loads the selected set's memory.
        var go = new GameObject("CompanionMemoryManager");
        DontDestroyOnLoad(go);
        return go.AddComponent<CompanionMemoryManager>();
    }

    /// <summary>選択中セットの記憶をファイルから読み直す。</summary>
    public void LoadMemory()
    {
        _memory = ReadMemory(_activeSetId);
    }

    /// <summary>記憶の対象セットを切り替えて読み込む。</summary>
    public void SwitchActiveSetMemory(string setId)
    {
        _activeSetId = NormalizeSetId(setId);
        LoadMemory();
    }

    public void ForceReloadMemory() => LoadMemory();

    /// <summary>セットの記憶ファイルと保存済み会話記録を削除する。</summary>
    public static void DeleteMemoryFileForSet(string setId)
    {
        // Missing files are ignored. If the set is active, the in-memory copy is emptied but not
        // written back.
        string key = NormalizeSetId(setId);
        DeleteFile(GetMemoryPath(key));
        DeleteFile(GetPendingPath(key));
        if (Instance != null && string.Equals(Instance._activeSetId, key, StringComparison.OrdinalIgnoreCase))
        {
            Instance._memory = new MemoryData();
        }
    }

    /// <summary>記憶をバックアップ（最新 10 件を保持）してから空にする。</summary>
    public bool BackupAndClearPersistedMemory()
    {
        try
        {
            string path = GetMemoryPath(_activeSetId);
            // A backup is made only when a memory file exists. The empty memory is written either
            // way.
            if (File.Exists(path))
            {
                string backupDir = Path.Combine(GetRootPath(), BackupDirectoryName);
                Directory.CreateDirectory(backupDir);
                string prefix = ToFileKey(_activeSetId) + "_";
                // Backup names are the file key, an underscore and a local timestamp to the
                // second, so a second backup in the same second replaces the first.
                File.Copy(path, Path.Combine(backupDir, prefix + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json"), true);
                // The fixed-width timestamps sort by time under ordinal order, so the oldest come
                // first. Example: with 12 backups, the loop deletes the first 2.
                string[] backups = Directory.GetFiles(backupDir, prefix + "????????_??????.json");
                Array.Sort(backups, StringComparer.Ordinal);
                for (int i = 0; i < backups.Length - MaxBackups; i++)
                {
                    File.Delete(backups[i]);
                }
            }

            _memory = new MemoryData();
            WriteMemory(_activeSetId, _memory);
            // The pending transcript is dropped too, so the cleared memory is not refilled from an
            // older conversation.
            DeleteFile(GetPendingPath(_activeSetId));
        }
        catch (Exception e)
        {
            Debug.LogWarning("CompanionMemoryManager: 記憶の消去に失敗しました: " + e.Message);
            return false;
        }

        OnMemoryCleared?.Invoke();
        return true;
    }

    public bool TryRemoveProfileEntry(string key)
    {
        string trimmed = key?.Trim();
        // Keys match after trimming, ignoring case, and every match is removed. The file is
        // written only if something was removed; false means no match or a failed write.
        return _memory.profile.RemoveAll(p => p != null && string.Equals(p.key?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)) > 0
               && TryWriteMemory(_activeSetId, _memory);
    }

    public bool TryRemoveFact(string fact)
    {
        string trimmed = fact?.Trim();
        // Facts match on their full trimmed text, including any date stamp, and case matters.
        return _memory.facts.RemoveAll(f => string.Equals(f?.Trim(), trimmed, StringComparison.Ordinal)) > 0
               && TryWriteMemory(_activeSetId, _memory);
    }

    /// <summary>「YYYY-MM-DD HH:mm: 内容」を一覧表示用の「内容（YYYY/MM/DD HH:mm）」にする。</summary>
    public string FormatFactForUi(string fact)
    {
        // A fact without a valid leading stamp is returned trimmed, and null becomes an empty
        // string.
        return TryParseFact(fact, out DateTime when, out string body)
            ? body + "（" + when.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture) + "）"
            : fact?.Trim() ?? string.Empty;
    }

    /// <summary>日時を日本時間の「yyyy-MM-dd HH:mm」にする（Kind 未指定は UTC とみなす）。</summary>
    public static string FormatConversationDateTimeJst(DateTime value)
    {
        // Local values are converted to UTC. Utc and Unspecified values are only relabeled as UTC,
        // never shifted.
        DateTime utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return TimerJapanTime.ToJapan(new DateTimeOffset(utc)).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>会話記録を次回起動時の抽出用に保存する（未処理の記録があれば後ろへつなぐ）。</summary>
    public void SaveTranscriptForNextLaunch(string transcript, DateTime lastTranscriptionUtc)
    {
        if (string.IsNullOrWhiteSpace(transcript))
        {
            return;
        }

        transcript = transcript.Trim();
        // Example: pending "A" and new "A\nB" keeps "A\nB"; pending "A\nB" and new "B" writes
        // nothing; pending "A" and new "C" becomes "A\nC".
        string previous = ReadPending(_activeSetId)?.transcript;
        if (!string.IsNullOrEmpty(previous) && !transcript.StartsWith(previous, StringComparison.Ordinal))
        {
            if (previous.Contains(transcript))
            {
                return;
            }

            transcript = previous + "\n" + transcript;
        }

        // The stored time always comes from this call, even when older text is kept in front.
        WritePending(_activeSetId, transcript, lastTranscriptionUtc);
    }

    public void ClearSavedTranscript() => DeleteFile(GetPendingPath(_activeSetId));

    /// <summary>前回保存した会話記録があれば記憶を抽出する。</summary>
    public Task TryProcessSavedTranscriptOnStartupAsync() => ProcessSavedTranscriptAsync(_activeSetId);

    /// <summary>指定セットの保存済み会話記録から記憶を抽出し、成功したら記録を消す。</summary>
    internal async Task ProcessSavedTranscriptAsync(string setId)
    {
        string key = NormalizeSetId(setId);
        PendingTranscript pending = ReadPending(key);
        // Nothing runs without non-blank pending text or while the extractor says no attempt is
        // possible now, and the pending file is kept for a later try.
        if (pending == null || string.IsNullOrWhiteSpace(pending.transcript) || !CompanionMemoryExtractor.CanAttemptExtraction())
        {
            return;
        }

        var (result, applied) = await ExtractForSetAsync(key, pending.transcript, pending.lastTranscriptionUtcTicks > 0 ? new DateTime(pending.lastTranscriptionUtcTicks, DateTimeKind.Utc) : DateTime.UtcNow);
        if (result == MemoryExtractionApplyResult.ExtractedNewFacts || result == MemoryExtractionApplyResult.NoNewFacts)
        {
            // Only success removes the processed text. Failed and deferred results keep it for a
            // later try, and only Failed or InvalidResponse raise a message.
            RemovePendingPrefix(key, pending.transcript);
            _summaryBySetId[key] = BuildSummary(result);
            return;
        }

        string message = GetExtractionFailureMessage(result, applied);
        if (message != null)
        {
            NotifyMemoryExtractionFailed(message);
        }
    }

    /// <summary>会話記録から記憶を抽出して選択中セットの記憶へ統合・保存する。</summary>
    public Task<(MemoryExtractionApplyResult result, bool appliedLongTermPatch)> ExtractAndUpdateMemoryAsync(string transcript, DateTime lastTranscriptionUtc)
        => ExtractForSetAsync(_activeSetId, transcript, lastTranscriptionUtc);

    private async Task<(MemoryExtractionApplyResult result, bool appliedLongTermPatch)> ExtractForSetAsync(string key, string transcript, DateTime lastTranscriptionUtc)
    {
        // HashSet.Add returns false when the set is already being extracted, so an overlapping
        // request returns Deferred at once.
        if (string.IsNullOrWhiteSpace(transcript) || !_extractingSetIds.Add(key))
        {
            return (MemoryExtractionApplyResult.Deferred, false);
        }

        try
        {
            // The active set sends its in-memory copy; other sets are read from disk.
            string existingJson = JsonUtility.ToJson(IsActive(key) ? _memory : ReadMemory(key));
            var (json, deferred) = await CompanionMemoryExtractor.ExtractFactsJsonAsync(transcript, existingJson, lastTranscriptionUtc);
            if (string.IsNullOrWhiteSpace(json))
            {
                // An empty reply counts as Deferred when the extractor says so, and as Failed
                // otherwise.
                return (deferred ? MemoryExtractionApplyResult.Deferred : MemoryExtractionApplyResult.Failed, false);
            }

            MemoryUpdatePayload payload;
            try
            {
                payload = JsonUtility.FromJson<MemoryUpdatePayload>(json);
            }
            catch (Exception e)
            {
                Debug.LogWarning("CompanionMemoryManager: 抽出結果の JSON を読めません: " + e.Message);
                payload = null;
            }

            if (payload == null)
            {
                return (MemoryExtractionApplyResult.InvalidResponse, false);
            }

            // The extraction time is recorded once a payload parses, even if nothing merges.
            CompanionMemoryExtractionClock.Record(key);
            bool hasName = CompanionMemoryUserNameApplier.TryResolve(payload, out string userName);
            if (hasName)
            {
                CompanionMemoryUserNameApplier.EnsureProfileHasName(payload, userName);
            }

            // The target is looked up again after the await, because the active set or _memory may
            // have changed during extraction.
            MemoryData target = IsActive(key) ? _memory : ReadMemory(key);
            bool merged = Merge(target, payload);
            // The file is written only when the merge changed something. A change that could not
            // be saved is reported as Failed.
            bool changed = merged && TryWriteMemory(key, target);
            if (hasName)
            {
                // The user name is applied whether or not the memory write succeeded.
                CompanionMemoryUserNameApplier.TryApply(key, userName);
            }

            if (merged && !changed)
            {
                return (MemoryExtractionApplyResult.Failed, false);
            }

            return (changed ? MemoryExtractionApplyResult.ExtractedNewFacts : MemoryExtractionApplyResult.NoNewFacts, changed);
        }
        catch (Exception e)
        {
            Debug.LogWarning("CompanionMemoryManager: 記憶の抽出に失敗しました: " + e.Message);
            return (MemoryExtractionApplyResult.Failed, false);
        }
        finally
        {
            // The set is released in finally, so a failure never blocks later extractions for it.
            _extractingSetIds.Remove(key);
        }
    }

    public void RecordExtractionSummary(MemoryExtractionApplyResult result)
    {
        _summaryBySetId[_activeSetId] = BuildSummary(result);
    }

    public string GetLastExtractionSummaryText()
    {
        return _summaryBySetId.TryGetValue(_activeSetId, out string text) ? text : "最終整理: この起動中はまだ行っていません。";
    }

    /// <summary>利用者へ伝える失敗メッセージ。伝える必要が無ければ null。</summary>
    public static string GetExtractionFailureMessage(MemoryExtractionApplyResult result, bool appliedLongTermPatch)
    {
        // Returns no message when the long-term patch was applied. Deferred and both success
        // results also return null.
        if (appliedLongTermPatch)
        {
            return null;
        }

        switch (result)
        {
            case MemoryExtractionApplyResult.Failed:
                return "会話の記憶を整理できませんでした。API キーと通信状態を確認してください。会話記録は次回の起動時に整理し直します。";
            case MemoryExtractionApplyResult.InvalidResponse:
                return "会話の記憶を整理できませんでした（AI の応答を読み取れませんでした）。会話記録は次回の起動時に整理し直します。";
            default:
                return null;
        }
    }

    public static void NotifyMemoryExtractionFailed(string message)
    {
        Debug.LogWarning("CompanionMemoryManager: " + message);
        OnMemoryExtractionFailed?.Invoke(message);
    }

    private static string BuildSummary(MemoryExtractionApplyResult result)
    {
        string outcome = result == MemoryExtractionApplyResult.ExtractedNewFacts ? "新しい記憶を保存しました"
            : result == MemoryExtractionApplyResult.NoNewFacts ? "新しく覚えることはありませんでした"
            : "整理できませんでした";
        return "最終整理: " + FormatConversationDateTimeJst(DateTime.UtcNow) + "（" + outcome + "）";
    }

    /// <summary>プロフィールは同じ項目を上書き、事実は内容が同じものを除いて追加する。変化があれば true。</summary>
    private static bool Merge(MemoryData memory, MemoryUpdatePayload payload)
    {
        bool changed = false;
        // Profile entries need a non-blank key and value. Keys match ignoring case after trimming,
        // and a value that differs only in surrounding spaces is not a change.
        foreach (MemoryProfileEntry entry in payload.profile ?? new List<MemoryProfileEntry>())
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.key) || string.IsNullOrWhiteSpace(entry.value))
            {
                continue;
            }

            string key = entry.key.Trim();
            string value = entry.value.Trim();
            MemoryProfileEntry existing = memory.profile.Find(p => p != null && string.Equals(p.key?.Trim(), key, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                memory.profile.Add(new MemoryProfileEntry { key = key, value = value });
                changed = true;
            }
            else if (existing.value?.Trim() != value)
            {
                existing.value = value;
                changed = true;
            }
        }

        foreach (string fact in payload.facts ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(fact))
            {
                continue;
            }

            // Facts are compared without their date stamp, so the same fact with a new time is not
            // added again. Repeats within one payload are skipped too, because each added fact
            // joins the list being checked.
            string body = FactBody(fact);
            if (memory.facts.Exists(f => f != null && string.Equals(FactBody(f), body, StringComparison.Ordinal)))
            {
                continue;
            }

            memory.facts.Add(fact.Trim());
            changed = true;
        }

        return changed;
    }

    private static string FactBody(string fact) => TryParseFact(fact, out _, out string body) ? body : fact.Trim();

    private static bool TryParseFact(string fact, out DateTime when, out string body)
    {
        when = default;
        body = null;
        string trimmed = fact?.Trim() ?? string.Empty;
        // Needs the 16-character "yyyy-MM-dd HH:mm" stamp, a colon at index 16 and at least one
        // more character, so anything under 18 characters fails. The body is the rest, trimmed.
        if (trimmed.Length < 18 || trimmed[16] != ':'
            || !DateTime.TryParseExact(trimmed.Substring(0, 16), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
        {
            return false;
        }

        body = trimmed.Substring(17).Trim();
        return true;
    }

    private bool IsActive(string key) => string.Equals(key, _activeSetId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank ids map to "builtin-default"; others are trimmed and passed through the preset
    /// catalog's normalization.
    /// </summary>
    private static string NormalizeSetId(string setId)
        => string.IsNullOrWhiteSpace(setId) ? "builtin-default" : CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId.Trim());

    private static string ToFileKey(string setId)
    {
        char[] chars = NormalizeSetId(setId).ToCharArray();
        char[] invalid = Path.GetInvalidFileNameChars();
        for (int i = 0; i < chars.Length; i++)
        {
            // Dots become underscores as well, so no set's memory file name can equal another
            // set's pending file name. Example: "my.set" becomes "my_set".
            if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '.')
            {
                chars[i] = '_';
            }
        }

        return new string(chars);
    }

    private static string GetRootPath() => Path.Combine(Application.persistentDataPath, DirectoryName);

    private static string GetMemoryPath(string setId) => Path.Combine(GetRootPath(), ToFileKey(setId) + ".json");

    private static string GetPendingPath(string setId) => Path.Combine(GetRootPath(), ToFileKey(setId) + PendingSuffix);

    private static MemoryData ReadMemory(string setId)
    {
        MemoryData data = null;
        string path = GetMemoryPath(setId);
        try
        {
            if (File.Exists(path))
            {
                data = JsonUtility.FromJson<MemoryData>(File.ReadAllText(path));
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("CompanionMemoryManager: 記憶の読み込みに失敗しました: " + e.Message);
            try
            {
                // A file that fails to parse is copied to .bak before a later write replaces it.
                // The method still returns an empty, usable object.
                File.Copy(path, path + ".bak", true);
            }
            catch (Exception copyEx)
            {
                Debug.LogWarning("CompanionMemoryManager: 退避コピーに失敗しました: " + copyEx.Message);
            }
        }

        data ??= new MemoryData();
        data.profile ??= new List<MemoryProfileEntry>();
        data.facts ??= new List<string>();
        return data;
    }

    private static void WriteMemory(string setId, MemoryData memory)
    {
        Directory.CreateDirectory(GetRootPath());
        // This call is not guarded; TryWriteMemory wraps it for callers that must not throw.
        File.WriteAllText(GetMemoryPath(setId), JsonUtility.ToJson(memory, true));
    }

    private static bool TryWriteMemory(string setId, MemoryData memory)
    {
        try
        {
            WriteMemory(setId, memory);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("CompanionMemoryManager: 記憶の保存に失敗しました: " + e.Message);
            return false;
        }
    }

    private static PendingTranscript ReadPending(string setId)
    {
        string path = GetPendingPath(setId);
        try
        {
            // A missing or unreadable file returns null, so callers treat both as nothing pending.
            return File.Exists(path) ? JsonUtility.FromJson<PendingTranscript>(File.ReadAllText(path)) : null;
        }
        catch (Exception e)
        {
            Debug.LogWarning("CompanionMemoryManager: 保存済み会話記録の読み込みに失敗しました: " + e.Message);
            return null;
        }
    }

    private static void WritePending(string setId, string transcript, DateTime lastTranscriptionUtc)
    {
        // The time is converted to UTC before the ticks are stored; ToUniversalTime treats an
        // Unspecified time as local.
        var data = new PendingTranscript { transcript = transcript, lastTranscriptionUtcTicks = lastTranscriptionUtc.ToUniversalTime().Ticks };
        try
        {
            Directory.CreateDirectory(GetRootPath());
            File.WriteAllText(GetPendingPath(setId), JsonUtility.ToJson(data, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning("CompanionMemoryManager: 会話記録の保存に失敗しました: " + e.Message);
        }
    }

    /// <summary>処理済みの会話記録を取り除く。処理中に追記された分は残す。</summary>
    private static void RemovePendingPrefix(string setId, string processed)
    {
        PendingTranscript current = ReadPending(setId);
        string text = current?.transcript?.Trim() ?? string.Empty;
        // Example: processed "A" with current "A\nB" leaves "B". Current text equal to "A", or
        // empty, deletes the file. Any other content is left as it is.
        if (text.Length > processed.Length && text.StartsWith(processed, StringComparison.Ordinal))
        {
            // The stored time of the remaining text is kept.
            WritePending(setId, text.Substring(processed.Length).Trim(), new DateTime(current.lastTranscriptionUtcTicks, DateTimeKind.Utc));
        }
        else if (text.Length == 0 || text == processed.Trim())
        {
            DeleteFile(GetPendingPath(setId));
        }
    }

    private static void DeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("CompanionMemoryManager: 削除に失敗しました: " + e.Message);
        }
    }
}
