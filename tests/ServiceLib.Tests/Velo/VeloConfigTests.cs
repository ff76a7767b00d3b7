/*
 * Checks the text config that CoreConfigVeloService and its helper classes build for velocore,
 * starting from ProfileItem nodes and Configs made by VeloKit. Single proxy lines are compared
 * whole. For the full config, a section is cut out of the text by skipping to its header, stepping
 * past it, and taking lines up to the first blank one. Refused input shows up either as a failed
 * result with a message or as a FormatException or NotSupportedException. Tests that add servers
 * or subscriptions through ConfigHandler remove them in finally, because the store outlives each
 * test.
 */
using ServiceLib.Handler.Fmt;
using ServiceLib.Services;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.Tests.Velo;

/// <summary>The velocore config: proxy lines, groups and chains, rules, DNS, TUN and the node catalog.</summary>
public class VeloConfigTests
{
    /// <summary>
    /// Generates the proxy line under the tag "n". A failed result fails the test with the
    /// service's own message; otherwise the line text is returned.
    /// </summary>
    private static string Line(ProfileItem node, Config? config = null)
    {
        var result = CoreConfigVeloService.GenerateProxyLine(VeloKit.Context(config ?? VeloKit.NewConfig(), node), "n");
        Assert.True(result.Success, result.Msg);
        return result.Data!.ToString()!;
    }

    /// <summary>
    /// Starts from a VeloKit node at h.test port 443, then applies the caller's changes. The
    /// expected lines below show VeloKit's default password "pw" wherever the caller leaves it.
    /// </summary>
    private static ProfileItem Node(EConfigType type, Action<ProfileItem> set)
    {
        var node = VeloKit.Node(type, 443, address: "h.test");
        set(node);
        return node;
    }

    [Fact]
    public void EverySupportedProtocolGetsItsProxyLine()
    {
        // The password "p,w" holds a comma and comes out quoted. The ws path and host come out as
        // separate keys after transport=ws.
        Assert.Equal("n = ss, \"h.test\", 443, encrypt-method=aes-128-gcm, password=\"p,w\", tls=true, sni=\"s.test\", transport=ws, path=\"/ws\", host=\"w.test\"",
            Line(Node(EConfigType.Shadowsocks, n =>
            {
                n.Password = "p,w"; n.StreamSecurity = "tls"; n.Sni = "s.test"; n.Network = "ws";
                n.SetProtocolExtra(new() { SsMethod = "aes-128-gcm" });
                n.SetTransportExtra(new() { Path = "/ws", Host = "w.test" });
            })));
        // A SOCKS node is written as socks5 and carries the username the caller set.
        Assert.Equal("n = socks5, \"h.test\", 443, username=\"u\", password=\"pw\"", Line(Node(EConfigType.SOCKS, n => n.Username = "u")));
        // Reality security gives tls=true plus the fingerprint, public key and short id.
        // VlessEncryption "none" is accepted, while mlkem768x25519plus is refused in the next
        // test.
        Assert.Equal("n = vless, \"h.test\", 443, uuid=\"pw\", flow=\"xtls-rprx-vision\", tls=true, sni=\"s.test\", client-fingerprint=\"chrome\", reality-public-key=\"pk\", reality-short-id=\"ab\"",
            Line(Node(EConfigType.VLESS, n =>
            {
                n.StreamSecurity = "reality"; n.Sni = "s.test"; n.Fingerprint = "chrome"; n.PublicKey = "pk"; n.ShortId = "ab";
                n.SetProtocolExtra(new() { Flow = "xtls-rprx-vision", VlessEncryption = "none" });
            })));
        // The xhttp extra JSON is mapped key by key. The headers object becomes "X-A: 1",
        // xPaddingBytes becomes xhttp-padding, and noGRPCHeader becomes xhttp-no-grpc-header. An
        // xmux key is refused in the next test.
        Assert.Equal("n = vless, \"h.test\", 443, uuid=\"pw\", transport=xhttp, path=\"/x\", xhttp-mode=auto, xhttp-headers=\"X-A: 1\", xhttp-padding=\"100-1000\", xhttp-no-grpc-header=true",
            Line(Node(EConfigType.VLESS, n =>
            {
                n.Network = "xhttp";
                n.SetTransportExtra(new() { Path = "/x", XhttpMode = "auto", XhttpExtra = "{\"headers\":{\"X-A\":\"1\"},\"xPaddingBytes\":\"100-1000\",\"noGRPCHeader\":true}" });
            })));
        // AllowInsecure "true" becomes skip-cert-verify=true.
        Assert.Equal("n = trojan, \"h.test\", 443, password=\"pw\", tls=true, skip-cert-verify=true",
            Line(Node(EConfigType.Trojan, n => { n.StreamSecurity = "tls"; n.AllowInsecure = "true"; })));
        Assert.Equal("n = hysteria2, \"h.test\", 443, password=\"pw\", sni=\"s.test\", ports=\"20000-30000\", salamander-password=\"ob\", up-mbps=50",
            Line(Node(EConfigType.Hysteria2, n =>
            {
                n.Sni = "s.test";
                n.SetProtocolExtra(new() { Ports = "20000-30000", SalamanderPass = "ob", UpMbps = 50 });
            })));
        Assert.Equal("n = anytls, \"h.test\", 443, password=\"pw\"", Line(Node(EConfigType.Anytls, _ => { })));
        // The node is parsed from a share link. %2Fp decodes to the path "/p" and udp=0 becomes
        // udp=false; the line also gains transport=h3.
        var masque = FmtHandler.ResolveConfig("masque://pw@h.test:443?user=u&sni=s.test&mode=flow&path=%2Fp&udp=0#m", out _)!;
        Assert.Equal("n = masque, \"h.test\", 443, username=\"u\", password=\"pw\", sni=\"s.test\", mode=flow, transport=h3, path=\"/p\", udp=false", Line(masque));
        // Without a mieru transport set, the line says TCP. UDP is refused in the next test.
        Assert.Equal("n = mieru, \"h.test\", 443, username=\"u\", password=\"pw\", transport=TCP",
            Line(Node(EConfigType.Mieru, n => n.Username = "u")));
    }

