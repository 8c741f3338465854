// Stands in for Japanese Wikipedia (ja.wikipedia.org): api.php search, parse (sections, section wikitext), query
// extracts, and the REST page summary, over data/wikipedia/{title}.txt (first line: the short description; then
// wikitext, the lead first, sections as "== 見出し ==").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VrmAiFriend.StandIns
{
    static class WikipediaStandIn
    {
        const string Name = "Wikipedia";
        static readonly Regex Heading = new(@"^(={2,6})\s*(.+?)\s*\1\s*$", RegexOptions.Multiline);

        sealed record Article(string Title, string Description, string Text, int PageId, List<(int level, string line, int start, int end)> Sections);

        static readonly Lazy<List<Article>> Articles = new(() => Directory.GetFiles(StandIn.DataPath("wikipedia"), "*.txt").Order().Select(file =>
        {
            string[] parts = File.ReadAllText(file).Replace("\r\n", "\n").Split('\n', 2);
            string text = parts.Length > 1 ? parts[1].Trim() : "";
            var heads = Heading.Matches(text).ToList();
            // Section 0 is the lead; section N runs from the N-th heading to the next heading of its level or above.
            var sections = new List<(int, string, int, int)> { (1, "", 0, heads.Count > 0 ? heads[0].Index : text.Length) };
            for (int i = 0; i < heads.Count; i++)
            {
                int level = heads[i].Groups[1].Length;
                sections.Add((level, heads[i].Groups[2].Value, heads[i].Index, heads.Skip(i + 1).FirstOrDefault(h => h.Groups[1].Length <= level)?.Index ?? text.Length));
            }
            string title = Path.GetFileNameWithoutExtension(file);
            return new Article(title, parts[0].Trim(), text, (int)(StandIn.Hash(title) % 9000000) + 1000, sections);
        }).ToList());

        static Article Find(string title) =>
            Articles.Value.FirstOrDefault(a => string.Equals(a.Title, (title ?? "").Replace('_', ' ').Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Plain text as explaintext gives it: links, bold, refs and templates gone, headings kept.</summary>
        static string Plain(string wikitext)
        {
            string s = Regex.Replace(wikitext, @"<ref[^>]*/>|<ref[^>]*>.*?</ref>|\{\{[^{}]*\}\}", "", RegexOptions.Singleline);
            s = Regex.Replace(s, @"\[\[(?:[^\]|]*\|)?([^\]]*)\]\]", "$1").Replace("'''", "").Replace("''", "");
            return Regex.Replace(Regex.Replace(s, @"^[;*#:]+\s*", "", RegexOptions.Multiline), @"\n{3,}", "\n\n").Trim();
        }

        static IResult Json(string key, JsonNode value) => StandIn.JsonResult(new JsonObject { [key] = value });
        static IResult Error(string code, string info) => Json("error", new JsonObject { ["code"] = code, ["info"] = info });

        public static void Map(WebApplication app)
        {
            app.MapGet("/w/api.php", (HttpRequest request) =>
            {
                string Q(string key) => request.Query[key].FirstOrDefault() ?? "";
                string action = Q("action"), prop = Q("prop"), title = Q("page") + Q("titles");
                StandIn.Log(Name, $"api {action} " + (Q("list") == "search" ? "search=" + Q("srsearch") : $"{prop} {title} {Q("section")}"));
                if (action == "query" && Q("list") == "search") return Search(Q("srsearch"), int.TryParse(Q("srlimit"), out int n) ? n : 10);
                var page = Find(title);
                if (action == "query" && prop == "extracts")
                {
                    // Pages come as an array, the formatversion=2 shape, whatever formatversion
                    // the request asks for; under the API's default format they form an object
                    // keyed by page id.
                    if (page == null) return Json("query", new JsonObject { ["pages"] = new JsonArray(new JsonObject { ["ns"] = 0, ["title"] = title, ["missing"] = true }) });
                    string text = Plain(page.Text);
                    if (int.TryParse(Q("exchars"), out int chars) && chars > 0 && text.Length > chars) text = text.Substring(0, chars) + "...";
                    return Json("query", new JsonObject { ["pages"] = new JsonArray(new JsonObject { ["pageid"] = page.PageId, ["ns"] = 0, ["title"] = page.Title, ["extract"] = text }) });
                }
                // Only search, extracts, sections and wikitext are served here; any other action
                // or prop gets this error, though the API accepts many of them.
                if (action != "parse" || (prop != "sections" && prop != "wikitext")) return Error("badvalue", $"Unrecognized value: action={action} prop={prop}.");
                if (page == null) return Error("missingtitle", "The page you specified doesn't exist.");
                // Wikitext is put in as a plain string, as formatversion=2 gives it, whatever the
                // request asks; the API's default format wraps it in an object under the key "*".
                var parse = new JsonObject { ["title"] = page.Title, ["pageid"] = page.PageId };
                if (prop == "sections")
                    parse["sections"] = new JsonArray(page.Sections.Skip(1).Select((s, i) => (JsonNode)new JsonObject
                    {
                        ["toclevel"] = s.level - 1, ["level"] = s.level.ToString(), ["line"] = s.line, ["index"] = (i + 1).ToString(), ["anchor"] = s.line.Replace(' ', '_'),
                    }).ToArray());
                else if (!int.TryParse(Q("section").Length == 0 ? "-1" : Q("section"), out int index) || index >= page.Sections.Count)
                    return Error("nosuchsection", $"There is no section {Q("section")} in {page.Title}.");
                else parse["wikitext"] = index < 0 ? page.Text : page.Text[page.Sections[index].start..page.Sections[index].end].Trim();
                return Json("parse", parse);
            });

            app.MapGet("/api/rest_v1/page/summary/{title}", (string title) =>
            {
                var page = Find(title);
                StandIn.Log(Name, $"summary {title}" + (page == null ? " (not found)" : ""));
                if (page == null)
                    return StandIn.JsonResult(new JsonObject { ["type"] = "https://mediawiki.org/wiki/HyperSwitch/errors/not_found", ["title"] = "Not found.", ["detail"] = "Page or revision not found." }, 404);
                // The REST summary here has only these fields; the service also gives fields such
                // as lang, content_urls, extract_html and, where the page has one, a thumbnail.
                return StandIn.JsonResult(new JsonObject
                {
                    ["type"] = page.Description.Contains("曖昧さ回避") ? "disambiguation" : "standard", ["title"] = page.Title, ["pageid"] = page.PageId,
                    ["description"] = page.Description, ["extract"] = Plain(page.Text.Substring(0, page.Sections[0].end)).Split("\n\n")[0],
                });
            });
        }

        /// <summary>Articles holding every word of the query, title matches first; the snippet marks the hits.</summary>
        static IResult Search(string query, int limit)
        {
            string[] words = query.Split(new[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries);
            bool Has(string text, string word) => text.Contains(word, StringComparison.OrdinalIgnoreCase);
            var hits = Articles.Value.Select(a => (a, plain: Heading.Replace(Plain(a.Text), "").Replace("\n", " ")))
                .Where(x => words.Length > 0 && words.All(w => Has(x.a.Title, w) || Has(x.plain, w)))
                .OrderBy(x => words.Any(w => Has(x.a.Title, w)) ? 0 : 1).Take(Math.Max(1, limit)).ToList();
            // Hits here are plain substring matches over local files, and the reply omits the
            // searchinfo, the continue block, and the size, wordcount and timestamp that the API
            // gives for each hit.
            return Json("query", new JsonObject
            {
                ["search"] = new JsonArray(hits.Select(x =>
                {
                    int from = Math.Max(0, x.plain.IndexOf(words[0], StringComparison.OrdinalIgnoreCase) - 30);
                    string snippet = WebUtility.HtmlEncode(x.plain.Substring(from, Math.Min(x.plain.Length - from, 90)));
                    foreach (var w in words)
                        snippet = Regex.Replace(snippet, Regex.Escape(WebUtility.HtmlEncode(w)), m => "<span class=\"searchmatch\">" + m.Value + "</span>", RegexOptions.IgnoreCase);
                    return (JsonNode)new JsonObject { ["ns"] = 0, ["title"] = x.a.Title, ["pageid"] = x.a.PageId, ["snippet"] = snippet };
                }).ToArray()),
            });
        }
    }
}
