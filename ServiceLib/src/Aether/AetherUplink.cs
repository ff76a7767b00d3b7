using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ServiceLib.Common;

namespace ServiceLib.Aether;

/// <summary>
/// Finds the network interface all the outbounds are pinned to.
///
/// The default routes form tiers, one per address family, tried in order. The
/// first tier that holds a usable interface that is not a tun decides, because
/// metrics of different families cannot be compared with each other.
/// </summary>
public static class AetherUplink
{
    /// <summary>Names a tun inbound takes.</summary>
    public static readonly IReadOnlyList<string> TunNames =
    [
        "xray_tun",
        "singbox_tun",
        "wintunsingbox_tun",
    ];

    /// <summary>
    /// Whether a network is one of the tun adapters.
    ///
    /// Under macOS a utun interface also counts, or only the given tun interface
    /// when one is known.
    /// </summary>
    public static bool IsTun(string name, bool isMacOS, string? tunInterface = null)
    {
        // Names match the tun list in any case, but the utun prefix and a given tun interface are
        // compared by exact case.
        return TunNames.Contains(name, StringComparer.OrdinalIgnoreCase)
               || (isMacOS
                   && name.StartsWith("utun", StringComparison.Ordinal)
                   && (tunInterface.IsNullOrEmpty()
                       || name.Equals(tunInterface, StringComparison.Ordinal)));
    }

    /// <summary>
    /// The interface name that a tun inbound in the configuration declares, or
    /// none when no inbound declares one.
    /// </summary>
    public static string? TunInterfaceOf(string? content)
    {
        // Content that is empty, that does not parse, or that has no inbounds array answers none,
        // not an error.
        if (content.IsNullOrEmpty()
            || JsonUtils.ParseJson(content) is not JsonObject root
            || root["inbounds"] is not JsonArray inbounds)
        {
            return null;
        }

        foreach (var inbound in inbounds.OfType<JsonObject>())
        {
            // An inbound is a tun either by "protocol" with the name under settings, or by "type"
            // with the name in interface_name; values that are not JSON strings count as absent.
            var tun = StringOf(inbound["protocol"]) == "tun"
                ? StringOf((inbound["settings"] as JsonObject)?["name"])
                : StringOf(inbound["type"]) == "tun"
                    ? StringOf(inbound["interface_name"])
                    : null;
            // An inbound that declares a tun without a name is passed over, so a later named tun
            // inbound can still answer.
            if (!tun.IsNullOrEmpty())
            {
                return tun;
            }
        }

        return null;
    }

    /// <summary>
    /// The network of the best tier that has one in it.
    ///
    /// Within a tier the usable route with the lowest metric that is not a tun
    /// is used. Across tiers the order is the order of the tiers, since metrics
    /// of different families and numbering spaces are not comparable numbers.
    /// </summary>
    public static string? Select(IEnumerable<IReadOnlyList<AetherUplinkRoute>> tiers, Func<string, bool> isTun)
    {
        foreach (var tier in tiers)
        {
            AetherUplinkRoute? best = null;

            foreach (var route in tier)
            {
                // A down route, a route without an interface and a tun are skipped before the
                // metrics are compared, so a tun with a lower metric never wins.
                if (!route.Up || route.Interface.IsNullOrEmpty() || isTun(route.Interface))
                {
                    continue;
                }

                // On equal metrics the route seen first is kept, because only a strictly lower
                // metric replaces it.
                if (best is null || route.Metric < best.Metric)
                {
                    best = route;
                }
            }

            // A tier with no usable route falls through to the next tier; a usable route in an
            // earlier tier wins whatever the metrics in later tiers are.
            if (best is not null)
            {
                return best.Interface;
            }
        }

        return null;
    }

    /// <summary>
    /// The network all the outbounds are pinned to, or none.
    ///
    /// The system routing table is only ever read, it is not modified, and a
    /// failure to read it is logged and answered with none.
    /// </summary>
    public static string? Find(string? tunInterface = null)
    {
        IAetherUplinkReader? reader = Utils.IsWindows()
            ? new AetherWindowsUplinkReader()
            : Utils.IsLinux()
                ? new AetherLinuxUplinkReader()
                : Utils.IsMacOS() ? new AetherMacUplinkReader() : null;
        // Platforms other than Windows, Linux and macOS have no reader and answer none.
        return reader is null ? null : Find(reader, Utils.IsMacOS(), tunInterface);
    }

    public static string? Find(IAetherUplinkReader reader, bool isMacOS, string? tunInterface = null)
    {
        try
        {
            return Select(reader.DefaultRoutes(),
                name => IsTun(name, isMacOS, tunInterface));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("AetherCore: the default routes of the system could not be read", ex);
            return null;
        }
    }

    /// <summary>
    /// The rows of Windows, separated into the two address families, IPv4
    /// first. The metric of a route is its own metric plus the metric of its
    /// interface.
    /// </summary>
    public static IEnumerable<IReadOnlyList<AetherUplinkRoute>> WindowsTiers(IEnumerable<AetherWindowsRouteRow> rows)
    {
        // The rows are materialised once, because the sequence is walked once per family and may
        // be lazy.
        var all = rows.ToList();

        // False comes first, so the IPv4 tier is yielded before the IPv6 tier.
        foreach (var ipv6 in new[] { false, true })
        {
            // The sum is done in long, so two large uint metrics cannot wrap; for example
            // 4294967295 plus 10 gives 4294967305.
            yield return all
                .Where(row => row.IPv6 == ipv6)
                .Select(row => new AetherUplinkRoute(
                    row.Interface,
                    (long)row.RouteMetric + row.InterfaceMetric,
                    row.Up))
                .ToList();
        }
    }

