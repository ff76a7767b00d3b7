/*
 * Builds the kernel configs for browser mode from a deep copy of the settings, so changing TUN and
 * the routing never touches the caller's config. In global mode all TCP and UDP traffic goes to
 * the proxy outbound. Otherwise only mainland-China and private domains and IPs are listed, all
 * with a direct outbound.
 */
using ServiceLib.Common;
using ServiceLib.Handler.Builder;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Minonia;

/// <summary>
/// Routing for member pages opened in a browser.
/// </summary>
public static class MemberRouting
{
    /// <summary>
    /// Kernel configs for browser mode. TUN is forced off.
    /// </summary>
    public static Task<CoreConfigContextBuilderAllResult> Build(Config config, ProfileItem node, bool global)
    {
        var browserConfig = JsonUtils.DeepCopy(config) ?? throw new InvalidDataException();
        browserConfig.TunModeItem.EnableTun = false;
        // AsIs fits global mode because the single rule matches without looking at the address;
        // IPIfNonMatch lets a domain that no domain rule matches be resolved and checked against
        // the geoip rule.
        browserConfig.RoutingBasicItem.DomainStrategy = global ? "AsIs" : "IPIfNonMatch";
        var rules = global
            ? new[] { new RulesItem { Network = "tcp,udp", OutboundTag = "proxy" } }
            : new[]
            {
                new RulesItem { Domain = ["geosite:cn", "geosite:private"], OutboundTag = "direct" },
                new RulesItem { Ip = ["geoip:cn", "geoip:private"], OutboundTag = "direct" }
            };
        // RuleNum comes from the array, so it is 1 in global mode and 2 otherwise, matching the
        // serialized RuleSet.
        var routing = new RoutingItem
        {
            DomainStrategy = browserConfig.RoutingBasicItem.DomainStrategy,
            RuleSet = JsonUtils.Serialize(rules, true, false),
            RuleNum = rules.Length
        };
        return CoreConfigContextBuilder.BuildAll(browserConfig, node, routing);
    }
}
