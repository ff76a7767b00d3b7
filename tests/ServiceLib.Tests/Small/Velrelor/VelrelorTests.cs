/*
 * Tests ProfileModes, which rewrites a proxy config's JSON for a named mode, along with the
 * UsageModel traffic ledger, its desktop-entry helpers and VelrelorIdentity header merging. The
 * Xray constant holds one socks inbound, a TLS proxy outbound, a direct outbound, two DNS servers
 * and one catch-all rule. Each mode test applies a mode to it and reads the result back with
 * JsonNode.
 */
using System.Text.Json.Nodes;
using ServiceLib.Resx;
using ServiceLib.Velrelor;

namespace ServiceLib.Tests.Small.Velrelor;

public class VelrelorTests
{
    private const string Xray = """
        {"inbounds":[{"tag":"socks","sniffing":{"enabled":true}}],
         "outbounds":[{"tag":"proxy","protocol":"vless","streamSettings":{"security":"tls","tlsSettings":{"allowInsecure":true}}},{"tag":"direct","protocol":"freedom"}],
         "dns":{"servers":["223.5.5.5",{"address":"1.0.0.1","domains":["geosite:cn"]}]},
         "routing":{"domainStrategy":"IPIfNonMatch","rules":[{"type":"field","outboundTag":"proxy","port":"0-65535"}]}}
        """;

    [Fact]
    public void EveryModeTextHasItsStringAndFortressNeedsTun()
    {
        // For every mode and both tun settings, each change key and each detail's Key and Why must
        // name a non-empty ResUI string, so a mode text added without its resource fails here.
        foreach (var mode in ProfileModes.All)
        foreach (var tun in new[] { false, true })
        {
            var keys = ProfileModes.Changes(mode, tun).Select(c => c.key)
                .Concat(ProfileModes.Details(mode, tun).SelectMany(d => new[] { d.Key, d.Why }));
            Assert.All(keys, k => Assert.False(string.IsNullOrEmpty(ResUI.ResourceManager.GetString(k)), k));
        }
        // Game mode with tun lists a ch_mtu change whose value, formatted into the ResUI text,
        // reads TUN MTU: 1400.
        Assert.Equal("TUN MTU: 1400", string.Format(ResUI.ch_mtu, ProfileModes.Changes(ProfileModes.Game, true).Single(c => c.key == "ch_mtu").val));
        Assert.False(ProfileModes.Available(ProfileModes.Fortress, tun: false));
        // Fortress is unavailable without tun, and applying it anyway returns the input text
        // unchanged.
        Assert.Equal(Xray, ProfileModes.Apply(Xray, false, ProfileModes.Fortress, tun: false));
        // A mode name that is not known falls back to Normal.
        Assert.Equal(ProfileModes.Normal, ProfileModes.Normalize("turbo"));
        Assert.Equal(AuditState.Pass, default(AuditState));
    }

    [Fact]
    public void SecureModeHardensAnXrayConfig()
    {
        var o = JsonNode.Parse(ProfileModes.Apply(Xray, false, ProfileModes.Secure, tun: false))!;
        var proxy = o["outbounds"]![0]!;
        // Secure sets a chrome fingerprint, turns allowInsecure off and sends the dialer through
        // the velrelor-frag outbound.
        Assert.Equal(("chrome", false, "velrelor-frag"), ((string)proxy["streamSettings"]!["tlsSettings"]!["fingerprint"]!,
            (bool)proxy["streamSettings"]!["tlsSettings"]!["allowInsecure"]!, (string)proxy["streamSettings"]!["sockopt"]!["dialerProxy"]!));
        // Two outbounds, velrelor-frag and block, are appended after the existing ones in this
        // order.
        Assert.Equal(["proxy", "direct", "velrelor-frag", "block"], o["outbounds"]!.AsArray().Select(x => (string)x!["tag"]!));
        // A DoH server is put first; with the two existing entries, the list holds three.
        Assert.Equal("https://1.1.1.1/dns-query", (string)o["dns"]!["servers"]![0]!);
        Assert.Equal(3, o["dns"]!["servers"]!.AsArray().Count);
        // A rule sending UDP port 443 to block is placed ahead of the original proxy rule.
        Assert.Equal(("udp", "443", "block"), ((string)o["routing"]!["rules"]![0]!["network"]!, (string)o["routing"]!["rules"]![0]!["port"]!, (string)o["routing"]!["rules"]![0]!["outboundTag"]!));
    }

