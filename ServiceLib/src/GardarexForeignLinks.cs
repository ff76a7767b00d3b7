/*
 * Turns the entries of a Clash-style YAML `proxies` list or a sing-box JSON config into share-link
 * strings. Each importer walks its list and maps every entry onto the shared Node record with
 * FromClashProxy or FromSingboxOutbound, then hands it to ToLink, which picks a per-protocol
 * builder. A null from either step counts the entry as skipped. Stream and Vmess both go through
 * TransportQuery, so one rule decides which transports a link may carry, and every query-style
 * link is assembled by Build. The methods share no state and can be called in any order.
 */
using System.Text.Json.Nodes;
using YamlDotNet.RepresentationModel;

namespace ServiceLib;

/// <summary>
/// Converts foreign proxy configurations — a mihomo/Clash-Meta YAML
/// (`proxies:`) or a sing-box JSON (`outbounds:` / `endpoints:`) — into
/// share links the rest of the import pipeline already understands.
/// Conservative on purpose: a node without its required credentials yet a
/// recognized protocol is skipped (counted), never imported half-broken.
/// </summary>
public static class GardarexForeignLinks
{
    #region mihomo

    /// <summary>
    /// Returns the links in list order and reports through skipped how many entries produced none;
    /// skipped is always assigned, even on early return.
    /// </summary>
    public static List<string> FromClashYaml(string yaml, out int skipped)
    {
        skipped = 0;
        var links = new List<string>();
        // Cheap pre-check before parsing: text without the word "proxies" cannot hold the list, so
        // it yields an empty result with skipped left at 0.
        if (yaml.IsNullOrEmpty() || !yaml.Contains("proxies", StringComparison.Ordinal))
        {
            return links;
        }

        YamlSequenceNode? proxies;
        try
        {
            var stream = new YamlStream();
            using (var reader = new StringReader(yaml))
            {
                stream.Load(reader);
                // Only the first YAML document is read, and its root must be a mapping; any other
                // shape returns an empty list.
                if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode root)
                {
                    return links;
                }
                // A missing `proxies` key, or one that is not a sequence, leaves proxies null, and
                // the loop below then runs over an empty collection.
                proxies = Child(root, "proxies") as YamlSequenceNode;
            }
        }
        catch (Exception ex)
        {
            // Malformed YAML is logged and treated as "not this format" rather than thrown, so a
            // caller can try another parser next.
            Logging.SaveLog($"Gardarex: not a Clash config: {ex.Message}");
            return links;
        }

