/// <summary>周囲の音から検出した気づかいイベントの種類。</summary>
public enum AmbientCareEventKind
{
    /// <summary>
    /// Explicitly 0, so a default-initialised field means no event.
    /// </summary>
    None = 0,
    SuddenLoud,
    LoudThenQuiet,
    BusyThenQuiet,
}
