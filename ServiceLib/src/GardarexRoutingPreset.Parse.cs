// Reading a partner's routing.json into a GardarexRoutingPreset.
using System.Text.Json.Nodes;

namespace ServiceLib;

public sealed partial record GardarexRoutingPreset
{
    /// <summary>
    /// <c>{ "schema": 1?, "name": "…", "rules": [ { "domains": [], "ips": [], "to": "proxy|direct|block" } ], "default": "proxy|direct" }</c>:
    /// a name of 1–40 characters, at most 50 rules and 2000 entries in all; null and the first problem otherwise.
    /// </summary>
    public static GardarexRoutingPreset? Parse(byte[] json, out string problem)
    {
        // JSON that is malformed or of the wrong type ends in the catch below as "not JSON".
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root)
            {
                problem = "not a JSON object";
                return null;
            }
            // The schema field is optional, but when present it must be the integer 1; a string
            // "1" or 1.5 fails TryGetValue<int>.
            if (root["schema"] is { } schema && (schema is not JsonValue v || !v.TryGetValue<int>(out var version) || version != 1))
            {
                problem = "schema must be 1";
                return null;
            }
            var name = Text(root["name"]);
            if (name is not { Length: > 0 and <= MaxName } || name.Any(char.IsControl))
            {
                problem = $"name: 1 to {MaxName} characters";
                return null;
            }
            // A missing default means proxy; block is allowed in rules but refused as the default.
            var fallback = Text(root["default"]) ?? Proxy;
            if (fallback is not (Proxy or Direct))
            {
                problem = "default: proxy or direct";
                return null;
            }
            // Unlike schema and default, rules is required; a missing rules field fails here.
            if (root["rules"] is not JsonArray items || items.Count > MaxRules)
            {
                problem = $"rules: a list of at most {MaxRules}";
                return null;
            }
            var rules = new List<GardarexRouteRule>();
            for (var i = 0; i < items.Count; i++)
            {
                // ParseRule fills in the problem, so the first bad rule, at index i, ends the
                // whole parse.
                var rule = ParseRule(items[i], i, [Proxy, Direct, Block], allowGeo: true, out problem);
                if (rule is null)
                {
                    return null;
                }
                rules.Add(rule);
            }
            // The total runs over all rules after each one passed, so many small rules can still
            // exceed MaxEntries together.
            if (rules.Sum(r => r.Domains.Count + r.Ips.Count) > MaxEntries)
            {
                problem = $"rules: at most {MaxEntries} entries in all";
                return null;
            }
            // On success the problem is empty rather than null.
            problem = string.Empty;
            return new GardarexRoutingPreset(name, rules, fallback);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            problem = "not JSON";
            return null;
        }
    }
}
