using System.ComponentModel;
using System.Diagnostics;
using ServiceLib.Common;

namespace ServiceLib.Aether;

/// <summary>
/// The IPv4 and the IPv6 default route of macOS.
///
/// scutil is asked twice, once per protocol, because the primary network of the
/// two protocols is not always the same interface. route -n get default is
/// asked last and stands behind the other two.
/// </summary>
public sealed class AetherMacUplinkReader : IAetherUplinkReader
{
    /// <summary>How long each tool is waited for.</summary>
    private static readonly TimeSpan ToolWait = TimeSpan.FromSeconds(3);

    private const string Scutil = "/usr/sbin/scutil";
    private const string Route = "/sbin/route";

    public IEnumerable<IReadOnlyList<AetherUplinkRoute>> DefaultRoutes()
    {
        // The command is sent on standard input, because scutil reads it there; the trailing
        // newline ends the command.
        yield return Routes(AetherUplink.ParseScutilPrimaryInterface(Run(Scutil, "", "show State:/Network/Global/IPv4\n")));
        yield return Routes(AetherUplink.ParseScutilPrimaryInterface(Run(Scutil, "", "show State:/Network/Global/IPv6\n")));
        // route has no metric to compare, so it is its own tier that only decides when both scutil
        // tiers are empty.
        yield return Routes(AetherUplink.ParseRouteGetInterface(Run(Route, "-n get default", null)));
    }

    private static List<AetherUplinkRoute> Routes(string? name)
    {
        // Each route found here carries metric zero and counts as up, because the tools give no
        // metric or state.
        return name is null
            ? []
            : [new AetherUplinkRoute(name, 0, true)];
    }

    /// <summary>
    /// The tools here are asked about as a whole, so their output is read to the
    /// end rather than streamed.
    /// </summary>
    private static string? Run(string fileName, string arguments, string? input)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                }
            };

            process.Start();
            // Both streams are read before waiting, so a tool that fills one pipe cannot block
            // while the wait runs out.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input ?? string.Empty);
            // Closing standard input ends the input of a tool that reads commands until end of
            // file.
            process.StandardInput.Close();

            if (!process.WaitForExit(ToolWait))
            {
                Logging.SaveLog($"AetherCore: {fileName} did not end in time");
                try
                {
                    // The tool may end between the timeout and the kill; the exception from that
                    // race is ignored.
                    process.Kill(true);
                }
                catch (InvalidOperationException)
                {
                }

                return null;
            }

            error.GetAwaiter().GetResult();
            return output.GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            Logging.SaveLog($"AetherCore: {fileName} could not be run", ex);
            return null;
        }
    }
}
