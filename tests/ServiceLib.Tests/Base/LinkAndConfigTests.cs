using System.Text.Json.Nodes;
using ServiceLib.Handler.Builder;
using ServiceLib.Handler.Fmt;
using ServiceLib.Resx;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.Tests.Base;

[Collection(SharedStateCollection.Name)]
public class LinkAndConfigTests
{
    private static Config Config => AppManager.Instance.Config;
    private const string Uuid = "b831381d-6324-4d53-ad4f-8cda48b30811";

    [Theory]
    [InlineData("vmess://eyJ2IjoiMiIsInBzIjoidm0gd3MiLCJhZGQiOiJleGFtcGxlLmNvbSIsInBvcnQiOiI0NDMiLCJpZCI6ImI4MzEzODFkLTYzMjQtNGQ1My1hZDRmLThjZGE0OGIzMDgxMSIsImFpZCI6IjAiLCJzY3kiOiJhdXRvIiwibmV0Ijoid3MiLCJ0eXBlIjoibm9uZSIsImhvc3QiOiJjZG4uZXhhbXBsZS5jb20iLCJwYXRoIjoiL3dzIiwidGxzIjoidGxzIiwic25pIjoiZXhhbXBsZS5jb20ifQ==", EConfigType.VMess, 443, Uuid, "vm ws")]
    [InlineData("vless://" + Uuid + "@example.com:443?encryption=none&flow=xtls-rprx-vision&security=reality&sni=www.example.org&fp=chrome&pbk=PUBKEY123&sid=ab12&type=tcp#vless%20reality", EConfigType.VLESS, 443, Uuid, "vless reality")]
    [InlineData("trojan://p%40ss@example.com:443?security=tls&sni=example.com&type=grpc&serviceName=svc#tr", EConfigType.Trojan, 443, "p@ss", "tr")]
    [InlineData("ss://YWVzLTI1Ni1nY206cGFzcw@example.com:8388#ss%20node", EConfigType.Shadowsocks, 8388, "pass", "ss node")]
    [InlineData("ss://Y2hhY2hhMjAtaWV0Zi1wb2x5MTMwNTpwd0BleGFtcGxlLmNvbTo4Mzg4#legacy", EConfigType.Shadowsocks, 8388, "pw", "legacy")]
    [InlineData("socks://dXNlcjpwYXNz@example.com:1080#socks", EConfigType.SOCKS, 1080, "pass", "socks")]
    [InlineData("http://user:pass@example.com:8080#http", EConfigType.HTTP, 8080, "pass", "http")]
    [InlineData("hysteria2://pw@example.com:443?sni=example.com&insecure=1&obfs=salamander&obfs-password=ob#hy2", EConfigType.Hysteria2, 443, "pw", "hy2")]
    [InlineData("tuic://" + Uuid + ":pw@example.com:443?congestion_control=bbr&alpn=h3&sni=example.com#tuic", EConfigType.TUIC, 443, "pw", "tuic")]
    [InlineData("wireguard://PRIVKEY%3D@example.com:51820?publickey=PUBKEY%3D&address=172.16.0.2%2F32&reserved=1,2,3&mtu=1280#wg", EConfigType.WireGuard, 51820, "PRIVKEY=", "wg")]
    [InlineData("anytls://pw@example.com:443?sni=example.com#anytls", EConfigType.Anytls, 443, "pw", "anytls")]
    [InlineData("naive+https://user:pass@example.com:443#naive", EConfigType.Naive, 443, "pass", "naive")]
    public void ShareLinkReadsAndWritesBackTheSameProfile(string link, EConfigType type, int port, string secret, string remarks)
    {
        var item = FmtHandler.ResolveConfig(link, out var msg);
        Assert.NotNull(item);
        Assert.Equal("", msg);
        Assert.Equal((type, "example.com", port, secret, remarks), (item.ConfigType, item.Address, item.Port, item.Password, item.Remarks));

        var again = FmtHandler.ResolveConfig(FmtHandler.GetShareUri(item)!, out _);
        Assert.Equal(JsonUtils.Serialize(item), JsonUtils.Serialize(again));
    }

    [Theory]
    [InlineData("trojan://pw@example.com#no-port")]
    [InlineData("ss://bm90LWJhc2U2NA@example.com:8388#no-method")]
    [InlineData("unknown://pw@example.com:1#x")]
    public void MalformedLinksGiveNoProfile(string link)
    {
        Assert.Null(FmtHandler.ResolveConfig(link, out var msg));
        Assert.Equal(ResUI.ConfigurationFormatIncorrect, msg);
    }

