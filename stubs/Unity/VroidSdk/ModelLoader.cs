// Stand-in for the Pixiv VRoid SDK model loader (Pixiv.VroidSdk.ModelLoader, ModelLoadFailException):
//   GET {host}/api/character_models/{id}/download (Bearer, X-Api-Version: 11) -> the VRM bytes (200
//   application/octet-stream), possibly after 3xx redirects to another URL. The bytes are cached, AES-encrypted with
//   the password, in temporaryCachePath/<BaseDirectoryName>/character_model_version_cache_files/<id>[_<version id>].vrm
//   (at most maxCount files, oldest dropped); a cached file that cannot be decrypted fails with its path as message.
//   The VRM is built by the UniVRM stand-in (Vrm10.LoadBytesAsync).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Pixiv.VroidSdk.Api;
using Pixiv.VroidSdk.Api.DataModel;
using UnityEngine;
using UniVRM10;

namespace Pixiv.VroidSdk
{
    public class ModelLoadFailException : Exception
    {
        public ModelLoadFailException(string message) : base(message) { }
    }

    public static class ModelLoader
    {
        static ISdkConfig _config;
        static DefaultApi _api;
        static string _password;
        static int _maxCount;
        static SynchronizationContext _context;

        public static void Initialize(ISdkConfig config, DefaultApi api, string password, int maxCount, SynchronizationContext context)
        {
            _config = config; _api = api; _password = password ?? ""; _maxCount = Math.Max(1, maxCount); _context = context;
        }

        /// <summary>The model's VRM bytes, from the cache or downloaded; progress 0..1 on the main thread.</summary>
        public static async Task<byte[]> FetchVrmBytesAsync(CharacterModel model, Action<float> progress)
        {
            if (_api == null) throw new ModelLoadFailException("ModelLoader is not initialized.");
            string dir = Path.Combine(Application.temporaryCachePath, _config.BaseDirectoryName, "character_model_version_cache_files");
            string version = model.latest_character_model_version?.id;
            string file = Path.Combine(dir, model.id + (string.IsNullOrEmpty(version) ? "" : "_" + version) + ".vrm");
            if (File.Exists(file))
            {
                byte[] cached;
                try { cached = Crypt(File.ReadAllBytes(file), false); }
                catch (CryptographicException) { throw new ModelLoadFailException(file); }
                Report(progress, 1f);
                return cached;
            }

            var response = await _api.Requester.ApiConnection("/api/character_models/" + Uri.EscapeDataString(model.id) + "/download",
                null, null, p => Report(progress, p)).SendAsync().ConfigureAwait(false);
            if (!response.IsSuccess) throw new ModelLoadFailException(response.ErrorMessage());
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(file, Crypt(response.Data, true));
            foreach (FileInfo old in new DirectoryInfo(dir).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).Skip(_maxCount)) old.Delete();
            return response.Data;
        }

        public static async Task<GameObject> LoadVrmFromBytesAsync(byte[] bytes)
        {
            Vrm10Instance instance = await Vrm10.LoadBytesAsync(bytes);
            return instance.gameObject;
        }

        public static void DeleteModelCache(ISdkConfig config)
        {
            string dir = Path.Combine(Application.temporaryCachePath, config.BaseDirectoryName);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        static void Report(Action<float> progress, float value)
        {
            if (progress == null) return;
            if (_context != null) _context.Post(_ => progress(value), null);
            else EngineLoop.Post(() => progress(value));
        }

        static byte[] Crypt(byte[] data, bool encrypt)
        {
            using Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(_password));
            if (!encrypt)
            {
                if (data.Length < 16) throw new CryptographicException("cache file too short");
                return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
            }
            aes.GenerateIV();
            byte[] body = aes.EncryptCbc(data, aes.IV);
            byte[] result = new byte[16 + body.Length];
            aes.IV.CopyTo(result, 0);
            body.CopyTo(result, 16);
            return result;
        }
    }
}
