namespace ServiceLib.Tests.Base;

public class LinuxRootRunTests
{
    [Fact]
    public void ConfigPolicyAllowsLoopbackListenersAndRefusesTheRest()
    {
        const string loopback = """{"inbounds":[{"type":"mixed","listen":"127.0.0.1","listen_port":10808}],"outbounds":[{"type":"direct"}]}""";
        Assert.True(RootConfigPolicy.Check(loopback, "sing-box", "/opt/app/bin", out var reason), reason);

        var open = loopback.Replace("127.0.0.1", "0.0.0.0");
        Assert.False(RootConfigPolicy.Check(open, "sing-box", "/opt/app/bin", out reason));
        Assert.Equal("inbound not on loopback", reason);

        Assert.False(RootConfigPolicy.Check(loopback, RootConfigPolicy.KindOf("/tmp/clash") ?? "", "/opt/app/bin", out reason));
        Assert.Equal("unknown core", reason);
    }

    [Fact]
    public void CoreGuardWalksEveryFolderUpToRoot()
    {
        var stats = new Dictionary<string, (long, int)>
        {
            ["/opt/app/bin/xray"] = (0, Convert.ToInt32("755", 8)),
            ["/opt/app/bin"] = (0, Convert.ToInt32("755", 8)),
            ["/opt/app"] = (0, Convert.ToInt32("775", 8)),
            ["/opt"] = (0, Convert.ToInt32("755", 8)),
            ["/"] = (0, Convert.ToInt32("755", 8)),
        };
        RootCoreGuard.StatFunc stat = p => stats.TryGetValue(p, out var m) ? m : null;

        Assert.False(RootCoreGuard.IsRootOwnedChain("/opt/app/bin/xray", stat, out var reason));
        Assert.StartsWith("/opt/app: writable by group or others", reason);

        stats["/opt/app"] = (0, Convert.ToInt32("755", 8));
        Assert.True(RootCoreGuard.IsRootOwnedChain("/opt/app/bin/xray", stat, out _));
        Assert.False(RootCoreGuard.IsRootOwnedChain("/opt/app/../bin/xray", stat, out _));
    }

    [Fact]
    public void NetAdminFallsBackToTheCapsMarker()
    {
        var file = Path.Combine(Path.GetTempPath(), $"core-{Guid.NewGuid():N}");
        File.WriteAllText(file, "");
        try
        {
            Assert.False(LinuxCaps.HasNetAdmin(file));
            File.WriteAllText(file + ".caps", "");
            Assert.True(LinuxCaps.HasNetAdmin(file));
        }
        finally
        {
            File.Delete(file);
            File.Delete(file + ".caps");
        }
    }
}
