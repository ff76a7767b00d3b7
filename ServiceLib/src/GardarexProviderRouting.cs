/*
 * Turns the routing JSON that a gardarex subscription carries into rules this app can apply, and
 * stores whether the user switched them on for each subscription. For returns rules only when the
 * node has stored routing and its subscription's ProviderRules flag is true. It then passes the
 * text to Parse, with GardarexGeoTags.Has as the list check. Parse keeps rules whose outbound is
 * proxy, direct or block, clears the fields it does not honour, and narrows geo entries through
 * Known. SetChosenAsync writes the flag and raises Changed, which tells views to call For again.
 */
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Entities;

namespace ServiceLib;

/// <summary>The provider's declared routing, already restricted to what this app honours and its verified per-node choice.</summary>
/// <param name="DomainStrategy"><c>AsIs</c> | <c>IPIfNonMatch</c> | <c>IPOnDemand</c>, or null when unset.</param>
public sealed record GardarexProviderRouting(string? DomainStrategy, List<RulesItem4Ray> Rules)
{
    /// <summary>The per-node choice changed: subId. Views re-read <see cref="For"/>; the reload is triggered where the choice is made.</summary>
    public static event Action<string>? Changed;

    /// <summary>Persists the per-node choice and raises <see cref="Changed"/>. Raised only when the stored value actually changed.</summary>
    public static async Task SetChosenAsync(string subId, bool on)
    {
        if (await SubInfoManager.Instance.SetProviderRulesAsync(subId, on))
        {
            Changed?.Invoke(subId);
        }
    }

    /// <summary>The node's self-declaration, when its sub was imported from a gardarex URI and the user applied it.</summary>
    /// <param name="node">The node to read the rules from</param>
    public static GardarexProviderRouting? For(ProfileItem? node)
    {
        // A null node makes the left side null, which is not false, so a null node also returns
        // null here.
        if (node?.GardarexRules.IsNullOrEmpty() != false || node.Subid.IsNullOrEmpty())
        {
            return null;
        }

        // A missing subscription record counts the same as the user not having switched the rules
        // on.
        if (SubInfoManager.Instance.Get(node.Subid)?.ProviderRules != true)
        {
            return null;
        }

        // A provider cannot offer geo-lists we do not ship; filter at the parse.
        return Parse(node.GardarexRules!, GardarexGeoTags.Has);
    }

    /// <summary>Reads the generic v2ray routing, keeping only what this app honours.</summary>
    /// <param name="json">The stored routing, verbatim</param>
    /// <param name="hasList">Whether a geosite/geoip list is bundled. Rules naming a list we do not ship are dropped</param>
    public static GardarexProviderRouting? Parse(string json, Func<string, string, bool> hasList)
    {
        if (JsonUtils.ParseJson(json ?? string.Empty) is not System.Text.Json.Nodes.JsonObject obj
            || obj["rules"] is not System.Text.Json.Nodes.JsonArray rules)
        {
            return null;
        }

        var picked = new List<RulesItem4Ray>();
        foreach (var item in rules.OfType<System.Text.Json.Nodes.JsonObject>())
        {
            var rule = JsonUtils.Deserialize<RulesItem4Ray>(item.ToJsonString());
            // A rule that fails to deserialize, or whose outbound is anything else such as a
            // balancer or custom tag, is dropped rather than rewritten.
            if (rule?.outboundTag is not ("proxy" or "direct" or "block"))
            {
                continue;
            }

            // Clearing the inbound, process and balancer fields means every kept rule matches only
            // on its remaining conditions and ends at one of the three outbounds.
            rule.type = "field";
            rule.balancerTag = null;
            rule.inboundTag = null;
            rule.process = null;

            // A geosite/geoip rule naming a list we do not ship is not a rule but a phantom.
            if (rule.domain is { Count: > 0 } && (rule.domain = Known(rule.domain, "geosite", hasList)) == null)
            {
                // Every domain entry named an unknown list, so the whole rule goes instead of
                // surviving without its domain condition.
                continue;
            }

            if (rule.ip is { Count: > 0 } && (rule.ip = Known(rule.ip, "geoip", hasList)) == null)
            {
                continue;
            }

            // A rule left with no condition at all would match every connection, so it goes.
            if (rule.domain is not { Count: > 0 } && rule.ip is not { Count: > 0 } && rule.protocol is not { Count: > 0 }
                && rule.port.IsNullOrEmpty() && rule.network.IsNullOrEmpty())
            {
                continue;
            }

            picked.Add(rule);
        }

        var strategy = obj["domainStrategy"]?.ToString();
        // An empty result is null, so For reports no routing rather than an empty rule set. An
        // unrecognised domainStrategy becomes null while the rules are still kept.
        return picked.Count == 0
            ? null
            : new(strategy is "AsIs" or "IPIfNonMatch" or "IPOnDemand" ? strategy : null, picked);
    }

    /// <summary>Keeps the entries we can honour. A geo-list we ship is what Xray reads; only <c>ext:</c> names a file of its own.</summary>
    private static List<string>? Known(List<string> entries, string kind, Func<string, string, bool> hasList)
    {
        var keep = entries.Where(e =>
        {
            // With kind geosite, "geosite:category-ads@cn" checks the list category-ads and
            // "geosite:!cn" checks cn. The prefix match ignores case.
            if (e.StartsWith(kind + ':', StringComparison.OrdinalIgnoreCase))
            {
                // "!cn" names the same list as "cn".
                var name = e[(kind.Length + 1)..].Split('@')[0].TrimStart('!');
                return hasList(kind, name);
            }

            if (e.StartsWith("ext:", StringComparison.OrdinalIgnoreCase))
            {
                // "ext:file.dat:tag" is kept only when it has at least three parts and file.dat
                // exists in the bin directory. The tag itself is not checked.
                var parts = e.Split(':');
                return parts.Length >= 3 && File.Exists(Utils.GetBinPath(parts[1]));
            }

            // Plain domains, IPs and other prefixes pass unchanged.
            return true;
        });

        var list = keep.ToList();
        // Example: ["geosite:cn", "geosite:missing", "example.com"], with missing not shipped,
        // becomes ["geosite:cn", "example.com"]. ["geosite:missing"] alone gives null, which drops
        // the rule.
        return list.Count == 0 ? null : list;
    }
}