    [Fact]
    public void ProxyLinesRefuseWhatVelocoreCannotCarry()
    {
        // The node here is a placeholder; each loop pass swaps in its own node with `with`.
        var context = VeloKit.Context(VeloKit.NewConfig(), null!);
        foreach (var node in new[]
                 {
                     Node(EConfigType.VMess, _ => { }),
                     Node(EConfigType.VLESS, n => n.SetProtocolExtra(new() { VlessEncryption = "mlkem768x25519plus" })),
                     Node(EConfigType.VLESS, n => { n.Network = "xhttp"; n.SetTransportExtra(new() { XhttpExtra = "{\"xmux\":{}}" }); }),
                     Node(EConfigType.Shadowsocks, n => n.SetProtocolExtra(new() { SsMethod = "aes-256-gcm", Uot = true })),
                     Node(EConfigType.Trojan, n => n.Sni = "bad\"sni"),
                     Node(EConfigType.Mieru, n => n.SetProtocolExtra(new() { MieruTransport = "UDP" })),
                 })
        {
            // The cases are VMess, VLESS with mlkem encryption, xhttp with xmux, Shadowsocks with
            // Uot, a Trojan SNI containing a double quote, and mieru over UDP. Each must fail and
            // carry a non-empty message.
            var result = CoreConfigVeloService.GenerateProxyLine(context with { Node = node }, "n");
            Assert.False(result.Success, node.ConfigType.ToString());
            Assert.False(string.IsNullOrEmpty(result.Msg));
        }
    }

