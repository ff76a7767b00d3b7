/*
 * Defines six profile modes and turns a chosen mode into two things: UI description keys (Changes,
 * Details, Color, Emoji) and a rewrite of a proxy client's JSON config (Apply). Apply normalizes
 * the mode and returns the input text unchanged for normal mode, for fortress without TUN, and for
 * JSON that does not parse or is not an object. Otherwise it sends the parsed tree to the Xray or
 * sing-box rewriter and serializes the result with indentation. Both rewriters find proxy
 * outbounds through IsProxy and change the one shared JsonObject in place. New routing rules are
 * placed relative to the rules already in the config.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib.Velrelor;

public static class ProfileModes
{
    public const string Normal = "normal";
    public const string Game = "game";
    public const string Secure = "secure";
    public const string Fortress = "fortress";
    public const string Stream = "stream";
    public const string Eco = "eco";

    /// <summary>
    /// Membership list for IsValid; null, unknown strings and case variants such as "Game" fail the
    /// check and normalize to Normal.
    /// </summary>
    public static readonly string[] All = { Normal, Game, Secure, Fortress, Stream, Eco };

    /// <summary>
    /// Checked against an outbound's "protocol" (Xray) or "type" (sing-box); outbounds whose value
    /// is not listed here are not treated as proxies and keep their settings.
    /// </summary>
    private static readonly string[] ProxyProtocols =
        { "vless", "vmess", "trojan", "shadowsocks", "socks", "http", "hysteria2", "hysteria", "tuic", "wireguard", "anytls" };

    public static bool IsValid(string m) => m != null && All.Contains(m);
    /// <summary>
    /// Example: Normalize("turbo") and Normalize(null) both give "normal"; Normalize("eco") gives
    /// "eco".
    /// </summary>
    public static string Normalize(string m) => IsValid(m) ? m : Normal;

    /// fortress = fail-closed; only under TUN
    public static bool Available(string mode, bool tun) => mode != Fortress || tun;

    // ---- UI descriptions ----

    public static List<(string key, string val)> Changes(string mode, bool tun)
    {
        // Changes does not normalize, so unknown modes and Normal match no case and fall through
        // to the ch_none entry. It also ignores Available, so Fortress without TUN still lists its
        // changes. The second tuple item is null except for stack and MTU values.
        var c = new List<(string, string)>();
        switch (mode)
        {
            case Game:
                c.Add(("ch_mux_off", null)); c.Add(("ch_sniff_light", null));
                c.Add(("ch_dns_fast", null)); c.Add(("ch_quic_allow", null));
                if (tun) { c.Add(("ch_stack", "system")); c.Add(("ch_mtu", "1400")); }
                break;
            case Secure:
            case Fortress:
                c.Add(("ch_dns_proxy", null)); c.Add(("ch_quic_block", null));
                c.Add(("ch_utls", null)); c.Add(("ch_fragment", null)); c.Add(("ch_ipv6_off", null));
                if (tun && mode == Fortress) c.Add(("ch_strict", null));
                break;
            case Stream:
                c.Add(("ch_mux_off", null)); c.Add(("ch_quic_allow", null));
                if (tun) { c.Add(("ch_stack", "mixed")); c.Add(("ch_mtu", "1500")); }
                break;
            case Eco:
                c.Add(("ch_ads", null)); c.Add(("ch_mux_on", null)); c.Add(("ch_quic_block", null));
                break;
        }
        if (c.Count == 0) c.Add(("ch_none", null));
        return c;
    }

    /// <summary>
    /// Normalizes first, so unknown or null modes get the default colour.
    /// </summary>
    public static string Color(string mode) => Normalize(mode) switch
    {
        Game => "#BF5AF2",
        Secure => "#0A84FF",
        Fortress => "#FF453A",
        Stream => "#FF375F",
        Eco => "#30D158",
        _ => "#8E8E93",
    };

    public static string Emoji(string mode) => Normalize(mode) switch
    {
        Game => "🎮",
        Secure => "🛡️",
        Fortress => "🏰",
        Stream => "🎬",
        Eco => "🍃",
        _ => "🌐",
    };

    public enum Act
    {
        On,
        Off,
        Set,
    }

    /// <summary>
    /// Key and Why are lookup keys for the UI texts; Value is a literal, human-readable form of the
    /// setting the transform writes.
    /// </summary>
    public sealed record Detail(string Key, Act State, string Value, string Why);

    public static List<Detail> Details(string mode, bool tun)
    {
        // Unlike Changes, Normal and unknown modes produce an empty list here rather than a
        // placeholder entry.
        mode = Normalize(mode);
        var d = new List<Detail>();
        switch (mode)
        {
            case Game:
                d.Add(new("md_mux", Act.Off, "mux.enabled=false", "why_game_mux"));
                d.Add(new("md_sniff", Act.Set, "sniffing.routeOnly=true", "why_game_sniff"));
                d.Add(new("md_dstrat", Act.Set, "domainStrategy=AsIs", "why_game_dstrat"));
                d.Add(new("md_dns_fb", Act.Off, "dns.disableFallback=true · cache on", "why_game_dns"));
                d.Add(new("md_quic", Act.On, "UDP/443 allowed", "why_game_quic"));
                if (tun)
                {
                    d.Add(new("md_stack", Act.Set, "stack=system", "why_game_stack"));
                    d.Add(new("md_mtu", Act.Set, "mtu=1400", "why_game_mtu"));
                }
                break;
            case Secure:
            case Fortress:
                d.Add(new("md_dns_doh", Act.Set, "https://1.1.1.1/dns-query, https://8.8.8.8/dns-query", "why_sec_dns"));
                d.Add(new("md_ipv4", Act.Set, "queryStrategy=UseIPv4 / ipv4_only", "why_sec_ipv6"));
                d.Add(new("md_quic", Act.Off, "udp/443 → block", "why_sec_quic"));
                d.Add(new("md_utls", Act.On, "fingerprint=chrome (if empty)", "why_sec_utls"));
                d.Add(new("md_frag", Act.On, "fragment tlshello 100-200 / 10-20 ms (TLS, not Reality)", "why_sec_frag"));
                d.Add(new("md_insecure", Act.Off, "allowInsecure=false", "why_sec_insecure"));
                if (tun)
                    d.Add(new("md_tun6", Act.Off, "tun address: IPv6 removed", "why_sec_ipv6"));
                if (tun && mode == Fortress)
                    d.Add(new("md_strict", Act.On, "strict_route=true", "why_fort_strict"));
                break;
            case Stream:
                d.Add(new("md_mux", Act.Off, "mux.enabled=false", "why_stream_mux"));
                d.Add(new("md_quic", Act.On, "UDP/443 allowed", "why_stream_quic"));
                if (tun)
                {
                    d.Add(new("md_stack", Act.Set, "stack=mixed", "why_stream_stack"));
                    d.Add(new("md_mtu", Act.Set, "mtu=1500", "why_stream_mtu"));
                }
                break;
            case Eco:
                d.Add(new("md_ads", Act.On, "geosite:category-ads-all → block", "why_eco_ads"));
                d.Add(new("md_mux", Act.On, "mux concurrency=8 (not Vision/Reality)", "why_eco_mux"));
                d.Add(new("md_quic", Act.Off, "udp/443 → block", "why_eco_quic"));
                break;
        }
        return d;
    }

    // ---- JSON transform ----
    public static string Apply(string json, bool singbox, string mode, bool tun)
    {
        mode = Normalize(mode);
        // Example: Apply(json, true, "fortress", false) fails Available and returns json
        // untouched, although Changes still lists fortress items.
        if (mode == Normal || !Available(mode, tun)) return json;
        JsonNode root;
        try { root = JsonNode.Parse(json)!; }
        catch { return json; } // malformed source config → leave unchanged
        if (root is not JsonObject o) return json;
        if (singbox)
            ApplySingbox(o, mode, tun);
        else
            ApplyXray(o, mode);
        return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// A missing key or non-array value gives an empty sequence, and non-object elements are
    /// skipped, so callers can iterate without null checks.
    /// </summary>
    static IEnumerable<JsonObject> Objs(JsonNode arr) =>
        arr is JsonArray a ? a.OfType<JsonObject>() : Array.Empty<JsonObject>();

    /// <summary>
    /// "protocol" is read first, then "type"; an outbound with neither compares as "" and is not a
    /// proxy.
    /// </summary>
    static bool IsProxy(JsonObject ob) => ProxyProtocols.Contains((string)(ob["protocol"] ?? ob["type"]) ?? "");

    // ================= Xray =================
    static void ApplyXray(JsonObject o, string mode)
    {
        // This list is taken before any outbound is added, so the velrelor-frag check further down
        // sees only the outbounds the config already had.
        var outs = Objs(o["outbounds"]).ToList();
        var proxies = outs.Where(IsProxy).ToList();
        bool dpi = mode is Secure or Fortress;
        // Only these protocols get a mux block; the protocol is read from "protocol" alone, which
        // is where Xray keeps it.
        var muxable = proxies.Where(p => (string)p["protocol"] is "vmess" or "vless" or "trojan" or "shadowsocks").ToList();

        // The mux object is replaced as a whole, so any earlier mux settings on these outbounds
        // are lost.
        if (mode is Game or Stream)
            foreach (var p in muxable)
                p["mux"] = new JsonObject { ["enabled"] = false, ["concurrency"] = -1 };

        if (mode == Eco)
            foreach (var p in muxable)
            {
                var vnext = (p["settings"]?["vnext"] as JsonArray);
                // Matches the compact serialized text, so any vnext user whose flow starts with
                // "xtls" counts as Vision.
                bool vision = vnext != null && vnext.ToJsonString().Contains("\"flow\":\"xtls");
                bool reality = (string)p["streamSettings"]?["security"] == "reality";
                if (!vision && !reality)
                    p["mux"] = new JsonObject { ["enabled"] = true, ["concurrency"] = 8 };
            }

        if (mode == Game)
        {
            foreach (var inb in Objs(o["inbounds"]))
                if (inb["sniffing"] is JsonObject s) s["routeOnly"] = true;
            if (o["routing"] is JsonObject rt) rt["domainStrategy"] = "AsIs";
            if (o["dns"] is JsonObject dns) { dns["disableFallback"] = true; dns["disableCache"] = false; }
        }

        if (dpi)
        {
            foreach (var p in proxies)
            {
                if (p["streamSettings"] is not JsonObject ss) continue;
                foreach (var path in new[] { "tlsSettings", "realitySettings" })
                    if (ss[path] is JsonObject cfg)
                    {
                        // A fingerprint already set is kept; only a missing or empty one becomes
                        // chrome.
                        if (string.IsNullOrEmpty((string)cfg["fingerprint"]))
                            cfg["fingerprint"] = "chrome";
                        if (path == "tlsSettings") cfg["allowInsecure"] = false;
                    }
                // Only a TLS outbound tagged "proxy" is chained through the fragment outbound. An
                // existing dialerProxy is left alone, and a new sockopt object is attached only
                // when it receives the dialerProxy.
                if ((string)ss["security"] == "tls" && (string)p["tag"] == "proxy")
                {
                    var sockopt = ss["sockopt"] as JsonObject ?? new JsonObject();
                    if (sockopt["dialerProxy"] == null)
                    {
                        sockopt["dialerProxy"] = "velrelor-frag";
                        ss["sockopt"] = sockopt;
                    }
                }
            }
            // The fragment outbound is added once and appended last, so the first outbound, which
            // is the default, stays the same. It is skipped when outbounds is not an array.
            if (!outs.Any(x => (string)x["tag"] == "velrelor-frag") && o["outbounds"] is JsonArray oa)
                oa.Add(new JsonObject
                {
                    ["tag"] = "velrelor-frag",
                    ["protocol"] = "freedom",
                    ["settings"] = new JsonObject { ["fragment"] = new JsonObject { ["packets"] = "tlshello", ["length"] = "100-200", ["interval"] = "10-20" } },
                });
            if (o["dns"] is JsonObject dns)
            {
                // Replaces the server list with the two DoH servers, then keeps only object
                // servers that have a non-empty domains list. Plain string servers are dropped.
                // DeepClone is needed because a node cannot belong to two parents.
                var servers = new JsonArray { "https://1.1.1.1/dns-query", "https://8.8.8.8/dns-query" };
                foreach (var s in Objs(dns["servers"]).Where(s => s["domains"] is JsonArray d && d.Count > 0))
                    servers.Add(s.DeepClone());
                dns["servers"] = servers;
                dns["queryStrategy"] = "UseIPv4";
            }
        }

        if (dpi || mode == Eco)
        {
            // Makes sure a "block" outbound exists before rules point at it; if outbounds is not
            // an array, the rules are still added.
            EnsureXrayBlock(o);
            var rules = XrayRules(o);
            var deny = new List<JsonObject>
            {
                new() { ["type"] = "field", ["network"] = "udp", ["port"] = "443", ["outboundTag"] = "block" },
            };
            if (mode == Eco)
                deny.Add(new() { ["type"] = "field", ["domain"] = new JsonArray("geosite:category-ads-all"), ["outboundTag"] = "block" });
            // Inserting at 0 in reverse keeps the deny order. Example for Eco: ads goes to 0, then
            // udp/443 goes to 0, giving [udp443, ads, …existing]. Both rules then come before the
            // user's own rules.
            for (int i = deny.Count - 1; i >= 0; i--)
                rules?.Insert(0, deny[i].DeepClone());
        }
    }

    /// <summary>
    /// Creates routing and rules when they are missing or of the wrong type, so the result is never
    /// null.
    /// </summary>
    static JsonArray XrayRules(JsonObject o)
    {
        if (o["routing"] is not JsonObject rt) { rt = new JsonObject(); o["routing"] = rt; }
        if (rt["rules"] is not JsonArray rules) { rules = new JsonArray(); rt["rules"] = rules; }
        return rules;
    }

    // config without a "block" outbound → blackhole silently vanishes (default outbound = first)
    static void EnsureXrayBlock(JsonObject o)
    {
        // Adds a blackhole tagged "block" only when no outbound already has that tag.
        if (o["outbounds"] is not JsonArray oa) return;
        if (oa.OfType<JsonObject>().Any(x => (string)x["tag"] == "block")) return;
        oa.Add(new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" });
    }

    // ================= sing-box =================
    static bool MuxCapable(JsonObject y) => (string)y["type"] is "vmess" or "vless" or "trojan" or "shadowsocks";

    static void ApplySingbox(JsonObject o, string mode, bool tun)
    {
        // In sing-box the protocol lives under "type", so MuxCapable checks that key.
        var proxies = Objs(o["outbounds"]).Where(IsProxy).ToList();
        bool dpi = mode is Secure or Fortress;

        if (mode is Game or Stream)
            foreach (var p in proxies.Where(MuxCapable))
                p["multiplex"] = new JsonObject { ["enabled"] = false };

        // Multiplex is enabled only when there is no flow, no tls.reality and the type is
        // mux-capable: h2mux with one connection carrying up to 8 streams.
        if (mode == Eco)
            foreach (var p in proxies)
                if (string.IsNullOrEmpty((string)p["flow"]) && p["tls"]?["reality"] == null && MuxCapable(p))
                    p["multiplex"] = new JsonObject { ["enabled"] = true, ["protocol"] = "h2mux", ["max_connections"] = 1, ["max_streams"] = 8 };

        if (dpi)
        {
            foreach (var p in proxies)
                if (p["tls"] is JsonObject tls)
                {
                    // Insecure is forced off. A utls object that already exists, even a disabled
                    // one, is kept. Fragment is set only for non-Reality vless, vmess and trojan.
                    tls["insecure"] = false;
                    if (tls["utls"] is not JsonObject)
                        tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = "chrome" };
                    if (tls["reality"] == null && (string)p["type"] is "vless" or "vmess" or "trojan")
                        tls["fragment"] = true;
                }
            if (o["dns"] is JsonObject dns) dns["strategy"] = "ipv4_only";
        }

        if (tun)
        {
            // Only inbounds of type tun get stack, MTU and strict_route. Secure with TUN changes
            // only the addresses.
            foreach (var inb in Objs(o["inbounds"]).Where(i => (string)i["type"] == "tun"))
            {
                if (mode == Game) { inb["stack"] = "system"; inb["mtu"] = 1400; }
                if (mode == Stream) { inb["stack"] = "mixed"; inb["mtu"] = 1500; }
                if (mode == Fortress) inb["strict_route"] = true;
                // Any address containing ':' is an IPv6 prefix and is removed; IPv4 entries stay.
                // The loop runs over a ToList copy because the array shrinks during the loop.
                if (dpi && inb["address"] is JsonArray addrs)
                    foreach (var a in addrs.ToList())
                        if (((string)a ?? "").Contains(':'))
                            addrs.Remove(a);
            }
        }

        if (dpi || mode == Eco)
        {
            if (o["route"] is not JsonObject route) { route = new JsonObject(); o["route"] = route; }
            if (route["rules"] is not JsonArray rules) { rules = new JsonArray(); route["rules"] = rules; }
            // The reject rule goes right after the last sniff, hijack-dns or resolve rule, and at
            // index 0 if there is none. Example: [sniff, hijack-dns, X] gives at=2, so the result
            // is [sniff, hijack-dns, reject, X]. Eco adds only this UDP/443 rule here, with no ads
            // rule.
            int at = 0;
            for (int i = 0; i < rules.Count; i++)
                if (rules[i] is JsonObject r && (string)r["action"] is "sniff" or "hijack-dns" or "resolve")
                    at = i + 1;
            rules.Insert(at, new JsonObject { ["network"] = "udp", ["port"] = 443, ["action"] = "reject" });
        }
    }
}
