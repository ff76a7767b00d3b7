/*
 * Covers the pieces around the core and the network. GardarexCoreWatch is static state through its
 * states, restart ladder and failure record; GardarexRestartPolicy's delay timing is tested apart
 * from it. The other tests cover the port wait that only stops its own core, the reload gate, the
 * run trail file, debounced network signals, interface readiness and snapshot diffs, IP lookup
 * with fallback against a loopback server, and diagnostics text. Much of this is process-wide
 * static state, hence the shared collection.
 */
namespace ServiceLib.Tests.Gardarex;

/// <summary>Core life-cycle and restart ladder, port wait, reload gate, run trail; network watch, readiness and snapshot; IP lookup; diagnostics.</summary>
[Collection("Gardarex control")]
public sealed class CoreAndNetworkTests
{
    [Fact]
    public void TheCoreWatchFollowsTheLifeCycleAndTheRestartLadderRunsOut()
    {
        var states = new List<EV2pnCoreState>();
        // Every state change is collected so the test can later check that Restarting was raised.
        using var watching = GardarexCoreWatch.StateChanged.AsObservable().Subscribe(new Observer(states.Add));
        GardarexCoreWatch.MarkStarting();
        // The problem is noted before the failure is marked. The FailureCause checked later comes
        // from the second note, made just before MarkFailed.
        GardarexCoreWatch.NoteProblem("bind: address already in use", EV2pnFailureCause.PortBusy);
        GardarexCoreWatch.MarkRunning();
        var delays = new List<TimeSpan?>();
        // All six restart attempts are granted. The first five delays are 1, 2, 5, 15 and 30
        // seconds, and the sixth has no delay (null).
        for (var i = 0; i < 6; i++)
        {
            Assert.True(GardarexCoreWatch.TryBeginRestart(out var delay));
            delays.Add(delay);
            GardarexCoreWatch.MarkStarting();
            GardarexCoreWatch.MarkRunning();
        }
        Assert.Equal([1, 2, 5, 15, 30], delays.Take(5).Select(d => (int)d!.Value.TotalSeconds));
        Assert.Null(delays[5]);
        GardarexCoreWatch.NoteProblem("bind: address already in use", EV2pnFailureCause.PortBusy);
        GardarexCoreWatch.MarkFailed(EV2pnFailure.KeepsStopping, error: new GardarexCoreError("port_in_use", "listen tcp 127.0.0.1:10808"));
        Assert.Equal((EV2pnCoreState.Failed, EV2pnFailure.KeepsStopping, "port_in_use"), (GardarexCoreWatch.State, GardarexCoreWatch.Failure, GardarexCoreWatch.CoreError?.Code));
        Assert.Equal(EV2pnFailureCause.PortBusy, GardarexCoreWatch.FailureCause);
        Assert.Contains(EV2pnCoreState.Restarting, states);
        // After MarkFailed no restart is granted until ClearFailure, which also puts the state
        // back to Stopped.
        Assert.False(GardarexCoreWatch.TryBeginRestart(out _));
        GardarexCoreWatch.ClearFailure();
        Assert.Equal(EV2pnCoreState.Stopped, GardarexCoreWatch.State);

        // Each Started followed by an early NextDelay climbs the ladder: 1 s, then 2 s. A run that
        // lasted 61 s resets it to 1 s.
        var policy = new GardarexRestartPolicy();
        var t0 = DateTime.UtcNow;
        policy.Started(t0);
        Assert.Equal(1, policy.NextDelay(t0.AddSeconds(5))!.Value.TotalSeconds);
        policy.Started(t0);
        Assert.Equal(2, policy.NextDelay(t0.AddSeconds(5))!.Value.TotalSeconds);
        policy.Started(t0);
        Assert.Equal(1, policy.NextDelay(t0.AddSeconds(61))!.Value.TotalSeconds);
        // The Replace lets the check pass whether the description says "local port is taken" or
        // "port is taken".
        Assert.Contains("port is taken", GardarexCoreError.Describe("port_in_use", default)!.Replace("local port is taken", "port is taken"));
    }

