namespace ServiceLib.Models.CoreConfigs;

/// <summary>
/// What a config builder needs to write one core's config: the node, the core that runs it,
/// the app config and the node's group members.
/// </summary>
public partial record CoreConfigContext
{
    public required ProfileItem Node { get; init; }
    public ECoreType RunCoreType { get; init; }
    public required Config AppConfig { get; init; }
    public int? LocalSocksPort { get; init; }
    public SimpleDNSItem SimpleDnsItem { get; init; } = new();
    public RoutingItem? RoutingItem { get; init; }
    public Dictionary<string, ProfileItem> AllProxiesMap { get; init; } = [];
    public bool IsTunEnabled { get; init; }
    public bool IsWindows { get; init; } = OperatingSystem.IsWindows();
    public bool UseSingboxTunBridge { get; init; }
    public string? VeloCatalogPath { get; init; }

    /// <summary>
    /// The profiles whose outbounds the config holds: a group's non-group members, in ChildItems
    /// order, or the node itself.
    /// </summary>
    public List<ProfileItem> ProxyItems() => Node.ConfigType.IsGroupType()
        ? (Node.GetProtocolExtra().ChildItems.String2List() ?? [])
            .Select(id => AllProxiesMap.GetValueOrDefault(id)).OfType<ProfileItem>()
            .Where(t => !t.ConfigType.IsGroupType()).ToList()
        : [Node];
}
