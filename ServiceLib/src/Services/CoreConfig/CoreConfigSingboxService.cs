/*
 * Builds sing-box client JSON from a CoreConfigContext. Both public entry points go through
 * Generate, which creates the log settings and one mixed inbound, then has GenOutbounds build an
 * outbound for each proxy item through GenOutbound and GenTlsAndTransport, chain or group those
 * outbounds, and route unmatched traffic to the proxy tag. Only the full client config then adds
 * route rules from GenRouting, DNS, the optional clash API and the Gardarex merge. Generate
 * returns a null config on failure, so callers must check it before using it.
 */
namespace ServiceLib.Services.CoreConfig;

/// <summary>
/// Writes sing-box configs.
/// </summary>
public partial class CoreConfigSingboxService(CoreConfigContext context)
{
    private readonly CoreConfigContext _context = context;
    /// <summary>
    /// Read from the context on each access rather than copied.
    /// </summary>
    private Config _config => _context.AppConfig;

    /// <summary>
    /// A mixed inbound on the local port, the proxy outbound(s) from the node (each handed to
    /// the RenveTra hook), direct, route rules from the active routing item, DNS, and the clash
    /// API on the statistics port when statistics are on.
    /// </summary>
    public RetResult GenerateClientConfigContent()
    {
        // The first configured inbound supplies the listen settings; with none, a default InItem
        // is used.
        var inItem = _config.Inbound.FirstOrDefault() ?? new InItem();
        // The first source that applies wins: LocalSocksPort from the caller, then the node's
        // PreSocksPort when positive, then the inbound's LocalPort. For example, with no
        // LocalSocksPort, PreSocksPort 0 and LocalPort 10808, the port is 10808.
        var port = _context.LocalSocksPort ?? (_context.Node.PreSocksPort is > 0 ? _context.Node.PreSocksPort.Value : inItem.LocalPort);
        // Listens on all interfaces only when LAN connections are allowed, and requires a login
        // only when a user name is set.
        var ret = Generate(port, inItem.AllowLANConn ? "0.0.0.0" : Global.Loopback, inItem.User.IsNotEmpty() ? [new User4Sbox { username = inItem.User, password = inItem.Pass }] : null,
            inItem.SniffingEnabled, out var config);
        if (config is null)
        {
            return ret;
        }
        // Runs after Generate, so any sniff action Generate added stays ahead of these rules.
        GenRouting(config);
        var remote = _context.SimpleDnsItem.RemoteDNS.String2List()?.FirstOrDefault() ?? "https://dns.google/dns-query";
        var uri = Utils.TryUri(remote);
        config.dns = new Dns4Sbox
        {
            servers =
            [
                new Server4Sbox { tag = "remote", type = uri?.Scheme is "https" or "tls" or "quic" ? uri.Scheme : "udp", server = uri?.Host.NullIfEmpty() ?? remote, detour = Global.ProxyTag },
                new Server4Sbox { tag = "local", type = "local" },
            ],
            final = "remote",
        };
        // The remote server detours through the proxy, so server names are resolved with the local
        // server instead.
        config.route.default_domain_resolver = "local";
        // The clash API is added only to a normal run, not when the caller set LocalSocksPort. Its
        // port is the inbound's LocalPort plus the api value of EInboundProtocol.
        if (_config.GuiItem.EnableStatistics && _context.LocalSocksPort is null)
        {
            config.experimental = new Experimental4Sbox { clash_api = new ClashApi4Sbox { external_controller = $"{Global.Loopback}:{inItem.LocalPort + (int)EInboundProtocol.api}" } };
        }
        // The Gardarex merged text is used when there is one; null from it means the plain
        // serialized config.
        ret.Data = GardarexMerged(config) ?? JsonUtils.Serialize(config);
        return ret;
    }

    /// <summary>
    /// One socks inbound on the port, sending everything to the node.
    /// </summary>
    public RetResult GenerateClientSpeedtestConfig(int port)
    {
        // A speed test listens on loopback with no users and no sniffing, and gets no rules, DNS,
        // clash API or merge, so route.final sends all traffic to the node.
        var ret = Generate(port, Global.Loopback, null, false, out var config);
        if (config is not null)
        {
            ret.Data = JsonUtils.Serialize(config);
        }
        return ret;
    }

    private RetResult Generate(int port, string listen, List<User4Sbox>? users, bool sniff, out SingboxConfig? config)
    {
        var ret = new RetResult();
        // Core log level names are mapped to sing-box names through LogLevel.
        config = new SingboxConfig { log = { level = LogLevel(_config.CoreBasicItem.Loglevel) } };
        config.inbounds.Add(new Inbound4Sbox { type = "mixed", listen = listen, listen_port = port, users = users });
        if (sniff)
        {
            config.route.rules.Add(new Rule4Sbox { action = "sniff" });
        }
        // On failure config becomes null and ret keeps Success false with the message.
        if (!GenOutbounds(config, out var msg))
        {
            ret.Msg = msg;
            config = null;
            return ret;
        }
        config.route.final = Global.ProxyTag;
        ret.Success = true;
        return ret;
    }

