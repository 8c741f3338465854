/*
 * Buffers "role: text" lines of the live conversation and turns them into long-term memory through
 * CompanionMemoryManager. A one-second real-time coroutine, started when the first line is
 * appended, tries extraction after 60 seconds with no transcription. It skips the attempt if an
 * extraction for the selected character set finished in the last 300 seconds. The in-flight flag
 * allows only one extraction at a time, and the already-extracted flag stops one silence from
 * triggering twice. The leaving and flush paths save the transcript for the next launch, so text
 * survives when extraction fails or is put off.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

[DisallowMultipleComponent]
public class LiveVoiceMemoryManager : MonoBehaviour
{
    [Header("記憶")]
    [SerializeField]
    private bool enableMemoryExtraction = true;
    [SerializeField]
    private bool logMemoryExtraction;

    private const float SilenceExtractionDelaySeconds = 60f;
    private const float MinIntervalBetweenExtractionsSeconds = 300f;

    /// <summary>
    /// Holds lines not yet consumed by extraction. Trimmed snapshots of this buffer are what get
    /// extracted or saved.
    /// </summary>
    private readonly StringBuilder _conversationTranscript = new StringBuilder(2048);

    /// <summary>
    /// Set once the buffer has been handled (extracted, discarded or found to lack user speech).
    /// New speech clears it so the silence loop tries again.
    /// </summary>
    private bool _silenceMemoryAlreadyExtracted;
    private bool _memoryExtractionInFlight;
    private Coroutine _memoryExtractionCoroutine;
    private ILiveVoiceMemoryHost _host;

    public bool EnableMemoryExtraction => enableMemoryExtraction;

    public void Bind(ILiveVoiceMemoryHost host)
    {
        _host = host;
    }

    public void StartLoopIfNeeded()
    {
        if (!enableMemoryExtraction || _memoryExtractionCoroutine != null)
            return;
        _memoryExtractionCoroutine = StartCoroutine(MemoryExtractionLoopCoroutine());
    }

    public void StopLoop()
    {
        if (_memoryExtractionCoroutine == null)
            return;
        StopCoroutine(_memoryExtractionCoroutine);
        _memoryExtractionCoroutine = null;
    }

    public void ClearTranscriptBuffer()
    {
        _conversationTranscript.Clear();
        _silenceMemoryAlreadyExtracted = false;
    }

    /// <summary>
    /// Unlike ClearTranscriptBuffer, this marks the empty buffer as handled, so the save path
    /// returns early until new speech arrives.
    /// </summary>
    public void DiscardTranscriptWithoutSaving()
    {
        _conversationTranscript.Clear();
        _silenceMemoryAlreadyExtracted = true;
    }

    public void AppendMemoryTranscript(string role, string text)
    {
        if (!enableMemoryExtraction || string.IsNullOrWhiteSpace(text))
            return;

        // New speech re-enables silence extraction, reports activity to the host and makes sure
        // the loop is running.
        _silenceMemoryAlreadyExtracted = false;
        _host?.NoteConversationActivity();
        StartLoopIfNeeded();

        if (_conversationTranscript.Length > 0)
            _conversationTranscript.AppendLine();
        _conversationTranscript.Append(role).Append(": ").Append(text.Trim());
    }

    public async Task TryProcessSavedTranscriptOnStartupAsync()
    {
        if (!enableMemoryExtraction)
            return;

        await CompanionMemoryManager.EnsureExists().TryProcessSavedTranscriptOnStartupAsync();
    }

    public async Task ExtractMemoryOnLeavingAsync()
    {
        if (!enableMemoryExtraction)
            return;

        SaveTranscriptForNextLaunch();
        await ExtractActiveTranscriptAsync(persistOnFailure: true);
    }

    public async Task FlushMemoryForActiveSetSaveOnlyAsync()
    {
        if (!enableMemoryExtraction)
        {
            _conversationTranscript.Clear();
            return;
        }

        var safety = 0;
        // Waits up to 600 yields for a running extraction to finish, then carries on even if it
        // has not.
        while (_memoryExtractionInFlight && safety < 600)
        {
            safety++;
            await Task.Yield();
        }

        var savingSetId = CharacterSetStore.GetSelectedSetId();
        var transcript = _conversationTranscript.ToString().Trim();
        // Checked before the buffer is cleared; background processing is scheduled only if some
        // user line has at least 4 characters.
        var shouldProcessOnNextLaunch = TranscriptHasExtractableUserSpeech(transcript);

        SaveTranscriptForNextLaunch();
        _conversationTranscript.Clear();
        _silenceMemoryAlreadyExtracted = true;

        if (shouldProcessOnNextLaunch)
            CompanionMemoryBackgroundProcessor.ScheduleProcessSavedTranscript(savingSetId);
    }

    public async Task FlushMemoryForActiveSetAsync()
    {
        if (!enableMemoryExtraction)
        {
            _conversationTranscript.Clear();
            return;
        }

        var safety = 0;
        while (_memoryExtractionInFlight && safety < 600)
        {
            safety++;
            await Task.Yield();
        }

        SaveTranscriptForNextLaunch();
        await ExtractActiveTranscriptAsync(persistOnFailure: true);
        _conversationTranscript.Clear();
        _silenceMemoryAlreadyExtracted = true;
    }

    public void SaveTranscriptForNextLaunch()
    {
        if (!enableMemoryExtraction)
            return;

        var transcript = _conversationTranscript.ToString().Trim();
        if (string.IsNullOrEmpty(transcript) && _silenceMemoryAlreadyExtracted)
            return;
        // Transcripts without user speech worth extracting are never saved.
        if (!TranscriptHasExtractableUserSpeech(transcript))
            return;

        CompanionMemoryManager.EnsureExists()?.SaveTranscriptForNextLaunch(
            transcript,
            _host?.LastAnyTranscriptionUtc ?? DateTime.UtcNow);
    }

    private IEnumerator MemoryExtractionLoopCoroutine()
    {
        var wait = new WaitForSecondsRealtime(1f);
        while (true)
        {
            // Fire-and-forget each second. Overlapping calls return early because of the in-flight
            // flag and the guards below.
            _ = TryExtractMemoryAfterConversationGapAsync();
            yield return wait;
        }
    }

    private async Task TryExtractMemoryAfterConversationGapAsync()
    {
        if (!enableMemoryExtraction || _memoryExtractionInFlight || _conversationTranscript.Length == 0)
            return;
        if (_silenceMemoryAlreadyExtracted || !CompanionMemoryExtractor.CanAttemptExtraction())
            return;
        // For example, a last transcription at 100 s and a current time of 150 s gives a gap of 50
        // s, which is under 60, so nothing runs yet.
        if (Time.realtimeSinceStartup - (_host?.LastAnyTranscriptionRealtime ?? 0f) < SilenceExtractionDelaySeconds)
            return;
        if (CompanionMemoryExtractionClock.HasCompletedWithin(
                CharacterSetStore.GetSelectedSetId(),
                MinIntervalBetweenExtractionsSeconds))
        {
            return;
        }

        await ExtractActiveTranscriptAsync(persistOnFailure: true);
    }

    private async Task ExtractActiveTranscriptAsync(bool persistOnFailure)
    {
        if (!enableMemoryExtraction || _memoryExtractionInFlight)
            return;
        var manager = CompanionMemoryManager.EnsureExists();
        if (manager == null)
            return;

        // The untrimmed length is recorded so only this prefix is removed after the await; lines
        // appended during extraction stay in the buffer.
        var builderSnapshot = _conversationTranscript.ToString();
        var snapshotLength = builderSnapshot.Length;
        var transcript = builderSnapshot.Trim();
        if (string.IsNullOrEmpty(transcript))
            return;

        if (!TranscriptHasExtractableUserSpeech(transcript))
        {
            // There is nothing worth extracting, so the buffer is marked handled and the loop
            // stops retrying it.
            _silenceMemoryAlreadyExtracted = true;
            return;
        }

        var lastUtc = _host?.LastAnyTranscriptionUtc ?? DateTime.UtcNow;
        if (!CompanionMemoryExtractor.CanAttemptExtraction())
        {
            if (persistOnFailure)
                manager.SaveTranscriptForNextLaunch(transcript, lastUtc);
            return;
        }

        _memoryExtractionInFlight = true;
        try
        {
            if (logMemoryExtraction)
            {
                Debug.Log($"<color=cyan>LiveVoiceConversationController: 事実抽出を開始します ({transcript.Length} 文字)</color>");
            }

            var (result, appliedLongTermPatch) = await manager.ExtractAndUpdateMemoryAsync(
                transcript,
                lastTranscriptionUtc: lastUtc);
            // Both success results consume the snapshot and clear the saved copy. Any other result
            // leaves the buffer as it is and may persist it for the next launch.
            if (result == MemoryExtractionApplyResult.ExtractedNewFacts ||
                result == MemoryExtractionApplyResult.NoNewFacts)
            {
                RemoveTranscriptPrefix(snapshotLength);
                manager.ClearSavedTranscript();
                manager.RecordExtractionSummary(result);
                _silenceMemoryAlreadyExtracted = true;
                if (logMemoryExtraction)
                {
                    Debug.Log(result == MemoryExtractionApplyResult.ExtractedNewFacts
                        ? "<color=cyan>LiveVoiceConversationController: 長期記憶の事実抽出・保存が完了しました。</color>"
                        : "<color=cyan>LiveVoiceConversationController: 新しい記憶情報はありませんでした。</color>");
                }
            }
            else
            {
                if (persistOnFailure)
                    manager.SaveTranscriptForNextLaunch(transcript, lastUtc);
                var message = CompanionMemoryManager.GetExtractionFailureMessage(result, appliedLongTermPatch);
                if (message != null)
                    CompanionMemoryManager.NotifyMemoryExtractionFailed(message);
            }
        }
        finally
        {
            // Clearing the flag in finally means an exception cannot block all later extractions.
            _memoryExtractionInFlight = false;
        }
    }

    private static bool TranscriptHasExtractableUserSpeech(string transcript)
    {
        using var reader = new StringReader(transcript);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("ユーザー:", StringComparison.Ordinal))
                continue;
            // For example, "ユーザー: はい" leaves 2 characters, which is too short, so that line does
            // not count.
            var user = trimmed.Substring("ユーザー:".Length).Trim();
            if (user.Length >= 4)
                return true;
        }

        return false;
    }

    private void RemoveTranscriptPrefix(int snapshotLength)
    {
        if (snapshotLength <= 0)
            return;
        // Covers a buffer that was cleared or shortened while extraction was awaited.
        if (_conversationTranscript.Length <= snapshotLength)
        {
            _conversationTranscript.Clear();
            return;
        }

        _conversationTranscript.Remove(0, snapshotLength);
    }
}
