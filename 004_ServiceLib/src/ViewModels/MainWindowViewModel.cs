namespace ServiceLib.ViewModels;

/// <summary>
/// The main window's model: starts the core with the current config and updates subscriptions.
/// </summary>
public partial class MainWindowViewModel : MyReactiveObject
{
    public ProfilesViewModel ProfilesViewModel { get; }
    public StatusBarViewModel StatusBarViewModel { get; }

    [Reactive] public partial bool BlReloadEnabled { get; set; }

    public MainWindowViewModel(Func<EViewAction, object?, Task<bool>>? updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;
        StatusBarViewModel = StatusBarViewModel.Instance;
        ProfilesViewModel = new ProfilesViewModel(updateView);
    }

    public Task Reload()
        => throw new NotImplementedException("pending: app issue");

    public Task UpdateSubscriptionProcess(string subId, bool blProxy)
        => throw new NotImplementedException("pending: app issue");
}
