using System.Diagnostics;

namespace ServiceLib.Aether;

/// <summary>
/// Why the running process ended - the exit code is deliberately kept as information instead of
/// being judged: an instance killed while it is being replaced or shut down is an ordinary
/// result, not an error.
/// </summary>
public sealed record AetherSessionEnded(long Generation, int ExitCode, string Message);

/// <summary>
/// The outcome of a run and the value it produced, if any.
/// </summary>
public sealed record AetherRunResult<T>(AetherRunOutcome Outcome, T Value = default);

/// <summary>
/// A run of the embedded binary outside the managed instance: its own arguments and the role it
/// runs in, plus what the run may need besides.
/// </summary>
public sealed record AetherStandaloneRun(
    IReadOnlyList<string> Arguments,
    AetherRole Role)
{
    /// <summary>The exit this run is opened for.</summary>
    public AetherExit Exit { get; init; }

    /// <summary>The folder the run reads its keys from.</summary>
    public string? KeysDir { get; init; }

    /// <summary>Receives each line the run writes.</summary>
    public Action<string>? OnOutput { get; init; }

    /// <summary>Starts a dedicated xray instance for this run; disposing the result stops it.</summary>
    public Func<CancellationToken, Task<IAsyncDisposable>>? OwnXray { get; init; }
}

/// <summary>
/// Where an installed instance reads its state from and how its processes are started.
///
/// Separate from <see cref="AetherCoreManager"/> on purpose: the manager decides WHAT to run, this
/// decides HOW.
/// </summary>
public sealed class AetherCoreHost
{
    /// <summary>
    /// The local port the instance listens on. Injected rather than read here, so the configured
    /// port can be read at each spawn.
    /// </summary>
    public Func<int> ListenPort { get; init; } = () => AetherPorts.DefaultListenPort;

    /// <summary>
    /// Where the host's files live. Required, because every installed instance reads from it.
    /// </summary>
    public required AetherFolders Folders { get; init; }

    /// <summary>
    /// The application's own log level, to start an instance at the same detail.
    /// </summary>
    public Func<string?> AppLogLevel { get; init; } = () => null;

    /// <summary>
    /// Starts a process and hands each line it writes to the given reader. A test supplies its own.
    /// </summary>
    public required Func<ProcessStartInfo, Action<string?>, IAetherCoreProcess>
        Spawn { get; init; }

    /// <summary>
    /// Opens the selected exit before a run and gives the resolved exit back, or null when
    /// nothing was resolved. Receives the role the run is started in. A test opens its own.
    /// </summary>
    public Func<AetherExit, AetherRole, CancellationToken, Task<IAetherExit?>> OpenExit { get; init; } =
        (_, _, _) => Task.FromResult<IAetherExit?>(null);