    /// <summary>
    /// "warning", null and empty map to warn, and "none" maps to panic; any other value, e.g.
    /// "debug", passes unchanged.
    /// </summary>
    private static string LogLevel(string? level) => level switch
    {
        "warning" or null or "" => "warn",
        "none" => "panic",
        _ => level,
    };

    private bool GenOutbounds(SingboxConfig config, out string msg)
    {
        msg = string.Empty;
        var node = _context.Node;
        var items = _context.ProxyItems();
        var built = new List<(ProfileItem Item, Outbound4Sbox Outbound)>();
        for (var i = 0; i < items.Count; i++)
        {
            // A chain's last item gets the plain proxy tag and earlier items get numbered tags.
            // For three items that gives ProxyTag-1, ProxyTag-2, ProxyTag. Every member of a Group
            // or PolicyGroup is numbered, and the plain tag goes to the selector added below.
            var tag = !node.ConfigType.IsGroupType() || node.ConfigType == EConfigType.ProxyChain && i == items.Count - 1
                ? Global.ProxyTag
                : $"{Global.ProxyTag}-{i + 1}";
            var outbound = GenOutbound(items[i], tag);
            // A single unsupported item fails the whole config, and the message names the core and
            // that item's type.
            if (outbound is null)
            {
                msg = string.Format(ResUI.MsgCoreNotSupportProtocol, _context.RunCoreType, items[i].ConfigType);
                return false;
            }
            // Each chain item after the first dials through the outbound before it, so traffic
            // reaches the first item's server first.
            if (node.ConfigType == EConfigType.ProxyChain && i > 0)
            {
                outbound.detour = built[i - 1].Outbound.tag;
            }
            built.Add((items[i], outbound));
            config.outbounds.Add(outbound);
        }
        // An empty item list gives no outbound to route to.
        if (built.Count == 0)
        {
            msg = ResUI.CheckServerSettings;
            return false;
        }
        // Only these two types get a selector, or a urltest that probes SpeedPingTestUrl. It is
        // inserted first, tagged ProxyTag, and lists every member.
        if (node.ConfigType is EConfigType.Group or EConfigType.PolicyGroup)
        {
            var leastPing = node.GetProtocolExtra().MultipleLoad is EMultipleLoad.LeastPing;
            config.outbounds.Insert(0, new Outbound4Sbox
            {
                type = leastPing ? "urltest" : "selector",
                tag = Global.ProxyTag,
                outbounds = built.Select(t => t.Outbound.tag).ToList(),
                url = leastPing ? _config.SpeedTestItem.SpeedPingTestUrl : null,
            });
        }
        // The direct outbound is added after the proxies for rules that target the direct tag.
        config.outbounds.Add(new Outbound4Sbox { type = "direct", tag = Global.DirectTag });
        // The hook may append outbounds of its own (a TLS shim the proxy dials through), so it
        // walks the list built here, not config.outbounds.
        if (RenveTraHookRegistry.AugmentSingboxConfig is { } hook)
        {
            // The snapshot means outbounds the hook adds are not passed back into it; the hook
            // gets each profile, its outbound and the whole config.
            foreach (var (item, outbound) in built.ToList())
            {
                hook(item, outbound, config);
            }
        }
        return true;
    }