    [Fact]
    public void GameModeTunesXrayAndSingBoxTun()
    {
        var x = JsonNode.Parse(ProfileModes.Apply(Xray, false, ProfileModes.Game, tun: false))!;
        // Game mode turns mux off, sets sniffing to routeOnly and changes the domain strategy to
        // AsIs.
        Assert.False((bool)x["outbounds"]![0]!["mux"]!["enabled"]!);
        Assert.True((bool)x["inbounds"]![0]!["sniffing"]!["routeOnly"]!);
        Assert.Equal("AsIs", (string)x["routing"]!["domainStrategy"]!);

        // The true flag marks this tun-inbound config, in the shape with type fields, in place of
        // the Xray shape.
        var box = JsonNode.Parse(ProfileModes.Apply("""{"inbounds":[{"type":"tun","address":["172.19.0.1/30","fdfe::1/126"]}],"outbounds":[{"type":"vless","tag":"proxy","tls":{"enabled":true}}]}""",
            true, ProfileModes.Fortress, tun: true))!;
        // Fortress keeps only the IPv4 tun address, turns on strict_route and sets TLS fragment.
        Assert.Equal(["172.19.0.1/30"], box["inbounds"]![0]!["address"]!.AsArray().Select(a => (string)a!));
        Assert.True((bool)box["inbounds"]![0]!["strict_route"]!);
        Assert.True((bool)box["outbounds"]![0]!["tls"]!["fragment"]!);
    }

    [Fact]
    public void UsageLedgerSplitsDirectionsPerAppAndHost()
    {
        var day1 = new Dictionary<string, long>();
        UsageModel.AddApp(day1, "firefox", "example.org", 100, 400);
        UsageModel.AddApp(day1, "firefox", "EXAMPLE.org", 50, 0);
        UsageModel.AddApp(day1, "curl", "example.org", 0, 0);
        var day2 = new Dictionary<string, long> { ["a:firefox"] = 1000 };

        // Worked totals: the first field is 100 + 50 = 150; the second is 400 from day1 plus the
        // 1000 under the a: key in day2, which gives 1400.
        Assert.Equal(new UsageModel.AppTotals(150, 1400), UsageModel.App([day1, day2], "firefox"));
        // App lookup ignores case, and the two host spellings merge into one host: up 150, down
        // 400, total 550.
        var host = Assert.Single(UsageModel.Hosts([day1], "FIREFOX"));
        Assert.Equal((550L, 150L, 400L), (host.Total, host.Up, host.Down));
        // The d: keys keep the host's case: 100 + 400 = 500 under the lower-case name, 50 under
        // the other.
        Assert.Equal((500L, 50L), (day1["d:example.org"], day1["d:EXAMPLE.org"]));

        var big = Enumerable.Range(1, 6).ToDictionary(i => "d:s" + i, i => (long)i);
        // With values 1 to 6 and max 4, the entries holding 1 and 2 are dropped.
        UsageModel.Prune(big, max: 4);
        Assert.Equal(["d:s3", "d:s4", "d:s5", "d:s6"], big.Keys.Order());
    }

    [Fact]
    public void LinuxAppsAreFoundByTheirDesktopEntries()
    {
        // For locale de, the localized Name[de] wins over Name; the Exec line wraps the binary in
        // env with a variable and a %u field code.
        var entry = UsageModel.ParseDesktop("[Desktop Entry]\nType=Application\nName=Web\nName[de]=Netz\nExec=env GDK=1 /usr/bin/firefox-esr %u\nStartupWMClass=Navigator\n", "ff.desktop", "de")!;
        Assert.Equal("Netz", entry.Name);
        var flatpak = new UsageModel.DesktopEntry("Chat", "flatpak run --branch=stable org.chat.Chatter %U", "", "", "c.desktop");
        // Both entries are offered; the process name still matches the binary inside the
        // env-wrapped Exec path.
        Assert.Same(entry, UsageModel.Match("firefox", [flatpak, entry]));
        // For a flatpak run line with options, the name is matched against the last dotted segment
        // of the app id.
        Assert.Same(flatpak, UsageModel.Match("Chatter", [entry, flatpak]));
        // The extension is dropped, underscores and hyphens become spaces, and each word is
        // capitalized.
        Assert.Equal("My Tool Cli", UsageModel.Pretty("my_tool-cli.exe"));
    }

    [Fact]
    public void IdentityHeadersNeverOverrideTheRequestsOwn()
    {
        VelrelorIdentity.Headers["X-Client"] = "velrelor";
        VelrelorIdentity.Headers["User-Agent"] = "velrelor-ua";
        var target = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["user-agent"] = "own" };
        // The target dictionary ignores case, so its own user-agent blocks the identity's
        // User-Agent while the new X-Client is added.
        VelrelorIdentity.MergeInto(target);
        Assert.Equal(("own", "velrelor"), (target["User-Agent"], target["x-client"]));
        // Headers is static, so it is cleared to keep other tests free of these entries.
        VelrelorIdentity.Headers.Clear();
    }
}
