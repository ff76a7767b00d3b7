/*
 * Writes lifecycle lines for one Velo process, tagged with its role and pid, to both the general
 * log and the Velo log. Started records the pid and start time; Exited writes a summary with exit
 * code, uptime, stop reason and the last stored diagnostic. Message templates are loaded from an
 * embedded resource and indexed by first word, and two regexes recognize a console line prefix and
 * a system error code.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ServiceLib.Common;

namespace ServiceLib.Services;

internal sealed partial class VeloProcessLog(string role)
{
    private static readonly ILookup<string, MessageTemplate> Templates = LoadTemplates();
    private static readonly string[] VeloErrors =
        ["Again", "Eof", "Closed", "Proto", "Mem", "Io", "Timeout", "Config", "Route", "Rejected"];
    private static readonly string[] RuntimeErrors =
    [
        "std::bad_alloc", "std::length_error", "std::out_of_range", "std::runtime_error", "terminate called",
        "pure virtual method called", "Assertion failed", "Access violation", "stack overflow",
        "Segmentation fault", "Unhandled exception", "fatal error", "panic"
    ];
    /// <summary>
    /// A template line in which each '…' stands for any text, including none.
    /// </summary>
    private sealed class MessageTemplate(string text)
    {
        public readonly string Text = text;
        public readonly string[] Parts = text.Split('…');

        public bool Matches(ReadOnlySpan<char> line)
        {
            if (Parts.Length == 1) return line.SequenceEqual(Text);
            if (!line.StartsWith(Parts[0], StringComparison.Ordinal)) return false;
            line = line[Parts[0].Length..];
            for (var i = 1; i < Parts.Length - 1; i++)
            {
                var part = Parts[i];
                var index = line.IndexOf(part, StringComparison.Ordinal);
                if (index < 0) return false;
                line = line[(index + part.Length)..];
            }
            return line.EndsWith(Parts[^1], StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Lines are trimmed, so CRLF text works. They are sorted longest first, and the lookup keeps
    /// that order within each key, so more specific templates come first; templates whose first
    /// word holds a wildcard go under the empty key.
    /// </summary>
    private static ILookup<string, MessageTemplate> LoadTemplates()
    {
        using var reader = new StreamReader(typeof(VeloProcessLog).Assembly
            .GetManifestResourceStream("VeloLogMessages")!);
        return reader.ReadToEnd()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => new MessageTemplate(line))
            .OrderByDescending(t => t.Text.Length)
            .ToLookup(t => FirstWord(t.Text).Contains('…') ? "" : FirstWord(t.Text));
    }

    private static string FirstWord(string line)
    {
        var index = line.IndexOf(' ');
        return index < 0 ? line : line[..index];
    }

    /// <summary>
    /// Matches a level letter, a space, an HH:MM:SS.mmm time and a space, plus an optional
    /// "[file.cpp:123] " source tag.
    /// </summary>
    [GeneratedRegex("^(?<level>[TDIWEC]) \\d{2}:\\d{2}:\\d{2}\\.\\d{3} (?:\\[[^\\]]+\\.(?:cpp|hpp|cc|h):\\d+\\] )?")]
    private static partial Regex ConsolePrefix();

    /// <summary>
    /// Captures 1–10 digits after "GetLastError=" or "error code " when they are followed by ')' or
    /// end the line, as in "(GetLastError=5)".
    /// </summary>
    [GeneratedRegex("(?:GetLastError=|error code )(?<code>[0-9]{1,10})(?:\\)|$)", RegexOptions.CultureInvariant)]
    private static partial Regex SystemErrorCode();
    private int _pid;
    private long _started;
    private string? _lastError;
    private string? _coreStopEvidence;
    private int _unknownOutput;
    private int _unknownError;

    public void Started(int pid)
    {
        _pid = pid;
        _started = Stopwatch.GetTimestamp();
        Lifecycle("started");
    }

    public void Lifecycle(string message)
    {
        var entry = $"Velo {role} pid={_pid} {message}";
        Logging.SaveLog(entry);
        Logging.WriteVeloLog(entry);
    }

    public void Exited(int code, string clientAction, string context, bool drained)
    {
        // Any clientAction other than "none" counts as a client stop; otherwise the stored
        // core-stop evidence is used, or "unknown" when none has been stored.
        var reason = clientAction != "none" ? "client-stop-requested" : Volatile.Read(ref _coreStopEvidence) ?? "unknown";
        // The exit code is shown in decimal and as unsigned hex, so -1 appears as 0xFFFFFFFF;
        // uptime is measured from the timestamp taken in Started.
        Lifecycle($"exited code={code} (0x{(uint)code:X8}) clientAction={clientAction} context={context} reason={reason} uptimeMs={(long)Stopwatch.GetElapsedTime(_started).TotalMilliseconds} streamsDrained={drained} lastDiagnostic={Volatile.Read(ref _lastError) ?? "none"}");
    }

}
