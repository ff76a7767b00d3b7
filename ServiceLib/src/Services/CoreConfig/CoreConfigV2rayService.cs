/*
 * Builds Xray JSON configs from the CoreConfigContext. The client config adds the local socks
 * inbound, then the outbounds, the optional statistics API, the routing rules and DNS, in that
 * order. The finished object then goes through GardarexMerged, or is serialized as is when that
 * returns null. The speed-test config has one inbound, the same outbounds and the group catch-all.
 * IsBalanced runs through all of it: for group nodes, members get numbered tags and a balancer
 * tagged ProxyTag, and rules aimed at ProxyTag are pointed at that balancer.
 */
namespace ServiceLib.Services.CoreConfig;

/// <summary>
/// Writes Xray/v2ray configs: the client config and the speed-test config.
/// </summary>
public partial class CoreConfigV2rayService(CoreConfigContext context)
{
    private readonly CoreConfigContext _context = context;
    private Config _config => _context.AppConfig;

    /// <summary>
    /// The local socks inbound(s) from Config.Inbound, the API inbound when statistics are on,
    /// the proxy outbound(s) from the node, direct and block, routing from the active routing
    /// item and DNS. A pre-socks core listens on its own port; a node with a pre-socks port
    /// makes its core listen there.
    /// </summary>
    public RetResult GenerateClientConfigContent()
    {
        var ret = new RetResult();
        // An empty log level in the settings falls back to "warning".
        var config = new V2rayConfig { log = { loglevel = _config.CoreBasicItem.Loglevel.NullIfEmpty() ?? "warning" } };
        // With no inbound configured, a default InItem supplies the port, LAN and sniffing values.
        var inItem = _config.Inbound.FirstOrDefault() ?? new InItem();
        // Port precedence: the context's LocalSocksPort, then the node's PreSocksPort if it is
        // above zero, else the inbound's LocalPort. For example, with no LocalSocksPort and a
        // PreSocksPort of 0, the inbound's LocalPort is used.
        var port = _context.LocalSocksPort ?? (_context.Node.PreSocksPort is > 0 ? _context.Node.PreSocksPort.Value : inItem.LocalPort);
        // Listens on every interface only when LAN connections are allowed. Password auth and an
        // account are set only when a user name is given.
        config.inbounds.Add(new Inbounds4Ray
        {
            port = port,
            listen = inItem.AllowLANConn ? "0.0.0.0" : Global.Loopback,
            sniffing = inItem.SniffingEnabled ? new Sniffing4Ray { enabled = true, destOverride = ["http", "tls"], routeOnly = inItem.RouteOnly } : null,
            settings = new Inboundsettings4Ray
            {
                auth = inItem.User.IsNotEmpty() ? "password" : "noauth",
                udp = inItem.UdpEnabled,
                accounts = inItem.User.IsNotEmpty() ? [new AccountsItem4Ray { user = inItem.User, pass = inItem.Pass }] : null,
            },
        });
        // Outbounds come first; on failure the result is returned with only the message set and no
        // Data.
        if (!GenOutbounds(config, out var msg))
        {
            ret.Msg = msg;
            return ret;
        }
        // Statistics and the API inbound are skipped when the context supplies its own
        // LocalSocksPort.
        if (_config.GuiItem.EnableStatistics && _context.LocalSocksPort is null)
        {
            config.stats = new Stats4Ray();
            config.api = new API4Ray();
            config.policy = new Policy4Ray { system = new SystemPolicy4Ray { statsOutboundUplink = true, statsOutboundDownlink = true } };
            // The API port is the inbound's LocalPort offset by the numeric value of
            // EInboundProtocol.api.
            config.inbounds.Add(new Inbounds4Ray
            {
                tag = Global.InboundApi,
                port = inItem.LocalPort + (int)EInboundProtocol.api,
                protocol = "dokodemo-door",
                settings = new Inboundsettings4Ray { address = Global.Loopback },
            });
            // Added before GenRouting, so this rule comes ahead of every user rule and API traffic
            // is never caught by them.
            config.routing.rules.Add(new RulesItem4Ray { inboundTag = [Global.InboundApi], outboundTag = Global.InboundApi });
        }
        GenRouting(config);
        GenDns(config);
        // GardarexMerged returns null when the node has no partner traffic and no learned
        // transport; plain serialization is used then.
        ret.Data = GardarexMerged(config) ?? JsonUtils.Serialize(config);
        ret.Success = true;
        return ret;
    }

