/*
 * Lets the assistant open desktop apps and bookmarked sites by id only. The schema and usage hint
 * list the ids currently allowed, and each call resolves the given app_id through
 * AllowedAppCatalog before launching. App and bookmark lists come from resolver delegates that are
 * read each time, so the declaration, the hint and execution all see the current lists. The
 * outcome is written to call.ResponseJson, with an error for a missing id, an id outside the
 * catalog, or a failed launch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// アプリ・ブックマークの起動。任意 URL は渡さない。
/// </summary>
public sealed class LaunchAppFunction : AssistantFunction
{
    public const string FunctionName = "launch_app";

    private readonly Func<bool> _isEnabled;
    private readonly Func<IList<LauncherAppEntry>> _resolveApps;
    private readonly Func<IList<LauncherBookmark>> _resolveBookmarks;

    /// <summary>
    /// Overload without an app resolver; it chains to the main constructor with null for apps.
    /// </summary>
    public LaunchAppFunction(Func<bool> isEnabled, Func<IList<LauncherBookmark>> resolveBookmarks = null)
        : this(isEnabled, null, resolveBookmarks)
    {
    }

    public LaunchAppFunction(
        Func<bool> isEnabled,
        Func<IList<LauncherAppEntry>> resolveApps,
        Func<IList<LauncherBookmark>> resolveBookmarks)
    {
        _isEnabled = isEnabled ?? (() => false);
        // Null resolvers become delegates that return null, so the catalog receives null lists
        // rather than a null delegate.
        _resolveApps = resolveApps ?? (() => null);
        _resolveBookmarks = resolveBookmarks ?? (() => null);
    }

    public override string Name => FunctionName;
    public override bool IsEnabled => _isEnabled();
    public override IReadOnlyList<string> ArgumentKeys => ArgKeys;

    /// <summary>
    /// Each access invokes the resolver, so the lists are never cached here.
    /// </summary>
    private IList<LauncherAppEntry> CurrentApps => _resolveApps?.Invoke();
    private IList<LauncherBookmark> CurrentBookmarks => _resolveBookmarks?.Invoke();

    private static readonly string[] ArgKeys = { "app_id" };

    public override string BuildDeclarationJson()
    {
        var apps = CurrentApps;
        var bookmarks = CurrentBookmarks;
        // The same id description goes into the top-level description and, escaped, into the
        // app_id parameter description.
        string idList = AllowedAppCatalog.BuildAllowedIdsDescription(apps, bookmarks);

        // 384 is only the builder's starting capacity; it grows as needed.
        var sb = new System.Text.StringBuilder(384);
        sb.Append("{\"name\":\"").Append(FunctionName).Append("\",");
        sb.Append("\"description\":\"ユーザーがアプリや登録済みサイトを開くよう依頼したときに呼び出す。");
        sb.Append("許可されたアプリ／ブックマークのみ起動できる。app_id は ")
            .Append(idList)
            .Append(" のいずれか。notepad はメモ帳アプリ、activity_monitor は監視アプリ");
        sb.Append("（mac: アクティビティモニタ / Win: タスクマネージャ）、");
        sb.Append("note などブックマークは登録 URL をブラウザで開く。");
        sb.Append("任意の URL 文字列は渡せない。\",");
        sb.Append("\"parameters\":{\"type\":\"object\",\"properties\":{");
        sb.Append("\"app_id\":{\"type\":\"string\",\"description\":\"起動するアプリまたはブックマークの ID（");
        sb.Append(AssistantFunctionJson.Escape(idList));
        sb.Append("）\"}");
        sb.Append("},\"required\":[\"app_id\"]}}");
        return sb.ToString();
    }

    public override string BuildUsageHint()
    {
        var apps = CurrentApps;
        var bookmarks = CurrentBookmarks;
        string idList = AllowedAppCatalog.BuildAllowedIdsDescription(apps, bookmarks);
        // The bookmark fragment is appended only when it is non-empty, so no empty label appears
        // when there are no bookmarks.
        string bookmarkSuffix = AllowedAppCatalog.BuildBookmarkHintFragment(apps, bookmarks);
        var sb = new System.Text.StringBuilder(640);
        sb.Append("\n- ユーザーが「ブラウザ開いて」「メモ帳起動して」「電卓」「ファインダー／エクスプローラー」");
        sb.Append("「GitHub」「LINE」「Slack」「Discord」");
        sb.Append("「パフォーマンスメーター」「アクティビティモニター」「タスクマネージャ」等と言ったら、");
        sb.Append("会話で答える前に launch_app を呼び出してください。");
        sb.Append("app_id は ").Append(idList).Append(" のみ。");
        sb.Append("notepad＝メモ帳アプリ（「メモ帳」）。github＝GitHubサイト。");
        sb.Append("activity_monitor＝監視アプリ（mac: Activity Monitor / Win: タスクマネージャ）。");
        sb.Append("line / slack / discord＝各デスクトップアプリ。");
        sb.Append("ブックマークのサイト（例: 「ノート」→ note.com）は対応する ID を使う。");
        sb.Append("メモ帳とノート(サイト)を取り違えないこと。");
        if (!string.IsNullOrEmpty(bookmarkSuffix))
        {
            sb.Append("登録サイト: ").Append(bookmarkSuffix).Append('。');
        }
        sb.Append("許可外のアプリや未登録サイトは起動せず、その旨を伝えてください。");
        sb.Append("「〇〇を調べて」「〇〇を知っていますか」は lookup_wikipedia を使い、");
        sb.Append("「〇〇を開いて」で検索結果を見せたいときは open_web_search を使い、");
        sb.Append("空のブラウザ起動（browser）にしないでください。");
        sb.Append("「ブラウザを開いて」だけなら browser。");
        sb.Append("天気や予報を調べる目的ではブラウザを開かず、get_weather_forecast を使ってください。");
        sb.Append("ニュースの見出しは get_yahoo_news を使い、");
        sb.Append("特定の見出しをブラウザで詳しく見るときは open_yahoo_news_article（title_query）を使ってください。");
        sb.Append("トピックス一覧ページを開きたいときだけ yahoo_news を使ってください。");
        return sb.ToString();
    }

    public override string BuildDefaultResponseJson()
    {
        return "{\"result\":\"error\",\"message\":\"launch_failed\"}";
    }

    public override System.Threading.Tasks.Task ExecuteAsync(
        AssistantFunctionContext ctx,
        AssistantFunctionCall call)
    {
        // Only call is needed once inside the main-thread delegate.
        return ctx.RunOnMainThreadAsync(() => ExecuteOnMainThread(call));
    }

    private void ExecuteOnMainThread(AssistantFunctionCall call)
    {
        string id = call.Id ?? string.Empty;
        // A missing or blank app_id fails before any catalog lookup.
        if (!call.Args.TryGetValue("app_id", out var appId) ||
            string.IsNullOrWhiteSpace(appId))
        {
            call.ResponseJson = "{\"result\":\"error\",\"message\":\"app_id is required\"}";
            Debug.LogWarning($"[Function Calling] launch_app 失敗 id={id} → app_id が未指定です。");
            return;
        }

        Debug.Log(
            $"<color=cyan>[Function Calling] launch_app 受信 id={id} app_id='{appId}'</color>");

        AllowedAppCatalog.Entry entry;
        // Resolution uses the lists as they are at call time, so an id shown in an earlier
        // declaration but no longer listed is refused with app_not_allowed and a user_message for
        // the reply.
        if (!AllowedAppCatalog.TryResolve(appId, CurrentApps, CurrentBookmarks, out entry))
        {
            call.ResponseJson =
                "{\"result\":\"error\",\"message\":\"app_not_allowed\",\"user_message\":" +
                "\"ごめんね、そのアプリは起動リストにないよ。\"}";
            Debug.LogWarning(
                $"[Function Calling] launch_app 拒否 id={id} → 許可リスト外 app_id='{appId}'");
            return;
        }

        string reason;
        string description;
        // On failure, reason becomes the error message, defaulting to launch_failed when null; on
        // success, description is echoed as command in the result and in the log.
        if (!AllowedAppCatalog.TryLaunch(entry, out reason, out description))
        {
            call.ResponseJson =
                "{\"result\":\"error\",\"message\":\"" +
                AssistantFunctionJson.Escape(reason ?? "launch_failed") + "\"}";
            Debug.LogWarning(
                $"[Function Calling] launch_app 失敗 id={id} → app_id={entry.Id} ({entry.DisplayName}) " +
                $"reason={reason}");
            return;
        }

        call.ResponseJson =
            "{\"result\":\"ok\",\"message\":\"launched\"," +
            $"\"app_id\":\"{AssistantFunctionJson.Escape(entry.Id)}\"," +
            $"\"display_name\":\"{AssistantFunctionJson.Escape(entry.DisplayName)}\"," +
            $"\"command\":\"{AssistantFunctionJson.Escape(description ?? string.Empty)}\"}}";

        Debug.Log(
            $"<color=lime>[Function Calling] launch_app 実行 id={id} → " +
            $"app_id={entry.Id} display='{entry.DisplayName}' command=`{description}`</color>");
    }
}
