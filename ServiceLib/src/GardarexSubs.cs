/*
 * Handles subscription URLs: it validates link lists, adds a subscription row unless the URL is
 * already on file, and picks the request User-Agent. It also records UpdateTime values before an
 * update, so that afterwards NotUpdatedAsync can find the rows whose time did not move. The
 * snapshot keeps the first row per Id, so duplicate Ids cannot make ToDictionary throw, and an
 * empty subId snapshots every enabled URL subscription.
 */
using ServiceLib.Common;
using ServiceLib.Handler.Data;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib;

/// <summary>Fetching subscription URLs.</summary>
public static class GardarexSubs
{
    /// <summary>The interval a newly added subscription auto-updates at, in minutes.</summary>
    public const int NewSubUpdateMinutes = 12 * 60;

    /// <summary>The default User-Agent of a subscription request: the core's UA plus "Gardarex/version".</summary>
    public static string SubscriptionUserAgent
        => string.Join(" ", Utils.GetVersion(false), "Gardarex" + "/" + GardarexInfo.Version);

    /// <summary>The User-Agent a subscription fetch must carry.
    /// An entry's own User-Agent wins; else the default UA.</summary>
    public static string UserAgentFor(SubItem item)
    {
        // A non-empty User-Agent on the row replaces the default entirely; nothing is appended to
        // it.
        if (item.UserAgent.IsNotEmpty())
        {
            return item.UserAgent;
        }
        return SubscriptionUserAgent;
    }

    /// <summary>
    /// Subscription payload lines — every line a well-formed http(s)
    /// URL and at least one — else null.
    /// </summary>
    public static List<string>? SubscriptionLinks(string? text)
    {
        if (text.IsNullOrEmpty())
        {
            return null;
        }

        // Lines are split on CR and LF, trimmed, and blank ones dropped, so CRLF, LF and stray
        // blank lines all parse the same. A single line that is not an http(s) link rejects the
        // whole text.
        string[] lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0 || !lines.All(IsHttpLink))
        {
            return null;
        }

        return lines.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Single subscription URL: non-empty, no whitespace, http(s) scheme (case-insensitive),
    /// parseable, and a host.
    /// </summary>
    public static bool IsHttpLink(string line)
    {
        if (line.IsNullOrEmpty()
            || line.Any(char.IsWhiteSpace)
            || (!line.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        Uri? uri = Utils.TryUri(line);
        // Parsing must succeed and produce a non-empty host.
        return uri != null && uri.Host.IsNotEmpty();
    }

    /// <summary>
    /// Adds a subscription URL and its remark (from its query):
    /// auto-update every 12 hours.
    /// </summary>
    /// <returns>The row and whether the URL was already on file (no new row); <c>null</c> when the URL doesn't parse or the row can't be added.</returns>
    public static async Task<(SubItem Item, bool Duplicate)?> AddSubscriptionAsync(Config config, string url)
    {
        // The duplicate check trims stored URLs too and runs before parsing, so a URL already on
        // file comes back as a duplicate even if it would not parse.
        url = url.Trim();

        // Already on file (trimmed match)?
        if ((await ConfigDbQuery.SubItems() ?? []).FirstOrDefault(s => s.Url?.Trim() == url) is { } existing)
        {
            return (existing, true);
        }

        Uri? uri = Utils.TryUri(url);
        if (uri == null)
        {
            return null;
        }

        // The row updates every 720 minutes; the remark comes from the URL's "remarks" query
        // value, otherwise SubInfoManager's fallback name, otherwise empty.
        SubItem item = new()
        {
            Id = string.Empty,
            Url = url,
            AutoUpdateInterval = NewSubUpdateMinutes,
            Remarks = Utils.ParseQueryString(uri.Query)["remarks"] ?? SubInfoManager.FallbackName(url) ?? string.Empty,
        };

        // A non-zero result from AddSubItem is a failure. The Id starts empty, and if it is still
        // empty after the add, that also yields null.
        if (await ConfigDbHandler.AddSubItem(item) != 0 || item.Id.IsNullOrEmpty())
        {
            return null;
        }

        return (item, false);
    }

    /// <summary>Remembers the UpdateTime of the enabled URL subscriptions (or only the given one) before an update.</summary>
    public static async Task<Dictionary<string, long>> SnapshotAsync(string subId)
        => (await ConfigDbQuery.SubItems() ?? [])
            .Where(s => s.Id.IsNotEmpty() && s.Url.IsNotEmpty() && s.Enabled)
            .Where(s => subId.IsNullOrEmpty() || s.Id == subId)
            .GroupBy(s => s.Id)
            .ToDictionary(g => g.Key, g => g.First().UpdateTime);

    /// <summary>The rows whose UpdateTime did not change against a snapshot.</summary>
    public static async Task<List<SubItem>> NotUpdatedAsync(IReadOnlyDictionary<string, long> before)
    {
        // An empty snapshot returns at once without reading the database.
        if (before.Count == 0)
        {
            return [];
        }

        // Rows missing from the snapshot never appear; a row is "not updated" when its UpdateTime
        // equals the recorded value.
        return (await ConfigDbQuery.SubItems() ?? [])
            .Where(s => before.TryGetValue(s.Id, out long t) && s.UpdateTime == t)
            .ToList();
    }
}
