namespace ServiceLib.ViewModels;

/// <summary>
/// The app's switches: system proxy mode, TUN, active routing, and the subscription update.
/// </summary>
public partial class StatusBarViewModel : MyReactiveObject
{
    private static readonly Lazy<StatusBarViewModel> _instance = new(() => new(null));
    public static StatusBarViewModel Instance => _instance.Value;

    private RoutingItem? _selectedRouting;
    private Task _routingChange = Task.CompletedTask;

    /// <summary>
    /// The routing picks still being applied; done once the last pick is stored.
    /// </summary>
    internal Task PendingRoutingChange => _routingChange;
    private bool _enableTun;

    /// <summary>
    /// The active routing; choosing another one makes it the default and reloads the core.
    /// </summary>
    public RoutingItem? SelectedRouting
    {
        get => _selectedRouting;
        set
        {
            // The core was built with the last pick; before any pick, with the routing the config
            // names. A pick other than that one is stored and reloads the core, even when the
            // settings view's own store has already made it the active one.
            var changed = value is not null && value.Id != (_selectedRouting?.Id ?? _config.RoutingBasicItem.RoutingIndexId);
            this.RaiseAndSetIfChanged(ref _selectedRouting, value);
            if (changed)
            {
                // One pick at a time, in the order made: an earlier pick must not read the store
                // before a later one and then activate its routing after it.
                _routingChange = _routingChange.ContinueWith(_ => RoutingChangedAsync(value!), TaskScheduler.Default).Unwrap();
            }
        }
    }

    [Reactive] public partial int SystemProxySelected { get; set; }

    /// <summary>
    /// TUN mode; a change from what the config holds is saved and reloads the core.
    /// </summary>
    public bool EnableTun
    {
        get => _enableTun;
        set
        {
            this.RaiseAndSetIfChanged(ref _enableTun, value);
            if (_config.TunModeItem.EnableTun != value)
            {
                _config.TunModeItem.EnableTun = value;
                _ = SaveAndReloadAsync();
            }
        }
    }

    [Reactive] public partial bool BlSystemProxyClear { get; set; }
    [Reactive] public partial bool BlSystemProxySet { get; set; }
    [Reactive] public partial bool BlSystemProxyNothing { get; set; }

    public ReactiveCommand<RxVoid, RxVoid> SubUpdateCmd { get; }

    public EventChannel<RxVoid> ReloadRequested { get; } = new();
    public EventChannel<bool> ShowHideWindowRequested { get; } = new();

    public StatusBarViewModel(Func<EViewAction, object?, Task<bool>>? updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;
        _enableTun = _config.TunModeItem.EnableTun;
        SetProxyFlags(_config.SystemProxyItem.SysProxyType);
        SubUpdateCmd = ReactiveCommand.CreateFromTask(() => UpdateSubscriptionsAsync(string.Empty, false));
        AppEvents.SysProxyChangeRequested.AsObservable().Subscribe(type => { _ = ChangeSystemProxyAsync(type, true); });
    }

    /// <summary>
    /// Sets the system proxy mode in the config, applies it when startHandler is set, and (with
    /// updateActivated) moves the mode switches to it; the config is saved.
    /// </summary>
    public async Task ChangeSystemProxyAsync(ESysProxyType type, bool startHandler, bool updateActivated = true)
    {
        _config.SystemProxyItem.SysProxyType = type;
        if (startHandler)
        {
            await SysProxyHandler.UpdateSysProxy(_config, false);
        }
        if (updateActivated)
        {
            SetProxyFlags(type);
        }
        await ConfigHandler.SaveConfig(_config);
    }

    private void SetProxyFlags(ESysProxyType type)
    {
        SystemProxySelected = (int)type;
        BlSystemProxyClear = type == ESysProxyType.ForcedClear;
        BlSystemProxySet = type == ESysProxyType.ForcedChange;
        BlSystemProxyNothing = type == ESysProxyType.Unchanged;
    }

    private async Task RoutingChangedAsync(RoutingItem item)
    {
        if (await ConfigHandler.SetDefaultRouting(_config, item) == 0)
        {
            NoticeManager.Instance.SendMessageEx(item.Remarks);
            ReloadRequested.Publish();
        }
    }

    private async Task SaveAndReloadAsync()
    {
        await ConfigHandler.SaveConfig(_config);
        ReloadRequested.Publish();
    }

    /// <summary>
    /// Updates one subscription (or all, subId ""), telling the user of each result; the core is
    /// reloaded when the default server changed (its subscription replaced it).
    /// </summary>
    internal async Task UpdateSubscriptionsAsync(string subId, bool blProxy)
    {
        var before = _config.IndexId;
        await SubscriptionHandler.UpdateProcess(_config, subId, blProxy, (_, msg) =>
        {
            NoticeManager.Instance.Enqueue(msg);
            return Task.CompletedTask;
        });
        if ((await ConfigHandler.GetDefaultServer(_config))?.IndexId != before)
        {
            ReloadRequested.Publish();
        }
    }
}
