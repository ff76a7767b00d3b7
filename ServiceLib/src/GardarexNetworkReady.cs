/*
 * Decides whether any network adapter offers a usable route, and can poll until one appears. Now
 * takes the live adapter list, reduces each adapter through Describe to an Adapter value, and
 * passes those values to HasRoute. HasRoute needs one adapter that is up, is neither loopback nor
 * tunnel, and has both a real gateway and a routable address. WaitAsync repeats a check, Now by
 * default, until it passes or a time limit runs out.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// Whether the machine's adapters hold a usable route.
/// </summary>
public static class GardarexNetworkReady
{
    /// <summary>
    /// True when any snapshot member is usable and a route exists.
    /// </summary>
    public static bool HasRoute(IEnumerable<GardarexNetworkReady.Adapter> adapters) =>
        adapters.Any(a =>
            a.Status == OperationalStatus.Up &&
            a.Type != NetworkInterfaceType.Loopback &&
            a.Type != NetworkInterfaceType.Tunnel &&
            a.HasGateway &&
            a.HasAddress);

    /// <summary>
    /// Whether the machine has a usable route right now.
    /// </summary>
    public static bool Now()
    {
        try
        {
            return HasRoute(NetworkInterface.GetAllNetworkInterfaces().Select(Describe));
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GardarexNetworkReady), ex);

            // An unanswerable question is waved through rather than turned
            // into an error the user could not act on.
            return true;
        }
    }

    private static GardarexNetworkReady.Adapter Describe(NetworkInterface adapter)
    {
        // An adapter that is not up is recorded without reading its IP properties. HasRoute
        // rejects it on status alone, so the two false flags only fill the record.
        if (adapter.OperationalStatus != OperationalStatus.Up)
        {
            return new GardarexNetworkReady.Adapter(adapter.OperationalStatus, adapter.NetworkInterfaceType, false, false);
        }

        var properties = adapter.GetIPProperties();
        var gateway = properties.GatewayAddresses.Any(g =>
            g.Address is { } ip && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any));
        var address = properties.UnicastAddresses.Any(u => u.Address.AddressFamily switch
        {
            AddressFamily.InterNetwork => u.Address.GetAddressBytes() is not { Length: >= 2 } b || b[0] != 169 || b[1] != 254,
            AddressFamily.InterNetworkV6 => !u.Address.IsIPv6LinkLocal && !IPAddress.IsLoopback(u.Address),
            _ => false
        });

        return new GardarexNetworkReady.Adapter(adapter.OperationalStatus, adapter.NetworkInterfaceType, gateway, address);
    }

    /// <summary>
    /// Waits for the route to return.
    /// The elapsed time is reported so the log says how long the
    /// tunnel waited.
    /// </summary>
    public static async Task<TimeSpan?> WaitAsync(
        TimeSpan limit,
        Func<bool>? ready = null,
        TimeSpan? poll = null,
        CancellationToken cancellationToken = default)
    {
        var check = ready ?? Now;
        var step = poll ?? TimeSpan.FromSeconds(1);
        var waited = Stopwatch.StartNew();

        // The check runs before any delay, so a route that is already present returns almost zero
        // elapsed time.
        while (!check())
        {
            // The limit is tested only after a failed check. With a 3 s limit and a 1 s poll,
            // checks run at about 0, 1, 2 and 3 s, and null follows the last one. A zero limit
            // gives a single check.
            if (waited.Elapsed >= limit)
            {
                return null;
            }

            // Cancellation surfaces as an exception from the delay rather than as a null result.
            await Task.Delay(step, cancellationToken);
        }

        return waited.Elapsed;
    }

    /// <param name="Status">Operational status.</param>
    /// <param name="Type">Interface kind.</param>
    /// <param name="HasGateway">Whether a real gateway is assigned.</param>
    /// <param name="HasAddress">Whether a routable address is assigned.</param>
    public readonly record struct Adapter(
        OperationalStatus Status,
        NetworkInterfaceType Type,
        bool HasGateway,
        bool HasAddress);
}
