// Stand-in for UnityEngine.Networking.UnityWebRequestTexture and DownloadHandlerTexture (Unity 6): a GET whose body
// becomes a Texture2D through ImageConversion.LoadImage when the download completes (null if it is no PNG/JPEG).
using System;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, "GET", new DownloadHandlerTexture(!nonReadable), null);
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        byte[] _body;

        public DownloadHandlerTexture() : this(true) { }
        /// <summary>
        /// The readable flag is ignored here, so the texture stays readable; in Unity, passing
        /// false makes the downloaded texture non-readable.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }

        public Texture2D texture { get; private set; }

        protected override byte[] GetData() => _body;
        protected override bool ReceiveData(byte[] data, int dataLength) { _body = data; return true; }

        protected override void CompleteContent()
        {
            if (_body == null || _body.Length == 0) return;
            var tex = new Texture2D(2, 2);
            if (tex.LoadImage(_body)) texture = tex;
            else Object.Destroy(tex);
        }

        public static Texture2D GetContent(UnityWebRequest www) =>
            www?.downloadHandler is DownloadHandlerTexture h ? h.texture
                : throw new InvalidOperationException("DownloadHandlerTexture.GetContent: the request has no DownloadHandlerTexture");
    }
}