    [Fact]
    public async Task GroupsAndChainsMakeAFullConfigWithRulesDnsAndTun()
    {
        var config = VeloKit.NewConfig();
        // The "# note" line is a comment and must not reach the [Rule] section checked below.
        config.CoreBasicItem.VeloRoutingRules = "DOMAIN-SUFFIX,example.test,REJECT\n# note\nRULE-SET,LAN,DIRECT\nFINAL,proxy";
        config.VeloDNSItem.SplitDnsEnabled = true;
        var a = VeloKit.Node(EConfigType.Trojan, 1001);
        var b = VeloKit.Node(EConfigType.Anytls, 1002);
        var d = VeloKit.Node(EConfigType.Trojan, 1003);
        var group = VeloKit.Node(EConfigType.PolicyGroup, 0);
        // The group balances a and b round-robin. The chain runs through the group, then d.
        group.SetProtocolExtra(new() { ChildItems = $"{a.IndexId},{b.IndexId}", MultipleLoad = EMultipleLoad.RoundRobin });
        var chain = VeloKit.Node(EConfigType.ProxyChain, 0);
        chain.SetProtocolExtra(new() { ChildItems = $"{group.IndexId},{d.IndexId}" });
        // Only the members are stored; the chain itself is not. ResolveAsync finds each child id
        // in the store.
        foreach (var item in new[] { a, b, d, group })
        {
            await ConfigHandler.AddServerCommon(config, item, true);
        }
        try
        {
            var context = VeloKit.Context(config, chain) with { AllProxiesMap = await VeloGroupConfig.ResolveAsync(chain), IsTunEnabled = true };
            var result = CoreConfigVeloService.GenerateClientConfig(context);
            Assert.True(result.Success, result.Msg);
            var text = result.Data!.ToString()!;
            string[] sections = ["[General]", "[Host]", "[Proxy]", "[Proxy Group]", "[Rule]", "[DNS Server]", "[DNS Rule]", "[Tun]"];
            // The section headers must appear in exactly this order.
            Assert.Equal(sections, text.Split('\n').Where(l => l.StartsWith('[')));
            var lines = text.Split('\n');
            // The chain's last member, d, becomes "proxy" and dials through the group's tag as its
            // underlying proxy.
            Assert.Contains($"proxy = trojan, \"127.0.0.1\", 1003, password=\"pw\", underlying-proxy=\"{VeloGroupConfig.Tag(group)}\"", lines);
            Assert.Contains($"{VeloGroupConfig.Tag(group)} = load-balance, \"{VeloGroupConfig.Tag(a)}\", \"{VeloGroupConfig.Tag(b)}\", interval=300, strategy=round-robin", lines);
            Assert.Contains("GLOBAL = select, proxy, DIRECT, REJECT", lines);
            Assert.Equal(["DOMAIN-SUFFIX,example.test,REJECT", "RULE-SET,LAN,DIRECT", "FINAL,proxy"],
                lines.SkipWhile(l => l != "[Rule]").Skip(1).TakeWhile(l => l.Length > 0));
            // With split DNS on, foreign queries use the two DoH servers through the proxy. The
            // DNS rules send .cn to domestic and everything else to foreign.
            Assert.Contains("foreign = https://dns.google/dns-query, https://1.1.1.1/dns-query, via=proxy", lines);
            Assert.Equal(["DOMAIN-SUFFIX,cn,domestic", "FINAL,foreign"], lines.SkipWhile(l => l != "[DNS Rule]").Skip(1).TakeWhile(l => l.Length > 0));
            Assert.Contains("enable = true", lines);
            // The mixed listener takes the first inbound's port.
            Assert.Contains($"mixed-listen = 127.0.0.1:{config.Inbound[0].LocalPort}", lines);

            // A test build is loopback-only and sends everything to the proxy.
            var test = CoreConfigVeloService.GenerateClientConfig(context, 23456).Data!.ToString()!.Split('\n');
            Assert.Contains("mixed-listen = 127.0.0.1:23456", test);
            Assert.Equal(["FINAL,proxy"], test.SkipWhile(l => l != "[Rule]").Skip(1).TakeWhile(l => l.Length > 0));
            Assert.Contains("enable = false", test);

            // Loops, deleted members and policies velocore has no equivalent for are refused.
            var loop = VeloKit.Node(EConfigType.PolicyGroup, 0);
            loop.SetProtocolExtra(new() { ChildItems = $"{a.IndexId},{loop.IndexId}" });
            await ConfigHandler.AddServerCommon(config, loop, true);
            await Assert.ThrowsAsync<FormatException>(() => VeloGroupConfig.ResolveAsync(loop));
            group.SetProtocolExtra(new() { ChildItems = $"{a.IndexId},missing-{Guid.NewGuid():N}" });
            await Assert.ThrowsAsync<FormatException>(() => VeloGroupConfig.ResolveAsync(group));
            group.SetProtocolExtra(new() { ChildItems = a.IndexId, MultipleLoad = EMultipleLoad.Random });
            await Assert.ThrowsAsync<NotSupportedException>(() => VeloGroupConfig.ResolveAsync(group));
            // The loop group is removed here because finally removes only the four original nodes.
            await ConfigHandler.RemoveServers(config, [loop]);
        }
        finally
        {
            await ConfigHandler.RemoveServers(config, [a, b, d, group]);
        }
    }

