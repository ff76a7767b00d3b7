/*
 * Opens an exit in a fixed order: choose a loopback port, generate the Xray configuration, write
 * it to a uniquely named file, start Xray on that file, then wait until the port answers. Every
 * step goes through the delegates of AetherExitHost, so each one can be replaced. A failed step
 * logs, removes any file already written and returns null. On success the caller gets an OpenExit,
 * which owns the process and the file until it is disposed.
 */
using ServiceLib.Common;
using ServiceLib.Models.Dto;

namespace ServiceLib.Aether;

/// <summary>
/// Opens exits.
/// </summary>
public sealed class AetherExitService(AetherExitHost host)
{
    private const int PortAttempts = 16;

    private static readonly Lazy<AetherExitService> _default =
        new(() => new AetherExitService(AetherExitHost.Default()));

    /// <summary>
    /// The default service.
    /// </summary>
    public static AetherExitService Default => _default.Value;

    /// <summary>
    /// Opens an exit.
    /// </summary>
    /// <param name="exit">The exit.</param>
    /// <param name="source">What asked for it, for the log.</param>
    /// <param name="ct">Gives up when cancelled.</param>
    public async Task<IAetherExit?> OpenAsync(AetherExit exit, string source, CancellationToken ct = default)
    {
        // FreePort makes up to PortAttempts picks and skips any port that is zero, negative or
        // reserved against the tunnel's listen port.
        int? port = FreePort(host.PickPort, host.ListenPort());
        if (port is not { } chosen)
        {
            Logging.SaveLog("AetherCore: no loopback port is free for the Xray " + source + " dials out through");
            return null;
        }

        RetResult result;
        IAetherExitProcess? process;
        try
        {
            result = await host.Generate(exit, chosen).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Logging.SaveLog("AetherCore: the configuration of the Xray " + source + " dials out through could not be generated",
                e);
            return null;
        }

        if (!result.Success)
        {
            Logging.SaveLog("AetherCore: the exit-node " + source + " dials out through gives no outbound: " + result.Msg);
            return null;
        }

        string fileName = ConfigFileName();
        string file = host.ConfigPath(fileName);
        try
        {
            // The write is given CancellationToken.None, so ct is never passed to it; only
            // WaitForPort receives ct.
            await File.WriteAllTextAsync(file, result.Data?.ToString(), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Logging.SaveLog("AetherCore: the configuration of the Xray " + source + " dials out through could not be written", e);
            // Removes a file that may have been partly written.
            DeleteFile(file);
            return null;
        }

        process = await host.StartXray(fileName).ConfigureAwait(false);
        if (process == null)
        {
            Logging.SaveLog("AetherCore: the Xray " + source + " dials out through did not start");
            DeleteFile(file);
            return null;
        }

        // The exit is wrapped before the wait, so one DisposeAsync stops the process and deletes
        // the file on a timeout or an exception.
        OpenExit opened = new(chosen, process, file);
        try
        {
            if (!await host.WaitForPort(chosen, host.StartWait, ct).ConfigureAwait(false))
            {
                Logging.SaveLog($"AetherCore: the Xray {source} dials out through did not listen on {chosen} in time");
                await opened.DisposeAsync().ConfigureAwait(false);
                return null;
            }
        }
        catch
        {
            await opened.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return opened;
    }

    /// <summary>
    /// A configuration file name no generated one clashes with.
    /// </summary>
    public static string ConfigFileName()
    {
        // A new GUID on every call gives each open its own file, so exits open at the same time
        // never share a configuration.
        return "configTestAetherExit" + Utils.GetGuid(false) + ".json";
    }

    /// <summary>
    /// Picks a port until one is neither taken nor where the tunnel listens.
    /// </summary>
    /// <param name="pick">Picks a port.</param>
    /// <param name="listenPort">Listening port; what must not be picked.</param>
    /// <returns>nothing, when no port could be picked at all.</returns>
    public static int? FreePort(Func<int> pick, int listenPort)
    {
        // For example, if pick returns only the listen port or 0, all 16 attempts are skipped and
        // the result is null.
        for (int attempt = 0; attempt < PortAttempts; attempt++)
        {
            int port = pick();
            if (port <= 0 || AetherPorts.IsReserved(port, listenPort))
            {
                continue;
            }

            return port;
        }

        return null;
    }

    private static void DeleteFile(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Logging.SaveLog("AetherCore: the configuration of an exit Xray could not be removed", e);
        }
    }

    private sealed class OpenExit(int port, IAetherExitProcess process, string file) : IAetherExit, IAsyncDisposable
    {
        /// <summary>
        /// Holds 0 while the exit is open and 1 once disposal has begun.
        /// </summary>
        private int _closed;

        public int Port { get; } = port;

        public async ValueTask DisposeAsync()
        {
            // Exchange lets exactly one caller through, even when calls run at the same time, so
            // the process is stopped and the file deleted at most once.
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }

            try
            {
                await process.StopAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logging.SaveLog("AetherCore: the Xray of an exit could not be stopped", e);
            }

            DeleteFile(file);
        }
    }
}
