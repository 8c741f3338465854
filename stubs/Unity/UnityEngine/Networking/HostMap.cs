// Not a Unity API: the stand-in's way of sending named hosts to local stand-in services. The setting UNITY_HOST_MAP
// ("host=127.0.0.1:port,...") maps a host (any scheme) to http://127.0.0.1:port with the same path and query; the Host
// header keeps the original host. SendAsync sends over one shared HttpClient and follows redirects as a browser does.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public static class HostMap
    {
        static readonly HttpClient s_client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        /// <summary>The loopback address for a mapped host, else the same Uri.</summary>
        public static Uri Rewrite(Uri uri)
        {
            string map = Environment.GetEnvironmentVariable("UNITY_HOST_MAP");
            if (uri == null || !uri.IsAbsoluteUri || string.IsNullOrEmpty(map)) return uri;
            foreach (var entry in map.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq > 0 && string.Equals(entry.Substring(0, eq).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
                    return new Uri("http://" + entry.Substring(eq + 1).Trim() + uri.PathAndQuery);
            }
            return uri;
        }

        /// <summary>Sends the request to its (mapped) address, following up to 10 redirects.</summary>
        public static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            Uri target = request.RequestUri;
            for (int hop = 0; ; hop++)
            {
                var mapped = Rewrite(target);
                request.RequestUri = mapped;
                if (!ReferenceEquals(mapped, target)) request.Headers.Host = target.Authority;
                var response = await s_client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
                int code = (int)response.StatusCode;
                if (hop >= 10 || code < 300 || code > 308 || code == 304 || response.Headers.Location == null) return response;
                var next = new HttpRequestMessage(code == 307 || code == 308 ? request.Method : HttpMethod.Get, new Uri(target, response.Headers.Location));
                foreach (var h in request.Headers) if (h.Key != "Host") next.Headers.TryAddWithoutValidation(h.Key, h.Value);
                if (code == 307 || code == 308) next.Content = request.Content;
                response.Dispose();
                target = next.RequestUri;
                request = next;
            }
        }
    }
}
