/*
 * Builds sudo arguments for starting a program and for running a kill script. Both use -k so
 * cached credentials are not reused, and -S so sudo reads the password from standard input; both
 * then point the started command's stdin at /dev/null. The kill script has CRLF turned into LF, so
 * bash sees no trailing carriage returns. It receives kill_as_sudo as $0 and the pid, in
 * invariant-culture digits, as $1.
 */
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// Arguments for the fixed <c>/usr/bin/sudo</c>. Kept separate so it can be tested.
/// </summary>
public static class GardarexSudo
{
    /// <summary>The fixed sudo executable.</summary>
    public const string Sudo = "/usr/bin/sudo";

    /// <summary>The bash the redirect wrapper and the termination hook run under.</summary>
    public const string Bash = "/bin/bash";

    /// <summary>
    /// <c>sudo</c> arguments that run a command through a bash wrapper with stdin redirected from
    /// <c>/dev/null</c>. The command is passed to the wrapper as its arguments (<c>$@</c>); non-empty
    /// environment values are set through <c>/usr/bin/env</c>.
    /// </summary>
    public static string RunArguments(
        string program,
        string arguments,
        IEnumerable<KeyValuePair<string, string>> environment)
    {
        // Empty arguments leave only the program, with no trailing space.
        string command = (program.AppendQuotes() + " " + arguments).TrimEnd();
        // Entries with empty values are dropped; the rest become KEY=value, with the value passed
        // through AppendQuotes.
        List<string> clears = (environment ?? [])
            .Where(kv => kv.Value.IsNotEmpty())
            .Select(kv => kv.Key + "=" + kv.Value.AppendQuotes())
            .ToList();

        // With bash -c, the first word after the script becomes $0 (here gardarex-sudo) and the rest
        // become $@. The wrapper then execs that command in place of bash, with stdin from
        // /dev/null.
        string head = "-k -S -- /bin/bash -c \"exec \\\"$@\\\" </dev/null\" gardarex-sudo";
        if (clears.Count <= 0)
        {
            return head + " " + command;
        }

        // /usr/bin/env sets the variables and then runs the command.
        return $"{head} /usr/bin/env {string.Join(" ", clears)} {command}";
    }

    /// <summary>
    /// <c>sudo</c> arguments that run the termination script under bash with stdin from
    /// <c>/dev/null</c>, passing the process id as its first argument.
    /// </summary>
    public static List<string> KillArguments(string script, int pid)
        => [
            "-k", "-S", "--",
            Bash, "-c",
            "exec </dev/null\n" + script.Replace("\r\n", "\n"),
            "kill_as_sudo",
            pid.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ];
}
