/*
 * App-wide names, tags, URLs and lookup tables that the rest of the code reads directly. Directory
 * and file names, inbound and outbound tags, core names, test URLs, tun addresses, share-link
 * schemes and the protocol sets of each core sit side by side here. Global.Aether.cs adds Aether
 * to ProtocolShares and XraySupportConfigType in its static constructor, which runs after these
 * initializers, so readers always see Aether included. The collections are mutable List,
 * Dictionary and HashSet instances, so any change to them is seen app-wide.
 */
namespace ServiceLib;

/// <summary>
/// App-wide constants and lists.
/// </summary>
public static partial class Global
{
    public const string AppName = "ralraRia";
    public const string UpgradeAppName = "AmazTool";
    public const string ConfigDirName = "guiConfigs";
    public const string BinDirName = "bin";
    public const string BinConfigDirName = "binConfigs";
    public const string LogDirName = "guiLogs";
    public const string TempDirName = "guiTemps";
    public const string ConfigFileName = "guiNConfig.json";
    public const string ConfigDbFileName = "guiNDB.db";
    public const string CoreConfigFileName = "config.json";
    public const string CorePreConfigFileName = "configPre.json";
    public const string RebootAs = "rebootas";
    /// <summary>
    /// BuildAll uses this as the address of the SOCKS profile it makes for a node's pre-socks port.
    /// </summary>
    public const string Loopback = "127.0.0.1";
    public const string InboundSocks = "socks";
    public const string InboundApi = "api";

    /// <summary>
    /// These three values are the only outbound tags GardarexProviderRouting.Parse keeps; a rule
    /// with any other tag is dropped there.
    /// </summary>
    public const string ProxyTag = "proxy";
    public const string DirectTag = "direct";
    public const string BlockTag = "block";

    public const string StreamSecurity = "tls";
    public const string StreamSecurityReality = "reality";

    /// <summary>
    /// The same text as AppName, kept as a separate constant.
    /// </summary>
    public const string DefaultSubUserAgent = "ralraRia";
    public const string SubscriptionUserInfoHeader = "subscription-userinfo";

    /// <summary>
    /// Where geosite.dat/geoip.dat come from; {0} is the file's base name.
    /// </summary>
    public const string GeoFilesUrl = "https://github.com/Loyalsoldier/v2ray-rules-dat/releases/latest/download/{0}.dat";

    /// <summary>
    /// Plain strings, kept apart from the ECoreType enum that CoreConfigContextBuilder compares
    /// against.
    /// </summary>
    public static readonly List<string> CoreTypes = ["Xray", "sing_box", "velocore"];

    /// <summary>
    /// Language codes the settings screen offers.
    /// </summary>
    public static readonly List<string> LanguageOptions = ["en", "fa-Ir", "ru", "zh-Hans"];

    public static readonly List<string> SpeedPingTestUrls =
    [
        "https://www.google.com/generate_204",
        "https://www.gstatic.com/generate_204",
        "https://cp.cloudflare.com/generate_204",
    ];

    public static readonly List<string> SpeedTestUrls =
    [
        "https://cachefly.cachefly.net/50mb.test",
        "https://speed.cloudflare.com/__down?bytes=10000000",
    ];

    public static readonly List<string> TunIPv4Address = ["172.18.0.1/30"];
    /// <summary>
    /// A /126 likewise spans four addresses, ::0 to ::3, with the interface at ::1.
    /// </summary>
    public static readonly List<string> TunIPv6Address = ["fdfe:dcba:9876::1/126"];

    /// <summary>
    /// The first entry is empty, so the list has one more option than the named strategies.
    /// </summary>
    public static readonly List<string> TargetStrategies = ["", "AsIs", "UseIP", "UseIPv4", "UseIPv6", "ForceIP", "ForceIPv4", "ForceIPv6"];

    /// <summary>
    /// Share-link scheme of each type.
    /// </summary>
    public static readonly Dictionary<EConfigType, string> ProtocolShares = new()
    {
        [EConfigType.VMess] = "vmess://",
        [EConfigType.Shadowsocks] = "ss://",
        [EConfigType.SOCKS] = "socks://",
        [EConfigType.VLESS] = "vless://",
        [EConfigType.Trojan] = "trojan://",
        [EConfigType.HTTP] = "http://",
        [EConfigType.Hysteria2] = "hysteria2://",
        [EConfigType.TUIC] = "tuic://",
        [EConfigType.WireGuard] = "wireguard://",
        [EConfigType.Anytls] = "anytls://",
        [EConfigType.Naive] = "naive+https://",
        [EConfigType.Masque] = "masque://",
        [EConfigType.Mieru] = "mierus://",
    };

    /// <summary>
    /// The Aether static constructor adds one more type to this set.
    /// CoreConfigContextBuilder.BuildAll gives a pre-socks profile the core other than the main
    /// node's: Xray when the main core is sing_box, sing_box otherwise.
    /// </summary>
    public static readonly HashSet<EConfigType> XraySupportConfigType =
    [
        EConfigType.VMess, EConfigType.VLESS, EConfigType.Shadowsocks, EConfigType.Trojan,
        EConfigType.WireGuard, EConfigType.SOCKS, EConfigType.HTTP, EConfigType.Hysteria2,
    ];

    /// <summary>
    /// A separate set from Xray's; a type may appear in both sets, in one, or in neither.
    /// </summary>
    public static readonly HashSet<EConfigType> SingboxSupportConfigType =
    [
        EConfigType.VMess, EConfigType.VLESS, EConfigType.Shadowsocks, EConfigType.Trojan,
        EConfigType.Hysteria2, EConfigType.TUIC, EConfigType.SOCKS, EConfigType.HTTP,
        EConfigType.WireGuard, EConfigType.Anytls, EConfigType.Naive,
    ];

    /// <summary>
    /// Hosts the DNS settings resolve without asking a server.
    /// </summary>
    public static readonly Dictionary<string, List<string>> PredefinedHosts = new()
    {
        ["dns.google"] = ["8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844"],
        ["dns.alidns.com"] = ["223.5.5.5", "223.6.6.6", "2400:3200::1", "2400:3200:baba::1"],
        ["one.one.one.one"] = ["1.1.1.1", "1.0.0.1", "2606:4700:4700::1111", "2606:4700:4700::1001"],
        ["cloudflare-dns.com"] = ["104.16.249.249", "104.16.248.249", "2606:4700::6810:f8f9", "2606:4700::6810:f9f9"],
    };
}
