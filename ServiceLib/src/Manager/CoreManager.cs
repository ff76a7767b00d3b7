/*
 * Runs the proxy core for the app. LoadCore stops any running core, writes a client config file
 * from the main context and starts the core program through RunProcess; when a pre context is
 * given, it starts a second core on its own config. Init supplies the config and the callback that
 * receives status text and notices. CoreStop ends both processes and clears the state that
 * IsCoreRunning, IsCoreAlive and IsReady report, which StatisticsManager polls. On Windows,
 * started processes are tied to a kill-on-exit job.
 */
namespace ServiceLib.Manager;

/// <summary>
/// Starts and stops the core that serves the local proxy: writes its config, runs its program
/// and reports its output.
/// </summary>
public sealed partial class CoreManager
{
    private static readonly Lazy<CoreManager> _instance = new(() => new());
    public static CoreManager Instance => _instance.Value;

    private static readonly string _tag = "CoreManager";
    private Config? _config;
    private Func<bool, string, Task>? _updateFunc;
    private ProcessService? _process;
    private ProcessService? _processPre;
    private WindowsJobService? _processJob;

    /// <summary>
    /// True once the core was started and its config accepted.
    /// </summary>
    public bool IsReady { get; private set; }

    /// <summary>
    /// False when no core was started or its process has ended.
    /// </summary>
    public bool IsCoreRunning => _process is { HasExited: false };

    /// <summary>
    /// Also false once a started pre core has ended; with no pre core, only the main process
    /// counts.
    /// </summary>
    public bool IsCoreAlive => IsCoreRunning && (_processPre is null || !_processPre.HasExited);

    public async Task Init(Config config, Func<bool, string, Task> updateFunc)
    {
        _config = config;
        _updateFunc = updateFunc;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Writes the config of the main context (and of the pre-socks context) and starts the
    /// core(s); the running core is stopped first.
    /// </summary>
    public async Task LoadCore(CoreConfigContext? mainContext, CoreConfigContext? preContext)
    {
        // When LoadAetherCore reports true, the method returns at once without stopping the
        // running core.
        if (await LoadAetherCore(mainContext, preContext)) return;
        await CoreStop();
        if (mainContext is null)
        {
            await UpdateFunc(false, ResUI.CheckServerSettings);
            return;
        }
        // Falls back to the context's config when Init gave none.
        _config ??= mainContext.AppConfig;
        // PrepareVeloAsync may replace the context; a null result ends the load with the old core
        // already stopped.
        if ((mainContext = await PrepareVeloAsync(mainContext, preContext)) is null) return;
        mainContext = await GardarexPrepareAsync(mainContext);

        GardarexCoreWatch.MarkStarting();
        // Cleared here so that CoreStop calls MarkStopped unless the flag is set again.
        _gardarexRestart = false;
        var fileName = Utils.GetBinConfigPath(Global.CoreConfigFileName);
        // A failed config write is reported as a notice and no process is started.
        var result = await CoreConfigHandler.GenerateClientConfig(mainContext, fileName);
        if (!result.Success)
        {
            await UpdateFunc(true, result.Msg ?? ResUI.FailedToRunCore);
            return;
        }
        await UpdateFunc(false, $"{mainContext.Node.Remarks} -> {mainContext.RunCoreType}");
        _process = await RunProcess(mainContext.RunCoreType, fileName, mainContext.Node.DisplayLog);
        if (_process is null)
        {
            // A restart the ladder asked for that does not start ends there.
            if (GardarexCoreWatch.State == EV2pnCoreState.Restarting) GardarexCoreWatch.MarkFailed(EV2pnFailure.StartFailed);
            return;
        }
        // For velocore, a failed attach ends the load here: RunningCoreType stays unset, the watch
        // is not marked running and IsReady stays false.
        if (mainContext.RunCoreType == ECoreType.velocore && !await AttachVeloAsync(mainContext, preContext, fileName)) return;
        AppManager.Instance.RunningCoreType = mainContext.RunCoreType;
        GardarexCoreWatch.MarkRunning();
        GardarexWatchExit(_process);

        // The pre core is optional: if its config cannot be written or its process fails, the main
        // core keeps running and IsReady is still set.
        if (preContext is not null)
        {
            var preFile = Utils.GetBinConfigPath(Global.CorePreConfigFileName);
            var pre = await CoreConfigHandler.GenerateClientConfig(preContext, preFile);
            if (pre.Success)
            {
                _processPre = await RunProcess(preContext.RunCoreType, preFile, true);
            }
        }
        IsReady = true;
    }

    /// <summary>
    /// Runs a core on a config file for a speed test; the caller stops it.
    /// </summary>
    public async Task<ProcessService?> LoadCoreConfigSpeedtest(ECoreType coreType, string configFile)
        => await RunProcess(coreType, configFile, true);

    public async Task CoreStop()
    {
        try
        {
            IsReady = false;
            await StopAetherCore();
            await StopVeloAsync();
            // The main and pre processes are each stopped and disposed; either may be null.
            foreach (var process in new[] { _process, _processPre })
            {
                if (process is not null)
                {
                    await process.StopAsync();
                    process.Dispose();
                }
            }
            _process = null;
            _processPre = null;
            AppManager.Instance.RunningCoreType = null;
            // Left out while a restart is pending, so the watch keeps that state.
            if (!_gardarexRestart) GardarexCoreWatch.MarkStopped();
        }
        catch (Exception ex)
        {
            // Any exception is logged and not rethrown, so callers of CoreStop never see it.
            Logging.SaveLog(_tag, ex);
        }
    }

    /// <summary>
    /// Ties a child process to the app's kill-on-exit job (Windows), so it ends with the app.
    /// </summary>
    public void AddProcessJob(Process process)
    {
        if (!Utils.IsWindows())
        {
            return;
        }
        // One job object is created on first use and shared by every later process.
        _processJob ??= new WindowsJobService();
        _processJob.AddProcess(process.Handle);
    }

    private async Task<ProcessService?> RunProcess(ECoreType coreType, string configFile, bool displayLog)
    {
        var coreInfo = CoreInfoManager.Instance.GetCoreInfo(coreType);
        var exe = CoreInfoManager.Instance.GetCoreExecFile(coreInfo, out var msg);
        if (exe.IsNullOrEmpty())
        {
            await UpdateFunc(true, msg);
            return null;
        }
        try
        {
            // The core's argument template gets the quoted config path as its first format
            // argument, and the process runs in the bin config folder with the core's environment.
            var process = new ProcessService(exe, string.Format(CoreInfoManager.Instance.GetCoreArguments(coreInfo!, exe), configFile.AppendQuotes()),
                Utils.GetBinConfigPath(), displayLog, coreInfo.Environment, UpdateFunc);
            // The 100 ms wait lets a core that quits at once be caught by the HasExited check
            // below.
            await Task.Delay(100);
            if (process.HasExited)
            {
                await UpdateFunc(true, ResUI.FailedToRunCore);
                process.Dispose();
                return null;
            }
            if (process.Process is { } p)
            {
                AddProcessJob(p);
            }
            return process;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            await UpdateFunc(true, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// With no callback from Init, messages are dropped.
    /// </summary>
    private async Task UpdateFunc(bool notify, string msg)
    {
        if (_updateFunc is not null)
        {
            await _updateFunc(notify, msg);
        }
    }
}
