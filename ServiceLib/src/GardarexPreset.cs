/*
 * Offers subscription links from the preset file once each. Pending parses the file and drops
 * every link already recorded in the marker file. MarkApplied then merges the links it is given
 * into that marker. Both methods log and swallow any exception, so a broken file yields no links
 * rather than an error.
 */
namespace ServiceLib;

/// <summary>
/// The "subscribe at first launch" preset: a text file in the application folder that
/// carries subscription links, one per line.
///
/// The application only reads this file and never writes back to it.
///
/// Each link is consumed once: links already applied are recorded in <c>GardarexPreset.txt</c>
/// in the config folder, so only newly added lines are picked up later.
/// </summary>
public static class GardarexPreset
{
    public const string FileName = "gardarex-preset.txt";

    private const string MarkerName = "GardarexPreset.txt";
    /// <summary>
    /// The cap applies in Parse, before Pending filters out applied links.
    /// </summary>
    private const int MaxLinks = 10;

    /// <summary>The links of a preset: one per line, blank lines and '#'-comments skipped.</summary>
    /// <remarks>A line is taken as a deep link first; a bare http(s) URL is accepted as well.</remarks>
    public static List<string> Parse(string text)
    {
        var links = new List<string>();
        foreach (var raw in (text ?? string.Empty).Split('\n'))
        {
            // Splitting on '\n' leaves a '\r' from CRLF files, which Trim removes; the byte-order
            // mark is stripped after that trim, from the start of the line.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.IsNullOrEmpty() || line.StartsWith('#'))
            {
                continue;
            }

            var sub = GardarexDeepLink.Parse(line)?.SubscriptionUrl ?? (GardarexSubs.IsHttpLink(line) ? line : null);
            // Duplicates are compared by exact ordinal text, so the same URL differing in case or
            // by a trailing slash is kept twice.
            if (sub is not null && !links.Contains(sub, StringComparer.Ordinal))
            {
                links.Add(sub);
            }

            // The check runs after every line, skipped ones included, so parsing stops as soon as
            // the list is full.
            if (links.Count >= MaxLinks)
            {
                break;
            }
        }
        return links;
    }

    /// <summary>
    /// Links that were not added yet. <c>appDir</c> and <c>configDir</c> are for tests;
    /// in the app they default to <c>Utils.GetBaseDirectory</c> and <c>Utils.GetConfigPath</c>.
    /// </summary>
    public static List<string> Pending(string? appDir = null, string? configDir = null)
    {
        try
        {
            var file = Path.Combine(appDir ?? Utils.GetBaseDirectory(), FileName);
            if (!File.Exists(file))
            {
                return [];
            }

            // Matching against the marker is exact and ordinal, the same way Parse compares links.
            var done = Applied(configDir);
            return Parse(File.ReadAllText(file)).Where(l => !done.Contains(l)).ToList();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GardarexPreset), ex);
            return [];
        }
    }

    public static void MarkApplied(IEnumerable<string> links, string? configDir = null)
    {
        try
        {
            var done = Applied(configDir);
            done.UnionWith(links);
            // The whole marker is rewritten, old entries merged in and sorted ordinally, and it is
            // created if missing; the links passed here need not come from Pending.
            File.WriteAllLines(MarkerPath(configDir), done.Order(StringComparer.Ordinal));
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GardarexPreset), ex);
        }
    }

    private static HashSet<string> Applied(string? configDir)
    {
        var marker = MarkerPath(configDir);
        // A missing marker means nothing is applied yet; lines are trimmed and blank ones ignored,
        // so stray whitespace in the marker does not stop a link from matching.
        return File.Exists(marker)
            ? File.ReadAllLines(marker).Select(l => l.Trim()).Where(l => l.Length > 0)
                .ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Without a test folder, the path comes from the application's config location.
    /// </summary>
    private static string MarkerPath(string? configDir) => configDir is null
        ? Utils.GetConfigPath(MarkerName)
        : Path.Combine(configDir, MarkerName);
}
