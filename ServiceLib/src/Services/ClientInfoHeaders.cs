/*
 * Builds one fixed list of identification headers and copies it onto outgoing HTTP requests. The
 * list is built on first use and reused for the whole process. Most values are read once: the
 * version and build, a branch from assembly metadata, and OS details from the runtime or the
 * registry. The device id is kept in a config file, so it stays the same across runs. Each lookup
 * catches its own errors and falls back to a placeholder, so header building does not fail on a
 * missing file or registry key.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ServiceLib.Services;

public static class ClientInfoHeaders
{
    public const string Platform = "windows";
    private const string DeviceIdFileName = "device_id";

    /// <summary>
    /// Lazy with a factory uses its default thread-safe mode, so Build runs once even under
    /// concurrent first access; later edits to the device-id file or registry are not seen until
    /// restart.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<KeyValuePair<string, string>>> _headers = new(Build);

    public static IReadOnlyList<KeyValuePair<string, string>> Headers => _headers.Value;

    public static void ApplyTo(HttpRequestHeaders headers)
    {
        foreach (var (name, value) in Headers)
        {
            // Removing first makes ApplyTo repeatable: calling it twice on the same request leaves
            // one value per header name, where adding alone would append a second value.
            headers.Remove(name);
            headers.TryAddWithoutValidation(name, value);
        }
    }

    private static IReadOnlyList<KeyValuePair<string, string>> Build()
    {
        return
        [
            new("X-App-Platform", Platform),
            new("X-App-Version", Utils.GetVersionInfo()),
            new("X-App-Build", Utils.GetBuildNumber().ToString(CultureInfo.InvariantCulture)),
            new("X-App-Branch", GetBranch()),
            new("X-Device-Id", GetDeviceId()),
            new("X-OS-Version", GetOsVersion()),
            new("X-Client-Features", "captcha"),
            new("User-Agent", GetUserAgent()),
        ];
    }

    public static string GetUserAgent()
    {
        // On Windows this yields text such as "Windows NT 10.0" from the major and minor version;
        // elsewhere parentheses and semicolons are blanked so the OS text cannot break the "(os;
        // build n)" part of the agent string.
        var os = OperatingSystem.IsWindows()
            ? $"Windows NT {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}"
            : RuntimeInformation.OSDescription.Replace('(', ' ').Replace(')', ' ').Replace(';', ' ').Trim();
        return $"MeldezoWin/{Utils.GetVersionInfo()} ({os}; build {Utils.GetBuildNumber()})";
    }

    public static string GetBranch()
    {
        try
        {
            var branch = Assembly.GetExecutingAssembly()
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "AppBranch")?.Value;
            // A missing attribute, an empty value or a reflection error all give "unknown", so the
            // header is never empty.
            return branch.IsNullOrEmpty() ? "unknown" : branch!;
        }
        catch { return "unknown"; }
    }

    /// <summary>
    /// If the config path cannot be resolved, path stays null, and a fresh id is returned without
    /// being saved, so it differs on the next call or run.
    /// </summary>
    public static string GetDeviceId()
    {
        string? path = null;
        try
        {
            path = Utils.GetConfigPath(DeviceIdFileName);
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var existing))
            {
                // Formatting with "D" rewrites whatever GUID form the file holds into the
                // lowercase hyphenated form, so the header looks the same every time.
                return existing.ToString("D");
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Read device id failed", ex);
        }

        var id = Guid.NewGuid().ToString("D");
        try { if (path != null) File.WriteAllText(path, id); }
        catch (Exception ex) { Logging.SaveLog("Save device id failed", ex); }
        return id;
    }

    public static string GetOsVersion()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var build = Environment.OSVersion.Version.Build;
                // Builds at or above 22000 count as Windows 11; for example, build 19045 with no
                // registry detail gives "Windows 10 build 19045".
                var product = build >= 22000 ? "Windows 11" : "Windows 10";

                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var detail = key?.GetValue("DisplayVersion") as string;
                // DisplayVersion is preferred and ReleaseId is the fallback; if both are absent,
                // the build number is used instead.
                if (detail.IsNullOrEmpty())
                {
                    detail = key?.GetValue("ReleaseId") as string;
                }
                return detail.IsNullOrEmpty() ? $"{product} build {build}" : $"{product} {detail}";
            }
            return RuntimeInformation.OSDescription;
        }
        catch { return Environment.OSVersion.VersionString; }
    }
}
