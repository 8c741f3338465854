/*
 * Fetches a URL as text through UnityWebRequest and wraps the outcome in a NewsHttpResponse. Blank
 * URLs and transport or HTTP errors come back as failures rather than exceptions, and only
 * cancellation escapes as an exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

public sealed class UnityNewsHttpClient : INewsHttpClient
    {
        public const int DefaultTimeoutSeconds = 10;
        private const string UserAgent = "VrmAiFriendNews/0.9.3";
        private readonly int _timeoutSeconds;

        public UnityNewsHttpClient(int timeoutSeconds = DefaultTimeoutSeconds)
        {
            // Clamped to at least one second, because a UnityWebRequest timeout of zero means no
            // timeout at all.
            _timeoutSeconds = Math.Max(1, timeoutSeconds);
        }

        public async Task<NewsHttpResponse> GetStringAsync(string url, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                // Status 0 marks that no request was sent.
                return NewsHttpResponse.Failure(0, "url empty");
            }

            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.timeout = _timeoutSeconds;
                request.SetRequestHeader("User-Agent", UserAgent);
                UnityWebRequestAsyncOperation op = request.SendWebRequest();

                // Polls the operation and yields between checks, so the caller's token can cancel
                // mid-flight. Abort runs before the throw, so the transfer stops before the using
                // block disposes the request.
                while (!op.isDone)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        request.Abort();
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    await Task.Yield();
                }

                long code = request.responseCode;
                if (request.result != UnityWebRequest.Result.Success)
                {
                    // Falls back to a generic message when Unity reports no error text.
                    return NewsHttpResponse.Failure(code, string.IsNullOrEmpty(request.error) ? "http error" : request.error);
                }

                return NewsHttpResponse.Success(code, request.downloadHandler?.text);
            }
        }
    }
