using System.Text.Json.Nodes;

namespace ServiceLib.Aether;

/// <summary>
/// The exit tail the engine appends after its measured hops.
///
/// A profile exits inline through its own mask and dial mode, through another saved profile as a node, or
/// through several of them as a chain.
/// </summary>
public sealed record AetherExit(
    string? FinalMask = null,
    string? DialMode = null,
    string? Hops = null,
    string? Node = null,
    string? NodeContent = null)
{
    /// <summary>No exit: the egress hop is the proxied destination itself.</summary>
    public static readonly AetherExit Plain = new();

    /// <summary>Identifies what the exit carries, so settings saved before a node's content was recorded still tell them apart.</summary>
    public string Key => Digest(string.Join('\0', new[] { FinalMask, DialMode, Hops }
        .Concat(new[] { Node, NodeContent }.Where(part => part is not null))
        .Select(part => part ?? string.Empty)));

    /// <summary>Looks the node up later to record what it was then, so the key can catch the swap the name missed.</summary>
    public AetherExit WithNodeContent(Func<string, ByName<ProfileItem>> find, Func<ProfileItem, string?>? outboundText = null)
    {
        if (Node is null)
        {
            return this;
        }

        // The exit is left unchanged when the name matches no node or more than one.
        return find(Node) is not ByName<ProfileItem>.One(var profile)
            ? this
            : this with { NodeContent = ContentOf(profile, outboundText) };
    }

    /// <summary>The exit a profile carries: its node if it has one, otherwise its own mask and dial mode.</summary>
    public static AetherExit Of(ProfileItem profile)
    {
        // A named node overrides the profile's own mask and dial mode, so only the trimmed name is
        // kept.
        if (KotlinText.NullIfBlank(profile.GetProtocolExtra().AetherExitNode) is { } node)
        {
            return new AetherExit(null, null, null, KotlinText.Trim(node));
        }

        return new AetherExit(
            KotlinText.NullIfBlank(profile.Finalmask),
            KotlinText.NullIfBlank(profile.DialMode));
    }

    /// <summary>A profile that can stand as a node: a hop the engine applied on its dial path, nothing else.</summary>
    public static bool TakesAsNode(ProfileItem profile)
    {
        // Aether profiles never serve as nodes, which prevents one engine profile from naming
        // another.
        if (profile.ConfigType == EConfigType.Aether)
        {
            return false;
        }

        if (profile.ConfigType == EConfigType.Outbound)
        {
            // Pasted outbounds count only when Xray runs them.
            return profile.CoreType == ECoreType.Xray;
        }

        return Global.XraySupportConfigType.Contains(profile.ConfigType);
    }

    public static ByName<ProfileItem> NodeProfile(string name, IEnumerable<ProfileItem> profiles) =>
        ByName.Find(name, profiles.Where(TakesAsNode), profile => profile.Remarks);

    /// <summary>The nodes an exit can name: one card per distinct name, and how many profiles carry it.</summary>
    public static List<AetherExitNode> NodesOf(IEnumerable<ProfileItem> profiles)
    {
        var counts = new Dictionary<string, int>();
        var ordered = new List<string>();

        foreach (var profile in profiles.Where(TakesAsNode))
        {
            // Unnamed profiles cannot be chosen by name, so they are skipped.
            var name = KotlinText.TrimOrNull(profile.Remarks) ?? string.Empty;
            if (name.Length == 0)
            {
                continue;
            }

            if (counts.TryGetValue(name, out var seen))
            {
                counts[name] = seen + 1;
            }
            else
            {
                counts[name] = 1;
                // Names are listed in first-seen order with a count of the profiles that share
                // each name.
                ordered.Add(name);
            }
        }

        return ordered.Select(name => new AetherExitNode(name, counts[name])).ToList();
    }

    /// <summary>A final mask is a JSON object the engine applies when the provider needs one.</summary>
    public static bool TakesFinalMask(string? finalMask) =>
        KotlinText.IsBlank(finalMask) || JsonUtils.ParseJson(finalMask) is JsonObject;

    public static AetherExit Through(IEnumerable<ProfileItem> hops, Func<ProfileItem, string?>? outboundText = null)
    {
        // Hop order is part of the digest, so a reordered chain gives a different key.
        var identities = hops.Select(hop => IdentityOf(hop, outboundText)).ToList();
        return new AetherExit(Hops: Digest(JsonUtils.Serialize(identities, false, false)));
    }

    /// <summary>
    /// What a node stands for: its connection settings, not its name, how many profiles carry it, when
    /// it was saved, the profile id behind its name, or which subscription it came from.
    /// </summary>
    public static string? ContentOf(ProfileItem profile, Func<ProfileItem, string?>? outboundText = null) =>
        Digest(JsonUtils.Serialize(IdentityOf(profile, outboundText), false, false));

    private static ProfileItem IdentityOf(ProfileItem profile, Func<ProfileItem, string?>? outboundText)
    {
        // Works on a copy so that clearing identifying fields never changes the stored profile.
        var identity = JsonUtils.DeepCopy(profile) ?? new ProfileItem();
        identity.IndexId = string.Empty;
        identity.Remarks = string.Empty;
        identity.Subid = string.Empty;
        identity.IsSub = false;
        identity.ConfigVersion = 0;
        identity.PreSocksPort = null;
        identity.DisplayLog = false;

        if (profile.ConfigType == EConfigType.Outbound)
        {
            var text = outboundText?.Invoke(profile);
            if (text is not null)
            {
                // For outbounds the stored JSON text without its tag stands in as the address, so
                // renaming the tag leaves the digest unchanged.
                identity.Address = OutboundIdentity(text);
            }
        }

        return identity;
    }

    /// <summary>The outbound's own tag travels in the pasted JSON; what the node does is the rest of it.</summary>
    private static string OutboundIdentity(string text)
    {
        if (JsonUtils.ParseJson(text) is not JsonObject outbound)
        {
            // Text that is not a JSON object is hashed as it stands.
            return text;
        }

        outbound.Remove("tag");
        return outbound.ToJsonString();
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 hash of the UTF-8 bytes, 64 characters long.
    /// </summary>
    private static string Digest(string text) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
}

/// <summary>A saved profile that can stand as an exit node, and how many profiles carry its name.</summary>
public sealed record AetherExitNode(string Name, int Profiles);
