// Reading a partner's core.json into a GardarexCoreFragment.
using System.Text.Json.Nodes;

namespace ServiceLib;

public sealed partial class GardarexCoreFragment
{
    /// <summary>
    /// <c>{ "core": "xray|sing-box", "outbounds": [ ≤ 8 ], "dialer": "tag"?, "balancers": [ { tag, selector[], strategy } ≤ 4 ] (xray),
    /// "probe": { "url", "interval" }?, "rules": [ { domains[], ips[], to } ≤ 32 ] }</c>, plus the top-level
    /// sections <see cref="AllowableTop"/> lets the core bring. Null and the first problem otherwise.
    /// </summary>
    public static GardarexCoreFragment? Parse(byte[] json, out string problem)
    {
        try
        {
            // JsonNode.Parse returns null for a JSON literal null, and arrays or scalars fail the
            // pattern too, so anything but an object at the top ends here.
            if (JsonNode.Parse(json) is not JsonObject root)
            {
                problem = "not a JSON object";
                return null;
            }
            var core = Str(root["core"]);
            // Str yields null for a missing or non-string "core", which fails this pattern as
            // well, so every later step can index by a core that is one of the two constants.
            if (core is not (Xray or Singbox))
            {
                problem = $"core: {Xray} or {Singbox}";
                return null;
            }
            // These names are the fields this method reads itself; they are accepted whatever the
            // core, without being copied into allowTop.
            var known = new[] { "schema", "core", "outbounds", "dialer", "balancers", "probe", "rules" };
            var allowTop = new List<string>();
            // A key the chosen core allows at the top level is kept even when it is also in known,
            // because that check comes first. Any key in neither list rejects the whole file, so a
            // stray "log" with no allowance fails here.
            foreach (var (key, _) in root)
            {
                if (AllowableTop[core].Contains(key))
                {
                    allowTop.Add(key);
                }
                else if (!known.Contains(key))
                {
                    problem = $"{key}: not taken from core.json";
                    return null;
                }
            }

            // For example, an empty list, nine entries when MaxOutbounds is 8, or one string among
            // the objects all give the same problem.
            if (root["outbounds"] is not JsonArray items || items.Count is 0 or > MaxOutbounds || items.Any(o => o is not JsonObject))
            {
                problem = $"outbounds: a list of 1 to {MaxOutbounds} objects";
                return null;
            }
            // DeepClone gives copies with no parent, so the fragment can later put them into
            // another JSON tree, which a node still held by root would not allow.
            var outbounds = items.Cast<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList();
            var tags = new HashSet<string>(StringComparer.Ordinal);
            // Tags are gathered in a pass of their own so that the next loop can check every
            // outbound against all tags, including those of outbounds listed after it.
            for (var i = 0; i < outbounds.Count; i++)
            {
                // CheckTag sees only the tags already added, so each tag is compared with those
                // before it.
                if (CheckTag(Str(outbounds[i]["tag"]), tags, $"outbounds[{i}].tag") is { } bad)
                {
                    problem = bad;
                    return null;
                }
                tags.Add(Str(outbounds[i]["tag"])!);
            }
            for (var i = 0; i < outbounds.Count; i++)
            {
                if (CheckOutbound(core, outbounds[i], tags, $"outbounds[{i}]") is { } bad)
                {
                    problem = bad;
                    return null;
                }
            }

            var dialer = Str(root["dialer"]);
            // A missing "dialer" is fine and leaves dialer null, but a present one must be a
            // string naming an outbound tag; a number or an unknown tag fails.
            if (root["dialer"] is not null && (dialer is null || !tags.Contains(dialer)))
            {
                problem = "dialer: an outbound of core.json";
                return null;
            }

            var balancers = new List<GardarexBalancer>();
            if (root["balancers"] is { } balancerNode)
            {
                if (core != Xray || balancerNode is not JsonArray list || list.Count > MaxBalancers)
                {
                    problem = core != Xray ? "balancers: xray only; sing-box groups are urltest outbounds" : $"balancers: a list of at most {MaxBalancers}";
                    return null;
                }
                // Balancer tags go into their own set, seeded with the outbound tags, so each one
                // is checked against every outbound and every earlier balancer. The outbound-only
                // tags set stays unchanged for the selector check.
                var own = new HashSet<string>(tags, StringComparer.Ordinal);
                for (var i = 0; i < list.Count; i++)
                {
                    var at = $"balancers[{i}]";
                    var b = list[i] as JsonObject;
                    var tag = Str(b?["tag"]);
                    if (CheckTag(tag, own, at + ".tag") is { } bad)
                    {
                        problem = bad;
                        return null;
                    }
                    own.Add(tag!);
                    var selector = (b!["selector"] as JsonArray)?.Select(Str).ToList();
                    // A selector may name outbounds and Global.ProxyTag but not balancers, because
                    // it is checked against tags rather than own; a non-string entry becomes null
                    // and also fails.
                    if (selector is null || selector.Count is < 1 or > MaxSelector || selector.Any(s => s is null || (s != Global.ProxyTag && !tags.Contains(s))))
                    {
                        problem = $"{at}.selector: 1 to {MaxSelector} outbounds of core.json or {Global.ProxyTag}";
                        return null;
                    }
                    // A balancer with no "strategy" field gets "random", and that default must
                    // still be in BalancerStrategies.
                    var strategy = Str(b["strategy"]) ?? "random";
                    if (!BalancerStrategies.Contains(strategy))
                    {
                        problem = $"{at}.strategy: one of {string.Join(", ", BalancerStrategies)}";
                        return null;
                    }
                    balancers.Add(new GardarexBalancer(tag!, selector!, strategy));
                }
            }

            var probe = root["probe"] as JsonObject;
            // With no probe object, or a probe without "url", DefaultProbeUrl is used; either way
            // the URL must parse with the https scheme.
            var probeUrl = Str(probe?["url"]) ?? DefaultProbeUrl;
            if (Utils.TryUri(probeUrl)?.Scheme != Uri.UriSchemeHttps)
            {
                problem = "probe.url: https";
                return null;
            }
            var probeInterval = Str(probe?["interval"]) ?? DefaultProbeInterval;
            // The bounds are in seconds, so "5s" or "2h" fails while "30s" passes, if IsDuration
            // reads them that way.
            if (!IsDuration(probeInterval, 10, 3600))
            {
                problem = "probe.interval: from 10s to 1h";
                return null;
            }

            var rules = new List<GardarexRouteRule>();
            if (root["rules"] is { } ruleNode)
            {
                if (ruleNode is not JsonArray ruleItems || ruleItems.Count > MaxRules)
                {
                    problem = $"rules: a list of at most {MaxRules}";
                    return null;
                }
                // Rules may send traffic to an outbound, to a balancer of this file, or to the
                // proxy tag; for sing-box the balancer list is always empty here.
                var targets = tags.Concat(balancers.Select(b => b.Tag)).Append(Global.ProxyTag).ToList();
                for (var i = 0; i < ruleItems.Count; i++)
                {
                    // ParseRule writes the problem itself, so a failed rule returns its own
                    // message unchanged.
                    var rule = GardarexRoutingPreset.ParseRule(ruleItems[i], i, targets, allowGeo: true, out problem);
                    if (rule is null)
                    {
                        return null;
                    }
                    rules.Add(rule);
                }
            }

            // An empty problem marks success; callers get the fragment with no message.
            problem = string.Empty;
            return new GardarexCoreFragment(core, outbounds, dialer, balancers, probeUrl, probeInterval, rules, allowTop);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            problem = "not JSON";
            return null;
        }
    }
}
