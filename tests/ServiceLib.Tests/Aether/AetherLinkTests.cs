using ServiceLib.Aether;
using ServiceLib.Handler.Fmt;

namespace ServiceLib.Tests.Aether;

public class AetherLinkTests
{
    [Fact]
    public void LinkImportsThroughTheBaseParserAndSharesBackTheSame()
    {
        const string link = "aether://192.0.2.10:443?protocol=masque&scan=balanced&ip=v4&transport=h2&sni=example.com"
                            + "&tor=chain&tor_bridges=own&tor_relays=auto&bridges=obfs4%20192.0.2.1%3A1%20AAA&fm=%7B%22a%22%3A1%7D#My%20WARP";

        // The remark after # and the percent-encoded values are decoded; for example %20 and %3A
        // in the bridges value become a space and a colon.
        var profile = FmtHandler.ResolveConfig(link, out _);

        Assert.NotNull(profile);
        Assert.Equal((EConfigType.Aether, "192.0.2.10", 443, "My WARP"), (profile.ConfigType, profile.Address, profile.Port, profile.Remarks));
        var extra = profile.GetProtocolExtra();
        Assert.Equal(("masque", "h2", "example.com", "chain", "own"), (extra.AetherProtocol, extra.AetherTransport, extra.AetherMasqueSni, extra.AetherTor, extra.AetherTorBridges));
        Assert.Equal("obfs4 192.0.2.1:1 AAA", extra.AetherTorBridgeLines);
        // Null means Normalize found nothing to refuse; the empty array is the list of taken ports
        // and 10819 is the listen port.
        Assert.Null(AetherFmt.Normalize(profile, [], 10819));
        Assert.Equal(link, FmtHandler.GetShareUri(profile));
    }

    [Fact]
    public void NormalizeTidiesWhatItKeepsAndRefusesWhatTheCoreCannotRun()
    {
        // The listen port is fixed at 10819, so listing it as taken gives ListenPortTaken, and for
        // a reverse Tor profile listing 10820 gives NextPortTaken.
        AetherProblem? Check(string protocol, Func<ProtocolExtraItem, ProtocolExtraItem> extra, int[]? taken = null)
            => AetherFmt.Normalize(AetherStandIn.Profile(protocol, extra), taken ?? [], 10819);

        Assert.Equal(AetherProblem.SharedHop, Check("gool", e => e with { AetherWiwOuter = "192.0.2.1:500", AetherWiwInner = "192.0.2.1:501" }));
        Assert.Equal(AetherProblem.InvalidHop, Check("mim", e => e with { AetherWiwOuter = "example.com:443" }));
        Assert.Equal(AetherProblem.InvalidMasqueSni, Check("masque", e => e with { AetherMasqueSni = "192.0.2.1" }));
        Assert.Equal(AetherProblem.PsiphonNeedsMasque, Check("wg", e => e with { AetherPsiphon = "reverse" }));
        Assert.Equal(AetherProblem.TorPsiphonConflict, Check("masque", e => e with { AetherTor = "chain", AetherPsiphon = "chain" }));
        Assert.Equal(AetherProblem.TorBridgesMissing, Check("masque", e => e with { AetherTor = "chain", AetherTorBridges = "own", AetherTorBridgeLines = "# none" }));
        Assert.Equal(AetherProblem.InvalidExitLoc, Check("wg", e => e with { AetherExitLoc = "USA" }));
        Assert.Equal(AetherProblem.ListenPortTaken, Check("wg", e => e, [10819]));
        Assert.Equal(AetherProblem.NextPortTaken, Check("masque", e => e with { AetherTor = "reverse" }, [10820]));
        Assert.Equal(AetherProblem.InvalidCommand, Check("wg", e => e with { AetherCommand = "aether --bind 127.0.0.1:x" }));
        Assert.Equal(AetherProblem.ListenAddressUnreachable, Check("wg", e => e with { AetherCommand = "aether --bind 192.0.2.1:20000" }));
        Assert.Equal(AetherProblem.ListenPortShared, Check("wg", e => e with { AetherCommand = "aether --bind 127.0.0.1:20000 --http-proxy 127.0.0.1:20000" }));

        // Tidying is checked as well: exit locations lose their spaces and are upper-cased, DNS
        // separators become commas, and a Tor value of off clears both Tor fields to null.
        var tidy = AetherStandIn.Profile("wg", e => e with { AetherExitLoc = " !us, de ", AetherDns = "192.0.2.53; 192.0.2.54", AetherTor = "off", AetherTorBridges = "own" });
        Assert.Null(AetherFmt.Normalize(tidy, [], 10819));
        var kept = tidy.GetProtocolExtra();
        Assert.Equal(("!US,DE", "192.0.2.53,192.0.2.54", null, null), (kept.AetherExitLoc, kept.AetherDns, kept.AetherTor, kept.AetherTorBridges));
    }
}
