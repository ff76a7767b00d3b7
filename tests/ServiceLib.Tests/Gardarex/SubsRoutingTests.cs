/*
 * Checks the helpers behind subscriptions, foreign configs, routing presets, geo tags, delay
 * history, server picking, advice and first-launch presets, roughly one feature family per test.
 * Most calls are static helpers fed literal input. The subscription tests go through ConfigHandler
 * and the store behind AppManager's shared config. Data is fresh for each run, using Guid-based
 * ids, URLs, files and folders, so runs do not see one another's rows. SubInfoManager is a
 * singleton, and its Changed event is subscribed only while its test runs.
 */
using System.Text;

namespace ServiceLib.Tests.Gardarex;

/// <summary>Subscriptions, imports to links, routing presets, geo tags, delay history, server picking and advice.</summary>
public sealed class SubsRoutingTests
{
    private static Config Config => AppManager.Instance.Config;

    [Fact]
    public async Task ASubscriptionIsAddedOnceSnapshottedAndItsRowsMarkedAsItsOwn()
    {
        // The remarks query parameter becomes the subscription's remark, as the next assertion
        // checks. The Guid keeps the URL new, so the first add is not a duplicate.
        var url = $"http://127.0.0.1:9/sub/{Guid.NewGuid():N}?remarks=Home";
        var added = await GardarexSubs.AddSubscriptionAsync(Config, url);
        Assert.Equal(("Home", false), (added!.Value.Item.Remarks, added.Value.Duplicate));
        // Adding the same URL again sets Duplicate.
        Assert.True((await GardarexSubs.AddSubscriptionAsync(Config, url))!.Value.Duplicate);
        var sub = added.Value.Item;

        // A snapshot holds the subscription, and NotUpdatedAsync lists it because nothing has been
        // updated since the snapshot was taken.
        var before = await GardarexSubs.SnapshotAsync(sub.Id);
        Assert.True(before.ContainsKey(sub.Id));
        Assert.Contains(await GardarexSubs.NotUpdatedAsync(before), s => s.Id == sub.Id);

        var server = new ProfileItem { ConfigType = EConfigType.SOCKS, Address = "127.0.0.1", Port = 1081, Subid = sub.Id, IsSub = true, Remarks = "from-sub" };
        Assert.Equal(0, await ConfigHandler.AddServer(Config, server));
        // MarkAsync flags the subscription's stored rows. The flag is read back from the store,
        // and the core config filter then counts the row as coming from a subscription.
        await GardarexSubProvenance.MarkAsync(sub.Id);
        var stored = (await AppManager.Instance.ProfileItems(sub.Id))!.Single();
        Assert.True(stored.GardarexFromSub);
        Assert.True(GardarexCoreConfigFilter.FromSubscription(stored));

        // IsDue cases with an interval of 60. Updated 7200 s ago is due, but passing now - 10
        // instead of 0 as the third argument makes it not due. Updated 600 s ago is also not due,
        // so the interval is not read as seconds.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        sub.AutoUpdateInterval = 60;
        sub.UpdateTime = now - 7200;
        Assert.True(GardarexSubSchedule.IsDue(sub, null, 0, now));
        Assert.False(GardarexSubSchedule.IsDue(sub, null, now - 10, now));
        sub.UpdateTime = now - 600;
        Assert.False(GardarexSubSchedule.IsDue(sub, null, 0, now));

        await ConfigHandler.DeleteSubItem(Config, sub.Id);
    }

    [Fact]
    public async Task SubInfoRecordsTheOutcomeAndThePanelsHeaders()
    {
        var manager = SubInfoManager.Instance;
        // Loads the persisted info first, so that the records below land on the manager's current
        // state.
        await manager.LoadAsync();
        var id = "gx-info-" + Guid.NewGuid().ToString("N");
        var changed = new List<string>();
        manager.Changed += changed.Add;
        // The userinfo header gives total=10 and an expiry in Unix seconds, and profile-title
        // gives the panel name.
        var panel = Handler.SubPanelHeaders.Parse(new Dictionary<string, string> { ["profile-title"] = "Acme", ["subscription-userinfo"] = "upload=1; download=2; total=10; expire=2000000000" });
        await manager.RecordAsync(id, panel, EV2pnSubUpdateResult.Ok);
        // A failed record with no panel keeps the earlier panel name and total. The last result
        // becomes Unreachable and the failures-in-a-row count becomes 1.
        await manager.RecordAsync(id, null, EV2pnSubUpdateResult.Unreachable, "timeout");
        var info = manager.Get(id)!;
        Assert.Equal(("Acme", 10L, EV2pnSubUpdateResult.Unreachable, 1), (info.PanelName, info.Total, info.LastResult, info.FailedInRow));
        // Returns true when the value changes. Setting true a second time returns false.
        Assert.True(await manager.SetProviderRulesAsync(id, true));
        Assert.False(await manager.SetProviderRulesAsync(id, true));
        manager.Changed -= changed.Add;
        // Three events are expected for this id, matching the two records and the one set that
        // changed the value.
        Assert.Equal(3, changed.Count(c => c == id));
        // FallbackName reduces a URL to its host without the www prefix.
        Assert.Equal("example.com", SubInfoManager.FallbackName("https://www.example.com/s/1"));
        // A banner is shown two days before expiry but not thirty days before.
        var banner = GardarexSubDefaults.ExpiryBanner(info, DateTimeOffset.FromUnixTimeSeconds(info.Expire).AddDays(-2));
        Assert.True(banner!.IsExpiry);
        Assert.Null(GardarexSubDefaults.ExpiryBanner(info, DateTimeOffset.FromUnixTimeSeconds(info.Expire).AddDays(-30)));
    }

