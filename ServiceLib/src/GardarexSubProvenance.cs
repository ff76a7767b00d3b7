/*
 * Sets GardarexFromSub on a subscription's subscription-delivered profile rows in one transaction,
 * logging failures instead of throwing.
 */
using ServiceLib.Common;
using ServiceLib.Handler.Data;
using ServiceLib.Helper;

namespace ServiceLib;

/// <summary>
/// Marks a subscription's own rows as delivered by that subscription.
/// </summary>
public static class GardarexSubProvenance
{
    public static async Task MarkAsync(string subId)
    {
        if (subId.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            // Only rows with IsSub = 1 and the flag still 0 change, so repeat calls are harmless.
            await SQLiteHelper.Instance.RunInTransactionAsync(db =>
                db.Execute(
                    "UPDATE ProfileItem SET GardarexFromSub = 1 WHERE Subid = ? AND IsSub = 1 AND GardarexFromSub = 0",
                    subId));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GardarexSubProvenance", ex);
        }
    }
}
