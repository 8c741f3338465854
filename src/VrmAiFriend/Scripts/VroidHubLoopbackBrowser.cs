/*
 * Runs an OAuth authorization in an external browser that redirects to a local HTTP listener on a
 * free loopback port. StartListening picks the port and sets RedirectUri, so it must run before
 * the authorize URL is built with that redirect URI. OpenBrowserWindow starts listening if needed,
 * begins one asynchronous wait for a request and opens the URL. The received request gets a fixed
 * completion page, is then checked with VroidHubAuth.TryParseCallback, and ends in the SDK's
 * success or failure callback. CleanUp marks the browser stopped and closes the listener, which
 * also ends a pending wait.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Pixiv.VroidSdk.Browser;
using Pixiv.VroidSdk.Oauth;

/// <summary>
/// 外部ブラウザ（localhost コールバック）向けの OAuth ブラウザ実装（<c>IManualCodeRegistrable</c> = SDK の通常ログイン用）。
/// </summary>
public sealed class VroidHubLoopbackBrowser : IManualCodeRegistrable, IBrowserControllable
{
  private readonly string _expectedState;

  private HttpListener _listener;
  private string _redirectUri;
  private Action<string> _onRegistered;
  private Action<Exception> _onFailed;
  /// <summary>
  /// Set by CleanUp so that the exception a closed listener raises in the pending wait is not
  /// reported as a failure.
  /// </summary>
  private bool _stopped;

  public VroidHubLoopbackBrowser(string expectedState)
  {
    _expectedState = expectedState;
  }

  /// <summary>OAuth の redirect_uri に指定するループバック URL（StartListening 後に確定）。</summary>
  public string RedirectUri => _redirectUri;

  /// <summary>
  /// HttpListener を起動し、redirect_uri を確定する。
  /// 認可 URL の redirect_uri をこのポートに合わせるため先に呼ぶ。
  /// </summary>
  public void StartListening()
  {
    // Repeated calls keep the first listener and its port.
    if (_listener != null)
    {
      return;
    }

    if (!HttpListener.IsSupported)
    {
      throw new PlatformNotSupportedException("HttpListener がサポートされていません。");
    }

    int port = GetAvailablePort();
    _redirectUri = $"http://127.0.0.1:{port}";
    _listener = new HttpListener();
    // HttpListener prefixes must end with '/', while the redirect URI is kept without it for
    // comparison.
    _listener.Prefixes.Add(_redirectUri + "/");
    _listener.Start();
    Debug.Log($"VroidHubLoopbackBrowser: 待ち受け開始 {_redirectUri}/");
  }

  public void OpenBrowserWindow(string url, Action<string> onRegisterCodeReceived, Action<Exception> onFailed)
  {
    _onRegistered = onRegisterCodeReceived;
    _onFailed = onFailed;

    try
    {
      if (_listener == null)
      {
        StartListening();
      }
    }
    catch (Exception e)
    {
      onFailed?.Invoke(e);
      return;
    }

    // The task is discarded because ListenForCallbackAsync catches its own exceptions and reports
    // them through _onFailed.
    _ = ListenForCallbackAsync();

    Debug.Log($"VroidHubLoopbackBrowser: 認可 URL を開きます: {url}");
    Application.OpenURL(url);
  }

  public void CleanUp()
  {
    _stopped = true;
    if (_listener == null)
    {
      return;
    }

    try
    {
      if (_listener.IsListening)
      {
        _listener.Stop();
      }
    }
    catch (Exception e)
    {
      Debug.LogWarning($"VroidHubLoopbackBrowser: 停止時エラー: {e.Message}");
    }
    finally
    {
      _listener.Close();
      _listener = null;
    }
  }

  public void OnRegisterCode(string code)
  {
    _onRegistered?.Invoke(code);
  }

  private async Task ListenForCallbackAsync()
  {
    try
    {
      // Only one request is awaited; nothing after the first is served.
      HttpListenerContext context = await _listener.GetContextAsync();
      if (_stopped)
      {
        return;
      }

      string url = context.Request.Url.ToString();
      Debug.Log($"VroidHubLoopbackBrowser: コールバック受信: {context.Request.Url.GetLeftPart(UriPartial.Path)}");
      // The page is sent before the callback is checked, so the tab shows it even when the
      // callback is then rejected.
      WriteSuccessResponse(context.Response);

      if (!VroidHubAuth.TryParseCallback(url, _redirectUri, _expectedState, out string code))
      {
        _onFailed?.Invoke(new InvalidOperationException("OAuth コールバック URL が不正です。"));
        return;
      }

      OnRegisterCode(code);
    }
    catch (ObjectDisposedException)
    {
    }
    catch (HttpListenerException)
    {
      // An error caused by CleanUp stopping the listener is ignored; any other one is reported.
      if (!_stopped)
      {
        _onFailed?.Invoke(new InvalidOperationException("OAuth コールバック待ち受けに失敗しました。"));
      }
    }
    catch (Exception e)
    {
      if (!_stopped)
      {
        _onFailed?.Invoke(e);
      }
    }
  }

  private static void WriteSuccessResponse(HttpListenerResponse response)
  {
    const string html =
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>VRoid Hub</title></head>" +
        "<body><p>アプリ連携が完了しました。このタブを閉じて Desktop Companion に戻ってください。</p></body></html>";
    byte[] bytes = Encoding.UTF8.GetBytes(html);
    response.StatusCode = 200;
    response.ContentType = "text/html; charset=utf-8";
    response.ContentLength64 = bytes.Length;
    response.OutputStream.Write(bytes, 0, bytes.Length);
    response.OutputStream.Close();
  }

  private static int GetAvailablePort()
  {
    // Port 0 lets the OS pick a free loopback port, which is read and then released so that
    // HttpListener can bind it.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
  }
}
