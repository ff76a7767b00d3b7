/*
 * Works out, for each subscription, which of its partner's transport and core settings apply. For
 * returns nothing when there is no partner, the user switched the partner connection off, or the
 * partner carries neither file. SnapshotAsync applies For to every stored subscription, and
 * SetOffAsync stores the switch and raises Changed.
 */
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler.Data;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;

namespace ServiceLib;

//What a subscription's partner would do to its traffic, made of the same checked files as the
//pictures; nothing when the subscription has no partner or the user switched it off. Core applies
//only to the engine it is written for.
public sealed record GardarexPartnerTraffic(string PartnerId, string Name,
    GardarexTransport? Transport, GardarexCoreFragment? Core)
{
    /// <summary>
    /// A core fragment written for one engine gives null when asked about any other engine.
    /// </summary>
    public GardarexCoreFragment? CoreFor(ECoreType core) => Core?.CoreType == core ? Core : null;
}

public static class GardarexPartnerTraffics
{
    /// <summary>
    /// Changed is raised with the subscription id, and only when the store reports that the setting
    /// actually changed.
    /// </summary>
    public static event Action<string>? Changed;

    public static GardarexPartnerTraffic? For(GardarexPartner? partner, SubInfoItem? info)
    {
        // Missing info counts as the connection being on.
        if (partner == null || info?.PartnerConnectionOff == true)
            return null;
        var files = partner.Features;
        return files.Transport == null && files.Core == null
            ? null : new GardarexPartnerTraffic(partner.Id, partner.Name, files.Transport, files.Core);
    }

    public static async Task<IReadOnlyDictionary<string, GardarexPartnerTraffic>> SnapshotAsync()
    {
        var map = new Dictionary<string, GardarexPartnerTraffic>(StringComparer.Ordinal);
        // Any failure is logged, and whatever the map holds at that point, possibly only part of
        // it, is returned.
        try
        {
            await GardarexPartners.Instance.LoadAsync();
            // With no partners loaded, subscription info is never loaded.
            if (GardarexPartners.Instance.All.Count == 0)
                return map;
            await SubInfoManager.Instance.LoadAsync();
            // A null result from the query is treated as having no subscriptions.
            foreach (var sub in await ConfigDbQuery.SubItems() ?? [])
            {
                var c = For(GardarexPartners.Instance.ForSubscription(sub), SubInfoManager.Instance.Get(sub.Id));
                if (c != null)
                    map[sub.Id] = c;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GardarexPartnerTraffics), ex);
        }
        return map;
    }

    public static async Task SetOffAsync(string subId, bool off)
    {
        if (await SubInfoManager.Instance.SetPartnerConnectionOffAsync(subId, off))
            Changed?.Invoke(subId);
    }
}