    public static List<AetherUplinkRoute> ParseLinuxIPv4Routes(string procNetRoute)
    {
        var routes = new List<AetherUplinkRoute>();

        foreach (var fields in LinesOf(procNetRoute))
        {
            // Iface Destination Gateway Flags RefCnt Use Metric Mask ...
            if (fields.Length < 8
                || !TryHex(fields[1], out var destination)
                || !TryHex(fields[3], out var flags)
                || !long.TryParse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture, out var metric)
                || !TryHex(fields[7], out var mask)
                || destination != 0
                || mask != 0
                || IsNoDevice(fields[0]))
            {
                continue;
            }

            routes.Add(new AetherUplinkRoute(fields[0], metric, IsUsable(flags)));
        }

        return routes;
    }

    public static List<AetherUplinkRoute> ParseLinuxIPv6Routes(string procNetIpv6Route)
    {
        var routes = new List<AetherUplinkRoute>();

        foreach (var fields in LinesOf(procNetIpv6Route))
        {
            // dest dest-prefix src src-prefix next-hop metric refcnt use flags device
            if (fields.Length < 10 || fields[0].Length != 32 || fields[0].Any(digit => digit != '0'))
            {
                continue;
            }

            if (!TryHex(fields[1], out var prefixLength)
                || prefixLength != 0
                || !TryHex(fields[5], out var metric)
                || !TryHex(fields[8], out var flags)
                || IsNoDevice(fields[9]))
            {
                continue;
            }

            routes.Add(new AetherUplinkRoute(fields[9], metric, IsUsable(flags)));
        }

        return routes;
    }

    /// <summary>
    /// The release is digits separated by dots, optionally carrying a patch
    /// level and a vendor suffix, so only the first two components are read and
    /// anything that is not that shape is taken as one that can bind.
    /// </summary>
    public static Version? ParseKernelRelease(string? release)
    {
        if (release is null)
        {
            return null;
        }

        var match = KernelReleaseVersion.Match(release);
        // Only the leading major.minor is read, so "5.15.0-91-generic" gives 5.15; a release that
        // does not start that way gives none.
        return match.Success
               && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major)
               && int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            ? new Version(major, minor)
            : null;
    }

    public static bool KernelBindsToInterface(string? release)
    {
        var version = ParseKernelRelease(release);
        // An unreadable release is taken as one that can bind, so only a release known to be older
        // than 5.7 answers no.
        return version is null || version >= UnprivilegedBindKernel;
    }

    /// <summary>
    /// Whether this system lets an unprivileged socket bind to an interface.
    ///
    /// The capability is a feature of the running kernel, so the answer is read
    /// from the kernel once per process and then reused. Systems other than
    /// Linux always answer yes.
    /// </summary>
    public static bool SystemBindsToInterface()
    {
        return _systemBindsToInterface.Value;
    }

    public static string? ParseScutilPrimaryInterface(string? output)
    {
        if (output is null)
        {
            return null;
        }

        var match = ScutilPrimaryInterface.Match(output);
        return match.Success ? match.Groups[1].Value : null;
    }

    public static string? ParseRouteGetInterface(string? output)
    {
        if (output is null)
        {
            return null;
        }

        var match = RouteInterface.Match(output);
        return match.Success ? match.Groups[1].Value : null;
    }

    private static IEnumerable<string[]> LinesOf(string text)
    {
        // Splitting on whitespace with empty entries removed makes columns of any width line up,
        // and a trailing carriage return or blank line gives no fields.
        return (text ?? string.Empty)
            .Split('\n')
            .Select(line => line.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
    }

    private static bool TryHex(string text, out long value)
    {
        // AllowHexSpecifier takes no "0x" prefix; digits beyond the range of long fail the parse,
        // and the line is then skipped.
        return long.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
    }

    private static bool IsUsable(long flags)
    {
        // A route counts as usable only when it is up and is not a reject route.
        return (flags & RtfUp) != 0 && (flags & RtfReject) == 0;
    }

    private static bool IsNoDevice(string device)
    {
        return device is "*" or "lo";
    }

    internal static string? StringOf(JsonNode? node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    // flags of a Linux route, from linux/route.h.
    private const long RtfUp = 0x0001;
    private const long RtfReject = 0x0200;

    /// <summary>The first kernel that lets an unprivileged socket bind to an interface.</summary>
    public static readonly Version UnprivilegedBindKernel = new(5, 7);

    private static readonly Regex KernelReleaseVersion = new(
        @"^\s*(\d+)\.(\d+)",
        RegexOptions.CultureInvariant);

    private static readonly Lazy<bool> _systemBindsToInterface = new(() =>
    {
        if (!OperatingSystem.IsLinux())
        {
            return true;
        }

        try
        {
            // A kernel release that can be read but not parsed also answers yes, through
            // KernelBindsToInterface.
            return KernelBindsToInterface(File.ReadAllText("/proc/sys/kernel/osrelease"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logging.SaveLog("AetherCore: the release of the kernel could not be read", ex);
            // A failure to read the release is logged and answered with yes, as on an unparsable
            // release.
            return true;
        }
    });

    private static readonly Regex ScutilPrimaryInterface = new(
        @"^\s*PrimaryInterface\s*:\s*(\S+)\s*$",
        RegexOptions.Multiline);

    /// <summary>
    /// The pattern is anchored per line with Multiline, so only a line that holds exactly
    /// "interface: name" matches.
    /// </summary>
    private static readonly Regex RouteInterface = new(
        @"^\s*interface\s*:\s*(\S+)\s*$",
        RegexOptions.Multiline);
}
