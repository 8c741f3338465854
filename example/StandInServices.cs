// 代役サービス（stubs/Services）をこのプロセス内で起動し、プログラムの設定をその宛先へ向ける。
// 実サービスの URL はプロジェクトのコードのまま残し、UNITY_HOST_MAP と各コンポーネントの設定値だけを変える。
using System;
using UnityEngine;
using VrmAiFriend.StandIns;

public sealed class StandInServices : IDisposable
{
    /// <summary>
    /// Owned by this wrapper and closed in Dispose.
    /// </summary>
    readonly StandInServer _server;

    StandInServices(StandInServer server)
    {
        _server = server;
    }

    /// <summary>環境変数 STANDIN_SERVICES=off なら起動しない（実サービスや別プロセスの代役を使う）。</summary>
    public static StandInServices StartFromEnvironment()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("STANDIN_SERVICES"), "off", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var server = StandInServer.Start(new StandInOptions());
        string map = Environment.GetEnvironmentVariable("UNITY_HOST_MAP");
        string ours = server.HostMap;
        // Appends our mappings after any existing ones: "a=b" becomes "a=b," followed by ours, and
        // an unset or empty value becomes ours alone.
        Environment.SetEnvironmentVariable("UNITY_HOST_MAP", string.IsNullOrEmpty(map) ? ours : map + "," + ours);
        return new StandInServices(server);
    }

    public void ApplySettings()
    {
        // Changes a static base URL, so it must run before any component sends a REST request;
        // Scene.Build calls it first.
        GeminiRestClient.BaseUrl = _server.GeminiHttpUrl;
    }

    public void ApplyTo(GeminiLiveSession session)
    {
        Scene.Set(session, "endpoint", _server.GeminiLiveUrl);
    }

    public void ApplyTo(AivisSpeechPlayer player)
    {
        Scene.Set(player, "serverUrl", _server.AivisUrl);
    }

    public void Command(string line)
    {
        _server.Command(line);
    }

    public void Dispose()
    {
        _server.Dispose();
    }
}
