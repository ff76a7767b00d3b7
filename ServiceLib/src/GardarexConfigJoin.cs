// What the base core config builders take from Gardarex: the preset rules of an active Gardarex
// routing, the provider's routing when the user chose it, and the subscription partner's traffic.
namespace ServiceLib;

public static class GardarexConfigJoin
{
    /// <summary>The Gardarex preset a routing stands for, by the id it is stored under (gardarex-all, -ru-direct, -blocked-only).</summary>
    public static EV2pnPreset? PresetOf(RoutingItem? routing)
        => routing?.Id is { Length: > 0 } id
            ? Enum.GetValues<EV2pnPreset>().Cast<EV2pnPreset?>().FirstOrDefault(p => GardarexControlData.RouteId(p!.Value) == id)
            : null;

    /// <summary>
    /// The rules a builder writes in place of the active routing's: the provider's routing when the user
    /// chose it for the node's subscription, else the routing's own rules with a Gardarex preset's appended
    /// (GardarexPresetRules: "to be appended at the end of the active routing rules");
    /// the rules of the partner's core fragment for this core go ahead of all. Without any of these, the
    /// given list itself.
    /// </summary>
    public static List<RulesItem> Rules(CoreConfigContext context, List<RulesItem> rules, GardarexProviderRouting? provider, ECoreType core)
    {
        if (provider is not null)
        {
            rules = provider.Rules.Select(r => new RulesItem
            {
                Port = r.port, Network = r.network, OutboundTag = r.outboundTag, Ip = r.ip, Domain = r.domain, Protocol = r.protocol,
            }).ToList();
        }
        else if (PresetOf(context.RoutingItem) is { } preset)
        {
            // The routing's own rules (the user's sites and programs) go first; a copy of a preset rule
            // already stored in it is not written twice.
            var own = GardarexPresetRules.Rules(preset, false);
            var stored = own.Select(r => JsonUtils.Serialize(r, false)).ToHashSet();
            rules = [.. rules.Where(r => !stored.Contains(JsonUtils.Serialize(r, false))), .. own];
        }
        if (context.GardarexTraffic is { } traffic && traffic.CoreFor(core) is { } fragment)
        {
            rules = [.. fragment.RulesFor(traffic.PartnerId), .. rules];
        }
        return rules;
    }

    /// <summary>The client's own proxy outbounds that dial for themselves (no chain, detour or group).</summary>
    public static List<JsonObject> ProxyOutbounds(JsonObject config)
        => (config["outbounds"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(o => o["tag"]?.ToString() is { } tag && (tag == Global.ProxyTag || tag.StartsWith(Global.ProxyTag + "-", StringComparison.Ordinal))
                        && o["proxySettings"] is null && o["detour"] is null && o["type"]?.ToString() is not ("selector" or "urltest"))
            .ToList();
}