    [Fact]
    public void RoutingRulesAreCheckedBeforeVelocoreSeesThem()
    {
        var config = VeloKit.NewConfig();
        // Replaces the rules text and returns the checked rule list.
        List<string> Rules(string text)
        {
            config.CoreBasicItem.VeloRoutingRules = text;
            return VeloRoutingConfig.Rules(VeloKit.Context(config, new ProfileItem()));
        }

        // A quoted domain containing a comma stays one field. FINAL,proxy is appended when the
        // text has no FINAL of its own.
        Assert.Equal(["DOMAIN,\"a,b.test\",DIRECT", "FINAL,proxy"], Rules("DOMAIN,\"a,b.test\",DIRECT"));
        // Refused in turn are a rule after FINAL, an unknown policy, an unknown rule type, an
        // unclosed quote, and an extra field on FINAL.
        Assert.Throws<FormatException>(() => Rules("FINAL,proxy\nDOMAIN,a.test,DIRECT"));
        Assert.Throws<FormatException>(() => Rules("DOMAIN,a.test,elsewhere"));
        Assert.Throws<FormatException>(() => Rules("USER-AGENT,x,DIRECT"));
        Assert.Throws<FormatException>(() => Rules("DOMAIN,\"a.test,DIRECT"));
        Assert.Throws<FormatException>(() => Rules("FINAL,proxy,extra"));
        // GEOIP needs the country database in a real run.
        config.CoreBasicItem.VeloRoutingRules = "GEOIP,CN,DIRECT";
        // Without Country.mmdb, a GEOIP rule is refused. When the file is present, nothing is
        // asserted.
        if (!File.Exists(Utils.GetBinPath("Country.mmdb")))
        {
            Assert.Throws<FormatException>(() => VeloRoutingConfig.Build(VeloKit.Context(config, new ProfileItem()), [], null));
        }
    }

