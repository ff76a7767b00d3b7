/*
 * Finds the DNS servers of the interface that carries outbound traffic, leaving out the client's
 * own virtual adapters. GetServers snapshots each up, non-loopback adapter and passes the list,
 * with Windows default-route indices, to SelectServers. SelectServers filters eligible adapters,
 * picks one by an explicit binding or by route order, and returns its usable DNS addresses as
 * strings. The ranges in IsVeloAddress are excluded both from adapter eligibility and from the
 * returned servers.
 */
using ServiceLib.Common;

namespace ServiceLib.Services;

public sealed record DnsInterfaceSnapshot(
    string Name,
    int Index,
    bool HasGateway,
    bool IsTunnel,
    IReadOnlyList<IPAddress> Addresses,
    IReadOnlyList<IPAddress> DnsAddresses);

public static class SystemDnsDiscovery
{
    public static IReadOnlyList<string> GetServers(string binding = null)
    {
        List<DnsInterfaceSnapshot> adapters = [];
        IReadOnlyList<int> routes;
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                try
                {
                    var ipv4 = adapter.GetIPProperties();
                    var addresses = ipv4.UnicastAddresses.Select(static a => a.Address).ToArray();
                    if (addresses.Length == 0)
                    {
                        continue;
                    }

                    // A positive index is needed to match routes or a numeric binding; the IPv4
                    // index is tried first, then the IPv6 one, and adapters with neither are
                    // dropped.
                    var index = adapter.Supports(NetworkInterfaceComponent.IPv4)
                        ? ipv4.GetIPv4Properties()?.Index ?? 0
                        : 0;
                    if (index <= 0 && adapter.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        index = ipv4.GetIPv6Properties()?.Index ?? 0;
                    }

                    if (index <= 0)
                    {
                        continue;
                    }

                    adapters.Add(new DnsInterfaceSnapshot(
                        adapter.Name,
                        index,
                        ipv4.GatewayAddresses.Count > 0,
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel,
                        addresses,
                        ipv4.DnsAddresses.ToArray()));
                }
                catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
                {
                    // Skip interfaces whose properties cannot be queried.
                }
            }
        }
        catch (NetworkInformationException ex)
        {
            // A failure while listing adapters is only logged, and selection still runs on
            // whatever snapshots were collected, possibly none.
            Logging.SaveLog("Reading egress DNS", ex);
        }

        // Off Windows the route list is empty, so selection falls back to the first eligible
        // adapter with a gateway.
        routes = OperatingSystem.IsWindows() ? WindowsDefaultRoutes.Interfaces() : Array.Empty<int>();

        return SelectServers(adapters, routes, binding);
    }

    public static IReadOnlyList<string> SelectServers(
        IEnumerable<DnsInterfaceSnapshot> adapters,
        IReadOnlyList<int> defaultRoutes,
        string binding = null)
    {
        // Tunnels, adapters carrying a Velo address and the "ralraRia-TUN" adapter are excluded so
        // the client's own virtual adapters never supply DNS. When two snapshots share an index,
        // only the first is kept.
        List<DnsInterfaceSnapshot> eligible = adapters
            .Where(a => a.Index > 0 && !a.IsTunnel &&
                        a.Addresses.Any(IsUsableAddress) &&
                        !a.Addresses.Any(IsVeloAddress) &&
                        !string.Equals(a.Name, "ralraRia-TUN", StringComparison.OrdinalIgnoreCase))
            .DistinctBy(static a => a.Index)
            .ToList();

        binding = binding?.Trim();
        DnsInterfaceSnapshot selected;
        // The binding is trimmed, so " 12 " matches Index 12; a name also matches, ignoring case.
        // Null, blank or exactly "auto" selects automatically, and a binding that matches nothing
        // gives an empty result with no fallback.
        if (!string.IsNullOrEmpty(binding) && binding != "auto")
        {
            selected = eligible.FirstOrDefault(a =>
                string.Equals(a.Name, binding, StringComparison.OrdinalIgnoreCase) ||
                a.Index.ToString() == binding);
        }
        else
        {
            // The first route index, in the order given, that names an eligible adapter wins;
            // routes [7, 3] with only index 3 eligible select 3.
            selected = defaultRoutes
                           .Select(index => eligible.FirstOrDefault(a => a.Index == index))
                           .FirstOrDefault(static a => a != null)
                       ?? eligible.FirstOrDefault(static a => a.HasGateway);
        }

        // No selection yields an empty array; otherwise duplicate addresses are removed by their
        // text.
        return selected?.DnsAddresses
            .Where(IsUsableAddress)
            .Select(static a => a.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? [];
    }

    public static bool IsUsableAddress(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip) ||
            ip.Equals(IPAddress.Any) ||
            ip.Equals(IPAddress.IPv6Any) ||
            ip.Equals(IPAddress.Broadcast) ||
            ip.IsIPv6Multicast ||
            ip.IsIPv6LinkLocal ||
            IsVeloAddress(ip))
        {
            return false;
        }

        var bytes = ip.GetAddressBytes();
        return ip.AddressFamily switch
        {
            AddressFamily.InterNetwork => bytes[0] is > 0 and < 224,
            _ => ip.ScopeId == 0 && (bytes[0] != 0xfe || bytes[1] != 0xc0)
        };
    }

    private static bool IsVeloAddress(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        // && binds tighter than ||: IPv4 matches 172.19.0.x, 198.18.x.x or 198.19.x.x; IPv6 needs
        // first byte fd, second 19 and the next six zero.
        return ip.AddressFamily == AddressFamily.InterNetwork
            ? bytes[0] == 172 && bytes[1] == 19 && bytes[2] == 0 ||
              bytes[0] == 198 && bytes[1] is 18 or 19
            : bytes[0] == 0xfd && bytes[1] == 0x19 && bytes.Skip(2).Take(6).All(static b => b == 0);
    }
}
