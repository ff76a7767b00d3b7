namespace ServiceLib.ViewModels;

/// <summary>
/// The server list: the selected server and what can be done with it.
/// </summary>
public partial class ProfilesViewModel : MyReactiveObject
{
    [Reactive] public partial ProfileItemModel? SelectedProfile { get; set; }

    public ProfilesViewModel(Func<EViewAction, object?, Task<bool>>? updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;
    }

    public Task SetDefaultServer(string? indexId)
        => throw new NotImplementedException("pending: app issue");

    public Task EditServerAsync()
        => throw new NotImplementedException("pending: app issue");

    public Task ShareServerAsync()
        => throw new NotImplementedException("pending: app issue");

    public Task RemoveServerAsync()
        => throw new NotImplementedException("pending: app issue");

    public Task RefreshServers()
        => throw new NotImplementedException("pending: app issue");

    public Task RefreshSubscriptions()
        => throw new NotImplementedException("pending: app issue");

    public Task SetSpeedTestResult(SpeedTestResult result)
        => throw new NotImplementedException("pending: app issue");
}
