/*
 * Keeps the functions the AI may call, at most one per name, and builds the request parts from the
 * enabled ones. It builds the tools fragment of the setup JSON, the usage hint appended to the
 * system instruction, and default response JSON. Register replaces a function with the same name.
 * Lookups by name ignore whether a function is enabled.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// AI が呼び出せる機能の一覧。宣言・使い方ヒントは有効な機能だけを集める。
/// </summary>
public sealed class AssistantFunctionRegistry
{
    /// <summary>
    /// Returned by GetDefaultResponseJson for names that are not registered.
    /// </summary>
    private const string UnknownFunctionResponseJson = "{\"result\":\"error\",\"message\":\"unknown function\"}";

    private readonly List<AssistantFunction> _functions = new List<AssistantFunction>();

    /// <summary>機能を登録する。同名があれば置き換える。</summary>
    public void Register(AssistantFunction function)
    {
        if (function == null || string.IsNullOrEmpty(function.Name))
        {
            return;
        }

        // A replaced function moves to the end of the list, which changes its place in the
        // declarations and hints.
        _functions.RemoveAll(f => f.Name == function.Name);
        _functions.Add(function);
    }

    /// <summary>名前で機能を探す（ON/OFF は呼び出し側が IsEnabled で判定する）。</summary>
    public bool TryGet(string name, out AssistantFunction function)
    {
        // Because Register keeps names unique, at most one function matches.
        function = _functions.Find(f => f.Name == name);
        return function != null;
    }

    public bool HasAnyEnabled()
    {
        return _functions.Exists(f => f.IsEnabled);
    }

    /// <summary>
    /// セットアップ JSON にカンマの後で差し込む断片 <c>"tools":[{"functionDeclarations":[...]}]</c>。有効な宣言が無ければ空文字。
    /// </summary>
    public string BuildToolsJsonFragment()
    {
        var declarations = new List<string>();
        foreach (var function in _functions)
        {
            if (!function.IsEnabled)
            {
                continue;
            }

            // Blank declarations are skipped and the rest are trimmed.
            var declaration = function.BuildDeclarationJson();
            if (!string.IsNullOrWhiteSpace(declaration))
            {
                declarations.Add(declaration.Trim());
            }
        }

        if (declarations.Count == 0)
        {
            return string.Empty;
        }

        // Declarations A and B give "tools":[{"functionDeclarations":[A,B]}]. No leading comma is
        // added, so the caller supplies it.
        return "\"tools\":[{\"functionDeclarations\":[" + string.Join(",", declarations) + "]}]";
    }

    /// <summary>有効な機能の使い方ヒントをシステム指示の末尾用にまとめる。</summary>
    public string BuildUsageHintsAppendix()
    {
        var sb = new StringBuilder();
        foreach (var function in _functions)
        {
            if (function.IsEnabled)
            {
                // Hints are joined with no separator, so each hint carries its own line breaks.
                sb.Append(function.BuildUsageHint());
            }
        }

        if (sb.Length == 0)
        {
            return string.Empty;
        }

        return "\n\n【使える機能（Function Calling）】" + sb;
    }

    /// <summary>登録済み機能が宣言する引数キーの和集合。</summary>
    public IEnumerable<string> CollectArgumentKeys()
    {
        // Includes keys of disabled functions too; a HashSet with ordinal comparison merges
        // duplicates.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var function in _functions)
        {
            foreach (var key in function.ArgumentKeys)
            {
                keys.Add(key);
            }
        }

        return keys;
    }

    public string GetDefaultResponseJson(string name)
    {
        // A function that is registered but disabled still returns its own default response.
        return TryGet(name, out var function) ? function.BuildDefaultResponseJson() : UnknownFunctionResponseJson;
    }
}
