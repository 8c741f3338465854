using System.Threading;
using System.Threading.Tasks;

/// <summary>ニュース RSS を文字列で取得する HTTP クライアント。</summary>
public interface INewsHttpClient
{
    Task<NewsHttpResponse> GetStringAsync(string url, CancellationToken cancellationToken = default);
}
