/// <summary>接続状態ラベルに付けるバッジの種類（None はクラスを付けない）。</summary>
public enum ConnectionStatusBadge
{
    None,
    Ok,
    Warn,
    Error,
    Idle,
}
