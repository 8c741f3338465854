// Stands in for the Japan Meteorological Agency's bosai JSON (www.jma.go.jp): /bosai/common/const/area.json (a small
// subset, data file) and /bosai/forecast/data/forecast/{office}.json made for the current dates in JST (short-term:
// 3 days of weather, 6-hour pops, temps; weekly: 7 days), each value derived from the area code and the date.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VrmAiFriend.StandIns
{
    static class JmaStandIn
    {
        const string Name = "JMA";
        static readonly Lazy<JsonObject> Areas = new(() => StandIn.ReadData("jma_area.json").AsObject());
        static readonly string[] Codes = { "100", "101", "110", "200", "201", "202", "210", "212", "300", "313" }; // JMA weather codes

        public static void Map(WebApplication app)
        {
            app.MapGet("/bosai/common/const/area.json", () =>
            {
                StandIn.Log(Name, "area.json");
                return Results.File(File.ReadAllBytes(StandIn.DataPath("jma_area.json")), "application/json; charset=utf-8");
            });
            app.MapGet("/bosai/forecast/data/forecast/{office}.json", (string office) =>
            {
                if (!(Areas.Value["offices"][office] is JsonObject node)) return Results.NotFound();
                StandIn.Log(Name, $"forecast {office} ({node["name"]})");
                return StandIn.JsonResult(Forecast(node));
            });
        }

        static JsonObject Area(string code) => new() { ["name"] = (string)Areas.Value["class10s"][code]?["name"], ["code"] = code };
        static string Iso(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss'+09:00'", CultureInfo.InvariantCulture);
        static JsonArray Strings<T>(IEnumerable<T> values) => new(values.Select(v => (JsonNode)Convert.ToString(v, CultureInfo.InvariantCulture)).ToArray());
        static JsonObject Series(IEnumerable<DateTime> times, params JsonObject[] areas) => new() { ["timeDefines"] = Strings(times.Select(Iso)), ["areas"] = new JsonArray(areas) };

        /// <summary>One day's weather for an area: the same area and date always give the same answer.</summary>
        static (int w, int min, int max, int pop) Day(string area, DateTime day)
        {
            uint h = StandIn.Hash(area + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            int w = (int)(h % Codes.Length), rain = Codes[w][0] - '1';
            double north = area.StartsWith("01") ? 7 : area.StartsWith("27") ? -1 : 0;
            double mean = 16 - north - 10 * Math.Cos(2 * Math.PI * (day.DayOfYear - 20) / 365.0);
            return (w, (int)Math.Round(mean - 4 - (h >> 12) % 3), (int)Math.Round(mean + 4 + (h >> 8) % 4), rain * 30 + (int)(h >> 16) % 3 * 10);
        }

        static JsonArray Forecast(JsonObject office)
        {
            var now = StandIn.NowJst;
            DateTime today = now.Date;
            var areas = office["children"].AsArray().Select(c => (string)c).ToArray();
            var days = Enumerable.Range(0, 7).Select(i => today.AddDays(i)).ToArray();
            var sixHours = Enumerable.Range(0, 12).Select(i => today.AddHours(i * 6)).ToArray();
            var twoDays = days.Take(2).SelectMany(d => new[] { d, d.AddHours(9) }).ToArray(); // 00:00 → min, 09:00 → max
            var week = days.Select(d => Day(areas[0], d)).ToArray();
            string Skip0(int i, int value) => i == 0 ? "" : value.ToString(CultureInfo.InvariantCulture);
            // The latest issue (05, 11, 17 JST; the weekly one at 11 and 17) at or before now.
            DateTime issued = today.AddHours(now.Hour >= 17 ? 17 : now.Hour >= 11 ? 11 : now.Hour >= 5 ? 5 : -7);
            DateTime weeklyIssued = today.AddHours(now.Hour >= 17 ? 17 : now.Hour >= 11 ? 11 : -7);
            var shortTerm = new JsonObject
            {
                ["publishingOffice"] = (string)office["officeName"], ["reportDatetime"] = Iso(issued),
                ["timeSeries"] = new JsonArray(
                    Series(days.Take(3), areas.Select(a => new JsonObject
                    {
                        ["area"] = Area(a),
                        ["weatherCodes"] = Strings(days.Take(3).Select(d => Codes[Day(a, d).w])),
                    }).ToArray()),
                    Series(sixHours, areas.Select(a => new JsonObject
                    {
                        ["area"] = Area(a),
                        ["pops"] = Strings(sixHours.Select(t => Math.Max(0, Day(a, t.Date).pop - (t.Hour % 18 == 0 ? 10 : 0)))),
                    }).ToArray()),
                    Series(twoDays, new JsonObject { ["area"] = Area(areas[0]), ["temps"] = Strings(twoDays.Select(t => t.Hour == 0 ? Day(areas[0], t.Date).min : Day(areas[0], t.Date).max)) })),
            };
            // The weekly report here lacks the reliabilities and the upper and lower temperature
            // bounds that the service sends with each day.
            var weekly = new JsonObject
            {
                ["publishingOffice"] = (string)office["officeName"], ["reportDatetime"] = Iso(weeklyIssued),
                ["timeSeries"] = new JsonArray(
                    Series(days, new JsonObject { ["area"] = Area(areas[0]), ["weatherCodes"] = Strings(week.Select(d => Codes[d.w])), ["pops"] = Strings(week.Select((d, i) => Skip0(i, d.pop))) }),
                    Series(days, new JsonObject { ["area"] = Area(areas[0]), ["tempsMin"] = Strings(week.Select((d, i) => Skip0(i, d.min))), ["tempsMax"] = Strings(week.Select((d, i) => Skip0(i, d.max))) })),
            };
            return new JsonArray(shortTerm, weekly);
        }
    }
}
