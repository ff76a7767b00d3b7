using System.Text.Json.Serialization;

namespace ServiceLib.Common;

/// <summary>
/// A RalmeRia/1 profile as the service hands it out: the endpoints the core dials, plus every other
/// field, which passes to the core unchanged as the one JSON handshake line (ToJson).
/// Apply points a generated xray or sing-box config at the running core's local listener.
/// </summary>
public sealed class RalmeRiaProtocolProfile
{
    [JsonPropertyName("endpoints")]
    public List<RalmeRiaProtocolEndpoint> Endpoints { get; set; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Fields { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this);

    public static RalmeRiaProtocolProfile? Parse(string json) => JsonSerializer.Deserialize<RalmeRiaProtocolProfile>(json);

    /// <summary>
    /// The core listens on 127.0.0.1:port as a SOCKS5 proxy checking the handshake password.
    /// replaceProxy: the "proxy" outbound itself becomes the core; otherwise the core is added as
    /// outbound "ralmeria". Either way the endpoint IPs go direct (and, for sing-box, leave the
    /// TUN), so the core's own connections never loop back into the tunnel.
    /// </summary>
    public static string Apply(string raw, bool singbox, int port, string password, bool replaceProxy, string[] endpointIps)
    {
        var root = JsonNode.Parse(raw)!.AsObject();
        var outbounds = root["outbounds"] as JsonArray ?? [];
        root["outbounds"] = outbounds;
        var tag = replaceProxy ? "proxy" : "ralmeria";
        JsonObject core = singbox
            ? new() { ["type"] = "socks", ["tag"] = tag, ["server"] = "127.0.0.1", ["server_port"] = port, ["version"] = "5", ["username"] = "ralmeria", ["password"] = password }
            : new()
            {
                ["protocol"] = "socks", ["tag"] = tag,
                ["settings"] = new JsonObject { ["servers"] = new JsonArray(new JsonObject { ["address"] = "127.0.0.1", ["port"] = port, ["users"] = new JsonArray(new JsonObject { ["user"] = "ralmeria", ["pass"] = password }) }) }
            };
        var index = outbounds.Select((o, i) => (o, i)).FirstOrDefault(x => x.o?["tag"]?.GetValue<string>() == tag, (null, -1)).i;
        if (index >= 0)
            outbounds[index] = core;
        else
            outbounds.Insert(replaceProxy ? 0 : outbounds.Count, core);

        var cidrs = endpointIps.Where(ip => IPAddress.TryParse(ip, out _))
            .Select(ip => ip + (IPAddress.Parse(ip).AddressFamily == AddressFamily.InterNetworkV6 ? "/128" : "/32")).Distinct().ToList();
        if (cidrs.Count == 0)
            return JsonUtils.Serialize(root);

        var routing = (singbox ? root["route"] : root["routing"]) as JsonObject ?? new JsonObject();
        root[singbox ? "route" : "routing"] = routing;
        var rules = routing["rules"] as JsonArray ?? [];
        routing["rules"] = rules;
        JsonObject direct = singbox
            ? new() { ["ip_cidr"] = new JsonArray([.. cidrs.Select(c => JsonValue.Create(c))]), ["outbound"] = "direct" }
            : new() { ["type"] = "field", ["ip"] = new JsonArray([.. cidrs.Select(c => JsonValue.Create(c))]), ["outboundTag"] = "direct" };
        // Ahead of every other rule, but after sing-box's sniff/hijack-dns actions.
        var at = rules.TakeWhile(r => r?["action"]?.GetValue<string>() is "sniff" or "hijack-dns").Count();
        rules.Insert(at, direct);
        if (singbox && root["inbounds"] is JsonArray inbounds)
        {
            foreach (var tun in inbounds.OfType<JsonObject>().Where(i => i["type"]?.GetValue<string>() == "tun"))
            {
                var excluded = tun["route_exclude_address"] as JsonArray ?? [];
                tun["route_exclude_address"] = excluded;
                foreach (var c in cidrs.Where(c => !excluded.Any(e => e?.GetValue<string>() == c)))
                    excluded.Add(c);
            }
        }
        return JsonUtils.Serialize(root);
    }
}
