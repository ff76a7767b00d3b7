namespace ServiceLib.ViewModels;

/// <summary>
/// The main window's model: starts the core with the current config and updates subscriptions.
/// </summary>
public partial class MainWindowViewModel : MyReactiveObject, IDisposable
{
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    private readonly IDisposable _reloadSubscription;
    private readonly Timer _subTimer;
    private readonly ConcurrentDictionary<string, long> _subScheduled = new();

    public ProfilesViewModel ProfilesViewModel { get; }
    public StatusBarViewModel StatusBarViewModel { get; }

    /// <summary>
    /// False while a reload runs.
    /// </summary>
    [Reactive] public partial bool BlReloadEnabled { get; set; }

    public MainWindowViewModel(Func<EViewAction, object?, Task<bool>>? updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;
        StatusBarViewModel = StatusBarViewModel.Instance;
        ProfilesViewModel = new ProfilesViewModel(updateView);
        BlReloadEnabled = true;
        _reloadSubscription = StatusBarViewModel.ReloadRequested.AsObservable().Subscribe(v => { _ = Reload(); });
        _subTimer = new Timer(_ => _ = UpdateDueSubscriptions(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        _ = CoreManager.Instance.Init(_config, UpdateHandler);
        _ = StatisticsManager.Instance.Init(_config, _ => Task.CompletedTask);
    }

    /// <summary>
    /// Restarts the core on the default server with the current config, then re-applies the
    /// system proxy mode and checks the server through it. Reloads run one at a time; with the
    /// Gardarex switch off the core is stopped instead.
    /// </summary>
    public async Task Reload()
    {
        StatusBarViewModel.InvalidateAvailability();
        await _reloadGate.WaitAsync();
        BlReloadEnabled = false;
        var loaded = false;
        try
        {
            if (GardarexConnectionService.Instance.IsOffFor(StatusBarViewModel))
            {
                await CoreManager.Instance.CoreStop();
                return;
            }
            var node = await ConfigHandler.GetDefaultServer(_config);
            if (node is null)
            {
                await CoreManager.Instance.CoreStop();
                NoticeManager.Instance.Enqueue(ResUI.CheckServerSettings);
                return;
            }
            var result = await CoreConfigContextBuilder.BuildAll(_config, node);
            if (!result.Success)
            {
                NoticeManager.Instance.Enqueue(string.Join(Environment.NewLine, result.CombinedValidatorResult?.Errors ?? [ResUI.CheckServerSettings]));
                return;
            }
            await CoreManager.Instance.LoadCore(result.MainResult.Context, result.PreSocksResult?.Context);
            await StatusBarViewModel.ChangeSystemProxyAsync(_config.SystemProxyItem.SysProxyType, true);
            loaded = CoreManager.Instance.IsReady;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(Reload), ex);
            NoticeManager.Instance.Enqueue(ex.Message);
        }
        finally
        {
            BlReloadEnabled = true;
            _reloadGate.Release();
        }
        if (loaded)
        {
            await StatusBarViewModel.TestServerAvailability(true);
            await GardarexConnectionService.Instance.CheckedAsync(StatusBarViewModel);
        }
    }

    public async Task UpdateSubscriptionProcess(string subId, bool blProxy)
    {
        await StatusBarViewModel.UpdateSubscriptionsAsync(subId, blProxy);
        await ProfilesViewModel.RefreshSubscriptions();
        await ProfilesViewModel.RefreshServers();
    }

    /// <summary>
    /// The subscription schedule's tick (once a minute): each subscription <see cref="GardarexSubSchedule.IsDue"/>
    /// finds due is updated.
    /// </summary>
    public async Task UpdateDueSubscriptions()
    {
        await SubInfoManager.Instance.LoadAsync();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var sub in await AppManager.Instance.SubItems() ?? [])
        {
            if (GardarexSubSchedule.IsDue(sub, SubInfoManager.Instance.Get(sub.Id), _subScheduled.GetValueOrDefault(sub.Id), now))
            {
                _subScheduled[sub.Id] = now;
                await UpdateSubscriptionProcess(sub.Id, false);
            }
        }
    }

    /// <summary>
    /// Stops following the status bar's reload requests and the subscription schedule.
    /// </summary>
    public void Dispose()
    {
        _reloadSubscription.Dispose();
        _subTimer.Dispose();
    }

    private Task UpdateHandler(bool notify, string msg)
    {
        NoticeManager.Instance.SendMessageEx(msg);
        if (notify)
        {
            NoticeManager.Instance.Enqueue(msg);
        }
        return Task.CompletedTask;
    }
}
