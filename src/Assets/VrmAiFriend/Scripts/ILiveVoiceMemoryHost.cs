using System;

/// <summary>
/// 会話記憶の抽出ループが参照する、会話ホスト側の活動状況。
/// </summary>
public interface ILiveVoiceMemoryHost
{
    /// <summary>会話があったことを記録する。</summary>
    void NoteConversationActivity();

    /// <summary>最後に文字起こしを受け取った時刻（Time.realtimeSinceStartup）。</summary>
    float LastAnyTranscriptionRealtime { get; }

    /// <summary>最後に文字起こしを受け取った時刻（UTC）。</summary>
    DateTime LastAnyTranscriptionUtc { get; }
}
