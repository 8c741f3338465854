/*
 * Stores and resolves the conversation-tab background per character set under the persistent data
 * folder. The background is chosen in a fixed order: a ".disabled" marker file means no
 * background, a ".camera" marker means the camera feed, then comes the set's saved JPEG, then a
 * bundled image in streaming assets matched to the set's position in the fixed preset list. Marker
 * files carry state by their presence alone, and every file name comes from a sanitized set ID.
 * Imports decode an image, shrink it to at most 2048 px on the long edge, save it as JPEG and
 * clear both markers. A legacy single background file is moved into the selected set when it is
 * first accessed.
 */
using System;
using System.IO;
using UnityEngine;

namespace VrmAiFriend
{
    /// <summary>
    /// 対話タブの背景を persistentDataPath/backgrounds/ に保存・解決します。
    /// 優先度は「無し → カメラ → ユーザー画像 → 同梱画像」です。
    /// ユーザーが消去・カメラ指定したセットでは同梱を使いません。
    /// 旧 conversation_background.jpg は現在の選択セットへ移行します。
    /// </summary>
    internal static class ConversationBackgroundBundledDefaults
    {
        private const string BundledBackgroundsDirectoryName = "Backgrounds";
        private static readonly string[] BundledBackgroundExtensions = { ".jpg", ".jpeg", ".png" };

        // 固定プリセットの並び（CharacterSetPresetCatalog.OrderedFixedCharacterIds）に
        // 対応する同梱背景 bgN を探す。
        internal static bool TryGetPath(string setId, out string path)
        {
            path = null;
            // The index is 1-based so that 0 can mean "not a fixed preset". For example, the third
            // fixed ID gives the base name "bg3".
            int index = GetDefaultBackgroundIndex(setId);
            if (index <= 0)
            {
                return false;
            }

            string dir = Path.Combine(Application.streamingAssetsPath, BundledBackgroundsDirectoryName);
            string basename = "bg" + index;
            // Extensions are tried in the order .jpg, .jpeg, .png, and the first non-empty file
            // wins. So bg3.jpg hides bg3.png.
            for (int i = 0; i < BundledBackgroundExtensions.Length; i++)
            {
                string candidate = Path.Combine(dir, basename + BundledBackgroundExtensions[i]);
                if (ConversationBackgroundPaths.HasNonEmptyFile(candidate))
                {
                    path = candidate;
                    return true;
                }
            }

            return false;
        }

        private static int GetDefaultBackgroundIndex(string setId)
        {
            string normalized = CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId);
            string[] fixedIds = CharacterSetPresetCatalog.OrderedFixedCharacterIds;
            for (int i = 0; i < fixedIds.Length; i++)
            {
                if (string.Equals(fixedIds[i], normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return i + 1;
                }
            }

            return 0;
        }
    }

    /// <summary>
    /// カメラ映像背景の受け口です。このビルドでは起動しません（<see cref="IsActive"/> は常に false）。
    /// </summary>
    public sealed class ConversationBackgroundCameraFeed
    {
        /// <summary>
        /// Every member returns a constant, and Start never opens a camera. A set with the camera
        /// marker therefore resolves to CameraFeed while this feed stays inactive.
        /// </summary>
        public bool IsActive => false;
        public Texture Texture => null;
        public int VideoRotationAngle => 0;
        public bool VideoVerticallyMirrored => false;

        public void Start(MonoBehaviour host, Action<bool> callback)
        {
            // Failure is reported to the callback synchronously, so callers learn during Start
            // that the feed is unavailable.
            callback?.Invoke(false);
        }

        public void Stop()
        {
        }
    }

    internal static class ConversationBackgroundModeMarkers
    {
        internal const string DirectoryName = "backgrounds";
        private const string DisabledMarkerSuffix = ".disabled";
        private const string CameraMarkerSuffix = ".camera";

        /// <summary>
        /// Only the marker file's existence matters; its content is never read.
        /// </summary>
        internal static bool IsCameraFeedEnabled(string setId)
        {
            return File.Exists(GetCameraMarkerPath(setId));
        }

        internal static void SetCameraFeedEnabled(string setId, bool enabled)
        {
            string path = GetCameraMarkerPath(setId);
            if (enabled)
            {
                WriteMarker(path, "ConversationBackgroundStore: カメラ背景マーカーの保存に失敗しました");
            }
            else
            {
                DeleteFile(path);
            }
        }

        internal static bool IsBackgroundDisabled(string setId)
        {
            return File.Exists(GetDisabledMarkerPath(setId));
        }

        internal static void SetBackgroundDisabled(string setId, bool disabled)
        {
            string path = GetDisabledMarkerPath(setId);
            if (disabled)
            {
                WriteMarker(path, "ConversationBackgroundStore: 背景オフマーカーの保存に失敗しました");
            }
            else
            {
                DeleteFile(path);
            }
        }

