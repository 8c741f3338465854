// コンソールのコマンド（README の一覧）をメインスレッドで実行する: UI 操作と入力機器の代役への入力。
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public static class ConsoleCommands
{
    /// <summary>
    /// Runs one parsed console command; verb picks the case and rest is everything after the first
    /// space. Program.RunOnMainThread calls it on the main thread and logs any exception. An
    /// unknown element name, a bad number or a missing argument throws here rather than printing a
    /// message.
    /// </summary>
    public static void Execute(string verb, string rest)
    {
        switch (verb)
        {
            case "quit":
                Application.Quit();
                break;
            case "ui":
                // Dumps the tree under the first UIDocument found; Root returns null when there is
                // none.
                System.Console.Write(UITreeDump.Dump(Root()));
                break;
            case "click":
                Report(UITreeDump.Click(Find(rest)), verb, rest);
                break;
            case "set":
            {
                // The first word is the element name and the remainder, spaces included, is the
                // value. For example "set Name Alice Bob" gives name "Name" and value "Alice Bob";
                // with no space the value is "".
                int space = rest.IndexOf(' ');
                string name = space < 0 ? rest : rest.Substring(0, space);
                Report(UITreeDump.SetValue(Find(name), space < 0 ? "" : rest.Substring(space + 1)), verb, rest);
                break;
            }
            case "select":
            {
                // Split with a limit of 2 keeps the index as the second part. The element must be
                // a ListView, or the cast throws InvalidCastException.
                var parts = rest.Split(' ', 2);
                Report(UITreeDump.SelectListItem((ListView)Find(parts[0]), int.Parse(parts[1], CultureInfo.InvariantCulture)), verb, rest);
                break;
            }
            case "key":
                // "ctrl+s" becomes ["ctrl", "s"], and empty entries are dropped, so "a++b" gives
                // ["a", "b"].
                Keyboard.current.PressForOneFrame(rest.Split('+', StringSplitOptions.RemoveEmptyEntries));
                break;
            case "mouse":
            {
                var p = Point(rest);
                Mouse.current.MoveTo(p.x, p.y);
                break;
            }
            case "mouse-click":
            {
                var p = Point(rest);
                Mouse.current.ClickForOneFrame(p.x, p.y);
                break;
            }
            case "scroll":
                Mouse.current.ScrollForOneFrame(float.Parse(rest, CultureInfo.InvariantCulture));
                break;
            default:
                System.Console.WriteLine($"[console] 不明なコマンド: {verb}");
                break;
        }
    }

    /// <summary>隠れている・無効・値が合わないなどで操作できなかったことを知らせる。</summary>
    static void Report(bool done, string verb, string rest)
    {
        // Prints only on failure; a successful operation stays silent.
        if (!done)
        {
            System.Console.WriteLine($"[console] {verb} {rest}: 操作できません（非表示・無効、または値が合いません）");
        }
    }

    static VisualElement Root()
    {
        var document = UnityEngine.Object.FindAnyObjectByType<UIDocument>();
        return document != null ? document.rootVisualElement : null;
    }

    static VisualElement Find(string name)
    {
        // Turns the two characters backslash and n into a real line break, so a name copied from
        // the dump still matches.
        name = name.Replace("\\n", "\n"); // `ui` prints a line break in a text as \n
        // Throws when no element matches, so the click, set and select cases never pass null to
        // UITreeDump.
        return UITreeDump.FindByName(Root(), name)
            ?? throw new ArgumentException($"要素が見つかりません: {name}");
    }

    static Vector2 Point(string text)
    {
        // Extra spaces are ignored, so "10   20" gives (10, 20). The invariant culture makes "."
        // the decimal point in every locale.
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
    }
}
