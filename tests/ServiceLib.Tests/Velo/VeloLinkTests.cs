using System.Text.Json.Nodes;
using ServiceLib.Handler.Fmt;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.Tests.Velo;

/// <summary>masque:// and mierus:// share links, and the mieru client config.</summary>
public class VeloLinkTests
{
    [Fact]
    public void MasqueAndMieruLinksRoundTrip()
    {
        var masque = FmtHandler.ResolveConfig("masque://p%40ss@[2001:db8::1]:8443?user=alice&sni=s.test&mode=ip&network=h3&path=%2Fm&ports=9000-9100&insecure=1#office", out var msg)!;
        Assert.Equal("", msg);
        Assert.Equal((EConfigType.Masque, "2001:db8::1", 8443, "alice", "p@ss", "office", "h3", true),
            (masque.ConfigType, masque.Address, masque.Port, masque.Username, masque.Password, masque.Remarks, masque.Alpn, masque.GetAllowInsecure()));
        var extra = masque.GetProtocolExtra();
        Assert.Equal(("ip", "/m", true, "9000-9100"), (extra.MasqueMode, extra.MasquePath, extra.MasqueUdp, extra.Ports));
        var again = FmtHandler.ResolveConfig(FmtHandler.GetShareUri(masque)!, out _)!;
        Assert.Equal(JsonUtils.Serialize(masque), JsonUtils.Serialize(again));
        // Only ip and flow modes over h2 or h3 exist.
        Assert.Null(FmtHandler.ResolveConfig("masque://pw@h.test:443?network=http/1.1", out _));
        Assert.Null(FmtHandler.ResolveConfig("masque://pw@h.test:443?mode=tcp", out _));

        var mieru = FmtHandler.ResolveConfig("mierus://bob:pa%3Ass@m.test?port=8964&profile=p1&protocol=TCP&traffic-pattern=CCoQAQ%3D%3D", out _)!;
        Assert.Equal((EConfigType.Mieru, ECoreType.velocore, "m.test", 8964, "bob", "pa:ss", "p1"),
            (mieru.ConfigType, mieru.CoreType, mieru.Address, mieru.Port, mieru.Username, mieru.Password, mieru.Remarks));
        Assert.Equal("CCoQAQ==", mieru.GetProtocolExtra().MieruTrafficPattern);
        Assert.Equal(JsonUtils.Serialize(mieru), JsonUtils.Serialize(FmtHandler.ResolveConfig(FmtHandler.GetShareUri(mieru)!, out _)));
        // The port travels in the query; an authority port or a missing password is refused.
        Assert.Null(FmtHandler.ResolveConfig("mierus://bob:pw@m.test:8964?port=8964", out _));
        Assert.Null(FmtHandler.ResolveConfig("mierus://bob@m.test?port=8964", out _));
    }

    [Fact]
    public async Task MieruClientConfigIsWrittenThroughTheCoreConfigHandler()
    {
        var config = VeloKit.NewConfig();
        config.CoreBasicItem.Loglevel = "debug";
        var node = FmtHandler.ResolveConfig("mierus://bob:pw@[::1]?port=8964&protocol=TCP&traffic-pattern=CCoQAQ%3D%3D", out _)!;
        var file = Path.Combine(Path.GetTempPath(), $"mieru-{Guid.NewGuid():N}.json");
        var context = VeloKit.Context(config, node) with { RunCoreType = ECoreType.mieru, LocalSocksPort = 20808 };
        var result = await CoreConfigHandler.GenerateClientConfig(context, file);
        Assert.True(result.Success, result.Msg);
        var json = JsonNode.Parse(await File.ReadAllTextAsync(file))!;
        File.Delete(file);
        var profile = json["profiles"]![0]!;
        Assert.Equal("ralraRia", json["activeProfile"]!.GetValue<string>());
        Assert.Equal(("bob", "pw"), (profile["user"]!["name"]!.GetValue<string>(), profile["user"]!["password"]!.GetValue<string>()));
        Assert.Equal("::1", profile["servers"]![0]!["ipAddress"]!.GetValue<string>());
        Assert.Equal(8964, profile["servers"]![0]!["portBindings"]![0]!["port"]!.GetValue<int>());
        Assert.Equal("{\"seed\":42,\"unlockAll\":true}", profile["trafficPattern"]!.ToJsonString());
        Assert.Equal((20808, "DEBUG"), (json["socks5Port"]!.GetValue<int>(), json["loggingLevel"]!.GetValue<string>()));

        var service = new CoreConfigMieruService(config);
        node.SetProtocolExtra(new() { MieruTrafficPattern = "////" });
        Assert.False(service.GenerateClientConfig(context with { Node = node }).Success);
        var items = new List<ServerTestItem> { new() { Profile = FmtHandler.ResolveConfig("mierus://bob:pw@m.test?port=8964", out _) } };
        Assert.True(service.GenerateSpeedtestConfig(items).Success);
        Assert.True(items[0].AllowTest);
        Assert.True(items[0].Port > 0);
        items.Add(new() { Profile = items[0].Profile });
        Assert.False(service.GenerateSpeedtestConfig(items).Success);
        Assert.All(items, i => Assert.False(i.AllowTest));
    }
}
