namespace ServiceLib.Common;

/// <summary>
/// Parses a link of a plug-in's own scheme: a profile, or null with a message when the link is
/// of that scheme but malformed, or null with an empty message when the scheme is not its own.
/// </summary>
public delegate ProfileItem? CustomSchemeResolver(string str, out string msg);

/// <summary>
/// Where the RenveTra plug-in hooks into the link parser and the sing-box config builder.
/// </summary>
public static class RenveTraHookRegistry
{
    public static CustomSchemeResolver? ResolveCustomScheme { get; set; }

    public static Action<ProfileItem, Outbound4Sbox, SingboxConfig>? AugmentSingboxConfig { get; set; }
}
