/*
 * Holds a provider's routing preset, turns it into V2Ray rule items, and parses one rule from JSON
 * while checking entry limits, targets and how wide a block may be. ParseRule runs each entry
 * through GardarexRouteEntries, so the rules it builds carry lowercase, prefixed, deduplicated
 * strings. ToRules emits those rules after fixed private-traffic rules and before a catch-all
 * default. UsesGeoFiles and DomainStrategy read the same rules to tell callers whether shared
 * lists and on-demand resolution are needed.
 */
using System.Text.Json.Nodes;
using ServiceLib.Models.Entities;

namespace ServiceLib;

/// The routing a virtual private network arrives with, which its provider may set: where each
/// kind of traffic goes.
public sealed partial record GardarexRoutingPreset(string Name, IReadOnlyList<GardarexRouteRule> Rules, string Default)
{
    public const string Proxy = "proxy";
    public const string Direct = "direct";
    public const string Block = "block";

    public const int MaxRules = 50;
    public const int MaxEntriesPerRule = 500;
    public const int MaxEntries = 2000;
    public const int MaxName = 40;

    /// Whether any rule asks about a shared list other than the private ones.
    public bool UsesGeoFiles => Rules.Any(r => r.Domains.Concat(r.Ips).Any(e => GardarexRouteEntries.IsGeo(e) && !GardarexRouteEntries.IsPrivate(e)));

    /// Whether destinations are resolved on demand, which a rule over addresses needs.
    public string DomainStrategy => Rules.Any(r => r.Ips.Count > 0) ? "IPOnDemand" : "AsIs";

    /// This preset as V2Ray rules. The private and local destinations come first and go direct;
    /// everything no rule names goes to the default.
    public List<RulesItem> ToRules()
    {
        // V2Ray matches rules in order and the first match wins, so these two go first and keep
        // local traffic direct whatever a provider rule says.
        var rules = new List<RulesItem>
        {
            new() { OutboundTag = Direct, Ip = ["geoip:private"] },
            new() { OutboundTag = Direct, Domain = ["geosite:private"] },
        };
        foreach (var rule in Rules)
        {
            // Domains and IPs become separate items because every condition inside one V2Ray rule
            // must match. A rule with both lists yields two items, so a preset holding one such
            // rule gives five items in all.
            if (rule.Domains.Count > 0)
                rules.Add(new() { OutboundTag = rule.To, Domain = rule.Domains.ToList() });
            if (rule.Ips.Count > 0)
                rules.Add(new() { OutboundTag = rule.To, Ip = rule.Ips.ToList() });
        }

        // The full port range matches every connection, so this item catches whatever no earlier
        // item took.
        rules.Add(new() { OutboundTag = Default, Port = "0-65535" });
        return rules;
    }

    /// One step off its JSON form, or why it is not one.
    internal static GardarexRouteRule ParseRule(JsonNode node, int index, IReadOnlyCollection<string> targets, bool allowGeo, out string problem)
    {
        // Every message starts with the rule's position, as in "rules[3].ips: ...", so a provider
        // can find the failing step.
        var label = $"rules[{index}]";
        if (node is not JsonObject obj)
        {
            problem = label + ": not an object";
            return null;
        }

        var to = Text(obj["to"]);
        // The comparison is exact after trimming, so "Proxy" fails when the targets hold "proxy".
        // A missing or non-string value gives null and fails too.
        if (to is null || !targets.Contains(to))
        {
            problem = label + ".to: one of " + string.Join(", ", targets);
            return null;
        }

        var domains = new List<string>();
        var ips = new List<string>();
        foreach (var (field, values) in new[] { ("domains", domains), ("ips", ips) })
        {
            // An absent or JSON null field is skipped. The rule still needs at least one entry
            // across both lists.
            if (obj[field] is null)
                continue;
            if (obj[field] is not JsonArray arr || arr.Count > GardarexRoutingPreset.MaxEntriesPerRule)
            {
                problem = $"{label}.{field}: a list of at most {GardarexRoutingPreset.MaxEntriesPerRule} entries";
                return null;
            }

            foreach (var item in arr)
            {
                // A non-string item becomes null, which the entry checks reject as empty.
                var text = item is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
                var entry = field == "domains"
                    ? GardarexRouteEntries.Domain(text, out var domainProblem)
                    : GardarexRouteEntries.Ip(text, out domainProblem);
                if (entry is null)
                {
                    problem = $"{label}.{field}: {domainProblem}";
                    return null;
                }

                if (!allowGeo && GardarexRouteEntries.IsGeo(entry))
                {
                    problem = $"{label}.{field}: \"{entry}\": geo lists are not taken here";
                    return null;
                }

                // Breadth is judged only for block rules, so proxy and direct rules may name wide
                // networks.
                if (to == GardarexRoutingPreset.Block && GardarexRouteEntries.TooBroadToBlock(entry) is { } broad)
                {
                    problem = $"{label}.{field}: \"{entry}\" blocks {broad}; a provider may block only narrow lists";
                    return null;
                }

                // Entries are compared after they are normalized, so "Example.com" and
                // "domain:example.com" are kept once.
                if (!values.Contains(entry))
                    values.Add(entry);
            }
        }

        if (domains.Count + ips.Count is 0)
        {
            problem = label + ": no domains or ips";
            return null;
        }

        // An empty problem marks success, so callers can test the returned rule or the message.
        problem = string.Empty;
        return new GardarexRouteRule(domains, ips, to);
    }

    /// <summary>
    /// Returns null for a missing or non-string node, and strings come back trimmed.
    /// </summary>
    internal static string Text(JsonNode node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : null;
}