    /// <summary>
    /// One socks inbound on the port, sending everything to the node.
    /// </summary>
    public RetResult GenerateClientSpeedtestConfig(int port)
    {
        var ret = new RetResult();
        var config = new V2rayConfig();
        config.inbounds.Add(new Inbounds4Ray { port = port, settings = new Inboundsettings4Ray { auth = "noauth", udp = true } });
        if (!GenOutbounds(config, out var msg))
        {
            ret.Msg = msg;
            return ret;
        }
        // Without this, unmatched group traffic in the speed test would go to the first member
        // rather than the balancer.
        AddGroupCatchAll(config);
        ret.Data = JsonUtils.Serialize(config);
        ret.Success = true;
        return ret;
    }

    #region Outbounds

    /// <summary>
    /// Both group kinds are treated the same: numbered members behind one balancer.
    /// </summary>
    private bool IsBalanced => _context.Node.ConfigType is EConfigType.Group or EConfigType.PolicyGroup;

    /// <summary>
    /// The proxy outbound (or a group's members), then direct and block.
    /// </summary>
    private bool GenOutbounds(V2rayConfig config, out string msg)
    {
        msg = string.Empty;
        var node = _context.Node;
        var items = _context.ProxyItems();
        for (var i = 0; i < items.Count; i++)
        {
            // && binds tighter than ||. A lone non-group node gets ProxyTag. A group of three gets
            // ProxyTag-1 to ProxyTag-3. A chain of three gets ProxyTag-1, ProxyTag-2 and ProxyTag,
            // so rules aimed at ProxyTag reach the last hop.
            var tag = items.Count == 1 && !IsBalanced || node.ConfigType == EConfigType.ProxyChain && i == items.Count - 1
                ? Global.ProxyTag
                : $"{Global.ProxyTag}-{i + 1}";
            var outbound = GenOutbound(items[i], tag);
            if (outbound is null)
            {
                // The first item this core cannot carry aborts the whole config.
                msg = string.Format(ResUI.MsgCoreNotSupportProtocol, _context.RunCoreType, items[i].ConfigType);
                return false;
            }
            if (node.ConfigType == EConfigType.ProxyChain && i > 0)
            {
                // Each hop after the first dials through the previous one. Index i-1 is valid
                // because, so far, config.outbounds holds only the outbounds this loop added;
                // direct and block are appended after it.
                outbound.proxySettings = new ProxySettings4Ray { tag = config.outbounds[i - 1].tag };
            }
            config.outbounds.Add(outbound);
        }
        // Reached when the context yields no proxy items at all.
        if (config.outbounds.Count == 0)
        {
            msg = ResUI.CheckServerSettings;
            return false;
        }
        if (IsBalanced)
        {
            // Any other load mode, including an unset one, maps to "random".
            var strategy = node.GetProtocolExtra().MultipleLoad switch
            {
                EMultipleLoad.LeastPing => "leastPing",
                EMultipleLoad.LeastLoad => "leastLoad",
                EMultipleLoad.RoundRobin => "roundRobin",
                _ => "random",
            };
            // The selector prefix "ProxyTag-" matches the numbered member tags. The balancer
            // shares ProxyTag so that rules written with balancerTag ProxyTag resolve to it.
            config.routing.balancers = [new BalancersItem4Ray { tag = Global.ProxyTag, selector = [$"{Global.ProxyTag}-"], strategy = new BalancersStrategy4Ray { type = strategy } }];
            // leastPing needs an observatory and leastLoad needs a burst observatory, both probing
            // the speed-test URL every 3 minutes. random and roundRobin need neither.
            if (strategy == "leastPing")
            {
                config.observatory = new Observatory4Ray { subjectSelector = [$"{Global.ProxyTag}-"], probeUrl = _config.SpeedTestItem.SpeedPingTestUrl, probeInterval = "3m", enableConcurrency = true };
            }
            else if (strategy == "leastLoad")
            {
                config.burstObservatory = new BurstObservatory4Ray
                {
                    subjectSelector = [$"{Global.ProxyTag}-"],
                    pingConfig = new BurstObservatoryPingConfig4Ray { destination = _config.SpeedTestItem.SpeedPingTestUrl, interval = "3m", timeout = "10s", sampling = 2 },
                };
            }
        }
        // Direct and block come after the proxies, so a single proxy stays the first outbound.
        config.outbounds.Add(new Outbounds4Ray { tag = Global.DirectTag, protocol = "freedom" });
        config.outbounds.Add(new Outbounds4Ray { tag = Global.BlockTag, protocol = "blackhole" });
        return true;
    }

