/*
 * Checks how AetherArguments turns a profile's Aether settings into the core's command line for
 * loopback port 10819. It also checks how AetherCore shifts listener ports for chained Tor or
 * Psiphon, adds an upstream exit, and accepts a typed command.
 */
using ServiceLib.Aether;

namespace ServiceLib.Tests.Aether;

public class AetherArgumentsTests
{
    private static string Command(string protocol, Func<ProtocolExtraItem, ProtocolExtraItem> extra, string address = "", int port = 0, bool scan = false)
    {
        var profile = AetherStandIn.Profile(protocol, extra);
        profile.Address = address;
        profile.Port = port;
        return string.Join(' ', AetherArguments.Build(profile, 10819, scan));
    }

    [Fact]
    public void EachModeBuildsTheCommandLineTheCoreReads()
    {
        var masque = Command("masque", e => e, "192.0.2.1", 443);
        Assert.StartsWith("--bind 127.0.0.1:10819 --protocol masque --scan balanced --ip v4 --masque-sni www.cloudflare.com --tls-ciphers ", masque);
        // With an address and port given, the peer follows the protocol options.
        Assert.EndsWith(" --peer 192.0.2.1:443 --quick-reconnect --log-level info", masque);
        Assert.Equal("--bind 127.0.0.1:10819 --protocol wg --scan turbo --noize gfw --ip both --no-quick-reconnect --log-level info",
            Command("wg", e => e with { AetherScanMode = "turbo", AetherObfuscation = "gfw", AetherIpVersion = "both" }, "192.0.2.1", 2408, scan: true));
        Assert.Contains("--protocol gool --gool-classic --scan balanced --ip v4 --wiw-outer 192.0.2.1:500 --wiw-inner 192.0.2.2:500 --quick-reconnect",
            Command("gool", e => e with { AetherWiwOuter = "192.0.2.1:500", AetherWiwInner = "192.0.2.2:500" }));
        Assert.Contains("--mim-scan", Command("mim", e => e));
        // The fragment delay "x" puts no flag between --fragment-size and --ech.
        Assert.Contains("--h2 --fragment --fragment-size 10-20 --ech auto --ech-dns udp://1.1.1.1 --ech-domain cloudflare-ech.com",
            Command("masque", e => e with { AetherTransport = "h2", AetherFragment = true, AetherFragmentSize = "10-20", AetherFragmentDelay = "x", AetherEch = true }));

        // Tor chained takes the delivery port and the WARP wire moves up one; Psiphon alone dials no WARP.
        var tor = Command("masque", e => e with { AetherTor = "chain", AetherTorBridges = "never" });
        Assert.StartsWith("--bind 127.0.0.1:10820 --protocol masque", tor);
        Assert.EndsWith("--tor --tor-bind 127.0.0.1:10819 --no-tor-bridges --log-level info", tor);
        // Psiphon alone leaves out the protocol, scan and IP flags altogether.
        Assert.Equal("--bind 127.0.0.1:10819 --psiphon-only --psiphon-mode cdn --psiphon-cdn-ips 192.0.2.7 --psiphon-cdn-sni a.example"
                     + " --psiphon-region DE --psiphon-server-entries shipped-list --log-level info",
            Command("masque", e => e with { AetherPsiphon = "only", AetherPsiphonMode = "cdn", AetherPsiphonCdnIps = "192.0.2.7", AetherPsiphonCdnSni = "a.example", AetherPsiphonRegion = "DE" }));
        var core = AetherCore.Of(AetherStandIn.Profile("masque", e => e with { AetherPsiphon = "chain" }), 10819);
        // In Psiphon chain mode the core's port stays 10819, now on --psiphon-bind, while --bind
        // moves up to 10820.
        Assert.Equal((10819, "--psiphon-bind"), (core.Port, AetherArguments.ListenerFlagOf(core.Arguments)));
        Assert.Equal(["127.0.0.1:10820", "127.0.0.1:10819"], [AetherArguments.ValueAfter(core.Arguments, "--bind")!, AetherArguments.ValueAfter(core.Arguments, "--psiphon-bind")!]);
    }

    [Fact]
    public void ExitAndTypedCommandsShapeTheCore()
    {
        // A core behind an Xray exit dials out through its loopback port, once.
        var core = AetherCore.Of(AetherStandIn.Profile("wg"), 10819).Through(20001);
        Assert.Equal("socks5://127.0.0.1:20001", AetherArguments.ValueAfter(core.Arguments, "--upstream"));
        // A core that already has an exit is returned unchanged by a second Through.
        Assert.Same(core, core.Through(20002));
        // StandaloneArguments swaps in the given upstream port.
        Assert.Equal("socks5://127.0.0.1:20003", AetherArguments.ValueAfter(AetherArguments.StandaloneArguments(core.Arguments, 20003), "--upstream"));
        Assert.Equal(20001, AetherCoreLoad.UpstreamPort(core));

        // A typed command wins over the settings, gets the listener it lacks, and keeps the profile's exit.
        var typed = AetherStandIn.Profile("wg", e => e with { AetherCommand = "aether --protocol masque --tor" });
        typed.Finalmask = "{\"udp\":[]}";
        var fromCommand = AetherCore.Of(typed, 10900);
        // The typed command is kept as written, with --tor-bind on the core's port appended
        // because it has --tor and no listener.
        Assert.Equal("aether --protocol masque --tor --tor-bind 127.0.0.1:10900", fromCommand.Command);
        Assert.Equal(new AetherExit("{\"udp\":[]}"), fromCommand.Exit);
        // A --bind with an empty port cannot be used, so no core is made.
        Assert.Null(AetherCore.OfCommand("aether --bind 127.0.0.1:", 10900));
        // Without --protocol, the protocol is inferred from --mim-outer.
        Assert.Equal(AetherProtocol.Mim, AetherArguments.ProtocolOf(AetherCore.ArgumentsOf("aether --mim-outer 192.0.2.1:443")));
    }
}
