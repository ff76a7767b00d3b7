namespace ServiceLib.Services;

/// <summary>
/// The console half of VeloProcessLog: every line velocore prints goes to the velocore log; error
/// lines become the last diagnostic, stop lines the core's own stop evidence, and lines that match
/// no known message template are counted (the first few also reach the app log).
/// </summary>
internal sealed partial class VeloProcessLog
{
    private const int UnknownLogged = 20;

    public void Line(string? text)
    {
        var line = text?.TrimEnd();
        if (line.IsNullOrEmpty())
        {
            return;
        }
        Logging.WriteVeloLog($"[{role}] {line}");
        var prefix = ConsolePrefix().Match(line!);
        // Unprefixed text is the runtime's own output (crash reports), never a velocore message.
        var level = prefix.Success ? prefix.Groups["level"].Value[0] : '!';
        var message = line![prefix.Length..];
        var known = Known(message);
        var error = level is 'E' or 'C'
                    || level == '!' && RuntimeErrors.Any(e => message.Contains(e, StringComparison.Ordinal))
                    || VeloErrors.Any(e => message.EndsWith(": " + e, StringComparison.Ordinal));
        if (error)
        {
            var code = SystemErrorCode().Match(message);
            Volatile.Write(ref _lastError, code.Success ? $"{message} [code {code.Groups["code"].Value}]" : message);
        }
        if (level is 'C' or '!' && error || known?.Text.StartsWith("stopping", StringComparison.Ordinal) == true)
        {
            Volatile.Write(ref _coreStopEvidence, message);
        }
        if (known is null)
        {
            var count = error || level == 'W' ? Interlocked.Increment(ref _unknownError) : Interlocked.Increment(ref _unknownOutput);
            if (count <= UnknownLogged)
            {
                Logging.SaveLog($"Velo {role} pid={_pid} unrecognised {(error || level == 'W' ? "error" : "output")}: {message}");
            }
        }
    }

    private static MessageTemplate? Known(string message)
    {
        return Templates[FirstWord(message)].Concat(Templates[""]).FirstOrDefault(t => t.Matches(message));
    }
}
