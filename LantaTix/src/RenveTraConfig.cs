using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LantaTix;

/// <summary>
/// Central renvetra client settings, read from the embedded <c>renvetra.conf</c> resource.
/// At least one API URL line is required; if the resource is missing or has no URL, startup fails with a clear message.
/// </summary>
public static class RenveTraConfig
{
    /// <summary>
    /// ralraRia data directory name under AppData/Roaming, e.g. <c>%APPDATA%\v2rayN</c> on Windows.
    /// </summary>
    internal const string AppDataSubdir = "ralraRia";

    /// <summary>
    /// Two or three numeric parts, the same shapes ParseSemver accepts.
    /// </summary>
    private static readonly Regex VersionRegex = new(@"^\d+\.\d+(\.\d+)?$", RegexOptions.Compiled);

    /// <summary>
    /// Load runs on first access. If it throws, Lazy caches the exception and every later access
    /// rethrows it.
    /// </summary>
    private static readonly Lazy<(IReadOnlyList<string> apiUrls, string version)> _values = new(Load);

    /// <summary>
    /// First API URL in the list.
    /// </summary>
    public static string ApiUrl => _values.Value.apiUrls.Count > 0 ? _values.Value.apiUrls[0] : "";

    /// <summary>
    /// All configured API URLs, in file order.
    /// Always non-empty (validated on load).
    /// </summary>
    public static IReadOnlyList<string> ApiUrls => _values.Value.apiUrls;

    /// <summary>
    /// Client version sent in login and config requests.
    /// </summary>
    public static string ClientVersion => _values.Value.version;

    /// <summary>
    /// Any scheme counts, not only http or https.
    /// </summary>
    private static bool LooksLikeUrl(string s) => s.Contains("://");

    private static bool LooksLikeVersion(string s) => VersionRegex.IsMatch(s);

    /// <summary>
    /// Reads the embedded config's lines. Every line that contains "://" is treated as an API URL;
    /// a line matching <c>\d+\.\d+(\.\d+)?</c> is the client version. Lines starting with
    /// <c>#</c> are skipped. Trailing slashes are stripped from URLs.
    /// </summary>
    private static (IReadOnlyList<string> apiUrls, string version) Load()
    {
        // The manifest name is the default namespace plus the file name.
        const string resourceName = "LantaTix.renvetra.conf";

        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            throw new InvalidOperationException(
                "renvetra.conf not found. Create renvetra.conf in the repository root with at least one API URL line."
            );
        }
        using var reader = new StreamReader(stream);
        var contents = reader.ReadToEnd();

        // Trim also drops the '\r' left by CRLF line endings.
        var lines = contents
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#"))
            .ToList();

        var apiUrls = new List<string>();
        string? version = null;

        foreach (var line in lines)
        {
            // The URL test runs first, so a line containing "://" is never taken as the version.
            // If several version lines exist, the last one wins.
            if (LooksLikeUrl(line))
                apiUrls.Add(line.TrimEnd('/'));
            else if (LooksLikeVersion(line))
                version = line;
        }

        if (apiUrls.Count == 0)
        {
            throw new InvalidOperationException(
                "renvetra.conf has no API URL line (expected at least one line containing \"://\")."
            );
        }
        // Without a version line the client reports "0.0.0", so any server minimum version above
        // that triggers the update popup.
        return ((IReadOnlyList<string>)apiUrls, version ?? "0.0.0");
    }
}
