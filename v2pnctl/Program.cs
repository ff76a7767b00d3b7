// v2pnctl's start: the language, the parse, the folder of the Gardarex to talk to, one call (or
// the MCP server on standard input and output), the printed answer and the exit code.
using System.Globalization;
using System.Reflection;
using ServiceLib;

// The text set t comes from the language variable, the platform, the UI culture LCID and LC_ALL,
// LC_MESSAGES and LANG; it is used for parsing, usage and formatting.
var t = GardarexControlCli.Language(Environment.GetEnvironmentVariable(GardarexControlCli.LanguageVariable), OperatingSystem.IsWindows(),
    CultureInfo.CurrentUICulture.LCID, Environment.GetEnvironmentVariable("LC_ALL"), Environment.GetEnvironmentVariable("LC_MESSAGES"),
    Environment.GetEnvironmentVariable("LANG"));
// Falls back to "0.0.0-dev" when no GardarexVersion metadata is present.
var version = typeof(GardarexControlCli).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "GardarexVersion")?.Value ?? "0.0.0-dev";

// A parse error goes to standard error with ExitError, before any folder is resolved.
var line = GardarexControlCli.Parse(args, out var error, t);
if (error is not null)
{
    Console.Error.WriteLine(error);
    return GardarexControlProtocol.ExitError;
}
// Help and version are answered locally, without contacting Gardarex.
if (line.Command == GardarexControlCli.Help)
{
    Console.WriteLine(GardarexControlCli.Usage(t));
    return GardarexControlProtocol.ExitOk;
}
if (line.Command == GardarexControlCli.VersionCommand)
{
    Console.WriteLine($"v2pnctl {version}");
    return GardarexControlProtocol.ExitOk;
}

// An explicit instance from the command line wins over GARDAREX_INSTANCE; the folder is resolved
// against this program's base directory.
var folder = GardarexControlAddress.ResolveFolder(line.Instance ?? Environment.GetEnvironmentVariable("GARDAREX_INSTANCE"), AppContext.BaseDirectory);
// StartGardarex is handed to the link as its start callback for this folder.
var link = new GardarexControlLink(GardarexControlEndpoint.For(folder), () => StartGardarex(folder)) { Folder = folder };

if (line.Command == GardarexControlCli.Mcp)
{
    // UTF-8 without a byte order mark, so the protocol stream carries no leading marker bytes.
    Console.InputEncoding = Console.OutputEncoding = new System.Text.UTF8Encoding(false);
    // Each MCP call is forwarded through the link tagged SourceMcp; null arguments become an empty
    // set.
    await new GardarexControlMcp((command, arguments) => link.CallAsync(command, arguments ?? new(), GardarexControlProtocol.SourceMcp), version)
        .RunAsync(Console.In, Console.Out);
    return GardarexControlProtocol.ExitOk;
}

// With JSON output the answer is requested in English whatever t is, and printed indented;
// otherwise it is formatted in t against the current UTC time.
var answer = await link.CallAsync(line.Command, line.Args, GardarexControlProtocol.SourceCli, line.Json ? GardarexControlText.English : t);
Console.WriteLine(line.Json
    ? answer.ToJson().ToJsonString(GardarexControlProtocol.Indented)
    : GardarexControlCli.Format(line.Command, answer, DateTime.UtcNow, t));
// The exit code is derived from the answer.
return GardarexControlProtocol.ExitCode(answer);

// Starts Gardarex from its folder when it is there (Gardarex.exe on Windows, Gardarex elsewhere).
static bool StartGardarex(string folder)
{
    var program = Path.Combine(folder, OperatingSystem.IsWindows() ? GardarexControlAddress.WindowsProgram : "Gardarex");
    // A missing program yields false rather than an exception.
    if (!File.Exists(program))
    {
        return false;
    }
    try
    {
        // The file is launched directly, not through the shell, with the instance folder as
        // working directory.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program) { UseShellExecute = false, WorkingDirectory = folder });
        return true;
    }
    catch (Exception)
    {
        // Any launch failure is reported only as false.
        return false;
    }
}
