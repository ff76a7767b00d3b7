/*
 * Prepares custom Xray or sing-box configs for a latency test. ReadAsync loads the profile's file,
 * filtering it first when it came from a subscription. TestConfig rewrites it so a throwaway core
 * listens only on a local port, without its control APIs or cache file. Endpoints lists the host
 * and port pairs of its proxy outbounds, so each server can be measured. All of this works on
 * parsed JSON nodes, and text that does not parse yields null or an empty list.
 */
using System.Text.Json.Nodes;
using ServiceLib.Models.Entities;

namespace ServiceLib;

/// <summary>
/// Latency of a custom config before it is used: the configured outbounds, against the port
/// the throwaway core will open.
/// </summary>
public static class GardarexCustomPing
{
    /// <summary>Read a custom profile that can be tested: a custom, Xray or sing-box config on disk.</summary>
    public static async Task<string?> ReadAsync(ProfileItem node)
    {
        // Address is taken as a path when that file exists; otherwise it is resolved through
        // Utils.GetConfigPath.
        var path = File.Exists(node.Address) ? node.Address : Utils.GetConfigPath(node.Address);
        if (!CanTest(node) || !File.Exists(path)) return null;

        var text = await File.ReadAllTextAsync(path);
        // Configs that came from a subscription pass through FilterWhole; all others are returned
        // exactly as read.
        return GardarexCoreConfigFilter.FromSubscription(node)
            ? GardarexCoreConfigFilter.FilterWhole(node.CoreType, text, [])
            : text;
    }

    public static bool CanTest(ProfileItem node) =>
        node.ConfigType == EConfigType.Custom &&
        node.CoreType is ECoreType.Xray or ECoreType.sing_box;

    /// <summary>
    /// The config on the throwaway port.
    ///
    /// Its inbounds are replaced by one local proxy inbound that keeps the first inbound's tag;
    /// the API, the clash API and the cache file are dropped and logging is quietened.
    /// </summary>
    public static string? TestConfig(string text, ECoreType core, int port)
    {
        if (ServiceLib.Common.JsonUtils.ParseJson(text) is not JsonObject document) return null;
        // A config without an outbounds array has nothing to test, so no test config is built.
        if (document["outbounds"] is not JsonArray) return null;

        // Only the first object inbound is kept as a model; carrying its tag over lets rules that
        // name that tag still match.
        var listen = (document["inbounds"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
        var tag = listen?["tag"]?.ToString();

        if (core == ECoreType.Xray)
        {
            // Xray gets one SOCKS inbound on loopback, with no authentication and with UDP;
            // sniffing is copied from the old first inbound or defaults to http and tls.
            document["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = tag.IsNullOrEmpty() ? "socks" : tag,
                ["listen"] = "127.0.0.1",
                ["port"] = port,
                ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true },
                ["sniffing"] = listen?["sniffing"]?.DeepClone() ?? new JsonObject
                {
                    ["enabled"] = true,
                    ["destOverride"] = new JsonArray { "http", "tls" }
                }
            });
            document.Remove("api");
            document["log"] = new JsonObject { ["loglevel"] = "warning" };
        }
        else
        {
            // sing-box gets one mixed inbound on loopback at the test port, named mixed-in when
            // the old first inbound had no tag.
            document["inbounds"] = new JsonArray(new JsonObject
            {
                ["type"] = "mixed",
                ["tag"] = tag.IsNullOrEmpty() ? "mixed-in" : tag,
                ["listen"] = "127.0.0.1",
                ["listen_port"] = port
            });
            // clash_api and cache_file are dropped, so the throwaway core opens no controller and
            // uses no cache file.
            if (document["experimental"] is JsonObject experimental)
            {
                experimental.Remove("clash_api");
                experimental.Remove("cache_file");
            }
            document["log"] = new JsonObject { ["level"] = "warn" };
            if (document["route"] is JsonObject route) route.Remove("auto_detect_interface");
        }

        return document.ToJsonString();
    }

