/*
 * Reads a VRM file from an absolute path and inflates it when it is gzip-compressed. A blank or
 * missing path gives null. Any read or decompression error is logged and also gives null, so
 * callers need only one null check.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

/// <summary>
/// StreamingAssets の VRM バイト列を取得するときの前処理。
/// ファイルが gzip 形式なら展開する。
/// </summary>
public static class VrmStreamingBytes
{
  /// <summary>
  /// <paramref name="absolutePath"/> がファイルを指していればバイト列を読み、gzip なら展開して返す。
  /// 存在しなければ null（呼び出し側で別経路へ）。
  /// </summary>
  public static byte[] ReadAndPrepare(string absolutePath)
  {
    if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
    {
      return null;
    }

    try
    {
      return MaybeDecompressGzip(File.ReadAllBytes(absolutePath));
    }
    catch (Exception e)
    {
      Debug.LogError($"VrmStreamingBytes: 読み込み失敗 ({absolutePath}): {e.Message}");
      return null;
    }
  }

  /// <summary>gzip なら展開、それ以外はそのまま返す。</summary>
  public static byte[] MaybeDecompressGzip(byte[] bytes)
  {
    // Null or one-byte input cannot carry the two-byte gzip header, so it is returned as is.
    if (bytes == null || bytes.Length < 2)
    {
      return bytes;
    }

    // Only data that starts with the gzip magic bytes is inflated; any other data is returned as
    // the same array, unchanged.
    if (bytes[0] != 0x1f || bytes[1] != 0x8b)
    {
      return bytes;
    }

    try
    {
      using (var input = new MemoryStream(bytes))
      using (var gzip = new GZipStream(input, CompressionMode.Decompress))
      using (var output = new MemoryStream())
      {
        gzip.CopyTo(output);
        return output.ToArray();
      }
    }
    catch (Exception e)
    {
      Debug.LogError($"VrmStreamingBytes: gzip 展開に失敗しました: {e.Message}");
      return null;
    }
  }
}
