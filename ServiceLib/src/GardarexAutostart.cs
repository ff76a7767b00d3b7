/*
 * Keeps the Windows sign-in start entries for this executable consistent. TidyAsync reads the
 * scheduled tasks and HKCU Run values whose names start with GardarexAutoRun and judges each by the
 * executable its command points to. When autostart is off, it clears the entries. When it is on,
 * it keeps one: a task when elevated, a Run value otherwise. Tasks are read through schtasks.exe,
 * and the chosen mode sets the stored silent-start flag.
 */
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Handler.Data;
using ServiceLib.Models;
using ServiceLib.Models.Configs;

namespace ServiceLib;

public static class GardarexAutostart
{
    private const string AutoRunName = "GardarexAutoRun";
    private const string SilentArg = "--autostart";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static readonly string _tag = "GardarexAutostart";

    /// <summary>
    /// Per-folder name built from the MD5 of the startup path, so copies in different folders get
    /// different legacy names.
    /// </summary>
    public static string LegacyName(string startupPath)
        => AutoRunName + "_" + Utils.GetMd5(startupPath);

    /// <summary>
    /// True for copies under the temp folder or a bin\Debug or bin\Release folder. Slashes become
    /// backslashes and temp gets exactly one trailing backslash, so C:/Temp/x/app.exe with temp
    /// C:\Temp matches the prefix C:\Temp\.
    /// </summary>
    public static bool IsThrowawayCopy(string exePath, string? tempPath = null)
    {
        if (exePath.IsNullOrEmpty())
        {
            return false;
        }
        var exe = exePath.Replace('/', '\\');
        var temp = (tempPath ?? Path.GetTempPath()).Replace('/', '\\').TrimEnd('\\') + '\\';
        return exe.StartsWith(temp, StringComparison.OrdinalIgnoreCase)
               || Regex.IsMatch(exe, @"\\bin\\(Debug|Release)\\", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// A quoted command yields the text inside the first quotes, so "C:\A\app.exe" --autostart
    /// gives C:\A\app.exe, and "" gives null. Unquoted, it cuts after the first .exe, or returns
    /// the whole trimmed text if none is found.
    /// </summary>
    public static string? ExeOf(string command)
    {
        if (command.IsNullOrEmpty())
        {
            return null;
        }
        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            return end > 1 ? trimmed.Substring(1, end - 1) : null;
        }
        var at = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return at > 0 ? trimmed[..(at + 4)] : trimmed;
    }

    public static bool SamePath(string? a, string? b)
        => a.IsNotEmpty() && b.IsNotEmpty()
            && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Stale means the executable is unreadable, missing or a throwaway copy, or it is this
    /// executable under any name but the canonical one.
    /// </summary>
    public static bool IsStale(string name, string command, string thisExe, Func<string, bool> exists)
    {
        var exe = ExeOf(command);
        if (exe.IsNullOrEmpty() || !exists(exe) || IsThrowawayCopy(exe))
        {
            return true;
        }
        return SamePath(exe, thisExe) && name != AutoRunName;
    }

    [SupportedOSPlatform("windows")]
    public static async Task TidyAsync(Config config)
    {
        try
        {
            var exe = Utils.GetExePath();
            // A temp or build copy returns before any change, so it never rewrites the installed
            // setup.
            if (IsThrowawayCopy(exe))
            {
                return;
            }
            var admin = Utils.IsAdministrator();
            var enabled = config.GuiItem.AutoRun;
            var legacy = LegacyName(Utils.StartupPath());
            var tasks = TaskNames();
            // Snapshot taken before any change; the admin branch later walks it to clear every
            // other task, legacy ones included.
            var owned = OwnTask(tasks, exe, legacy);

            if (!enabled)
            {
                // Autostart off: stale entries and entries for this executable go, while entries
                // for other existing installs stay.
                RemoveRunEntries((name, command) => IsStale(name, command, exe, File.Exists) || SamePath(ExeOf(command), exe));
                if (admin && owned is not null)
                {
                    AutoStartupHandler.AutoStartTaskService(owned, "", "", "");
                }
                return;
            }

            bool logsOn;
            if (admin)
            {
                // Rewritten only when the task is not under the canonical name or lacks the silent
                // flag.
                if (owned != AutoRunName || !TaskXml(owned).Contains(SilentArg))
                {
                    AutoStartupHandler.AutoStartTaskService(AutoRunName, exe, "", SilentArg);
                }
                // Listed again to confirm the task exists before anything else is dropped, so a
                // failed create never leaves zero start entries.
                if (!TaskNames().Contains(AutoRunName))
                {
                    Logging.SaveLog("Gardarex: the sign-in task could not be created; older entries are kept");
                    return;
                }
                RemoveRunEntries((_, _) => true);
                foreach (var other in tasks.Where(t => t != AutoRunName))
                {
                    AutoStartupHandler.AutoStartTaskService(other, "", "", "");
                }
                logsOn = true;
            }
            else if (owned is not null)
            {
                RemoveRunEntries((_, _) => true);
                // Without elevation the task is left as is, and the flag follows whether its XML
                // holds the silent argument.
                logsOn = TaskXml(owned).Contains(SilentArg);
            }
            else
            {
                var good = AutoStartupHandler.AutostartCommand(exe);
                // Only the canonical name with exactly the expected command survives, and the
                // value is written only when it is missing or different.
                RemoveRunEntries((name, command) => name != AutoRunName || command != good);
                if (WindowsUtils.RegReadValue(RunKeyPath, AutoRunName, "") != good)
                {
                    WindowsUtils.RegWriteValue(RunKeyPath, AutoRunName, good);
                }
                logsOn = true;
            }

            // Compared first, so an unchanged flag causes no config write.
            if (config.UiItem.GardarexAutostartArg != logsOn)
            {
                config.UiItem.GardarexAutostartArg = logsOn;
                await ConfigTextHandler.SaveConfig();
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
    }

    [SupportedOSPlatform("windows")]
    public static string? OwnTask(List<string>? tasks = null, string? exe = null, string? legacy = null)
    {
        tasks ??= TaskNames();
        exe ??= Utils.GetExePath();
        legacy ??= LegacyName(Utils.StartupPath());
        if (tasks.Contains(legacy))
        {
            return legacy;
        }
        if (!tasks.Contains(AutoRunName)
            || !TaskXml(AutoRunName).Contains(exe, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return AutoRunName;
    }

    [SupportedOSPlatform("windows")]
    public static List<(string name, string command)> RunEntries()
    {
        var result = new List<(string, string)>();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            // A missing key gives an empty list. Names match case-insensitively, and non-string
            // data becomes an empty command.
            foreach (var name in key?.GetValueNames() ?? [])
            {
                if (name.StartsWith(AutoRunName, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add((name, key!.GetValue(name) as string ?? string.Empty));
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
        return result;
    }

    [SupportedOSPlatform("windows")]
    public static void RemoveRunEntries(Func<string, string, bool> remove)
    {
        // Entries are listed before any write, and a removal writes an empty value under the same
        // name.
        foreach (var (name, command) in RunEntries())
        {
            if (!remove(name, command))
            {
                continue;
            }
            Logging.SaveLog("Gardarex: sign-in entry removed: " + name);
            WindowsUtils.RegWriteValue(RunKeyPath, name, "");
        }
    }

    [SupportedOSPlatform("windows")]
    public static List<string> TaskNames()
    {
        var (code, output) = Schtasks("/Query", "/FO", "CSV", "/NH");
        if (code != 0)
        {
            return [];
        }
        // Takes the first CSV column, so "\GardarexAutoRun","..." gives GardarexAutoRun. A task inside a
        // folder keeps its folder prefix and is not matched. Duplicate rows collapse, and a failed
        // query gives an empty list.
        return output.Split('\n')
            .Select(line => line.Trim().TrimStart('"'))
            .Select(line => line.Contains('"') ? line.Substring(0, line.IndexOf('"')) : line)
            .Select(name => name.TrimStart('\\'))
            .Where(name => name.StartsWith(AutoRunName, StringComparison.OrdinalIgnoreCase))
            .Distinct()
            .ToList();
    }

    [SupportedOSPlatform("windows")]
    private static string TaskXml(string name)
    {
        if (name.IsNullOrEmpty())
        {
            return string.Empty;
        }
        var (code, output) = Schtasks("/Query", "/TN", name, "/XML");
        // Empty on failure, so the callers' Contains checks come out false.
        return code == 0 ? output : string.Empty;
    }

    public static string SchtasksPath => Path.Combine(Environment.SystemDirectory, "schtasks.exe");

    internal static (int code, string stdout) Schtasks(params string[] arguments)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = SchtasksPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var argument in arguments)
            {
                psi.ArgumentList.Add(argument);
            }
            using var process = System.Diagnostics.Process.Start(psi);
            if (process is null)
            {
                return (-1, string.Empty);
            }
            // Both pipes are read to the end before waiting, so a full pipe cannot stall the child
            // process.
            var stdout = process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, stdout);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            // -1 marks a start failure or exception, which callers treat like any non-zero exit.
            return (-1, string.Empty);
        }
    }
}