    /// <summary>
    /// Every server a custom config points at.
    ///
    /// Hosts that GardarexProviderConfigs marks as made up are left out.
    /// </summary>
    public static List<(string Host, int Port)> Endpoints(string text, ECoreType core)
    {
        var result = new List<(string, int)>();
        if (ServiceLib.Common.JsonUtils.ParseJson(text) is not JsonObject document) return result;

        // A config with no outbounds array counts as having none, and the result is an empty list.
        var outbounds = document["outbounds"] as JsonArray ?? [];
        IEnumerable<JsonObject> sections = outbounds.OfType<JsonObject>();
        // For sing-box, objects under a top-level endpoints array are scanned as well, alongside
        // the outbounds.
        if (core == ECoreType.sing_box)
            sections = sections.Concat((document["endpoints"] as JsonArray ?? []).OfType<JsonObject>());

        foreach (var outbound in sections)
        {
            var (host, port) = core == ECoreType.Xray ? XrayEndpoint(outbound) : SingboxEndpoint(outbound);
            // Keeps only pairs with a non-empty host and a port from 1 to 65535 that
            // GardarexProviderConfigs does not flag.
            if (host.IsNotEmpty() && port is > 0 and < 65536 && !GardarexProviderConfigs.IsMadeUp(host, port))
                result.Add((host, port));
        }

        // Tuples compare by value, so a server used by several outbounds is listed once, in the
        // order it first appeared.
        return result.Distinct().ToList();
    }

    /// <summary>An Xray vnext VLESS/VMess entry is <c>{ "address": "…", "port": 443 }</c>.</summary>
    private static (string? Host, int Port) XrayEndpoint(JsonObject outbound)
    {
        var protocol = outbound["protocol"]?.ToString();
        // Outbounds without a protocol and non-proxy protocols carry no server and are skipped.
        if (protocol is null or "freedom" or "blackhole" or "dns" or "loopback") return (null, 0);

        var settings = outbound["settings"] as JsonObject ?? [];

        // The first entry under vnext, servers or peers; otherwise the settings themselves.
        var entry = (settings["vnext"] as JsonArray)?.FirstOrDefault() as JsonObject
                 ?? (settings["servers"] as JsonArray)?.FirstOrDefault() as JsonObject
                 ?? (settings["peers"] as JsonArray)?.FirstOrDefault() as JsonObject;

        var target = entry ?? settings;
        var host = target["address"]?.ToString();
        // Port is read from the node's text form, so both 443 and "443" parse; anything else
        // becomes 0 and is filtered out by the caller.
        var port = int.TryParse(target["port"]?.ToString(), out var xrayPort) ? xrayPort : 0;

        // A host:port endpoint is split at its last colon, so "[2001:db8::1]:51820" gives host
        // 2001:db8::1 and port 51820; an endpoint starting with a colon is ignored.
        if (host is null && target["endpoint"]?.ToString() is { } endpoint && endpoint.LastIndexOf(':') is > 0 and var index)
        {
            host = endpoint[..index].Trim('[', ']');
            port = int.TryParse(endpoint[(index + 1)..], out var value) ? value : 0;
        }
        return (host, port);
    }

    /// <summary>A sing-box proxy outbound carries the server itself, or lists it under peers.</summary>
    private static (string? Host, int Port) SingboxEndpoint(JsonObject outbound)
    {
        var type = outbound["type"]?.ToString();
        // Outbounds without a type and routing or non-proxy types carry no server and are skipped.
        if (type is null or "direct" or "block" or "dns" or "selector" or "urltest") return (null, 0);

        var target = outbound;
        // When peers is non-empty, only the first peer's address and port are used.
        if (outbound["peers"] is JsonArray { Count: > 0 } peers && peers[0] is JsonObject peer)
            return (peer["address"]?.ToString(), int.TryParse(peer["port"]?.ToString(), out var peerPort) ? peerPort : 0);

        // Otherwise the server comes from server and server_port on the outbound itself; a missing
        // or non-numeric port gives 0.
        return (target["server"]?.ToString(), int.TryParse(target["server_port"]?.ToString(), out var port) ? port : 0);
    }
}