    /// <summary>
    /// Adapts a callback to IObserver so Subscribe can feed the list; completion and errors are
    /// ignored.
    /// </summary>
    private sealed class Observer(Action<EV2pnCoreState> next) : IObserver<EV2pnCoreState>
    {
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(EV2pnCoreState value) => next(value);
    }

    [Fact]
    public async Task PortWaitStopsOnlyItsOwnCoreAndTheReloadGateRunsOneReloadAtATime()
    {
        var busy = true;
        var own = new GardarexPortHolder(4242, "/app/bin/xray/xray");
        var killed = new List<int>();
        // The holder's path lies under /app/bin, so it counts as this app's core and is killed.
        // The kill delegate also frees the port, so the wait reports the port free and killed.
        var result = await GardarexPortWait.WaitFreeAsync(10808, "/app/bin", _ => busy, _ => own, pid => { killed.Add(pid); busy = false; return true; },
            _ => Task.CompletedTask, tries: 2);
        Assert.Equal((true, true), (result.Free, result.Killed));
        Assert.Equal([4242], killed);

        busy = true;
        // The holder's path lies outside /app/bin, and its kill delegate throws. A passing run
        // therefore proves a foreign process is never killed, and the port stays busy.
        var foreign = await GardarexPortWait.WaitFreeAsync(10808, "/app/bin", _ => true, _ => new GardarexPortHolder(7, "/usr/bin/other"), _ => throw new InvalidOperationException(),
            _ => Task.CompletedTask, tries: 1);
        Assert.False(foreign.Free);
        Assert.Equal("other (pid 7)", foreign.Holder!.Describe());

        // Port 0 makes the system choose a free port. The owner lookup must then find this test
        // process.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(GardarexConnection.LocalPortBusy(port));
        Assert.Equal(Environment.ProcessId, GardarexPortOwner.Find(port)?.Pid);
        listener.Stop();

        var gate = new GardarexReloadGate();
        var running = 0;
        var most = 0;
        var runs = 0;
        var release = new TaskCompletionSource();
        async Task Reload()
        {
            most = Math.Max(most, Interlocked.Increment(ref running));
            runs++;
            await release.Task;
            Interlocked.Decrement(ref running);
        }
        gate.Request();
        // The second RunAsync completes while the first reload is still blocked on release.
        // Running never goes above one, yet both requests lead to a reload, two runs in all.
        var first = gate.RunAsync(Reload);
        gate.Request();
        var second = gate.RunAsync(Reload);
        await second;
        release.SetResult();
        await first;
        Assert.Equal((1, 2), (most, runs));
    }

