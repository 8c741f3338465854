/*
 * Persists the camera framing as one small JSON file per character set under
 * persistentDataPath/camera/<set id>/, and supplies the clamp ranges and factory framing that
 * CameraController uses. Every save and load first moves a settings file found at the old root
 * location into the selected set's folder. Values are clamped both when written and when read, and
 * the stored version number decides which fields of an older file are trusted.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// カメラ視点設定の永続化。キャラセットごとに別ファイルへ保存する。
/// </summary>
public static class CameraSettingsStore
{
    private const string DirectoryName = "camera";
    private const string FileName = "camera_settings.json";
    private const string LegacyFileName = "camera_settings.json";
    /// <summary>
    /// Written with every save; loading trusts pitch and yaw only from version 2 onward and lateral
    /// offset only from version 4 onward, keeping factory values otherwise.
    /// </summary>
    private const int SettingsVersion = 4;

    [Serializable]
    private class CameraSettingsData
    {
        public float positionY;
        public float positionZ;
        public float pitchX;
        public float yawY;
        public float lateralOffset;
        public int version = SettingsVersion;
    }

    public const float AssumedCharacterHeightMeters = 2f;

    public const float DefaultPositionY = 1f;
    public const float DefaultPositionZ = 10f;
    public const float DefaultPitchX = 3f;
    /// <summary>Haruka 専用の工場出荷カメラ値。</summary>
    public const float HarukaDefaultFaceY = 1.7f;
    /// <summary>Haruka 専用の工場出荷カメラ値。</summary>
    public const float HarukaDefaultPositionZ = 5.5f;
    /// <summary>
    /// Yaw 180 puts the camera on the +Z side of the pivot looking toward −Z; the 90..270 range
    /// allows up to a quarter turn either way from there.
    /// </summary>
    public const float DefaultYawY = 180f;
    public const float DefaultLateralOffset = 0f;

    public const float MinPositionY = 0.3f;
    public const float MaxPositionY = 3f;
    /// <summary>顔付近からのズーム。下限は「顔アップ」寄り。</summary>
    public const float MinPositionZ = 4f;
    public const float MaxPositionZ = 20f;
    public const float MinPitchX = -15f;
    public const float MaxPitchX = 20f;
    public const float MinYawY = 90f;
    public const float MaxYawY = 270f;
    /// <summary>キャラの焦点から横（XZ）へどれだけずらすか（±）。</summary>
    public const float MinLateralOffset = -5f;
    public const float MaxLateralOffset = 5f;

    public static void SaveForActiveSet(
        float positionY,
        float positionZ,
        float pitchX,
        float yawY,
        float lateralOffset)
    {
        SaveForSet(
            CharacterSetStore.GetSelectedSetId(),
            positionY,
            positionZ,
            pitchX,
            yawY,
            lateralOffset);
    }

    public static void SaveForSet(
        string setId,
        float positionY,
        float positionZ,
        float pitchX,
        float yawY,
        float lateralOffset)
    {
        MigrateLegacyIfNeeded();

        var data = new CameraSettingsData
        {
            version = SettingsVersion,
            positionY = ClampPositionY(positionY),
            positionZ = ClampPositionZ(positionZ),
            pitchX = ClampPitchX(pitchX),
            yawY = ClampYawY(yawY),
            lateralOffset = ClampLateralOffset(lateralOffset)
        };

        var path = GetFilePath(setId);
        // Creates the per-set folder on first save; WriteAllText replaces any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Application.persistentDataPath);
        File.WriteAllText(path, JsonUtility.ToJson(data));
    }

    public static bool TryLoadForActiveSet(
        out float positionY,
        out float positionZ,
        out float pitchX,
        out float yawY,
        out float lateralOffset)
    {
        return TryLoadForSet(
            CharacterSetStore.GetSelectedSetId(),
            out positionY,
            out positionZ,
            out pitchX,
            out yawY,
            out lateralOffset);
    }

    public static bool TryLoadForSet(
        string setId,
        out float positionY,
        out float positionZ,
        out float pitchX,
        out float yawY,
        out float lateralOffset)
    {
        // Out values start at the set's factory framing, so every false return, and every field an
        // older version lacks, leaves factory values in place.
        GetFactoryFramingForSet(setId, out positionY, out positionZ, out pitchX);
        yawY = DefaultYawY;
        lateralOffset = DefaultLateralOffset;

        MigrateLegacyIfNeeded();

        var path = GetFilePath(setId);
        if (!File.Exists(path))
            return false;

        // A read or parse exception is logged and reported as false instead of being thrown.
        try
        {
            var json = File.ReadAllText(path);
            var data = JsonUtility.FromJson<CameraSettingsData>(json);
            if (data == null)
                return false;

            positionY = ClampPositionY(data.positionY);
            positionZ = ClampPositionZ(data.positionZ);

            if (data.version >= 2)
            {
                pitchX = ClampPitchX(data.pitchX);
                yawY = ClampYawY(data.yawY);
            }

            if (data.version >= 4)
            {
                lateralOffset = ClampLateralOffset(data.lateralOffset);
            }

            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"CameraSettingsStore: 読み込みに失敗しました: {ex.Message}");
            return false;
        }
    }

    // --- 後方互換（アクティブセットのみ） ---

    public static void Save(
        float positionY,
        float positionZ,
        float pitchX,
        float yawY,
        float lateralOffset)
    {
        SaveForActiveSet(positionY, positionZ, pitchX, yawY, lateralOffset);
    }

    public static bool TryLoad(
        out float positionY,
        out float positionZ,
        out float pitchX,
        out float yawY,
        out float lateralOffset)
    {
        return TryLoadForActiveSet(out positionY, out positionZ, out pitchX, out yawY, out lateralOffset);
    }

    public static float ClampPositionY(float value) => Mathf.Clamp(value, MinPositionY, MaxPositionY);

    public static float ClampPositionZ(float value) => Mathf.Clamp(value, MinPositionZ, MaxPositionZ);

    public static float ClampPitchX(float value) => Mathf.Clamp(value, MinPitchX, MaxPitchX);

    public static float ClampYawY(float value) => Mathf.Clamp(value, MinYawY, MaxYawY);

    /// <summary>焦点から横にどれだけ逃がすか。</summary>
    public static float ClampLateralOffset(float value) => Mathf.Clamp(value, MinLateralOffset, MaxLateralOffset);

    public static void Clear()
    {
        DeleteForSet(CharacterSetStore.GetSelectedSetId());
    }

    public static void DeleteForSet(string setId)
    {
        var path = GetFilePath(setId);
        DeleteFile(path);
    }

    /// <summary>選択セットの工場出荷視点でファイルを上書き。</summary>
    public static void SaveDefaults()
    {
        SaveFactoryForActiveSet();
    }

    /// <summary>
    /// 選択セットの理想的なアングルをカメラ設定ファイルへ書き込み上書きする。
    /// パースはキャラクター依存ではない前提で、ピッチ向きだけは顔へ揃えて保存する。
    /// </summary>
    public static void SaveFactoryForActiveSet()
    {
        SaveFactoryForSet(CharacterSetStore.GetSelectedSetId());
    }

    public static void SaveFactoryForSet(string setId)
    {
        GetFactoryFramingForSet(setId, out var positionY, out var positionZ, out var pitchX);
        SaveForSet(setId, positionY, positionZ, pitchX, DefaultYawY, DefaultLateralOffset);
    }

    /// <summary>
    /// セットごとの工場出荷視点。パースは不変。
    /// </summary>
    public static void GetFactoryFramingForSet(string setId, out float positionY, out float positionZ, out float pitchX)
    {
        if (IsHarukaSet(setId))
        {
            var faceY = HarukaDefaultFaceY;
            positionY = ClampPositionY(faceY);
            positionZ = ClampPositionZ(HarukaDefaultPositionZ);
            // Camera height equals the face height here, so the computed pitch is 0°; the default
            // branch below also yields 0°, since both heights are 1.
            pitchX = ClampPitchX(ComputePitchToLookAtY(positionY, faceY, positionZ));
            return;
        }

        positionY = DefaultPositionY;
        positionZ = DefaultPositionZ;
        var factoryFaceY = 1f; // 基本値は「顔の高さでパースを合わせる」
        pitchX = ClampPitchX(ComputePitchToLookAtY(positionY, factoryFaceY, positionZ));
    }

    private static float ComputePitchToLookAtY(float cameraY, float targetY, float distance)
    {
        // Angle whose tangent is the height difference over the distance, in degrees; it is
        // positive when the camera is above the target. Example: camera 2, target 1, distance 10
        // gives atan(0.1) ≈ 5.7°. The 0.01 floor keeps a zero distance from dividing by zero.
        return Mathf.Atan((cameraY - targetY) / Mathf.Max(0.01f, distance)) * Mathf.Rad2Deg;
    }

    private static bool IsHarukaSet(string setId)
    {
        // Ids are normalized by the preset catalog first and compared ignoring case.
        var normalized = CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId);
        return string.Equals(
            normalized,
            "preset-haruka",
            StringComparison.OrdinalIgnoreCase);
    }

    private static string GetFilePath(string setId)
    {
        return Path.Combine(
            Application.persistentDataPath,
            DirectoryName,
            SanitizeSetId(setId),
            FileName);
    }

    private static void MigrateLegacyIfNeeded()
    {
        // The old root-level file is moved into the selected set's folder if that set has none,
        // and deleted otherwise. The target is always the selected set, even when the caller
        // passed another id. Failures are only logged, so the next call tries again.
        var legacyPath = Path.Combine(Application.persistentDataPath, LegacyFileName);
        if (!File.Exists(legacyPath))
            return;

        var activeSetId = CharacterSetStore.GetSelectedSetId();
        var newPath = GetFilePath(activeSetId);
        try
        {
            if (!File.Exists(newPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newPath) ?? Application.persistentDataPath);
                File.Move(legacyPath, newPath);
            }
            else
            {
                File.Delete(legacyPath);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"CameraSettingsStore: 以前のカメラ設定の移行に失敗しました: {ex.Message}");
        }
    }

    private static void DeleteFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return;

        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"CameraSettingsStore: 削除に失敗しました: {ex.Message}");
        }
    }

    private static string SanitizeSetId(string setId)
    {
        if (string.IsNullOrWhiteSpace(setId))
            return "unknown";

        var builder = new StringBuilder(setId.Length);
        // Keeps only letters, digits, '-' and '_' after trimming, e.g. " my set/1 " becomes
        // "myset1". Ids that differ only in removed characters share a folder, and a blank or
        // fully stripped id maps to "unknown".
        foreach (var ch in setId.Trim())
        {
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
                builder.Append(ch);
        }

        return builder.Length > 0 ? builder.ToString() : "unknown";
    }
}
