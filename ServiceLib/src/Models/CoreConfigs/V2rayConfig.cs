/*
 * Plain data classes mirror the Xray/v2ray JSON config so it can be serialized member by member,
 * which is why the member names are the JSON keys, camelCase included. V2rayConfig is the root:
 * log, inbounds, outbounds and routing always exist, while dns, stats, api, policy and the
 * observatories stay null until a builder sets them. Where Xray allows several shapes for one key,
 * the member is object or JsonObject and the builder supplies the raw value. The classes hold no
 * logic.
 */
namespace ServiceLib.Models.CoreConfigs;

/// <summary>
/// The Xray/v2ray JSON config, with the JSON names as member names.
/// </summary>
public partial class V2rayConfig
{
    /// <summary>
    /// The log starts at loglevel warning, with access and error null.
    /// </summary>
    public Log4Ray log { get; set; } = new();
    public Dns4Ray? dns { get; set; }
    public List<Inbounds4Ray> inbounds { get; set; } = [];
    public List<Outbounds4Ray> outbounds { get; set; } = [];
    public Routing4Ray routing { get; set; } = new();
    /// <summary>
    /// Stats4Ray has no members and is written as an empty object, which in Xray turns statistics
    /// on; api with StatsService exposes the counters, and policy.system chooses which outbound
    /// directions are counted.
    /// </summary>
    public Stats4Ray? stats { get; set; }
    public API4Ray? api { get; set; }
    public Policy4Ray? policy { get; set; }
    public Observatory4Ray? observatory { get; set; }
    public BurstObservatory4Ray? burstObservatory { get; set; }
}

public partial class Log4Ray
{
    public string? access { get; set; }
    public string? error { get; set; }
    public string loglevel { get; set; } = "warning";
}

public partial class Dns4Ray
{
    /// <summary>
    /// Typed object because an Xray server entry can be a plain address string or an object with
    /// its own settings.
    /// </summary>
    public List<object> servers { get; set; } = [];
    /// <summary>
    /// In Xray a hosts value can be one address or a list of them, hence object.
    /// </summary>
    public Dictionary<string, object>? hosts { get; set; }
    public string? queryStrategy { get; set; }
}

public partial class Stats4Ray
{
}

public partial class API4Ray
{
    /// <summary>
    /// A new api section uses the Global.InboundApi tag and offers StatsService.
    /// </summary>
    public string tag { get; set; } = Global.InboundApi;
    public List<string> services { get; set; } = ["StatsService"];
}

public partial class Policy4Ray
{
    public SystemPolicy4Ray? system { get; set; }
    public Dictionary<string, LevelPolicy4Ray>? levels { get; set; }
}

public partial class SystemPolicy4Ray
{
    /// <summary>
    /// When true, Xray counts upload and download for each outbound.
    /// </summary>
    public bool statsOutboundUplink { get; set; }
    public bool statsOutboundDownlink { get; set; }
}

public partial class Inbounds4Ray
{
    public string tag { get; set; } = Global.InboundSocks;
    /// <summary>
    /// port is a plain int starting at 0, so a builder must set it for the inbound to listen
    /// anywhere useful.
    /// </summary>
    public int port { get; set; }
    /// <summary>
    /// A new inbound is socks, tagged Global.InboundSocks and bound to Global.Loopback.
    /// </summary>
    public string listen { get; set; } = Global.Loopback;
    public string protocol { get; set; } = "socks";
    public Sniffing4Ray? sniffing { get; set; }
    public Inboundsettings4Ray? settings { get; set; }
}

public partial class Inboundsettings4Ray
{
    /// <summary>
    /// Shared by inbound kinds: auth, udp, ip and accounts are socks/http settings, while address,
    /// port and network are dokodemo-door settings.
    /// </summary>
    public string? auth { get; set; }
    public bool? udp { get; set; }
    public string? ip { get; set; }
    public string? address { get; set; }
    public int? port { get; set; }
    public string? network { get; set; }
    public List<AccountsItem4Ray>? accounts { get; set; }
}

public partial class AccountsItem4Ray
{
    public string? user { get; set; }
    public string? pass { get; set; }
}

public partial class Sniffing4Ray
{
    public bool enabled { get; set; }
    /// <summary>
    /// destOverride lists the protocols to sniff, such as http and tls; with routeOnly true the
    /// sniffed domain is used for routing only and not as the destination.
    /// </summary>
    public List<string>? destOverride { get; set; }
    public bool routeOnly { get; set; }
}

