/*
 * Builds VRoid Hub OAuth authorization URLs and checks the callback that returns an authorization
 * code. Both URL builders add the same query to the configured host plus a fixed path, and skip
 * empty values. The query carries the client id, redirect URI, scope, the SDK client's state and a
 * PKCE S256 challenge. TryParseCallback returns true only when the callback matches the redirect
 * URI's scheme and host, has a non-empty code and, when a state is expected, carries that same
 * state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Pixiv.VroidSdk.Oauth;

/// <summary>
/// VRoid Hub の OAuth 認可 URL を <c>SdkConfig.HttpHostUrl</c> を基点に自前で組み立てる。
///
/// 認可フロー（auth_code）のクエリ:
///  * client_id, response_type=code, redirect_uri, scope, state,
///    code_challenge, code_challenge_method=S256
///  * PKCE の challenge は SDK の GetCodeChallenge() をリフレクションで呼び出して得る。
/// </summary>
public static class VroidHubAuth
{
  private const string AuthorizePath = "/oauth/authorize";
  private const string HeartsPath = "/hearts";

  /// <summary>/oauth/authorize ＋ OAuth クエリ。</summary>
  public static string BuildAuthorizeUrl(Client oauthClient, Pixiv.VroidSdk.ISdkConfig config)
  {
    // TrimEnd keeps a host that ends in '/' from producing "//oauth/authorize".
    return BuildOAuthQueryUrl(config.HttpHostUrl.TrimEnd('/') + AuthorizePath, oauthClient, config);
  }

  /// <summary>/hearts ＋ OAuth クエリ。</summary>
  public static string BuildHeartsOAuthUrl(Client oauthClient, Pixiv.VroidSdk.ISdkConfig config)
  {
    return BuildOAuthQueryUrl(config.HttpHostUrl.TrimEnd('/') + HeartsPath, oauthClient, config);
  }

  /// <summary>
  /// コールバック URL から認可コードを取り出す。
  /// state が指定されている場合は一致を検証し、不一致なら false。
  /// </summary>
  public static bool TryParseCallback(string callbackUrl, string redirectUri, string expectedState, out string authCode)
  {
    // authCode is null on every false path, including the state mismatch after a code was read.
    authCode = null;
    if (string.IsNullOrWhiteSpace(callbackUrl) || string.IsNullOrWhiteSpace(redirectUri))
    {
      return false;
    }

    if (!Uri.TryCreate(callbackUrl, UriKind.Absolute, out Uri actual))
    {
      return false;
    }

    if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out Uri expected))
    {
      return false;
    }

    // Scheme and host are compared case-insensitively, as URI schemes and host names are.
    if (!string.Equals(actual.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }

    if (!string.Equals(actual.Host, expected.Host, StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }

    Dictionary<string, string> query = ParseQuery(actual.Query);
    if (!query.TryGetValue("code", out authCode) || string.IsNullOrEmpty(authCode))
    {
      return false;
    }

    // The state check is skipped when expectedState is null or empty; otherwise a missing or
    // different state is rejected, compared case-sensitively.
    if (!string.IsNullOrEmpty(expectedState)
        && (!query.TryGetValue("state", out string state)
            || !string.Equals(state, expectedState, StringComparison.Ordinal)))
    {
      authCode = null;
      return false;
    }

    return true;
  }

  private static string BuildOAuthQueryUrl(string path, Client oauthClient, Pixiv.VroidSdk.ISdkConfig config)
  {
    Pixiv.VroidSdk.Oauth.DataModel.Credential cred = config.Credential;
    var query = new Dictionary<string, string>(StringComparer.Ordinal)
    {
      ["client_id"] = cred.ApplicationId,
      ["response_type"] = "code",
      ["redirect_uri"] = config.RedirectUri,
      ["scope"] = cred.JoinScope(),
      ["state"] = oauthClient.State,
      ["code_challenge"] = GetCodeChallenge(oauthClient),
      ["code_challenge_method"] = "S256",
    };

    return BuildQueryUrl(path, query);
  }

  private static string BuildQueryUrl(string path, Dictionary<string, string> query)
  {
    var builder = new StringBuilder(path);
    builder.Append('?');
    bool first = true;
    foreach (KeyValuePair<string, string> kv in query)
    {
      // Empty values are left out entirely, so an empty redirect URI sends no redirect_uri
      // parameter rather than "redirect_uri=".
      if (string.IsNullOrEmpty(kv.Value))
      {
        continue;
      }

      if (!first)
      {
        builder.Append('&');
      }

      first = false;
      builder.Append(Uri.EscapeDataString(kv.Key));
      builder.Append('=');
      // Keys and values are percent-encoded, so a scope "read write" is sent as "read%20write".
      builder.Append(Uri.EscapeDataString(kv.Value));
    }

    return builder.ToString();
  }

  /// <summary>
  /// SDK の Client.GetCodeChallenge() をリフレクションで呼び出し、PKCE の challenge を得る。
  /// </summary>
  private static string GetCodeChallenge(Client oauthClient)
  {
    const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    // NonPublic is included so the lookup works whether or not the SDK exposes the method; if it
    // is not found, URL building throws instead of sending no challenge.
    MethodInfo method = typeof(Client).GetMethod("GetCodeChallenge", flags);
    if (method == null)
    {
      throw new MissingMethodException(typeof(Client).FullName, "GetCodeChallenge");
    }

    return (string)method.Invoke(oauthClient, null);
  }

  private static Dictionary<string, string> ParseQuery(string query)
  {
    var result = new Dictionary<string, string>(StringComparer.Ordinal);
    if (string.IsNullOrEmpty(query))
    {
      return result;
    }

    string trimmed = query;
    if (trimmed.StartsWith("?", StringComparison.Ordinal))
    {
      trimmed = trimmed.Substring(1);
    }

    string[] pairs = trimmed.Split('&');
    foreach (string pair in pairs)
    {
      if (string.IsNullOrEmpty(pair))
      {
        continue;
      }

      int idx = pair.IndexOf('=');
      if (idx < 0)
      {
        continue;
      }

      // Pairs without '=' are ignored, a later duplicate key overwrites an earlier one, and '+' is
      // not turned into a space: "code=a&code=b" yields code "b".
      string key = Uri.UnescapeDataString(pair.Substring(0, idx));
      string value = Uri.UnescapeDataString(pair.Substring(idx + 1));
      result[key] = value;
    }

    return result;
  }
}
