namespace ServiceLib.ViewModels;

/// <summary>
/// The app's switches: system proxy mode, TUN, active routing, and the subscription update.
/// </summary>
public partial class StatusBarViewModel : MyReactiveObject
{
    private static readonly Lazy<StatusBarViewModel> _instance = new(() => new(null));
    public static StatusBarViewModel Instance => _instance.Value;

    [Reactive] public partial RoutingItem? SelectedRouting { get; set; }
    [Reactive] public partial int SystemProxySelected { get; set; }
    [Reactive] public partial bool EnableTun { get; set; }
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
        SubUpdateCmd = ReactiveCommand.CreateFromTask(() => throw new NotImplementedException("pending: app issue"));
    }

    public Task ChangeSystemProxyAsync(ESysProxyType type, bool blChange, bool updateActivated = true)
        => throw new NotImplementedException("pending: app issue");
}