public partial class Outbounds4Ray
{
    /// <summary>
    /// A new outbound is freedom (direct) under Global.ProxyTag until a builder sets both.
    /// </summary>
    public string tag { get; set; } = Global.ProxyTag;
    public string protocol { get; set; } = "freedom";
    public Outboundsettings4Ray? settings { get; set; }
    public StreamSettings4Ray? streamSettings { get; set; }
    public Mux4Ray? mux { get; set; }
    /// <summary>
    /// Chains this outbound through the outbound whose tag is given here.
    /// </summary>
    public ProxySettings4Ray? proxySettings { get; set; }
}

public partial class ProxySettings4Ray
{
    public string tag { get; set; } = string.Empty;
}

public partial class Outboundsettings4Ray
{
    /// <summary>
    /// vnext serves vmess and vless; servers serves shadowsocks, socks, http and trojan.
    /// </summary>
    public List<VnextItem4Ray>? vnext { get; set; }
    public List<ServersItem4Ray>? servers { get; set; }
    /// <summary>
    /// The reply style of a blackhole outbound.
    /// </summary>
    public Response4Ray? response { get; set; }
    public string? domainStrategy { get; set; }
    /// <summary>
    /// secretKey, peers, mtu and reserved are the wireguard settings.
    /// </summary>
    public string? secretKey { get; set; }
    /// <summary>
    /// A list of interface addresses (wireguard) or the server address (hysteria).
    /// </summary>
    public object? address { get; set; }
    public int? port { get; set; }
    public int? version { get; set; }
    public List<WireguardPeer4Ray>? peers { get; set; }
    public int? mtu { get; set; }
    public List<int>? reserved { get; set; }
}

public partial class VnextItem4Ray
{
    /// <summary>
    /// Address and port are non-null, so each vnext entry is always written with them.
    /// </summary>
    public string address { get; set; } = string.Empty;
    public int port { get; set; }
    public List<UsersItem4Ray> users { get; set; } = [];
}

public partial class UsersItem4Ray
{
    public string? id { get; set; }
    /// <summary>
    /// alterId applies to vmess, while encryption and flow apply to vless.
    /// </summary>
    public int? alterId { get; set; }
    public string? email { get; set; }
    public string? security { get; set; }
    public string? encryption { get; set; }
    public string? flow { get; set; }
    public string? user { get; set; }
    public string? pass { get; set; }
    public int? level { get; set; }
}

public partial class ServersItem4Ray
{
    public string address { get; set; } = string.Empty;
    public int port { get; set; }
    public string? method { get; set; }
    public string? password { get; set; }
    /// <summary>
    /// Shadowsocks flags; uot carries UDP over TCP.
    /// </summary>
    public bool? ota { get; set; }
    public bool? uot { get; set; }
    public string? flow { get; set; }
    public int? level { get; set; }
    public List<SocksUsersItem4Ray>? users { get; set; }
}

public partial class SocksUsersItem4Ray
{
    public string user { get; set; } = string.Empty;
    public string pass { get; set; } = string.Empty;
    public int? level { get; set; }
}

public partial class WireguardPeer4Ray
{
    public string publicKey { get; set; } = string.Empty;
    public string? preSharedKey { get; set; }
    /// <summary>
    /// The peer's host:port.
    /// </summary>
    public string endpoint { get; set; } = string.Empty;
}

public partial class Response4Ray
{
    public string? type { get; set; }
}

public partial class Mux4Ray
{
    public bool enabled { get; set; }
    /// <summary>
    /// How many streams one mux connection carries.
    /// </summary>
    public int? concurrency { get; set; }
}

public partial class StreamSettings4Ray
{
    /// <summary>
    /// A new stream is raw; security picks tls or reality, and the matching settings object is
    /// filled.
    /// </summary>
    public string network { get; set; } = "raw";
    public string? security { get; set; }
    public TlsSettings4Ray? tlsSettings { get; set; }
    /// <summary>
    /// Reality uses the same class as TLS, which holds both sets of fields (publicKey, shortId and
    /// spiderX besides serverName and fingerprint).
    /// </summary>
    public TlsSettings4Ray? realitySettings { get; set; }
    public RawSettings4Ray? rawSettings { get; set; }
    public WsSettings4Ray? wsSettings { get; set; }
    public HttpupgradeSettings4Ray? httpupgradeSettings { get; set; }
    public XhttpSettings4Ray? xhttpSettings { get; set; }
    public GrpcSettings4Ray? grpcSettings { get; set; }
    public KcpSettings4Ray? kcpSettings { get; set; }
    public HysteriaSettings4Ray? hysteriaSettings { get; set; }
    /// <summary>
    /// Raw JSON, passed through unchanged.
    /// </summary>
    public JsonObject? finalmask { get; set; }
}

