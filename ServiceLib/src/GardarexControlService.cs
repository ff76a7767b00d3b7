/*
 * Starts the operator API: Start builds a handler over the app with a UTC clock and the log, and
 * asks GardarexControlServer to listen on the program folder's endpoint. When that fails it returns
 * null, and no service or timer is created. Once a service exists, a background loop ticks the
 * handler every second until Dispose cancels the loop and closes the server.
 */
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// The operator API listener's own lifetime. It hands the control app to
/// <see cref="GardarexControlServer"/> and listens on the endpoint of the program folder.
/// <c>null</c> when the server could not be started; the caller then carries on without one.
/// </summary>
public sealed class GardarexControlService : IDisposable
{
    private readonly GardarexControlServer _server;

    /// <summary>The one-second timer in <see cref="TickAsync"/> stops here at shutdown.</summary>
    private readonly CancellationTokenSource _stop = new();

    private GardarexControlService(GardarexControlServer server, GardarexControlHandler handler)
    {
        _server = server;
        Handler = handler;
        // Started without awaiting; the loop ends only through _stop, and its task is never
        // observed.
        _ = Task.Run(TickAsync);
    }

    /// <summary>Answers each request line and is ticked every second.</summary>
    public GardarexControlHandler Handler { get; }

    /// <param name="programFolder">The folder gardarex.exe runs from.</param>
    public static GardarexControlService? Start(IV2pnControlApp app, string programFolder)
    {
        var handler = new GardarexControlHandler(app, () => DateTime.UtcNow, Logging.SaveLog);
        var endpoint = GardarexControlEndpoint.For(programFolder);
        var server = GardarexControlServer.Start(endpoint, handler.HandleLineAsync, Logging.SaveLog);
        if (server is null)
        {
            return null;
        }
        Logging.SaveLog($"Gardarex control: listening on {endpoint}");
        return new GardarexControlService(server, handler);
    }

    /// <summary>Ticks the handler every second until disposed.</summary>
    private async Task TickAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // Each tick is awaited before the next wait, so ticks never overlap; a slow tick makes
            // the next wait return at once instead of queuing extra ticks.
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                await Handler.TickAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Cancels the loop before closing the server; a tick already running is not waited for.
        _stop.Cancel();
        _server.Dispose();
    }
}
