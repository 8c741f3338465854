using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Shared start of each test: a clean engine and an empty persistent data folder.</summary>
static class TestEnvironment
{
    static HttpListener s_server;

    public static string Fresh()
    {
        // Closing the previous server frees its port. Its loop then ends through the catch.
        s_server?.Close();
        s_server = null;
        EngineLoop.Reset();
        EngineLoop.Initialize();
        // A new folder for each test, so no file from an earlier test is read.
        var dir = Path.Combine(Path.GetTempPath(), "VrmAiFriend.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Points the program's persistent data path at the empty folder.
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dir);
        // The talk-mode store keeps the mode and the time of its last change in statics; a new process starts without them.
        SituationModeStore.Clear();
        // -999 puts the last change far in the past, so no recent change is on record.
        typeof(SituationModeStore).GetField("_lastChangeRealtime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .SetValue(null, -999f);
        // The memory extraction clock is read once from its file and then kept in a static.
        typeof(CompanionMemoryExtractionClock).GetField("_loaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .SetValue(null, false);
        return dir;
    }

    /// <summary>Copies a data folder into another, as the program finds it on its next start.</summary>
    public static void CopyData(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Files already in the target are overwritten.
            File.Copy(file, target, true);
        }
    }

    /// <summary>A loopback HTTP server on a free port (closed by the next Fresh); returns its base URL.</summary>
    public static string Serve(Func<HttpListenerRequest, (int status, string body)> answer)
    {
        // Port 0 asks the OS for a free port. The probe is stopped so HttpListener can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string url = "http://127.0.0.1:" + port;
        // Only the latest server is kept, so Fresh closes only that one.
        var server = s_server = new HttpListener();
        server.Prefixes.Add(url + "/");
        server.Start();
        Task.Run(async () =>
        {
            try
            {
                while (server.IsListening)
                {
                    var ctx = await server.GetContextAsync();
                    var (status, body) = answer(ctx.Request);
                    // A null body is sent as an empty one.
                    var bytes = Encoding.UTF8.GetBytes(body ?? "");
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
            }
            catch (Exception) { } // closed
        });
        return url;
    }
}
