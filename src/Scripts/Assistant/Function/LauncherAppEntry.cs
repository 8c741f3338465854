using System;

/// <summary>launch_app で起動できるアプリ 1 行（mac のアプリ名と Windows の実行ファイル、または URL）。</summary>
[Serializable]
public class LauncherAppEntry
{
    public string id;
    public string displayName;
    /// <summary>呼び方（カンマ区切り）。</summary>
    public string aliases;
    /// <summary>macOS: open -a に渡すアプリ名。</summary>
    public string macApplication;
    /// <summary>Windows: 実行ファイル（%LOCALAPPDATA% 等の環境変数可）。</summary>
    public string windowsExecutable;
    public string windowsArguments;
    /// <summary>設定時はどの OS でも既定ブラウザでこの URL を開く。</summary>
    public string url;
}
