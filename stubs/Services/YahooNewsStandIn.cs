// Stands in for Yahoo!ニュース (news.yahoo.co.jp): the topics RSS 2.0 feeds /rss/topics/{category}.xml rendered from a
// data file (publication times counted back from now), and plain pages for the article and topics URLs a browser opens.
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VrmAiFriend.StandIns
{
    static class YahooNewsStandIn
    {
        const string Name = "YahooNews";
        static readonly Lazy<JsonObject> Feeds = new(() => StandIn.ReadData("yahoo_news.json").AsObject());

        public static void Map(WebApplication app)
        {
            app.MapGet("/rss/topics/{file}", (string file) =>
            {
                string category = file.EndsWith(".xml", StringComparison.Ordinal) ? file.Substring(0, file.Length - 4) : "";
                if (!(Feeds.Value[category] is JsonObject feed)) return Results.NotFound();
                var now = DateTimeOffset.UtcNow;
                var items = feed["items"].AsArray().Select(i => new XElement("item",
                    new XElement("title", (string)i["title"]),
                    new XElement("link", "https://news.yahoo.co.jp/pickup/" + (int)i["id"]),
                    new XElement("pubDate", now.AddMinutes(-(int)i["minutes_ago"]).ToString("r", CultureInfo.InvariantCulture))));
                var rss = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("rss", new XAttribute("version", "2.0"),
                    new XElement("channel",
                        new XElement("title", "Yahoo!ニュース・トピックス - " + (string)feed["title"]),
                        new XElement("link", "https://news.yahoo.co.jp/"),
                        new XElement("description", "Yahoo!ニュース・トピックスで扱っている" + (string)feed["title"] + "の最新見出しを提供しています。"),
                        new XElement("language", "ja"),
                        new XElement("pubDate", now.ToString("r", CultureInfo.InvariantCulture)),
                        items)));
                StandIn.Log(Name, $"rss {category}: {feed["items"].AsArray().Count} items");
                return Results.Text(rss.Declaration + "\n" + rss.Root, "application/rss+xml; charset=utf-8");
            });
            app.MapGet("/pickup/{id:int}", (int id) =>
            {
                var item = Feeds.Value.SelectMany(f => f.Value["items"].AsArray()).FirstOrDefault(i => (int)i["id"] == id);
                StandIn.Log(Name, $"article {id}" + (item == null ? " (unknown)" : ": " + item["title"]));
                return item == null ? Results.NotFound() : StandIn.Html((string)item["title"], "（代役の記事ページです）");
            });
            app.MapGet("/{**path}", (string path) => StandIn.Html("Yahoo!ニュース", "/" + path));
        }
    }
}
