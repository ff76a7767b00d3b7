/*
 * Every test here shares AetherCoreManager.Instance, so the fixture stops all cores and clears the
 * key files after each test. The AetherCore collection keeps these tests from running in parallel
 * with the other Aether classes that use the same manager. Probes talk to an in-process
 * TcpListener, and standalone runs are given a body that returns at once. The speed-test split is
 * fed lookup delegates in place of stored subscriptions and groups.
 */
using System.Net;
using System.Net.Sockets;
using ServiceLib.Aether;
using ServiceLib.Resx;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Aether;

/// <summary>The rules the Aether jobs rest on: readiness probes, run admission, batch split, key checks.</summary>
[Collection("AetherCore")]
public class AetherRulesTests : IDisposable
{
    private readonly AetherCoreManager _cores = AetherCoreManager.Instance;

    public AetherRulesTests()
    {
        AetherStandIn.Ensure();
        AetherStandIn.ClearKeys();
    }

    public void Dispose()
    {
        _cores.StopAllAsync().GetAwaiter().GetResult();
        AetherStandIn.ClearKeys();
    }

    [Fact]
    public async Task SocksProbeAnswersOnlyAnAcceptedGreeting()
    {
        // Probe listens on a free loopback port, reads the three-byte greeting, writes the chosen
        // reply if there is one, then holds the connection for 500 ms so the 300 ms probe times
        // out instead of seeing a close; the finally block waits for the server task before
        // stopping the listener.
        async Task<bool> Probe(byte[]? reply)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var served = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                await client.GetStream().ReadExactlyAsync(new byte[3]);
                if (reply is not null) await client.GetStream().WriteAsync(reply);
                await Task.Delay(500);
            });
            try
            {
                return await new AetherSocksAnswers(TimeSpan.FromMilliseconds(300)).AnswersAsync(port);
            }
            finally
            {
                await served;
                listener.Stop();
            }
        }

        // Only the reply 5, 0 counts as an answer; 0xFF, silence and a port with nothing listening
        // all give false.
        Assert.True(await Probe([5, 0]));
        Assert.False(await Probe([5, 0xFF]));
        Assert.False(await Probe(null));
        Assert.False(await AetherCoreManager.AnswersSocksAsync(AetherPorts.PickLoopbackPort()));
    }

    [Fact]
    public async Task SocksProbeTakesALateAnswerOnTheKeptConnection()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var answers = new AetherSocksAnswers(TimeSpan.FromMilliseconds(300));
        // The accept is started before the probe but completed only after it, so the first probe
        // gets no reply and times out.
        var accepted = listener.AcceptTcpClientAsync();
        Assert.False(await answers.AnswersAsync(port));
        using var slow = await accepted;
        await slow.GetStream().ReadExactlyAsync(new byte[3]);
        await slow.GetStream().WriteAsync(new byte[] { 5, 0 });
        // Only one connection is ever accepted, so the second call can succeed only by reading the
        // late reply on the connection kept from the first call.
        Assert.True(await answers.AnswersAsync(port));
        listener.Stop();
    }

    [Fact]
    public async Task StandaloneRunsGiveWayToSessionsAndHolds()
    {
        AetherStandIn.WriteKeys(AetherPaths.WireGuardFile);
        var profile = AetherStandIn.Profile("wg");
        var run = new AetherStandaloneRun(AetherArguments.Build(profile, AetherPorts.PickLoopbackPort()), AetherRole.Test);
        // Block is the work given to each standalone run; it ignores the core's lines and returns
        // "ran" at once, so the outcome shows whether the run was admitted.
        Task<string> Block(System.Threading.Channels.ChannelReader<string> lines, CancellationToken ct) => Task.FromResult("ran");

        Assert.Null(await _cores.StartSessionAsync(AetherCore.Of(profile, AetherPorts.PickLoopbackPort())));
        // While a session runs, a standalone run is refused with Busy instead of waiting for the
        // session to end.
        Assert.Equal(AetherRunOutcome.Busy, (await _cores.RunStandaloneAsync(run, Block)).Outcome);
        // A scan of a protocol with the session's keys is refused by the editor before any run.
        var vm = new AddServerAetherViewModel(profile);
        await vm.Initialized;
        Assert.True(vm.ScanBlocked);
        await vm.ScanAsync();
        Assert.Equal(ResUI.MsgAetherScanBlocked, vm.Log.Entries.Last().Text);
        vm.OnClosed();

        // Inside the hold IsRunning is false and a scan run ends as Stopped; once the handle is
        // disposed, the same run completes as Done with the body's result.
        await using (await _cores.HoldAsync())
        {
            Assert.False(_cores.IsRunning);
            Assert.Equal(AetherRunOutcome.Stopped, (await _cores.RunStandaloneAsync(run with { Role = AetherRole.Scan }, Block)).Outcome);
        }
        Assert.Equal(new AetherRunResult<string>(AetherRunOutcome.Done, "ran"), await _cores.RunStandaloneAsync(run, Block));
    }

    [Fact]
    public async Task PsiphonChainIsReadyOnItsWordAndItsRegionsAreKept()
    {
        AetherStandIn.WriteKeys(AetherPaths.MasqueFile);
        var config = AppManager.Instance.Config;
        var kept = config.AetherItem;
        config.AetherItem = null;
        // A server list that is not a signed package is dropped, and the core runs without one.
        File.WriteAllText(AetherPaths.ActivePsiphonServersFile, "{\"data\":\"00\",\"signature\":\"AA==\"}");
        try
        {
            var core = AetherCore.Of(AetherStandIn.Profile("masque", e => e with { AetherPsiphon = "chain" }), AetherPorts.PickLoopbackPort());
            Assert.Null(await _cores.StartSessionAsync(core));
            // A Psiphon chain session is ready only when the core says so: NeedsWord is set, and
            // AwaitListeningAsync waits up to ten seconds until WordSeen becomes true.
            Assert.True(_cores.Session!.NeedsWord);
            Assert.True(await _cores.AwaitListeningAsync(TimeSpan.FromSeconds(10)));
            Assert.True(_cores.Session.WordSeen);
            Assert.DoesNotContain(AetherArguments.PsiphonServerEntries, _cores.Session.Arguments);
            // AetherItem was set to null above, so the stored regions can only come from this
            // session.
            Assert.Equal("AT,CA,DE,FR,GB,NL,US", config.AetherItem?.PsiphonRegions);
            // Clearing Psiphon data is refused while a session that uses it is running.
            Assert.Equal(AetherPsiphonClear.Blocked, _cores.ClearPsiphonData());
        }
        finally
        {
            // The session is stopped before the server file is deleted and the config's AetherItem
            // is put back.
            await _cores.StopSessionAsync();
            File.Delete(AetherPaths.ActivePsiphonServersFile);
            config.AetherItem = kept;
        }
    }

    [Fact]
    public async Task SpeedTestBatchHandsAetherChainsToTheAetherCore()
    {
        var aether = new ProfileItem { IndexId = "a", ConfigType = EConfigType.Aether };
        var group = new ProfileItem { IndexId = "g", ConfigType = EConfigType.PolicyGroup };
        var neighbour = new ProfileItem { IndexId = "n", ConfigType = EConfigType.VMess, Subid = "sub" };
        var plain = new ProfileItem { IndexId = "p", ConfigType = EConfigType.VMess };
        var sub = new SubItem { Id = "sub", PrevProfile = "exit-one" };
        // The three delegates answer the lookups TakeAsync makes: a subscription by id, a profile
        // by name, and the members of a group.
        var candidates = new AetherTestCandidates(
            id => Task.FromResult<SubItem?>(id == "sub" ? sub : null),
            name => Task.FromResult<ByName<ProfileItem>>(name == "exit-one" ? new ByName<ProfileItem>.One(aether) : ByName<ProfileItem>.None.Instance),
            g => Task.FromResult<IEnumerable<ProfileItem>>([plain, aether]));
        ServerTestItem Item(ProfileItem p) => new() { IndexId = p.IndexId, ConfigType = p.ConfigType, CoreType = ECoreType.Xray, Profile = p };
        var batch = new[] { aether, group, neighbour, plain }.Select(Item).ToList();

        // TakeAsync moves the Aether-bound items out of the batch and returns them. These are the
        // Aether profile, the group whose members include it, and the VMess profile whose
        // subscription's PrevProfile names an Aether profile. The plain VMess profile stays behind
        // for the normal test.
        var taken = await candidates.TakeAsync(ESpeedActionType.Realping, batch);

        Assert.Equal(["a", "g", "n"], taken.Select(t => t.IndexId));
        Assert.Equal(["p"], batch.Select(t => t.IndexId));
        var coreTest = new[] { aether, group }.Select(Item).ToList();
        // For AetherCoreTest only the Aether profile itself is taken, not the group that contains
        // it.
        Assert.Equal(["a"], (await candidates.TakeAsync(ESpeedActionType.AetherCoreTest, coreTest)).Select(t => t.IndexId));
    }

    [Fact]
    public void KeySettingsAreCheckedBeforeAnyRun()
    {
        // The base settings pass, and each case below changes one field to show which check
        // refuses it.
        var ok = new AetherKeysSettings { Kind = AetherKeyKind.Masque, EnrollAddress = "[2001:db8::1]:443", ApiSni = "example.com" };
        Assert.Null(AetherKeys.Problem(ok));
        Assert.Equal(AetherKeysProblem.InvalidEnrollAddress, AetherKeys.Problem(ok with { EnrollAddress = "api.example.com:70000" }));
        Assert.Equal(AetherKeysProblem.InvalidApiSni, AetherKeys.Problem(ok with { ApiSni = "192.0.2.1" }));
        Assert.Equal(AetherKeysProblem.InvalidFragment, AetherKeys.Problem(ok with { Fragment = true, FragmentSize = "30-10" }));
        Assert.Equal(AetherKeysProblem.InvalidFinalMask, AetherKeys.Problem(ok with { FinalMask = "[1]" }));
        Assert.Equal(AetherKeysProblem.InvalidCommand, AetherKeys.Problem(ok with { Command = "aether --bind 127.0.0.1:1" }));
        // With a command that only registers, the IP-address SNI that was refused above no longer
        // produces a problem.
        Assert.Null(AetherKeys.Problem(ok with { Command = "aether --register warp", ApiSni = "192.0.2.1" }));
        // When the command repeats --register, the second value decides the kind, which gives
        // WireGuard here.
        Assert.Equal(AetherKeyKind.WireGuard, AetherKeys.KindOf(AetherKeys.RunArguments(ok with { Command = "aether --register masque --register WARP" })));
        // Exit trims the node name, and with a final mask of {} the result equals an exit that has
        // only Node set.
        Assert.Equal(new AetherExit(Node: "exit"), (ok with { ExitNode = " exit ", FinalMask = "{}" }).Exit);
    }
}