    [Fact]
    public void ForeignAndProviderConfigsBecomeLinks()
    {
        // The trojan entry becomes a link, and the snell entry is counted in skipped.
        var yaml = """
            proxies:
              - {name: "DE 1", type: trojan, server: de1.example.test, port: 443, password: secret, sni: de1.example.test}
              - {name: odd, type: snell, server: x.example.test, port: 1}
            """;
        var links = GardarexForeignLinks.FromClashYaml(yaml, out var skipped);
        Assert.Equal(1, skipped);
        Assert.StartsWith("trojan://secret@de1.example.test:443", Assert.Single(links));

        // Only the vless outbound gives a link; the direct outbound is not a server.
        var singbox = """{"outbounds":[{"type":"vless","tag":"nl","server":"nl.example.test","server_port":443,"uuid":"0b1c2d3e-1111-2222-3333-444455556666"},{"type":"direct","tag":"direct"}]}""";
        Assert.StartsWith("vless://0b1c2d3e-1111-2222-3333-444455556666@nl.example.test:443", Assert.Single(GardarexForeignLinks.FromSingboxJson(singbox, out _)));

        // A JSON array of full client configs. The proxy outbound becomes a link named after the
        // config's remarks, while the freedom outbound and the routing rules do not become
        // servers.
        var xray = """
            [{"remarks":"Netherlands","inbounds":[],"outbounds":[{"protocol":"vless","tag":"proxy","settings":{"vnext":[{"address":"nl.example.test","port":443,"users":[{"id":"0b1c2d3e-1111-2222-3333-444455556666","encryption":"none"}]}]},"streamSettings":{"network":"tcp","security":"tls","tlsSettings":{"serverName":"nl.example.test"}}},{"protocol":"freedom","tag":"direct"}],
              "routing":{"rules":[{"domain":["geosite:ru"],"outboundTag":"direct"}]}}]
            """;
        var unpacked = GardarexProviderConfigs.Unpack(xray)!;
        var server = Assert.Single(unpacked.Servers);
        Assert.StartsWith("vless://", server.Link);
        Assert.Equal("Netherlands", server.Name);
        // Input that is not JSON gives null.
        Assert.Null(GardarexProviderConfigs.Unpack("vless://not-json"));
    }

    [Fact]
    public void PresetsEndRightAndPutTheUsersRulesFirst()
    {
        // NormalizeDomain turns the Cyrillic domain into the lowercase IDN form that a later
        // assertion finds in the rule.
        var sites = new List<GardarexSiteRule> { new() { Domain = GardarexPresetRules.NormalizeDomain("Пример.РФ")!, Direct = true } };
        // The quoted full path is reduced to the bare file name in the rule.
        var apps = new List<GardarexAppRule> { new() { Process = "\"C:\\Games\\GTA5.exe\"" } };
        // For All with user rules, the app rule comes first and the site rule second. A block rule
        // appears somewhere in the list, and the last rule goes to proxy.
        var all = GardarexPresetRules.Rules(EV2pnPreset.All, true, sites, apps);
        Assert.True(GardarexPresetRules.IsAppRule(all[0]));
        Assert.Contains(all[0].Process!, p => p.Equals("GTA5.exe", StringComparison.OrdinalIgnoreCase));
        Assert.Equal("direct", all[1].OutboundTag);
        Assert.Contains(all[1].Domain!, d => d.Contains("xn--e1afmkfd.xn--p1ai"));
        Assert.Contains(all, r => r.OutboundTag == "block");
        Assert.Equal("proxy", all[^1].OutboundTag);
        // RussiaDirect also ends on proxy and sends geoip:ru direct. BlockedOnly ends on direct
        // instead.
        Assert.Equal("proxy", GardarexPresetRules.Rules(EV2pnPreset.RussiaDirect, false)[^1].OutboundTag);
        Assert.Contains(GardarexPresetRules.Rules(EV2pnPreset.RussiaDirect, false), r => r.Ip?.Contains("geoip:ru") == true && r.OutboundTag == "direct");
        Assert.Equal("direct", GardarexPresetRules.Rules(EV2pnPreset.BlockedOnly, false)[^1].OutboundTag);
        Assert.Null(GardarexPresetRules.NormalizeDomain("not a domain"));

        var preset = GardarexRoutingPreset.Parse("""{"name":"P","default":"proxy","rules":[{"domains":["example.com"],"to":"block"}]}"""u8.ToArray(), out var problem);
        // One listed rule plus a default expands to four rules in ToRules.
        Assert.Equal(4, preset!.ToRules().Count);
        Assert.Null(GardarexRoutingPreset.Parse("""{"name":"P","rules":[{"ips":["0.0.0.0/0"],"to":"block"}]}"""u8.ToArray(), out problem));
        Assert.Contains("rules[0].ips", problem);
        // A block default with no rules is refused as well.
        Assert.Null(GardarexRoutingPreset.Parse("""{"name":"P","default":"block","rules":[]}"""u8.ToArray(), out problem));
    }