        foreach (var item in proxies?.Children ?? [])
        {
            // A list entry that is not a mapping becomes a null node, which ToLink rejects, so it
            // is counted as skipped instead of aborting the import.
            var node = item is YamlMappingNode map ? FromClashProxy(map) : null;
            var link = ToLink(node);
            if (link == null)
            {
                skipped++;
                continue;
            }
            links.Add(link);
        }
        return links;
    }

    public static Node? FromClashProxy(YamlMappingNode p)
    {
        // Lower-casing the type lets "VLESS" and "vless" match. The switch below only renames the
        // three Clash aliases; every other type passes through unchanged, and ToLink decides
        // whether it is supported.
        var type = Str(p, "type")?.ToLowerInvariant();
        // Method and VmessCipher are both read from `cipher`, because Clash uses that one key for
        // the shadowsocks method and the vmess cipher; ToLink reads only the field that matches
        // the type. `fingerprint` is the certificate pin, while `client-fingerprint` is the TLS
        // fingerprint.
        var node = new Node
        {
            Type = type switch
            {
                "ss" => "shadowsocks",
                "hy2" => "hysteria2",
                "socks5" => "socks",
                _ => type ?? string.Empty,
            },
            Name = Str(p, "name") ?? string.Empty,
            Server = Str(p, "server") ?? string.Empty,
            Port = Int(p, "port") ?? 0,
            Uuid = Str(p, "uuid"),
            Password = Str(p, "password"),
            Username = Str(p, "username"),
            Flow = Str(p, "flow"),
            Encryption = Str(p, "encryption"),
            AlterId = Str(p, "alterId"),
            VmessCipher = Str(p, "cipher"),
            Method = Str(p, "cipher"),
            Tls = Bool(p, "tls"),
            Insecure = Bool(p, "skip-cert-verify"),
            Sni = Str(p, "servername") ?? Str(p, "sni"),
            Alpn = Join(p, "alpn"),
            Fingerprint = Str(p, "client-fingerprint"),
            Network = Str(p, "network") ?? "tcp",
            Obfs = Str(p, "obfs"),
            ObfsPassword = Str(p, "obfs-password"),
            Ports = Str(p, "ports"),
            PinSha256 = Str(p, "fingerprint"),
            Congestion = Str(p, "congestion-controller"),
            PrivateKey = Str(p, "private-key"),
            PeerPublicKey = Str(p, "public-key"),
            PreSharedKey = Str(p, "pre-shared-key"),
            Reserved = Join(p, "reserved"),
            Mtu = Int(p, "mtu"),
        };

        // A reality public key makes Stream emit security=reality, whatever the `tls` flag says.
        if (Child(p, "reality-opts") is YamlMappingNode reality)
        {
            node.PublicKey = Str(reality, "public-key");
            node.ShortId = Str(reality, "short-id");
        }
        // The ws, grpc and xhttp cases apply only when their opts block is a mapping. Without one
        // the network is kept, and TransportQuery fills its defaults, such as path "/". Networks
        // not listed here, such as "h2", also pass through unchanged, and TransportQuery later
        // rejects them.
        switch (node.Network)
        {
            case "ws" when Child(p, "ws-opts") is YamlMappingNode ws:
                node.Path = Str(ws, "path");
                var wsHeaders = Child(ws, "headers") as YamlMappingNode;
                // YAML keys are matched case-sensitively, so both spellings of the Host header are
                // tried, capitalized first.
                node.Host = wsHeaders == null ? null : Str(wsHeaders, "Host") ?? Str(wsHeaders, "host");
                // Clash marks HTTP upgrade as a ws option, while the link grammar treats it as a
                // separate network type.
                if (Bool(ws, "v2ray-http-upgrade"))
                {
                    node.Network = "httpupgrade";
                }
                break;
            case "grpc" when Child(p, "grpc-opts") is YamlMappingNode grpc:
                node.ServiceName = Str(grpc, "grpc-service-name");
                break;
            case "xhttp" when Child(p, "xhttp-opts") is YamlMappingNode xhttp:
                node.Path = Str(xhttp, "path");
                node.Host = Str(xhttp, "host");
                node.Mode = Str(xhttp, "mode");
                break;
            // Clash's "http" network is HTTP header camouflage over TCP, so it becomes tcp with
            // headerType=http. Clash allows lists for path and Host, but a link carries one value,
            // so First keeps the first non-empty entry.
            case "http":
                node.Network = "tcp";
                node.HeaderType = "http";
                if (Child(p, "http-opts") is YamlMappingNode http)
                {
                    node.Path = First(http, "path");
                    var httpHeaders = Child(http, "headers") as YamlMappingNode;
                    node.Host = httpHeaders == null ? null : First(httpHeaders, "Host") ?? First(httpHeaders, "host");
                }
                break;
        }

        if (node.Type == "shadowsocks")
        {
            // The assignment inside the condition stores the converted plugin string. If a plugin
            // is named but cannot be converted, the whole node is rejected, because importing it
            // without its plugin would give a broken server. With no plugin key, Plugin stays
            // null.
            if (Str(p, "plugin") is { } plugin
                && (node.Plugin = ClashPlugin(plugin, Child(p, "plugin-opts") as YamlMappingNode)) == null)
            {
                return null;
            }
        }

        if (node.Type == "wireguard")
        {
            // The link carries a single peer block, so multi-peer entries
            // keep their first one.
            if (Child(p, "peers") is YamlSequenceNode { Children: { Count: > 0 } } peers
                && peers.Children[0] is YamlMappingNode peer)
            {
                // Each peer field overrides the top-level value only when present, so flat
                // single-peer entries keep the values read above.
                node.Server = Str(peer, "server") ?? node.Server;
                node.Port = Int(peer, "port") ?? node.Port;
                node.PeerPublicKey = Str(peer, "public-key") ?? node.PeerPublicKey;
                node.PreSharedKey = Str(peer, "pre-shared-key") ?? node.PreSharedKey;
                node.Reserved = Join(peer, "reserved") ?? node.Reserved;
            }
            node.LocalAddress = string.Join(",", new[]
            {
                Cidr(Str(p, "ip"), 32),
                Cidr(Str(p, "ipv6"), 128),
            }.Where(a => a != null));
        }

        return node;
    }

    /// <summary>Translates a Clash simple-plugin into a SIP003 plugin
    /// string; null = present but unconvertible.</summary>
    private static string? ClashPlugin(string plugin, YamlMappingNode? opts)
    {
        // With no plugin-opts mapping, mode and host are null, so only v2ray-plugin (whose mode
        // may be absent) can still convert.
        var mode = opts == null ? null : Str(opts, "mode");
        var host = opts == null ? null : Str(opts, "host");
        switch (plugin)
        {
            // Only HTTP obfs maps to obfs-local here; the tls mode falls to default and rejects
            // the node.
            case "obfs" when mode == "http":
                return $"obfs-local;obfs=http;obfs-host={host}";
            case "v2ray-plugin" when mode == null || mode == "websocket":
                // Example: host "a.com", path "/ws" and tls true give
                // "v2ray-plugin;mode=websocket;host=a.com;path=/ws;tls".
                var parts = new List<string> { "v2ray-plugin", "mode=websocket" };
                if (host.IsNotEmpty())
                {
                    parts.Add($"host={host}");
                }
                if (opts is not null && Str(opts, "path") is { } path)
                {
                    parts.Add($"path={path}");
                }
                if (opts is not null && Bool(opts, "tls"))
                {
                    parts.Add("tls");
                }
                return string.Join(";", parts);
            // Any other plugin, or a v2ray-plugin mode other than websocket, returns null, which
            // makes FromClashProxy drop the node.
            default:
                return null;
        }
    }

    /// <summary>
    /// Lookup goes through a scalar key node, so it matches the exact key text; a missing key gives
    /// null.
    /// </summary>
    private static YamlNode? Child(YamlMappingNode map, string key) =>
        map.Children.TryGetValue(new YamlScalarNode(key), out var v) ? v : null;

    /// <summary>
    /// Only non-empty scalars count, so an empty value, a sequence or a mapping under the key all
    /// read as absent.
    /// </summary>
    private static string? Str(YamlMappingNode map, string key) =>
        Child(map, key) is YamlScalarNode { Value.Length: > 0 } s ? s.Value : null;

    /// <summary>
    /// A missing or non-numeric value gives null; for `port` that becomes 0, which ToLink rejects.
    /// </summary>
    private static int? Int(YamlMappingNode map, string key) =>
        int.TryParse(Str(map, key), out var v) ? v : null;

    /// <summary>
    /// Accepts "true" in any case or "1"; anything else, including "yes", reads as false.
    /// </summary>
    private static bool Bool(YamlMappingNode map, string key) =>
        Str(map, key) is { } s && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1");

    /// <summary>A sequence joined with "," (or a scalar as-is) — the link
    /// form for ALPN lists and WireGuard reserved octets.</summary>
    private static string? Join(YamlMappingNode map, string key)
    {
        var child = Child(map, key);
        if (child is YamlSequenceNode seq)
        {
            // Example: alpn [h2, http/1.1] gives "h2,http/1.1". A sequence with no non-empty
            // scalars returns null rather than an empty string.
            var values = seq.Children.OfType<YamlScalarNode>().Select(s => s.Value).Where(v => v.IsNotEmpty());
            return values.Any() ? string.Join(",", values) : null;
        }
        return child is YamlScalarNode { Value.Length: > 0 } one ? one.Value : null;
    }

    /// <summary>The one member a link param can carry: only the first of a
    /// list.</summary>
    private static string? First(YamlMappingNode map, string key) =>
        Child(map, key) is YamlSequenceNode seq
            ? seq.Children.OfType<YamlScalarNode>().Select(s => s.Value).FirstOrDefault(v => v.IsNotEmpty())
            : (Child(map, key) is YamlScalarNode { Value.Length: > 0 } one ? one.Value : null);

    /// <summary>A Clash scalar address ("10.0.0.2") or one already carrying
    /// its prefix, as the link grammar's comma list expects it.</summary>
    private static string? Cidr(string? address, int bits) =>
        address.IsNullOrEmpty() ? null : (address!.Contains('/') ? address : $"{address}/{bits}");
    #endregion

    #region sing-box

    public static List<string> FromSingboxJson(string json, out int skipped)
    {
        skipped = 0;
        var links = new List<string>();
        // The root may be a bare array of outbounds, a full config, or one outbound object with a
        // `type`. For a full config, `endpoints` (where WireGuard entries live) is appended after
        // `outbounds`. Any other root yields no entries.
        var root = JsonUtils.ParseJson(json ?? string.Empty);
        IEnumerable<JsonNode?> outbounds = root switch
        {
            JsonArray a => a,
            JsonObject o when o["outbounds"] is JsonArray list => list.Concat(o["endpoints"] as JsonArray ?? new JsonArray()),
            JsonObject o when o["type"] != null => [o],
            _ => [],
        };
        foreach (var outbound in outbounds.OfType<JsonObject>())
        {
            var type = outbound["type"] is JsonValue typeValue && typeValue.TryGetValue<string>(out var typeText) ? typeText : null;
            // Routing-only outbound types carry no server, so they are passed over without being
            // counted as skipped, unlike real servers that fail to convert.
            if (type is null or "direct" or "block" or "dns" or "selector" or "urltest")
            {
                continue;
            }
            var link = ToLink(FromSingboxOutbound(outbound));
            if (link is null)
            {
                skipped++;
                continue;
            }
            links.Add(link);
        }
        return links;
    }

    /// <summary>
    /// Fields that are missing or empty stay null. Port 0 and an empty server make ToLink reject
    /// the node.
    /// </summary>
    public static Node? FromSingboxOutbound(JsonObject o)
    {
        var node = new Node
        {
            Type = JStr(o, "type") ?? string.Empty,
            Name = JStr(o, "tag") ?? string.Empty,
            Server = JStr(o, "server") ?? string.Empty,
            Port = JInt(o, "server_port") ?? 0,
            Uuid = JStr(o, "uuid"),
            Password = JStr(o, "password"),
            Username = JStr(o, "username"),
            Method = JStr(o, "method"),
            Flow = JStr(o, "flow"),
            AlterId = JStr(o, "alter_id"),
            VmessCipher = JStr(o, "security"),
            Congestion = JStr(o, "congestion_control"),
            Ports = JJoin(o, "server_ports")?.Replace(':', '-'),
            Mtu = JInt(o, "mtu"),
            PrivateKey = JStr(o, "private_key"),
            PeerPublicKey = JStr(o, "peer_public_key"),
            PreSharedKey = JStr(o, "pre_shared_key"),
            Reserved = JJoin(o, "reserved"),
            LocalAddress = JJoin(o, "local_address") ?? JJoin(o, "address"),
        };

        // TLS settings are read only when TLS is enabled, so a disabled block leaves Tls false and
        // Sni unset. The reality key is taken only when reality is enabled, and Stream then emits
        // security=reality.
        if (o["tls"] is JsonObject tls && JBool(tls, "enabled"))
        {
            node.Tls = true;
            node.Sni = JStr(tls, "server_name");
            node.Insecure = JBool(tls, "insecure");
            node.Alpn = JJoin(tls, "alpn");
            if (tls["utls"] is JsonObject utls && JBool(utls, "enabled"))
            {
                node.Fingerprint = JStr(utls, "fingerprint");
            }
            if (tls["reality"] is JsonObject reality && JBool(reality, "enabled"))
            {
                node.PublicKey = JStr(reality, "public_key");
                node.ShortId = JStr(reality, "short_id");
            }
        }
        if (o["transport"] is JsonObject transport)
        {
            // The sing-box "http" transport is HTTP/2, so it becomes "h2", which TransportQuery
            // rejects. Other names such as "quic" pass through and are rejected the same way. With
            // no transport object, Network keeps its "tcp" default.
            node.Network = JStr(transport, "type") switch
            {
                "ws" => "ws",
                "grpc" => "grpc",
                "httpupgrade" => "httpupgrade",
                "http" => "h2",
                var t => t ?? "tcp",
            };
            node.Path = JStr(transport, "path");
            node.ServiceName = JStr(transport, "service_name");
            // The host may be a string or an array (JStr returns null for an array, so JJoin
            // handles it), with a Host header as the last fallback.
            node.Host = JStr(transport, "host") ?? JJoin(transport, "host")
                ?? (transport["headers"] is JsonObject h ? JStr(h, "Host") ?? JStr(h, "host") : null);
        }
        if (o["obfs"] is JsonObject obfs)
        {
            node.Obfs = JStr(obfs, "type");
            node.ObfsPassword = JStr(obfs, "password");
        }

        if (node.Type == "shadowsocks")
        {
            if (JStr(o, "plugin") is { } plugin)
            {
                // sing-box splits name and opts; the link form joins them
                // back into one SIP003 plugin string.
                node.Plugin = plugin is "obfs-local" or "v2ray-plugin"
                    ? $"{plugin};{JStr(o, "plugin_opts")}".TrimEnd(';')
                    : null;
                if (node.Plugin is null)
                {
                    return null;
                }
            }
        }

        // Only the first peer fits in a link; sing-box names the peer's server `address`. Each
        // field falls back to the top-level value.
        if (node.Type == "wireguard" && o["peers"] is JsonArray { Count: > 0 } peers
            && peers[0] is JsonObject peer)
        {
            node.Server = JStr(peer, "address") ?? node.Server;
            node.Port = JInt(peer, "port") ?? node.Port;
            node.PeerPublicKey = JStr(peer, "public_key") ?? node.PeerPublicKey;
            node.PreSharedKey = JStr(peer, "pre_shared_key") ?? node.PreSharedKey;
            node.Reserved = JJoin(peer, "reserved") ?? node.Reserved;
        }
        return node;
    }

    private static string? JStr(JsonObject o, string key)
    {
        try
        {
            // Only JSON values are read, so arrays and objects give null. Strings come back
            // without quotes, and numbers and booleans as their JSON text. For example, 443
            // becomes "443", which JInt then parses. Any failure is reported as absent.
            return o[key] is JsonValue v ? v.ToString() is { Length: > 0 } s ? s : null : null;
        }
        catch
        {
            return null;
        }
    }

    private static int? JInt(JsonObject o, string key) => int.TryParse(JStr(o, key), out var v) ? v : null;

    /// <summary>
    /// Works for both a JSON true and the string "true", because both render as "true".
    /// </summary>
    private static bool JBool(JsonObject o, string key) =>
        JStr(o, key)?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>sing-box arrays (alpn, reserved, server_ports) joined with
    /// "," — the link form. Scalars pass through.</summary>
    private static string? JJoin(JsonObject o, string key)
    {
        var node = o[key];
        if (node is JsonArray a)
        {
            // Numbers are rendered as text, so reserved [0, 0, 0] gives "0,0,0". An array with no
            // non-empty items returns null.
            var values = a.Select(x => x?.ToString()).Where(v => v.IsNotEmpty());
            return values.Any() ? string.Join(",", values) : null;
        }
        return node is JsonValue ? JStr(o, key) : null;
    }
    #endregion

    #region link building

    /// <summary>The unified per-protocol node both importers normalize to.</summary>
    public sealed class Node
    {
        public string Type = string.Empty;
        public string Name = string.Empty;
        public string Server = string.Empty;
        /// <summary>
        /// 0 means "not set"; ToLink accepts only 1 through 65535.
        /// </summary>
        public int Port;
        public string? Uuid;
        public string? Password;
        public string? Username;
        public string? Method;
        public string? Flow;
        public string? Encryption;
        public string? AlterId;
        public string? VmessCipher;
        public string? Path;
        public string? Host;
        public string? ServiceName;
        public string? Mode;
        public string? HeaderType;
        /// <summary>
        /// Defaults to tcp, so a node built with no transport information still gets a plain TCP
        /// link.
        /// </summary>
        public string Network = "tcp";
        public bool Tls;
        public bool Insecure;
        public string? Sni;
        public string? Alpn;
        public string? Fingerprint;
        public string? PublicKey;
        public string? ShortId;
        public string? Obfs;
        public string? ObfsPassword;
        /// <summary>
        /// Port-hop range in the link's hyphen form, for example "20000-30000".
        /// </summary>
        public string? Ports;
        public string? PinSha256;
        public string? Congestion;
        public string? Plugin;
        public string? PrivateKey;
        public string? PeerPublicKey;
        public string? PreSharedKey;
        /// <summary>
        /// Comma-joined octets, exactly as the link parameter carries them.
        /// </summary>
        public string? Reserved;
        public string? LocalAddress;
        public int? Mtu;
    }

    /// <summary>Serializes a node into the share-link grammar ralraRia's own
    /// importer reads; null = the protocol or required field is missing.</summary>
    public static string? ToLink(Node? node)
    {
        // The server and port are checked before any protocol: a port of 0 or 70000 returns null,
        // and callers count that as a skip.
        if (node == null || node.Server.IsNullOrEmpty() || node.Port is <= 0 or > ushort.MaxValue)
        {
            return null;
        }
        try
        {
            // Each case's guard checks the credentials that protocol needs. A known type whose
            // guard fails, or an unknown type, reaches `_` and returns null. vless falls back to
            // encryption=none; trojan always gets TLS. Socks has no guard: without a username it
            // passes null instead of base64 credentials.
            return node.Type switch
            {
                "vless" when node.Uuid.IsNotEmpty() => Stream("vless", node.Uuid!, node,
                    alwaysTls: false, [("encryption", node.Encryption ?? "none"), ("flow", node.Flow)]),

                "trojan" when node.Password.IsNotEmpty() => Stream("trojan", node.Password!, node,
                    alwaysTls: true, [("allowInsecure", node.Insecure ? "1" : null)]),

                "vmess" when node.Uuid.IsNotEmpty() => Vmess(node),

                "shadowsocks" when node.Method.IsNotEmpty() && node.Password is not null
                    => Build("ss", $"{Esc(node.Method!)}:{Esc(node.Password)}", node,
                        ("plugin", node.Plugin)),

                "hysteria2" when node.Password.IsNotEmpty() => Build("hysteria2", Esc(node.Password!), node,
                    ("sni", node.Sni), ("alpn", node.Alpn), ("insecure", node.Insecure ? "1" : null),
                    ("obfs", node.Obfs), ("obfs-password", node.ObfsPassword),
                    ("mport", node.Ports), ("pinSHA256", node.PinSha256)),

                "tuic" when node.Uuid.IsNotEmpty() && node.Password.IsNotEmpty()
                    => Build("tuic", $"{Esc(node.Uuid!)}:{Esc(node.Password!)}", node,
                        ("sni", node.Sni), ("alpn", node.Alpn), ("congestion_control", node.Congestion),
                        ("allow_insecure", node.Insecure ? "1" : null)),

                "anytls" when node.Password.IsNotEmpty() => Build("anytls", Esc(node.Password!), node,
                    ("security", "tls"), ("sni", node.Sni), ("fp", node.Fingerprint),
                    ("alpn", node.Alpn), ("insecure", node.Insecure ? "1" : null)),

                "socks" => Build("socks", node.Username.IsNotEmpty()
                    ? Utils.Base64Encode($"{node.Username}:{node.Password}", removePadding: true) : null, node),

                "wireguard" when node.PrivateKey.IsNotEmpty() && node.PeerPublicKey.IsNotEmpty()
                    => Build("wireguard", Esc(node.PrivateKey!), node,
                        ("publickey", node.PeerPublicKey), ("presharedkey", node.PreSharedKey),
                        ("reserved", node.Reserved), ("address", node.LocalAddress),
                        ("mtu", node.Mtu?.ToString())),

                _ => null,
            };
        }
        catch (Exception ex)
        {
            // Any exception while building is logged with the node's type and name, and turned
            // into a skip, so one bad entry cannot stop the rest of the list.
            Logging.SaveLog($"Gardarex: no link for {node.Type} {node.Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The URI builder for scheme + `?query` protocols.</summary>
    private static string? Stream(string scheme, string user, Node node, bool alwaysTls, params (string Key, string? Value)[] extra)
    {
        // Unsupported transports stop here, before any query is built.
        if (!TransportQuery(node, out var transport))
        {
            return null;
        }
        // Security is chosen in this order: a reality key gives "reality"; else Tls, or trojan's
        // alwaysTls, gives "tls"; else "none". ALPN is sent only with plain TLS.
        var security = node.PublicKey.IsNotEmpty() ? "reality" : (node.Tls || alwaysTls ? "tls" : "none");
        var query = new List<(string, string?)>(extra)
        {
            ("security", security),
            ("sni", node.Sni),
            ("fp", node.Fingerprint),
            ("pbk", node.PublicKey),
            ("sid", node.ShortId),
            ("alpn", security == "tls" ? node.Alpn : null),
        };
        query.AddRange(transport);
        return Build(scheme, Esc(user), node, [.. query]);
    }

    /// <summary>network/type/serviceName/host/path/mode of every protocol's
    /// common transport block; false for transports a link can't carry.</summary>
    private static bool TransportQuery(Node node, out List<(string Key, string? Value)> query)
    {
        query = [];
        switch (node.Network)
        {
            // An empty or "raw" network is treated as tcp. headerType defaults to none, and host
            // and path are sent only with HTTP header camouflage.
            case "tcp" or "raw" or "":
                query.Add(("type", "tcp"));
                query.Add(("headerType", node.HeaderType ?? "none"));
                if (node.HeaderType == "http")
                {
                    query.Add(("host", node.Host));
                    query.Add(("path", node.Path));
                }
                return true;
            case "ws" or "httpupgrade":
                query.Add(("type", node.Network));
                query.Add(("host", node.Host));
                query.Add(("path", node.Path ?? "/"));
                return true;
            case "grpc":
                query.Add(("type", "grpc"));
                // gRPC always uses gun mode, and the service name is sent even when empty.
                query.Add(("serviceName", node.ServiceName ?? string.Empty));
                query.Add(("mode", "gun"));
                return true;
            case "xhttp":
                query.Add(("type", "xhttp"));
                query.Add(("host", node.Host));
                query.Add(("path", node.Path ?? "/"));
                query.Add(("mode", node.Mode));
                return true;
            // Any other network (h2, quic, kcp, ...) makes the caller return null, so the node is
            // skipped.
            default:
                return false;
        }
    }

    /// <summary>vmess:// is the one protocol that is not query-shaped: the
    /// link is a base64 JSON object.</summary>
    private static string? Vmess(Node node)
    {
        // The same transport rule as Stream rejects transports the link cannot carry.
        if (!TransportQuery(node, out var transport))
        {
            return null;
        }
        // vmess JSON knows only "tcp", so the tcp aliases accepted by TransportQuery are
        // normalized here.
        var network = node.Network is "" or "raw" ? "tcp" : node.Network;
        JsonObject json = new()
        {
            ["v"] = "2",
            ["ps"] = node.Name,
            ["add"] = node.Server,
            ["port"] = node.Port,
            ["id"] = node.Uuid,
            ["aid"] = int.TryParse(node.AlterId, out var aid) ? aid : 0,
            ["scy"] = node.VmessCipher ?? "auto",
            ["net"] = network,
            ["type"] = network switch
            {
                "tcp" => node.HeaderType ?? "none",
                "grpc" => "gun",
                "xhttp" => node.Mode ?? string.Empty,
                _ => "none",
            },
            ["host"] = node.Host ?? string.Empty,
            ["path"] = network switch
            {
                "grpc" => node.ServiceName ?? string.Empty,
                "ws" or "httpupgrade" or "xhttp" => node.Path ?? "/",
                _ => node.Path ?? string.Empty,
            },
            ["tls"] = node.Tls ? "tls" : string.Empty,
            ["sni"] = node.Sni ?? string.Empty,
            ["alpn"] = node.Alpn ?? string.Empty,
            ["fp"] = node.Fingerprint ?? string.Empty,
            ["insecure"] = node.Insecure ? "1" : "0",
        };
        // The JSON is base64-encoded with padding kept, unlike the socks credentials, whose
        // padding is removed.
        return "vmess://" + Utils.Base64Encode(json.ToJsonString(), removePadding: false);
    }

    /// <summary>scheme://user@host:port?k=v#fragment, with bracketed IPv6
    /// hosts.</summary>
    private static string Build(string scheme, string? userInfo, Node node, params (string Key, string? Value)[] query)
    {
        // A server containing ':' is taken to be an IPv6 literal and wrapped in brackets, so
        // "2001:db8::1" becomes "[2001:db8::1]". An already bracketed host is left as is.
        var host = node.Server.Contains(':') && !node.Server.StartsWith('[') ? $"[{node.Server}]" : node.Server;
        var sb = new System.Text.StringBuilder($"{scheme}://");
        if (userInfo.IsNotEmpty())
        {
            sb.Append(userInfo).Append('@');
        }
        sb.Append(host).Append(':').Append(node.Port);
        // Empty values are dropped, and every value is percent-escaped, so alpn "h2,http/1.1" is
        // written as "h2%2Chttp%2F1.1".
        var pairs = query.Where(q => q.Value.IsNotEmpty()).Select(q => $"{q.Key}={Esc(q.Value!)}").ToList();
        if (pairs.Count > 0)
        {
            sb.Append('?').Append(string.Join("&", pairs));
        }
        if (node.Name.IsNotEmpty())
        {
            // The name becomes the escaped fragment, so "My Node" is written as "#My%20Node". A
            // node with no name gets no fragment.
            sb.Append('#').Append(Esc(node.Name));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Percent-encodes every character outside the RFC 3986 unreserved set, so user info, values
    /// and names cannot break the link's delimiters.
    /// </summary>
    private static string Esc(string value) => Uri.EscapeDataString(value);
    #endregion
}
