using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ServiceLib.Common;

namespace ServiceLib.Aether;

/// <summary>
/// One row of a route that is a default route, with the metric from both tables.
/// </summary>
public sealed record AetherWindowsRouteRow(
    string Interface,
    bool Up,
    bool IPv6,
    uint RouteMetric,
    uint InterfaceMetric);

/// <summary>
/// The IPv4 and the IPv6 default routes of Windows.
///
/// The routes are read from the routing table of the system. The interface of
/// each route is matched to a NetworkInformation interface by the index of the
/// route's family, and the metric of the interface is read in the route's own
/// family. A row is skipped when either answer is unavailable.
/// </summary>
public sealed class AetherWindowsUplinkReader : IAetherUplinkReader
{
    // AF_UNSPEC walks both families, AF_INET and AF_INET6 from winsock2.h.
    private const ushort AfUnspec = 0;
    private const ushort AfInet = 2;
    private const ushort AfInet6 = 23;

    public IEnumerable<IReadOnlyList<AetherUplinkRoute>> DefaultRoutes()
    {
        if (!OperatingSystem.IsWindows())
        {
            // On any other platform no tiers are yielded, so Select answers none.
            return Array.Empty<IReadOnlyList<AetherUplinkRoute>>();
        }

        return AetherUplink.WindowsTiers(ReadDefaultRows());
    }

    [SupportedOSPlatform("windows")]
    private static List<AetherWindowsRouteRow> ReadDefaultRows()
    {
        var byIndex = InterfacesByIndex();
        var rows = new List<AetherWindowsRouteRow>();

        // AF_UNSPEC returns the IPv4 and the IPv6 routes in one table, told apart later by the
        // family of each prefix.
        var status = GetIpForwardTable2(AfUnspec, out var table);
        if (status != 0)
        {
            Logging.SaveLog($"AetherCore: the routing table of the system could not be read (GetIpForwardTable2 {status})");
            // On a failed call no table was handed out, so returning here skips FreeMibTable.
            return rows;
        }

        try
        {
            var count = Marshal.ReadInt32(table);
            // The records start at the offset of Table, not right after the count, because padding
            // may sit between the two.
            var offset = (long)Marshal.OffsetOf<MibIpForwardTable2>("Table");
            var size = Marshal.SizeOf<MibIpForwardRow2>();
            // Metrics are cached per interface and family, so an interface with several default
            // routes is asked about once; an unavailable answer is cached as null too.
            var metrics = new Dictionary<(ulong Luid, ushort Family), uint?>();

            for (var i = 0; i < count; i++)
            {
                var row = Marshal.PtrToStructure<MibIpForwardRow2>(table + (nint)(offset + (long)i * size));
                var family = row.DestinationPrefix.Prefix.Family;

                // Only routes with a prefix length of zero are default routes; other families are
                // skipped.
                if (row.DestinationPrefix.PrefixLength != 0 || (family is not AfInet and not AfInet6))
                {
                    continue;
                }

                var ipv6 = family == AfInet6;
                // A route whose interface NetworkInformation does not list under the index of the
                // route's family is skipped.
                if (!byIndex.TryGetValue((ipv6, row.InterfaceIndex), out var interfaceInfo))
                {
                    continue;
                }

                // The metric of the interface is read in the family of the
                // route, since the same field may hold a different answer for
                // the other family of the interface.
                if (!metrics.TryGetValue((row.InterfaceLuid, family), out var interfaceMetric))
                {
                    interfaceMetric = InterfaceMetric(row.InterfaceLuid, family);
                    metrics[(row.InterfaceLuid, family)] = interfaceMetric;
                }
                if (interfaceMetric is not { } metric)
                {
                    continue;
                }

                rows.Add(new AetherWindowsRouteRow(
                    interfaceInfo.Name,
                    interfaceInfo.OperationalStatus == OperationalStatus.Up,
                    ipv6,
                    row.Metric,
                    metric));
            }
        }
        finally
        {
            // The table is freed even when reading a row throws, since the memory is owned by the
            // API and not by the garbage collector.
            FreeMibTable(table);
        }

        return rows;
    }

    /// <summary>
    /// The network devices by the index each family addresses them with.
    ///
    /// NetworkInformation reports one index per family, and the routing table
    /// pairs an interface only with the index of the family of the route, so both
    /// families have to be matched against their own index.
    /// </summary>
    private static Dictionary<(bool IPv6, uint Index), NetworkInterface> InterfacesByIndex()
    {
        var result = new Dictionary<(bool, uint), NetworkInterface>();

        foreach (var current in NetworkInterface.GetAllNetworkInterfaces())
        {
            IPInterfaceProperties properties;
            try
            {
                properties = current.GetIPProperties();
            }
            catch (NetworkInformationException)
            {
                // An interface whose properties cannot be read is left out, not failing the whole
                // lookup.
                continue;
            }

            if (IndexOf(() => properties.GetIPv4Properties()?.Index) is { } v4)
            {
                // TryAdd keeps the first interface seen for an index, so a duplicate index does
                // not throw.
                result.TryAdd((false, v4), current);
            }

            if (IndexOf(() => properties.GetIPv6Properties()?.Index) is { } v6)
            {
                result.TryAdd((true, v6), current);
            }
        }

        return result;
    }

