// The server half of GardarexPartnerCatalog: one entry of a partner's server list.
using System.Text.Json.Nodes;

namespace ServiceLib;

public static partial class GardarexPartnerCatalog
{
    /// <summary>
    /// <c>{ name, host, group, country, city, purposes[], priority, hidden, note, load, healthy }</c>:
    /// a name or a host is required; a field that breaks its limit is dropped alone, except a name
    /// or host, which drops the entry. Load (0–100) and healthy are read only from a live answer.
    /// </summary>
    private static GardarexServerNote? ParseServer(JsonObject item, bool live)
    {
        var name = Plain(item["name"], MaxName);
        var host = Plain(item["host"], MaxHost)?.TrimEnd('.').ToLowerInvariant();
        if ((item["name"] is not null && name is null) || (item["host"] is not null && (host is null || host.Contains(' ')))
            || (name is null && host is null))
        {
            return null;
        }
        var country = Plain(item["country"], 2) is { } code && CountryCode.IsMatch(code) ? code.ToUpperInvariant() : null;
        var priority = Int(item["priority"]) is { } p && p is >= 0 and <= MaxPriority ? p : (int?)null;
        var load = live && Int(item["load"]) is { } l && l is >= 0 and <= 100 ? l : (int?)null;
        return new GardarexServerNote(
            name,
            host,
            Plain(item["group"], MaxGroup),
            country,
            Plain(item["city"], MaxCity),
            Strings(item["purposes"]).Where(GardarexPurposes.All.Contains).Distinct().ToList(),
            priority,
            Bool(item["hidden"]),
            Plain(item["note"], MaxNote, cut: true),
            load,
            live ? Bool(item["healthy"]) : null);
    }
}
