/*
 * Fallback media service that rejects every action, ignoring its arguments and returning false
 * with "unsupported_platform".
 */
using UnityEngine;

public sealed class UnsupportedMediaControlService : IMediaControlService
{
    public bool TryExecute(
        MediaAction action,
        string query,
        string kind,
        string artist,
        int? volumePercent,
        bool? shuffle,
        out string message)
    {
        message = "unsupported_platform";
        return false;
    }
}
