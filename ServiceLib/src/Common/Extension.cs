/*
 * String and config-type helpers used as extension methods. The string tests treat whitespace-only
 * text the same as null or empty, and the NotNullWhen attributes let the compiler treat the value
 * as non-null after a passing test.
 */
using System.Diagnostics.CodeAnalysis;

namespace ServiceLib.Common;

public static partial class Extension
{
    /// <summary>
    /// Whitespace counts as empty here, so "  " gives true.
    /// </summary>
    public static bool IsNullOrEmpty([NotNullWhen(false)] this string? value)
        => string.IsNullOrWhiteSpace(value);

    public static bool IsNotEmpty([NotNullWhen(true)] this string? value)
        => !string.IsNullOrWhiteSpace(value);

    public static string? NullIfEmpty(this string? value)
        => value.IsNullOrEmpty() ? null : value;

    public static string TrimEx(this string? value)
        => value?.Trim() ?? string.Empty;

    /// <summary>
    /// A blank value gets no quotes at all: "  " gives "", while "a b" gives "\"a b\"".
    /// </summary>
    public static string AppendQuotes(this string value)
        => value.IsNullOrEmpty() ? string.Empty : $"\"{value}\"";

    /// <summary>
    /// Comma-separated text as a list; null when empty.
    /// </summary>
    public static List<string>? String2List(this string? value)
        => value.IsNullOrEmpty() ? null : value.Replace(Environment.NewLine, ",").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Changes the list it is given and returns that same list, so a call can sit inside an
    /// expression.
    /// </summary>
    public static List<string> AppendEmpty(this List<string> value)
    {
        value.Add(string.Empty);
        return value;
    }

    public static bool IsGroupType(this EConfigType configType)
        => configType is EConfigType.Group or EConfigType.PolicyGroup or EConfigType.ProxyChain;

    /// <summary>
    /// Types that are not a single plain node: groups and whole configs.
    /// </summary>
    public static bool IsComplexType(this EConfigType configType)
        => configType.IsGroupType() || configType is EConfigType.Custom or EConfigType.Outbound or EConfigType.SingboxOutbound;
}