    [Fact]
    public void TheRunTrailRecordsTheRunAndItsPhases()
    {
        // Begin writes run.txt in the log folder with this process id, and MarkExiting records the
        // exit in the same file.
        GardarexRunTrail.Begin();
        GardarexRunTrail.Phase("config");
        GardarexRunTrail.MarkExiting();
        var record = File.ReadAllText(Utils.GetLogPath("run.txt"));
        Assert.Contains(Environment.ProcessId.ToString(), record);
        Assert.Contains("Exiting", record, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("config 1.5 s, window 0.2 s (the process began 1234 s after Windows did)",
            GardarexRunTrail.FormatPhases([("config", TimeSpan.FromSeconds(1.5)), ("window", TimeSpan.FromSeconds(0.2))], TimeSpan.FromSeconds(1234)));
    }

    [Fact]
    public async Task NetworkWatchWaitsForQuietAndFoldsABurstIntoOneCall()
    {
        var settled = new List<string>();
        var gates = new List<TaskCompletionSource>();
        // The quiet period is 3 s, but the injected wait is a TaskCompletionSource cancelled with
        // its token. The test therefore decides when a quiet period ends.
        using var watch = new GardarexNetworkWatch(r => { settled.Add(r); return Task.CompletedTask; }, TimeSpan.FromSeconds(3),
            (_, ct) => { var g = new TaskCompletionSource(); ct.Register(() => g.TrySetCanceled()); gates.Add(g); return g.Task; });
        var a = watch.SignalAsync("network address changed");
        var b = watch.SignalAsync("network lost");
        // Only the newest wait is completed. The two signals end in one settle call that carries
        // the first reason.
        gates[^1].SetResult();
        await Task.WhenAll(a, b);
        Assert.Equal(["network address changed"], settled);

        // A time 45 minutes ahead is treated as a wake and starts one more wait, the third.
        watch.CheckForWake(DateTime.UtcNow.AddMinutes(45));
        Assert.Equal(3, gates.Count);

        Assert.True(GardarexNetworkReady.HasRoute([new(System.Net.NetworkInformation.OperationalStatus.Up, System.Net.NetworkInformation.NetworkInterfaceType.Ethernet, true, true)]));
        // An interface that is up but of Tunnel type alone does not count as a route.
        Assert.False(GardarexNetworkReady.HasRoute([new(System.Net.NetworkInformation.OperationalStatus.Up, System.Net.NetworkInformation.NetworkInterfaceType.Tunnel, true, true)]));
        // The readiness check never succeeds, so WaitAsync, polling every 10 ms, gives up after 50
        // ms and returns null.
        Assert.Null(await GardarexNetworkReady.WaitAsync(TimeSpan.FromMilliseconds(50), () => false, TimeSpan.FromMilliseconds(10)));
        Assert.Equal("now up: wlan0, no longer up: eth0", GardarexNetworkSnapshot.Diff(["eth0"], ["wlan0"]));
        Assert.Equal("the adapters up are the same as before", GardarexNetworkSnapshot.Diff(["eth0"], ["eth0"]));
    }

    [Fact]
    public async Task IpLookupFallsBackToTheSecondServiceAndDiagnosticsReadsAsText()
    {
        using var server = new LoopbackServer();
        // Only /sb is given a body. The first service, pointed at /who, has nothing to answer, so
        // the lookup must use the second.
        server.Put("/sb", """{"ip":"203.0.113.7","country":"Germany","country_code":"DE","city":"Berlin","asn":64500,"organization":"Example","timezone":"Europe/Berlin","offset":3600}""");
        // The service URLs are static, so they are put back in finally for later tests.
        var saved = (GardarexIpLookup.IpWhoUrl, GardarexIpLookup.IpSbUrl);
        try
        {
            GardarexIpLookup.IpWhoUrl = server.Url + "/who";
            GardarexIpLookup.IpSbUrl = server.Url + "/sb";
            var report = await GardarexIpLookup.LookUpAsync(askDirect: true);
            Assert.Equal(("203.0.113.7", "DE"), (report.Direct!.Ip, report.Direct.CountryCode));
            Assert.False(report.ViaProxy);
        }
        finally
        {
            (GardarexIpLookup.IpWhoUrl, GardarexIpLookup.IpSbUrl) = saved;
        }
        // An ipwho answer with success set to false is rejected as null.
        Assert.Null(GardarexIpLookup.ParseIpWho("""{"success":false,"ip":"1"}"""));
        // The reputation answer keys its details by the IP looked up, so the IP must be passed in
        // to read them.
        Assert.Equal((true, "VPN", 66), GardarexIpLookup.ParseReputation("""{"status":"ok","203.0.113.7":{"proxy":"yes","type":"VPN","risk":66}}""", "203.0.113.7") is { } r ? (r.Proxy!.Value, r.Kind, r.Risk!.Value) : default);

        // A noted network event must then appear in the formatted diagnostics, together with the
        // TimedOut check state.
        GardarexDiagnostics.NoteNetworkEvent("network lost");
        var snapshot = await GardarexDiagnostics.CollectAsync(new Config(), new AvailabilityCheckResult { State = AvailabilityState.TimedOut }, DateTime.UtcNow, "custom");
        var text = GardarexDiagnostics.Format(snapshot);
        Assert.StartsWith("Gardarex diagnostics", text);
        Assert.Contains("network lost", text);
        Assert.Contains("TimedOut", text);
    }
}
