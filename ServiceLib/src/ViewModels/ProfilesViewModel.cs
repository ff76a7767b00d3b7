namespace ServiceLib.ViewModels;

/// <summary>
/// The server list: the selected server and what can be done with it.
/// </summary>
public partial class ProfilesViewModel : MyReactiveObject
{
    [Reactive] public partial ProfileItemModel? SelectedProfile { get; set; }

    /// <summary>
    /// The rows of the chosen subscription (Config.SubIndexId, "" = all) with their delays.
    /// </summary>
    [Reactive] public partial List<ProfileItemModel> ProfileItems { get; set; }

    [Reactive] public partial List<SubItem> SubItems { get; set; }

    public ProfilesViewModel(Func<EViewAction, object?, Task<bool>>? updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;
        ProfileItems = [];
        SubItems = [];
    }

    /// <summary>
    /// Makes a server the default one and reloads the core on it.
    /// </summary>
    public async Task SetDefaultServer(string? indexId)
    {
        if (indexId.IsNullOrEmpty() || indexId == _config.IndexId)
        {
            return;
        }
        if (await AppManager.Instance.GetProfileItem(indexId!) is null)
        {
            NoticeManager.Instance.Enqueue(ResUI.CheckServerSettings);
            return;
        }
        if (await ConfigHandler.SetDefaultServerIndex(_config, indexId) == 0)
        {
            StatusBarViewModel.Instance.ReloadRequested.Publish();
        }
    }

    /// <summary>
    /// Opens the selected server in the host's editor (the custom-config page for Custom and
    /// sing-box outbound servers); a saved change to the default server reloads the core.
    /// </summary>
    public async Task EditServerAsync()
    {
        var item = await SelectedItemAsync();
        if (item is null || _updateView is null)
        {
            return;
        }
        var action = item.ConfigType is EConfigType.Custom or EConfigType.SingboxOutbound ? EViewAction.AddServer2Window : EViewAction.AddServerWindow;
        if (await _updateView(action, item))
        {
            await RefreshServers();
            if (item.IndexId == _config.IndexId)
            {
                StatusBarViewModel.Instance.ReloadRequested.Publish();
            }
        }
    }

    /// <summary>
    /// Hands the selected server's share link to the host to show (text and QR code).
    /// </summary>
    public async Task ShareServerAsync()
    {
        var item = await SelectedItemAsync();
        if (item is null)
        {
            return;
        }
        var url = FmtHandler.GetShareUri(item);
        if (url.IsNullOrEmpty())
        {
            NoticeManager.Instance.Enqueue(ResUI.OperationFailed);
            return;
        }
        await (_updateView?.Invoke(EViewAction.ShareServer, url) ?? Task.FromResult(false));
    }

    /// <summary>
    /// Removes the selected server after the host's yes/no prompt; removing the default server
    /// moves the core to the next one.
    /// </summary>
    public async Task RemoveServerAsync()
    {
        var item = await SelectedItemAsync();
        if (item is null || _updateView is null || !await _updateView(EViewAction.ShowYesNo, item))
        {
            return;
        }
        var wasDefault = item.IndexId == _config.IndexId;
        await ConfigHandler.RemoveServers(_config, [item]);
        NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
        await RefreshServers();
        if (wasDefault)
        {
            StatusBarViewModel.Instance.ReloadRequested.Publish();
        }
    }

    public async Task RefreshServers()
    {
        ProfileItems = await AppManager.Instance.ProfileModels(_config.SubIndexId ?? string.Empty, string.Empty);
    }

    public async Task RefreshSubscriptions()
    {
        SubItems = await AppManager.Instance.SubItems() ?? [];
    }

    /// <summary>
    /// Keeps a test result as the server's delay and shows it on its row.
    /// </summary>
    public Task SetSpeedTestResult(SpeedTestResult result)
    {
        if (result.IndexId.IsNullOrEmpty() || !int.TryParse(result.Delay, out var delay))
        {
            return Task.CompletedTask;
        }
        ProfileExManager.Instance.SetTestDelay(result.IndexId, delay);
        if (ProfileItems.FirstOrDefault(t => t.IndexId == result.IndexId) is { } row)
        {
            row.Delay = delay;
        }
        return Task.CompletedTask;
    }

    private async Task<ProfileItem?> SelectedItemAsync()
    {
        var item = SelectedProfile is { } p ? await AppManager.Instance.GetProfileItem(p.IndexId) : null;
        if (item is null)
        {
            NoticeManager.Instance.Enqueue(ResUI.CheckServerSettings);
        }
        return item;
    }
}
