namespace ServiceLib.Services;

/// <summary>
/// Tests a list of profiles (TCP ping or real ping through a temporary core) and reports each
/// result through the update callback; results are kept as the profiles' delays.
/// </summary>
public partial class SpeedtestService
{
    private readonly Config _config;
    private readonly Func<SpeedTestResult, Task> _updateFunc;
    private readonly bool _quiet;
    private readonly Func<ProfileItem, Task<bool>>? _eligible;

    public SpeedtestService(Config config, Func<SpeedTestResult, Task> updateFunc)
    {
        _config = config;
        _updateFunc = updateFunc;
    }

    public SpeedtestService(Config config, Func<SpeedTestResult, Task> updateFunc, bool quiet, Func<ProfileItem, Task<bool>> eligible)
        : this(config, updateFunc)
    {
        _quiet = quiet;
        _eligible = eligible;
    }

    /// <summary>
    /// True when the last run tested every profile it was given.
    /// </summary>
    public bool RunSucceeded { get; private set; }

    private readonly HashSet<int> _ports = [];

    /// <summary>
    /// Tests the eligible profiles, a few at a time (SpeedTestItem.MixedConcurrencyCount): each
    /// result goes to the callback and into the profile's stored delay (ms; -1 = failed).
    /// </summary>
    public async Task RunLoop(ESpeedActionType actionType, List<ProfileItem> selecteds, CancellationToken token = default)
    {
        RunSucceeded = false;
        var items = new List<ProfileItem>();
        foreach (var item in selecteds)
        {
            if (_eligible is null || await _eligible(item))
            {
                items.Add(item);
            }
        }
        items = await TestAetherAsync(actionType, items, token);
        await TestVeloAsync(actionType, items, token);
        var tested = 0;
        using var gate = new SemaphoreSlim(Math.Max(1, _config.SpeedTestItem.MixedConcurrencyCount));
        try
        {
            await Task.WhenAll(items.Select(async item =>
            {
                await gate.WaitAsync(token);
                try
                {
                    var delay = actionType == ESpeedActionType.Tcping ? await GetTcpingTime(item, token) : await GetRealPingTime(item, token);
                    token.ThrowIfCancellationRequested();
                    ProfileExManager.Instance.SetTestDelay(item.IndexId, delay);
                    await _updateFunc(new SpeedTestResult { IndexId = item.IndexId, Delay = delay.ToString() });
                    if (!_quiet)
                    {
                        NoticeManager.Instance.SendMessageEx($"{item.Remarks}: {delay} ms");
                    }
                    Interlocked.Increment(ref tested);
                }
                finally
                {
                    gate.Release();
                }
            }));
        }
        catch (OperationCanceledException)
        {
        }
        await ProfileExManager.Instance.SaveTo();
        RunSucceeded = !token.IsCancellationRequested && tested == selecteds.Count;
    }

    private static async Task<int> GetTcpingTime(ProfileItem item, CancellationToken token)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(TimeSpan.FromSeconds(5));
        using var client = new TcpClient();
        var timer = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(item.Address, item.Port, cts.Token);
            return Math.Max(1, (int)timer.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException && !token.IsCancellationRequested)
        {
            return -1;
        }
    }

    /// <summary>
    /// Runs the node's core on a free port with a speed-test config, waits for the port and
    /// times the ping URL through it; the core is stopped afterwards.
    /// </summary>
    private async Task<int> GetRealPingTime(ProfileItem item, CancellationToken token)
    {
        if (_veloDelays.TryRemove(item.IndexId, out var veloDelay)) return veloDelay;
        var (context, validator) = await CoreConfigContextBuilder.Build(_config, item, false, false);
        if (context is null || !validator.Success)
        {
            return -1;
        }
        var port = TakePort();
        var file = Utils.GetBinConfigPath($"speedtest_{port}.json");
        ProcessService? process = null;
        try
        {
            if (!(await CoreConfigHandler.GenerateClientSpeedtestConfig(context, port, file)).Success
                || (process = await CoreManager.Instance.LoadCoreConfigSpeedtest(context.RunCoreType, file)) is null)
            {
                return -1;
            }
            for (var i = 0; i < 50 && !process.HasExited && !await IsListening(port); i++)
            {
                await Task.Delay(100, token);
            }
            return await ConnectionHandler.GetRealPingTime(_config.SpeedTestItem.SpeedPingTestUrl, new WebProxy($"socks5://{Global.Loopback}:{port}"),
                _config.SpeedTestItem.SpeedTestTimeout, token);
        }
        finally
        {
            if (process is not null)
            {
                await process.StopAsync();
                process.Dispose();
            }
            File.Delete(file);
            lock (_ports)
            {
                _ports.Remove(port);
            }
        }
    }

    private int TakePort()
    {
        lock (_ports)
        {
            var port = Utils.GetFreePort((_config.Inbound.FirstOrDefault()?.LocalPort ?? 10808) + (int)EInboundProtocol.speedtest);
            while (_ports.Contains(port))
            {
                port = Utils.GetFreePort(port + 1);
            }
            _ports.Add(port);
            return port;
        }
    }

    private static async Task<bool> IsListening(int port)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(Global.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
