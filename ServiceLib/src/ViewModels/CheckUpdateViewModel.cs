using System.Formats.Tar;
using System.IO.Compression;

namespace ServiceLib.ViewModels;

/// <summary>
/// The update screen: one row per core the app can update plus the geo files; check only, or
/// check and install what is newer.
/// </summary>
public partial class CheckUpdateViewModel : MyReactiveObject
{
    public IEnumerable<CheckUpdateModel> CheckUpdateModels { get; }

    [Reactive] public partial bool EnableUpdateViaProxy { get; set; }

    public ReactiveCommand<RxVoid, RxVoid> CheckUpdateCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> CheckOnlyCmd { get; }

    public CheckUpdateViewModel(Func<EViewAction, object?, Task<bool>>? updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;
        EnableUpdateViaProxy = _config.CheckUpdateItem.UpdateViaProxy;
        CheckUpdateModels =
        [
            new() { CoreType = ECoreType.Dalbedex, IsSelected = true, IsCheckPreRelease = _config.CheckUpdateItem.CheckPreReleaseUpdate },
            new() { CoreType = ECoreType.Xray, IsSelected = true },
            new() { CoreType = ECoreType.sing_box, IsSelected = true },
            new() { IsGeoFile = true, IsSelected = true },
        ];
        CheckUpdateCmd = ReactiveCommand.CreateFromTask(() => RunAsync(false));
        CheckOnlyCmd = ReactiveCommand.CreateFromTask(() => RunAsync(true));
    }

    /// <summary>
    /// Works through the selected rows in turn, writing each row's progress into its Remarks. A
    /// downloaded core archive is unpacked into that core's bin folder and the core restarted.
    /// </summary>
    private async Task RunAsync(bool checkOnly)
    {
        _config.CheckUpdateItem.UpdateViaProxy = EnableUpdateViaProxy;
        if (CheckUpdateModels.FirstOrDefault(m => m.CoreType == ECoreType.Dalbedex) is { } app)
        {
            _config.CheckUpdateItem.CheckPreReleaseUpdate = app.IsCheckPreRelease;
        }
        await ConfigHandler.SaveConfig(_config);

        foreach (var model in CheckUpdateModels.Where(m => m.IsSelected == true))
        {
            if (model.IsGeoFile && checkOnly)
            {
                continue;
            }
            model.Remarks = "…";
            var service = new UpdateService(_config, async (success, msg) =>
            {
                model.Remarks = msg;
                // The app does not replace itself: its row says where the package is.
                if (success && model.CoreType == ECoreType.Dalbedex)
                {
                    model.Remarks = $"{model.CoreType}: {string.Format(ResUI.dalbedex_update_downloaded, msg)}";
                }
                else if (success && !model.IsGeoFile)
                {
                    await InstallCoreAsync(model, msg);
                }
            });
            try
            {
                if (model.IsGeoFile)
                {
                    await service.UpdateGeoFileAll();
                    model.Remarks = ResUI.OperationSuccess;
                }
                else
                {
                    await service.CheckUpdateCore(model.CoreType, model.IsCheckPreRelease, checkOnly);
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog(nameof(CheckUpdateViewModel), ex);
                model.Remarks = ex.Message;
            }
        }
    }

    /// <summary>
    /// Unpacks a downloaded core archive (zip or tar.gz) into the core's bin folder; the running
    /// core is stopped first (its program file is replaced) and reloaded afterwards.
    /// </summary>
    private async Task InstallCoreAsync(CheckUpdateModel model, string archive)
    {
        if (!File.Exists(archive))
        {
            return;
        }
        var dir = Utils.GetBinPath(string.Empty, model.CoreType.ToString());
        await CoreManager.Instance.CoreStop();
        try
        {
            if (archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ZipFile.ExtractToDirectory(archive, dir, true);
            }
            else
            {
                await using var gz = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
                await TarFile.ExtractToDirectoryAsync(gz, dir, true);
            }
            model.Remarks = $"{model.CoreType}: {ResUI.OperationSuccess}";
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(InstallCoreAsync), ex);
            model.Remarks = $"{model.CoreType}: {ex.Message}";
        }
        StatusBarViewModel.Instance.ReloadRequested.Publish();
    }
}