    /// <summary>
    /// The outbound of one node; null for a type this core cannot carry.
    /// </summary>
    private Outbounds4Ray? GenOutbound(ProfileItem item, string tag)
    {
        var extra = item.GetProtocolExtra();
        var outbound = new Outbounds4Ray { tag = tag, settings = new Outboundsettings4Ray() };
        var settings = outbound.settings;
        // Built for every type but used only by SOCKS and HTTP.
        List<SocksUsersItem4Ray>? users = item.Username.IsNotEmpty() ? [new SocksUsersItem4Ray { user = item.Username, pass = item.Password }] : null;
        switch (item.ConfigType)
        {
            case EConfigType.VMess:
                outbound.protocol = "vmess";
                // alterId defaults to 0 and security to "auto" when unset.
                settings.vnext = [new VnextItem4Ray { address = item.Address, port = item.Port, users = [new UsersItem4Ray { id = item.Password, alterId = extra.AlterId ?? 0, security = extra.VmessSecurity.NullIfEmpty() ?? "auto" }] }];
                break;

            case EConfigType.VLESS:
                outbound.protocol = "vless";
                // Encryption defaults to "none"; an empty flow is omitted.
                settings.vnext = [new VnextItem4Ray { address = item.Address, port = item.Port, users = [new UsersItem4Ray { id = item.Password, encryption = extra.VlessEncryption.NullIfEmpty() ?? "none", flow = extra.Flow.NullIfEmpty() }] }];
                break;

            case EConfigType.Trojan:
                outbound.protocol = "trojan";
                settings.servers = [new ServersItem4Ray { address = item.Address, port = item.Port, password = item.Password, flow = extra.Flow.NullIfEmpty() }];
                break;

            case EConfigType.Shadowsocks:
                outbound.protocol = "shadowsocks";
                settings.servers = [new ServersItem4Ray { address = item.Address, port = item.Port, method = extra.SsMethod, password = item.Password, uot = extra.Uot }];
                break;

            case EConfigType.SOCKS:
            case EConfigType.HTTP:
                outbound.protocol = item.ConfigType == EConfigType.SOCKS ? "socks" : "http";
                settings.servers = [new ServersItem4Ray { address = item.Address, port = item.Port, users = users }];
                break;

            case EConfigType.WireGuard:
                outbound.protocol = "wireguard";
                settings.secretKey = item.Password;
                settings.address = extra.WgInterfaceAddress.String2List() ?? ["172.16.0.2/32"];
                settings.peers = [new WireguardPeer4Ray { publicKey = extra.WgPublicKey ?? string.Empty, preSharedKey = extra.WgPresharedKey.NullIfEmpty(), endpoint = $"{Host(item.Address)}:{item.Port}" }];
                settings.mtu = extra.WgMtu;
                settings.reserved = extra.WgReserved.String2List()?.Select(int.Parse).ToList();
                // WireGuard returns early, so it gets no stream settings and no mux.
                return outbound;

            case EConfigType.Hysteria2:
                // Hysteria2 uses protocol "hysteria" with version 2, and puts address and port
                // directly on settings rather than in a server list.
                outbound.protocol = "hysteria";
                settings.version = 2;
                settings.address = item.Address;
                settings.port = item.Port;
                break;

            default:
                return null;
        }
        outbound.streamSettings = GenStreamSettings(item);
        // The node's own mux flag overrides the global one. Mux is never set for Hysteria2 or when
        // a flow is present.
        if ((item.MuxEnabled ?? _config.CoreBasicItem.MuxEnabled) && item.ConfigType is not EConfigType.Hysteria2 && extra.Flow.IsNullOrEmpty())
        {
            outbound.mux = new Mux4Ray { enabled = true, concurrency = 8 };
        }
        return outbound;
    }

    /// <summary>
    /// Any colon is taken as an IPv6 literal and bracketed for the endpoint, e.g. 2001:db8::1
    /// becomes [2001:db8::1].
    /// </summary>
    private static string Host(string address) => address.Contains(':') ? $"[{address}]" : address;

