/*
 * Plain data classes mirror the sing-box JSON config so it can be serialized member by member,
 * which is why the names are lower-case JSON keys and default is written as @default.
 * SingboxConfig is the root: the log, the optional dns, the inbound and outbound lists, the route
 * and the optional experimental section, each a class further down. Members without a default
 * start null, so a builder fills only what one node needs. Rule4Sbox serves both the route rules
 * and the DNS rules.
 */
namespace ServiceLib.Models.CoreConfigs;

/// <summary>
/// The sing-box JSON config, with the JSON names as member names.
/// </summary>
public partial class SingboxConfig
{
    /// <summary>
    /// log, route and both lists start non-null, so builders can add to them straight away; dns and
    /// experimental stay null until a builder creates them.
    /// </summary>
    public Log4Sbox log { get; set; } = new();
    public Dns4Sbox? dns { get; set; }
    public List<Inbound4Sbox> inbounds { get; set; } = [];
    public List<Outbound4Sbox> outbounds { get; set; } = [];
    public Route4Sbox route { get; set; } = new();
    public Experimental4Sbox? experimental { get; set; }
}

public partial class Log4Sbox
{
    public bool? disabled { get; set; }
    /// <summary>
    /// An untouched log section still carries level warn with timestamps on.
    /// </summary>
    public string level { get; set; } = "warn";
    public bool timestamp { get; set; } = true;
}

public partial class Dns4Sbox
{
    public List<Server4Sbox> servers { get; set; } = [];
    public List<Rule4Sbox>? rules { get; set; }
    public string? final { get; set; }
    public string? strategy { get; set; }
}

public partial class Server4Sbox
{
    /// <summary>
    /// Servers are named by this tag, which starts empty; Dns4Sbox.final and Rule4Sbox.server hold
    /// such names.
    /// </summary>
    public string tag { get; set; } = string.Empty;
    /// <summary>
    /// A server with no type set is written as udp.
    /// </summary>
    public string type { get; set; } = "udp";
    public string? server { get; set; }
    public int? server_port { get; set; }
    public string? detour { get; set; }
}

public partial class Inbound4Sbox
{
    /// <summary>
    /// A new inbound is a socks inbound tagged Global.InboundSocks; the TUN members
    /// (interface_name, address, mtu, auto_route, strict_route, stack, route_exclude_address) stay
    /// null until a builder sets them.
    /// </summary>
    public string type { get; set; } = "socks";
    public string tag { get; set; } = Global.InboundSocks;
    public string? listen { get; set; }
    public int? listen_port { get; set; }
    public string? interface_name { get; set; }
    public List<string>? address { get; set; }
    public int? mtu { get; set; }
    public bool? auto_route { get; set; }
    public bool? strict_route { get; set; }
    public string? stack { get; set; }
    public List<string>? route_exclude_address { get; set; }
    public List<User4Sbox>? users { get; set; }
}

public partial class User4Sbox
{
    public string? username { get; set; }
    public string? password { get; set; }
}

