// Stands in for the remote services of VRM AI Friend: starts each service stand-in on its own loopback port (Gemini
// Live + REST, AivisSpeech Engine, JMA, Yahoo!ニュース, Wikipedia, VRoid Hub), gives their addresses and the
// UNITY_HOST_MAP entries, and passes console lines to the Gemini Live stand-in. Program.Main runs it on its own.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VrmAiFriend.StandIns
{
    /// <summary>Ports per service (0 = a free port), the key the Gemini stand-in accepts, and whether VRoid Hub refuses logins.</summary>
    public sealed class StandInOptions
    {
        public int GeminiPort { get; set; }
        public int AivisPort { get; set; }
        public int JmaPort { get; set; }
        public int YahooNewsPort { get; set; }
        public int WikipediaPort { get; set; }
        public int VroidHubPort { get; set; }
        public string GeminiApiKey { get; set; } = Environment.GetEnvironmentVariable("GEMINI_STANDIN_API_KEY") is { Length: > 0 } key ? key : "standin-key";
        public bool VroidHubDenyLogin { get; set; } = Environment.GetEnvironmentVariable("VROID_HUB_STANDIN_DENY") == "1";
    }

    public sealed class StandInServer : IDisposable
    {
        readonly WebApplication[] _apps;
        readonly GeminiStandIn _gemini;

        public string GeminiHttpUrl { get; }
        public string GeminiLiveUrl { get; }
        public string AivisUrl { get; }
        public string HostMap { get; }

        StandInServer(StandInOptions o)
        {
            _gemini = new GeminiStandIn(o.GeminiApiKey);
            var ports = new[] { o.GeminiPort, o.AivisPort, o.JmaPort, o.YahooNewsPort, o.WikipediaPort, o.VroidHubPort };
            var maps = new Action<WebApplication>[] { _gemini.Map, AivisStandIn.Map, JmaStandIn.Map, YahooNewsStandIn.Map, WikipediaStandIn.Map, new VroidHubStandIn(o.VroidHubDenyLogin).Map };
            _apps = ports.Select((port, i) => Serve(port, maps[i])).ToArray();
            int[] p = _apps.Select(a => new Uri(a.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port).ToArray();
            GeminiHttpUrl = "http://127.0.0.1:" + p[0];
            GeminiLiveUrl = "ws://127.0.0.1:" + p[0] + GeminiStandIn.LivePath;
            AivisUrl = "http://127.0.0.1:" + p[1];
            HostMap = $"www.jma.go.jp=127.0.0.1:{p[2]},news.yahoo.co.jp=127.0.0.1:{p[3]},ja.wikipedia.org=127.0.0.1:{p[4]},hub.vroid.com=127.0.0.1:{p[5]},generativelanguage.googleapis.com=127.0.0.1:{p[0]}";
        }

        public static StandInServer Start(StandInOptions options) => new StandInServer(options ?? new StandInOptions());

        /// <summary>Console lines for the Gemini Live stand-in: "user TEXT", "tool NAME JSON", "drop".</summary>
        public void Command(string line) => _gemini.Command(line?.Trim() ?? "");

        public void Dispose()
        {
            _gemini.Drop(false);
            var stopping = Task.WhenAll(_apps.Select(app => app.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token)));
            stopping.Wait(TimeSpan.FromSeconds(2));
            foreach (var app in _apps) app.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(1));
        }

        static WebApplication Serve(int port, Action<WebApplication> map)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
            builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
            var app = builder.Build();
            app.UseWebSockets();
            map(app);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        /// <summary>No Ctrl+C handling: the program that hosts the stand-ins owns the console.</summary>
        sealed class QuietLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }

    /// <summary>What the stand-ins share: the log, JSON answers, data files, a blank PNG, a stable hash.</summary>
    static class StandIn
    {
        public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        public static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
        public static DateTimeOffset NowJst => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9));

        public static void Log(string service, string message) => Console.Out.WriteLine("[" + service + "] " + message);

        public static IResult JsonResult(JsonNode node, int status = 200) =>
            Results.Text(node?.ToJsonString(Json) ?? "null", "application/json; charset=utf-8", null, status);

        public static IResult Html(string title, string body) => Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" +
            $"{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(body)}</p></body></html>", "text/html; charset=utf-8");

        /// <summary>A path under the repository root, found by walking up from the program's folder.</summary>
        public static string RepoPath(string relative)
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Path.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
            return null;
        }

        /// <summary>A data file: the copy beside the program, else stubs/Services/data in the repository.</summary>
        public static string DataPath(string name)
        {
            string copy = Path.Combine(AppContext.BaseDirectory, "StandInData", name);
            return Path.Exists(copy) ? copy : RepoPath(Path.Combine("stubs", "Services", "data", name)) ?? throw new FileNotFoundException("stand-in data not found: " + name);
        }

        public static JsonNode ReadData(string name) => JsonNode.Parse(File.ReadAllText(DataPath(name)));

        /// <summary>A stable number from text (string.GetHashCode changes between runs).</summary>
        public static uint Hash(string text)
        {
            uint h = 2166136261;
            foreach (char c in text) h = (h ^ c) * 16777619;
            return h ^ (h >> 15);
        }
    }

    static class Program
    {
        static void Main()
        {
            using var server = StandInServer.Start(new StandInOptions());
            Console.Out.WriteLine($"Gemini REST {server.GeminiHttpUrl}\nGemini Live {server.GeminiLiveUrl}\nAivisSpeech {server.AivisUrl}\nUNITY_HOST_MAP={server.HostMap}");
            Console.Out.WriteLine("Commands: user TEXT | tool NAME JSON | drop; end of input stops.");
            for (string line; (line = Console.ReadLine()) != null;)
                if (line.Trim().Length > 0) server.Command(line);
        }
    }
}
