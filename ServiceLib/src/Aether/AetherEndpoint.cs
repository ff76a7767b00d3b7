/*
 * Parses and normalizes host and port text into an endpoint. Hosts must be IP literals: IPv4 is
 * rendered as plain dotted decimal, and IPv6 as lowercase hex with the longest zero run
 * compressed. Any other host gives null. Parse splits the text at its last colon and passes both
 * parts to Of. Of trims them, strips IPv6 brackets, canonicalizes the address and checks the port.
 * ToString adds the brackets back, so its output parses again.
 */
namespace ServiceLib.Aether;

/// <summary>An <c>address:port</c> pair, with the address in the canonical form the Aether engine expects.</summary>
public sealed record AetherEndpoint(string Host, int Port)
{
    /// <summary>
    /// Only IPv6 hosts contain colons, for example "[::1]:443".
    /// </summary>
    public override string ToString() =>
        Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";

    public static AetherEndpoint? Of(string? host, string? port)
    {
        var address = host is null ? null : CanonicalAddress(RemoveSurrounding(KotlinText.Trim(host), "[", "]"));
        var number = port is null ? null : Decimal(KotlinText.Trim(port));

        // Ports 0 and above 65535 give null. For example, "0" and "70000" both parse as numbers
        // but are rejected here.
        return address is not null && number is >= 1 and <= 65535
            ? new AetherEndpoint(address, number.Value)
            : null;
    }

    public static AetherEndpoint? Parse(string? value)
    {
        var text = KotlinText.TrimOrNull(value) ?? string.Empty;
        // Splitting at the last colon keeps the colons of an IPv6 host inside the host part. No
        // colon, or a colon at the start, gives null.
        var color = text.LastIndexOf(':');
        if (color <= 0)
        {
            return null;
        }

        var host = text[..color];
        // An IPv6 host without brackets, such as "::1:80", is rejected because its port is
        // ambiguous.
        if (host.Contains(':') && (!host.StartsWith('[') || !host.EndsWith(']')))
        {
            return null;
        }

        return Of(host, text[(color + 1)..]);
    }

    private static string RemoveSurrounding(string text, string prefix, string suffix) =>
        text.Length >= prefix.Length + suffix.Length &&
        text.StartsWith(prefix, StringComparison.Ordinal) &&
        text.EndsWith(suffix, StringComparison.Ordinal)
            ? text[prefix.Length..^suffix.Length]
            : text;

    private static string? CanonicalAddress(string address)
    {
        if (address.Contains(':'))
        {
            var groups = Ipv6Groups(address);
            return groups is null ? null : FormatIpv6(groups);
        }

        var octets = Ipv4Octets(address);
        return octets is null ? null : string.Join(".", octets);
    }

    private static int? Decimal(string text)
    {
        // Allowing at most five digits keeps the value at or below 99999, so the int cannot
        // overflow.
        if (text.Length is 0 or > 5)
        {
            return null;
        }

        var value = 0;
        foreach (var character in text)
        {
            var digit = AetherDigits.DigitOf(character);
            if (digit < 0)
            {
                return null;
            }
            value = value * 10 + digit;
        }

        return value;
    }

    private static List<int>? Ipv4Octets(string address)
    {
        var parts = address.Split('.');
        if (parts.Length != 4)
        {
            return null;
        }

        var octets = new List<int>(4);
        foreach (var part in parts)
        {
            // Leading zeros are rejected, so "01" fails while "0" passes.
            if (part.Length is < 1 or > 3 || (part.Length > 1 && AetherDigits.DigitOf(part[0]) == 0))
            {
                return null;
            }

            if (Decimal(part) is not { } number || number > 255)
            {
                return null;
            }
            octets.Add(number);
        }

        return octets;
    }

    private static List<int>? Ipv6Groups(string address)
    {
        // A second "::" produces three halves, so "1::2::3" is rejected.
        var halves = address.Split("::");
        if (halves.Length > 2)
        {
            return null;
        }

        var elided = halves.Length == 2;

        // Without "::" the head is the whole address, so it may end in a dotted quad. With "::"
        // only the tail may end in one.
        if (HexGroups(halves[0], !elided) is not { } head)
        {
            return null;
        }

        var tail = elided ? HexGroups(halves[1], true) : [];
        if (tail is null)
        {
            return null;
        }

        // For "fe80::1" the head is [fe80] and the tail is [1], which gives 6 zero groups. With
        // "::" at least one group must be elided. Without it there must be exactly 8 groups.
        var zeros = 8 - head.Count - tail.Count;
        if (elided ? zeros < 1 : zeros != 0)
        {
            return null;
        }

        var groups = new List<int>(8);
        groups.AddRange(head);
        groups.AddRange(Enumerable.Repeat(0, zeros));
        groups.AddRange(tail);
        return groups;
    }

    private static List<int>? HexGroups(string section, bool allowIpv4)
    {
        var groups = new List<int>();
        // An empty half comes from a leading or trailing "::", for example the head of "::1".
        if (section.Length == 0)
        {
            return groups;
        }

        var parts = section.Split(':');
        for (var index = 0; index < parts.Length; index++)
        {
            var part = parts[index];

            if (allowIpv4 && index == parts.Length - 1 && part.Contains('.'))
            {
                if (Ipv4Octets(part) is not { } octets)
                {
                    return null;
                }
                groups.Add((octets[0] << 8) | octets[1]);
                groups.Add((octets[2] << 8) | octets[3]);
                continue;
            }

            if (part.Length is < 1 or > 4)
            {
                return null;
            }

            var group = 0;
            foreach (var character in part)
            {
                var digit = AetherDigits.HexDigitOf(character);
                if (digit < 0)
                {
                    return null;
                }
                group = group * 16 + digit;
            }
            groups.Add(group);
        }

        return groups;
    }

    private static string FormatIpv6(List<int> groups)
    {
        var longestStart = -1;
        // Starting the run at 1 means only runs of two or more zeros are compressed. Because the
        // comparison is strict, the first of two equal runs wins.
        var longestRun = 1;

        for (var start = 0; start < groups.Count; start++)
        {
            var end = start;
            while (end < groups.Count && groups[end] == 0)
            {
                end++;
            }

            if (end - start > longestRun)
            {
                longestStart = start;
                longestRun = end - start;
            }
        }

        var parts = groups.Select(group => group.ToString("x")).ToList();
        if (longestStart < 0)
        {
            return string.Join(":", parts);
        }

        var head = string.Join(":", parts.Take(longestStart));
        var tail = string.Join(":", parts.Skip(longestStart + longestRun));
        // [2001,db8,0,0,0,0,0,1] becomes "2001:db8::1". All zeros gives "::", since the head and
        // tail are both empty.
        return $"{head}::{tail}";
    }
}
