/*
 * Persists the chosen AivisSpeech speaker, style name, style ID and speed as pretty-printed JSON
 * under Application.persistentDataPath, in two independent files: the current selection and a
 * backup for the built-in set. All loads and saves go through Read, TryLoadFrom and Write, so
 * every stored and returned speed passes through ClampSpeedScale. I/O and parse failures are
 * logged as warnings and swallowed. A failed read then behaves as if no file existed, and a failed
 * write is simply lost. SaveSpeedScale reads the file, then rewrites it with the stored speaker
 * and style kept and only the speed replaced.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// 選択中の AivisSpeech 音声（話者・スタイル・話速）と、既定セット用バックアップの永続化。
/// </summary>
public static class AivisVoiceSelectionStore
{
    private const string FileName = "aivis_voice_selection.json";
    private const string BuiltinBackupFileName = "aivis_voice_selection_builtin.json";

    public const float MinSpeedScale = 0.8f;
    public const float MaxSpeedScale = 1.5f;

    [Serializable]
    private class Data
    {
        public string speakerName = string.Empty;
        public string styleName = string.Empty;
        public int styleId;
        /// <summary>
        /// A value of 0 here is what TryLoadSpeedScale treats as no saved speed; Write never stores
        /// 0 because it clamps first.
        /// </summary>
        public float speedScale;
    }

    /// <summary>話速をスライダー範囲（0.8〜1.5）に収める。不正値は 1.0。</summary>
    public static float ClampSpeedScale(float speedScale)
    {
        // NaN and non-positive values fall back to 1.0 instead of being clamped up to 0.8. For
        // example, 0 gives 1.0, 0.5 gives 0.8, 2.0 gives 1.5, and positive infinity gives 1.5.
        return float.IsNaN(speedScale) || speedScale <= 0f ? 1f : Mathf.Clamp(speedScale, MinSpeedScale, MaxSpeedScale);
    }

    /// <summary>保存済みの音声選択を読み込む。話者もスタイル ID も無ければ false。</summary>
    public static bool TryLoad(out string speakerName, out string styleName, out int styleId, out float speedScale)
        => TryLoadFrom(FileName, out speakerName, out styleName, out styleId, out speedScale);

    /// <summary>音声選択を保存する（話速も同時に保存）。</summary>
    public static void Save(string speakerName, string styleName, int styleId, float speedScale)
        => Write(FileName, speakerName, styleName, styleId, speedScale);

    /// <summary>既定セット用の音声選択バックアップを読み込む。</summary>
    public static bool TryLoadBuiltinBackup(out string speakerName, out string styleName, out int styleId, out float speedScale)
        => TryLoadFrom(BuiltinBackupFileName, out speakerName, out styleName, out styleId, out speedScale);

    /// <summary>既定セット用の音声選択バックアップを保存する。</summary>
    public static void SaveBuiltinBackup(string speakerName, string styleName, int styleId, float speedScale)
        => Write(BuiltinBackupFileName, speakerName, styleName, styleId, speedScale);

    /// <summary>既定セット用のバックアップを削除する。</summary>
    public static void ClearBuiltinBackup() => Delete(BuiltinBackupFileName);

    /// <summary>音声選択を削除する（既定の声・話速へ戻る）。</summary>
    public static void Clear() => Delete(FileName);

    /// <summary>話速だけを保存する（音声選択は維持）。</summary>
    public static void SaveSpeedScale(float speedScale)
    {
        // With no readable file, a fresh Data supplies empty names and style ID 0, so the file
        // then holds only a speed; TryLoad still reports false for such a file.
        Data data = Read(FileName) ?? new Data();
        Write(FileName, data.speakerName, data.styleName, data.styleId, speedScale);
    }

    /// <summary>保存済みの話速を読み込む。</summary>
    public static bool TryLoadSpeedScale(out float speedScale)
    {
        Data data = Read(FileName);
        // The out value is always usable (1.0 when nothing is stored), but the result is true only
        // when a positive speed was actually read.
        speedScale = ClampSpeedScale(data != null ? data.speedScale : 1f);
        return data != null && data.speedScale > 0f;
    }

    private static bool TryLoadFrom(string fileName, out string speakerName, out string styleName, out int styleId, out float speedScale)
    {
        Data data = Read(fileName);
        speakerName = data?.speakerName ?? string.Empty;
        styleName = data?.styleName ?? string.Empty;
        styleId = data?.styleId ?? 0;
        speedScale = ClampSpeedScale(data?.speedScale ?? 1f);
        // A file with style ID 0 and a blank speaker counts as not loaded even though the out
        // values are filled, e.g. one written only by SaveSpeedScale.
        return data != null && (styleId > 0 || !string.IsNullOrWhiteSpace(speakerName));
    }

    private static Data Read(string fileName)
    {
        string path = Path.Combine(Application.persistentDataPath, fileName);
        // A missing file is the normal nothing-saved case and returns null without a warning.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Read or parse exceptions land in the catch and also yield null, which callers treat
            // the same as no file.
            return JsonUtility.FromJson<Data>(File.ReadAllText(path));
        }
        catch (Exception e)
        {
            Debug.LogWarning("AivisVoiceSelectionStore: 読み込み失敗 → " + e.Message);
            return null;
        }
    }

    private static void Write(string fileName, string speakerName, string styleName, int styleId, float speedScale)
    {
        // Null names are stored as empty strings and the speed is clamped, so the file only ever
        // holds a speed between 0.8 and 1.5.
        var data = new Data
        {
            speakerName = speakerName ?? string.Empty,
            styleName = styleName ?? string.Empty,
            styleId = styleId,
            speedScale = ClampSpeedScale(speedScale),
        };
        try
        {
            // Overwrites the whole file; on failure the warning is the only trace, and callers get
            // no signal.
            File.WriteAllText(Path.Combine(Application.persistentDataPath, fileName), JsonUtility.ToJson(data, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning("AivisVoiceSelectionStore: 保存失敗 → " + e.Message);
        }
    }

    private static void Delete(string fileName)
    {
        string path = Path.Combine(Application.persistentDataPath, fileName);
        try
        {
            // Deleting an absent file does nothing, so Clear and ClearBuiltinBackup can be called
            // repeatedly.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("AivisVoiceSelectionStore: 削除失敗 → " + e.Message);
        }
    }
}