public partial class HysteriaSettings4Ray
{
    /// <summary>
    /// A new hysteria stream is version 2.
    /// </summary>
    public int version { get; set; } = 2;
    public string? auth { get; set; }
}

public partial class TlsSettings4Ray
{
    public bool? allowInsecure { get; set; }
    public string? serverName { get; set; }
    public List<string>? alpn { get; set; }
    public string? fingerprint { get; set; }
    public bool? show { get; set; }
    public string? publicKey { get; set; }
    public string? shortId { get; set; }
    public string? spiderX { get; set; }
    public string? echConfigList { get; set; }
}

public partial class RawSettings4Ray
{
    /// <summary>
    /// A raw JSON header object, passed through as given.
    /// </summary>
    public JsonObject? header { get; set; }
}

public partial class WsSettings4Ray
{
    public string? path { get; set; }
    public string? host { get; set; }
}

public partial class HttpupgradeSettings4Ray
{
    public string? path { get; set; }
    public string? host { get; set; }
}

public partial class XhttpSettings4Ray
{
    public string? path { get; set; }
    public string? host { get; set; }
    public string? mode { get; set; }
    public JsonObject? extra { get; set; }
}

public partial class GrpcSettings4Ray
{
    public string? authority { get; set; }
    public string? serviceName { get; set; }
    /// <summary>
    /// A plain bool, so it is always written, false included.
    /// </summary>
    public bool multiMode { get; set; }
}

public partial class KcpSettings4Ray
{
    public JsonObject? header { get; set; }
    public string? seed { get; set; }
}

public partial class Routing4Ray
{
    /// <summary>
    /// Xray checks rules in list order, and the first match decides.
    /// </summary>
    public string? domainStrategy { get; set; }
    public List<RulesItem4Ray> rules { get; set; } = [];
    public List<BalancersItem4Ray>? balancers { get; set; }
}

public partial class RulesItem4Ray
{
    /// <summary>
    /// Every rule is of type field unless changed.
    /// </summary>
    public string type { get; set; } = "field";
    /// <summary>
    /// A string so that one port, a list or a range such as 1000-2000 fits.
    /// </summary>
    public string? port { get; set; }
    public string? network { get; set; }
    public List<string>? inboundTag { get; set; }
    /// <summary>
    /// A rule sends traffic either to an outbound by tag or to a balancer by tag.
    /// </summary>
    public string? outboundTag { get; set; }
    public string? balancerTag { get; set; }
    public List<string>? ip { get; set; }
    public List<string>? domain { get; set; }
    public List<string>? protocol { get; set; }
    public List<string>? process { get; set; }
}

public partial class BalancersItem4Ray
{
    public string tag { get; set; } = string.Empty;
    /// <summary>
    /// Outbound tags starting with any of these prefixes join the balancer.
    /// </summary>
    public List<string> selector { get; set; } = [];
    public BalancersStrategy4Ray? strategy { get; set; }
}

public partial class BalancersStrategy4Ray
{
    /// <summary>
    /// The pick method, such as leastPing or random.
    /// </summary>
    public string? type { get; set; }
}

public partial class Observatory4Ray
{
    /// <summary>
    /// Probes the outbounds matched by subjectSelector at probeUrl every probeInterval.
    /// </summary>
    public string? probeUrl { get; set; }
    public string? probeInterval { get; set; }
    public bool? enableConcurrency { get; set; }
    public List<string>? subjectSelector { get; set; }
}

public partial class BurstObservatory4Ray
{
    public List<string>? subjectSelector { get; set; }
    public BurstObservatoryPingConfig4Ray? pingConfig { get; set; }
}

public partial class BurstObservatoryPingConfig4Ray
{
    public string? destination { get; set; }
    public string? interval { get; set; }
    public string? timeout { get; set; }
    /// <summary>
    /// How many recent probe results are kept.
    /// </summary>
    public int sampling { get; set; }
}
