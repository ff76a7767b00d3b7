/*
 * Reads this build's metadata from assembly metadata attributes once, when the type is first used,
 * and splits pipe-separated lists into trimmed values. Version strings are classified by the text
 * after their first hyphen as local, beta or plain. Self-update needs the release channel, update
 * keys and sources, an unpackaged install and a package name for this platform. UpdatePackage then
 * picks the manifest entry, preferring the differential package, and the URL helpers add the
 * latest, beta or versioned path to a source. VerifyPackage checks the downloaded file against
 * that entry.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ServiceLib;

/// <summary>
/// Build metadata read from the assembly's metadata attributes.
/// </summary>
public static class GardarexInfo
{
    /// <summary>
    /// Owner and name, appended to the GitHub base in RepoUrl, from which ReleasesUrl and
    /// BugReportUrl are built.
    /// </summary>
    public const string Repo = "Lanreto/Gardarex";
    public const string ManifestName = "release.json";
    public const string SignatureSuffix = ".sig";
    public const string LocalTag = "local";
    /// <summary>The project website.</summary>
    public const string SiteUrl = "https://gardarex.quavivik.co";
    public const string DocsUrl = SiteUrl + "/docs/";

    /// <summary>
    /// Version as shown to the user. Non-release builds carry a "-dev" suffix.
    /// </summary>
    public static string DisplayVersion => IsRelease ? Version : Version + "-dev";

    /// <summary>True for `-local.N` tags.</summary>
    public static bool IsLocalVersion(string? version) => version?.IndexOf('-') is > 0 and var i && version[(i + 1)..].StartsWith("local.", StringComparison.Ordinal);

    /// <summary>Upstream version string.</summary>
    public static string UpstreamVersion => Utils.GetVersionInfo();

    public static string ReleasesUrl => $"{RepoUrl}/releases";
    public static string RepoUrl => $"https://github.com/{Repo}";

    /// <summary>
    /// Pre-filled issue-form report. Browsers cap URL length (~8KB) and GitHub rejects
    /// longer ones; percent-encoding expands raw characters heavily, so the diagnostics
    /// are cut to a budget that keeps the whole URL comfortably under the limit.
    /// </summary>
    public static string BugReportUrl(string diagnostics)
    {
        // Keeps the leading characters whose escaped form fits in 5000 characters and appends a
        // newline and an ellipsis when it cuts; text that fits passes through unchanged.
        var budget = 5000;
        var cut = 0;
        foreach (var rune in diagnostics.EnumerateRunes())
        {
            if ((budget -= Uri.EscapeDataString(rune.ToString()).Length) < 0) break;
            cut += rune.Utf16SequenceLength;
        }
        var text = cut < diagnostics.Length ? diagnostics[..cut] + "\n…" : diagnostics;
        var version = $"Gardarex {DisplayVersion}, {RuntimeInformation.OSDescription}";
        // Both values go through Uri.EscapeDataString so spaces, line breaks and ampersands in the
        // logs cannot break the query string apart.
        return $"{RepoUrl}/issues/new?template=01_bug_report.yml&version={Uri.EscapeDataString(version)}&logs={Uri.EscapeDataString(text)}";
    }

    /// <summary>True for a suffixed pre-release version, false for a plain version and for a `-local.N` one.</summary>
    public static bool IsBetaVersion(string? version) => version?.IndexOf('-') is > 0 and var i && i < version.Length - 1 && !IsLocalVersion(version);

    /// <summary>Keys with the given prefix stripped; the other set keeps
    /// everything that is not prefixed (so an unprefixed key still works
    /// wherever one is expected).</summary>
    public static List<string> PartnerKeyList(string? value, bool hub)
        => Split(value).Where(k => k.StartsWith(HubKeyPrefix, StringComparison.Ordinal) == hub)
            .Select(k => hub ? k[HubKeyPrefix.Length..].Trim() : k).Where(k => k.Length > 0).ToList();

    /// <summary>Prefix marking a partner key as a hub admin key, e.g. "hub:ga_...".</summary>
    public const string HubKeyPrefix = "hub:";

    /// <summary>True when this is an in-place-updatable install: a release build
    /// with update keys and sources, not a packaged install, and with a package
    /// name for this machine's platform.</summary>
    public static bool SelfUpdateSupported
        => IsRelease && UpdateKeys.Count > 0 && UpdateSources.Count > 0
           && !Utils.IsPackagedInstall() && PackageName() != null;

    /// <summary>The package this machine would install, e.g. "Gardarex-windows-x64.zip".</summary>
    public static string? PackageName(Architecture? arch = null, OSPlatform? os = null)
    {
        // An explicit os argument wins; otherwise any system that is neither Windows nor macOS is
        // treated as Linux.
        var platform = os ?? (Utils.IsWindows() ? OSPlatform.Windows : Utils.IsMacOS() ? OSPlatform.OSX : OSPlatform.Linux);
        var osName = platform == OSPlatform.Windows ? "windows" : platform == OSPlatform.OSX ? "macos" : null;
        // Only x64 and Arm64 map to a name, so an x86 process, like a Linux system, leaves a part
        // null and the method returns null, which also turns SelfUpdateSupported off.
        var archName = (arch ?? RuntimeInformation.ProcessArchitecture) switch { Architecture.X64 => "x64", Architecture.Arm64 => "arm64", _ => null };
        return osName != null && archName != null ? $"Gardarex-{osName}-{archName}.zip" : null;
    }

    /// <summary>The differential package that yields the same bytes as
    /// <see cref="PackageName"/> for this platform, or null.</summary>
    public static string? UpdatePackageName(Architecture? arch = null, OSPlatform? os = null)
        => PackageName(arch, os)?.Replace(".zip", "-update.zip");

    /// <summary>Differential when the manifest offers one, else the full package.</summary>
    public static GardarexManifestFile? UpdatePackage(GardarexManifest manifest)
        => manifest.File(UpdatePackageName()) ?? manifest.File(PackageName());

    /// <summary>Manifest URL of the latest release on a source.</summary>
    public static string ManifestUrl(string source) => $"{source}/latest/download/{ManifestName}";

    /// <summary>
    /// Same layout as ManifestUrl but under the beta path, meant for entries of BetaSources, whose
    /// trailing slashes are already trimmed.
    /// </summary>
    public static string BetaManifestUrl(string source) => $"{source}/beta/download/{ManifestName}";

    /// <summary>
    /// The version gets a "v" prefix, so version "1.2.0" gives
    /// {source}/download/v1.2.0/{packageName}.
    /// </summary>
    public static string PackageUrl(string source, string version, string packageName)
        => $"{source}/download/v{version}/{packageName}";

    /// <summary>True when the file matches the manifest's size and SHA-256.</summary>
    public static bool VerifyPackage(string fileName, GardarexManifestFile expected, out string error)
    {
        error = string.Empty;
        try
        {
            using var stream = File.OpenRead(fileName);
            // Size is compared first, so a truncated download fails without being hashed; the hash
            // is lower-case hex compared ordinally, so the manifest's Sha256 must be lower-case to
            // match.
            if (stream.Length == expected.Size && Convert.ToHexStringLower(SHA256.HashData(stream)) == expected.Sha256)
            {
                return true;
            }
            // Reached for both a wrong size and a wrong hash, so the message does not say which
            // check failed.
            error = "The downloaded package is damaged (it does not match the release manifest).";
            return false;
        }
        catch (Exception e)
        {
            // A missing, locked or unreadable file is logged, and its message is returned instead
            // of thrown, so callers only need to check the result and the error text.
            Logging.SaveLog(nameof(GardarexInfo), e);
            error = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Takes the first attribute whose key matches exactly; it yields null when the key is absent,
    /// and the properties below turn that into a default or an empty list.
    /// </summary>
    private static string? Metadata(string key)
        => typeof(GardarexInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;

    /// <summary>
    /// Splits on pipes, trims entries and drops empty ones, so "a| b ||c" becomes a, b and c, and
    /// null gives an empty list.
    /// </summary>
    private static List<string> Split(string? value)
        => (value ?? string.Empty).Split(['|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>This build's version; "0.0.0" when none is stamped.</summary>
    public static string Version { get; } = Metadata("GardarexVersion") ?? "0.0.0";

    /// <summary>
    /// Only the exact channel value "release" counts; any other or missing value marks a dev build,
    /// which adds the "-dev" suffix and disables self-update.
    /// </summary>
    public static bool IsRelease { get; } = Metadata("GardarexChannel") == "release";
    public static string? Commit { get; } = Metadata("GardarexCommit");

    /// <summary>Source directory stamped into the build, else null.</summary>
    public static string? SourceDir { get; } = Metadata("GardarexSourceDir");

    /// <summary>Update sources, without trailing slashes.</summary>
    public static IReadOnlyList<string> UpdateSources { get; } = Split(Metadata("GardarexUpdateSources")).Select(s => s.TrimEnd('/')).ToList();

    /// <summary>Beta sources.</summary>
    public static IReadOnlyList<string> BetaSources { get; } = Split(Metadata("GardarexBetaSources")).Select(s => s.TrimEnd('/')).ToList();

    /// <summary>Public keys for the update channel.</summary>
    public static IReadOnlyList<string> UpdateKeys { get; } = Split(Metadata("GardarexUpdateKeys"));

    /// <summary>Partner keys without the hub prefix.</summary>
    public static IReadOnlyList<string> PartnerKeys { get; } = PartnerKeyList(Metadata("GardarexPartnerKeys"), false);

    /// <summary>Hub administration keys, with the "hub:" prefix stripped.</summary>
    public static IReadOnlyList<string> PartnerHubKeys { get; } = PartnerKeyList(Metadata("GardarexPartnerKeys"), true);

    /// <summary>Partner sources.</summary>
    public static IReadOnlyList<string> PartnerSources { get; } = Split(Metadata("GardarexPartnerSources")).Select(s => s.TrimEnd('/')).ToList();
}
