/// <summary>会話記録からの記憶抽出・反映の結果。</summary>
public enum MemoryExtractionApplyResult
{
    ExtractedNewFacts,
    NoNewFacts,
    Deferred,
    Failed,
    /// <summary>
    /// Kept separate from Failed so callers can tell the two apart.
    /// </summary>
    InvalidResponse,
}
