namespace ServiceLib.Handler;

public static partial class ConfigHandler
{
    /// <summary>
    /// Normalises a parsed subscription node the way AddServer does (and gives it an IndexId when
    /// it has none) without storing it; 0 = ok. The caller stores all nodes in one call.
    /// </summary>
    public static async Task<int> PrepareSubscriptionNode(Config config, ProfileItem node) => node.ConfigType switch
    {
        EConfigType.Trojan => await AddTrojanServer(config, node, false),
        EConfigType.VLESS => await AddVlessServer(config, node, false),
        _ => await AddServerCommon(config, node, false),
    };
}
