/*
 * Adds the folder a release copy runs from to the per-user PATH in HKCU\Environment, once. Refresh
 * filters out non-Windows, non-release and package-manager runs, then hands Add to a background
 * task. Add checks that the folder is the per-user install folder and looks for the marker value
 * under HKCU\Software\Gardarex. It then lets WithFolder decide the new PATH text, writes it,
 * broadcasts the change, and writes the marker last. That marker, holding the folder path, is what
 * keeps later starts from touching PATH again.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>Puts the unpacked app on the user's PATH, so the CLI client is found from any folder.</summary>
///
/// <remarks>
/// The Windows package does this itself. An unpacked release didn't, and that's what people
/// download. So when Gardarex starts, the folder it's running out of is added to the user's PATH,
/// once. Behind a marker of its own, so it's the user's thereafter: remove the folder again and
/// nothing puts it back.
///
/// HKCU only, and no elevation - that's what makes it a user's PATH. Skipped for a package-manager
/// install. No-op off Windows.
/// </remarks>
public static class GardarexUserPath
{
    /// <summary>
    /// The marker is the value UserPath under this key, and any value there, of any kind, counts as
    /// done.
    /// </summary>
    private const string MarkerKey = @"Software\Gardarex";
    private const string MarkerValue = "UserPath";

    /// <summary>Tells running applications the environment changed.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SendMessageTimeout(
        nint window,
        uint message,
        nuint wParam,
        string lParam,
        uint flags,
        uint timeout,
        out nuint result);

    /// <summary>The per-user home the app unpacks to: %LOCALAPPDATA%\Programs\Gardarex.</summary>
    public static string InstallFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "Gardarex");

    /// <summary>
    /// The path with the folder added at the end, or null when it is already there, so nothing
    /// to do.
    /// </summary>
    /// <param name="stored">The value read from HKCU\Environment; may be null or empty.</param>
    /// <param name="folder">The folder to add. How it's stored - expandable or not - is the caller's question.</param>
    /// <param name="expand">How to read an entry into paths, for telling one already there.</param>
    public static string WithFolder(string stored, string folder, Func<string, string> expand)
    {
        // Both sides go through Comparable, so "d:\gardarex\" and a quoted "D:\Gardarex" both match
        // "D:\Gardarex". Each stored entry is expanded first, so a %VAR% entry that resolves to the
        // folder also counts as present.
        var want = Comparable(folder);
        if (
            (stored ?? string.Empty).Split(';')
                .Any(entry => entry.Trim().Length > 0 && Comparable(expand(entry.Trim())) == want)
        )
        {
            return null;
        }

        // Trailing separators and spaces are dropped before appending so no empty entry is left.
        // "C:\Tools; " with folder "D:\Gardarex" gives "C:\Tools;D:\Gardarex", and a null or empty stored
        // value gives just "D:\Gardarex".
        var rest = (stored ?? string.Empty).TrimEnd(';', ' ');
        return rest.Length == 0 ? folder : $"{rest};{folder}";
    }

    private static string Comparable(string path) =>
        path.Trim().Trim('"').TrimEnd('\\', '/').ToUpperInvariant();

    /// <summary>Adds the folder to the user's PATH if this copy runs from its home and it hasn't been added. Never throws.</summary>
    ///
    /// <remarks>
    /// <para>
    /// Only a release build qualifies - a debug build's own output folder is somebody's development tree.
    /// </para>
    ///
    /// <para>
    /// The value's kind is kept: PATH is often REG_EXPAND_SZ (%USERPROFILE%\Scripts and the like stay
    /// expandable), and re-expanding what was read would freeze every %VAR% in it into a literal.
    /// </para>
    ///
    /// <para>
    /// Fire and forget: registry work isn't something to keep startup waiting on, and this can't
    /// bring it down.
    /// </para>
    /// </remarks>
    public static void Refresh()
    {
        if (!OperatingSystem.IsWindows() || !GardarexInfo.IsRelease || GardarexWinGet.IsInstall(null))
        {
            return;
        }

        // Read on the calling thread, before the task starts, and captured by the lambda.
        var folder = Utils.StartupPath();

        Task.Run(() =>
        {
            try
            {
                // Repeated inside the lambda so the platform analyzer accepts the call to the
                // Windows-only Add.
                if (OperatingSystem.IsWindows())
                {
                    Add(folder);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed. Because the marker is written last, a failed
                // attempt is tried again on the next start.
                Logging.SaveLog(nameof(GardarexUserPath), ex);
            }
        });
    }

    [SupportedOSPlatform("windows")]
    private static void Add(string folder)
    {
        if (!GardarexUninstallEntry.SameFolder(folder, InstallFolder))
        {
            return;
        }

        // The marker first: it's the record of having done this, and remembers where. Removing
        // the marker by hand makes it run again.
        using var marker = Registry.CurrentUser.CreateSubKey(MarkerKey);
        // Once the marker exists, PATH is never checked again, so a folder the user removed stays
        // removed.
        if (marker.GetValue(MarkerValue) is not null)
        {
            return;
        }

        using (var environment = Registry.CurrentUser.CreateSubKey("Environment"))
        {
            // The value is read unexpanded so %VAR% entries go back as they were. Expansion
            // happens only inside WithFolder's comparison.
            if (
                WithFolder(
                    environment.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string,
                    folder,
                    Environment.ExpandEnvironmentVariables
                )
                is { } updated
            )
            {
                environment.SetValue("Path", updated, RegistryValueKind.ExpandString);
                // The return value is discarded, so a failed broadcast still lets the marker be
                // written.
                _ = SendMessageTimeout(
                    new nint(0xFFFF), // HWND_BROADCAST
                    0x001A, // WM_SETTINGCHANGE
                    nuint.Zero,
                    "Environment",
                    0x0002, // SMTO_ABORTIFHUNG, so an unresponsive top-level window can't wedge this
                    5000,
                    out _
                );
                Logging.SaveLog($"Gardarex: {folder} is now on the user's PATH, for v2pnctl");
            }
        }

        // The marker is also written when the folder was already present and WithFolder returned
        // null, so that case is recorded as done too.
        marker.SetValue(MarkerValue, folder);
    }
}
