/*
 * Checks and normalizes single routing destinations and sorts them into kinds. Domain and Ip both
 * trim and lowercase the input, then return the form a rule stores, or null with a message. The
 * private Network parser sits under Ip, IsPrivate and TooBroadToBlock, so they agree on what
 * counts as an address or network. IsGeo, IsPrivate, TooBroadToBlock and AffectsDns expect entries
 * already in this normalized form.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ServiceLib;

/// Destinations as a pack writes them and a switch receives them: a DNS name the destination is
/// reached by, an IP address or a network, or the name of a shared list.
public static class GardarexRouteEntries
{
    /// How many characters one destination may take.
    public const int MaxEntryLength = 200;

    /// One DNS name, by its own kind: domain: for it and everything under it, full: for that
    /// name alone, keyword: for any name containing the word, geosite: for a shared list.
    public static string? Domain(string entry, out string problem)
    {
        problem = string.Empty;
        // Null becomes empty and fails the length check, which applies after trimming.
        var text = entry?.Trim().ToLowerInvariant() ?? string.Empty;
        if (text.Length is 0 or > MaxEntryLength)
        {
            problem = $"\"{entry}\": empty or longer than {MaxEntryLength} characters";
            return null;
        }

        var colon = text.IndexOf(':');
        // An entry with no colon is a plain domain. "Example.COM." becomes kind domain with value
        // "example.com." and comes back as "domain:example.com".
        var kind = colon < 0 ? "domain" : text[..colon];
        var value = colon < 0 ? text : text[(colon + 1)..];
        switch (kind)
        {
            case "geosite" when GeoTag.IsMatch(value):
                return text;
            case "domain" or "full" when IsDomainName(value):
                return kind + ":" + value.TrimEnd('.');
            // A keyword needs at least three letters, digits, hyphens or dots, so "keyword:ab"
            // falls to the next case.
            case "keyword" when value.Length >= 3 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.'):
                return text;
            // Known kinds whose value failed its guard land here. Any other prefix goes to
            // default.
            case "geosite" or "domain" or "full" or "keyword":
                problem = $"\"{entry}\": not a valid {kind} entry";
                return null;
            default:
                problem = $"\"{entry}\": {kind}: is not a kind Gardarex takes (domain:, full:, keyword:, geosite:)";
                return null;
        }
    }

    /// One address or network, or a shared list of them.
    public static string? Ip(string entry, out string problem)
    {
        problem = string.Empty;
        var text = entry?.Trim().ToLowerInvariant() ?? string.Empty;
        if (text.StartsWith("geoip:", StringComparison.Ordinal))
        {
            // A "geoip:" entry with a bad tag falls through to the shared error rather than being
            // tried as an address.
            if (GeoTag.IsMatch(text[6..]))
                return text;
        }
        else if (Network(text) is var (ip, prefix))
        {
            return prefix is null ? ip.ToString() : ip + "/" + prefix;
        }

        problem = $"\"{entry}\": not an IP address, a network or geoip:";
        return null;
    }

    /// Whether an entry names a shared list rather than an address of its own.
    public static bool IsGeo(string entry) => entry.StartsWith("geosite:", StringComparison.Ordinal) || entry.StartsWith("geoip:", StringComparison.Ordinal);

    /// Whether an entry names this device and the network next to it.
    public static bool IsPrivate(string entry)
    {
        if (entry is "geosite:private" or "geoip:private")
            return true;
        if (Network(entry) is not var (ip, prefix))
            return false;

        if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal)
            return true;

        byte[]? bytes = ip.GetAddressBytes();
        if (bytes is
        {
            Length: >= 1,
        } && (bytes[0] is 10 || (bytes.Length >= 2 && ((bytes[0] is 169 && bytes[1] is 254) || (bytes[0] is 192 && bytes[1] is 168) || (bytes[0] is 172 && bytes[1] is >= 16 and <= 31)))))
        {
            return true;
        }

        // a network wider than /8 takes in the local ranges too; an IPv6 one only when it holds
        // ::1, fc00::/7 or fe80::/10
        if (prefix is not { } p || p >= 8)
            return false;
        var top = ip.GetAddressBytes()[0] >> (8 - p);
        return ip.AddressFamily is AddressFamily.InterNetwork || top == 0 || top == 0xfc >> (8 - p) || top == 0xfe >> (8 - p);
    }

    /// Whether an entry names a DNS resolver or a name with "dns" in it.
    public static bool AffectsDns(string entry)
    {
        var name = entry.Contains(':') && !entry.Contains("::") && !IPAddress.TryParse(entry, out _)
            ? entry[(entry.IndexOf(':') + 1)..]
            : entry;
        var host = name.Split('/')[0];

        return DnsResolvers.Contains(host) || name.Contains("dns", StringComparison.Ordinal) || name == "dns.google" || name == "one.one.one.one";
    }

    /// What a block would also cut off, or null when it is narrow enough for a provider to give out.
    public static string? TooBroadToBlock(string entry)
    {
        // The checks run in order and the first reason wins. Among shared lists only geoip: is
        // refused outright, while "geosite:private" is caught by the private check at the end.
        if (entry.StartsWith("geoip:", StringComparison.Ordinal))
            return "a whole geoip: list";
        if (entry.StartsWith("domain:", StringComparison.Ordinal) && !entry[7..].Contains('.'))
            return "a whole domain zone";
        // "keyword:shop" has 4 characters after its prefix and is refused, while "keyword:shops"
        // passes.
        if (entry.StartsWith("keyword:", StringComparison.Ordinal) && entry.Length - 8 < 5)
            return "a keyword shorter than 5 characters";

        if ((!entry.Contains(':') || entry.Contains("::") || IPAddress.TryParse(entry.Split('/')[0], out _)) && Network(entry) is var (ip, prefix) && prefix is { } p && p < (ip.AddressFamily is AddressFamily.InterNetworkV6 ? 32 : 16))
            return $"a network wider than /{(ip.AddressFamily is AddressFamily.InterNetworkV6 ? 32 : 16)}";

        return IsPrivate(entry) ? "the local network" : null;
    }

    private static (System.Net.IPAddress Ip, int? Prefix)? Network(string text)
    {
        var parts = text.Split('/');
        // More than one slash, text that does not parse, a non-IP address family, or a scoped
        // address with % all give null.
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6) || parts[0].Contains('%'))
            return null;
        // IPAddress.TryParse accepts short IPv4 forms such as "10.1", so exactly three dots are
        // required.
        if (ip.AddressFamily is AddressFamily.InterNetwork && parts[0].Count(c => c == '.') is not 3)
            return null;
        if (parts.Length is 1)
            return (ip, null);

        var bits = ip.AddressFamily is AddressFamily.InterNetworkV6 ? 128 : 32;
        return int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) && prefix <= bits ? (ip, prefix) : null;
    }

    private static bool IsDomainName(string value)
    {
        // Trailing dots are ignored, and the remaining name is capped at 253 characters.
        value = value.TrimEnd('.');
        if (value.Length is 0 or > 253)
            return false;
        return value.Split('.').All(label => Label.IsMatch(label));
    }

    /// <summary>
    /// Each label is 1 to 63 letters, digits or hyphens, and does not start or end with a hyphen.
    /// </summary>
    private static readonly Regex Label = new("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A tag may start with "!" and then takes 1 to 64 characters, beginning with a letter or
    /// digit.
    /// </summary>
    private static readonly Regex GeoTag = new("^!?[a-z0-9][a-z0-9!@._-]{0,63}$", RegexOptions.CultureInvariant);

    // addresses of well-known public DNS resolvers
    private static readonly HashSet<string> DnsResolvers =
    [
        "1.1.1.1", "1.0.0.1", "8.8.8.8", "8.8.4.4", "9.9.9.9", "149.112.112.112", "208.67.222.222", "208.67.220.220",
        "77.88.8.8", "77.88.8.1", "94.140.14.14", "94.140.15.15", "2606:4700:4700::1111", "2606:4700:4700::1001",
        "2001:4860:4860::8888", "2001:4860:4860::8844",
    ];
}