    private static uint? IndexOf(Func<int?> index)
    {
        try
        {
            // Negative indexes give none; the checked cast cannot fail once the value is at least
            // zero.
            return index() is >= 0 and var value ? checked((uint)value) : null;
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>The metric the interface uses in the family a route belongs to.</summary>
    [SupportedOSPlatform("windows")]
    private static uint? InterfaceMetric(ulong luid, ushort family)
    {
        var key = new MibIpInterfaceRow();
        // The entry is initialised before the family and LUID are set, because the lookup reads
        // only those keys from a row in its default state.
        InitializeIpInterfaceEntry(ref key);
        key.Family = family;
        key.InterfaceLuid = luid;

        // A nonzero result means the interface has no entry in that family, and the route is then
        // skipped.
        return GetIpInterfaceEntry(ref key) == 0 ? key.Metric : null;
    }

    /// <summary>
    /// GetIpForwardTable2 returns MIB_IPFORWARD_TABLE2 followed by the records,
    /// so the count may be followed by padding before the first record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MibIpForwardTable2
    {
        public uint NumEntries;
        public MibIpForwardRow2 Table;
    }

    /// <summary>Fills a row with the defaults before it is read.</summary>
    [DllImport("iphlpapi.dll", SetLastError = false, ExactSpelling = true)]
    private static extern void InitializeIpInterfaceEntry(ref MibIpInterfaceRow row);

    [DllImport("iphlpapi.dll", SetLastError = false, ExactSpelling = true)]
    private static extern uint GetIpInterfaceEntry(ref MibIpInterfaceRow row);

    [DllImport("iphlpapi.dll", SetLastError = false, ExactSpelling = true)]
    // ReSharper disable once InconsistentNaming
    private static extern uint GetIpForwardTable2(ushort family, out nint table);

    [DllImport("iphlpapi.dll", SetLastError = false, ExactSpelling = true)]
    // ReSharper disable once InconsistentNaming
    private static extern void FreeMibTable(nint memory);

    /// <summary>MIB_IPFORWARD_ROW2 from netioapi.h, laid out as the API declares it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MibIpForwardRow2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public IpAddressPrefix DestinationPrefix;
        public SockaddrInet NextHop;
        public byte SitePrefixLength;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public uint Metric;
        public int Protocol;
        public byte Loopback;
        public byte AutoconfigureAddress;
        public byte Publish;
        public byte Immortal;
        public uint Age;
        public int Origin;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IpAddressPrefix
    {
        public SockaddrInet Prefix;
        public byte PrefixLength;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SockaddrInet
    {
        public ushort Family;
        public ushort Port;
        public uint FlowInfo;
        public uint Address0;
        public uint Address1;
        public uint Address2;
        public uint Address3;
        public uint ScopeId;
    }

    /// <summary>MIB_IPINTERFACE_ROW from netioapi.h, laid out as the API declares it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MibIpInterfaceRow
    {
        public ushort Family;
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public uint MaxReassemblySize;
        public ulong InterfaceIdentifier;
        public uint MinRouterAdvertisementInterval;
        public uint MaxRouterAdvertisementInterval;
        public byte AdvertisingEnabled;
        public byte ForwardingEnabled;
        public byte WeakHostSend;
        public byte WeakHostReceive;
        public byte UseAutomaticMetric;
        public byte UseNeighborUnreachabilityDetection;
        public byte ManagedAddressConfigurationSupported;
        public byte OtherStatefulConfigurationSupported;
        public byte AdvertiseDefaultRoute;
        public int RouterDiscoveryBehavior;
        public uint DadTransmits;
        public uint BaseReachableTime;
        public uint RetransmitTime;
        public uint PathMtuDiscoveryTimeout;
        public int LinkLocalAddressBehavior;
        public uint LinkLocalAddressTimeout;
        public ZoneIndices ZoneIndices;
        public uint SitePrefixLength;
        public uint Metric;
        public uint NlMtu;
        public byte Connected;
        public byte SupportsWakeUpPatterns;
        public byte SupportsNeighborDiscovery;
        public byte SupportsRouterDiscovery;
        public uint ReachableTime;
        public byte TransmitOffload;
        public byte ReceiveOffload;
        public byte DisableDefaultRoutes;
    }

    /// <summary>
    /// The explicit size makes the struct span sixteen zone indices, so the fields after it keep
    /// their offsets even though only the first is named.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16 * sizeof(uint))]
    public struct ZoneIndices
    {
        public uint First;
    }
}
