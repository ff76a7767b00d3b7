using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using ServiceLib.Common;
using ServiceLib.Resx;

namespace ServiceLib.Aether;

/// <summary>
/// Runs the downloaded core: the session core that carries the apps' traffic, and the
/// standalone cores that the exit test, the scan and key generation run on their own.
/// One standalone core runs at a time.
/// </summary>
public sealed class AetherCoreManager
{
    /// The timeout of one SOCKS probe.
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(1);

    /// How often the SOCKS port of a starting core is probed.
    public static readonly TimeSpan ReadyPoll = TimeSpan.FromMilliseconds(500);

    /// One round of <see cref="AwaitWarmUpAsync"/>.
    public static readonly TimeSpan WarmUpRound = TimeSpan.FromSeconds(30);

    /// The time budget of an exit-node test.
    public static readonly TimeSpan TestBudget = TimeSpan.FromSeconds(12);

    /// A core that ends within this time without any output is taken as one that could not start.
    public static readonly TimeSpan StartWindow = TimeSpan.FromSeconds(1);

    /// The SOCKS client behind the probes and the warm-up.
    private static readonly AetherSocksAnswers SocksAnswers = new(ProbeTimeout);

    private static readonly Lazy<AetherCoreManager> _instance = new(() => new AetherCoreManager(AetherCoreHost.Default()));

    private const string PsiphonPublicKey = "MIICIDANBgkqhkiG9w0BAQEFAAOCAg0AMIICCAKCAgEAt7Ls+/39r+T6zNW7GiVpJfzq/xvL9SBH5rIFnk0RXYEYavax3WS6HOD35eTAqn8AniOwiH+DOkvgSKF2caqk/y1dfq47Pdymtwzp9ikpB1C5OfAysXzBiwVJlCdajBKvBZDerV1cMvRzCKvKwRmvDmHgphQQ7WfXIGbRbmmk6opMBh3roE42KcotLFtqp0RRwLtcBRNtCdsrVsjiI1Lqz/lH+T61sGjSjQ3CHMuZYSQJZo/KrvzgQXpkaCTdbObxHqb6/+i1qaVOfEsvjoiyzTxJADvSytVtcTjijhPEV6XskJVHE1Zgl+7rATr/pDQkw6DPCNBS1+Y6fy7GstZALQXwEDN/qhQI9kWkHijT8ns+i1vGg00Mk/6J75arLhqcodWsdeG/M/moWgqQAnlZAGVtJI1OgeF5fsPpXu4kctOfuZlGjVZXQNW34aOzm8r8S0eVZitPlbhcPiR4gT/aSMz/wd8lZlzZYsje/Jr8u/YtlwjjreZrGRmG8KMOzukV3lLmMppXFMvl4bxv6YFEmIuTsOhbLTwFgh7KYNjodLj/LsqRVfwz31PgWQFTEPICV7GCvgVlPRxnofqKSjgTWI4mxDhBpVcATvaoBl1L/6WLbFvBsoAUBItWwctO2xalKxF5szhGm8lccoc5MZr8kfE0uxMgsxz4er68iCID+rsCAQM=";

    private readonly AetherCoreHost _host;

    /// The running session, or absent.
    private AetherSession? _session;

    /// The standalone run that is up, at most one at a time.
    private Standalone? _run;

    /// While set, a session is about to start and no exit test may begin. Under the lock.
    private bool _sessionStarting;

    /// Every standalone run is held back while this is above zero. Under the lock.
    private int _holds;

    private readonly object _gate = new();

    /// Serializes <see cref="StartSessionAsync"/> and <see cref="StopSessionAsync"/>.
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    /// Turns of the standalone runs, one at a time.
    private readonly SemaphoreSlim _exitTurns = new(1, 1);

    private string _stoppedMessage = ResUI.MsgAetherCoreStopped;

    /// Cancelled together with every standalone run, and replaced at every stop so that
    /// later runs start again.
    private CancellationTokenSource _stopAll = new();

    public AetherCoreManager(AetherCoreHost host)
    {
        _host = host;
    }

    /// The shared core-manager instance.
    public static AetherCoreManager Instance => _instance.Value;

    /// The port the SOCKS5 listener is built on.
    public int ListenPort => _host.ListenPort();

    /// The second SOCKS port of the same listener.
    public int SecondarySocksPort => AetherPorts.SecondarySocksPortOf(ListenPort);

    /// The running session, or null.
    public AetherSession? Session => Volatile.Read(ref _session);

    /// Whether a session is running.
    public bool IsRunning => Session is not null;

