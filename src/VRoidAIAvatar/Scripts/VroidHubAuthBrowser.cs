/*
 * Runs an OAuth authorization in the device's default browser and receives the result through a
 * deep link. OpenBrowserWindow stores the SDK's success and failure callbacks, resets the shared
 * VroidHubDeepLinkReceiver and registers this instance with it, then opens the authorize URL. If
 * the SDK passes an empty URL, it opens the one from the fallback factory instead.
 * CanAcceptCallback and HandleDeepLink both check a callback URL against the redirect URI and the
 * current expected state through VroidHubAuth.TryParseCallback. CleanUp removes this instance from
 * the receiver.
 */
using System;
using UnityEngine;
using Pixiv.VroidSdk.Browser;
using Pixiv.VroidSdk.Oauth;

/// <summary>
/// VRoid Hub の OAuth 認可を端末の標準ブラウザで行い、
/// ディープリンクで戻ってきたコールバック URL から認可コードを受け取る。
/// </summary>
public sealed class VroidHubAuthBrowser : IManualCodeRegistrable, IBrowserControllable
{
  /// <summary>
  /// The state is read through a factory on each check, so a state that is set after construction
  /// is still the one compared.
  /// </summary>
  private readonly Func<string> _expectedStateFactory;
  private readonly string _redirectUri;
  private readonly Func<string> _authorizeUrlFallback;

  private Action<string> _onRegistered;
  private Action<Exception> _onFailed;

  public VroidHubAuthBrowser(Func<string> expectedStateFactory, string redirectUri, Func<string> authorizeUrlFallback = null)
  {
    _expectedStateFactory = expectedStateFactory;
    _redirectUri = redirectUri;
    _authorizeUrlFallback = authorizeUrlFallback;
  }

  public void OpenBrowserWindow(string url, Action<string> onRegisterCodeReceived, Action<Exception> onFailed)
  {
    _onRegistered = onRegisterCodeReceived;
    _onFailed = onFailed;

    VroidHubDeepLinkReceiver.EnsureExists();
    // The receiver is reset and this instance is registered before the browser opens, so a deep
    // link that arrives quickly already finds a waiter.
    VroidHubDeepLinkReceiver.Instance.ResetForNewOAuthFlow();
    VroidHubDeepLinkReceiver.Instance.BeginWaiting(this);

    // A blank url with no fallback factory gives null, which fails below without opening anything.
    string openUrl = !string.IsNullOrWhiteSpace(url) ? url : _authorizeUrlFallback?.Invoke();
    if (string.IsNullOrWhiteSpace(openUrl))
    {
      onFailed?.Invoke(new InvalidOperationException("OAuth 認可 URL が空です。"));
      return;
    }

    Debug.Log($"VroidHubAuthBrowser: 認可 URL を開きます: {openUrl}");
    Application.OpenURL(openUrl);
  }

  public void CleanUp()
  {
    if (VroidHubDeepLinkReceiver.Instance != null)
    {
      VroidHubDeepLinkReceiver.Instance.CancelWaiting(this);
    }
  }

  public void OnRegisterCode(string code)
  {
    _onRegistered?.Invoke(code);
  }

  /// <summary>state／redirect が期待どおりかだけ確認する。</summary>
  internal bool CanAcceptCallback(string callbackUrl)
  {
    // The code parsed here is discarded; this only answers whether HandleDeepLink would accept the
    // same URL.
    string expectedState = _expectedStateFactory?.Invoke();
    return VroidHubAuth.TryParseCallback(callbackUrl, _redirectUri, expectedState, out _);
  }

  internal void HandleDeepLink(string callbackUrl)
  {
    string expectedState = _expectedStateFactory?.Invoke();
    if (!VroidHubAuth.TryParseCallback(callbackUrl, _redirectUri, expectedState, out string code))
    {
      // StripQuery cuts everything from '?', so the callback's code and state parameters are left
      // out of the logged URL.
      Debug.LogWarning($"VroidHubAuthBrowser: コールバック拒否 url={StripQuery(callbackUrl)} redirect_uri={_redirectUri} expected_state={expectedState}");
      _onFailed?.Invoke(new InvalidOperationException("OAuth コールバック URL が不正です。"));
      return;
    }

    Debug.Log("VroidHubAuthBrowser: 認可コードを受信しました。");
    OnRegisterCode(code);
  }

  private static string StripQuery(string url)
  {
    if (string.IsNullOrEmpty(url))
    {
      return url;
    }

    int idx = url.IndexOf('?');
    return idx < 0 ? url : url.Substring(0, idx);
  }
}
