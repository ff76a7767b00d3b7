namespace ServiceLib.ViewModels;

/// <summary>
/// The subscription editor: remarks, URL, user agent, filter, update interval.
/// </summary>
public partial class SubEditViewModel : MyReactiveObject
{
    [Reactive] public partial SubItem SelectedSource { get; set; }

    public ReactiveCommand<RxVoid, bool> SaveCmd { get; }

    public SubEditViewModel(SubItem subItem, Func<EViewAction, object?, Task<bool>>? updateView = null)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;
        SelectedSource = subItem.Id.IsNullOrEmpty() ? subItem : JsonUtils.DeepCopy(subItem);
        SaveCmd = ReactiveCommand.CreateFromTask(SaveSubAsync);
    }

    /// <summary>
    /// Stores the subscription (a new one gets its Id); true when saved. Remarks are required.
    /// </summary>
    public async Task<bool> SaveSubAsync()
    {
        var item = SelectedSource;
        if (item.Remarks.IsNullOrEmpty())
        {
            NoticeManager.Instance.Enqueue(ResUI.PleaseFillRemarks);
            return false;
        }
        item.Url = item.Url.TrimEx();
        if (await ConfigHandler.AddSubItem(_config, item) != 0)
        {
            NoticeManager.Instance.Enqueue(ResUI.OperationFailed);
            return false;
        }
        NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
        await (_updateView?.Invoke(EViewAction.CloseWindow, null) ?? Task.FromResult(true));
        return true;
    }
}