    /// <summary>
    /// The outbound of one node; null for a type sing-box cannot carry.
    /// </summary>
    private Outbound4Sbox? GenOutbound(ProfileItem item, string tag)
    {
        var extra = item.GetProtocolExtra();
        var outbound = new Outbound4Sbox { tag = tag, server = item.Address, server_port = item.Port };
        switch (item.ConfigType)
        {
            // AlterId defaults to 0 and an empty security to auto.
            case EConfigType.VMess:
                (outbound.type, outbound.uuid, outbound.alter_id, outbound.security) = ("vmess", item.Password, extra.AlterId ?? 0, extra.VmessSecurity.NullIfEmpty() ?? "auto");
                break;

            case EConfigType.VLESS:
                (outbound.type, outbound.uuid, outbound.flow) = ("vless", item.Password, extra.Flow.NullIfEmpty());
                break;

            case EConfigType.Trojan:
            case EConfigType.Anytls:
                (outbound.type, outbound.password) = (item.ConfigType == EConfigType.Trojan ? "trojan" : "anytls", item.Password);
                break;

            case EConfigType.Shadowsocks:
                (outbound.type, outbound.method, outbound.password) = ("shadowsocks", extra.SsMethod, item.Password);
                break;

            case EConfigType.SOCKS:
            case EConfigType.HTTP:
            case EConfigType.Naive:
                // Only SOCKS sets a version (5); empty credentials below become null so they are
                // left out.
                outbound.type = item.ConfigType switch { EConfigType.SOCKS => "socks", EConfigType.HTTP => "http", _ => "naive" };
                (outbound.username, outbound.password) = (item.Username.NullIfEmpty(), item.Password.NullIfEmpty());
                outbound.version = item.ConfigType == EConfigType.SOCKS ? 5 : null;
                break;

            case EConfigType.Hysteria2:
                (outbound.type, outbound.password, outbound.up_mbps, outbound.down_mbps) = ("hysteria2", item.Password, extra.UpMbps, extra.DownMbps);
                outbound.obfs = extra.SalamanderPass.IsNotEmpty() ? new Obfs4Sbox { type = "salamander", password = extra.SalamanderPass } : null;
                // Port ranges use a colon in sing-box, so "20000-30000" becomes "20000:30000".
                outbound.server_ports = extra.Ports.String2List()?.Select(t => t.Replace('-', ':')).ToList();
                break;

            case EConfigType.TUIC:
                (outbound.type, outbound.uuid, outbound.password) = ("tuic", item.Username, item.Password);
                outbound.congestion_control = extra.CongestionControl.NullIfEmpty() ?? "cubic";
                break;

            case EConfigType.WireGuard:
                (outbound.type, outbound.private_key, outbound.peer_public_key, outbound.pre_shared_key) = ("wireguard", item.Password, extra.WgPublicKey, extra.WgPresharedKey.NullIfEmpty());
                outbound.local_address = extra.WgInterfaceAddress.String2List() ?? ["172.16.0.2/32"];
                outbound.reserved = extra.WgReserved.String2List()?.Select(int.Parse).ToList();
                outbound.mtu = extra.WgMtu;
                // WireGuard returns here and so skips TLS, transport and mux.
                return outbound;

            default:
                // The null makes GenOutbounds report the type as unsupported.
                return null;
        }
        GenTlsAndTransport(item, outbound);
        return outbound;
    }

    private void GenTlsAndTransport(ProfileItem item, Outbound4Sbox outbound)
    {
        var transport = item.GetTransportExtra();
        // A non-null Host or Path from TransportExtra wins; an empty profile field counts as
        // absent.
        var host = transport.Host ?? item.RequestHost.NullIfEmpty();
        var path = transport.Path ?? item.Path.NullIfEmpty();
        // These protocols always get TLS, whatever StreamSecurity says.
        var tlsAlways = item.ConfigType is EConfigType.Hysteria2 or EConfigType.TUIC or EConfigType.Anytls or EConfigType.Naive;
        if (tlsAlways || item.StreamSecurity is Global.StreamSecurity or Global.StreamSecurityReality)
        {
            // The profile's fingerprint comes first, then the default; with neither, no utls block
            // is written.
            var fingerprint = item.Fingerprint.NullIfEmpty() ?? _config.CoreBasicItem.DefFingerprint.NullIfEmpty();
            // The server name is the first source that gives one: Sni, then the first entry of a
            // comma-separated host, then the address unless it is an IP. For example, with no Sni
            // and host "a.com,b.com" the name is a.com. Insecure falls back to the default when
            // the profile leaves it empty, and reality is filled only for reality security.
            outbound.tls = new Tls4Sbox
            {
                enabled = true,
                server_name = item.Sni.NullIfEmpty() ?? host?.Split(',')[0] ?? (Utils.IsIpAddress(item.Address) ? null : item.Address),
                insecure = item.AllowInsecure.IsNullOrEmpty() ? _config.CoreBasicItem.DefAllowInsecure : item.GetAllowInsecure(),
                alpn = item.GetAlpn(),
                utls = fingerprint is null ? null : new Utls4Sbox { enabled = true, fingerprint = fingerprint },
                reality = item.StreamSecurity == Global.StreamSecurityReality ? new Reality4Sbox { enabled = true, public_key = item.PublicKey, short_id = item.ShortId } : null,
            };
        }
        // For ws the host goes into a Host header, httpupgrade gets a host field, and grpc takes
        // GrpcServiceName or else the path; any other network gets no transport.
        outbound.transport = item.GetNetwork() switch
        {
            nameof(ETransport.ws) => new Transport4Sbox { type = "ws", path = path, headers = host is null ? null : new() { ["Host"] = host } },
            nameof(ETransport.httpupgrade) => new Transport4Sbox { type = "httpupgrade", path = path, host = host },
            nameof(ETransport.grpc) => new Transport4Sbox { type = "grpc", service_name = transport.GrpcServiceName ?? path },
            _ => null,
        };
        // The profile's mux setting overrides the global one. It applies only to these four types,
        // and only with no flow, so a VLESS profile with a flow gets no multiplex.
        if ((item.MuxEnabled ?? _config.CoreBasicItem.MuxEnabled) && item.ConfigType is EConfigType.VMess or EConfigType.VLESS or EConfigType.Trojan or EConfigType.Shadowsocks
            && item.GetProtocolExtra().Flow.IsNullOrEmpty())
        {
            outbound.multiplex = new Multiplex4Sbox { enabled = true, protocol = "h2mux", max_connections = 8 };
        }
    }

