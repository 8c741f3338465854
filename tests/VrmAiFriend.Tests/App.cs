using System;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// The program as the start program joins it: the scene of example/Scene.cs, the service stand-ins in this process,
/// a fresh persistentDataPath, the frame loop run by the test, and the console's UI commands.
/// </summary>
public sealed class App : IDisposable
{
    /// <summary>
    /// The services and the log writer are created once per process and shared by every test. Only
    /// the data path and the scene are new on each Start.
    /// </summary>
    static StandInServices s_services;
    static readonly LogWriter s_log = new LogWriter();

    public string DataPath { get; }

    App(string dataPath)
    {
        DataPath = dataPath;
    }

    /// <summary>Builds the scene on fresh data; <paramref name="apiKey"/> null leaves the Gemini key unset.</summary>
    public static App Start(string apiKey = "standin-key", Action<string> prepareData = null)
    {
        if (s_services == null)
        {
            Console.SetOut(s_log);
            s_services = StandInServices.StartFromEnvironment();
        }

        string path = TestEnvironment.Fresh();
        if (apiKey != null)
        {
            GeminiApiKeyStore.SaveKey(apiKey);
        }

        prepareData?.Invoke(path);
        // Cleared after prepareData, so Log holds only what was written from the scene build
        // onward.
        s_log.Clear();
        Scene.Build(s_services);
        var app = new App(path);
        // Ready means the menu UI is built and a VRM model is in the scene. Keys other than
        // "standin-key", or null, wait for nothing more.
        app.Until(() => VrmMenuManagerReady(), 20);
        if (apiKey == "standin-key")
        {
            // With the key the stand-in accepts, the program is up once the Live setup is complete.
            app.Until(() => UnityEngine.Object.FindAnyObjectByType<GeminiLiveSession>()?.IsSetupComplete == true, 20);
        }

        return app;
    }

    static bool VrmMenuManagerReady()
    {
        var view = UnityEngine.Object.FindAnyObjectByType<VrmMenuView>();
        return view != null && view.IsUiBuilt && UnityEngine.Object.FindAnyObjectByType<UniVRM10.Vrm10Instance>() != null;
    }

    /// <summary>What the program and the stand-ins printed since the scene was built.</summary>
    public string Log => s_log.Text;

    public void Command(string line) => s_services.Command(line);

    public void Until(Func<bool> condition, float seconds = 15)
    {
        // On timeout, the failure message carries the last 3000 characters of the log.
        Assert.True(EngineLoop.RunUntil(condition, seconds), "timed out; log tail:\n" + Tail());
    }

    public void UntilLog(string text, float seconds = 15) => Until(() => Log.Contains(text), seconds);

    /// <summary>
    /// The condition never holds, so this just advances frames for the given time.
    /// </summary>
    public void Run(float seconds) => EngineLoop.RunUntil(() => false, seconds);

    public VisualElement Root => UnityEngine.Object.FindAnyObjectByType<UIDocument>().rootVisualElement;

    public T Q<T>(string name) where T : VisualElement => (T)UITreeDump.FindByName(Root, name);

    public void Click(string name) => Assert.True(UITreeDump.Click(UITreeDump.FindByName(Root, name)), "click " + name);

    public void Set(string name, string value) => Assert.True(UITreeDump.SetValue(UITreeDump.FindByName(Root, name), value), "set " + name);

    public bool Shown(string name) => UITreeDump.IsShown(UITreeDump.FindByName(Root, name));

    public string Ui() => UITreeDump.Dump(Root);

    public void Dispose()
    {
        // A character-set switch still running would leave its static busy flag set for the next test.
        EngineLoop.RunUntil(() => !CharacterSetService.IsBusy, 30);
        EngineLoop.Reset();
    }

    string Tail()
    {
        string text = Log;
        return text.Length > 3000 ? text.Substring(text.Length - 3000) : text;
    }

    /// <summary>
    /// Every read and write locks the builder, since output may arrive from more than one thread.
    /// </summary>
    sealed class LogWriter : TextWriter
    {
        readonly StringBuilder _text = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        public string Text { get { lock (_text) return _text.ToString(); } }

        public void Clear() { lock (_text) _text.Clear(); }

        public override void Write(char value) { lock (_text) _text.Append(value); }

        public override void Write(string value) { lock (_text) _text.Append(value); }

        /// <summary>
        /// Ends lines with '\n' whatever the platform newline is.
        /// </summary>
        public override void WriteLine(string value) { lock (_text) _text.Append(value).Append('\n'); }
    }
}
