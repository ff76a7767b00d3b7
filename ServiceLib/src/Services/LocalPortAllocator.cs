/*
 * Picks the base of a run of consecutive local listener ports. A run qualifies only when no port
 * in it is excluded and CanBind binds every port for both TCP and UDP. Initialize pins the
 * preference and sets LocalPort through Choose. Choose walks forward from the preference, then
 * tries OS-assigned ports, then keeps the preference. EnsureAvailable reruns Choose when the
 * active listeners cannot bind or when forced.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using dbg = System.Diagnostics.Debug;
using ServiceLib.Common;
using ServiceLib.Models.Configs;

namespace ServiceLib.Services;

public static class LocalPortAllocator
{
    private const int PortCount = 7;
    public const int MaxBasePort = 65_414;
    public const int DefaultPort = 30_808;

    // The built-in listener previously inherited xray's port 10808. Replace that
    // historical neighbor without touching an explicitly customized port.
    private const int LegacyDefaultPort = 10_808;
    /// <summary>
    /// Choose tries preferred, preferred+10, and so on up to preferred+200, which is 21 bases in
    /// all, and stops at the first base above MaxBasePort.
    /// </summary>
    private const int FallbackStep = 10;
    private const int FallbackSteps = 20;

    /// <summary>
    /// The probe sockets are disposed on return, so a true result only says the port was free for
    /// both protocols at that moment.
    /// </summary>
    public static bool CanBind(int port)
    {
        if (port is < 1 or > 65535)
        {
            return false;
        }

        try
        {
            using Socket tcp = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            tcp.ExclusiveAddressUse = true;
            tcp.Bind(new IPEndPoint(IPAddress.Any, port));
            tcp.Listen(1);
            using Socket udp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.ExclusiveAddressUse = true;
            udp.Bind(new IPEndPoint(IPAddress.Any, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public static int FindAvailable(
        int preferred = 0,
        int count = PortCount,
        IEnumerable<int>? excluded = null)
    {
        return TryFindAvailable(preferred, count, excluded)
               ?? throw new IOException("无法分配可用的本地代理端口，请检查系统网络或防火墙设置。");
    }

    /// <summary>
    /// Tries the preferred base if it lies in 1024..49151, then 30813, 30823, and so on up to
    /// 33363, skipping any run that would reach 49152. For example, preferred 49150 with count 3 is
    /// skipped. If nothing fits, FindAvailable searches with the same exclusions and may return a
    /// higher base.
    /// </summary>
    public static int FindControllerAvailable(int preferred, int count, IEnumerable<int>? excluded = null)
    {
        HashSet<int> reserved = excluded?.ToHashSet() ?? [];
        int startPort = preferred is >= 1024 and < 49_152 ? preferred : 30_813;
        foreach (int candidate in new[] { startPort }.Concat(
                     Enumerable.Range(0, 256).Select(i => 30_813 + i * 10)).Distinct())
        {
            if (candidate + count > 49_152)
            {
                continue;
            }

            if (Enumerable.Range(candidate, count)
                .All(port => !reserved.Contains(port) && CanBind(port)))
            {
                return candidate;
            }
        }

        return FindAvailable(preferred, count, reserved);
    }

    /// <summary>
    /// Tries preferred first, then up to 128 ports the OS assigns for a loopback bind to port 0. It
    /// accepts the first port whose run passes IsRunAvailable and returns null when all fail.
    /// </summary>
    private static int? TryFindAvailable(
        int preferred,
        int count,
        IEnumerable<int>? excluded)
    {
        HashSet<int> reserved = excluded?.ToHashSet() ?? [];
        bool IsRunAvailable(int candidate)
        {
            return candidate is >= 1024 and <= MaxBasePort &&
                   Enumerable.Range(candidate, count)
                       .All(port => !reserved.Contains(port) && CanBind(port));
        }

        if (IsRunAvailable(preferred))
        {
            return preferred;
        }

        for (var i = 0; i < 128; i++)
        {
            using Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var port = ((IPEndPoint)socket.LocalEndPoint!).Port;
            socket.Close();
            if (port != preferred && IsRunAvailable(port))
            {
                return port;
            }
        }

        return null;
    }

    /// <summary>
    /// An explicit PreferredLocalPort wins. Otherwise auto mode, a non-positive port or the legacy
    /// 10808 map to DefaultPort, and any other LocalPort is kept. For example, 10808 gives 30808,
    /// 2000 gives 2000, and 80 fails the range check and gives 30808.
    /// </summary>
    public static int Preferred(InItem inbound)
    {
        var preferred = inbound.PreferredLocalPort ??
                        (inbound.AutoLocalPort == true || inbound.LocalPort <= 0 ||
                         inbound.LocalPort == LegacyDefaultPort
                            ? DefaultPort
                            : inbound.LocalPort);
        return preferred is >= 1024 and <= MaxBasePort ? preferred : DefaultPort;
    }

    private static int Choose(Config config, int? avoid = null)
    {
        var preferred = Preferred(config.Inbound.First());
        // When avoid is set, its whole seven-port run is excluded, so a forced choice moves off
        // the current block.
        HashSet<int> excluded = avoid is { } value
            ? Enumerable.Range(value, PortCount).ToHashSet()
            : [];

        // Prefer a readable forward run that fits entirely below the system cap.
        for (var step = 0; step <= FallbackSteps; step++)
        {
            var candidate = preferred + (step * FallbackStep);
            if (candidate > MaxBasePort)
            {
                break;
            }

            try
            {
                // CanBind catches only SocketException; any other probe error is logged and the
                // next step is tried.
                if (TryFindAvailableExact(candidate, excluded))
                {
                    return candidate;
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Local port probe", ex);
            }
        }

        try
        {
            // Passing 0 as preferred fails the range check, so only OS-assigned ports are tried.
            var found = TryFindAvailable(0, PortCount, excluded);
            if (found is { } port)
            {
                return port;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Local port probe", ex);
        }

        Logging.SaveLog($"No free local port block found; keeping {preferred}.");
        return preferred;
    }

    private static bool TryFindAvailableExact(int candidate, HashSet<int> excluded)
    {
        return candidate is >= 1024 and <= MaxBasePort &&
               Enumerable.Range(candidate, PortCount)
                   .All(port => !excluded.Contains(port) && CanBind(port));
    }

    /// <summary>
    /// PreferredLocalPort is set before Choose runs, so Choose, through Preferred, starts from that
    /// pinned value instead of reinterpreting LocalPort.
    /// </summary>
    public static void Initialize(Config config)
    {
        var inbound = config.Inbound.First();
        inbound.PreferredLocalPort = Preferred(inbound);
        inbound.AutoLocalPort = null;
        inbound.LocalPort = Choose(config);
    }

    public static bool ListenersAvailable(Config config)
    {
        var inbound = config.Inbound.First();
        // Only ports actually in use are checked: the base, base+1 when the second port is
        // enabled, and base+2 when LAN access uses its own port.
        return inbound.LocalPort is >= 1 and <= MaxBasePort &&
               CanBind(inbound.LocalPort) &&
               (!inbound.SecondLocalPortEnabled || CanBind(inbound.LocalPort + 1)) &&
               (!inbound.AllowLANConn || !inbound.NewPort4LAN || CanBind(inbound.LocalPort + 2));
    }

    /// <summary>
    /// Ensures Velo can bind its local listeners before it generates its profile.
    /// </summary>
    public static bool EnsureAvailable(Config config, bool force = false)
    {
        var inbound = config.Inbound.First();
        if (!force && ListenersAvailable(config))
        {
            return false;
        }

        var original = inbound.LocalPort;
        // A forced call excludes the current run, yet it can still return false when every search
        // fails and Choose falls back to a preference equal to the old port.
        inbound.LocalPort = Choose(config, force ? original : null);
        return inbound.LocalPort != original;
    }
}
