/*
 * Launches the bundled core as a child process after checking its hash, and keeps the port and
 * password it reports so that configuration text can be rewritten to point at it. StartAsync binds
 * the process to a Windows job object, writes the profile JSON to stdin and waits up to 15 seconds
 * for one JSON ready line on stdout. A started session is published in Active, and an unexpected
 * exit of that session runs onFailure. DisposeAsync closes stdin, waits up to 2 seconds, then
 * kills the process and releases the job.
 */
using System.Diagnostics;
using System.Text.Json;
using ServiceLib.Common;

namespace ServiceLib.Services;

public sealed class RalmeRiaProtocolSession : IAsyncDisposable
{
    /// <summary>
    /// Uppercase hex SHA-256 of ralmeria-core.exe. The core is refused unless its file matches,
    /// compared case-insensitively.
    /// </summary>
    public const string ExpectedSha256 = "E99EBC99F3605C1855038066888796DF5F592FA9D495C8819A9DA1C0DC92E634";
    public static bool Selected { get; set; }
    public static Func<string, RalmeRiaProtocolProfile?>? ProfileProvider { get; set; }
    /// <summary>
    /// Set only after a successful start and cleared by DisposeAsync of that same session.
    /// </summary>
    public static RalmeRiaProtocolSession? Active { get; private set; }
    public int Port { get; private set; }
    /// <summary>
    /// Turns false as soon as disposal begins, even while the process is still exiting.
    /// </summary>
    public bool IsAlive => !_stopping && !_process.HasExited;
    /// <summary>
    /// Starts empty, is filled from the ready line and is reset to empty on dispose.
    /// </summary>
    string Password { get; set; } = "";
    readonly Process _process;
    readonly WindowsJobService _job;
    readonly RalmeRiaProtocolProfile _profile;
    /// <summary>
    /// Set once by DisposeAsync; it turns later disposals into no-ops and stops the Exited handler
    /// from reporting a deliberate stop as a failure.
    /// </summary>
    bool _stopping;

    RalmeRiaProtocolSession(Process process, WindowsJobService job, RalmeRiaProtocolProfile profile)
        => (_process, _job, _profile) = (process, job, profile);

    public static async Task<RalmeRiaProtocolSession> StartAsync(RalmeRiaProtocolProfile profile, Func<Task> onFailure)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var exe = Path.Combine(AppContext.BaseDirectory, "bin", "ralmeria", "ralmeria-core.exe");
        if (!File.Exists(exe)) throw new InvalidOperationException("RalmeRia/1 core is not installed.");
        // The file is hashed before launch, so a mismatch throws without starting anything.
        await using (var file = File.OpenRead(exe))
        {
            if (!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file)).Equals(ExpectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("RalmeRia/1 core integrity check failed.");
        }
        var process = new Process { StartInfo = new(exe, "-mode client") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true }, EnableRaisingEvents = true };
        RalmeRiaProtocolSession? session = null;
        // If core outlives the parent, an unmonitored listener may keep its previous password. Own the process from spawn.
        var job = new WindowsJobService();
        // The session exists before Start so the catch can dispose the process and the job on any
        // failure.
        session = new(process, job, profile);
        try
        {
            if (!process.Start() || !job.AddProcess(process.Handle)) throw new IOException("RalmeRia core ownership failed.");
            // Stderr is drained in the background and discarded; a full stderr pipe could
            // otherwise stall the core.
            _ = process.StandardError.ReadToEndAsync();
            await process.StandardInput.WriteLineAsync(profile.ToJson());
            await process.StandardInput.FlushAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // A timeout ends this wait with OperationCanceledException, which the catch handles
            // like any other failure.
            var line = await process.StandardOutput.ReadLineAsync(timeout.Token);
            // A line over 1024 characters is refused before it is parsed.
            if (line is null || line.Length > 1024) throw new IOException("RalmeRia core did not become ready.");
            using var doc = JsonDocument.Parse(line);
            session.Port = doc.RootElement.GetProperty("port").GetInt32();
            session.Password = doc.RootElement.GetProperty("password").GetString() ?? "";
            // Only version 1 with a port from 1 to 65535 and a password of at least 24 characters
            // is accepted; port 0 or a 16-character password throws.
            if (doc.RootElement.GetProperty("version").GetInt32() != 1 || session.Port is < 1 or > 65535 || session.Password.Length < 24) throw new IOException("Invalid RalmeRia core response.");
            Active = session;
            // Runs onFailure only while this session is still Active and not stopping.
            process.Exited += (_, _) => { if (!session._stopping && Active == session) _ = Task.Run(onFailure); };
            // An exit before the handler was attached would not fire it, so the exit is checked
            // here instead.
            if (process.HasExited) throw new IOException("RalmeRia core stopped.");
            return session;
        }
        catch
        {
            // Clears Active if it was already set, so a failed start leaves no published session.
            await session.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Hands this session's port and password, plus the profile's endpoint IPs, to
    /// RalmeRiaProtocolProfile.Apply.
    /// </summary>
    public string Apply(string raw, bool singbox, bool replaceProxy = true)
        => RalmeRiaProtocolProfile.Apply(raw, singbox, Port, Password, replaceProxy, [.. _profile.Endpoints.Select(e => e.Ip)]);

    public async ValueTask DisposeAsync()
    {
        if (_stopping) return;
        _stopping = true;
        if (Active == this) Active = null;
        try
        {
            // Closing stdin gives the core a bounded opportunity to stop its listener before the Job Object fail-close.
            _process.StandardInput.Close();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // The wait is bounded; a timeout or a closed stream is swallowed and the finally block
            // forces the stop.
            await _process.WaitForExitAsync(timeout.Token);
        }
        catch (Exception e) when (e is OperationCanceledException or InvalidOperationException or IOException) { }
        finally
        {
            // Kill(true) ends the whole process tree; InvalidOperationException covers a process
            // that has already gone.
            try { if (!_process.HasExited) _process.Kill(true); } catch (InvalidOperationException) { }
            _job.Dispose();
            _process.Dispose();
            Password = "";
        }
    }
}