    private StreamSettings4Ray GenStreamSettings(ProfileItem item)
    {
        var network = item.ConfigType == EConfigType.Hysteria2 ? "hysteria" : item.GetNetwork();
        var transport = item.GetTransportExtra();
        // Transport-extra values win; empty node fields become null so the fallbacks below apply.
        var host = transport.Host ?? item.RequestHost.NullIfEmpty();
        var path = transport.Path ?? item.Path.NullIfEmpty();
        // Xray names the raw transport "tcp".
        var stream = new StreamSettings4Ray { network = network == nameof(ETransport.raw) ? "tcp" : network };
        switch (network)
        {
            // Only the HTTP header type gets rawSettings, with path defaulting to "/" and the Host
            // header to the node address; plain raw gets none.
            case nameof(ETransport.raw) when transport.RawHeaderType == "http":
                stream.rawSettings = new RawSettings4Ray
                {
                    header = new JsonObject
                    {
                        ["type"] = "http",
                        ["request"] = new JsonObject { ["path"] = new JsonArray(path ?? "/"), ["headers"] = new JsonObject { ["Host"] = new JsonArray(host ?? item.Address) } },
                    },
                };
                break;

            case nameof(ETransport.ws):
                stream.wsSettings = new WsSettings4Ray { path = path, host = host };
                break;

            case nameof(ETransport.httpupgrade):
                stream.httpupgradeSettings = new HttpupgradeSettings4Ray { path = path, host = host };
                break;

            case nameof(ETransport.xhttp):
                // Extra JSON that does not parse to an object is dropped as null.
                stream.xhttpSettings = new XhttpSettings4Ray { path = path, host = host, mode = transport.XhttpMode, extra = JsonUtils.ParseJson(transport.XhttpExtra) as JsonObject };
                break;

            case nameof(ETransport.grpc):
                // The gRPC service name falls back to the path.
                stream.grpcSettings = new GrpcSettings4Ray { serviceName = transport.GrpcServiceName ?? path, authority = transport.GrpcAuthority };
                break;

            case nameof(ETransport.kcp):
                // The KCP header type reuses RawHeaderType, defaulting to "none".
                stream.kcpSettings = new KcpSettings4Ray { seed = transport.KcpSeed, header = new JsonObject { ["type"] = transport.RawHeaderType ?? "none" } };
                break;

            case "hysteria":
                stream.hysteriaSettings = new HysteriaSettings4Ray { auth = item.Password };
                break;
        }
        // SNI falls back to the first host in a comma list, then to the address unless it is an
        // IP. For example, with no SNI and host "a.com,b.com", serverName is "a.com".
        var tls = new TlsSettings4Ray
        {
            serverName = item.Sni.NullIfEmpty() ?? host?.Split(',')[0] ?? (Utils.IsIpAddress(item.Address) ? null : item.Address),
            fingerprint = item.Fingerprint.NullIfEmpty() ?? _config.CoreBasicItem.DefFingerprint.NullIfEmpty(),
        };
        // Hysteria2 always uses TLS, whatever StreamSecurity says.
        if (item.StreamSecurity == Global.StreamSecurity || item.ConfigType == EConfigType.Hysteria2)
        {
            stream.security = Global.StreamSecurity;
            // An empty per-node AllowInsecure defers to the core's default.
            tls.allowInsecure = item.AllowInsecure.IsNullOrEmpty() ? _config.CoreBasicItem.DefAllowInsecure : item.GetAllowInsecure();
            tls.alpn = item.GetAlpn();
            tls.echConfigList = item.EchConfigList.NullIfEmpty();
            stream.tlsSettings = tls;
        }
        else if (item.StreamSecurity == Global.StreamSecurityReality)
        {
            // The same settings object serves as realitySettings, carrying the serverName and
            // fingerprint set above. With neither TLS nor REALITY it is discarded.
            stream.security = Global.StreamSecurityReality;
            tls.publicKey = item.PublicKey;
            tls.shortId = item.ShortId.NullIfEmpty();
            tls.spiderX = item.SpiderX.NullIfEmpty();
            tls.show = false;
            stream.realitySettings = tls;
        }
        stream.finalmask = JsonUtils.ParseJson(item.Finalmask) as JsonObject;
        return stream;
    }

    #endregion Outbounds

    #region Routing and DNS

