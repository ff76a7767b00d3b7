/*
 * Rewrites the version value in this app's per-user uninstall registry entry so it matches the
 * running build. Refresh checks the platform and build type, opens the key for writing, and uses
 * SameFolder to confirm the entry's InstallLocation is this copy's startup folder. It then writes
 * the version only when the stored value differs. Every failure ends in a log entry instead of an
 * exception.
 */
namespace ServiceLib;

/// <summary>
/// Keeps the version in the uninstall entry the installer writes under the current user's key
/// current. A direct update changes <see cref="GardarexInfo.Version"/> without the installer ever
/// running, so without this the system's app list would show the old number.
/// </summary>
public static class GardarexUninstallEntry
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Gardarex_is1";

    /// <summary>
    /// Makes the entry, if there is one for this copy, say what this copy is. Release builds on
    /// Windows only. Best-effort: a failure is logged, not raised.
    /// </summary>
    public static void Refresh()
    {
        // Non-Windows systems and non-release builds return before the registry is opened.
        if (!Utils.IsWindows() || !GardarexInfo.IsRelease)
        {
            return;
        }
        try
        {
            // OpenSubKey returns null when the entry is missing, so the key?. test below also
            // covers a copy that was never installed.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key, writable: true);
            // Only an entry whose install location is this copy's folder is touched.
            if (key?.GetValue("InstallLocation") is not string location || !SameFolder(location, Utils.StartupPath()))
            {
                return;
            }
            var version = GardarexInfo.Version;
            // Writes only when the value differs, so an unchanged version causes no registry
            // write.
            if ((key.GetValue("DisplayVersion") as string) != version)
            {
                key.SetValue("DisplayVersion", version);
            }
        }
        catch (Exception ex)
        {
            // Covers, among others, denied access and a malformed stored path that
            // Path.GetFullPath rejects.
            Logging.SaveLog(nameof(GardarexUninstallEntry), ex);
        }
    }

    /// <summary>
    /// Whether two paths name the same folder: full paths compared case-insensitively, ignoring
    /// trailing separators.
    /// </summary>
    public static bool SameFolder(string a, string b)
        => string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
            Path.GetFullPath(b).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
}
