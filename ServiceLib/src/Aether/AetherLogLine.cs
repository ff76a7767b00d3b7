using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ServiceLib.Aether;

/// <summary>
/// What the tool's log lines say: the `tracing` header `[TARGET] [LEVEL] message`, the priority a line earns,
/// and the few lines that are read for their words.
/// </summary>
public static partial class AetherLogLine
{
    private static readonly HashSet<string> LogLevels = ["ERROR", "WARN", "INFO", "DEBUG", "TRACE"];

    /// <summary>The priority one output line earns: Error for the line a process dies with, the logged
    /// ERROR/WARN/DEBUG/TRACE levels, and Info for every other line.</summary>
    public static AetherLogPriority OutputPriority(string line)
    {
        // The fatal "Error:" line has no tracing header, so it is tested before the level.
        if (IsFatalError(line))
        {
            return AetherLogPriority.Error;
        }

        // Field 1 of the header is the level; LogHeader only returns a header whose level is one
        // of LogLevels.
        return LogHeader(line)?[1] switch
        {
            "ERROR" => AetherLogPriority.Error,
            "WARN" => AetherLogPriority.Warn,
            "DEBUG" or "TRACE" => AetherLogPriority.Debug,
            _ => AetherLogPriority.Info
        };
    }

    public static string OutputMessage(string line)
    {
        var trimmed = line.Trim();
        // Lines without a valid header are returned whole, trimmed.
        if (LogHeader(trimmed) == null)
        {
            return trimmed;
        }

        // Drops everything up to the first ']', which closes the header; "[x INFO aether] hi"
        // gives "hi".
        return trimmed[(trimmed.IndexOf(']') + 1)..].Trim();
    }

    /// <summary>The lines a dying process dies with.</summary>
    public static bool IsFatalError(string line) => line.StartsWith("Error:", StringComparison.Ordinal);

    [GeneratedRegex("psiphon is ready", RegexOptions.CultureInvariant)]
    private static partial Regex PsiphonReadyRegex();

    /// <summary>Whether the line says that psiphon is ready. Log language, not a result.</summary>
    public static bool IsReadyWord(string line) => PsiphonReadyRegex().IsMatch(line);

    [GeneratedRegex("ECH is on but there is no ECH key to offer", RegexOptions.CultureInvariant)]
    private static partial Regex NoEchKeyRegex();

    /// <summary>The warning that an asked-for ECH handshake found no key to send. Log language, not a result.</summary>
    public static bool IsNoEchKeyWord(string line) => NoEchKeyRegex().IsMatch(line);

    /// <summary>The upstream failure an `aether` ERROR line reports, read as `tor: …` or `psiphon: …` with the
    /// error label dropped, when the arguments run that listener. Null for any other line.</summary>
    public static string? ChainEndWords(string line, IReadOnlyList<string> arguments)
    {
        var fields = LogHeader(line.Trim());
        // Only ERROR lines from the aether target are considered.
        if (fields == null || fields[1] != "ERROR" || fields[2] != "aether")
        {
            return null;
        }

        var listener = AetherArguments.ListenerFlagOf(arguments);
        // The tag follows whichever listener flag the arguments carry; any other listener gives no
        // chain words.
        var tag = listener == "--tor-bind" ? "tor"
            : listener == "--psiphon-bind" ? "psiphon"
            : null;
        if (tag == null)
        {
            return null;
        }

        var message = OutputMessage(line);
        var prefix = "[-] " + tag + ": ";
        if (!message.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }

        // Only the first leading error label is removed; "[-] tor: io: refused" becomes "tor:
        // refused".
        return tag + ": " + LabelRegex().Replace(message[prefix.Length..], string.Empty, 1);
    }

    [GeneratedRegex("^(?:io|quic|h3|tls|ech|masque|capsule|api|other|identity refused): ", RegexOptions.CultureInvariant)]
    private static partial Regex LabelRegex();

    /// <summary>
    /// Matches SGR colour sequences such as ESC[31m and ESC[0m; other escape codes are kept.
    /// </summary>
    [GeneratedRegex(@"\x1b\[[0-9;]*m", RegexOptions.CultureInvariant)]
    private static partial Regex AnsiColorRegex();

    /// <summary>The line without color codes.</summary>
    public static string StripAnsi(string line) =>
        AnsiColorRegex().Replace(line, string.Empty);

    /// <summary>The `tracing` header of a log line — `[TARGET] [LEVEL] message` — or null when the line has
    /// none.</summary>
    private static List<string>? LogHeader(string line)
    {
        if (!line.StartsWith('['))
        {
            return null;
        }

        // A ']' at index 0 cannot occur after the '[' check, so this rejects only a missing
        // bracket.
        int end = line.IndexOf(']');
        if (end <= 0)
        {
            return null;
        }

        // Splits on spaces with empty pieces removed, so repeated spaces between fields are
        // allowed.
        var fields = line[1..end].Split(' ').Where(it => it.Length > 0).ToList();
        // At least three fields are needed, since callers read fields 1 and 2.
        return fields.Count < 3 || !LogLevels.Contains(fields[1]) ? null : fields;
    }
}
