using Microsoft.Win32;

namespace ServiceLib.Handler;

/// <summary>
/// Starts the app with the user's logon.
/// </summary>
public static partial class AutoStartupHandler
{
    private const string _runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Adds or removes the logon start of this program as GuiItem.AutoRun says: the HKCU Run
    /// value on Windows, an XDG autostart entry on Linux. True when the system now matches.
    /// </summary>
    public static async Task<bool> UpdateTask(Config config)
    {
        var enabled = config.GuiItem.AutoRun;
        var exe = Utils.GetExePath();
        try
        {
            if (Utils.IsWindows())
            {
                using var key = Registry.CurrentUser.CreateSubKey(_runKey, true);
                if (enabled)
                {
                    key.SetValue(Global.AppName, AutostartCommand(exe));
                }
                else
                {
                    key.DeleteValue(Global.AppName, false);
                }
                return true;
            }
            if (Utils.IsLinux())
            {
                var home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME").NullIfEmpty()
                           ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                var file = Path.Combine(home, "autostart", $"{Global.AppName}.desktop");
                if (!enabled)
                {
                    File.Delete(file);
                    return true;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllTextAsync(file, $"[Desktop Entry]\nType=Application\nName={Global.AppName}\nExec={AutostartCommand(exe)}\nTerminal=false\nX-GNOME-Autostart-enabled=true\n");
                return true;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("AutoStartupHandler", ex);
        }
        return false;
    }

    /// <summary>
    /// Creates (or, with an empty program, deletes) a Task Scheduler task that starts the program
    /// at logon with the highest rights; Windows only.
    /// </summary>
    public static void AutoStartTaskService(string taskName, string fileName, string description, string arguments)
    {
        if (!Utils.IsWindows() || taskName.IsNullOrEmpty())
        {
            return;
        }
        var args = fileName.IsNullOrEmpty()
            ? $"/Delete /TN {taskName.AppendQuotes()} /F"
            : $"/Create /TN {taskName.AppendQuotes()} /TR {$"\\\"{fileName}\\\" {arguments}".Trim().AppendQuotes()} /SC ONLOGON /RL HIGHEST /F";
        var output = Utils.GetCliWrapOutput("schtasks.exe", args).GetAwaiter().GetResult();
        Logging.SaveLog($"AutoStartTaskService {taskName}: {output?.Trim()}");
    }

    /// <summary>
    /// The command line the logon start runs: the quoted program path.
    /// </summary>
    public static string AutostartCommand(string exe) => exe.AppendQuotes();
}
