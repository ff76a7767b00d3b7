/*
 * Maps core identifiers to display labels and back. The velocore core, as an enum value or a
 * string, shows as the BuiltIn label, and other cores show by their enum name; Parse reverses
 * this. Message swaps standalone velocore or velo words in text for that label.
 */
using System.Text.RegularExpressions;
using ServiceLib.Enums;

namespace ServiceLib.Services;

public static partial class CoreDisplay
{
    public const string BuiltIn = "内置内核";

    public static string Name(ECoreType core)
    {
        return core == ECoreType.velocore ? BuiltIn : core.ToString();
    }

    public static string Name(string? core)
    {
        return core == "velocore" ? BuiltIn : (core ?? string.Empty);
    }

    public static List<string> Choices =>
        Global.CoreTypes.Select(Name).ToList();

    public static ECoreType Parse(string value)
    {
        return value == BuiltIn ? ECoreType.velocore : Enum.Parse<ECoreType>(value);
    }

    public static string Message(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // URL and drive-path matches come back unchanged, so "C:\velo\x" stays as it is while
        // "velo failed" becomes the BuiltIn label followed by " failed".
        return CoreTokenRegex().Replace(text, match =>
            match.Value.Contains("://") || match.Value.Length > 2 && match.Value[1] == ':'
                ? match.Value
                : BuiltIn);
    }

    [GeneratedRegex(
        @"[a-zA-Z][a-zA-Z0-9+.-]*://[^\s]+|[A-Za-z]:[\\/][^\r\n]*|(?<![A-Za-z0-9_])(?:velocore|velo)(?![A-Za-z0-9_])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CoreTokenRegex();
}
