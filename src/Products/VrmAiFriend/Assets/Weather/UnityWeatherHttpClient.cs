/*
 * Fetches a URL as text through UnityWebRequest and wraps the outcome in WeatherHttpResponse,
 * reporting failures as values rather than exceptions except when cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using UnityEngine.Networking;

/// <summary>
/// UnityWebRequestで天気データを取得するクライアント
/// </summary>
public sealed class UnityWeatherHttpClient : IWeatherHttpClient
{
    public const int DefaultTimeoutSeconds = 10;

    const string UserAgent = "VrmAiFriendWeather/0.9.3";

    readonly int _timeoutSeconds;

    public UnityWeatherHttpClient(int timeoutSeconds = DefaultTimeoutSeconds)
    {
        // Timeouts below one second are raised to 1, so 0 or a negative value becomes 1.
        _timeoutSeconds = Math.Max(1, timeoutSeconds);
    }

    public async Task<WeatherHttpResponse> GetStringAsync(string url, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return WeatherHttpResponse.Failure(0L, "url empty");
        }

        using (var request = UnityWebRequest.Get(url))
        {
            request.timeout = _timeoutSeconds;
            request.SetRequestHeader("User-Agent", UserAgent);

            var operation = request.SendWebRequest();
            // Polls the operation once per Task.Yield. On cancellation the request is aborted
            // before OperationCanceledException is thrown, and the using block still disposes it.
            while (!operation.isDone)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    request.Abort();
                    cancellationToken.ThrowIfCancellationRequested();
                }
                await Task.Yield();
            }

            var statusCode = request.responseCode;
            if (request.result != UnityWebRequest.Result.Success)
            {
                return WeatherHttpResponse.Failure(statusCode, string.IsNullOrEmpty(request.error) ? "http error" : request.error);
            }

            // On success, the status code comes with the body text, which is null when there is no
            // download handler.
            return WeatherHttpResponse.Success(statusCode, request.downloadHandler?.text);
        }
    }
}