    /// <summary>
    /// The active routing item's rules as sing-box route rules; block becomes a reject action.
    /// geosite:/geoip: entries need rule sets this builder does not write, so they are left out
    /// (geoip:private becomes ip_is_private), and a rule left with nothing to match is dropped.
    /// </summary>
    private void GenRouting(SingboxConfig config)
    {
        // A null or missing RuleSet becomes an empty list before the Gardarex rules are joined in.
        var rules = JsonUtils.Deserialize<List<RulesItem>>(_context.RoutingItem?.RuleSet) ?? [];
        rules = GardarexRules(rules);
        foreach (var rule in rules.Where(t => t.Enabled && t.RuleType != ERuleType.DNS))
        {
            // A block target becomes a reject action with no outbound. A network list such as
            // "tcp,udp" is dropped so the rule has no network condition.
            var r = new Rule4Sbox
            {
                action = rule.OutboundTag == Global.BlockTag ? "reject" : "route",
                outbound = rule.OutboundTag == Global.BlockTag ? null : rule.OutboundTag,
                inbound = rule.InboundTag is { Count: > 0 } ? rule.InboundTag : null,
                network = rule.Network.NullIfEmpty()?.Contains(',') == true ? null : rule.Network.NullIfEmpty(),
                protocol = rule.Protocol is { Count: > 0 } ? rule.Protocol : null,
                process_name = rule.Process is { Count: > 0 } ? rule.Process : null,
            };
            // "443,1000-2000" gives port [443] and port_range ["1000:2000"]; entries that are
            // neither are ignored.
            foreach (var port in rule.Port.String2List() ?? [])
            {
                if (int.TryParse(port, out var p))
                {
                    (r.port ??= []).Add(p);
                }
                else if (port.Contains('-'))
                {
                    (r.port_range ??= []).Add(port.Replace('-', ':'));
                }
            }
            // Recorded before geo entries are filtered out, so the check below can tell a rule
            // that lost all its matchers.
            var had = rule.Domain is { Count: > 0 } || rule.Ip is { Count: > 0 };
            foreach (var domain in rule.Domain ?? [])
            {
                // Splits at the first colon only, so "regexp:^a:b$" keeps "^a:b$". An entry with
                // no colon is treated as a suffix, and an unknown prefix such as geosite: is
                // dropped.
                var (kind, value) = domain.Split(':', 2) is { Length: 2 } d ? (d[0], d[1]) : ("", domain);
                _ = kind switch
                {
                    "full" => Add(r.domain ??= [], value),
                    "domain" => Add(r.domain_suffix ??= [], value),
                    "keyword" => Add(r.domain_keyword ??= [], value),
                    "regexp" => Add(r.domain_regex ??= [], value),
                    "" => Add(r.domain_suffix ??= [], value),
                    _ => false,
                };
            }
            foreach (var ip in rule.Ip ?? [])
            {
                // geoip:private becomes the ip_is_private flag, any other geoip: entry is dropped,
                // and plain addresses or CIDRs go to ip_cidr.
                if (ip.Equals("geoip:private", StringComparison.OrdinalIgnoreCase))
                {
                    r.ip_is_private = true;
                }
                else if (!ip.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase))
                {
                    (r.ip_cidr ??= []).Add(ip);
                }
            }
            // Non-null when any domain or IP matcher survived; ip_is_private counts through an
            // empty list.
            var matches = r.domain ?? r.domain_suffix ?? r.domain_keyword ?? r.domain_regex ?? r.ip_cidr ?? (r.ip_is_private == true ? [] : null);
            // Skips a rule whose domain and IP entries were all dropped, since writing it without
            // them would widen it to other traffic. Also skips a rule with no condition at all,
            // which would match everything.
            if (had && matches is null || !had && r.port is null && r.port_range is null && r.inbound is null && r.protocol is null && r.process_name is null && r.network is null)
            {
                continue;
            }
            config.route.rules.Add(r);
        }
    }

    /// <summary>
    /// Returns true so it can be used as an arm of the switch expression above.
    /// </summary>
    private static bool Add(List<string> list, string value)
    {
        list.Add(value);
        return true;
    }
}
