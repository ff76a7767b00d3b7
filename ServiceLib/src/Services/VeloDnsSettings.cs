/*
 * Checks and assembles the DNS upstream list for Velo from a VeloDNSItem. Normalize checks the
 * bootstrap and server entries, throwing FormatException on bad input, and appends plain UDP
 * servers when none are given. Combine puts usable system-discovered addresses in front of that
 * list, and ForConfig feeds Combine from a Config, looking up system servers on the bound
 * interface. A test flag narrows the result to numeric upstreams, with the bootstrap first.
 * Initialize works on the stored config and rewrites a few fixed server lists to DefaultServers.
 */
using System.Linq;
using ServiceLib.Common;
using ServiceLib.Models.Configs;
using ServiceLib.Resx;

namespace ServiceLib.Services;

public static class VeloDnsSettings
{
    public const string DefaultUdpServers = "223.5.5.5, 119.29.29.29";
    public const string DefaultServers = "tcp://119.29.29.29, 223.5.5.5, 119.29.29.29";

    /// <summary>
    /// When IncludeSystemDNS is off, no lookup runs and Combine gets an empty list; a missing
    /// VeloDNSItem is treated as default settings.
    /// </summary>
    public static (string Upstreams, string Bootstrap) ForConfig(Config config, bool test = false)
    {
        var item = config.VeloDNSItem ?? new();
        IReadOnlyList<string> system = item.IncludeSystemDNS
            ? SystemDnsDiscovery.GetServers(config.CoreBasicItem.BindInterface)
            : Array.Empty<string>();
        return Combine(item, system, test);
    }

    public static (string Upstreams, string Bootstrap) Combine(VeloDNSItem item, IEnumerable<string> systemServers, bool test = false)
    {
        // Normalize runs without the test flag here, so manual keeps every checked entry, DoH
        // included, plus any UDP fallback it appended; bad settings throw before system servers
        // are used.
        var (manual, bootstrap) = Normalize(item);
        string[] system = item.IncludeSystemDNS
            ? systemServers.Where(s => System.Net.IPAddress.TryParse(s, out var ip) && SystemDnsDiscovery.IsUsableAddress(ip))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : Array.Empty<string>();
        string bootstrapItem = bootstrap;
        string[] manualItems = manual.Split(',', StringSplitOptions.TrimEntries);
        IEnumerable<string> values = test
            ? new[] { bootstrapItem }.Where(s => s.Length > 0).Concat(system).Concat(manualItems.Where(IsNumericUpstream))
            : system.Concat(manualItems);
        return (string.Join(", ", values.Distinct(StringComparer.OrdinalIgnoreCase)), bootstrap);
    }

    public static void Initialize(Config config)
    {
        config.VeloDNSItem ??= new();
        // Trimming around each comma and rejoining with ", " means spacing does not affect the
        // comparison below; a null Servers becomes empty, matches nothing and stays null.
        string explicitV2Defaults = string.Join(", ", (config.VeloDNSItem.Servers ?? string.Empty).Split(',', StringSplitOptions.TrimEntries));
        // Only these exact lists are replaced; any other value, including an edited copy of one,
        // is kept.
        if (explicitV2Defaults is $"https://223.5.5.5/dns-query, {DefaultServers}" or DefaultUdpServers
            or "https://dns.alidns.com/dns-query, 223.5.5.5" or "https://dns.alidns.com/dns-query, 223.5.5.5, 119.29.29.29")
        {
            config.VeloDNSItem.Servers = DefaultServers;
        }
    }

    public static (string Upstreams, string Bootstrap) Normalize(VeloDNSItem item, bool test = false)
    {
        string bootstrap = item?.BootstrapDNS?.Trim() ?? string.Empty;
        if (bootstrap.Length > 0 && !IsIpServer(bootstrap))
        {
            throw new FormatException(ResUI.MsgVeloBootstrapInvalid);
        }
        string manual = item?.Servers?.Trim().NullIfEmpty() ?? DefaultServers;

        string[] values = manual.Split(',', StringSplitOptions.TrimEntries);
        if (values.Length == 0 || values.Any(s => !IsNumericUpstream(s) && !IsDoh(s)) || values.Count(IsDoh) > 1)
        {
            throw new FormatException(ResUI.MsgVeloDnsInvalid);
        }
        if (!values.Any(IsUdpUpstream))
        {
            string fallback = bootstrap.Length > 0 ? bootstrap : DefaultUdpServers;
            values = [.. values, .. fallback.Split(',', StringSplitOptions.TrimEntries)];
        }
        // Test output is the bootstrap followed by the numeric entries, deduplicated
        // case-insensitively; normal output keeps the entries in their order, duplicates included.
        IEnumerable<string> numeric = new[] { bootstrap }.Where(s => s.Length > 0).Concat(values.Where(IsNumericUpstream)).Distinct(StringComparer.OrdinalIgnoreCase);
        return (string.Join(", ", test ? numeric : values), bootstrap);
    }

    /// <summary>
    /// Accepts a bare address or address:port with a port from 1 to 65535, and rejects any text
    /// that contains a line break, NUL, '#', ';' or a double quote.
    /// </summary>
    private static bool IsIpServer(string value)
    {
        if (value.IndexOfAny(['\r', '\n', '\0', '#', ';', '"']) >= 0) return false;
        if (System.Net.IPAddress.TryParse(value, out var ip)) return Usable(ip);
        if (System.Net.IPEndPoint.TryParse(value, out var endpoint) && endpoint.Port is > 0 and <= 65535)
        {
            return Usable(endpoint.Address);
        }
        return false;
    }

    private static bool IsUdpUpstream(string value)
        => IsIpServer(value) || (value.StartsWith("udp://", StringComparison.Ordinal) && IsIpServer(value[6..]));

    private static bool IsNumericUpstream(string value)
        => IsUdpUpstream(value) || (value.StartsWith("tcp://", StringComparison.Ordinal) && IsIpServer(value[6..]));

    private static bool Usable(System.Net.IPAddress ip)
    {
        if (ip.Equals(System.Net.IPAddress.Any) || ip.Equals(System.Net.IPAddress.IPv6Any) || ip.Equals(System.Net.IPAddress.Broadcast) || ip.IsIPv6Multicast) return false;
        return ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ip.GetAddressBytes()[0] is < 224 or > 239;
    }

    /// <summary>
    /// Requires an absolute https URL with a host and no user info, and none of the characters that
    /// IsIpServer rejects.
    /// </summary>
    private static bool IsDoh(string value)
        => value.IndexOfAny(['\r', '\n', '\0', '#', ';', '"']) < 0
            && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == "https"
            && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo);
}
