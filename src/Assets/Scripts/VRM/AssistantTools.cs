/*
 * Escapes backslash, quote, newline, carriage return and tab for use inside a JSON string literal;
 * null or empty input yields empty.
 */
using System;
using Random = System.Random;

public static class AssistantFunctionJson
{
    public static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        return value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r")
            .Replace("\t", "\\t");
    }
}
