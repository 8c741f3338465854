/*
 * Both reading and writing derive the same file path from the model id, and a blank id gives no
 * path, so nothing is read or written for it. TryRead hands back the stored bytes still
 * compressed. Failures on either side are logged as warnings instead of thrown, so callers only
 * see false or a missing file.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

/// <summary>
/// VRoid Hub からダウンロードした VRM を persistentDataPath/hub_vrm_cache/&lt;id&gt;.vrm.gz に gzip で保存し、
/// 次回から再ダウンロードせずに読めるようにします（展開は読み込み側の VrmStreamingBytes が行います）。
/// </summary>
public static class HubVrmLocalCache
{
    private const string DirectoryName = "hub_vrm_cache";

    public static bool Exists(string modelId)
    {
        string path = GetFilePath(modelId);
        // A zero-length file counts as absent, so neither Exists nor TryRead reports a cache for
        // it.
        return path != null && File.Exists(path) && new FileInfo(path).Length > 0;
    }

    /// <summary>保存済みのバイト列（gzip のまま）を読みます。</summary>
    public static bool TryRead(string modelId, out byte[] bytes)
    {
        bytes = null;
        if (!Exists(modelId))
        {
            return false;
        }

        try
        {
            bytes = File.ReadAllBytes(GetFilePath(modelId));
            return bytes.Length > 0;
        }
        catch (Exception e)
        {
            Debug.LogWarning("HubVrmLocalCache: 読み込み失敗 → " + e.Message);
            return false;
        }
    }

    /// <summary>VRM のバイト列を gzip して保存します。</summary>
    public static void Save(string modelId, byte[] vrmBytes)
    {
        string path = GetFilePath(modelId);
        if (path == null || vrmBytes == null || vrmBytes.Length == 0)
        {
            return;
        }

        try
        {
            // Creates the cache folder on the first save. The inner gzip stream is disposed before
            // the file stream, which flushes the compressed data and trailer into the file before
            // it closes.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var output = File.Create(path))
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
            {
                gzip.Write(vrmBytes, 0, vrmBytes.Length);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("HubVrmLocalCache: 保存失敗 → " + e.Message);
        }
    }

    private static string GetFilePath(string modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return null;
        }

        // Characters invalid in file names become underscores. For example, " a/b " trims to
        // "a/b", splits at '/' and joins as "a_b", giving a_b.vrm.gz.
        string safeId = string.Join("_", modelId.Trim().Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(Application.persistentDataPath, DirectoryName, safeId + ".vrm.gz");
    }
}