    /// <summary>
    /// How long to wait for an installed instance to leave after asking it to stop.
    /// </summary>
    public TimeSpan ExitWait { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Whether this host's instances write PID files - Posix builds only.
    /// </summary>
    public bool UsesPidFiles { get; init; }

    /// <summary>
    /// How long to wait for a replaced instance to exit.
    /// </summary>
    public TimeSpan ProbeExitWait { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Hands a started process to the host, so its lifetime can be tied to the application's.
    /// </summary>
    public Action<IAetherCoreProcess>? Adopt { get; init; }

    /// <summary>
    /// Keeps the regions the binary reported across runs.
    /// </summary>
    public Action<IReadOnlyList<string>>? RememberRegions { get; init; }

    /// <summary>How long a test (scan) run may take before it is considered unresponsive.</summary>
    public TimeSpan TestWait { get; init; } = AetherCoreManager.TestBudget;

    /// <summary>
    /// Builds the host for THIS platform: native child processes and the application's own
    /// configuration.
    /// </summary>
    public static AetherCoreHost Default()
    {
        // Read through a delegate so each call sees the current config, which may be null before
        // it is loaded.
        var basicItem = () => ServiceLib.Manager.AppManager.Instance.Config?.CoreBasicItem;

        return new AetherCoreHost
        {
            Folders = AetherFolders.Default(),
            Spawn = AetherProcess.Start,
            // Read at each spawn, so a changed port takes effect on the next run without rebuilding
            // the host.
            ListenPort = () => AetherPorts.ListenPortOf(basicItem()?.AetherListenPort),
            AppLogLevel = () => basicItem()?.Loglevel,
            OpenExit = (exit, role, ct) => AetherExitService.Default.OpenAsync(exit, AetherCoreManager.SourceOf(role), ct),
            Adopt = process => { if (process is AetherProcess a) ServiceLib.Manager.CoreManager.Instance.AddProcessJob(a.Process); },
            RememberRegions = RememberInConfig,
            UsesPidFiles = ServiceLib.Common.Utils.IsNonWindows()
        };
    }

    /// <summary>
    /// Called with the regions the binary reported; an unchanged list causes no write.
    /// </summary>
    private static void RememberInConfig(IReadOnlyList<string> regions)
    {
        var config = ServiceLib.Manager.AppManager.Instance.Config;
        // Without a loaded config there is nowhere to keep the regions, so they are dropped for
        // this run.
        if (config is null) return;

        // Writes the config back only when the list really changed.
        config.AetherItem ??= new ServiceLib.Models.Configs.AetherItem();
        // Remember reports whether the stored list changed; saving only then avoids rewriting the
        // config on every run.
        if (PsiphonServerList.Remember(config.AetherItem, regions))
            ServiceLib.Handler.ConfigHandler.SaveConfig(config);
    }
}

/// <summary>
/// One run of an instance: the arguments it was started with, and what its output has reported
/// so far - the ready word, a missing ECH key, the last fatal error and the chain end it reached.
/// </summary>
public sealed class AetherSession
{
    /// <summary>
    /// These flags are written by the output reader and read from other threads; volatile makes
    /// each write visible without taking the lock.
    /// </summary>
    private volatile bool _wordSeen;
    private volatile bool _noEchKey;
    private volatile bool _hadOutput;
    private volatile string? _lastError;
    private IAetherCoreProcess? _process;
    /// <summary>
    /// Guarded by _processGate together with _process, so Attach and Saw agree on which of them
    /// hands the process on.
    /// </summary>
    private string? _chainEnd;
    private readonly object _processGate = new object();

    /// <summary>
    /// Started when the session is built, so it measures from construction rather than from when
    /// the process spawned.
    /// </summary>
    internal Stopwatch Lifetime { get; } = Stopwatch.StartNew();

    internal AetherSession(AetherCore core, IReadOnlyList<string> arguments, long generation)
    {
        Core = core;
        Arguments = arguments;
        Generation = generation;
        // The ready word is awaited only when the arguments both call for it and let the binary
        // print info; if either is false, no ready word would ever arrive.
        NeedsWord = AetherArguments.ReadyNeedsWord(arguments) && AetherArguments.ShowsInfo(arguments);
        // A run that prints no ready word counts as ready from the start.
        _wordSeen = !NeedsWord;
    }

    public AetherCore Core { get; }

    public IReadOnlyList<string> Arguments { get; }

    public long Generation { get; }

    public int Port => Core.Port;

    public string ExitKey => Core.Exit.Key;

    public AetherProtocol Protocol => Core.Protocol;

    /// <summary>Whether this run is only ready once its ready word was printed.</summary>
    public bool NeedsWord { get; }

    public bool WordSeen => _wordSeen;

    public bool NoEchKey => _noEchKey;

    public string? LastError => _lastError;

    /// <summary>The chain end the run reported reaching, or null while none was reported.</summary>
    public string? ChainEnd
    {
        get
        {
            lock (_processGate)
            {
                return _chainEnd;
            }
        }
    }

    internal bool HadOutput => _hadOutput;

    internal IAetherCoreProcess? Process
    {
        get
        {
            lock (_processGate)
            {
                return _process;
            }
        }
    }

    /// <summary>
    /// Records the started process. Gives it back when the chain end was already reported, so the
    /// caller handles it now; null otherwise.
    /// </summary>
    internal IAetherCoreProcess? Attach(IAetherCoreProcess process)
    {
        lock (_processGate)
        {
            _process = process;
            // The chain end may be reported before the process is attached; giving the process
            // back here covers that order, since Saw already returned null for it.
            return _chainEnd != null ? process : null;
        }
    }

    internal bool StopRequested { get; set; }

    public bool DisturbedByScanOf(AetherProtocol protocol)
    {
        return AetherIdentityManager.SharesIdentity(protocol, Protocol);
    }

    public bool UsesKeysOf(AetherKeyKind kind)
    {
        return AetherIdentityManager.UsesKeysOf(Protocol, kind);
    }

    /// <summary>
    /// Reads one output line. Gives the attached process back the first time a chain end is
    /// reported; null otherwise.
    /// </summary>
    internal IAetherCoreProcess? Saw(string line)
    {
        // Set before any parsing, so even a line that matches nothing counts as output.
        _hadOutput = true;
        // Once true the word is never cleared, so a later line cannot make the run unready again.
        if (!_wordSeen && AetherLogLine.IsReadyWord(line))
            _wordSeen = true;

        if (AetherLogLine.IsNoEchKeyWord(line))
            _noEchKey = true;

        // The fatal error is kept trimmed and only the last one is held; an earlier error is
        // overwritten by a later one.
        var trimmed = line.Trim();
        if (AetherLogLine.IsFatalError(trimmed))
            _lastError = trimmed;

        // Chain-end detection depends on the run's own arguments, so the same line can mean a
        // chain end for one run and nothing for another.
        var chainEnd = AetherLogLine.ChainEndWords(trimmed, Arguments);
        if (chainEnd is null) return null;

        // The check and the set share the lock with Attach, so whichever of the two comes second
        // sees the other's write: the process is handed back exactly once, either here or from
        // Attach. Only the first chain end is kept; later ones return null.
        lock (_processGate)
        {
            if (_chainEnd != null) return null;
            _chainEnd = chainEnd;
            return _process;
        }
    }
}
