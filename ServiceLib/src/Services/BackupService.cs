using System.IO.Compression;

namespace ServiceLib.Services;

/// <summary>
/// Backup and restore of the data folder (the config file, the store, custom configs) as a zip.
/// </summary>
public static class BackupService
{
    /// <summary>
    /// Saves the config and the delays, then zips a copy of the data folder into zipFile; the copied
    /// store loses the locked subscriptions first.
    /// </summary>
    public static async Task<bool> LocalBackup(string zipFile)
    {
        var temp = Utils.GetTempPath($"backup_{Utils.GetGuid(false)}");
        try
        {
            await ConfigHandler.SaveConfig(AppManager.Instance.Config);
            await ProfileExManager.Instance.SaveTo();
            Directory.CreateDirectory(temp);
            foreach (var file in Directory.GetFiles(Utils.GetConfigPath()).Where(t => !t.EndsWith("_temp") && !t.EndsWith(".tmp")))
            {
                try
                {
                    File.Copy(file, Path.Combine(temp, Path.GetFileName(file)), true);
                }
                catch (FileNotFoundException)
                {
                    // A state file replaced while the folder was read is not part of the backup.
                }
            }
            await GardarexLocks.Instance.StripFromBackupAsync(Path.Combine(temp, Global.ConfigDbFileName));
            File.Delete(zipFile);
            ZipFile.CreateFromDirectory(temp, zipFile);
            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("BackupService", ex);
            return false;
        }
        finally
        {
            if (Directory.Exists(temp))
            {
                Directory.Delete(temp, true);
            }
        }
    }

    /// <summary>
    /// Puts a backup's files back into the data folder and reloads the config; a zip without the
    /// config file is refused. The app restarts afterwards so the store is opened anew.
    /// </summary>
    public static async Task<bool> LocalRestore(string zipFile)
    {
        try
        {
            using (var zip = ZipFile.OpenRead(zipFile))
            {
                if (zip.GetEntry(Global.ConfigFileName) is null)
                {
                    return false;
                }
            }
            await ZipFile.ExtractToDirectoryAsync(zipFile, Utils.GetConfigPath(), true);
            AppManager.Instance.ReloadConfig();
            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("BackupService", ex);
            return false;
        }
    }
}
