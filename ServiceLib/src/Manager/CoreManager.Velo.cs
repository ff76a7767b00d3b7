namespace ServiceLib.Manager;

/// <summary>
/// The velocore part of the core start: the profile is checked (and falls back to xray or
/// sing-box routed by the Velo rules when velocore cannot carry it), groups are resolved, rule
/// sets refreshed and the node catalog written before the config; after the process starts, the
/// control pipe is connected and the run-time settings built on it.
/// </summary>
public sealed partial class CoreManager
{
    private VeloNodeCatalog? _veloCatalogPending;
    private VeloProcessLog? _veloLog;
    private string _veloClientAction = "none";

    public VeloCtlClient? VeloControl { get; private set; }
    public VeloRuntimeSettings? VeloSettings { get; private set; }
    public VeloNodeCatalog? VeloCatalog { get; private set; }

    /// <summary>
    /// Before the config is written: other cores pass unchanged; for velocore, the context to run
    /// (groups resolved, catalog path set), the fallback core's context, or null when nothing can
    /// run (the reason is reported).
    /// </summary>
    internal async Task<CoreConfigContext?> PrepareVeloAsync(CoreConfigContext main, CoreConfigContext? pre)
    {
        if (main.RunCoreType != ECoreType.velocore)
        {
            return main;
        }
        var config = main.AppConfig;
        var node = main.Node;
        _veloCatalogPending = null;
        try
        {
            if (VeloRuntimeFallback.TryGet(node, out var remembered) && remembered != ECoreType.velocore)
            {
                return await VeloFallbackAsync(main, "velocore could not run this profile last time", remembered);
            }
            if (node.ConfigType.IsGroupType())
            {
                main = main with { AllProxiesMap = await VeloGroupConfig.ResolveAsync(node) };
            }
            else if (!VeloCoreSupport.Supports(node, out var reason))
            {
                return await VeloFallbackAsync(main, reason);
            }
            else if (await VeloCoreSupport.HasSubscriptionChain(node))
            {
                return await VeloFallbackAsync(main, "Subscription proxy chains require the original core.");
            }

            VeloDnsSettings.Initialize(config);
            if (VeloRuleSetFiles.AutoRefresh && (VeloRuleSetFiles.HasMissing(config) || VeloRuleSetFiles.IsStale(config)))
            {
                var update = await VeloRuleSetFiles.UpdateAsync(config, false);
                if (update.Failed.Count > 0)
                {
                    await UpdateFunc(false, "RULE-SET download failed: " + string.Join(", ", update.Failed));
                }
                VeloRuleSetFiles.Cleanup();
            }
            if (VeloNodeCatalog.Applies(main, pre))
            {
                var catalog = await VeloNodeCatalog.BuildAsync(main);
                var path = VeloNodeCatalog.FilePath;
                if (!File.Exists(path) || !catalog.SameNodes(await File.ReadAllTextAsync(path)))
                {
                    await File.WriteAllTextAsync(path, catalog.Text);
                }
                _veloCatalogPending = catalog;
                main = main with { VeloCatalogPath = path };
            }
            return main;
        }
        catch (NotSupportedException ex)
        {
            return await VeloFallbackAsync(main, ex.Message);
        }
        catch (Exception ex) when (ex is FormatException or IOException)
        {
            await UpdateFunc(true, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// After velocore started: connects its control pipe and builds the run-time settings. When
    /// that fails the profile is remembered for, and restarted on, the fallback core; false then.
    /// </summary>
    internal async Task<bool> AttachVeloAsync(CoreConfigContext main, CoreConfigContext? pre, string configFile)
    {
        var process = _process!;
        var log = _veloLog = new VeloProcessLog("main");
        _veloClientAction = "none";
        log.Started(process.Id);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        if (process.Process is { } p)
        {
            p.OutputDataReceived += (_, e) => log.Line(e.Data);
            p.ErrorDataReceived += (_, e) => log.Line(e.Data);
            p.Exited += (_, _) =>
            {
                // The process object may already be disposed by CoreStop when this runs.
                try { log.Exited(p.ExitCode, _veloClientAction, "main", true); }
                catch (InvalidOperationException) { log.Lifecycle("exited"); }
                try { timeout.Cancel(); }
                catch (ObjectDisposedException) { }
            };
        }
        if (process.HasExited)
        {
            timeout.Cancel();
        }
        try
        {
            var ctl = await VeloCtlClient.ConnectAsync(VeloCtlClient.Endpoint(configFile), timeout.Token);
            VeloControl = ctl;
            VeloCatalog = _veloCatalogPending;
            VeloSettings = new VeloRuntimeSettings(ctl, main.AppConfig, mainConfigPath: configFile, startupTunEnabled: main.IsTunEnabled);
            await VeloSettings.RefreshStateAsync();
            return true;
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException)
        {
            log.Lifecycle("control unavailable: " + ex.Message);
            var fallback = await VeloFallbackAsync(main, ResUI.FailedToRunCore);
            if (fallback is null)
            {
                await CoreStop();
                return false;
            }
            VeloRuntimeFallback.Remember(main.Node, fallback.RunCoreType);
            await LoadCore(fallback, pre);
            return false;
        }
    }

    private async Task StopVeloAsync()
    {
        _veloClientAction = "stop";
        var ctl = VeloControl;
        VeloControl = null;
        VeloSettings = null;
        VeloCatalog = null;
        if (ctl is not null)
        {
            await ctl.DisposeAsync();
        }
    }

    /// <summary>
    /// The fallback core's context, routed by the Velo rules; null (reported) when no other core
    /// keeps the profile's meaning or the rules cannot be converted.
    /// </summary>
    private async Task<CoreConfigContext?> VeloFallbackAsync(CoreConfigContext main, string reason, ECoreType? core = null)
    {
        var graph = main.AllProxiesMap.Values;
        core ??= VeloRuntimeFallback.Candidates(main.Node, graph).Select(c => (ECoreType?)c).FirstOrDefault();
        if (core is null)
        {
            await UpdateFunc(true, VeloRuntimeFallback.UnavailableMessage(main.Node, graph, reason));
            return null;
        }
        try
        {
            var routing = VeloFallbackRouting.Create(main.AppConfig);
            await UpdateFunc(false, $"{reason} -> {core}");
            return main with { RunCoreType = core.Value, RoutingItem = routing, VeloCatalogPath = null };
        }
        catch (Exception ex) when (ex is FormatException or IOException)
        {
            await UpdateFunc(true, reason + " " + ex.Message);
            return null;
        }
    }
}