        /// <summary>
        /// With both markers removed, the set resolves to its user image, or to its bundled default
        /// if there is none.
        /// </summary>
        internal static void ClearModeForSet(string setId)
        {
            SetCameraFeedEnabled(setId, false);
            SetBackgroundDisabled(setId, false);
        }

        private static string GetDisabledMarkerPath(string setId)
        {
            string safeId = ConversationBackgroundPaths.SanitizeSetId(setId);
            return Path.Combine(
                Application.persistentDataPath,
                DirectoryName,
                safeId + DisabledMarkerSuffix
            );
        }

        private static string GetCameraMarkerPath(string setId)
        {
            string safeId = ConversationBackgroundPaths.SanitizeSetId(setId);
            return Path.Combine(
                Application.persistentDataPath,
                DirectoryName,
                safeId + CameraMarkerSuffix
            );
        }

        private static void WriteMarker(string path, string failureMessage)
        {
            // Directory creation sits outside the try, so an IO error there reaches the caller
            // instead of being logged.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Application.persistentDataPath);
            try
            {
                File.WriteAllText(path, "1");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"{failureMessage}: {ex.Message}");
            }
        }

        private static void DeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"ConversationBackgroundStore: 削除に失敗しました: {ex.Message}");
            }
        }
    }

    internal static class ConversationBackgroundPaths
    {
        internal const string DirectoryName = "backgrounds";

        internal static string GetUserImagePath(string setId)
        {
            return Path.Combine(
                Application.persistentDataPath,
                DirectoryName,
                SanitizeSetId(setId) + ".jpg"
            );
        }

        internal static bool HasNonEmptyFile(string path)
        {
            // A zero-length file counts as absent, so an empty write is treated like no image at
            // all.
            return !string.IsNullOrEmpty(path)
                   && File.Exists(path)
                   && new FileInfo(path).Length > 0;
        }

        internal static void DeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"ConversationBackgroundStore: 削除に失敗しました: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps only letters, digits, '-' and '_' after trimming; char.IsLetterOrDigit also keeps
        /// non-ASCII letters. For example, " my set!1 " becomes "myset1", while null, blank or
        /// fully stripped input becomes "unknown". IDs that differ only in dropped characters share
        /// the same files.
        /// </summary>
        internal static string SanitizeSetId(string setId)
        {
            if (string.IsNullOrWhiteSpace(setId))
            {
                return "unknown";
            }

            var sb = new System.Text.StringBuilder(setId.Length);
            string trimmed = setId.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    sb.Append(c);
                }
            }

            return sb.Length > 0 ? sb.ToString() : "unknown";
        }
    }

    public static class ConversationBackgroundStore
    {
        /// <summary>
        /// The kind of background resolved; None goes with a false result.
        /// </summary>
        public enum BackgroundSource
        {
            None,
            CameraFeed,
            UserImage,
            BundledImage
        }

        private const string LegacyFileName = "conversation_background.jpg";
        /// <summary>
        /// This is the long-edge cap for imported images. Larger images are scaled down with their
        /// aspect ratio preserved.
        /// </summary>
        private const int MaxEdgePixels = 2048;
        private const int JpegQuality = 85;

        /// <summary>
        /// The path follows the set that is selected at call time, so switching sets changes it.
        /// </summary>
        public static string FilePath => ConversationBackgroundPaths.GetUserImagePath(
            CharacterSetStore.GetSelectedSetId()
        );

        public static bool HasImage()
        {
            return TryResolveActiveBackground(out _, out _);
        }

        public static bool UsesCameraFeed()
        {
            return ConversationBackgroundModeMarkers.IsCameraFeedEnabled(
                CharacterSetStore.GetSelectedSetId()
            );
        }

        public static bool HasUserSavedImage()
        {
            // Migration runs first, so a legacy file that has not yet been moved still counts as a
            // saved image.
            MigrateLegacyIfNeeded();
            return ConversationBackgroundPaths.HasNonEmptyFile(FilePath);
        }

        /// <summary>同梱のデフォルト画像を使う場合は true（ユーザー登録・無し・カメラのいずれも false）。</summary>
        public static bool UsesBundledDefaultImage()
        {
            // The checks follow the same order as TryResolveActiveBackground, so the two methods
            // agree on when the bundled image applies.
            string setId = CharacterSetStore.GetSelectedSetId();
            if (ConversationBackgroundModeMarkers.IsBackgroundDisabled(setId))
            {
                return false;
            }

            if (ConversationBackgroundModeMarkers.IsCameraFeedEnabled(setId))
            {
                return false;
            }

            if (HasUserSavedImage())
            {
                return false;
            }

            return ConversationBackgroundBundledDefaults.TryGetPath(setId, out _);
        }

        /// <summary>
        /// 画像背景のパス（ユーザー保存または同梱デフォルト）。カメラ・無しのときは false。
        /// </summary>
        public static bool TryResolveActiveImagePath(out string path)
        {
            if (!TryResolveActiveBackground(out BackgroundSource source, out path))
            {
                return false;
            }

            // A camera result returns false here even though a background is active.
            return source == BackgroundSource.UserImage || source == BackgroundSource.BundledImage;
        }

        /// <summary>
        /// Returns true with a null imagePath for CameraFeed. A path is set only for UserImage and
        /// BundledImage.
        /// </summary>
        public static bool TryResolveActiveBackground(out BackgroundSource source, out string imagePath)
        {
            source = BackgroundSource.None;
            imagePath = null;

            string setId = CharacterSetStore.GetSelectedSetId();
            // The disabled marker is checked before the camera marker, so a set with both markers
            // shows no background.
            if (ConversationBackgroundModeMarkers.IsBackgroundDisabled(setId))
            {
                return false;
            }

            if (ConversationBackgroundModeMarkers.IsCameraFeedEnabled(setId))
            {
                source = BackgroundSource.CameraFeed;
                return true;
            }

            // Migration runs before the user path is checked, so a legacy image is found on the
            // first resolve.
            MigrateLegacyIfNeeded();
            string userPath = ConversationBackgroundPaths.GetUserImagePath(setId);
            if (ConversationBackgroundPaths.HasNonEmptyFile(userPath))
            {
                source = BackgroundSource.UserImage;
                imagePath = userPath;
                return true;
            }

            // This is reached only when the set is neither disabled nor using the camera. That is
            // what keeps bundled images away from sets the user cleared or switched to the camera.
            if (ConversationBackgroundBundledDefaults.TryGetPath(setId, out imagePath))
            {
                source = BackgroundSource.BundledImage;
                return true;
            }

            return false;
        }

        public static void EnableCameraFeed()
        {
            string setId = CharacterSetStore.GetSelectedSetId();
            // The disabled marker must be cleared first because resolution checks it before the
            // camera marker; otherwise the camera would never be chosen.
            ConversationBackgroundModeMarkers.SetBackgroundDisabled(setId, false);
            ConversationBackgroundModeMarkers.SetCameraFeedEnabled(setId, true);
        }

        public static void DisableCameraFeedForSelectedSet()
        {
            ConversationBackgroundModeMarkers.SetCameraFeedEnabled(
                CharacterSetStore.GetSelectedSetId(),
                false
            );
        }

        public static void Clear()
        {
            MigrateLegacyIfNeeded();
            string setId = CharacterSetStore.GetSelectedSetId();
            ConversationBackgroundPaths.DeleteFile(
                ConversationBackgroundPaths.GetUserImagePath(setId)
            );
            // Setting the disabled marker, rather than only deleting the image, stops resolution
            // from falling back to the bundled default.
            ConversationBackgroundModeMarkers.SetCameraFeedEnabled(setId, false);
            ConversationBackgroundModeMarkers.SetBackgroundDisabled(setId, true);
        }

        /// <summary>
        /// 登録背景・カメラ・無し印をすべて消し、初期状態に戻す。
        /// </summary>
        public static void ResetToFactoryDefault()
        {
            // Removing the image and both markers lets a fixed preset show its bundled image
            // again.
            DeleteForSet(CharacterSetStore.GetSelectedSetId());
        }

        /// <summary>
        /// ユーザー背景・カメラ・無し印が無く、初期状態に戻っている場合は true。
        /// </summary>
        public static bool IsAtFactoryDefault()
        {
            // A bundled default may still be showing here; only user-made changes count against
            // the factory default.
            string setId = CharacterSetStore.GetSelectedSetId();
            if (ConversationBackgroundModeMarkers.IsCameraFeedEnabled(setId))
            {
                return false;
            }

            if (ConversationBackgroundModeMarkers.IsBackgroundDisabled(setId))
            {
                return false;
            }

            return !HasUserSavedImage();
        }

        /// <summary>
        /// Works on any set ID, not only the selected one, and leaves the legacy file untouched.
        /// </summary>
        public static void DeleteForSet(string setId)
        {
            ConversationBackgroundPaths.DeleteFile(
                ConversationBackgroundPaths.GetUserImagePath(setId)
            );
            ConversationBackgroundModeMarkers.ClearModeForSet(setId);
        }

        public static bool TryImportFromFile(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                return false;
            }

            if (!StandaloneImageLoader.TryLoadTextureFromFile(sourcePath, out Texture2D source))
            {
                Debug.LogWarning("ConversationBackgroundStore: 画像として読めませんでした。");
                return false;
            }

            try
            {
                return TryImportFromTexture(source);
            }
            finally
            {
                // The decoded texture is destroyed in every case, including when saving fails or
                // throws. TryImportFromTexture destroys only a texture that it created itself.
                UnityEngine.Object.Destroy(source);
            }
        }

        public static bool TryImportJpegBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return false;
            }

            if (!StandaloneImageLoader.TryLoadTextureFromBytes(bytes, out Texture2D source))
            {
                Debug.LogWarning("ConversationBackgroundStore: 画像として読めませんでした。");
                return false;
            }

            try
            {
                return TryImportFromTexture(source);
            }
            finally
            {
                UnityEngine.Object.Destroy(source);
            }
        }

        private static bool TryImportFromTexture(Texture2D source)
        {
            if (source == null)
            {
                return false;
            }

            MigrateLegacyIfNeeded();

            Texture2D final = DownscaleIfNeeded(source, MaxEdgePixels);
            // DownscaleIfNeeded returns the same instance when no resize is needed. A different
            // reference therefore means a new texture that this method must destroy.
            bool createdFinal = final != source;

            string setId = CharacterSetStore.GetSelectedSetId();
            string filePath = ConversationBackgroundPaths.GetUserImagePath(setId);
            try
            {
                byte[] jpg = final.EncodeToJPG(JpegQuality);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? Application.persistentDataPath);
                File.WriteAllBytes(filePath, jpg);
                // Both markers are cleared after the write, so the resolver picks the new user
                // image next time.
                ConversationBackgroundModeMarkers.SetBackgroundDisabled(setId, false);
                ConversationBackgroundModeMarkers.SetCameraFeedEnabled(setId, false);
                return jpg != null && jpg.Length > 0;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"ConversationBackgroundStore: 保存に失敗しました: {ex.Message}");
                return false;
            }
            finally
            {
                if (createdFinal)
                {
                    UnityEngine.Object.Destroy(final);
                }
            }
        }

        private static void MigrateLegacyIfNeeded()
        {
            // The legacy file sits directly in persistent data, outside the backgrounds folder.
            string legacyPath = Path.Combine(Application.persistentDataPath, LegacyFileName);
            if (!File.Exists(legacyPath))
            {
                return;
            }

            string targetPath = ConversationBackgroundPaths.GetUserImagePath(
                CharacterSetStore.GetSelectedSetId()
            );

            try
            {
                // An existing set image wins: in that case the legacy file is deleted rather than
                // moved, and a zero-length target counts as missing. The image goes to whichever
                // set is selected when some caller first triggers this.
                bool targetMissing = !File.Exists(targetPath)
                                     || new FileInfo(targetPath).Length == 0;
                if (targetMissing)
                {
                    Directory.CreateDirectory(
                        Path.GetDirectoryName(targetPath) ?? Application.persistentDataPath
                    );
                    File.Move(legacyPath, targetPath);
                }
                else
                {
                    File.Delete(legacyPath);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"ConversationBackgroundStore: 以前の背景の移行に失敗しました: {ex.Message}");
            }
        }

        private static Texture2D DownscaleIfNeeded(Texture2D source, int maxEdge)
        {
            int width = source.width;
            int height = source.height;
            int longEdge = Mathf.Max(width, height);
            if (longEdge <= maxEdge)
            {
                return source;
            }

            // Example: a 4000×3000 image with maxEdge 2048 gives scale 0.512 and a 2048×1536
            // result. The Max with 1 keeps each side at least one pixel for extreme aspect ratios.
            float scale = (float)maxEdge / longEdge;
            int targetWidth = Mathf.Max(1, Mathf.RoundToInt(width * scale));
            int targetHeight = Mathf.Max(1, Mathf.RoundToInt(height * scale));

            RenderTexture temporary = RenderTexture.GetTemporary(
                targetWidth,
                targetHeight,
                0,
                RenderTextureFormat.ARGB32
            );
            // Blit scales by drawing the source into the smaller render texture. ReadPixels below
            // copies from whichever render texture is active.
            Graphics.Blit(source, temporary);

            // The previous active render texture is saved so it can be restored before the
            // temporary one is released.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = temporary;

            // RGB24 without mipmaps is enough for the JPEG encode that follows, which stores no
            // alpha.
            Texture2D result = new Texture2D(
                targetWidth,
                targetHeight,
                TextureFormat.RGB24,
                false
            );
            result.ReadPixels(new Rect(0f, 0f, targetWidth, targetHeight), 0, 0);
            result.Apply(false, false);

            // Active is restored before the release, so it is not left pointing at the released
            // temporary texture.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);

            return result;
        }
    }
}
