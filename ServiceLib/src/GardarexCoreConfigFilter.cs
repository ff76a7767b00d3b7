// What a config that came from outside (a subscription's custom config, a partner's core.json)
// may keep: nothing that reads or writes this machine's files, listens beyond loopback, or sends
// traffic back into the local machine.
using System.Text.Json.Nodes;

namespace ServiceLib;

public static class GardarexCoreConfigFilter
{
    /// <summary>Fields of an outbound that name local files or local redirects, by core.</summary>
    private static readonly Dictionary<ECoreType, string[]> OutboundParts = new()
    {
        [ECoreType.Xray] = ["settings.redirect", "streamSettings.tlsSettings.certificates", "streamSettings.xtlsSettings.certificates",
            "streamSettings.sockopt.interface", "streamSettings.sockopt.mark"],
        [ECoreType.sing_box] = ["tls.certificate_path", "tls.key_path", "tls.ech.config_path", "tls.ech.key_path", "bind_interface",
            "routing_mark", "inet4_bind_address", "inet6_bind_address"],
    };

    /// <summary>Top-level sections a whole config may not bring, by core.</summary>
    private static readonly Dictionary<ECoreType, string[]> WholeParts = new()
    {
        [ECoreType.Xray] = ["api", "metrics", "reverse", "log.access", "log.error"],
        [ECoreType.sing_box] = ["experimental.clash_api.external_ui", "experimental.clash_api.external_ui_download_url",
            "experimental.cache_file.path", "log.output", "endpoints"],
    };

    /// <summary>
    /// The outbound without the parts a stranger may not set (their paths are added to
    /// <paramref name="removed"/>); null when it is not a JSON object or its protocol would loop back
    /// into this machine.
    /// </summary>
    public static string? FilterOutbound(ECoreType core, string outboundJson, List<string> removed)
    {
        if (JsonUtils.ParseJson(outboundJson) is not JsonObject outbound)
        {
            return null;
        }
        var kind = (outbound[core == ECoreType.Xray ? "protocol" : "type"] as JsonValue)?.TryGetValue<string>(out var k) == true ? k : null;
        if (kind is "loopback" or "tun" or "redirect" or "tproxy")
        {
            return null;
        }
        Strip(outbound, OutboundParts.GetValueOrDefault(core) ?? [], string.Empty, removed);
        return outbound.ToJsonString();
    }

    /// <summary>
    /// A whole core config: every inbound listens on loopback only, and every outbound and
    /// top-level section passes the filter. Null when the text is not a JSON object.
    /// </summary>
    public static string? FilterWhole(ECoreType? core, string configText, List<string> removed)
    {
        if (JsonUtils.ParseJson(configText) is not JsonObject config)
        {
            return null;
        }
        var type = core ?? (config["outbounds"] is JsonArray o && o.OfType<JsonObject>().Any(x => x["type"] != null) ? ECoreType.sing_box : ECoreType.Xray);
        if (config["inbounds"] is JsonArray inbounds)
        {
            for (var i = 0; i < inbounds.Count; i++)
            {
                if (inbounds[i] is JsonObject inbound && (inbound["listen"] as JsonValue)?.TryGetValue<string>(out var listen) == true
                    && !(IPAddress.TryParse(listen, out var ip) && IPAddress.IsLoopback(ip)) && listen != "localhost")
                {
                    inbound["listen"] = "127.0.0.1";
                    removed.Add($"inbounds[{i}].listen");
                }
            }
        }
        if (config["outbounds"] is JsonArray outbounds)
        {
            for (var i = outbounds.Count - 1; i >= 0; i--)
            {
                var kept = outbounds[i] is JsonObject ob ? FilterOutbound(type, ob.ToJsonString(), removed) : null;
                if (kept is null)
                {
                    outbounds.RemoveAt(i);
                    removed.Add($"outbounds[{i}]");
                }
                else
                {
                    outbounds[i] = JsonNode.Parse(kept);
                }
            }
        }
        if (type == ECoreType.sing_box && config["experimental"]?["clash_api"] is JsonObject clash
            && (clash["external_controller"] as JsonValue)?.TryGetValue<string>(out var controller) == true
            && !controller.StartsWith("127.0.0.1:", StringComparison.Ordinal))
        {
            clash.Remove("external_controller");
            removed.Add("experimental.clash_api.external_controller");
        }
        Strip(config, WholeParts.GetValueOrDefault(type) ?? [], string.Empty, removed);
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>A node that came from a subscription (or was unpacked from one), not one the user made.</summary>
    public static bool FromSubscription(ProfileItem node) => node.GardarexFromSub || (node.IsSub && node.Subid.IsNotEmpty());

    private static void Strip(JsonObject root, IEnumerable<string> paths, string prefix, List<string> removed)
    {
        foreach (var path in paths)
        {
            var parts = path.Split('.');
            JsonNode? node = root;
            for (var i = 0; i < parts.Length - 1 && node is JsonObject; i++)
            {
                node = node[parts[i]];
            }
            if (node is JsonObject parent && parent.Remove(parts[^1]))
            {
                removed.Add(prefix + path);
            }
        }
    }
}
