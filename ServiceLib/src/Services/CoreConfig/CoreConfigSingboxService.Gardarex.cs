namespace ServiceLib.Services.CoreConfig;

public partial class CoreConfigSingboxService
{
    /// <summary>The routing rules with Gardarex's (see <see cref="GardarexConfigJoin.Rules"/>).</summary>
    private List<RulesItem> GardarexRules(List<RulesItem> rules)
        => GardarexConfigJoin.Rules(_context, rules, GardarexProviderRouting.For(_context.Node), ECoreType.sing_box);

    /// <summary>
    /// The config text with the subscription partner's sing-box fragment: the proxy outbounds take its dialer
    /// as detour and its outbounds join. Null when the node's partner has none.
    /// </summary>
    private string? GardarexMerged(SingboxConfig config)
    {
        if (_context.GardarexTraffic is not { } traffic || traffic.CoreFor(ECoreType.sing_box) is not { } core
            || JsonUtils.SerializeToNode(config) is not JsonObject root)
        {
            return null;
        }
        if (core.DialerFor(traffic.PartnerId) is { } dialer)
        {
            GardarexConfigJoin.ProxyOutbounds(root).ForEach(o => o["detour"] = dialer);
        }
        core.MergeOutbounds(root, traffic.PartnerId, traffic.Transport);
        return JsonUtils.Serialize(root);
    }
}
