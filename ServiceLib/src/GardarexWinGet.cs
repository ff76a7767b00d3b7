/*
 * Only when the app runs from a WinGet package folder does it copy the bundled core files into the
 * app's own bin folder and add a Start menu shortcut at startup. Both startup steps share one try,
 * so a failure is logged and never thrown to the caller. StartUpgrade and EnsureShortcut both run
 * Windows PowerShell with a script built as a single string.
 */
using System.Diagnostics;

namespace ServiceLib;

public static class GardarexWinGet
{
    private static readonly string _tag = "GardarexWinGet";
    public const string PackageId = "Lanreto.Gardarex";

    public static bool IsInstall(string? baseDir = null)
    {
        if (!Utils.IsWindows())
        {
            return false;
        }

        // Slashes are turned into backslashes first, so a path written as
        // "C:/.../WinGet/Packages/..." still matches, and the match ignores case.
        var windowsDir = (baseDir ?? Utils.GetBaseDirectory()).Replace('/', '\\');
        return windowsDir.Contains("\\WinGet\\Packages\\", StringComparison.OrdinalIgnoreCase);
    }

    public static string UpgradeCommand => $"winget upgrade --id {PackageId} --exact";

    public static void PrepareAtStart()
    {
        if (!IsInstall())
        {
            return;
        }

        try
        {
            SeedCores();
            EnsureShortcut();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
    }

    public static bool StartUpgrade()
    {
        try
        {
            // Doubling single quotes keeps the path literal inside the single-quoted PowerShell
            // string, so O'Neil becomes 'O''Neil'.
            var exe = Utils.GetExePath().Replace("'", "''");
            // With SilentlyContinue, Wait-Process returns without an error if this process has
            // already exited, so the upgrade and relaunch still run.
            var script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
                         $"{UpgradeCommand} --accept-source-agreements --accept-package-agreements; " +
                         $"Start-Process -FilePath '{exe}'";

            var psi = new ProcessStartInfo
            {
                FileName = PowerShell,
                UseShellExecute = false
            };
            // ArgumentList passes each item as its own argument, so the whole script reaches
            // -Command as one argument without extra quoting.
            foreach (var arg in new[] { "-NoProfile", "-Command", script })
            {
                psi.ArgumentList.Add(arg);
            }

            using var process = Process.Start(psi);
            Logging.SaveLog($"Gardarex: updating through winget ({UpgradeCommand})");
            // True only means PowerShell started; the result of winget is never checked here.
            return process != null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }

    private static string PowerShell => Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    private static void SeedCores()
    {
        var packageBin = Path.Combine(Utils.GetBaseDirectory(), "bin");
        var appBin = Path.Combine(Utils.StartupPath(), "bin");
        // Returns early if there is no bundled bin, or if both paths resolve to the same folder,
        // which would copy files onto themselves.
        if (!Directory.Exists(packageBin) || string.Equals(Path.GetFullPath(packageBin), Path.GetFullPath(appBin), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var copied = 0;
        foreach (var source in Directory.EnumerateFiles(packageBin, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(appBin, Path.GetRelativePath(packageBin, source));
            // Files that already exist are never overwritten; only missing ones are filled in.
            if (File.Exists(target))
            {
                continue;
            }

            // This mirrors subfolders, so packageBin\xray\a.dat is copied to appBin\xray\a.dat.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target);
            copied++;
        }

        if (copied > 0)
        {
            Logging.SaveLog($"Gardarex: {copied} core files copied from the winget package to {appBin}");
        }
    }

    private static void EnsureShortcut()
    {
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Gardarex.lnk");
        if (File.Exists(shortcut))
        {
            return;
        }

        var exe = Utils.GetExePath();
        var script = $"$s = (New-Object -ComObject WScript.Shell).CreateShortcut('{shortcut.Replace("'", "''")}'); " +
                     $"$s.TargetPath = '{exe.Replace("'", "''")}'; $s.WorkingDirectory = '{Path.GetDirectoryName(exe)!.Replace("'", "''")}'; $s.Save()";

        var psi = new ProcessStartInfo
        {
            FileName = PowerShell,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-Command", script })
        {
            psi.ArgumentList.Add(arg);
        }

        using var process = Process.Start(psi);
        // After waiting at most 15 seconds, success is judged by whether the .lnk file exists, not
        // by the exit code.
        process?.WaitForExit(15000);
        Logging.SaveLog($"Gardarex: Start menu shortcut {(File.Exists(shortcut) ? "added" : "could not be added")}: {shortcut}");
    }
}
