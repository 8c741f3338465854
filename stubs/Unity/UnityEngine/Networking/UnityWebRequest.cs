// Stand-in for UnityEngine.Networking.UnityWebRequest, DownloadHandler(Buffer), UploadHandler(Raw) and
// UnityWebRequestAsyncOperation (Unity 6): sent over HttpClient through HostMap (UNITY_HOST_MAP, redirects followed);
// the result, response code, error and downloaded data are set on the main thread inside EngineLoop.RunFrame, then
// the operation completes. A DownloadHandler subclass receives the body through ReceiveData and CompleteContent there.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        byte[] m_Data;
        public bool isDone { get; private set; }
        public byte[] data => GetData();
        public string text => GetText();

        protected virtual byte[] GetData() => m_Data;
        protected virtual string GetText()
        {
            var d = GetData();
            return d == null || d.Length == 0 ? "" : new System.IO.StreamReader(new System.IO.MemoryStream(d), Encoding.UTF8, true).ReadToEnd();
        }
        // Called once with the whole body (on the main thread), then CompleteContent.
        protected virtual bool ReceiveData(byte[] data, int dataLength) { m_Data = data; return true; }
        protected virtual void CompleteContent() { }

        internal void Finish(byte[] body)
        {
            // The return value of ReceiveData is ignored here, unlike Unity, where false aborts
            // the download. Unity can also call ReceiveData several times with chunks as they
            // arrive, rather than once with the whole body.
            if (body != null) ReceiveData(body, body.Length);
            isDone = true;
            CompleteContent();
        }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();
        UnityWebRequestAsyncOperation m_Operation;
        CancellationTokenSource m_Cancel;
        bool m_Aborted;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            _ = SendAsync(m_Cancel.Token);
            return m_Operation;
        }

        async Task SendAsync(CancellationToken token)
        {
            Result res;
            long code = 0;
            byte[] body = null;
            string err = null;
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), new Uri(url));
                if (uploadHandler?.data != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                }
                foreach (var h in m_Headers)
                    if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value) && message.Content != null)
                    {
                        message.Content.Headers.Remove(h.Key);
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                using var response = await HostMap.SendAsync(message, token).ConfigureAwait(false);
                code = (long)response.StatusCode;
                body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                res = code >= 400 ? Result.ProtocolError : Result.Success;
                if (code >= 400) err = $"HTTP/1.1 {code} {response.ReasonPhrase}";
            }
            catch (OperationCanceledException) { res = Result.ConnectionError; err = m_Aborted ? "Request aborted" : "Request timeout"; }
            catch (UriFormatException) { res = Result.ConnectionError; err = "Cannot resolve destination host"; }
            catch (HttpRequestException e) { res = Result.ConnectionError; err = e.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host" : "Cannot connect to destination host"; }
            catch (Exception e) { res = Result.ConnectionError; err = e.Message; }
            EngineLoop.Post(() => Finish(res, code, body, err));
        }

        void Finish(Result res, long code, byte[] body, string err)
        {
            if (isDone) return;
            result = res;
            responseCode = code;
            error = err;
            try { downloadHandler?.Finish(body); }
            catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            isDone = true;
            m_Operation.Complete();
        }

        public void Abort()
        {
            if (m_Operation == null || isDone) return;
            m_Aborted = true;
            m_Cancel.Cancel();
            Finish(Result.ConnectionError, 0, null, "Request aborted");
        }

        public void Dispose()
        {
            if (m_Operation != null && !isDone) { m_Aborted = true; m_Cancel.Cancel(); }
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
