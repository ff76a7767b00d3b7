namespace ServiceLib.Aether;

/// <summary>
/// The Aether core serves a local SOCKS port; to Xray an Aether profile is a SOCKS hop to it.
/// </summary>
public static class AetherHop
{
    /// <summary>The profile the context runs that needs the Aether core: the node, or the first
    /// Aether member of its group; null when none does.</summary>
    public static ProfileItem? AetherProfileOf(CoreConfigContext? context)
        => context is null ? null
            : context.Node.ConfigType == EConfigType.Aether ? context.Node
            : context.AllProxiesMap.Values.FirstOrDefault(member => member.ConfigType == EConfigType.Aether);

    /// <summary>The context as Xray runs it: every Aether profile a SOCKS hop to the core's port.</summary>
    public static CoreConfigContext Of(CoreConfigContext context, int port)
        => context with
        {
            Node = HopOf(context.Node, port),
            RunCoreType = ECoreType.Xray,
            AllProxiesMap = context.AllProxiesMap.ToDictionary(pair => pair.Key, pair => HopOf(pair.Value, port)),
        };

    private static ProfileItem HopOf(ProfileItem profile, int port)
        => profile.ConfigType != EConfigType.Aether ? profile : new ProfileItem
        {
            IndexId = profile.IndexId,
            Remarks = profile.Remarks,
            Subid = profile.Subid,
            ConfigType = EConfigType.SOCKS,
            CoreType = ECoreType.Xray,
            Address = Global.Loopback,
            Port = port,
            TargetStrategy = AetherOutbound.TargetStrategyOf(profile) ?? string.Empty,
            DisplayLog = profile.DisplayLog,
        };
}
