using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Resx;

namespace ServiceLib.Aether;

public static class AetherCoreLoad
{
    /// <summary>
    /// Decides whether the core may be replaced, and bumps the generation as it does.
    /// </summary>
    /// <remarks>
    /// A core that cannot start is reported and yields `null`; otherwise the new generation
    /// is returned, after pending probes are cancelled.
    /// </remarks>
    public static async Task<long?> BeforeStopAsync(AetherCoreLoadSteps steps)
    {
        var core = steps.Core();
        if (core is not null)
        {
            // A missing binary is reported before the generation moves, so the running core is
            // left as it is.
            if (steps.MissingCore() is { } problem)
            {
                await steps.Report(true, problem);
                return null;
            }
        }

        // The generation is bumped even with no core, so steps queued for the old one do nothing.
        var generation = steps.NewGeneration();
        if (core is not null)
        {
            await steps.CancelProbes();
        }

        return generation;
    }

    /// <summary>
    /// Whether the ports the core is about to take are free to take, and Xray may be
    /// started under it.
    /// </summary>
    public static async Task<bool> BeforeXrayAsync(AetherCoreLoadSteps steps)
    {
        if (steps.Core() is not { } core)
        {
            return true;
        }

        // A port a previous core held may take a moment to free, so wait for its release
        // unless the command itself is at fault.
        steps.ReapLeftovers();
        var secondaryPort = steps.SecondaryPort();
        var problem = PortsProblem(core, secondaryPort, steps.CanListen);
        var waited = Stopwatch.StartNew();
        // Waiting helps only when ports are busy; a bad port, address or clash stays wrong, so
        // those fail at once.
        while (problem is not null
               && InvalidPort(core) is null
               && core.InvalidListener is null
               && core.UnreachableListener is null
               && core.SharedPort is null
               && waited.Elapsed + PortPoll <= steps.PortRelease)
        {
            await Task.Delay(PortPoll);
            problem = PortsProblem(core, secondaryPort, steps.CanListen);
        }

        if (problem is not null)
        {
            Logging.SaveLog($"CoreManager: no core is started: {problem}");
            await steps.Report(true, problem);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Why the ports the core would bind cannot be bound right now, or `null` when they can.
    /// </summary>
    /// <remarks>
    /// Checks the secondary port as well, its UDP socket included.
    /// </remarks>
    public static string? PortsProblem(
        AetherCore core, int? secondaryPort, Func<int, bool, bool> canListen)
    {
        if (InvalidPort(core) is { } invalidPort)
        {
            return string.Format(ResUI.MsgAetherListenPortInvalid, invalidPort);
        }

        if (core.InvalidListener is { } listener)
        {
            return string.Format(ResUI.MsgAetherListenAddressInvalid, listener);
        }

        if (core.UnreachableListener is { } unreachable)
        {
            return string.Format(ResUI.MsgAetherListenAddressUnreachable, unreachable);
        }

        if (core.SharedPort is { } shared)
        {
            return string.Format(ResUI.MsgAetherListenPortShared, shared);
        }

        // Only the TCP socket of the core's own ports is checked; UDP is checked just for the
        // secondary port.
        foreach (var port in core.Ports)
        {
            if (!canListen(port, false))
            {
                return string.Format(ResUI.MsgAetherListenPortInUse, port);
            }
        }

        if (secondaryPort is { } secondary && !canListen(secondary, true))
        {
            return string.Format(ResUI.MsgAetherSecondaryPortInUse, secondary);
        }

        return null;
    }

    /// <summary>
    /// The core's first listen port among those it binds that is not a real port, or
    /// `null` when they all are.
    /// </summary>
    public static int? InvalidPort(AetherCore core)
    {
        // The main port is checked first even if no group binds it, since it may fall back to its
        // default.
        if (core.Port is < 1 or > ushort.MaxValue)
        {
            return core.Port;
        }

        return core.Ports.Where(port => port is < 1 or > ushort.MaxValue).Cast<int?>().FirstOrDefault();
    }

    /// <summary>
    /// Whether a local listener could bind the port on the IPv4 loopback address.
    /// </summary>
    /// <param name="port">
    /// The port to check.
    /// </param>
    /// <param name="udp">
    /// Whether to check the port's UDP socket as well.
    /// </param>
    public static bool CanListen(int port, bool udp)
    {
        if (port is < 1 or > ushort.MaxValue)
        {
            return false;
        }

        var endPoint = new IPEndPoint(IPAddress.Loopback, port);

        try
        {
            using (var tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Off Windows, a port left only in TIME_WAIT can still be bound with SO_REUSEADDR.
                if (!OperatingSystem.IsWindows())
                {
                    tcp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                }
                tcp.Bind(endPoint);
                // Listening as well as binding catches a port another listener already holds.
                tcp.Listen(1);
            }

            if (udp)
            {
                using var udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                udpSocket.Bind(endPoint);
            }

            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts the core Xray routed through, once it is known whether Xray came up.
    /// </summary>
    /// <remarks>
    /// When the command dials out through a loopback upstream, the core waits for that
    /// port first, and starts all the same if nothing answers.
    /// </remarks>
    public static async Task<AetherCoreLoadOutcome> AfterXrayAsync(
        AetherCoreLoadSteps steps, long generation)
    {
        if (steps.Core() is not { } core)
        {
            return AetherCoreLoadOutcome.NoCore;
        }

        if (!steps.XrayUp())
        {
            Logging.SaveLog(
                "CoreManager: Xray did not start, so the Aether core is not started");
            return AetherCoreLoadOutcome.XrayDown;
        }

        if (UpstreamPort(core) is { } upstream)
        {
            // Xray may stop during the wait, so it is checked again after.
            var up = await steps.WaitForPort(upstream);
            if (!steps.XrayUp())
            {
                Logging.SaveLog(
                    "CoreManager: Xray ended while the Aether core waited for it, so the Aether core is not started");
                return AetherCoreLoadOutcome.XrayDown;
            }

            if (!up)
            {
                Logging.SaveLog(
                    $"CoreManager: nothing listens on {upstream}, which the Aether core dials out through; it starts all the same");
            }
        }

        var problem = await steps.StartSession(core, generation);
        if (problem is not null)
        {
            await steps.Report(true, problem);
            // A failed start stops Xray too, so it is never left running without the core.
            await steps.StopCores();
            return AetherCoreLoadOutcome.AetherFailed;
        }

        return AetherCoreLoadOutcome.Started;
    }

    /// <summary>
    /// The loopback port the command's `--upstream` names, or `null` when there is none.
    /// </summary>
    /// <remarks>
    /// Only a loopback upstream counts.
    /// </remarks>
    public static int? UpstreamPort(AetherCore core)
    {
        var value = AetherArguments.ValueAfter(core.Arguments, "--upstream");
        if (value is null || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Port <= 0)
        {
            return null;
        }

        // Uri keeps brackets on an IPv6 host, which IPAddress.TryParse does not accept.
        var host = uri.Host.Trim('[', ']');
        if (!host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            && !(IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address)))
        {
            return null;
        }

        return uri.Port;
    }

    /// <summary>
    /// Why the Aether core cannot start, or `null` when it can.
    /// </summary>
    public static string? MissingCoreMessage()
    {
        if (AetherBinaries.IsCoreAvailable())
        {
            return null;
        }

        var core = CoreInfoManager.Instance.GetCoreInfo(ECoreType.aether);
        var exec = CoreInfoManager.Instance.GetCoreExecFile(core, out var detail);

        return exec.IsNullOrEmpty() && detail.IsNotEmpty() ? detail : ResUI.MsgAetherCoreCannotStart;
    }

    public static Task<bool> WaitForPortAsync(int port, TimeSpan timeout, CancellationToken ct = default) =>
        WaitForPortAsync(port, timeout, () => new TcpClient(), ct);

    /// <summary>
    /// Whether something starts listening on the loopback port before the timeout ends.
    /// </summary>
    /// <remarks>
    /// A connection that reaches itself is not a listener.
    /// </remarks>
    public static async Task<bool> WaitForPortAsync(
        int port, TimeSpan timeout, Func<TcpClient> newClient, CancellationToken ct = default)
    {
        var deadline = Stopwatch.StartNew();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var client = newClient();
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attempt.CancelAfter(AetherCoreManager.ProbeTimeout);
                await client.ConnectAsync("127.0.0.1", port, attempt.Token).ConfigureAwait(false);
                // Connecting to a free loopback port can join itself via TCP simultaneous open, so
                // that does not count as a listener.
                if (!IsSelfConnect(client.Client.LocalEndPoint, client.Client.RemoteEndPoint))
                {
                    return true;
                }

                Logging.SaveLog($"AetherCore: a connection to {port} was to itself; nothing listens there yet");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The attempt timed out; try again.
            }
            catch (SocketException)
            {
                // Nothing listens yet; try again.
            }

            // Stops before a sleep that would run past the timeout rather than overshooting it.
            if (deadline.Elapsed + PortPoll >= timeout)
            {
                return false;
            }

            await Task.Delay(PortPoll, ct).ConfigureAwait(false);
        }
    }

    public static Task<bool> WaitForPortAsync(int port) =>
        WaitForPortAsync(port, UpstreamWait, default(CancellationToken));

    /// <summary>
    /// Whether a connection's two ends are the same socket address.
    /// </summary>
    public static bool IsSelfConnect(EndPoint? local, EndPoint? remote) =>
        local is IPEndPoint localEndPoint
        && remote is IPEndPoint remoteEndPoint
        && localEndPoint.Port == remoteEndPoint.Port
        && Unmapped(localEndPoint.Address).Equals(Unmapped(remoteEndPoint.Address));

    private static IPAddress Unmapped(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>
    /// How long waiting for a port lasts by default.
    /// </summary>
    public static readonly TimeSpan UpstreamWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long a stopped core's ports may take to free before a start gives up.
    /// </summary>
    public static readonly TimeSpan PortReleaseWait = TimeSpan.FromSeconds(1);

    private static readonly TimeSpan PortPoll = TimeSpan.FromMilliseconds(100);
}
