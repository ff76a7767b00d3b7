namespace ServiceLib.Common;

/// <summary>
/// The text rules the Aether settings were written against: whitespace as Kotlin counts it
/// (Unicode spaces plus the ASCII separators U+001C..U+001F), trimming and blank tests on it.
/// </summary>
public static class KotlinText
{
    public static bool IsWhitespace(char c) => char.IsWhiteSpace(c) || c is >= '\u001C' and <= '\u001F';

    /// <summary>The text without leading and trailing whitespace.</summary>
    public static string Trim(string text)
    {
        int start = 0, end = text.Length;
        while (start < end && IsWhitespace(text[start])) start++;
        while (end > start && IsWhitespace(text[end - 1])) end--;
        return text[start..end];
    }

    /// <summary>The trimmed text, or null for null.</summary>
    public static string? TrimOrNull(this string? text) => text is null ? null : Trim(text);

    /// <summary>Whether the text is null, empty or whitespace only.</summary>
    public static bool IsBlank(this string? text) => text is null || text.All(IsWhitespace);

    /// <summary>The text as it is, or null when it is blank.</summary>
    public static string? NullIfBlank(string? text) => IsBlank(text) ? null : text;

    public static string Uppercase(string text) => text.ToUpperInvariant();
}
