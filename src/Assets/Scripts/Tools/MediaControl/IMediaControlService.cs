/// <summary>音楽・動画プレーヤーの操作（再生・停止・曲送り・シャッフル・音量）。</summary>
public interface IMediaControlService
{
    /// <summary>操作を実行する。message は結果の説明、失敗時は理由（例: unsupported_platform）。</summary>
    bool TryExecute(
        MediaAction action,
        string query,
        string kind,
        string artist,
        int? volumePercent,
        bool? shuffle,
        out string message);
}
