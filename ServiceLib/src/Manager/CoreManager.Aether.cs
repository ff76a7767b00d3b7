using ServiceLib.Aether;

namespace ServiceLib.Manager;

public sealed partial class CoreManager
{
    private readonly AetherCoreTurns _aetherTurns = new();
    private IAetherExit? _aetherExit;
    private bool _aetherWatched;
    private bool _aetherStarted;

    /// <summary>Starts Xray on a config file in the bin config folder, for an Aether exit or test.</summary>
    public async Task<ProcessService?> RunAetherExitXrayAsync(string configFileName)
        => await RunProcess(ECoreType.Xray, configFileName, false);

    /// <summary>
    /// Loads a context that needs the Aether core: Xray first, with the Aether profile as a SOCKS
    /// hop to the core's port, then the core's session (through its exit when it has one). False
    /// when the context needs no Aether core.
    /// </summary>
    private async Task<bool> LoadAetherCore(CoreConfigContext? mainContext, CoreConfigContext? preContext)
    {
        if (AetherHop.AetherProfileOf(mainContext) is not { } profile)
        {
            return false;
        }
        var cores = AetherCoreManager.Instance;
        var core = AetherCore.Of(profile, cores.ListenPort);
        // The core's output goes where the other cores' does, when the profile shows its log.
        cores.Relay = profile.DisplayLog ? line => UpdateFunc(false, line + Environment.NewLine) : null;
        if (!_aetherWatched)
        {
            _aetherWatched = true;
            cores.SessionEnded += ended => ended.Generation == _aetherTurns.Generation ? UpdateFunc(true, ended.Message) : Task.CompletedTask;
        }
        var steps = new AetherCoreLoadSteps
        {
            Core = () => core,
            MissingCore = AetherCoreLoad.MissingCoreMessage,
            NewGeneration = _aetherTurns.NewGeneration,
            CancelProbes = () => cores.CancelProbesAsync(),
            ReapLeftovers = cores.ReapLeftovers,
            SecondaryPort = () => cores.SecondarySocksPort,
            XrayUp = () => IsCoreRunning,
            WaitForPort = AetherCoreLoad.WaitForPortAsync,
            StartSession = StartAetherSessionAsync,
            StopCores = CoreStop,
            Report = UpdateFunc,
        };
        if (await AetherCoreLoad.BeforeStopAsync(steps) is not { } generation)
        {
            return true;
        }
        await CoreStop();
        if (!await AetherCoreLoad.BeforeXrayAsync(steps))
        {
            cores.EndSessionStart();
            return true;
        }
        await LoadCore(AetherHop.Of(mainContext!, core.Port), preContext);
        if (await AetherCoreLoad.AfterXrayAsync(steps, generation) != AetherCoreLoadOutcome.Started)
        {
            cores.EndSessionStart();
        }
        return true;
    }

    /// <summary>Opens the core's exit, if it has one, and starts the session through it.</summary>
    private async Task<string?> StartAetherSessionAsync(AetherCore core, long generation)
    {
        if (core.Exit != AetherExit.Plain)
        {
            _aetherExit = await AetherExitService.Default.OpenAsync(core.Exit, AetherCoreManager.SourceOf(AetherRole.Session));
            if (_aetherExit is null)
            {
                return core.Exit.Node is { } node ? AetherExitNodes.MessageOf(ExitNodeLookup.NoOutbound.Instance, node) : ResUI.FailedToRunCore;
            }
            core = core.Through(_aetherExit.Port);
        }
        _aetherStarted = true;
        return await AetherCoreManager.Instance.StartSessionAsync(core, generation);
    }

    /// <summary>Ends the Aether session this manager started and its exit, if any runs.</summary>
    private async Task StopAetherCore()
    {
        if (_aetherStarted)
        {
            _aetherStarted = false;
            await AetherCoreManager.Instance.StopSessionAsync();
        }
        if (Interlocked.Exchange(ref _aetherExit, null) is { } exit)
        {
            await exit.DisposeAsync();
        }
    }
}
