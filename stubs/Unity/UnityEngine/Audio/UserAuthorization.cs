// Stand-in for UnityEngine.UserAuthorization (Unity 6): the permission kinds Application.HasUserAuthorization takes.
namespace UnityEngine
{
    public enum UserAuthorization { WebCam = 1, Microphone = 2 }
}
