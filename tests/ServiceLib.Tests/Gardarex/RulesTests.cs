/*
 * Most tests feed fixed inputs to static deciders and check the choice they make. The tuner and
 * kill-switch tests pass stub callbacks that record or count their calls. The block-check test
 * points GardarexBlockCheck's static URL arrays at loopback addresses and restores the saved
 * copies in finally, so later tests see the original lists; this only stays correct because the
 * assembly runs tests one at a time. The verdict test builds one snapshot and derives variants
 * with `with`.
 */
using System.Net;

namespace ServiceLib.Tests.Gardarex;

/// <summary>The rules the connection rests on: auto-switch, bypass tuning and plan, block diagnosis, kill switch, verdict.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Builds a TLS VLESS profile. The default id "s1" is the one the tuner test later looks up in
    /// Learned.
    /// </summary>
    private static ProfileItem Vless(string id = "s1") => new()
    {
        IndexId = id, ConfigType = EConfigType.VLESS, Address = "de1.example.test", Port = 443, StreamSecurity = "tls", Sni = "de1.example.test", Network = "tcp",
    };

    [Fact]
    public void AutoSwitchRechecksThenSearchesAndRestsAfterASearch()
    {
        var auto = new GardarexAutoSwitch();
        var now = DateTime.UtcNow;
        var down = new AvailabilityCheckResult { State = AvailabilityState.TimedOut, CanSearchForReplacement = true };
        var siteFault = new AvailabilityCheckResult { State = AvailabilityState.Redirected, CheckUrlFailed = true };

        // For server "a", the first timed-out result asks for a quick recheck and the second in a
        // row asks for a search.
        Assert.Equal(EV2pnAutoAction.RecheckSoon, auto.OnResult(true, true, "a", down, now));
        Assert.Equal(EV2pnAutoAction.Search, auto.OnResult(true, true, "a", down, now));
        // After Searched, a down result five minutes later gives None and one eleven minutes later
        // gives Search again. So the rest after a search ends somewhere between five and eleven
        // minutes.
        auto.Searched(now);
        auto.OnResult(true, true, "a", down, now);
        Assert.Equal(EV2pnAutoAction.None, auto.OnResult(true, true, "a", down, now.AddMinutes(5)));
        Assert.Equal(EV2pnAutoAction.Search, auto.OnResult(true, true, "a", down, now.AddMinutes(11)));
        // A result whose check URL failed gives None, even though the server is not marked
        // available.
        Assert.Equal(EV2pnAutoAction.None, auto.OnResult(true, true, "a", siteFault, now));
        Assert.Equal(EV2pnAutoAction.None, auto.OnResult(false, true, "a", down, now));
        // A different server id, "b", starts its count over at RecheckSoon.
        Assert.Equal(EV2pnAutoAction.RecheckSoon, auto.OnResult(true, true, "b", down, now));
    }

    [Fact]
    public async Task TheTunerKeepsTheFirstVariantThatWorksForThisNetworkAndThePlanUsesIt()
    {
        var config = new Config();
        var item = GardarexBypass.Item(config);
        item.Enabled = true;
        var server = Vless();
        var tried = new List<string?>();
        var outcome = await GardarexBypassTuner.TuneAsync(config, server, ECoreType.Xray,
            reload: () => Task.CompletedTask,
            works: _ => Task.FromResult(tried.Count == 2),
            progress: (v, _, _) => tried.Add(v?.Id),
            delay: (_, _) => Task.CompletedTask);

        Assert.Equal(GardarexBypass.CandidatesFor(server, ECoreType.Xray).Take(2).Select(v => v.Id), tried);
        var learned = GardarexBypass.Learned(config, "s1", GardarexBypass.NetworkKey(config));
        Assert.Equal(tried[1], learned?.Id);
        Assert.Equal(tried[1], GardarexBypassPlan.From(config).For(server)?.Id);
        // A fresh Config has nothing learned, so the plan has no variant for the server.
        Assert.Null(GardarexBypassPlan.From(new Config()).For(server));
        Assert.NotNull(outcome);
    }

    [Fact]
    public async Task CalmGateHoldsTestsOfOneAddressApart()
    {
        // Two runs for the same address must be held apart by the 200 ms gap. The 180 ms bound
        // leaves slack for timer resolution.
        var gate = new GardarexCalmGate(12, TimeSpan.FromMilliseconds(200));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        await Task.WhenAll(gate.RunAsync("a", () => Task.FromResult(1)), gate.RunAsync("a", () => Task.FromResult(2)));
        Assert.True(watch.ElapsedMilliseconds >= 180);
    }

    [Theory]
    [InlineData(true, false, false, null, null, null, EV2pnBlockVerdict.NoInternet)]
    [InlineData(true, true, false, null, null, null, EV2pnBlockVerdict.Whitelist)]
    [InlineData(true, true, true, false, null, null, EV2pnBlockVerdict.ServerBlocked)]
    [InlineData(false, null, null, true, true, false, EV2pnBlockVerdict.Freeze)]
    [InlineData(false, null, null, true, false, null, EV2pnBlockVerdict.ProxyCut)]
    [InlineData(true, true, true, true, true, true, EV2pnBlockVerdict.Fine)]
    public void BlockCheckDecides(bool direct, bool? ru, bool? foreign, bool? server, bool? small, bool? large, EV2pnBlockVerdict verdict)
        => Assert.Equal(verdict, GardarexBlockCheck.Decide(direct, ru, foreign, server, small, large, 0));

    [Fact]
    public async Task BlockCheckRunsItsProbesAgainstLocalServers()
    {
        using var web = new LoopbackServer();
        web.Put("/", "ok");
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Copies are taken before the static arrays are overwritten, so finally can restore them
        // in place.
        var saved = (GardarexBlockCheck.RussianUrls.ToArray(), GardarexBlockCheck.ForeignUrls.ToArray());
        try
        {
            for (var i = 0; i < GardarexBlockCheck.RussianUrls.Length; i++) GardarexBlockCheck.RussianUrls[i] = web.Url + "/";
            // foreign sites down (a closed loopback port): the verdict is a whitelist, and no QUIC probe leaves the machine
            for (var i = 0; i < GardarexBlockCheck.ForeignUrls.Length; i++) GardarexBlockCheck.ForeignUrls[i] = "http://127.0.0.1:9/";
            var server = Vless();
            server.Address = "127.0.0.1";
            // The bare TcpListener accepts TCP connections, so the server probe finds the server
            // reachable without any HTTP.
            server.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var steps = new List<string>();
            // SyncProgress records each step at the moment it is reported, so steps is complete
            // when the assertions run.
            var report = await new GardarexBlockCheck(server, null, tun: false).RunAsync(new SyncProgress(steps.Add));
            Assert.Equal((true, false, true), (report.RussianSites, report.ForeignSites, report.ServerReachable));
            Assert.Equal(EV2pnBlockVerdict.Whitelist, report.Verdict);
            Assert.Contains("server", steps);
        }
        finally
        {
            listener.Stop();
            saved.Item1.CopyTo(GardarexBlockCheck.RussianUrls, 0);
            saved.Item2.CopyTo(GardarexBlockCheck.ForeignUrls, 0);
        }
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread. Unlike Progress&lt;T&gt;, it does not
    /// post to a context.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }

    [Fact]
    public async Task KillSwitchRulesNamesFiltersAndTheElevatedCommand()
    {
        // Surrounding spaces and quotes are dropped and the last path segment is kept, lowercased
        // and given ".exe". A path ending in a backslash has no name and yields null, and so does
        // a name containing "|".
        Assert.Equal("claude.exe", GardarexAppKillSwitch.Normalize(" \"C:\\Tools\\Claude\" "));
        Assert.Null(GardarexAppKillSwitch.Normalize("C:\\Tools\\"));
        Assert.Null(GardarexAppKillSwitch.Normalize("a|b"));

        var tunnel = GardarexAppKillSwitch.TunnelNetworks(new Config());
        Assert.Contains(tunnel, n => n.Address.ToString() == "172.18.0.1" && n.Prefix == 30);
        var filters = GardarexAppKillSwitch.Filters(["claude.exe"], tunnel);
        // One program over the default tunnel networks gives 12 filters, and every blocking filter
        // has weight 0. An empty program list gives no filters at all.
        Assert.Equal(12, filters.Count);
        Assert.All(filters.Where(f => !f.Permit), f => Assert.Equal(0, f.Weight));
        Assert.Empty(GardarexAppKillSwitch.Filters([], tunnel));

        var args = GardarexAppKillSwitch.Arguments(["claude.exe"], tunnel);
        // The argument line is split back into an array and then parsed as a command. It is
        // accepted with exit code 0, while "--autostart" is not taken as a kill-switch command.
        Assert.True(GardarexAppKillSwitch.TryRunCommand(SplitArgs(args), out var exit));
        Assert.Equal(0, exit);
        Assert.False(GardarexAppKillSwitch.TryRunCommand(["--autostart"], out _));

        string? applied = "old";
        var replaced = 0;
        Task<string?> Replace() { replaced++; return Task.FromResult<string?>("denied"); }
        // When the wanted spec differs from the applied one, Replace runs. Its error is returned
        // and the applied spec is cleared to null. When the specs are equal, nothing runs, so
        // replaced stays at 1.
        Assert.Equal("denied", await GardarexAppKillSwitch.SyncFiltersAsync("new", () => applied, s => applied = s, Replace));
        Assert.Null(applied);
        Assert.Null(await GardarexAppKillSwitch.SyncFiltersAsync("same", () => "same", s => applied = s, Replace));
        Assert.Equal(1, replaced);

        Assert.Equal("needs_confirmation", GardarexControlApp.DisconnectRefusal(false, true, default)!.Code);
        Assert.Null(GardarexControlApp.DisconnectRefusal(true, true, default));
        Assert.Equal((172, 30), (GardarexFirewall.ParseNetwork("172.18.0.1/30")!.Value.Address.GetAddressBytes()[0], GardarexFirewall.ParseNetwork("172.18.0.1/30")!.Value.Prefix));
        Assert.Null(GardarexFirewall.ParseNetwork("10.0.0.1/33"));
    }

    /// <summary>
    /// Each match is either a double-quoted run, returned without its quotes, or a run of non-space
    /// characters.
    /// </summary>
    private static string[] SplitArgs(string line)
        => System.Text.RegularExpressions.Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

    [Fact]
    public void TheVerdictNamesAHealthyConnectionConnected()
    {
        var ok = new GardarexConnectionSnapshot(true, false, ESysProxyType.ForcedChange, EV2pnCoreState.Running, EV2pnFailure.None, false, AvailabilityState.Available);
        var status = GardarexControlData.Status(ok, new AvailabilityCheckResult(), null, false, null, "", "gardarex-all");
        // The route argument "gardarex-all" comes back as route "all".
        Assert.Equal(("proxy-connected", true, "all"), (GardarexControlJson.String(status["verdict"]), GardarexControlJson.Bool(status["connected"]), GardarexControlJson.String(status["route"])));
        // Only the system proxy changes to ForcedClear, and that alone makes connected false.
        var off = ok with { SystemProxy = ESysProxyType.ForcedClear };
        Assert.False(GardarexControlJson.Bool(GardarexControlData.Status(off, new AvailabilityCheckResult(), null, false, null, "", "")["connected"]));
        // With TUN on the verdict reads VpnConnected. A start failure while the kill switch is
        // holding reads KillSwitch.
        Assert.Equal(EV2pnVerdict.VpnConnected, GardarexConnectionVerdict.Of(ok with { EnableTun = true }).Text);
        Assert.Equal(EV2pnVerdict.KillSwitch, GardarexConnectionVerdict.Of(off with { Failure = EV2pnFailure.StartFailed, KillSwitchHolding = true }).Text);
    }
}
