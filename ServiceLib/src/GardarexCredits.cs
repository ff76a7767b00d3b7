/*
 * Turns lines of mixed plain text and Link items into one centred RTF document. Rtf writes the
 * header, joins lines with line breaks and turns each Link into a HYPERLINK field showing its
 * text; every piece of text, URLs included, passes through Escape.
 */
using System.Text;

namespace ServiceLib;

/// <summary>
/// Rich text built from lines of plain text and links.
/// </summary>
public static class GardarexCredits
{
    public sealed record Link(string Text, string Url);

    /// <summary>RTF for the given lines: each line mixes plain text and Links, with a line break between lines.</summary>
    public static string Rtf(IEnumerable<object[]> lines)
    {
        var rtf = new StringBuilder(@"{\rtf1\ansi\uc0\pard\qc ");
        var first = true;
        foreach (var line in lines)
        {
            // The break goes before every line except the first, so the output never ends with an
            // empty line.
            if (!first) rtf.Append(@"\line ");
            first = false;
            foreach (var inline in line)
            {
                // Any item that is not a Link is written through ToString, and a null item adds
                // nothing.
                if (inline is Link link)
                    rtf.Append(@"{\field{\*\fldinst{HYPERLINK """).Append(Escape(link.Url)).Append(@"""}}{\fldrslt ").Append(Escape(link.Text)).Append("}}");
                else
                    rtf.Append(Escape(inline?.ToString() ?? string.Empty));
            }
        }
        return rtf.Append('}').ToString();
    }

    /// <summary>RTF escaping, with non-ASCII as \u Unicode escapes (which is why \uc0 is in the output).</summary>
    public static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            switch (c)
            {
                // These three characters are RTF syntax, so each is written with a backslash in
                // front.
                case '\\' or '{' or '}':
                    sb.Append('\\').Append(c);
                    break;
                default:
                    if (c >= ' ' && c < 127) sb.Append(c);
                    else if (c == '\n') sb.Append(@"\line ");
                    else sb.Append(@"\u").Append((short)c).Append(' ');
                    break;
            }
        }
        return sb.ToString();
    }
}
