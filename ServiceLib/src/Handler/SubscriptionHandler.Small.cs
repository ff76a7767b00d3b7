using ServiceLib.Minonia;
using ServiceLib.Yak;

namespace ServiceLib.Handler;

public static partial class SubscriptionHandler
{
    /// <summary>
    /// The Minonia member subscription keeps no URL (its routes come from the signed-in panel
    /// session), so updating it, or updating all, runs the member sync instead of a download.
    /// </summary>
    private static async Task UpdateMinoniaMember(string subId, Func<bool, string, Task> updateFunc)
    {
        try
        {
            if (MinoniaSession.SubscriptionId is not { } member || (subId.IsNotEmpty() && subId != member))
            {
                return;
            }
            var result = await MinoniaSync.SyncAll(updateFunc);
            await updateFunc(result.Status == MinoniaSyncStatus.Ok, $"{MinoniaConfig.SubscriptionRemarks}: {result.Message ?? result.Status.ToString()}");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("SubscriptionHandler", ex);
            await updateFunc(false, $"{MinoniaConfig.SubscriptionRemarks}: {ex.Message}");
        }
    }

    /// <summary>
    /// Device headers a provider expects on its subscription requests: Yak's on Yak subscriptions,
    /// plus the client identity headers (entries already there win).
    /// </summary>
    private static Dictionary<string, string> FamilySubscriptionHeaders(SubItem sub)
    {
        var headers = YakPay.IsYakSub(sub.Url) ? YakIdentity.SubscriptionHeaders() : new(StringComparer.OrdinalIgnoreCase);
        VelrelorIdentity.MergeInto(headers);
        return headers;
    }

    /// <summary>Yak keeps the subscription-userinfo of its subscriptions for its account screen.</summary>
    private static void KeepFamilyUserInfo(SubItem sub, string? userInfo)
    {
        if (YakPay.IsYakSub(sub.Url))
        {
            YakSub.StoreUserInfo(sub.Url, userInfo);
        }
    }
}