    [Fact]
    public void DnsSettingsAreNormalisedAndSplit()
    {
        // Neither server is plain UDP, and system DNS is turned off.
        var item = new VeloDNSItem { Servers = "tcp://1.0.0.1, https://dns.test/dns-query", BootstrapDNS = "9.9.9.9", IncludeSystemDNS = false };
        // Without a UDP upstream the bootstrap joins the list; a test build keeps only numeric upstreams, bootstrap first.
        Assert.Equal(("tcp://1.0.0.1, https://dns.test/dns-query, 9.9.9.9", "9.9.9.9"), VeloDnsSettings.Normalize(item));
        Assert.Equal("9.9.9.9, tcp://1.0.0.1", VeloDnsSettings.Combine(item, [], test: true).Upstreams);
        Assert.Equal("8.8.4.4, tcp://1.0.0.1, https://dns.test/dns-query, 9.9.9.9",
            VeloDnsSettings.Combine(new VeloDNSItem { Servers = item.Servers, BootstrapDNS = item.BootstrapDNS }, ["8.8.4.4", "127.0.0.1", "fe80::1"]).Upstreams);
        // Refused are two hostname DoH servers with nothing else, an empty entry from ",,", and a
        // hostname as bootstrap.
        Assert.Throws<FormatException>(() => VeloDnsSettings.Normalize(new VeloDNSItem { Servers = "https://a.test/q, https://b.test/q" }));
        Assert.Throws<FormatException>(() => VeloDnsSettings.Normalize(new VeloDNSItem { Servers = "223.5.5.5,," }));
        Assert.Throws<FormatException>(() => VeloDnsSettings.Normalize(new VeloDNSItem { BootstrapDNS = "dns.test" }));
        Assert.Equal("223.5.5.5, 119.29.29.29", VeloDnsSettings.Normalize(new VeloDNSItem { Servers = " " }).Upstreams.Split(", ", 2)[1]);

        // The lowercase custom rule is uppercased, and the China.list rule set maps to domestic
        // with its quotes dropped. The LAN rule is not carried over, and FINAL,foreign comes last.
        // Only the lines after the first five are checked.
        var split = VeloSplitDns.ConfigSections(new VeloDNSItem { SplitDnsEnabled = true, SplitDnsCustomRules = "domain-suffix,corp.test,domestic" },
            ["RULE-SET,\"C:/rules/China.list\",DIRECT", "RULE-SET,LAN,DIRECT", "FINAL,proxy"], "proxy");
        Assert.Equal(["DOMAIN-SUFFIX,corp.test,domestic", "DOMAIN-SUFFIX,cn,domestic", "RULE-SET,C:/rules/China.list,domestic", "FINAL,foreign"], split.Skip(5));
        Assert.Throws<FormatException>(() => VeloSplitDns.NormalizeCustomRules("DOMAIN,a.test,elsewhere"));
        Assert.Throws<FormatException>(() => VeloSplitDns.Normalize("8.8.8.8", "8.8.4.4"));
        // Split DNS off gives no sections at all.
        Assert.Empty(VeloSplitDns.ConfigSections(new VeloDNSItem(), [], "proxy"));
    }

    [Fact]
    public async Task CatalogHoldsEveryNodeVelocoreCanLoadWithUniqueTags()
    {
        var config = VeloKit.NewConfig();
        // The URL points at port 1 on loopback with a random path. The subscription's PrevProfile
        // is "front", and the chained node below is placed in it.
        var sub = new SubItem { Remarks = "velo-chain", Url = $"http://127.0.0.1:1/{Guid.NewGuid()}", PrevProfile = "front" };
        await ConfigHandler.AddSubItem(config, sub);
        try
        {
            var current = VeloKit.Node(EConfigType.Trojan, 1, "dup");
            var same = VeloKit.Node(EConfigType.Anytls, 2, "dup");
            // Tags are handed out in IndexId order, so the first "dup" keeps the bare name.
            (current.IndexId, same.IndexId) = ("a" + current.IndexId, "b" + current.IndexId);
            var reserved = VeloKit.Node(EConfigType.Trojan, 3, "DIRECT");
            var chained = VeloKit.Node(EConfigType.Trojan, 4);
            chained.Subid = sub.Id;
            var custom = VeloKit.Node(EConfigType.Custom, 5);
            var vmess = VeloKit.Node(EConfigType.VMess, 6);
            var catalog = await VeloNodeCatalog.BuildAsync(VeloKit.Context(config, current), [same, reserved, chained, custom, vmess]);

            // Only three nodes get tags. The reserved name DIRECT becomes "DIRECT_", and the
            // second "dup" becomes "dup_2". The chained, custom and VMess nodes get no tag.
            Assert.Equal([(reserved.IndexId, "DIRECT_"), (current.IndexId, "dup"), (same.IndexId, "dup_2")],
                catalog.Tags.Select(t => (t.Key, t.Value)).OrderBy(t => t.Value, StringComparer.Ordinal));
            Assert.StartsWith("[Proxy]\ndup = trojan, \"127.0.0.1\", 1,", catalog.Text.ReplaceLineEndings("\n"));
            // SameNodes ignores line order, so the reversed text still counts as the same nodes.
            Assert.True(catalog.SameNodes(string.Join("\n", catalog.Text.Split('\n').Reverse())));
            // Backslashes in the path become forward slashes inside external="...".
            Assert.Equal("proxy = select, external=\"C:/v/velo-nodes.conf\"", VeloNodeCatalog.GroupLine(@"C:\v\velo-nodes.conf"));
        }
        finally
        {
            await ConfigHandler.DeleteSubItem(config, sub.Id);
        }
    }