    [Fact]
    public async Task SingboxConfigHandsEveryProxyOutboundToTheHook()
    {
        var subId = Guid.NewGuid().ToString();
        var children = new List<ProfileItem>();
        foreach (var name in new[] { "hook-a", "hook-b" })
        {
            var child = new ProfileItem { ConfigType = EConfigType.Shadowsocks, Address = "example.com", Port = 8388, Password = "pw", Remarks = name, Subid = subId };
            child.SetProtocolExtra(new ProtocolExtraItem { SsMethod = "aes-128-gcm" });
            await ConfigHandler.AddServer(Config, child);
            children.Add(child);
        }
        var group = new ProfileItem { ConfigType = EConfigType.PolicyGroup, CoreType = ECoreType.sing_box, Remarks = "hook-group", Subid = subId };
        group.SetProtocolExtra(new ProtocolExtraItem { ChildItems = string.Join(",", children.Select(t => t.IndexId)) });

        var previous = RenveTraHookRegistry.AugmentSingboxConfig;
        var seen = new List<(string, string)>();
        RenveTraHookRegistry.AugmentSingboxConfig = (item, outbound, config) =>
        {
            seen.Add((item.Remarks, outbound.tag));
            config.outbounds.Add(new Outbound4Sbox { type = "shadowtls", tag = outbound.tag + "-shim" });
            outbound.detour = outbound.tag + "-shim";
        };
        RetResult result;
        try
        {
            var (context, validator) = await CoreConfigContextBuilder.Build(Config, group, false, false);
            Assert.True(validator.Success);
            result = await CoreConfigHandler.GenerateClientConfig(context!, null);
        }
        finally
        {
            RenveTraHookRegistry.AugmentSingboxConfig = previous;
            await ConfigHandler.RemoveServersViaSubid(subId, false);
        }

        Assert.True(result.Success, result.Msg);
        Assert.Equal([("hook-a", "proxy-1"), ("hook-b", "proxy-2")], seen);
        var outbounds = JsonNode.Parse(result.Data!.ToString()!)!["outbounds"]!.AsArray();
        Assert.Equal("proxy-1-shim", outbounds.Single(t => (string?)t!["tag"] == "proxy-1")!["detour"]!.ToString());
        Assert.Contains(outbounds, t => (string?)t!["tag"] == "proxy-2-shim");
        Assert.Equal(["proxy-1", "proxy-2"], outbounds.Single(t => (string?)t!["tag"] == "proxy")!["outbounds"]!.AsArray().Select(t => t!.ToString()));
    }

    [Fact]
    public void XrayRoutingDropsGeoEntriesTheCoreCannotLoadAndPreSocksCoreListensAlone()
    {
        var node = new ProfileItem { ConfigType = EConfigType.SOCKS, Address = "127.0.0.1", Port = 1080, Remarks = "routing" };
        List<RulesItem> rules =
        [
            new() { OutboundTag = Global.BlockTag, Domain = ["geosite:category-ads-all"] },
            new() { OutboundTag = Global.DirectTag, Ip = ["geoip:private", "192.0.2.0/24"] },
            new() { OutboundTag = Global.DirectTag, Domain = ["full:off.example"], Enabled = false },
            new() { OutboundTag = Global.ProxyTag, Port = "0-65535" },
        ];
        var context = new CoreConfigContext
        {
            Node = node, RunCoreType = ECoreType.Xray, AppConfig = Config, LocalSocksPort = 12345,
            RoutingItem = new RoutingItem { RuleSet = JsonUtils.Serialize(rules, false), DomainStrategy = "IPIfNonMatch" },
        };

        var json = JsonNode.Parse(new CoreConfigV2rayService(context).GenerateClientConfigContent().Data!.ToString()!)!;

        var routed = json["routing"]!["rules"]!.AsArray().Where(t => t!["inboundTag"] is null).ToList();
        Assert.Equal(["direct", "proxy"], routed.Select(t => t!["outboundTag"]!.ToString()));
        Assert.Equal(["192.0.2.0/24"], routed[0]!["ip"]!.AsArray().Select(t => t!.ToString()));
        Assert.Equal("IPIfNonMatch", json["routing"]!["domainStrategy"]!.ToString());
        Assert.Equal([12345], json["inbounds"]!.AsArray().Select(t => (int)t!["port"]!));
    }
}
