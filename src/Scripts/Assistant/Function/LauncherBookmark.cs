/*
 * Site entry for launch_app; it resolves only when url is absolute http or https.
 */
using System;

/// <summary>launch_app で開けるサイト（id・表示名・呼び方・URL）。</summary>
[Serializable]
public class LauncherBookmark
{
    public string id;
    public string displayName;
    /// <summary>呼び方（カンマ区切り）。</summary>
    public string aliases;
    public string url;
}