    [Fact]
    public void OverlaysAndNodeTargetsRewriteTheConfig()
    {
        // A minimal config with [Proxy] and [Rule] but no [Proxy Group] section.
        var text = "[General]\nmode = rule\n\n[Proxy]\na = trojan, \"h\", 1\n\n[Rule]\nFINAL,proxy";
        // Overlay proxies go after the existing ones. A [Proxy Group] section is created holding
        // g, followed by DefaultGlobal.
        var applied = VeloConfigOverlay.Apply(text, new(["t = anytls, \"h\", 2"], ["g = select, t"])).Split('\n');
        Assert.Equal(["a = trojan, \"h\", 1", "t = anytls, \"h\", 2"], applied.SkipWhile(l => l != "[Proxy]").Skip(1).TakeWhile(l => l.Length > 0));
        Assert.Equal(["g = select, t", VeloConfigOverlay.DefaultGlobal], applied.SkipWhile(l => l != "[Proxy Group]").Skip(1).TakeWhile(l => l.Length > 0));
        // An empty overlay returns the text unchanged.
        Assert.Equal(text, VeloConfigOverlay.Apply(text, new([], [])));

        var target = new VeloRuleTarget("rule_x", "x", ["px = trojan, \"h\", 1"], ["rule_x = select, px"]);
        List<string> proxies = [], groups = [];
        // Both node:ab rules point at the target's group. The unknown node:zz falls back to proxy.
        // The target's proxy and group lines are added once, even though two rules use them.
        var rules = VeloRuleTargets.Apply(["DOMAIN,a.test,node:ab", "DOMAIN,b.test,node:ab", "DOMAIN,c.test,node:zz", "FINAL,proxy"],
            new Dictionary<string, VeloRuleTarget> { ["ab"] = target }, proxies, groups);
        Assert.Equal(["DOMAIN,a.test,rule_x", "DOMAIN,b.test,rule_x", "DOMAIN,c.test,proxy", "FINAL,proxy"], rules);
        Assert.Single(proxies);
        Assert.Single(groups);

        var config = VeloKit.NewConfig();
        config.CoreBasicItem.VeloRoutingRules = "DOMAIN,a.test,node:a\nDOMAIN,b.test,node:ab";
        config.CoreBasicItem.NativeRuleSets = [new() { Source = "x.list", Policy = "node:a" }];
        // Ids come from both the rules and the rule sets. "a" appears in both places but is listed
        // once.
        Assert.Equal(["a", "ab"], VeloRuleTargets.ReferencedIds(config));
        // Only the exact id "a" is remapped; node:ab is left alone. The call returns true because
        // something changed.
        Assert.True(VeloRuleTargets.Remap(config, new Dictionary<string, string> { ["a"] = "b" }));
        Assert.Equal("DOMAIN,a.test,node:b\nDOMAIN,b.test,node:ab", config.CoreBasicItem.VeloRoutingRules);
        Assert.Equal("node:b", config.CoreBasicItem.NativeRuleSets[0].Policy);

        // Rules saved with Windows line endings are remapped too.
        config.CoreBasicItem.VeloRoutingRules = "DOMAIN,a.test,node:b\r\nFINAL,proxy";
        VeloRuleTargets.Remap(config, new Dictionary<string, string> { ["b"] = "c" });
        // The CRLF line ending survives the remap.
        Assert.Equal("DOMAIN,a.test,node:c\r\nFINAL,proxy", config.CoreBasicItem.VeloRoutingRules);
    }
}
