namespace ServiceLib.Models.CoreConfigs;

public partial record CoreConfigContext
{
    /// <summary>What the Aether exit config is built from; shared by the copies of a context.</summary>
    public AetherContext Aether { get; init; } = new();
}

public sealed class AetherContext
{
    /// <summary>The exit nodes looked up by name for this config.</summary>
    public Dictionary<string, ServiceLib.Aether.ExitNodeLookup> ExitNodes { get; } = new(StringComparer.Ordinal);

    /// <summary>The network interface each outbound tag is pinned to.</summary>
    public Dictionary<string, string> Uplinks { get; } = new(StringComparer.Ordinal);
}
