namespace ServiceLib.Services.CoreConfig;

public partial class CoreConfigV2rayService
{
    /// <summary>The routing rules with Gardarex's (see <see cref="GardarexConfigJoin.Rules"/>); the provider's domain strategy when it set one.</summary>
    private List<RulesItem> GardarexRules(V2rayConfig config, List<RulesItem> rules)
    {
        var provider = GardarexProviderRouting.For(_context.Node);
        if (provider?.DomainStrategy is { } strategy)
        {
            config.routing.domainStrategy = strategy;
        }
        return GardarexConfigJoin.Rules(_context, rules, provider, ECoreType.Xray);
    }

    /// <summary>
    /// The config text with the subscription partner's traffic: the proxy outbounds dial through its dialer
    /// and carry its transport, and its outbounds, balancers and their observatories join. The bypass variant
    /// learned for the node (<see cref="GardarexBypassPlan"/>) goes on the proxy outbounds first. Null when the
    /// node has neither.
    /// </summary>
    private string? GardarexMerged(V2rayConfig config)
    {
        var learned = GardarexBypassPlan.From(_context.AppConfig).For(_context.Node)?.Transport;
        var traffic = _context.GardarexTraffic;
        if (traffic is null && learned is null)
        {
            return null;
        }
        var id = traffic?.PartnerId ?? string.Empty;
        var core = traffic?.CoreFor(ECoreType.Xray);
        if (core is not null)
        {
            core.MergeXrayRouting(config, id);
            // A fragment rule names its balancer by the scoped tag; the balancer is written as "<tag>-balancer".
            var balancers = core.XrayBalancers(id).Select(b => b.tag).ToHashSet();
            foreach (var rule in config.routing.rules.Where(r => balancers.Contains(r.outboundTag + "-balancer")))
            {
                (rule.balancerTag, rule.outboundTag) = (rule.outboundTag + "-balancer", null);
            }
        }
        if (JsonUtils.SerializeToNode(config) is not JsonObject root)
        {
            return null;
        }
        foreach (var outbound in GardarexConfigJoin.ProxyOutbounds(root))
        {
            if (core?.DialerFor(id) is { } dialer)
            {
                var stream = outbound["streamSettings"] as JsonObject ?? [];
                outbound["streamSettings"] = stream;
                var sockopt = stream["sockopt"] as JsonObject ?? [];
                stream["sockopt"] = sockopt;
                sockopt["dialerProxy"] = dialer;
            }
            learned?.ApplyXray(outbound);
            traffic?.Transport?.ApplyXray(outbound);
        }
        core?.MergeOutbounds(root, id, traffic?.Transport);
        return JsonUtils.Serialize(root);
    }
}
