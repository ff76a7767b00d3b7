/*
 * Describes the app settings as one tree, with a section object per area on Config. Most sections
 * start as new instances whose defaults come from their property initializers, so a fresh Config
 * has them all. The members left nullable, such as CoreTypeItem, PrivateApiItem and AetherItem,
 * start as null. Other code reads these values directly; for example, StatisticsManager takes the
 * first inbound's port and the EnableStatistics switch.
 */
namespace ServiceLib.Models.Configs;

/// <summary>
/// The app config, saved as JSON in the data folder.
/// </summary>
[Serializable]
public partial class Config
{
    public string IndexId { get; set; } = string.Empty;
    public string? SubIndexId { get; set; }

    public CoreBasicItem CoreBasicItem { get; set; } = new();
    public TunModeItem TunModeItem { get; set; } = new();
    public UIItem UiItem { get; set; } = new();
    public GUIItem GuiItem { get; set; } = new();
    public SystemProxyItem SystemProxyItem { get; set; } = new();
    public SpeedTestItem SpeedTestItem { get; set; } = new();
    public CheckUpdateItem CheckUpdateItem { get; set; } = new();
    public ConstItem ConstItem { get; set; } = new();
    public SimpleDNSItem SimpleDNSItem { get; set; } = new();
    public ClashUIItem ClashUIItem { get; set; } = new();
    public RoutingBasicItem RoutingBasicItem { get; set; } = new();
    /// <summary>
    /// Empty by default; StatisticsManager uses only the first entry's LocalPort and falls back to
    /// 10808 when the list is empty.
    /// </summary>
    public List<InItem> Inbound { get; set; } = [];
    /// <summary>
    /// Null until set, unlike the section objects above.
    /// </summary>
    public List<CoreTypeItem>? CoreTypeItem { get; set; }

    public PrivateApiItem? PrivateApiItem { get; set; }
    public AetherItem? AetherItem { get; set; }
    public VeloDNSItem VeloDNSItem { get; set; } = new();
}

[Serializable]
public partial class CoreBasicItem
{
    public bool LogEnabled { get; set; }
    public string Loglevel { get; set; } = "warning";
    public bool MuxEnabled { get; set; }
    public bool DefAllowInsecure { get; set; }
    public string DefFingerprint { get; set; } = string.Empty;
    public string? DefUserAgent { get; set; }
    public List<NativeRuleSetItem>? NativeRuleSets { get; set; }
    public bool NativeRuleSetsInitialized { get; set; }
    /// <summary>
    /// On by default, while NativeChinaDirect is off.
    /// </summary>
    public bool NativeLanDirect { get; set; } = true;
    public bool NativeChinaDirect { get; set; }
    public string VeloRoutingRules { get; set; } = string.Empty;
    public bool PreferVelo { get; set; }
    public string? BindInterface { get; set; }
    public int? AetherListenPort { get; set; }
}

[Serializable]
public partial class TunModeItem
{
    public bool EnableTun { get; set; }
    /// <summary>
    /// AutoRoute and StrictRoute start on, but TUN itself stays off until EnableTun is set.
    /// </summary>
    public bool AutoRoute { get; set; } = true;
    public bool StrictRoute { get; set; } = true;
    /// <summary>
    /// The stack is a string, mixed by default, and may be null.
    /// </summary>
    public string? Stack { get; set; } = "mixed";
    public int Mtu { get; set; } = 9000;
    public bool EnableIPv6Address { get; set; }
    public string IPv4Address { get; set; } = string.Empty;
    public string IPv6Address { get; set; } = string.Empty;
    public List<string>? RouteExcludeAddress { get; set; }
    public bool EnableLegacyProtect { get; set; }
    public string IcmpRouting { get; set; } = "rule";
    public bool UseNativeVeloTun { get; set; }
}

[Serializable]
public partial class UIItem
{
    public string? CurrentLanguage { get; set; }
    public string? DalbedexLook { get; set; }
    public string? DalbedexAccent { get; set; }
    public string? DalbedexMode { get; set; }
    public string? DalbedexUsageKey { get; set; }
    public long DalbedexUsedSinceSub { get; set; }
    public int DalbedexServerColumns { get; set; }
    public bool DalbedexAutoRouting { get; set; }
    public string? DalbedexRoutingCountry { get; set; }
}

