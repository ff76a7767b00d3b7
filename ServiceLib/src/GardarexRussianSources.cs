/*
 * Captures the geo-source URLs, DNS settings, active routing id and the write times of the geo
 * data files into a Snapshot, and puts them back later. TakeAsync deep-copies the DNS items so
 * later edits do not reach the snapshot, and RestoreAsync writes them back and re-selects the
 * routing by id. StampFiles and FilesRefreshed compare write times taken before and after a
 * download to tell whether every file was replaced.
 */
using ServiceLib.Handler.Data;

namespace ServiceLib;

public static class GardarexRussianSources
{
    public sealed record Snapshot(
        string? GeoSourceUrl,
        string? SrsSourceUrl,
        string? RouteRulesTemplateSourceUrl,
        SimpleDNSItem? SimpleDns,
        DNSItem? XrayDns,
        DNSItem? SingboxDns,
        string? ActiveRoutingId,
        IReadOnlyDictionary<string, DateTime?> Files);

    public static IEnumerable<string> GeoFiles()
    {
        return new[]
        {
            Utils.GetBinPath("geosite.dat"),
            Utils.GetBinPath("geoip.dat")
        };
    }

    /// <summary>
    /// Paths that differ only in case collapse to one key. A missing file maps to null, so if the
    /// file is created later that counts as a change.
    /// </summary>
    public static Dictionary<string, DateTime?> StampFiles(IEnumerable<string> paths)
    {
        return paths
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                p => p,
                p => File.Exists(p) ? File.GetLastWriteTimeUtc(p) : (DateTime?)null,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only if every stamped file now exists with a write time that differs from its stamp. An
    /// empty map gives false, so having nothing to check never reads as success.
    /// </summary>
    public static bool FilesRefreshed(IReadOnlyDictionary<string, DateTime?> before)
    {
        if (before.Count == 0)
        {
            return false;
        }

        foreach (var (path, stamp) in before)
        {
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) == stamp)
            {
                return false;
            }
        }

        return true;
    }

    public static async Task<Snapshot> TakeAsync(Config config, IEnumerable<string>? files = null)
    {
        var routings = await ConfigDbQuery.RoutingItems();
        var active = routings?.FirstOrDefault(t => t.IsActive);

        return new Snapshot(
            config.ConstItem.GeoSourceUrl,
            config.ConstItem.SrsSourceUrl,
            config.ConstItem.RouteRulesTemplateSourceUrl,
            JsonUtils.DeepCopy(config.SimpleDNSItem),
            JsonUtils.DeepCopy(await ConfigDbQuery.GetDNSItem(ECoreType.Xray)),
            JsonUtils.DeepCopy(await ConfigDbQuery.GetDNSItem(ECoreType.sing_box)),
            active?.Id,
            StampFiles(files ?? GeoFiles()));
    }

    /// <summary>
    /// The URLs are always overwritten, nulls included. Null DNS items are skipped and keep the
    /// current settings, as is an empty routing id or one no longer found.
    /// </summary>
    public static async Task RestoreAsync(Config config, Snapshot snapshot)
    {
        config.ConstItem.GeoSourceUrl = snapshot.GeoSourceUrl;
        config.ConstItem.SrsSourceUrl = snapshot.SrsSourceUrl;
        config.ConstItem.RouteRulesTemplateSourceUrl = snapshot.RouteRulesTemplateSourceUrl;

        if (snapshot.SimpleDns is not null)
        {
            config.SimpleDNSItem = snapshot.SimpleDns;
        }

        if (snapshot.XrayDns is not null)
        {
            await ConfigDbHandler.SaveDNSItems(snapshot.XrayDns);
        }

        if (snapshot.SingboxDns is not null)
        {
            await ConfigDbHandler.SaveDNSItems(snapshot.SingboxDns);
        }

        if (snapshot.ActiveRoutingId.IsNotEmpty() &&
            await ConfigDbQuery.GetRoutingItem(snapshot.ActiveRoutingId) is { } routing)
        {
            await ConfigDbHandler.SetDefaultRouting(routing);
        }
    }
}
