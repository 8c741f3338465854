/*
 * Turns an id, display name or alias requested by the assistant into a launch target taken only
 * from the configured app and bookmark lists, and starts it. TryResolve searches apps first, using
 * the built-in defaults when the list is null or empty. It then searches bookmarks that carry an
 * http or https URL, and copies the match into an Entry. TryLaunch opens a URL in the default
 * browser on any OS; otherwise it runs open -a on macOS or the expanded executable on Windows, and
 * reports failures through a reason string. The two Build methods produce the id list and the
 * bookmark hints given to the AI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

/// <summary>
/// launch_app の許可リスト（アプリとブックマーク）の解決と起動。許可外の id や任意 URL は起動しない。
/// </summary>
public static class AllowedAppCatalog
{
    /// <summary>
    /// Time limit in milliseconds given to /usr/bin/open.
    /// </summary>
    private const int MacOpenTimeoutMs = 10000;

    /// <summary>
    /// Shared default list, used whenever the caller passes a null or empty app list.
    /// </summary>
    private static readonly List<LauncherAppEntry> DefaultApps = CreateDefaultLauncherApps();

    /// <summary>解決済みの起動先。</summary>
    public sealed class Entry
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string MacApplication { get; set; }
        public string WindowsExecutable { get; set; }
        public string WindowsArguments { get; set; }
        /// <summary>
        /// When set, TryLaunch opens this URL and ignores the platform-specific fields.
        /// </summary>
        public string Url { get; set; }
    }

    /// <summary>コード既定のアプリ一覧（Inspector の初期値、空のときの代わり）。</summary>
    public static List<LauncherAppEntry> CreateDefaultLauncherApps()
    {
        // Entries with a url and no executables, such as browser and github, open on every OS. The
        // rest need macApplication or windowsExecutable for the current platform.
        return new List<LauncherAppEntry>
        {
            App("browser", "ブラウザ", "ブラウザ,browser,ウェブブラウザ", null, null, url: "https://www.google.com/"),
            App("notepad", "メモ帳", "メモ帳,メモ帳アプリ,テキストエディット,textedit", "TextEdit", "notepad.exe"),
            App("activity_monitor", "アクティビティモニタ／タスクマネージャ",
                "アクティビティモニタ,アクティビティモニター,タスクマネージャ,タスクマネージャー,パフォーマンスメーター", "Activity Monitor", "taskmgr.exe"),
            App("github", "GitHub", "github,ギットハブ", null, null, url: "https://github.com/"),
            App("line", "LINE", "line,ライン", "LINE", @"%LOCALAPPDATA%\LINE\bin\LineLauncher.exe"),
            App("slack", "Slack", "slack,スラック", "Slack", @"%LOCALAPPDATA%\slack\slack.exe"),
            App("discord", "Discord", "discord,ディスコード", "Discord", @"%LOCALAPPDATA%\Discord\Update.exe", "--processStart Discord.exe"),
            App("calculator", "電卓", "電卓,計算機,calculator", "Calculator", "calc.exe"),
            App("finder", "Finder／エクスプローラー", "finder,explorer,ファインダー,エクスプローラー,エクスプローラ", "Finder", "explorer.exe"),
        };
    }

    /// <summary>AI に渡す許可 id の一覧（例: browser, notepad, …, note）。</summary>
    public static string BuildAllowedIdsDescription(IList<LauncherAppEntry> apps, IList<LauncherBookmark> bookmarks)
    {
        var ids = new List<string>();
        foreach (var app in EffectiveApps(apps))
        {
            // AddId trims ids and drops blank or repeated ones, so an app and a bookmark that
            // share an id appear once.
            AddId(ids, app?.id);
        }

        if (bookmarks != null)
        {
            foreach (var bookmark in bookmarks)
            {
                AddId(ids, bookmark?.id);
            }
        }

        return string.Join(", ", ids);
    }

    /// <summary>ブックマークの呼び方と id の対応（例: 「ノート」→ note）。アプリと同じ id のものは除く。</summary>
    public static string BuildBookmarkHintFragment(IList<LauncherAppEntry> apps, IList<LauncherBookmark> bookmarks)
    {
        if (bookmarks == null)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        foreach (var bookmark in bookmarks)
        {
            // FindApp matches on app id, display name and aliases, so a bookmark whose id equals
            // any of these is left out, because TryResolve would open the app instead.
            if (bookmark == null || string.IsNullOrWhiteSpace(bookmark.id) || FindApp(apps, bookmark.id) != null)
            {
                continue;
            }

            // Uses the id when no display name is set, giving for example 「note」→ note.
            string name = string.IsNullOrWhiteSpace(bookmark.displayName) ? bookmark.id.Trim() : bookmark.displayName.Trim();
            parts.Add($"「{name}」→ {bookmark.id.Trim()}");
        }

        return string.Join("、", parts);
    }

    /// <summary>id・表示名・呼び方から許可済みの起動先を探す（アプリ優先、次にブックマーク）。</summary>
    public static bool TryResolve(string id, IList<LauncherAppEntry> apps, IList<LauncherBookmark> bookmarks, out Entry entry)
    {
        entry = null;
        // Apps win over bookmarks, and an app match needs no URL check.
        var app = FindApp(apps, id);
        if (app != null)
        {
            entry = new Entry
            {
                Id = app.id.Trim(),
                DisplayName = string.IsNullOrWhiteSpace(app.displayName) ? app.id.Trim() : app.displayName.Trim(),
                MacApplication = app.macApplication,
                WindowsExecutable = app.windowsExecutable,
                WindowsArguments = app.windowsArguments,
                Url = app.url,
            };
            return true;
        }

        if (bookmarks == null)
        {
            return false;
        }

        foreach (var bookmark in bookmarks)
        {
            // A bookmark without an absolute http or https URL is never resolved, even when its id
            // matches.
            if (bookmark != null && IsHttpUrl(bookmark.url) && Matches(id, bookmark.id, bookmark.displayName, bookmark.aliases))
            {
                entry = new Entry
                {
                    Id = bookmark.id.Trim(),
                    DisplayName = string.IsNullOrWhiteSpace(bookmark.displayName) ? bookmark.id.Trim() : bookmark.displayName.Trim(),
                    Url = bookmark.url.Trim(),
                };
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 起動する。URL は既定ブラウザ、macOS は open -a、Windows は実行ファイル。その他の OS のアプリは unsupported_platform。
    /// </summary>
    public static bool TryLaunch(Entry entry, out string reason, out string description)
    {
        reason = null;
        description = null;
        if (entry == null)
        {
            reason = "app_not_allowed";
            return false;
        }

        // A URL takes priority over the OS branches, so such entries launch on every platform,
        // including ones that would reach the default case.
        if (!string.IsNullOrWhiteSpace(entry.Url))
        {
            description = "open " + entry.Url.Trim();
            Application.OpenURL(entry.Url.Trim());
            return true;
        }

        switch (Application.platform)
        {
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                if (string.IsNullOrWhiteSpace(entry.MacApplication))
                {
                    reason = "not_available_on_this_os";
                    return false;
                }

                // Built as -a followed by the quoted app name; the same string goes into
                // description.
                string openArgs = "-a " + ShellCommandRunner.QuoteArgument(entry.MacApplication.Trim());
                description = "open " + openArgs;
                // Waits up to MacOpenTimeoutMs; on failure, the runner's error text goes into
                // reason.
                if (!ShellCommandRunner.TryRun("/usr/bin/open", openArgs, MacOpenTimeoutMs, out _, out string error))
                {
                    reason = "launch_failed: " + error;
                    return false;
                }

                return true;
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                if (string.IsNullOrWhiteSpace(entry.WindowsExecutable))
                {
                    reason = "not_available_on_this_os";
                    return false;
                }

                // Expands variables such as %LOCALAPPDATA% first, so the Slack default becomes
                // slack.exe under the user's local app data folder.
                string exe = Environment.ExpandEnvironmentVariables(entry.WindowsExecutable.Trim());
                string args = entry.WindowsArguments ?? string.Empty;
                // Trimmed so that an entry without arguments yields just the executable path.
                description = (exe + " " + args).Trim();
                try
                {
                    // Started through the shell; any exception from Process.Start becomes a
                    // launch_failed reason instead of propagating.
                    Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
                    return true;
                }
                catch (Exception ex)
                {
                    reason = "launch_failed: " + ex.Message;
                    return false;
                }
            // Other platforms get unsupported_platform unless the entry has a URL.
            default:
                reason = "unsupported_platform";
                return false;
        }
    }

    private static LauncherAppEntry App(
        string id, string displayName, string aliases, string macApplication, string windowsExecutable,
        string windowsArguments = null, string url = null)
    {
        return new LauncherAppEntry
        {
            id = id,
            displayName = displayName,
            aliases = aliases,
            macApplication = macApplication,
            windowsExecutable = windowsExecutable,
            windowsArguments = windowsArguments,
            url = url,
        };
    }

    private static IList<LauncherAppEntry> EffectiveApps(IList<LauncherAppEntry> apps)
    {
        return apps == null || apps.Count == 0 ? DefaultApps : apps;
    }

    /// <summary>
    /// Returns the first match in list order, so an earlier app wins when two apps share an alias.
    /// </summary>
    private static LauncherAppEntry FindApp(IList<LauncherAppEntry> apps, string id)
    {
        foreach (var app in EffectiveApps(apps))
        {
            if (app != null && !string.IsNullOrWhiteSpace(app.id) && Matches(id, app.id, app.displayName, app.aliases))
            {
                return app;
            }
        }

        return null;
    }

    /// <summary>
    /// Compares the normalized request with the normalized id, display name and each
    /// comma-separated alias. For example, a request of "Git Hub" normalizes to github and matches
    /// the github app.
    /// </summary>
    private static bool Matches(string requested, string id, string displayName, string aliases)
    {
        string key = Normalize(requested);
        // A blank request, or an entry without an id, never matches.
        if (key.Length == 0 || string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        if (key == Normalize(id) || key == Normalize(displayName))
        {
            return true;
        }

        // An empty alias between commas normalizes to empty text and cannot equal the non-empty
        // key.
        foreach (string alias in (aliases ?? string.Empty).Split(','))
        {
            if (key == Normalize(alias))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies NFKC, lower-cases with the invariant culture and removes all whitespace, so
    /// full-width ＧｉｔＨｕｂ and GitHub both become github.
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(value.Length);
        foreach (char c in value.Trim().Normalize(NormalizationForm.FormKC))
        {
            if (!char.IsWhiteSpace(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Rejects relative paths and other schemes such as file, so a bookmark can only open a web
    /// page.
    /// </summary>
    private static bool IsHttpUrl(string url)
    {
        return Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    private static void AddId(List<string> ids, string id)
    {
        if (!string.IsNullOrWhiteSpace(id) && !ids.Contains(id.Trim()))
        {
            ids.Add(id.Trim());
        }
    }
}
