using System.Net;
using System.Net.Sockets;
using ServiceLib.Models.Entities;

namespace ServiceLib.Aether;

/// <summary>
/// Aether binds seven consecutive localhost ports off one base port. Every
/// question about holding them is answered here once.
/// </summary>
public static class AetherPorts
{
    /// <summary>
    /// The default 10819 lies inside the FirstListenPort..LastListenPort range, so the fallback
    /// below always yields a port that passes the range check.
    /// </summary>
    public const int DefaultListenPort = 10819;

    /// <summary>The secondary listener sits off the primary by this offset.</summary>
    public const int SecondaryOffset = 3;

    /// <summary>The inclusive listen-port range a TOML field may carry: above the privileged ports.</summary>
    public const int FirstListenPort = 1024;
    /// <summary>
    /// 65532 + SecondaryOffset = 65535, so the secondary listener of the highest allowed port is
    /// still a valid TCP port.
    /// </summary>
    public const int LastListenPort = 65532;

    /// <summary>Aether binds seven consecutive ports off the base.</summary>
    public const int LocalPortCount = 7;

    /// <summary>The listen port a profile asks for, or the default when its field is not a usable number.</summary>
    public static int ListenPortOf(string? text)
        => ListenPortOf(AetherDigits.ToIntOrNull(text?.Trim()));

    /// <summary>The same fallback for a field the user may have left unparsable (<c>0</c> or out of range means "unset").</summary>
    public static int ListenPortOf(int? port)
        => port is >= FirstListenPort and <= LastListenPort ? port.Value : DefaultListenPort;

    /// <summary>The secondary listener's port: off the primary by <see cref="SecondaryOffset"/>.</summary>
    public static int SecondarySocksPortOf(int listenPort) => checked(listenPort + SecondaryOffset);

    /// <summary>The ports the core binds off <paramref name="localPort"/>.</summary>
    public static IEnumerable<int> LocalPortsOf(int localPort)
        => Enumerable.Range(localPort, LocalPortCount);

    /// <summary>Why <paramref name="text"/> is not a usable SOCKS listen port, or <c>null</c> when it is one (see <see cref="AetherListenPortProblem"/>). <paramref name="localPorts"/> are the ports already held by other local listeners.</summary>
    public static AetherListenPortProblem? ListenPortProblem(
        string text,
        IEnumerable<int> localPorts)
    {
        var port = AetherDigits.ToIntOrNull(text.Trim());
        // "not" binds tighter than "or", so this reads as below 1024 or above 65532. A null from
        // an unparsable field fails both tests and also lands here.
        if (port is not >= FirstListenPort or not <= LastListenPort)
        {
            return AetherListenPortProblem.NotAPort;
        }

        // The set makes each of the four lookups constant time and absorbs duplicate entries in
        // localPorts.
        var reserved = localPorts.ToHashSet();
        // Offsets 0..3 cover the primary through the secondary listener. A base of 10819 clashes
        // with any held port from 10819 to 10822.
        for (var offset = 0; offset <= SecondaryOffset; offset++)
        {
            if (reserved.Contains(port.Value + offset))
            {
                return AetherListenPortProblem.LocalProxy;
            }
        }

        return null;
    }

    /// <summary>True when <paramref name="port"/> lies within <see cref="SecondaryOffset"/> ports from <paramref name="listenPort"/> upward.</summary>
    public static bool IsReserved(int port, int listenPort)
    {
        // The difference is taken in long so that extreme int inputs cannot overflow into a false
        // match.
        var offset = (long)port - listenPort;
        return offset >= 0 && offset <= SecondaryOffset;
    }

    /// <summary><paramref name="port"/> itself, or a free loopback port outside the block when <paramref name="port"/> is reserved.</summary>
    public static int Unreserved(int port, int listenPort)
    {
        if (!IsReserved(port, listenPort))
        {
            return port;
        }

        // Up to 16 fresh ephemeral ports are tried. If all fall inside the block, the reserved
        // port itself is returned unchanged, so callers can still get a clashing port back.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            var alternative = PickLoopbackPort();
            if (alternative > 0 && !IsReserved(alternative, listenPort))
            {
                return alternative;
            }
        }

        return port;
    }

    /// <summary>A free ephemeral loopback port. Binding to learn it races in theory.</summary>
    public static int PickLoopbackPort()
    {
        // Port 0 makes the OS choose a free ephemeral port. The listener is stopped at once, so
        // the port is free again, and therefore not held, by the time a caller binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();

        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>The reverse Tor setting's loopback scan port: a free port picked at spawn, outside the reserved block. 0 for any other setting.</summary>
    public static int ScanPort(ServiceLib.Models.Entities.ProfileItem profile, int listenPort, Func<int>? pick = null)
    {
        // Every setting other than the reverse Tor one gets 0, meaning no scan port.
        if (AetherTor.FromString(profile.GetProtocolExtra().AetherTor) != AetherTor.Reverse)
        {
            return 0;
        }

        // The pick delegate is injectable so a caller can substitute its own source of ports; by
        // default it is PickLoopbackPort.
        pick ??= PickLoopbackPort;
        var picked = 0;
        for (var attempt = 0; attempt < 16; attempt++)
        {
            picked = pick();
            // Both the picked port and the port after it must be clear of the block. The "< 65535"
            // bound keeps picked + 1 a valid port.
            if (picked is > 0 and < 65535
                && !IsReserved(picked, listenPort)
                && !IsReserved(picked + 1, listenPort))
            {
                return picked;
            }
        }

        // After 16 rejected tries, the last pick is returned even though it failed the checks,
        // which may be 0 or a reserved port.
        return picked;
    }
}
