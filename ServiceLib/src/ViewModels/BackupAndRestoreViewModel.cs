using System.IO.Compression;
using SQLite;

namespace ServiceLib.ViewModels;

/// <summary>
/// Backs the data folder up into a zip (BackupService) and restores one: the config is taken over
/// in place, the store's rows are put back by key, the other files are copied back, and the core
/// is reloaded.
/// </summary>
public partial class BackupAndRestoreViewModel : MyReactiveObject
{
    [Reactive] public partial string OperationMsg { get; set; }

    public BackupAndRestoreViewModel(Func<EViewAction, object?, Task<bool>>? updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;
        OperationMsg = string.Empty;
    }

    public async Task LocalBackup(string fileName)
    {
        OperationMsg = await BackupService.LocalBackup(fileName) ? ResUI.OperationSuccess : ResUI.OperationFailed;
    }

    /// <summary>
    /// Restores in place while the app runs (BackupService.LocalRestore would overwrite the open
    /// store file and swap the Config object the screens hold, so it needs a restart).
    /// </summary>
    public async Task LocalRestore(string fileName)
    {
        var temp = Utils.GetTempPath($"restore_{Utils.GetGuid(false)}");
        try
        {
            ZipFile.ExtractToDirectory(fileName, temp);
            var restored = JsonUtils.Deserialize<Config>(await File.ReadAllTextAsync(Path.Combine(temp, Global.ConfigFileName)));
            if (restored is null)
            {
                OperationMsg = ResUI.ConfigurationFormatIncorrect;
                return;
            }
            var db = Path.Combine(temp, Global.ConfigDbFileName);
            if (File.Exists(db))
            {
                var backup = new SQLiteAsyncConnection(db, false);
                await SQLiteHelper.Instance.ReplaceAllAsync(await backup.Table<SubItem>().ToListAsync());
                await SQLiteHelper.Instance.ReplaceAllAsync(await backup.Table<ProfileItem>().ToListAsync());
                await SQLiteHelper.Instance.ReplaceAllAsync(await backup.Table<ProfileExItem>().ToListAsync());
                await SQLiteHelper.Instance.ReplaceAllAsync(await backup.Table<RoutingItem>().ToListAsync());
                await SQLiteHelper.Instance.ReplaceAllAsync(await backup.Table<DNSItem>().ToListAsync());
                await backup.CloseAsync();
            }
            foreach (var file in Directory.GetFiles(temp))
            {
                var name = Path.GetFileName(file);
                if (name != Global.ConfigFileName && name != Global.ConfigDbFileName)
                {
                    File.Copy(file, Utils.GetConfigPath(name), true);
                }
            }
            // The running config object is shared by every screen: take the restored values over
            // into it rather than replacing it.
            foreach (var p in typeof(Config).GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                p.SetValue(_config, p.GetValue(restored));
            }
            await ConfigHandler.SaveConfig(_config);
            await ProfileExManager.Instance.Init();
            OperationMsg = ResUI.OperationSuccess;
            StatusBarViewModel.Instance.ReloadRequested.Publish();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(LocalRestore), ex);
            OperationMsg = $"{ResUI.OperationFailed}: {ex.Message}";
        }
        finally
        {
            TryDelete(temp);
        }
    }

    private static void TryDelete(string dir)
    {
        try
        {
            Directory.Delete(dir, true);
        }
        catch
        {
        }
    }
}
