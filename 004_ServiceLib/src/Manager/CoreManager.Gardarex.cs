namespace ServiceLib.Manager;

public sealed partial class CoreManager
{
    /// <summary>
    /// Before a core start: the subscription info the builders read (the provider's routing) is loaded, and
    /// the node's subscription partner traffic (<see cref="GardarexPartnerTraffics.SnapshotAsync"/>) goes on
    /// the context. The context as it was when there is none.
    /// </summary>
    private static async Task<CoreConfigContext> GardarexPrepareAsync(CoreConfigContext context)
    {
        try
        {
            await SubInfoManager.Instance.LoadAsync();
            var traffic = context.Node.Subid.IsNotEmpty() ? (await GardarexPartnerTraffics.SnapshotAsync()).GetValueOrDefault(context.Node.Subid) : null;
            return traffic is null ? context : context with { GardarexTraffic = traffic };
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return context;
        }
    }
}
