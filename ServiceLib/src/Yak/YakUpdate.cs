using System.Net.Http;
using System.Text.Json.Nodes;
using ServiceLib.Common;

namespace ServiceLib.Yak;

/// <summary>
/// Manual update check against the VPN service's download manifest.
/// Gives the connect dialog the version and download link so it can offer "update" or "continue".
/// Only the service's own manifest is consulted, and only links on the service's own site are offered.
/// </summary>
public static class YakUpdate
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    internal static string ManifestUrl { get; set; } =
        OperatingSystem.IsLinux()
            ? "https://vpn-updates.example/download/linux.json"
            : "https://vpn-updates.example/download/windows.json";

    /// <summary>
    /// Extracts the release we are willing to offer, or null when there is nothing to offer.
    ///
    /// A release is only honoured when its download link is on the service's own site, and
    /// when the version is strictly ahead of the build that is running.
    ///
    /// A version that will not parse comes back as null rather than being offered.
    /// </summary>
    public static async Task<Release?> CheckAsync()
    {
        try
        {
            // The time query parameter changes every second so caches between here and the site
            // never hand back a stale manifest.
            var node = JsonNode.Parse(await Http.GetStringAsync($"{ManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"));
            var version = node?["version"]?.GetValue<string>();
            var url = node?["url"]?.GetValue<string>();
            // Ordinal prefix check with the trailing slash, so a host merely starting with the
            // same name is not offered.
            if (version is null || url is null || !url.StartsWith("https://vpn-updates.example/", StringComparison.Ordinal))
            {
                return null;
            }
            // Version comparison is numeric per part, so "25.10.0" counts as newer than "25.9.0";
            // an unparsable running version also offers nothing.
            if (!Version.TryParse(version, out var latest) || !Version.TryParse(YakSettings.AppVersion, out var mine) || latest <= mine)
            {
                return null;
            }
            // Missing notes become empty text so the dialog never receives null.
            return new Release(version, url, node?["notes"]?.GetValue<string>() ?? "");
        }
        catch (Exception ex)
        {
            // Any network, JSON or type failure is logged and treated as nothing to offer, never
            // surfaced to the caller.
            Logging.SaveLog("YakUpdate", ex);
            return null;
        }
    }

    private static string AskedFile => Utils.GetConfigPath("yak_update_asked.txt");

    /// <summary>
    /// Whether the user has already been asked about this exact version.
    /// </summary>
    public static bool WasAsked(string version)
    {
        try
        {
            // Only one version is remembered; asking about a newer release replaces it, so that
            // release is asked about again.
            return File.Exists(AskedFile) && File.ReadAllText(AskedFile).Trim() == version;
        }
        catch
        {
            // An unreadable file counts as not asked, so the user may be asked twice rather than
            // never.
            return false;
        }
    }

    public static void MarkAsked(string version)
    {
        try
        {
            File.WriteAllText(AskedFile, version);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakUpdate", ex);
        }
    }

    /// <param name="Version">The version on offer, e.g. "25.4.0".</param>
    /// <param name="Url">Download link.</param>
    /// <param name="Notes">What changed, for the dialog.</param>
    public record Release(string Version, string Url, string Notes);
}
