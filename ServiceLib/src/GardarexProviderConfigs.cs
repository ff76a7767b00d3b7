/*
 * Sorts a pasted set of whole proxy configurations into importable servers, load-balanced groups,
 * notice texts and leftovers. Unpack runs two passes. The first pass turns each single real
 * endpoint into a link and records it under a key that ignores its tag. The second pass resolves
 * each multi-endpoint config against those keys, so it doesn't matter where a group appears in the
 * input. Placeholder endpoints are recognised by their address, port and id, and FromXrayOutbound
 * maps one outbound to a link node or rejects it. ProviderRules reduces routing rules to proxy,
 * direct or block form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler.Fmt;
using ServiceLib.Models.Entities;

namespace ServiceLib;

public static class GardarexProviderConfigs
{
    public static Unpacked? Unpack(string? text)
    {
        var configs = WholeConfigs(text);
        if (configs == null)
        {
            return null;
        }

        // Argument order is Servers, Groups, Notices, Rest.
        var result = new Unpacked([], [], [], []);
        var pending = new List<JsonObject>();
        // Maps an endpoint's tag-free key to the notice of the first single config that carried
        // it. A later config with an identical endpoint keeps the earlier name, because of TryAdd.
        var known = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var config in configs)
        {
            var notice = Str(config["remarks"])?.Trim() ?? string.Empty;
            var proxies = Proxies(config);
            // A config with no proxy outbound is dropped outright and does not go to Rest.
            if (proxies.Count == 0)
            {
                continue;
            }

            // A config whose proxies are all placeholders adds only its non-empty remarks. With
            // empty remarks it leaves no trace.
            if (proxies.All(IsMadeUp))
            {
                if (notice.Length > 0)
                {
                    result.Notices.Add(notice);
                }
            }
            else if (proxies.Count > 1)
            {
                // Groups wait for the second pass, because their members are matched against the
                // servers found in the first.
                pending.Add(config);
            }
            else
            {
                var proxy = proxies[0];
                // A chained outbound depends on another outbound, so it can't stand alone as a
                // link. It goes to Rest, as does any outbound that FromXrayOutbound rejects.
                var link = !Chained(proxy) ? ToLink(proxy, notice) : null;
                if (link is null)
                {
                    result.Rest.Add(config);
                }
                else
                {
                    result.Servers.Add(new Server(link, notice, proxy.ToJsonString(), ProviderRules(config)));
                    known.TryAdd(Canon(proxy), notice);
                }
            }
        }

        foreach (var config in pending)
        {
            var notice = Str(config["remarks"])?.Trim() ?? string.Empty;
            // Placeholder members are skipped. A chained member, or one that no single config
            // defined, becomes null, which sends the whole group to Rest.
            var members = Proxies(config).Where(p => !IsMadeUp(p))
                .Select(p => Chained(p) ? null : known.GetValueOrDefault(Canon(p)))
                .ToList();

            // A group needs a name and at least one real member, and every member must resolve to
            // a known server name.
            if (notice.Length == 0 || members.Count == 0 || members.Any(m => m is null))
            {
                result.Rest.Add(config);
            }
            else
            {
                result.Groups.Add(new Group(notice, Load(config), members.Distinct().ToList()!, ProviderRules(config)));
            }
        }

        return result;
    }

    /// <summary>
    /// The notices of a clipboard the links themselves may arrive in. The
    /// whole-configuration shape is unpacked whole, every other shape is read
    /// link by link through the same parser the link paths use.
    /// </summary>
    public static List<string> Notices(string? text)
    {
        // Any whole-config paste, even one with no notices, answers from Unpack and never falls
        // through to link-by-link parsing.
        if (Unpack(text) is { } unpacked)
        {
            return unpacked.Notices;
        }

        var notices = new List<string>();
        foreach (var link in LinkLines(text))
        {
            var item = FmtHandler.ResolveConfig(link, out _);
            // Only links that parse, are placeholders and carry non-blank remarks contribute a
            // notice.
            if (item != null && IsMadeUp(item) && item.Remarks.Trim() is { Length: > 0 } notice)
            {
                notices.Add(notice);
            }
        }

        return notices;
    }

    public static bool IsMadeUp(string host, int port, string? id = null)
    {
        // Brackets are trimmed so that a bracketed IPv6 literal such as [::1] parses as an
        // address.
        host = host?.Trim().Trim('[', ']') ?? string.Empty;
        // Ports 0 and 1 and anything above 65535 count as placeholders. So does a host that is
        // empty, unspecified, or neither an IP address, a dotted name nor localhost. For example,
        // "server" on 443 is a placeholder, while "a.b" on 443 is not.
        return port is <= 1 or > 65535
               || id == "00000000-0000-0000-0000-000000000000"
               || host.Length == 0
               || host is "0.0.0.0" or "::"
               || !(System.Net.IPAddress.TryParse(host, out _) || host.Contains('.') || host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Complex types and Outbound items are never placeholders. The password is passed as the id
    /// only for VMess and VLESS, so other types are judged by host and port alone.
    /// </summary>
    public static bool IsMadeUp(ProfileItem item)
        => !item.ConfigType.IsComplexType() && item.ConfigType != EConfigType.Outbound
           && IsMadeUp(item.Address, item.Port, item.ConfigType is EConfigType.VMess or EConfigType.VLESS ? item.Password : null);

    public static bool IsDivider(ProfileItem item)
    {
        var address = item.Address?.Trim().Trim('[', ']') ?? string.Empty;
        return !item.ConfigType.IsComplexType() && item.ConfigType != EConfigType.Outbound && item.Port < 1024
               && (address.Equals("localhost", StringComparison.OrdinalIgnoreCase) || System.Net.IPAddress.TryParse(address, out var ip) && System.Net.IPAddress.IsLoopback(ip));
    }

    /// <summary>
    /// Builds an anchored alternation of the escaped, trimmed names. For example, ["A ", "b.c"]
    /// gives ^\s*(?:A|b\.c)\s*$. With no names it matches only blank strings.
    /// </summary>
    public static string MembersFilter(IEnumerable<string> names)
        => "^\\s*(?:" + string.Join('|', names.Select(n => System.Text.RegularExpressions.Regex.Escape(n.Trim()))) + ")\\s*$";

    private static List<JsonObject>? WholeConfigs(string? text)
    {
        var trimmed = text?.TrimStart();
        // Only text whose first non-space character opens a JSON array or object is tried. Link
        // lists and base64 return null here.
        if (trimmed.IsNullOrEmpty() || trimmed![0] is not ('[' or '{'))
        {
            return null;
        }

        // A single object is treated as a one-element list. Any other parse result yields no
        // configs.
        List<JsonObject?> nodes = JsonUtils.ParseJson(trimmed) switch
        {
            JsonArray array => [.. array.OfType<JsonObject>()],
            JsonObject one => [one],
            _ => [],
        };

        // Only objects with both an outbounds and an inbounds array count as whole configs. If
        // none qualify the result is null, not empty, so callers can fall back to link parsing.
        var configs = nodes.Select(n => n as JsonObject).Where(c => c?["outbounds"] is JsonArray && c["inbounds"] is JsonArray).Cast<JsonObject>().ToList();
        return configs.Count != 0 ? configs : null;
    }

    /// <summary>
    /// Outbounds with no string protocol, or with one of the built-in protocols, are left out.
    /// </summary>
    private static List<JsonObject> Proxies(JsonObject config)
        => ((config["outbounds"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Where(o => Str(o["protocol"]) is { } protocol && !BuiltIn.Contains(protocol)))
            .ToList();

    private static bool Chained(JsonObject outbound)
        => Str((outbound["proxySettings"] as JsonObject)?["tag"]) is not null
           || Str(outbound["streamSettings"]?["sockopt"]?["dialerProxy"]) is not null;

    private static bool IsMadeUp(JsonObject outbound)
    {
        var (host, port, id) = Endpoint(outbound);
        return IsMadeUp(host, port, id);
    }

    private static (string? Host, int Port, string? Id) Endpoint(JsonObject outbound)
    {
        // The endpoint is the first vnext entry, else the first servers entry, else the settings
        // object itself. This matches the lookup order in FromXrayOutbound.
        var vnext = ((outbound["settings"] as JsonObject ?? new JsonObject())["vnext"] as JsonArray)?.FirstOrDefault();
        var server = vnext as JsonObject ?? ((outbound["settings"] as JsonObject ?? new JsonObject())["servers"] as JsonArray)?.FirstOrDefault() as JsonObject
                     ?? (outbound["settings"] as JsonObject ?? new JsonObject());

        // The id comes from the first user, falling back to an id on the server. A missing port
        // becomes 0, which IsMadeUp treats as a placeholder.
        var id = (server["users"] as JsonArray)?.FirstOrDefault() as JsonObject;
        return
        (
            Str(server["address"]),
            Int(server["port"]) ?? 0,
            Str(id?["id"]) ?? Str(server["id"])
        );
    }

    /// <summary>
    /// Only the first balancer's strategy is read. A missing or unrecognised type falls back to
    /// LeastPing.
    /// </summary>
    private static EMultipleLoad Load(JsonObject config)
        => Str(((config["routing"]?["balancers"] as JsonArray)?.FirstOrDefault() as JsonObject)?["strategy"]?["type"]) switch
        {
            "leastLoad" => EMultipleLoad.LeastLoad,
            "leastPing" => EMultipleLoad.LeastPing,
            "roundRobin" => EMultipleLoad.RoundRobin,
            "random" => EMultipleLoad.Random,
            _ => EMultipleLoad.LeastPing,
        };

    // outbound ignoring its label
    internal static string Canon(JsonObject outbound)
    {
        // The clone keeps the caller's outbound intact when the tag is removed. Canonical then
        // sorts keys, so two outbounds that differ only in tag or key order get equal keys.
        var copy = (JsonObject)outbound.DeepClone();
        copy.Remove("tag");
        return Canonical(copy)?.ToJsonString() ?? string.Empty;
    }

    public static string? ProviderRules(JsonObject config)
    {
        if (config["routing"] is not JsonObject routing || routing["rules"] is not JsonArray configRules)
        {
            return null;
        }

        var outbounds = (config["outbounds"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var rules = new JsonArray();
        foreach (var rule in configRules.OfType<JsonObject>())
        {
            // A rule using any key outside RuleKeys, such as inboundTag, is dropped whole rather
            // than loosened.
            if (rule.Any(p => !RuleKeys.Contains(p.Key)))
            {
                continue;
            }

            // A balancerTag always means proxy and takes precedence over outboundTag.
            var tag = Str(rule["balancerTag"]) is not null ? "proxy" : Tag(Str(rule["outboundTag"]));
            if (tag is null)
            {
                continue;
            }

            var kept = new JsonObject { ["type"] = "field" };
            var constrained = false;
            foreach (var key in new[] { "domain", "ip", "port", "network", "protocol" })
            {
                if (rule[key] is not { } value)
                {
                    continue;
                }

                // Only non-empty arrays or non-empty scalars count as constraints. A rule that
                // keeps none of them would match everything, so it is discarded.
                var constraint = value is JsonArray { Count: > 0 } || Str(value) is not null;
                if (constraint)
                {
                    kept[key] = value.DeepClone();
                    constrained = true;
                }
            }

            if (constrained)
            {
                // For example, {"domain":["x"],"outboundTag":"d"} becomes
                // {"type":"field","domain":["x"],"outboundTag":"direct"} when the outbound tagged
                // d uses freedom.
                kept["outboundTag"] = tag;
                rules.Add(kept);
            }
        }

        if (rules.Count == 0)
        {
            return null;
        }

        var result = new JsonObject { ["rules"] = rules };
        if (Str(routing["domainStrategy"]) is { } strategy)
        {
            result["domainStrategy"] = strategy;
        }

        return result.ToJsonString();

        // Resolves an outbound tag through the protocol of the first outbound with that tag.
        // freedom becomes direct and blackhole becomes block. dns, loopback and tags with no
        // protocol drop the rule, and every other protocol means proxy.
        string? Tag(string? outbound)
            => Str(outbounds.FirstOrDefault(o => Str(o["tag"]) == outbound)?["protocol"]) switch
            {
                null => null,
                "freedom" => "direct",
                "blackhole" => "block",
                "dns" or "loopback" => null,
                _ => "proxy",
            };
    }

    public static string? ToLink(JsonObject outbound, string name)
        => GardarexForeignLinks.ToLink(FromXrayOutbound(outbound, name));

    public static GardarexForeignLinks.Node? FromXrayOutbound(JsonObject o, string name)
    {
        var protocol = Str(o["protocol"]);
        var settings = o["settings"] as JsonObject ?? new JsonObject();
        // The lookup order is the same as in Endpoint. Credentials are read from the first user,
        // or from the server object when there are no users.
        var server = settings["vnext"]?.AsArray().FirstOrDefault() as JsonObject
                     ?? settings["servers"]?.AsArray().FirstOrDefault() as JsonObject ?? settings;
        var user = server["users"]?.AsArray().FirstOrDefault() as JsonObject ?? server;
        var stream = o["streamSettings"] as JsonObject ?? new JsonObject();

        var node = new GardarexForeignLinks.Node
        {
            Name = name, Server = Str(server["address"]) ?? string.Empty,
            Port = Int(server["port"]) ?? 0,
        };

        switch (protocol)
        {
            case "vless":
                node.Type = "vless";
                node.Uuid = Str(user["id"]);
                node.Flow = Str(user["flow"]);
                node.Encryption = Str(user["encryption"]);
                break;
            case "vmess":
                node.Type = "vmess";
                node.Uuid = Str(user["id"]);
                node.AlterId = Str(user["alterId"]);
                node.VmessCipher = Str(user["security"]);
                break;
            case "trojan":
                node.Type = "trojan";
                node.Password = Str(server["password"]);
                break;
            case "shadowsocks":
                node.Type = "shadowsocks";
                node.Method = Str(server["method"]);
                node.Password = Str(server["password"]);
                break;
            // hysteria is accepted only when the version, read from settings or else from
            // hysteriaSettings, is 2. Any other version falls to default and is rejected.
            case "hysteria" when (Int(settings["version"]) ?? Int(stream["hysteriaSettings"]?["version"])) == 2:
                node.Type = "hysteria2";
                node.Password = Str(stream["hysteriaSettings"]?["auth"]);
                break;
            case "socks":
                node.Type = "socks";
                node.Username = Str(user["user"]);
                node.Password = Str(user["pass"]);
                break;
            default:
                return null;
        }

        var security = Str(stream["security"]) ?? "none";
        // tls without a tlsSettings object is not picked up here. It reaches the final branch and
        // rejects the outbound.
        if (security == "tls" && stream["tlsSettings"] is JsonObject tls)
        {
            node.Tls = true;
            node.Sni = Str(tls["serverName"]);
            node.Alpn = Join(tls["alpn"]);
            node.Fingerprint = Str(tls["fingerprint"]);
            node.Insecure = Str(tls["allowInsecure"]) == "true";
        }
        else if (security == "reality" && stream["realitySettings"] is JsonObject reality)
        {
            node.Tls = true;
            node.Sni = Str(reality["serverName"]);
            node.Fingerprint = Str(reality["fingerprint"]);
            // A password is accepted in place of a missing publicKey. Reality without either one
            // yields no node.
            node.PublicKey = Str(reality["publicKey"]) ?? Str(reality["password"]);
            node.ShortId = Str(reality["shortId"]);
            if (node.PublicKey is null)
            {
                return null;
            }
        }
        else if (security is not ("none" or ""))
        {
            return null;
        }

        // Returns here, so hysteria2 nodes carry no transport fields.
        if (node.Type == "hysteria2")
        {
            return node;
        }

        // A missing network means tcp. A network with no matching case, or whose settings object
        // is absent, keeps its name but gets no path or host.
        node.Network = Str(stream["network"]) ?? "tcp";
        switch (node.Network)
        {
            case "ws" when stream["wsSettings"] is JsonObject ws:
                node.Path = Str(ws["path"]);
                // The host is taken from a direct host field first, then from a Host or host
                // header.
                node.Host = Str(ws["host"]) ?? Str(ws["headers"]?["Host"]) ?? Str(ws["headers"]?["host"]);
                break;
            case "httpupgrade" when stream["httpupgradeSettings"] is JsonObject up:
                node.Path = Str(up["path"]);
                node.Host = Str(up["host"]);
                break;
            case "grpc" when stream["grpcSettings"] is JsonObject grpc:
                node.ServiceName = Str(grpc["serviceName"]);
                break;
            // splithttp is reported as xhttp, and settings are read from either key.
            case "xhttp" or "splithttp" when (stream["xhttpSettings"] ?? stream["splithttpSettings"]) is JsonObject x:
                node.Network = "xhttp";
                node.Path = Str(x["path"]);
                node.Host = Str(x["host"]);
                node.Mode = Str(x["mode"]);
                break;
            case "tcp" or "raw":
                var kcp = stream["rawSettings"] ?? stream["tcpSettings"];
                var header = kcp?["header"] as JsonObject;
                node.HeaderType = Str(header?["type"]);
                // Path and host are copied only for the http header type. Array values are
                // comma-joined, for example ["/a","/b"] becomes "/a,/b".
                if (node.HeaderType == "http" && header?["request"] is JsonObject request)
                {
                    node.Path = Join(request["path"]);
                    node.Host = Join(request["headers"]?["Host"]);
                }

                break;
        }

        return node;
    }

    private static IEnumerable<string> LinkLines(string? text)
        => text.IsNullOrEmpty() ? [] : (Utils.IsBase64String(text!) ? Utils.Base64Decode(text!) : text!).Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(l => l.Contains("://"));

    private static string? Str(JsonNode? node)
    {
        try
        {
            // Objects, arrays and empty text all read as null. Numbers and booleans yield their
            // JSON text, so Int accepts both 443 and "443", and allowInsecure can be a boolean
            // true or the string "true".
            return node is JsonValue value && value.ToString() is { Length: > 0 } text ? text : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Non-integer text such as 443.5 gives null.
    /// </summary>
    private static int? Int(JsonNode? node) => int.TryParse(Str(node), out var value) ? value : null;

    private static string? Join(JsonNode? node) => node switch
    {
        JsonArray a => Enumerable.Select<JsonNode?, string?>(a, Str).Where(v => v != null).Cast<string>().ToList() is { Count: > 0 } parts ? string.Join(',', parts) : null,
        _ => Str(node),
    };

    internal static JsonNode? Canonical(JsonNode? node) => node switch
    {
        JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => KeyValuePair.Create(p.Key, Canonical(p.Value)))),
        JsonArray a => new JsonArray(a.Select(Canonical).ToArray()),
        _ => node?.DeepClone(),
    };

    private static readonly HashSet<string> RuleKeys = ["type", "domain", "ip", "port", "network", "protocol", "outboundTag", "balancerTag", "ruleTag"];

    private static readonly HashSet<string> BuiltIn = ["freedom", "blackhole", "dns", "loopback"];

    /// <summary>
    /// Outbound is the JSON text of the source outbound, and Rules is ProviderRules output or null.
    /// </summary>
    public sealed record Server(string Link, string? Name, string Outbound, string? Rules);
    /// <summary>
    /// Members are Server names, not links.
    /// </summary>
    public sealed record Group(string Name, EMultipleLoad Load, List<string> Members, string? Rules);
    /// <summary>
    /// Rest holds configs, whole and unchanged, that could not be turned into a server or group.
    /// </summary>
    public sealed record Unpacked(List<Server> Servers, List<Group> Groups, List<string> Notices, List<JsonObject> Rest);
}
