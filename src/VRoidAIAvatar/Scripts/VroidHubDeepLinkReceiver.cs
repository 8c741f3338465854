/*
 * Keeps one persistent receiver that passes an OS deep-link URL to the auth browser currently
 * waiting for it. BeginWaiting registers the browser and replays Application.absoluteURL.
 * OnDeepLinkActivated hands a URL over once and clears the wait. ResetForNewOAuthFlow forgets the
 * last URL so that an identical callback can be handled again.
 */
using UnityEngine;

/// <summary>
/// OS から届くディープリンク（Application.deepLinkActivated / absoluteURL）を受け取り、
/// 認可コードを待っている VroidHubAuthBrowser へ渡します。
/// </summary>
public sealed class VroidHubDeepLinkReceiver : MonoBehaviour
{
    private VroidHubAuthBrowser _waitingBrowser;
    /// <summary>
    /// Stops the same URL, for example one seen in both absoluteURL and the event, from being
    /// delivered twice.
    /// </summary>
    private string _lastHandledUrl;

    public static VroidHubDeepLinkReceiver Instance { get; private set; }

    /// <summary>シーンに無ければ作成します。</summary>
    public static void EnsureExists()
    {
        if (Instance != null)
        {
            return;
        }

        var go = new GameObject(nameof(VroidHubDeepLinkReceiver));
        DontDestroyOnLoad(go);
        go.AddComponent<VroidHubDeepLinkReceiver>();
    }

    private void Awake()
    {
        // A second instance removes only its own component, so the first one stays subscribed.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;
        Application.deepLinkActivated += OnDeepLinkActivated;
    }

    private void OnDestroy()
    {
        if (Instance != this)
        {
            return;
        }

        Application.deepLinkActivated -= OnDeepLinkActivated;
        Instance = null;
    }

    /// <summary>新しい OAuth フローの前に、前回のコールバック URL を忘れます。</summary>
    public void ResetForNewOAuthFlow()
    {
        _lastHandledUrl = null;
        _waitingBrowser = null;
    }

    public void BeginWaiting(VroidHubAuthBrowser browser)
    {
        _waitingBrowser = browser;
        // 起動 URL でアプリが開かれた場合に備えて、保留中の URL も確認する。
        if (!string.IsNullOrEmpty(Application.absoluteURL))
        {
            OnDeepLinkActivated(Application.absoluteURL);
        }
    }

    public void CancelWaiting(VroidHubAuthBrowser browser)
    {
        if (_waitingBrowser == browser)
        {
            _waitingBrowser = null;
        }
    }

    private void OnDeepLinkActivated(string url)
    {
        VroidHubAuthBrowser browser = _waitingBrowser;
        // The browser must accept the URL; otherwise the wait stays in place for a later link.
        if (browser == null || string.IsNullOrEmpty(url) || url == _lastHandledUrl || !browser.CanAcceptCallback(url))
        {
            return;
        }

        _lastHandledUrl = url;
        // Cleared before the handoff, so one wait receives at most one callback.
        _waitingBrowser = null;
        browser.HandleDeepLink(url);
    }
}
