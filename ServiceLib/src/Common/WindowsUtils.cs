/*
 * Reads and writes named values under keys of the current user's registry hive. On other systems
 * both methods return at once, and the read returns the caller's default. Failures are logged and
 * swallowed, so a read falls back to the default and a write is skipped.
 */
using Microsoft.Win32;

namespace ServiceLib.Common;

/// <summary>Values under HKEY_CURRENT_USER; nothing happens off Windows.</summary>
public static class WindowsUtils
{
    public static string? RegReadValue(string path, string name, string def)
    {
        if (!OperatingSystem.IsWindows())
        {
            return def;
        }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path, false);
            // A missing key or a missing value both end in the default, since OpenSubKey returns
            // null and ?? picks def.
            return key?.GetValue(name)?.ToString() ?? def;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(WindowsUtils), ex);
            return def;
        }
    }

    /// <summary>Writes the value; an empty value deletes it.</summary>
    public static void RegWriteValue(string path, string name, object? value)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(path, true);
            if (value is null || value is string { Length: 0 })
            {
                // Passing false means a value that is already absent raises no error.
                key.DeleteValue(name, false);
            }
            else
            {
                key.SetValue(name, value);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(WindowsUtils), ex);
        }
    }
}
