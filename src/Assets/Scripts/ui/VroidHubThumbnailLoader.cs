/*
 * Downloads thumbnail textures once per URL, caches successful results and merges concurrent
 * requests for the same URL. One shared instance lives on a GameObject kept across scene loads.
 * Load answers from the cache at once, or queues the callback and starts a download for the first
 * request only. When the download ends, every queued callback gets the texture, or null on
 * failure. Failures are not cached, so a later Load retries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>サムネイルの非同期取得と URL 単位キャッシュ。</summary>
public class VroidHubThumbnailLoader : MonoBehaviour
{
    private static VroidHubThumbnailLoader _instance;

    private readonly Dictionary<string, Texture2D> _cache = new Dictionary<string, Texture2D>();
    private readonly Dictionary<string, List<Action<Texture2D>>> _pending = new Dictionary<string, List<Action<Texture2D>>>();

    public static VroidHubThumbnailLoader GetOrCreate(MonoBehaviour host)
    {
        if (_instance != null) return _instance;
        var go = new GameObject("VroidHubThumbnailLoader");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<VroidHubThumbnailLoader>();
        return _instance;
    }

    public void Load(string url, Action<Texture2D> onComplete)
    {
        if (onComplete == null) return;
        if (string.IsNullOrEmpty(url))
        {
            onComplete(null);
            return;
        }

        if (_cache.TryGetValue(url, out Texture2D cached))
        {
            onComplete(cached);
            return;
        }

        if (!_pending.TryGetValue(url, out List<Action<Texture2D>> callbacks))
        {
            callbacks = new List<Action<Texture2D>>();
            _pending[url] = callbacks;
            // Adding the callback after this call still works, because the coroutine runs only up
            // to its first yield before the request finishes.
            StartCoroutine(Download(url));
        }

        callbacks.Add(onComplete);
    }

    private IEnumerator Download(string url)
    {
        using (var req = UnityWebRequestTexture.GetTexture(url))
        {
            yield return req.SendWebRequest();

            Texture2D tex = null;
            if (req.result == UnityWebRequest.Result.Success)
            {
                tex = DownloadHandlerTexture.GetContent(req);
            }

            if (tex != null)
            {
                _cache[url] = tex;
            }

            if (_pending.TryGetValue(url, out List<Action<Texture2D>> list))
            {
                // The entry is removed before the callbacks run, so a callback that calls Load for
                // the same URL gets the cached texture or starts a fresh download.
                _pending.Remove(url);
                foreach (var cb in list)
                {
                    cb?.Invoke(tex);
                }
            }
        }
    }
}
