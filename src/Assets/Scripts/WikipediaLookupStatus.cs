/// <summary>Wikipedia 検索結果の状態。</summary>
public enum WikipediaLookupStatus
{
    Ok,
    NotFound,
    Error,
}
