/*
 * Loads speaker portraits and per-style icons from a speech server's speaker_info endpoint and
 * hands them out as cached textures. A request first checks the texture cache and calls back at
 * once on a hit. Otherwise, the first request for a key starts a coroutine, and later requests for
 * the same key join its listener list. The coroutine fetches speaker_info once per speaker,
 * decodes the wanted base64 image, caches it on success and calls every waiting listener with the
 * texture or null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class AivisSpeakerInfoLoader : MonoBehaviour
{
    private static AivisSpeakerInfoLoader _instance;

    public static AivisSpeakerInfoLoader GetOrCreate(MonoBehaviour host)
    {
        // Unity's overloaded == treats a destroyed component as null, so a new loader object is
        // made if the old one was destroyed. DontDestroyOnLoad keeps it alive across scene loads.
        if (_instance != null) return _instance;
        var go = new GameObject("AivisSpeakerInfoLoader");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<AivisSpeakerInfoLoader>();
        return _instance;
    }

    public void LoadSpeakerPortrait(string serverUrl, string speakerUuid, Action<Texture2D> onComplete)
    {
        if (onComplete == null) return;
        // An empty uuid answers null at once without contacting the server. A cache hit also
        // answers at once, while a miss answers later from the coroutine.
        if (string.IsNullOrEmpty(speakerUuid))
        {
            onComplete(null);
            return;
        }

        string key = "portrait:" + speakerUuid;
        if (_textureCache.TryGetValue(key, out Texture2D cached))
        {
            onComplete(cached);
            return;
        }

        EnqueuePortraitRequest(serverUrl, speakerUuid, key, onComplete);
    }

    public void LoadStyleIcon(string serverUrl, string speakerUuid, int styleId, Action<Texture2D> onComplete)
    {
        if (onComplete == null) return;
        if (string.IsNullOrEmpty(speakerUuid))
        {
            onComplete(null);
            return;
        }

        // Prefixed keys let portraits and icons share one texture cache without clashing; for
        // example, style 3 of a speaker uses "style:<uuid>:3".
        string key = $"style:{speakerUuid}:{styleId}";
        if (_textureCache.TryGetValue(key, out Texture2D cached))
        {
            onComplete(cached);
            return;
        }

        EnqueueStyleIconRequest(serverUrl, speakerUuid, styleId, key, onComplete);
    }

    private void EnqueuePortraitRequest(
        string serverUrl,
        string speakerUuid,
        string cacheKey,
        Action<Texture2D> onComplete)
    {
        // Only the first request for a key starts a download; duplicates wait in the same list and
        // all receive the same texture.
        if (!_pendingPortraits.TryGetValue(cacheKey, out List<Action<Texture2D>> listeners))
        {
            listeners = new List<Action<Texture2D>>();
            _pendingPortraits[cacheKey] = listeners;
            StartCoroutine(LoadPortraitCoroutine(serverUrl, speakerUuid, cacheKey));
        }

        listeners.Add(onComplete);
    }

    private void EnqueueStyleIconRequest(
        string serverUrl,
        string speakerUuid,
        int styleId,
        string cacheKey,
        Action<Texture2D> onComplete)
    {
        if (!_pendingStyleIcons.TryGetValue(cacheKey, out List<Action<Texture2D>> listeners))
        {
            listeners = new List<Action<Texture2D>>();
            _pendingStyleIcons[cacheKey] = listeners;
            StartCoroutine(LoadStyleIconCoroutine(serverUrl, speakerUuid, styleId, cacheKey));
        }

        listeners.Add(onComplete);
    }

    private IEnumerator LoadPortraitCoroutine(string serverUrl, string speakerUuid, string cacheKey)
    {
        yield return FetchSpeakerInfoCoroutine(serverUrl, speakerUuid);

        Texture2D texture = null;
        if (_infoCache.TryGetValue(speakerUuid, out SpeakerInfoResponse info))
        {
            texture = TryDecodeBase64Image(info?.portrait);
            // Only successful decodes are cached, so a missing or broken image is fetched again on
            // the next request.
            if (texture != null) _textureCache[cacheKey] = texture;
        }

        CompletePending(_pendingPortraits, cacheKey, texture);
    }

    private IEnumerator LoadStyleIconCoroutine(string serverUrl, string speakerUuid, int styleId, string cacheKey)
    {
        yield return FetchSpeakerInfoCoroutine(serverUrl, speakerUuid);

        Texture2D texture = null;
        if (_infoCache.TryGetValue(speakerUuid, out SpeakerInfoResponse info))
        {
            string iconBase64 = FindStyleIconBase64(info, styleId);
            texture = TryDecodeBase64Image(iconBase64);
            if (texture != null) _textureCache[cacheKey] = texture;
        }

        CompletePending(_pendingStyleIcons, cacheKey, texture);
    }

    private IEnumerator FetchSpeakerInfoCoroutine(string serverUrl, string speakerUuid)
    {
        if (string.IsNullOrEmpty(speakerUuid)) yield break;
        // Speaker info is fetched once per uuid and shared by portrait and icon loads.
        if (_infoCache.ContainsKey(speakerUuid)) yield break;

        if (_inflightInfoRequests.Contains(speakerUuid))
        {
            // Another coroutine is already fetching this speaker, so this one polls each frame
            // until that fetch ends, then reads whatever it left in the info cache.
            while (_inflightInfoRequests.Contains(speakerUuid))
                yield return null;
            yield break;
        }

        _inflightInfoRequests.Add(speakerUuid);
        // A null server URL falls back to a local default address, and the uuid is URL-escaped
        // into the query string.
        string url = (serverUrl ?? "http://127.0.0.1:10101").TrimEnd('/') +
                     "/speaker_info?speaker_uuid=" + UnityWebRequest.EscapeURL(speakerUuid);
        using var req = UnityWebRequest.Get(url);
        yield return req.SendWebRequest();

        if (req.result == UnityWebRequest.Result.Success)
        {
            var info = JsonUtility.FromJson<SpeakerInfoResponse>(req.downloadHandler.text ?? "{}");
            if (info != null) _infoCache[speakerUuid] = info;
        }
        else
        {
            Debug.LogWarning("AivisSpeakerInfoLoader: speaker_info 取得失敗 uuid=" + speakerUuid + ": " + req.error);
        }

        // The uuid is removed even on failure so that waiting coroutines are released. A failed
        // response is not cached, so a later request retries.
        _inflightInfoRequests.Remove(speakerUuid);
    }

    private static void CompletePending(
        Dictionary<string, List<Action<Texture2D>>> pending,
        string cacheKey,
        Texture2D texture)
    {
        if (!pending.TryGetValue(cacheKey, out List<Action<Texture2D>> listeners)) return;
        foreach (var listener in listeners)
            listener?.Invoke(texture);
        // The entry is removed after every listener has run, so a later request for an uncached
        // key starts a fresh load.
        pending.Remove(cacheKey);
    }

    private static string FindStyleIconBase64(SpeakerInfoResponse info, int styleId)
    {
        if (info?.style_infos == null) return null;
        for (int i = 0; i < info.style_infos.Length; i++)
        {
            if (info.style_infos[i].id == styleId)
                return info.style_infos[i].icon;
        }
        return null;
    }

    private static Texture2D TryDecodeBase64Image(string base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        try
        {
            byte[] bytes = Convert.FromBase64String(base64);
            // The 2x2 size is only a placeholder, because LoadImage replaces it with the decoded
            // image's size. A texture that fails to load is destroyed before returning null, and
            // invalid base64 throws and is logged.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(bytes))
            {
                Destroy(texture);
                return null;
            }
            return texture;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("AivisSpeakerInfoLoader: 画像デコード失敗: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Textures and speaker info stay cached for the loader's lifetime; nothing in this class
    /// removes their entries.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _textureCache = new Dictionary<string, Texture2D>();
    private readonly Dictionary<string, SpeakerInfoResponse> _infoCache = new Dictionary<string, SpeakerInfoResponse>();
    private readonly Dictionary<string, List<Action<Texture2D>>> _pendingPortraits = new Dictionary<string, List<Action<Texture2D>>>();
    private readonly Dictionary<string, List<Action<Texture2D>>> _pendingStyleIcons = new Dictionary<string, List<Action<Texture2D>>>();
    private readonly HashSet<string> _inflightInfoRequests = new HashSet<string>();

    /// <summary>
    /// Field names mirror the JSON keys of the speaker_info response, because JsonUtility matches
    /// them by name.
    /// </summary>
    [Serializable]
    private class StyleInfo
    {
        public int id;
        public string icon;
    }

    [Serializable]
    private class SpeakerInfoResponse
    {
        public string portrait;
        public StyleInfo[] style_infos;
    }
}
