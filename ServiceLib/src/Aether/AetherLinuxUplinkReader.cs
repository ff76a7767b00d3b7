namespace ServiceLib.Aether;

/// <summary>
/// The IPv4 and the IPv6 default route of Linux, from the kernel routing tables.
/// </summary>
public sealed class AetherLinuxUplinkReader : IAetherUplinkReader
{
    public IEnumerable<IReadOnlyList<AetherUplinkRoute>> DefaultRoutes()
    {
        // A missing or unreadable IPv4 table throws, and Find logs it and answers none.
        yield return AetherUplink.ParseLinuxIPv4Routes(File.ReadAllText("/proc/net/route"));
        // A kernel without IPv6 has no such file, and the IPv6 tier is then empty.
        yield return File.Exists("/proc/net/ipv6_route")
            ? AetherUplink.ParseLinuxIPv6Routes(File.ReadAllText("/proc/net/ipv6_route"))
            : [];
    }
}