    /// <summary>
    /// The rules of the active routing item, in order. Entries naming geosite:/geoip: need the
    /// geo file in the bin folder; a rule left with no entries of a matcher it had is dropped, so
    /// it never widens to match everything.
    /// </summary>
    private void GenRouting(V2rayConfig config)
    {
        // This strategy can be replaced by the provider's inside GardarexRules, which runs after
        // it.
        config.routing.domainStrategy = _context.RoutingItem?.DomainStrategy.NullIfEmpty() ?? _config.RoutingBasicItem.DomainStrategy;
        // With no routing item or no rule set, routing starts from an empty list.
        var rules = JsonUtils.Deserialize<List<RulesItem>>(_context.RoutingItem?.RuleSet) ?? [];
        // Joined rules come before filtering, so they pass through the same geo and empty-matcher
        // checks.
        rules = GardarexRules(config, rules);
        // DNS-type rules belong to DNS, not routing.
        foreach (var rule in rules.Where(t => t.Enabled && t.RuleType != ERuleType.DNS))
        {
            var domain = Geo(rule.Domain, "geosite:", "geosite.dat");
            var ip = Geo(rule.Ip, "geoip:", "geoip.dat");
            // A matcher list that had entries but lost them all to a missing geo file drops the
            // rule, and so does a rule with no matcher at all. For example, Domain ["geosite:cn"]
            // without geosite.dat gives an empty list and the rule is skipped rather than matching
            // everything.
            if (domain?.Count == 0 || ip?.Count == 0
                || (rule.Port.IsNullOrEmpty() && rule.Network.IsNullOrEmpty() && rule.InboundTag is not { Count: > 0 } && domain is null && ip is null
                    && rule.Protocol is not { Count: > 0 } && rule.Process is not { Count: > 0 }))
            {
                continue;
            }
            // For groups, a rule aimed at ProxyTag goes to the balancer of the same tag instead of
            // an outbound.
            var toBalancer = IsBalanced && rule.OutboundTag == Global.ProxyTag;
            config.routing.rules.Add(new RulesItem4Ray
            {
                port = rule.Port.NullIfEmpty(),
                network = rule.Network.NullIfEmpty(),
                inboundTag = rule.InboundTag is { Count: > 0 } ? rule.InboundTag : null,
                outboundTag = toBalancer ? null : rule.OutboundTag,
                balancerTag = toBalancer ? Global.ProxyTag : null,
                domain = domain,
                ip = ip,
                protocol = rule.Protocol is { Count: > 0 } ? rule.Protocol : null,
                process = rule.Process is { Count: > 0 } ? rule.Process : null,
            });
        }
        // Appended last so every user rule is tried first.
        AddGroupCatchAll(config);
    }

    /// <summary>
    /// Traffic no rule matched goes to the group's balancer rather than its first member.
    /// </summary>
    private void AddGroupCatchAll(V2rayConfig config)
    {
        if (IsBalanced)
        {
            // "tcp,udp" matches all traffic.
            config.routing.rules.Add(new RulesItem4Ray { network = "tcp,udp", balancerTag = Global.ProxyTag });
        }
    }

    /// <summary>
    /// Returns null for a missing or empty list, the list as is when the geo file exists, else a
    /// copy without entries having the prefix (case-insensitive).
    /// </summary>
    private static List<string>? Geo(List<string>? entries, string prefix, string file)
    {
        if (entries is not { Count: > 0 })
        {
            return null;
        }
        return File.Exists(Utils.GetBinPath(file)) ? entries : entries.Where(t => !t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Remote DNS servers from the simple DNS settings, with the hosts it asks for.
    /// </summary>
    private void GenDns(V2rayConfig config)
    {
        var dns = _context.SimpleDnsItem;
        // Later sources overwrite earlier ones for the same host: system hosts, then predefined
        // hosts, then the user's hosts.
        var hosts = new Dictionary<string, object>();
        if (dns.UseSystemHosts == true)
        {
            foreach (var (host, address) in Utils.GetSystemHosts())
            {
                hosts[host] = address;
            }
        }
        if (dns.AddCommonHosts == true)
        {
            foreach (var (host, addresses) in Global.PredefinedHosts)
            {
                // Only the first address of each host is used.
                hosts[host] = addresses[0];
            }
        }
        foreach (var (host, addresses) in Utils.ParseHostsToDictionary(dns.Hosts))
        {
            hosts[host] = addresses[0];
        }
        // Falls back to a single DNS-over-HTTPS server when no remote DNS is set. Hosts is left
        // null when the map is empty.
        config.dns = new Dns4Ray
        {
            servers = [.. (dns.RemoteDNS.String2List() ?? ["https://dns.google/dns-query"])],
            hosts = hosts.Count > 0 ? hosts : null,
        };
    }

    #endregion Routing and DNS
}
