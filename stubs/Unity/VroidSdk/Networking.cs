// Stand-in for the Pixiv VRoid SDK networking (Pixiv.VroidSdk.Networking, .Networking.Drivers, .Utility):
// HTTP over HttpClient. Every request carries "X-Api-Version: 11" and, when a token is stored, "Authorization:
// Bearer <access_token>" (only to the API host, not to redirect targets on other hosts). Each URL goes through
// UnityEngine.Networking.HostMap.Rewrite (env UNITY_HOST_MAP; Host header kept); redirects (3xx + Location, max 5) are followed
// here so that they are rewritten too. Callbacks run on the main thread: the SynchronizationContext given to
// HttpClientDriver, else EngineLoop.Post. A non-2xx answer is an error whose message comes from the JSON body:
// "<error>: <error_description or message>" (e.g. {"error":"invalid_grant","error_description":"..."} or
// {"error":"not_found","message":"..."}), else "HTTP <status>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pixiv.VroidSdk.Api;
using Pixiv.VroidSdk.Api.DataModel;
using Pixiv.VroidSdk.Networking.Drivers;
using UnityEngine;
using UnityEngine.Networking;

namespace Pixiv.VroidSdk.Networking
{
    /// <summary>Query (or form) fields, in the order added.</summary>
    public sealed class HttpParam
    {
        internal readonly List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();

        public void AddField(string key, string value) => Fields.Add(new KeyValuePair<string, string>(key, value));

        internal string ToQuery() =>
            string.Join("&", Fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value ?? "")));
    }

    public interface IHttpResponse
    {
        int StatusCode { get; }
        string Text { get; }
        byte[] Data { get; }
    }

    internal sealed class HttpResult : IHttpResponse
    {
        public int StatusCode { get; }
        public byte[] Data { get; }
        public string Text => Encoding.UTF8.GetString(Data);
        public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;

        public HttpResult(int status, byte[] data) { StatusCode = status; Data = data; }

        public string ErrorMessage()
        {
            try
            {
                JsonElement r = JsonDocument.Parse(Data).RootElement;
                string S(string k) => r.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                string message = string.Join(": ", new[] { S("error"), S("error_description") ?? S("message") }.Where(x => !string.IsNullOrEmpty(x)));
                if (message.Length > 0) return message;
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException) { }
            return "HTTP " + StatusCode;
        }
    }

    /// <summary>One GET request on the API host, made by IApiRequestable.ApiConnection.</summary>
    public sealed class ApiRequest
    {
        readonly HttpClientDriver _driver;
        readonly string _url, _bearer;
        readonly Dictionary<string, string> _headers;
        readonly Action<float> _onProgress;

        internal ApiRequest(HttpClientDriver driver, string url, string bearer, Dictionary<string, string> headers, Action<float> onProgress)
        {
            _driver = driver; _url = url; _bearer = bearer; _headers = headers; _onProgress = onProgress;
        }

        internal Task<HttpResult> SendAsync() => _driver.SendAsync(HttpMethod.Get, _url, _bearer, null, _headers, _onProgress);

        /// <summary>onSuccess gets a 2xx response, onError the failure; both on the main thread.</summary>
        public void GetAsync(Action<IHttpResponse> onSuccess, Action<Exception> onError)
        {
            _ = Run();
            async Task Run()
            {
                try
                {
                    HttpResult r = await SendAsync().ConfigureAwait(false);
                    if (!r.IsSuccess) throw new HttpRequestException(r.ErrorMessage());
                    _driver.Deliver(() => onSuccess?.Invoke(r));
                }
                catch (Exception e)
                {
                    _driver.Deliver(() => onError?.Invoke(e));
                }
            }
        }
    }
}

namespace Pixiv.VroidSdk.Networking.Drivers
{
    public sealed class HttpClientDriver
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
        readonly SynchronizationContext _context;

        public HttpClientDriver(SynchronizationContext context) { _context = context; }

        internal void Deliver(Action action)
        {
            if (_context != null) _context.Post(_ => action(), null);
            else EngineLoop.Post(action);
        }

        internal async Task<Networking.HttpResult> SendAsync(HttpMethod method, string url, string bearer, Networking.HttpParam form,
            Dictionary<string, string> headers, Action<float> onProgress)
        {
            Uri uri = new Uri(url);
            string apiAuthority = uri.Authority;
            for (int hop = 0; ; hop++)
            {
                Uri mapped = HostMap.Rewrite(uri);
                using var request = new HttpRequestMessage(method, mapped);
                if (!ReferenceEquals(mapped, uri)) request.Headers.Host = uri.Authority;
                request.Headers.Add("X-Api-Version", "11");
                if (bearer != null && uri.Authority == apiAuthority) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                if (headers != null) foreach (var h in headers) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                if (form != null) request.Content = new FormUrlEncodedContent(form.Fields);
                using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400 && response.Headers.Location != null && hop < 5)
                {
                    uri = new Uri(uri, response.Headers.Location);
                    if (status == 303 || method == HttpMethod.Post) { method = HttpMethod.Get; form = null; }
                    continue;
                }
                long? total = response.Content.Headers.ContentLength;
                using Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                var data = new MemoryStream();
                var buffer = new byte[81920];
                for (int n; (n = await body.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0;)
                {
                    data.Write(buffer, 0, n);
                    if (total > 0) onProgress?.Invoke(Math.Min(1f, (float)data.Length / total.Value));
                }
                onProgress?.Invoke(1f);
                return new Networking.HttpResult(status, data.ToArray());
            }
        }
    }
}

namespace Pixiv.VroidSdk.Utility
{
    using Pixiv.VroidSdk.Networking;

    public static class ResponseUtil
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>Reads {"data": T, "_links": {"next": {"href": "..."}}}; the next link requests through client.</summary>
        public static WithLink<T> ConvertResponse<T>(IApiRequestable client, IHttpResponse response)
        {
            using JsonDocument doc = JsonDocument.Parse(response.Text);
            var result = new WithLink<T> { Data = doc.RootElement.GetProperty("data").Deserialize<T>(Options) };
            if (doc.RootElement.TryGetProperty("_links", out JsonElement links) && links.ValueKind == JsonValueKind.Object)
            {
                result.Link = links.Deserialize<ApiLinksFormat>(Options);
                if (string.IsNullOrEmpty(result.Link.next?.href)) result.Link.next = null;
                else result.Link.next.Requester = client;
            }
            return result;
        }
    }
}