    [Fact]
    public void APastedLinkWithALongPathGivesItsHost()
        => Assert.Equal("example.com", GardarexPresetRules.NormalizeDomain("https://Example.com/watch?q=" + new string('a', 300)));

    [Fact]
    public void GeoTagsDelayHistoryPickerAndAdvice()
    {
        // Builds one record as the reader expects it: the name, with a one-byte length, sits
        // inside an outer record that has its own one-byte length. Single-byte lengths hold
        // because the names are short.
        static byte[] Entry(string code)
        {
            var name = Encoding.UTF8.GetBytes(code);
            var inner = new byte[] { 10, (byte)name.Length }.Concat(name).Concat(new byte[] { 18, 0 }).ToArray();
            return new byte[] { 10, (byte)inner.Length }.Concat(inner).ToArray();
        }
        var tags = GardarexGeoTags.Read(Entry("RU").Concat(Entry("youtube")).ToArray());
        // The set matches ru and YOUTUBE against the input RU and youtube, so its comparison
        // ignores case.
        Assert.True(tags.SetEquals(["ru", "YOUTUBE"]));

        var file = Path.Combine(Path.GetTempPath(), $"gx-delays-{Guid.NewGuid():N}.json");
        // The file path comes through a delegate, so a second instance on the same path rereads
        // what the first one saved.
        var history = new GardarexDelayHistory(() => file);
        // Zero and negative delays are stored as -1, so 120, 0, -5, 0, 90 reads back as 120, -1,
        // -1, -1, 90. Retain keeps only server a.
        foreach (var d in new[] { 120, 0, -5, 0, 90 }) history.Record("a", d);
        history.Retain(["a"]);
        var reread = new GardarexDelayHistory(() => file);
        Assert.Equal([120, -1, -1, -1, 90], reread.Get("a"));
        // Three failures among five measurements count as flaky.
        Assert.True(GardarexDelayHistory.Flaky(reread.Get("a")));
        Assert.NotNull(reread.MeasuredAt("a"));
        File.Delete(file);

        // The fastest server, at 40, is flaky and dead has -1, so the steady server at 80 is
        // picked.
        var picked = GardarexServerPicker.PickFastest(["fast-flaky", "steady", "dead"], s => s switch { "fast-flaky" => 40, "steady" => 80, _ => -1 }, s => s == "fast-flaky");
        Assert.Equal("steady", picked);

        // VMess over plain tcp with no TLS draws NoTls advice; WireGuard draws KnownProtocol.
        var weak = new ProfileItem { ConfigType = EConfigType.VMess, Address = "1.2.3.4", Port = 8080, Network = "tcp" };
        Assert.Contains(EV2pnAdvice.NoTls, GardarexServerAdvice.Assess(weak));
        Assert.Contains(EV2pnAdvice.KnownProtocol, GardarexServerAdvice.Assess(new ProfileItem { ConfigType = EConfigType.WireGuard, Address = "1.2.3.4", Port = 51820 }));
    }

    [Fact]
    public void FirstLaunchPresetReadsLinksAndDeepLinks()
    {
        var links = GardarexPreset.Parse("# comment\nhttps://a.example.test/s\ngardarex://add/https%3A%2F%2Fb.example.test%2Fs\nhttps://a.example.test/s\nnot a link");
        Assert.Equal(["https://a.example.test/s", "https://b.example.test/s"], links);
        var dir = Path.Combine(Path.GetTempPath(), $"gx-preset-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "gardarex-preset.txt"), "https://c.example.test/s\n");
        // Both folder arguments are the temp folder. The file's link stays pending until
        // MarkApplied records it.
        Assert.Equal(["https://c.example.test/s"], GardarexPreset.Pending(dir, dir));
        GardarexPreset.MarkApplied(["https://c.example.test/s"], dir);
        Assert.Empty(GardarexPreset.Pending(dir, dir));
        Directory.Delete(dir, true);
    }
}
