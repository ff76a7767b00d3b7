using ServiceLib.Aether;

namespace ServiceLib.Handler.Builder;

public static partial class CoreConfigContextBuilder
{
    /// <summary>The one profile a subscription's previous or next profile names, by remarks.</summary>
    public static async Task<ByName<ProfileItem>> FindSubscriptionNeighbourAsync(string name)
        => ByName.Find(name, await AppManager.Instance.ProfileItems(string.Empty) ?? [], profile => profile.Remarks);

    /// <summary>
    /// The profile an Aether exit names, by remarks among those that can stand as a node, with the
    /// digest of what it stands for; NoOutbound when Xray gives it no outbound.
    /// </summary>
    public static async Task<ExitNodeLookup> LookUpAetherExitNodeAsync(CoreConfigContext context, string name)
    {
        var found = AetherExit.NodeProfile(name, await AppManager.Instance.ProfileItems(string.Empty) ?? []);
        if (found is not ByName<ProfileItem>.One(var profile))
        {
            return ExitNodeLookup.Of(found);
        }
        var outbound = CoreConfigV2rayService.AetherNodeOutbound(context, profile);
        if (outbound is null)
        {
            return ExitNodeLookup.NoOutbound.Instance;
        }
        var text = outbound.ToJsonString();
        return ExitNodeLookup.Of(found, _ => text);
    }
}
