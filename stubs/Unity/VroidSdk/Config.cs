// Stand-in for the Pixiv VRoid SDK configuration (Pixiv.VroidSdk.ISdkConfig, Oauth.OauthProvider,
// Oauth.DataModel.Credential): the SDK settings read from the credential JSON (Resources/credential.json.bytes).
//
// credential.json:
// {
//   "application_id": "<VRoid Hub application id>",   required
//   "secret": "",                                      optional; sent as client_secret when not empty
//   "redirect_uri": "http://127.0.0.1/callback",       default redirect (the project swaps in its loopback URI)
//   "scope": ["default"],                              joined with spaces
//   "host": "https://hub.vroid.com",                   API/OAuth host (UNITY_HOST_MAP may send it to loopback)
//   "symbol_prefix": "vrmaifriend",
//   "base_directory_name": "vroid_sdk",                model cache: temporaryCachePath/<this>/
//   "account_file_path": "vroid_hub_account.json",     token file; under persistentDataPath unless absolute
//   "is_manual_login": false
// }
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json;
using Pixiv.VroidSdk.Networking.Drivers;
using Pixiv.VroidSdk.Oauth.DataModel;

namespace Pixiv.VroidSdk
{
    public interface ISdkConfig
    {
        string HttpHostUrl { get; }
        string SymbolPrefix { get; }
        string BaseDirectoryName { get; }
        string AccountFilePath { get; }
        string RedirectUri { get; }
        Credential Credential { get; }
        bool IsManualLogin { get; }
    }

    internal sealed class SdkConfig : ISdkConfig
    {
        public string HttpHostUrl { get; set; }
        public string SymbolPrefix { get; set; }
        public string BaseDirectoryName { get; set; }
        public string AccountFilePath { get; set; }
        public string RedirectUri => Credential.RedirectUri;
        public Credential Credential { get; set; }
        public bool IsManualLogin { get; set; }
    }
}

namespace Pixiv.VroidSdk.Oauth.DataModel
{
    public sealed class Credential
    {
        public string ApplicationId { get; internal set; }
        public string Secret { get; internal set; }
        public string RedirectUri { get; internal set; }
        public string[] Scope { get; internal set; } = Array.Empty<string>();

        public string JoinScope() => string.Join(" ", Scope);
    }
}

namespace Pixiv.VroidSdk.Oauth
{
    public static class OauthProvider
    {
        /// <summary>Reads the credential JSON; malformed JSON or a missing application_id throws SerializationException.</summary>
        public static ISdkConfig CreateSdkConfig(string json)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement r = doc.RootElement;
                string Str(string key, string fallback) =>
                    r.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : fallback;
                var scope = new List<string>();
                if (r.TryGetProperty("scope", out JsonElement s) && s.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement e in s.EnumerateArray()) scope.Add(e.GetString());
                var credential = new Credential
                {
                    ApplicationId = Str("application_id", null) ?? throw new SerializationException("credential JSON has no application_id"),
                    Secret = Str("secret", ""),
                    RedirectUri = Str("redirect_uri", "http://127.0.0.1/callback"),
                    Scope = scope.Count > 0 ? scope.ToArray() : new[] { "default" },
                };
                return new SdkConfig
                {
                    HttpHostUrl = Str("host", "https://hub.vroid.com").TrimEnd('/'),
                    SymbolPrefix = Str("symbol_prefix", "vroid"),
                    BaseDirectoryName = Str("base_directory_name", "vroid_sdk"),
                    AccountFilePath = Str("account_file_path", "vroid_hub_account.json"),
                    Credential = credential,
                    IsManualLogin = r.TryGetProperty("is_manual_login", out JsonElement m) && m.ValueKind == JsonValueKind.True,
                };
            }
            catch (Exception e) when (!(e is SerializationException))
            {
                throw new SerializationException("credential JSON cannot be read: " + e.Message, e);
            }
        }

        public static Client CreateOauthClient(ISdkConfig config, HttpClientDriver driver) => new Client(config, driver);
    }
}
