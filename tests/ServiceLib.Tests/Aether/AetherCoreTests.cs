using System.Net;
using ServiceLib.Aether;
using ServiceLib.Handler.Builder;
using ServiceLib.Resx;

namespace ServiceLib.Tests.Aether;

/// <summary>The runs of the aether core (the stand-in under stubs/aether), one at a time.</summary>
[CollectionDefinition("AetherCore", DisableParallelization = true)]
public class AetherCoreCollection;

[Collection("AetherCore")]
public class AetherCoreTests : IDisposable
{
    private readonly AetherCoreManager _cores = AetherCoreManager.Instance;

    /// <summary>
    /// With no keys at the start, a test gets only the identities it writes itself; the WireGuard
    /// error test depends on that.
    /// </summary>
    public AetherCoreTests()
    {
        AetherStandIn.Ensure();
        AetherStandIn.ClearKeys();
    }

    public void Dispose()
    {
        // Dispose is synchronous, so it blocks until every core is stopped before the next test
        // starts.
        _cores.StopAllAsync().GetAwaiter().GetResult();
        AetherStandIn.ClearKeys();
    }

    [Fact]
    public async Task SessionStartsListensAndStops()
    {
        AetherStandIn.WriteKeys(AetherPaths.MasqueFile);
        var port = AetherPorts.PickLoopbackPort();
        var lines = new List<string>();
        // Lines may arrive from other threads, so the list is locked both when added to and when
        // read.
        _cores.Relay = line => { lock (lines) lines.Add(line); return Task.CompletedTask; };
        var basic = AppManager.Instance.Config.CoreBasicItem;
        var level = basic.Loglevel;
        // The core logs at the app's level; at info it names the gateway it selected.
        basic.Loglevel = "info";
        try
        {
            var core = AetherCore.Of(AetherStandIn.Profile("masque"), port);

            // A null result means the session started without error.
            Assert.Null(await _cores.StartSessionAsync(core));
            Assert.True(await _cores.AwaitListeningAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal((AetherProtocol.Masque, port), (_cores.Session!.Protocol, _cores.Session.Port));
            // Null here means the core is ready to be tested.
            Assert.Null(await _cores.AwaitTestableAsync());
            Assert.True(await AetherCoreManager.AnswersSocksAsync(port));
            lock (lines) Assert.Contains(lines, line => line.StartsWith("[aether] selected MASQUE gateway "));

            await _cores.StopSessionAsync();
            Assert.False(_cores.IsRunning);
            // Once stopped, nothing answers SOCKS on the port any more.
            Assert.False(await AetherCoreManager.AnswersSocksAsync(port));
        }
        finally
        {
            _cores.Relay = null;
            basic.Loglevel = level;
        }
    }

    [Fact]
    public async Task SessionThatEndsOnItsOwnReportsTheCoreError()
    {
        // Asynchronous continuations keep the test's awaiting code from running inside the
        // manager's event call.
        var ended = new TaskCompletionSource<AetherSessionEnded>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task OnEnded(AetherSessionEnded e) { ended.TrySetResult(e); return Task.CompletedTask; }
        _cores.SessionEnded += OnEnded;
        try
        {
            // No WireGuard key: the core refuses to run and says why.
            Assert.Null(await _cores.StartSessionAsync(AetherCore.Of(AetherStandIn.Profile("wg"), AetherPorts.PickLoopbackPort()), generation: 7));
            // The start itself still reports no error; the failure arrives later through
            // SessionEnded.
            var end = await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));

            // The generation passed to the start comes back with the end, along with the core's
            // exit code 1.
            Assert.Equal((7L, 1), (end.Generation, end.ExitCode));
            // The message wraps the core's own error line in the app's stopped-with-error text;
            // StoppedMessage returns the same text.
            Assert.Equal(string.Format(ResUI.MsgAetherCoreStoppedWithError, "Error: no WARP identity in aether-wg.toml; run with --register wg"), end.Message);
            Assert.Equal(end.Message, _cores.StoppedMessage());
            Assert.False(_cores.IsRunning);
        }
        finally
        {
            _cores.SessionEnded -= OnEnded;
        }
    }

    [Fact]
    public async Task KeyRunEnrollsAndPutsTheKeysInPlace()
    {
        var output = new List<string>();
        var settings = new AetherKeysSettings { Kind = AetherKeyKind.Gool };

        // Gool needs two WireGuard identities, the main and the inner one, and no MASQUE identity.
        var keys = await AetherIdentityManager.RenewAsync(AetherKeyKind.Gool, AetherKeys.Arguments(settings), null, output.Add, default);

        Assert.NotNull(keys);
        var identities = keys.ToDictionary(key => key.File, key => key.Identity);
        Assert.NotNull(identities[AetherPaths.WireGuardFile]);
        Assert.NotNull(identities[AetherPaths.WireGuardInnerFile]);
        Assert.Null(identities[AetherPaths.MasqueFile]);
        Assert.Matches("^172\\.16\\.0\\.", identities[AetherPaths.WireGuardFile].Ipv4);
        Assert.Contains(output, line => line.Contains("registered aether-wg-secondary.toml"));
        // After renewal, no file needed by a gool command line is missing.
        Assert.Empty(await AetherIdentityManager.MissingAsync(AetherIdentityManager.FilesNeededBy(AetherArguments.Build(AetherStandIn.Profile("gool"), 10819))));
        var status = await AetherIdentityManager.StatusAsync(AetherProtocol.Gool);
        // The status reports the inner identity as its Secondary.
        Assert.Equal(identities[AetherPaths.WireGuardInnerFile], status.Secondary);
    }

    [Fact]
    public async Task CoreStartRunsTheAetherCoreBehindXrayThroughItsExit()
    {
        AetherStandIn.WriteKeys(AetherPaths.MasqueFile);
        using var server = new Velo.LoopbackServer();
        var web = server.Port;
        var config = AppManager.Instance.Config;
        var local = config.Inbound[0].LocalPort;
        // Moves the shared inbound to a free port and restores it in finally.
        config.Inbound[0].LocalPort = AetherPorts.PickLoopbackPort();
        try
        {
            var profile = AetherStandIn.Profile("masque");
            // The first final-mask preset gives the profile an exit.
            profile.Finalmask = Global.FinalMaskPresets[0].Item2;
            Assert.Equal(0, await ConfigHandler.AddServer(config, profile));
            var built = await CoreConfigContextBuilder.BuildAll(config, profile);

            // Loading the built context starts Xray, and through it the aether core.
            await CoreManager.Instance.LoadCore(built.MainResult.Context, null);

            Assert.True(await _cores.AwaitListeningAsync(TimeSpan.FromSeconds(10)));
            // The profile's final mask made an exit, and the core dials out through it.
            Assert.NotNull(AetherCoreLoad.UpstreamPort(_cores.Session!.Core));
            // Apart from --upstream, the running core's arguments equal those built directly from
            // the profile for its listen port.
            Assert.Equal(AetherCore.Of(profile, _cores.ListenPort).Arguments, AetherArguments.WithoutOption(_cores.Session.Core.Arguments, "--upstream"));
            using var client = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{config.Inbound[0].LocalPort}") });
            // A request through Xray's SOCKS inbound reaches the loopback web server, which
            // answers 204.
            Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync($"http://127.0.0.1:{web}/")).StatusCode);

            await CoreManager.Instance.CoreStop();
            // Stopping the main core also stops the aether session.
            Assert.False(_cores.IsRunning);
        }
        finally
        {
            config.Inbound[0].LocalPort = local;
        }
    }
}
