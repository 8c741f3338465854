/// <summary>VRoid Hub モデル復元に失敗した理由。</summary>
public enum HubRestoreFailureReason
{
    NotReady,
    NotLoggedIn,
    SessionError,
    ModelNotFound,
    NetworkError,
}
