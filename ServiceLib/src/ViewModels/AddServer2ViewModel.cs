namespace ServiceLib.ViewModels;

/// <summary>
/// The editor of a server kept as a whole config file (Custom) or a sing-box outbound file: the
/// file is copied into the data folder and the server names it.
/// </summary>
public partial class AddServer2ViewModel : MyReactiveObject
{
    [Reactive] public partial ProfileItem SelectedSource { get; set; }
    [Reactive] public partial string? CoreType { get; set; }
    [Reactive] public partial bool IsSingboxEndpoint { get; set; }

    public ReactiveCommand<RxVoid, RxVoid> BrowseServerCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> EditServerCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SaveServerCmd { get; }

    /// <summary>
    /// Asks the host for a config file; the answer is its path, or null when cancelled.
    /// </summary>
    public Interaction<RxVoid, string?> BrowseConfigFileInteraction { get; } = new();

    public AddServer2ViewModel(ProfileItem profileItem, Func<EViewAction, object?, Task<bool>>? updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;
        SelectedSource = profileItem.IndexId.IsNullOrEmpty() ? profileItem : JsonUtils.DeepCopy(profileItem);
        CoreType = SelectedSource.CoreType?.ToString();
        IsSingboxEndpoint = SelectedSource.GetProtocolExtra().SingboxEndpoint == true;
        BrowseServerCmd = ReactiveCommand.CreateFromTask(BrowseServerAsync);
        EditServerCmd = ReactiveCommand.CreateFromTask(EditServerAsync);
        SaveServerCmd = ReactiveCommand.CreateFromTask(SaveServerAsync);
    }

    /// <summary>
    /// Copies the chosen file into the data folder under a new name and points the server at
    /// it; a stored server is saved at once.
    /// </summary>
    public async Task BrowseServerAsync()
    {
        string? fileName;
        try
        {
            fileName = await BrowseConfigFileInteraction.Handle(RxVoid.Default);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(BrowseServerAsync), ex);
            return;
        }
        if (fileName.IsNullOrEmpty() || !File.Exists(fileName))
        {
            return;
        }
        var newName = Utils.GetGuid(false) + Path.GetExtension(fileName);
        File.Copy(fileName!, Utils.GetConfigPath(newName), true);
        var item = SelectedSource;
        item.Address = newName;
        if (item.Remarks.IsNullOrEmpty())
        {
            item.Remarks = Path.GetFileNameWithoutExtension(fileName!);
        }
        if (item.IndexId.IsNotEmpty())
        {
            await ConfigHandler.AddServerCommon(_config, item, true);
        }
        this.RaisePropertyChanged(nameof(SelectedSource));
        NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
    }

    /// <summary>
    /// Opens the server's config file in the system's editor.
    /// </summary>
    public Task EditServerAsync()
    {
        var path = Utils.GetConfigPath(SelectedSource.Address);
        if (SelectedSource.Address.IsNullOrEmpty() || !File.Exists(path))
        {
            NoticeManager.Instance.Enqueue(ResUI.ConfigurationFormatIncorrect);
            return Task.CompletedTask;
        }
        ProcUtils.ProcessStart(path);
        return Task.CompletedTask;
    }

    public async Task SaveServerAsync()
    {
        var item = SelectedSource;
        if (item.Remarks.IsNullOrEmpty())
        {
            NoticeManager.Instance.Enqueue(ResUI.PleaseFillRemarks);
            return;
        }
        if (item.Address.IsNullOrEmpty())
        {
            NoticeManager.Instance.Enqueue(ResUI.ConfigurationFormatIncorrect);
            return;
        }
        item.CoreType = Enum.TryParse<ECoreType>(CoreType, out var coreType) ? coreType : null;
        if (item.ConfigType == EConfigType.SingboxOutbound)
        {
            item.SetProtocolExtra(item.GetProtocolExtra() with { SingboxEndpoint = IsSingboxEndpoint ? true : null });
        }
        if (await ConfigHandler.AddServerCommon(_config, item, true) == 0)
        {
            NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
            await (_updateView?.Invoke(EViewAction.CloseWindow, null) ?? Task.FromResult(true));
        }
        else
        {
            NoticeManager.Instance.Enqueue(ResUI.OperationFailed);
        }
    }
}