[Serializable]
public partial class GUIItem
{
    public bool AutoRun { get; set; }
    /// <summary>
    /// On by default; when it is off, StatisticsManager.Init stops any running poll and starts
    /// none.
    /// </summary>
    public bool EnableStatistics { get; set; } = true;
    public bool UpdateSubscriptionsOnStartup { get; set; }
}

[Serializable]
public partial class SystemProxyItem
{
    /// <summary>
    /// The system proxy starts as ForcedClear, and local addresses are kept off the proxy by
    /// default.
    /// </summary>
    public ESysProxyType SysProxyType { get; set; } = ESysProxyType.ForcedClear;
    public string SystemProxyExceptions { get; set; } = string.Empty;
    public bool NotProxyLocalAddress { get; set; } = true;
}

[Serializable]
public partial class SpeedTestItem
{
    public int SpeedTestTimeout { get; set; } = 10;
    public string SpeedTestUrl { get; set; } = string.Empty;
    public string SpeedPingTestUrl { get; set; } = string.Empty;
    public int MixedConcurrencyCount { get; set; } = 5;
}

[Serializable]
public partial class CheckUpdateItem
{
    public bool CheckPreReleaseUpdate { get; set; }
    public bool UpdateViaProxy { get; set; }
    /// <summary>The app's release list (GitHub-style releases JSON) for the update dialog; none by default.</summary>
    public string? AppReleaseApiUrl { get; set; }
}

[Serializable]
public partial class ConstItem
{
    public string? SubConvertUrl { get; set; }
    public string? GeoSourceUrl { get; set; }
    public string? SrsSourceUrl { get; set; }
    public string? RouteRulesTemplateSourceUrl { get; set; }
}

[Serializable]
public partial class SimpleDNSItem
{
    /// <summary>
    /// Nullable bools, so an unset value can be told apart from false.
    /// </summary>
    public bool? UseSystemHosts { get; set; }
    public bool? AddCommonHosts { get; set; }
    public string? DirectDNS { get; set; }
    public string? RemoteDNS { get; set; }
    public string Hosts { get; set; } = string.Empty;
}

[Serializable]
public partial class ClashUIItem
{
    public ERuleMode RuleMode { get; set; } = ERuleMode.Rule;
}

[Serializable]
public partial class RoutingBasicItem
{
    /// <summary>
    /// DomainStrategy starts as AsIs, while DomainStrategy4Singbox and the other strings start
    /// empty.
    /// </summary>
    public string DomainStrategy { get; set; } = "AsIs";
    public string DomainStrategy4Singbox { get; set; } = string.Empty;
    public string DomainMatcher { get; set; } = string.Empty;
    public string RoutingIndexId { get; set; } = string.Empty;
}

[Serializable]
public partial class InItem
{
    /// <summary>
    /// 10808 is the same port StatisticsManager assumes when no inbound exists; the api inbound
    /// sits at this port plus the value of EInboundProtocol.api.
    /// </summary>
    public int LocalPort { get; set; } = 10808;
    public int? PreferredLocalPort { get; set; }
    public bool? AutoLocalPort { get; set; }
    /// <summary>
    /// Stored as the enum member's name, socks, rather than its number.
    /// </summary>
    public string Protocol { get; set; } = nameof(EInboundProtocol.socks);
    /// <summary>
    /// UDP and sniffing are on by default; LAN access and a second port are off.
    /// </summary>
    public bool UdpEnabled { get; set; } = true;
    public bool SniffingEnabled { get; set; } = true;
    public bool RouteOnly { get; set; }
    public bool AllowLANConn { get; set; }
    public bool SecondLocalPortEnabled { get; set; }
    public bool NewPort4LAN { get; set; }
    public string? User { get; set; }
    public string? Pass { get; set; }
}

[Serializable]
public partial class CoreTypeItem
{
    /// <summary>
    /// Pairs a config type with the core type to use for it; the list on Config is null until set.
    /// </summary>
    public EConfigType ConfigType { get; set; }
    public ECoreType CoreType { get; set; }
}
