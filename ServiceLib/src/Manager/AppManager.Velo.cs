namespace ServiceLib.Manager;

public sealed partial class AppManager
{
    /// <summary>
    /// velocore's local state API (api-listen): the fourth port of the local block LocalPortAllocator
    /// reserves (socks, second port and LAN port come first).
    /// </summary>
    public int VeloStatePort => GetLocalPort(EInboundProtocol.socks) + 3;

    /// <summary>
    /// "Prefer the built-in core" (CoreBasicItem.PreferVelo): a profile velocore can carry runs on
    /// it, before its own core type (which stays the fallback, VeloCoreSupport.Fallback), where
    /// velocore can run at all.
    /// </summary>
    private bool PrefersVelo(ProfileItem? profileItem)
        => Config.CoreBasicItem.PreferVelo && profileItem is not null && VeloCoreSupport.IsAvailable
           && VeloCoreSupport.Supports(profileItem, out _);
}
