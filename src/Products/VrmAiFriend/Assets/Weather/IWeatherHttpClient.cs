using System.Threading;
using System.Threading.Tasks;

/// <summary>天気データ（気象庁 JSON）を文字列で取得する HTTP クライアント。</summary>
public interface IWeatherHttpClient
{
    Task<WeatherHttpResponse> GetStringAsync(string url, CancellationToken cancellationToken = default);
}