    /// The session core's own process id, or null.
    public int? SessionProcessId
    {
        get
        {
            try
            {
                return Session?.Process?.Id;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    /// Whether a session start is under way.
    public bool SessionStarting
    {
        get
        {
            lock (_gate)
            {
                return _sessionStarting;
            }
        }
    }

    /// Whether a standalone core is up: a test, scan or key run.
    public bool IsStandaloneRunning => Volatile.Read(ref _run) is not null;

    /// Receives every line of the cores' output.
    public Func<string, Task>? Relay { get; set; }

    /// The running session core ended on its own, without a stop request from here.
    public event Func<AetherSessionEnded, Task>? SessionEnded;

    /// The session was set or cleared.
    public event Action? SessionChanged;

    /// The log tag of a core's role.
    public static string SourceOf(AetherRole role) => role switch
    {
        AetherRole.Test => "aether-test",
        AetherRole.Scan => "aether-scan",
        AetherRole.Key => "aether-key",
        _ => "aether",
    };

    /// Starts the session core, ending the previous one first. Returns the localized reason
    /// when it did not start, otherwise null.
    public async Task<string?> StartSessionAsync(AetherCore core, long generation = 0, CancellationToken ct = default)
    {
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await EndSessionAsync().ConfigureAwait(false);

            var level = AetherArguments.SessionLogLevel(core.Arguments, _host.AppLogLevel());
            IReadOnlyList<string> arguments;
            IAetherCoreProcess process;
            try
            {
                arguments = PrepareArguments(AetherArguments.WithLogLevel(core.Arguments, level));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A working folder that cannot be prepared leaves the session down.
                Logging.SaveLog("AetherCore: the working folder of the core could not be prepared", ex);
                return ResUI.MsgAetherCoreCannotStart;
            }
            var session = new AetherSession(core, arguments, generation);

            // The session is published and the starting flag cleared together under the lock, so
            // an exit test sees either the start window or the session and never a gap between
            // them.
            lock (_gate)
            {
                _session = session;
                _sessionStarting = false;
            }

            RaiseSessionChanged();
            try
            {
                // The Psiphon folder is moved before the core spawns so the core finds its
                // datastore in the new place.
                PsiphonStateDir(_host.Folders.ConfigDir, _host.Folders.WorkDir);
                ReapLeftovers();
                process = _host.Spawn(AetherProcess.StartInfo(_host.Folders, arguments, AetherRole.Session), line =>
                {
                    // The line callback can run before Attach below; Saw may already report a
                    // chain end, and Attach returns one seen before the process was known.
                    var end = session.Saw(line);
                    RelayLine(SourceOf(AetherRole.Session), line);
                    if (end is not null)
                    {
                        EndForChain(session, end);
                    }
                });
                // The lifetime is timed from the spawn so CouldNotStart measures how long the core
                // itself lived.
                session.Lifetime.Restart();
            }
            catch (Exception ex) when (IsStartFailure(ex))
            {
                Logging.SaveLog("AetherCore: failed to launch the core", ex);
                lock (_gate)
                {
                    // Cleared only when still this session, so a newer session set in the meantime
                    // is not dropped.
                    if (ReferenceEquals(_session, session))
                    {
                        _session = null;
                    }
                }

                RaiseSessionChanged();
                return ResUI.MsgAetherCoreCannotStart;
            }

            var attached = session.Attach(process);
            _host.Adopt?.Invoke(process);
            if (_host.UsesPidFiles)
            {
                AetherLeftovers.Write(_host.Folders.SessionPidFile, process);
            }

            // Not awaited: the watch runs for the whole life of the core and reports an end on its
            // own.
            WatchAsync(session, process);
            if (attached is not null)
            {
                EndForChain(session, attached);
            }

            return null;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// Ends the session core when Tor or Psiphon inside the tunnel has ended, unless a stop
    /// was already requested.
    private void EndForChain(AetherSession session, Aether.IAetherCoreProcess process)
    {
        // A session stopped from here is already being ended; ending it again for the chain would
        // only double the kill.
        if (session.StopRequested)
        {
            return;
        }

        Logging.SaveLog("AetherCore: ending the session core, Tor or Psiphon inside the tunnel has ended");
        _ = EndProcessAsync(process, SourceOf(AetherRole.Session));
    }

    public async Task StopSessionAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            await EndSessionAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// Waits until the session core's port answers; false when there is no session or it ends.
    public Task<bool> AwaitListeningAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        var session = Session;
        return session is null ? Task.FromResult(false) : AwaitListeningAsync(session, timeout, ct);
    }

    /// Waits, round by round, until the session's core listens, the session is replaced or
    /// the wait is cancelled, and tells what came of it.
    public async Task<AetherWarmUpOutcome> AwaitWarmUpAsync(AetherSession session, CancellationToken ct = default)
    {
        var listening = false;
        // Each round waits up to WarmUpRound; the loop stops once the port answers, the session is
        // replaced or the wait is cancelled.
        while (!ct.IsCancellationRequested && !listening && IsCurrent(session))
        {
            listening = await AwaitListeningAsync(session, WarmUpRound, ct).ConfigureAwait(false);
        }

        // A warm-up counts as active only when it was not cancelled and the session was not
        // stopped from here; otherwise it is Abandoned whatever the port said.
        return WarmUpOutcome(listening, !ct.IsCancellationRequested && !session.StopRequested, serviceRunning: true);
    }

    /// Waits until the current session's core is testable and answers why it is not: null
    /// when it is or no session runs, the connecting message while it is still coming up,
    /// or the stopped message.
    public async Task<string?> AwaitTestableAsync(CancellationToken ct = default)
    {
        if (Session is null)
        {
            return null;
        }

        var testable = await AwaitReadyAsync(
            _host.TestWait,
            ReadyPoll,
            () => IsRunning || SessionStarting,
            async token =>
            {
                var current = Session;
                // The port only counts once the session has seen its word in the output; an open
                // port before that does not make the core testable.
                return current is not null && current.WordSeen && await AnswersSocksAsync(current.Port, token).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
        if (testable)
        {
            return null;
        }

        return IsRunning || SessionStarting ? ResUI.MsgAetherConnecting : ResUI.MsgAetherCoreStopped;
    }

    /// The message of the last end of the session core.
    public string StoppedMessage()
    {
        lock (_gate)
        {
            return _stoppedMessage;
        }
    }

    /// Runs a standalone core — a test, scan or key run — through its exit, if any, and hands
    /// its output lines to <paramref name="block"/>. The outcome is <see cref="AetherRunOutcome.Done"/>
    /// with the block's value, <see cref="AetherRunOutcome.Busy"/> when a test is asked while
    /// another core runs, and <see cref="AetherRunOutcome.Stopped"/> when
    /// <see cref="StopAllAsync"/> or a hold stopped it.
    public async Task<AetherRunResult<T>> RunStandaloneAsync<T>(AetherStandaloneRun run, Func<ChannelReader<string>, CancellationToken, Task<T>> block, CancellationToken ct = default)
    {
        if (run.Role == AetherRole.Session)
        {
            throw new ArgumentException("A session core is no core of its own", nameof(run));
        }

        CancellationTokenSource stopAll;
        lock (_gate)
        {
            // While a hold is up no standalone run starts; it answers Stopped without waiting for
            // a turn.
            if (_holds > 0)
            {
                return new AetherRunResult<T>(AetherRunOutcome.Stopped, default!);
            }

            stopAll = _stopAll;
        }

        using (var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct, stopAll.Token))
        {
            try
            {
                if (run.Role is AetherRole.Test)
                {
                    // A test does not queue: with a zero timeout it answers Busy at once when
                    // another standalone run holds the turn.
                    if (!await _exitTurns.WaitAsync(0, waiting.Token).ConfigureAwait(false))
                    {
                        return new AetherRunResult<T>(AetherRunOutcome.Busy, default!);
                    }
                }
                else
                {
                    await _exitTurns.WaitAsync(waiting.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return new AetherRunResult<T>(AetherRunOutcome.Stopped, default!);
            }
        }

        // This token is linked only to the caller's, not to _stopAll; a stop reaches the run
        // through Standalone.StopWithAll, which cancels this source.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Standalone state;
        lock (_gate)
        {
            state = new Standalone(run.Role, cancellation);
            // A stop or a hold that came in while waiting for the turn ends the run here.
            if (_holds > 0 || !ReferenceEquals(_stopAll, stopAll))
            {
                _exitTurns.Release();
                return new AetherRunResult<T>(AetherRunOutcome.Stopped, default!);
            }

            // An exit test never runs beside a session or a session start; scans and key runs are
            // not held back this way.
            if (run.Role == AetherRole.Test && (_sessionStarting || _session is not null))
            {
                _exitTurns.Release();
                return new AetherRunResult<T>(AetherRunOutcome.Busy, default!);
            }

            _run = state;
        }

        try
        {
            IAetherExit? exit = null;
            IAsyncDisposable? ownXray = null;
            var (opened, result) = await InExitAsync(
                async () =>
                {
                    if (run.OwnXray is not null)
                    {
                        ownXray = await run.OwnXray(cancellation.Token).ConfigureAwait(false);
                        // The run's own Xray opens no exit port: 0 means run with the arguments
                        // unchanged, and null means it did not come up and the run ends as NoExit.
                        return ownXray is null ? null : 0;
                    }

                    if (run.Exit is null)
                    {
                        return 0;
                    }

                    exit = await _host.OpenExit(run.Exit, run.Role, cancellation.Token).ConfigureAwait(false);
                    return exit?.Port;
                },
                async () =>
                {
                    if (ownXray is not null)
                    {
                        await ownXray.DisposeAsync().ConfigureAwait(false);
                    }

                    if (exit is not null)
                    {
                        await exit.DisposeAsync().ConfigureAwait(false);
                    }
                },
                port =>
                {
                    // Port 0 keeps the run's arguments as they are; any other port is put into the
                    // arguments so the core dials out through the exit.
                    var own = port == 0 ? run.Arguments : AetherArguments.StandaloneArguments(run.Arguments, port);
                    return RunCoreAsync(state, run, own, block, cancellation.Token);
                },
                cancellation.Token).ConfigureAwait(false);
            // A run stopped with every core answers Stopped even when the block gave a value; that
            // value is passed along.
            if (state.StoppedWithAll)
            {
                return new AetherRunResult<T>(AetherRunOutcome.Stopped, result is not null ? result.Value : default!);
            }

            if (!opened)
            {
                Logging.SaveLog(run.Exit is not null
                    ? $"AetherCore: the exit-node {SourceOf(run.Role)} dials out through gives no outbound: no profile or several have its name, it gives none, or its ECH outbound is unusable; no core runs"
                    : $"AetherCore: the Xray {SourceOf(run.Role)} dials out through did not come up; no core runs");
                return new AetherRunResult<T>(AetherRunOutcome.NoExit, default!);
            }

            return result!;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && state.StoppedWithAll)
        {
            Logging.SaveLog($"AetherCore: the {SourceOf(run.Role)} core was stopped with every other core");
            return new AetherRunResult<T>(AetherRunOutcome.Stopped, default!);
        }
        finally
        {
            // The turn is released last, after _run is cleared and Ended completes, so the next
            // run never sees this one as still up.
            Volatile.Write(ref _run, null);
            state.Ended.TrySetResult();
            _exitTurns.Release();
        }
    }

    /// Convenience over <see cref="RunStandaloneAsync{T}(AetherStandaloneRun, Func{ChannelReader{string}, CancellationToken, Task{T}}, CancellationToken)"/>:
    /// waits for the first line of the core that <paramref name="match"/> hits, within the timeout.
    public Task<AetherRunResult<T>> RunUntilAsync<T>(AetherStandaloneRun run, TimeSpan timeout, Func<string, T?> match, CancellationToken ct = default)
        where T : class
    {
        return RunStandaloneAsync(run, (lines, token) => FirstMatchAsync(lines, match, timeout, token), ct);
    }

    /// The first line's match of <paramref name="match"/>, or null when the lines end or the
    /// timeout runs out.
    public static async Task<T?> FirstMatchAsync<T>(ChannelReader<string> lines, Func<string, T?> match, TimeSpan timeout, CancellationToken ct = default)
        where T : class
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            deadline.CancelAfter(timeout);
            await foreach (var line in lines.ReadAllAsync(deadline.Token).ConfigureAwait(false))
            {
                var hit = match(line);
                if (hit is not null)
                {
                    return hit;
                }
            }

            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// Marks a session start as under way, cancels a running exit test and waits, bounded,
    /// for the standalone run that is up to end.
    public async Task CancelProbesAsync(TimeSpan? wait = null)
    {
        Standalone? state;
        lock (_gate)
        {
            // Set before the wait, so no new exit test can begin while the running one winds down;
            // EndSessionStart clears it when no session follows.
            _sessionStarting = true;
            state = _run;
        }

        if (state is null)
        {
            return;
        }

        // Only an exit test is cancelled; a scan or key run is left to end on its own within the
        // wait.
        if (state.Role == AetherRole.Test)
        {
            state.Cancel();
        }

        // The wait is bounded; when the run outlives it the session starts anyway and only a log
        // line is left.
        if (!await state.EndsWithinAsync(wait ?? _host.ProbeExitWait).ConfigureAwait(false))
        {
            Logging.SaveLog("AetherCore: a core of a test or scan is still up; the session starts beside it");
        }
    }

    /// Ends the window <see cref="CancelProbesAsync"/> opened, when no session started after all.
    public void EndSessionStart()
    {
        lock (_gate)
        {
            _sessionStarting = false;
        }
    }

    /// Like <see cref="StopSessionAsync"/>, plus every standalone run stopped and waited out.
    public async Task StopAllAsync()
    {
        await StopSessionAsync().ConfigureAwait(false);
        await StopRunsAsync().ConfigureAwait(false);
    }

    /// Stops every core and keeps them down until the returned hold is disposed.
    public async Task<IAsyncDisposable> HoldAsync()
    {
        lock (_gate)
        {
            // The hold is counted before the semaphore is awaited, so standalone runs are refused
            // at once, even while an ongoing start still holds the semaphore.
            _holds = checked(_holds + 1);
        }

        var lifecycleTaken = false;
        try
        {
            await _lifecycle.WaitAsync().ConfigureAwait(false);
            lifecycleTaken = true;
            await EndSessionAsync().ConfigureAwait(false);
            await StopRunsAsync().ConfigureAwait(false);
            return new Hold(this);
        }
        catch
        {
            if (lifecycleTaken)
            {
                _lifecycle.Release();
            }

            lock (_gate)
            {
                _holds = checked(_holds - 1);
            }

            throw;
        }
    }

    /// Clears Psiphon's stored data. Refuses with <see cref="AetherPsiphonClear.Blocked"/> while
    /// any core runs, and answers <see cref="AetherPsiphonClear.Failed"/> when something is left over.
    public AetherPsiphonClear ClearPsiphonData()
    {
        // Psiphon's folders are in use while any core runs, so clearing is refused rather than
        // tried.
        if (IsRunning || IsStandaloneRunning)
        {
            return AetherPsiphonClear.Blocked;
        }

        if (!ClearPsiphonState(_host.Folders.ConfigDir, _host.Folders.WorkDir))
        {
            return AetherPsiphonClear.Failed;
        }

        // The remembered countries came from the data just deleted, so they are reset to none.
        _host.RememberRegions?.Invoke(Array.Empty<string>());
        return AetherPsiphonClear.Cleared;
    }

    /// Polls until <paramref name="listening"/> answers true, while <paramref name="running"/>
    /// holds and within the timeout.
    public static async Task<bool> AwaitReadyAsync(TimeSpan timeout, TimeSpan poll, Func<bool> running, Func<CancellationToken, Task<bool>> listening, CancellationToken ct = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            deadline.CancelAfter(timeout);
            while (running())
            {
                if (await listening(deadline.Token).ConfigureAwait(false))
                {
                    return true;
                }

                // The delay uses the deadline token, so the timeout also cuts a poll short; the
                // cancellation then ends in false, unless the caller cancelled.
                await Task.Delay(poll, deadline.Token).ConfigureAwait(false);
            }

            return false;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// Whether a SOCKS5 server answers on the local port.
    public static Task<bool> AnswersSocksAsync(int port, CancellationToken ct = default)
        => SocksAnswers.AnswersAsync(port, ct);

    /// What a warm-up came to.
    public static AetherWarmUpOutcome WarmUpOutcome(bool listening, bool active, bool serviceRunning)
    {
        // A warm-up that was cancelled, stopped or has no service behind it is Abandoned even when
        // the port answered.
        if (!active || !serviceRunning)
        {
            return AetherWarmUpOutcome.Abandoned;
        }

        return listening ? AetherWarmUpOutcome.Listening : AetherWarmUpOutcome.CoreExited;
    }

    /// The localized message of a core end: the chain end first, then a missing ECH key,
    /// then the last error.
    public static string StoppedMessage(bool noEchKey, string? lastError = null, string? chainEnd = null)
    {
        // The order is the precedence: a chain end hides a missing ECH key, which hides the last
        // error.
        if (chainEnd is not null)
        {
            return string.Format(ResUI.MsgAetherCoreStoppedChainEnded, chainEnd);
        }

        if (noEchKey)
        {
            return ResUI.MsgAetherCoreStoppedNoEchKey;
        }

        return lastError is not null ? string.Format(ResUI.MsgAetherCoreStoppedWithError, lastError) : ResUI.MsgAetherCoreStopped;
    }

    /// Whether the core never came up: <c>0xC0000135</c> (<c>-1073741515</c>), a DLL the
    /// binary needs could not be found, or an end within <see cref="StartWindow"/> without
    /// any output.
    public static bool CouldNotStart(int exitCode, TimeSpan lifetime, bool hadOutput)
        => exitCode == -1073741515 || (!hadOutput && lifetime < StartWindow);

    /// Opens an exit under <paramref name="turns"/>, runs on its port and closes it again.
    /// The default value when it does not open.
    public static async Task<T?> ThroughExitAsync<T>(SemaphoreSlim turns, Func<Task<int?>> open, Func<Task> close, Func<int, Task<T>> run, CancellationToken ct = default)
    {
        await turns.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var (_, result) = await InExitAsync(open, close, run, ct).ConfigureAwait(false);
            return result;
        }
        finally
        {
            turns.Release();
        }
    }

    /// The Psiphon datastore folder, moved there from the working folder when only the old
    /// one exists.
    public static string PsiphonStateDir(string configDir, string workDir)
    {
        var target = Path.Combine(configDir, "psiphon");
        var rootLike = Path.Combine(workDir, "aether.toml-psiphon");
        try
        {
            // Moved only when the new folder is absent, so existing data in the new place is never
            // overwritten.
            if (!Directory.Exists(target) && Directory.Exists(rootLike))
            {
                Directory.Move(rootLike, target);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed move leaves the old folder in place; the new, empty folder is still
            // returned and used.
            Logging.SaveLog("AetherCoreManager: the Psiphon datastore could not leave the identity directory; the client starts over", ex);
        }

        return target;
    }

    /// The Psiphon folder of the probes.
    public static string PsiphonProbeDir(string configDir) => Path.Combine(configDir, "psiphon-probe");

    /// Deletes the Psiphon folders; true when none is left.
    public static bool ClearPsiphonState(string configDir, string workDir)
    {
        string[] dirs =
        [
            Path.Combine(configDir, "psiphon"),
            Path.Combine(workDir, "aether.toml-psiphon"),
            PsiphonProbeDir(configDir),
        ];
        foreach (var dir in dirs)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, recursive: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logging.SaveLog("AetherCoreManager: Psiphon data could not be cleared", ex);
            }
        }

        // The answer is read from the disk afterwards, so a folder that could not be deleted makes
        // it false even though the loop went on.
        return dirs.All(dir => !Directory.Exists(dir));
    }

    /// Opens an exit, runs on its port and closes it once the run is through. Not opened
    /// when <paramref name="open"/> gives no port.
    private static async Task<(bool Opened, T? Result)> InExitAsync<T>(
        Func<Task<int?>> open,
        Func<Task> close,
        Func<int, Task<T>> run,
        CancellationToken ct
    )
    {
        var opened = false;
        try
        {
            var port = await open().ConfigureAwait(false);
            // No port: nothing opened and so nothing to close; the caller sees Opened false.
            if (port is null)
            {
                return (false, default);
            }

            opened = true;
            // A cancellation that came in during open still closes the exit, since opened is
            // already set for the finally.
            ct.ThrowIfCancellationRequested();
            return (true, await run(port.Value).ConfigureAwait(false));
        }
        finally
        {
            if (opened)
            {
                await close().ConfigureAwait(false);
            }
        }
    }

    /// Starts the core of a standalone run, feeds its lines to the block and ends it once
    /// the block returns.
    private async Task<AetherRunResult<T>> RunCoreAsync<T>(Standalone state, AetherStandaloneRun run, IReadOnlyList<string> arguments, Func<ChannelReader<string>, CancellationToken, Task<T>> block, CancellationToken ct)
    {
        var source = SourceOf(run.Role);
        var output = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        // An int, not a bool, so Volatile and the output callback on another thread can share it.
        var hadOutput = 0;
        // -1 means the core has not exited yet; otherwise the ticks it lived, written once by the
        // exit continuation.
        long exitedAfterTicks = -1L;
        IAetherCoreProcess process;
        try
        {
            ct.ThrowIfCancellationRequested();
            arguments = PrepareArguments(arguments);
            ReapLeftovers();
            process = _host.Spawn(AetherProcess.StartInfo(_host.Folders, arguments, run.Role, run.KeysDir), line =>
            {
                Volatile.Write(ref hadOutput, 1);
                RelayLine(source, line);
                run.OnOutput?.Invoke(line);
                output.Writer.TryWrite(line);
            });
        }
        catch (Exception ex) when (IsStartFailure(ex))
        {
            Logging.SaveLog($"AetherCore: failed to launch {source}", ex);
            return new AetherRunResult<T>(AetherRunOutcome.CannotStart, default!);
        }

        var lifetime = Stopwatch.StartNew();
        state.Process = process;
        _host.Adopt?.Invoke(process);
        if (_host.UsesPidFiles)
        {
            AetherLeftovers.Write(_host.Folders.RunPidFile, process);
        }

        _ = process.Exited.ContinueWith(exited =>
        {
            // Reading the exception marks it observed, so a faulted exit task raises no
            // unobserved-task event.
            _ = exited.Exception;
            Interlocked.Exchange(ref exitedAfterTicks, lifetime.Elapsed.Ticks);
            // Completing the channel ends the block's read once the core exits, so the block never
            // waits on a dead core.
            output.Writer.TryComplete();
        }, TaskScheduler.Default);

        try
        {
            ct.ThrowIfCancellationRequested();
            var result = await block(output.Reader, ct).ConfigureAwait(false);
            // No result from a core that already ended: check whether it could not start at all.
            if (result is null)
            {
                var after = Interlocked.Read(ref exitedAfterTicks);
                if (after >= 0)
                {
                    var code = await ExitCodeOf(process).ConfigureAwait(false);
                    if (CouldNotStart(code, TimeSpan.FromTicks(after), Volatile.Read(ref hadOutput) is not 0))
                    {
                        Logging.SaveLog($"AetherCore: the {source} core could not start (code {code})");
                        return new AetherRunResult<T>(AetherRunOutcome.CannotStart, default!);
                    }
                }
            }
            return new AetherRunResult<T>(AetherRunOutcome.Done, result);
        }
        finally
        {
            // The core is ended whatever the block did, and its pid file is removed, so no stray
            // core is left for ReapLeftovers.
            await EndProcessAsync(process, source).ConfigureAwait(false);
            state.Process = null;
            if (_host.UsesPidFiles)
            {
                AetherLeftovers.Delete(_host.Folders.RunPidFile);
            }

            process.Dispose();
        }
    }

    /// Creates the working folder, moves renewed keys into place and points the Psiphon
    /// server entries argument at the entries file.
    private IReadOnlyList<string> PrepareArguments(IReadOnlyList<string> arguments)
    {
        var workDir = _host.Folders.WorkDir;
        Directory.CreateDirectory(workDir);
        if (!AetherIdentityManager.SettleIn(_host.Folders.ConfigDir))
        {
            Logging.SaveLog("AetherCore: the renewed keys could not all be moved into place; the keys not moved yet stay in use");
        }

        // Without the entries argument no Psiphon list is written and the arguments pass
        // unchanged.
        if (!arguments.Contains("--psiphon-server-entries"))
        {
            return arguments;
        }

        var entries = PsiphonServerList.EntriesFile(workDir, workDir, PsiphonPublicKey,
            problem => Logging.SaveLog("AetherCore: psiphon_servers.dat is not a usable Psiphon list; the entries kept from before stay", problem));
        return AetherArguments.WithShippedList(arguments, entries);
    }

    /// Ends the cores an unclean shutdown left behind, sparing the live ones of our own.
    internal void ReapLeftovers()
    {
        if (!_host.UsesPidFiles)
        {
            return;
        }

        foreach (var file in new[] { _host.Folders.SessionPidFile, _host.Folders.RunPidFile })
        {
            // A pid that belongs to the live session or run is spared; others left in the pid
            // files are reaped.
            AetherLeftovers.Reap(file, _host.Folders.CoreFile, pid => IsLiveCore(pid));
        }
    }

    /// Whether a live core of our own owns the pid — the session's or a run's. Never throws.
    private bool IsLiveCore(int pid) => ProcessIdOf(Session?.Process) == pid || ProcessIdOf(Volatile.Read(ref _run)?.Process) == pid;

    /// The process id, or null when there is none to ask.
    internal static int? ProcessIdOf(IAetherCoreProcess? process)
    {
        try
        {
            return process?.Id;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private async Task StopRunsAsync()
    {
        Standalone? run;
        CancellationTokenSource stopAll;
        lock (_gate)
        {
            // A new cancellation for every core started after this one.
            stopAll = _stopAll;
            // Runs that start after this stop get the new source and are not stopped by it.
            _stopAll = new CancellationTokenSource();
            run = _run;
        }

        stopAll.Cancel();
        if (run is null)
        {
            return;
        }

        run.StopWithAll();
        var process = run.Process;
        if (process is not null)
        {
            // The process is killed here too, in case the block does not honour the cancellation.
            await EndProcessAsync(process, SourceOf(run.Role)).ConfigureAwait(false);
        }

        // Twice the exit wait: one for the kill and one for the run's cleanup, which ends the
        // process again.
        if (!await run.EndsWithinAsync(_host.ExitWait + _host.ExitWait).ConfigureAwait(false))
        {
            Logging.SaveLog("AetherCore: a core of a test, scan or key run did not end in time");
        }
    }

    /// Clears the running session and ends its core, if any.
    private async Task EndSessionAsync()
    {
        AetherSession? session;
        lock (_gate)
        {
            session = _session;
            if (session is null)
            {
                return;
            }

            // Marked before the core ends, so the watch does not report the end as its own.
            session.StopRequested = true;
            _session = null;
        }

        RaiseSessionChanged();
        var process = session.Process;
        if (process is not null)
        {
            await EndProcessAsync(process, SourceOf(AetherRole.Session)).ConfigureAwait(false);
            if (_host.UsesPidFiles)
            {
                AetherLeftovers.Delete(_host.Folders.SessionPidFile);
            }
        }
    }

    /// Kills the core with what it started, within <see cref="AetherCoreHost.ExitWait"/>;
    /// a core that does not end in time leaves a log line.
    private async Task EndProcessAsync(Aether.IAetherCoreProcess process, string source)
    {
        try
        {
            if (!await process.KillAsync(_host.ExitWait).ConfigureAwait(false))
            {
                Logging.SaveLog($"AetherCore: the {source} core did not end in time after it was killed with what it started");
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// The core's exit code, or -1 when there is none to ask.
    private static async Task<int> ExitCodeOf(Aether.IAetherCoreProcess process)
    {
        try
        {
            return await process.Exited.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return -1;
        }
    }

    /// Waits for the session core to exit. When it ended on its own, clears the session,
    /// keeps the stopped message and raises <see cref="SessionEnded"/>.
    private async Task WatchAsync(AetherSession session, Aether.IAetherCoreProcess process)
    {
        var exitCode = await ExitCodeOf(process).ConfigureAwait(false);
        string? message = null;
        // The lifecycle semaphore is taken so the watch cannot clear a session while a start or
        // stop is running; the exit code is read before it, so the wait for the exit happens
        // outside the semaphore.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                if (ReferenceEquals(_session, session) && !session.StopRequested)
                {
                    _session = null;
                    message = CouldNotStart(exitCode, session.Lifetime.Elapsed, session.HadOutput)
                        ? ResUI.MsgAetherCoreCannotStart
                        : StoppedMessage(session.NoEchKey, session.LastError, session.ChainEnd);
                    _stoppedMessage = message;
                }
            }

            if (message is not null)
            {
                RaiseSessionChanged();
                await EndProcessAsync(process, SourceOf(AetherRole.Session)).ConfigureAwait(false);
                if (_host.UsesPidFiles)
                {
                    AetherLeftovers.Delete(_host.Folders.SessionPidFile);
                }
            }

            process.Dispose();
        }
        finally
        {
            _lifecycle.Release();
        }

        // The handlers run after the semaphore is released, so a handler that starts a new session
        // does not deadlock on it.
        if (message is null)
        {
            return;
        }

        Logging.SaveLog($"AetherCore: the core exited on its own with code {exitCode}");
        var ended = new AetherSessionEnded(session.Generation, exitCode, message);
        // Each handler runs on its own, so one that throws does not keep the rest from running.
        if (SessionEnded is not { } handlers)
        {
            return;
        }

        foreach (var handler in handlers.GetInvocationList().Cast<Func<AetherSessionEnded, Task>>())
        {
            try
            {
                await handler(ended).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logging.SaveLog("AetherCore: the end of the session could not be handled", ex);
            }
        }
    }

    /// Whether <paramref name="session"/> is still the running session.
    private bool IsCurrent(AetherSession session) => ReferenceEquals(Volatile.Read(ref _session), session);

    private void RaiseSessionChanged()
    {
        if (SessionChanged is not { } handlers)
        {
            return;
        }

        // A throwing handler is logged and the others still run; the event never throws into the
        // start or stop.
        foreach (var handler in handlers.GetInvocationList().Cast<Action>())
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                Logging.SaveLog("AetherCore: a change of the session could not be handled", ex);
            }
        }
    }

    /// <inheritdoc cref="AwaitListeningAsync(TimeSpan, CancellationToken)"/>
    private Task<bool> AwaitListeningAsync(AetherSession session, TimeSpan timeout, CancellationToken ct)
    {
        return AwaitReadyAsync(
            timeout,
            ReadyPoll,
            () => IsCurrent(session),
            async token => session.WordSeen && await AnswersSocksAsync(session.Port, token).ConfigureAwait(false),
            ct);
    }

    /// Hands one non-blank line of a core's output to <see cref="Relay"/>, and keeps the
    /// countries Psiphon can leave from when the line lists them.
    private void RelayLine(string source, string line)
    {
        var report = line.Trim();
        if (report.Length == 0)
        {
            return;
        }

        // Region lines are kept even without a Relay set; a failure to keep them does not stop the
        // line from being shown.
        if (PsiphonServerList.RegionsOf(report) is { } regions)
        {
            try
            {
                _host.RememberRegions?.Invoke(regions);
            }
            catch (Exception ex)
            {
                Logging.SaveLog("AetherCore: the countries Psiphon can leave from could not be kept", ex);
            }
        }

        if (Relay is { } relay)
        {
            // Not awaited, so a slow relay does not hold up the core's output reading.
            _ = RelayAsync(relay, $"[{source}] {AetherLogLine.OutputMessage(report)}");
        }
    }

    private static async Task RelayAsync(Func<string, Task> relay, string message)
    {
        try
        {
            await relay(message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("AetherCore: a line of the core's output could not be shown", ex);
        }
    }

    /// The exceptions a start can fail with.
    private static bool IsStartFailure(Exception ex)
        => ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException or PlatformNotSupportedException;

    /// The hold of <see cref="HoldAsync"/>; <see cref="DisposeAsync"/> releases it once.
    private sealed class Hold : IAsyncDisposable
    {
        private AetherCoreManager? _manager;
        private int _released;

        public Hold(AetherCoreManager manager)
        {
            _manager = manager;
        }

        public ValueTask DisposeAsync()
        {
            // Only the first dispose counts: the exchange makes a second call a no-op, so the hold
            // count and the lifecycle semaphore are each given back exactly once.
            if (Interlocked.Exchange(ref _released, 1) == 0 && _manager is { } owner)
            {
                lock (owner._gate)
                {
                    owner._holds = checked(owner._holds - 1);
                }

                // HoldAsync returned while holding the lifecycle semaphore, so session starts and
                // stops stay blocked for the whole hold; this is the one place it is released.
                owner._lifecycle.Release();
                _manager = null;
            }

            return ValueTask.CompletedTask;
        }
    }

    /// A standalone run: its role, its cancellation, its process and its end.
    private sealed class Standalone
    {
        private readonly CancellationTokenSource _cancellation;
        private volatile bool _stoppedWithAll;

        public Standalone(AetherRole role, CancellationTokenSource cancellation)
        {
            _cancellation = cancellation;
            Role = role;
            Ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// The role of the run.
        public AetherRole Role { get; }

        /// Completed when the run is over.
        public TaskCompletionSource Ended { get; }

        /// The core's process while one is up.
        public Aether.IAetherCoreProcess? Process { get; set; }

        /// Whether a stop of every core ended this run.
        public bool StoppedWithAll => _stoppedWithAll;

        public void StopWithAll()
        {
            _stoppedWithAll = true;
            Cancel();
        }

        public void Cancel()
        {
            try
            {
                _cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// Whether the run ends within the time given.
        public async Task<bool> EndsWithinAsync(TimeSpan wait)
        {
            // True only when Ended finishes first; the delay is not cancelled and just runs out.
            return await Task.WhenAny(Ended.Task, Task.Delay(wait)).ConfigureAwait(false) == (Task)Ended.Task;
        }
    }
}
