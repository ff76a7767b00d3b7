namespace ServiceLib.Services;

/// <summary>
/// A private velocore process for one batch of nodes, used for delay tests and diagnostics when
/// the running core cannot take them: every accepted node becomes a member of the "proxy" group of
/// a loopback-only test config. Disposing stops the process and deletes its config.
/// </summary>
public sealed class VeloTestSession : IVeloBatchSession
{
    private const string GroupName = "proxy";
    private const string MemberPrefix = "ralraria_test_";
    private readonly ProcessService _process;
    private readonly string _configPath;
    private readonly Dictionary<string, string> _names;
    private readonly Dictionary<string, string> _rejected;
    private readonly SemaphoreSlim _diagnostic = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private int _disposed;

    private VeloTestSession(ProcessService process, string configPath, VeloCtlClient ctl,
        Dictionary<string, string> names, Dictionary<string, string> rejected)
    {
        _process = process;
        _configPath = configPath;
        Ctl = ctl;
        _names = names;
        _rejected = rejected;
    }

    public bool SharesMainProcess => false;
    public VeloCtlClient Ctl { get; }
    public IReadOnlyDictionary<string, string> Outbounds => _names;
    public IReadOnlyDictionary<string, string> RejectedNodes => _rejected;

    public string GetOutboundName(string indexId)
        => _names.TryGetValue(indexId, out var name) ? name
            : throw new InvalidOperationException(_rejected.GetValueOrDefault(indexId) ?? "Node is not part of this Velo test batch.");

    public static async Task<VeloTestSession> StartBatchAsync(Config config, IReadOnlyList<ProfileItem> nodes, CancellationToken token)
    {
        var (entries, rejected) = await VeloBatchConfig.BuildAsync(config, nodes, MemberPrefix, true, token);
        if (entries.Count == 0)
        {
            throw new InvalidOperationException(string.Join("; ", rejected.Values.Distinct()).NullIfEmpty() ?? "内置内核不支持这个节点。");
        }
        var port = Utils.GetFreePort(AppManager.Instance.GetLocalPort(EInboundProtocol.speedtest));
        var context = new CoreConfigContext { Node = nodes[0], RunCoreType = ECoreType.velocore, AppConfig = config, SimpleDnsItem = config.SimpleDNSItem };
        var groups = entries.SelectMany(e => e.Groups).Append($"{GroupName} = select, {string.Join(", ", entries.Select(e => e.Name))}");
        var text = VeloRoutingConfig.Build(context, entries.SelectMany(e => e.Proxies), port, groups);
        var file = Utils.GetBinConfigPath($"velo-test-{Guid.NewGuid():N}.conf");
        await File.WriteAllTextAsync(file, text, token);
        ProcessService? process = null;
        try
        {
            process = await CoreManager.Instance.LoadCoreConfigSpeedtest(ECoreType.velocore, file)
                      ?? throw new IOException(ResUI.FailedToRunCore);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var ctl = await VeloCtlClient.ConnectAsync(VeloCtlClient.Endpoint(file), timeout.Token);
            return new VeloTestSession(process, file, ctl, entries.ToDictionary(e => e.IndexId, e => e.Name), rejected);
        }
        catch
        {
            await Stop(process, file);
            throw;
        }
    }

    /// <summary>One group delay over every member; results keyed by member name, 0 = failed.</summary>
    public async Task<JsonObject> MeasureBatchDelaysAsync(Action<string, int>? progress, CancellationToken token)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, _shutdown.Token);
        await _diagnostic.WaitAsync(lifetime.Token);
        var listener = VeloBatchRequests.GroupDelayListener(GroupName, progress);
        Ctl.EventReceived += listener;
        try
        {
            lifetime.CancelAfter(VeloBatchRequests.GroupBudget(_names.Count));
            return VeloBatchRequests.Delays(await Ctl.RequestAsync("proxies.groupDelay",
                VeloBatchRequests.GroupDelayParameters(GroupName), lifetime.Token));
        }
        finally
        {
            Ctl.EventReceived -= listener;
            _diagnostic.Release();
        }
    }

    public Task<JsonObject> DiagnoseAsync(string outbound, string test, string url, int durationMs,
        Action<JsonObject> progress, CancellationToken token, Action<JsonObject>? log = null)
        => VeloBatchRequests.DiagnoseAsync(Ctl, _diagnostic, _shutdown.Token, outbound, test, url, durationMs, progress, token, log);

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _shutdown.Cancel();
        await Ctl.DisposeAsync();
        await Stop(_process, _configPath);
    }

    private static async Task Stop(ProcessService? process, string file)
    {
        if (process is not null)
        {
            await process.StopAsync();
            process.Dispose();
        }
        try { File.Delete(file); }
        catch (IOException) { }
    }
}