public partial class Outbound4Sbox
{
    /// <summary>
    /// A new outbound is a direct outbound under Global.ProxyTag until a builder sets both type and
    /// tag.
    /// </summary>
    public string type { get; set; } = "direct";
    public string tag { get; set; } = Global.ProxyTag;
    public string? server { get; set; }
    public int? server_port { get; set; }
    /// <summary>
    /// Held as strings, unlike the single int server_port, so that sing-box port ranges such as
    /// 20000:30000 can be written.
    /// </summary>
    public List<string>? server_ports { get; set; }
    public string? uuid { get; set; }
    public string? security { get; set; }
    public int? alter_id { get; set; }
    public string? flow { get; set; }
    public int? version { get; set; }
    public string? method { get; set; }
    public string? password { get; set; }
    public string? username { get; set; }
    public string? congestion_control { get; set; }
    public string? private_key { get; set; }
    public string? peer_public_key { get; set; }
    public string? pre_shared_key { get; set; }
    public List<string>? local_address { get; set; }
    public List<int>? reserved { get; set; }
    public int? mtu { get; set; }
    public int? up_mbps { get; set; }
    public int? down_mbps { get; set; }
    public Obfs4Sbox? obfs { get; set; }
    public string? network { get; set; }
    public string? packet_encoding { get; set; }
    public string? plugin { get; set; }
    public string? plugin_opts { get; set; }
    public string? detour { get; set; }
    public string? domain_strategy { get; set; }
    public List<string>? outbounds { get; set; }
    /// <summary>
    /// The @ lets the C# keyword serve as the member name, so the JSON key stays default.
    /// </summary>
    public string? @default { get; set; }
    public string? url { get; set; }
    public string? interval { get; set; }
    public Tls4Sbox? tls { get; set; }
    public Transport4Sbox? transport { get; set; }
    public Multiplex4Sbox? multiplex { get; set; }
}

public partial class Obfs4Sbox
{
    public string? type { get; set; }
    public string? password { get; set; }
}

public partial class Tls4Sbox
{
    /// <summary>
    /// enabled is a plain bool here and in Utls4Sbox, Reality4Sbox and Multiplex4Sbox, so it is
    /// always written, false included.
    /// </summary>
    public bool enabled { get; set; }
    public string? server_name { get; set; }
    public bool? insecure { get; set; }
    public List<string>? alpn { get; set; }
    public Utls4Sbox? utls { get; set; }
    public Reality4Sbox? reality { get; set; }
}

public partial class Utls4Sbox
{
    public bool enabled { get; set; }
    public string? fingerprint { get; set; }
}

public partial class Reality4Sbox
{
    public bool enabled { get; set; }
    public string? public_key { get; set; }
    public string? short_id { get; set; }
}

public partial class Transport4Sbox
{
    /// <summary>
    /// A transport with no type set is written as ws.
    /// </summary>
    public string type { get; set; } = "ws";
    public string? path { get; set; }
    public Dictionary<string, string>? headers { get; set; }
    public string? host { get; set; }
    public string? service_name { get; set; }
}

public partial class Multiplex4Sbox
{
    public bool enabled { get; set; }
    public string? protocol { get; set; }
    public int? max_connections { get; set; }
}

public partial class Route4Sbox
{
    public bool? auto_detect_interface { get; set; }
    /// <summary>
    /// Route rules; final names the outbound tag that takes any traffic no rule matches.
    /// </summary>
    public List<Rule4Sbox> rules { get; set; } = [];
    public string? final { get; set; }
    public string? default_domain_resolver { get; set; }
}

public partial class Rule4Sbox
{
    /// <summary>
    /// In route rules outbound names the target outbound; in DNS rules server names a DNS server
    /// tag.
    /// </summary>
    public string? action { get; set; }
    public string? outbound { get; set; }
    public string? server { get; set; }
    public List<string>? inbound { get; set; }
    public string? network { get; set; }
    /// <summary>
    /// Single ports as numbers; ranges go in port_range as strings such as 1000:2000.
    /// </summary>
    public List<int>? port { get; set; }
    public List<string>? port_range { get; set; }
    public List<string>? domain { get; set; }
    public List<string>? domain_suffix { get; set; }
    public List<string>? domain_keyword { get; set; }
    public List<string>? domain_regex { get; set; }
    public List<string>? ip_cidr { get; set; }
    public List<string>? process_name { get; set; }
    public List<string>? process_path_regex { get; set; }
    public List<string>? protocol { get; set; }
    public bool? ip_is_private { get; set; }
}

public partial class Experimental4Sbox
{
    public ClashApi4Sbox? clash_api { get; set; }
}

public partial class ClashApi4Sbox
{
    /// <summary>
    /// The listen address of the Clash-compatible API that sing-box serves.
    /// </summary>
    public string? external_controller { get; set; }
}
