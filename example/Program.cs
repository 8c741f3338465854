// 起動プログラム: Unity エディタ/プレイヤーの役だけを担う。
// Unity プロジェクトのシーンが持つ GameObject とコンポーネントをコードで組み、代役サービスを起動し、
// フレームループを回しながら標準入力のコマンド（README の一覧）を入力の代役へ渡す。
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using Kirurobo;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public static class Program
{
    public static int Main(string[] args)
    {
        var services = StandInServices.StartFromEnvironment();
        EngineLoop.Initialize();
        Scene.Build(services);

        // As a background thread, the reader does not keep the process alive once Main returns.
        var reader = new Thread(() => ReadCommands(services)) { IsBackground = true, Name = "console" };
        reader.Start();
        EngineLoop.Run();
        services?.Dispose();
        return 0;
    }

    static void ReadCommands(StandInServices services)
    {
        string line;
        // A null line means standard input has ended.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            if (verb == "wait")
            {
                // Sleeps only the reader thread, so later commands are delayed while frames keep
                // running.
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)));
                continue;
            }

            if (verb == "user" || verb == "tool" || verb == "drop")
            {
                services?.Command(line);
                continue;
            }

            // Waits for each command to finish, so commands run in input order and "quit" is
            // handled before the loop returns.
            RunOnMainThread(() => ConsoleCommands.Execute(verb, rest));
            if (verb == "quit")
            {
                return;
            }
        }

        // At the end of input the application quits, as if "quit" had been read.
        RunOnMainThread(Application.Quit);
    }

    static void RunOnMainThread(Action action)
    {
        // The reader blocks until the main thread sets this event; the finally block sets it even
        // when the action throws.
        using var done = new ManualResetEventSlim();
        EngineLoop.Post(() =>
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { done.Set(); }
        });
        done.Wait();
    }
}
