using ServiceLib.Models.Entities;

namespace ServiceLib.Aether;

/// <summary>
/// Outcome of resolving the configured exit node name against imported profiles. Only
/// <see cref="One"/> still carries a usable profile; the problem cases carry no payload so
/// callers branch once via type rather than juggling a nullable profile plus a flag.
/// </summary>
public abstract record ExitNodeLookup
{
    private ExitNodeLookup() { }

    /// <summary>
    /// Content holds the converted outbound text for Profile.
    /// </summary>
    public sealed record One(ProfileItem Profile, string Content) : ExitNodeLookup;

    /// <summary>The configured exit is a real resolution problem (absent, duplicated, or asked-for-but-invalid).</summary>
    public abstract record Problem : ExitNodeLookup
    {
        /// <summary>
        /// Key of the user-facing message for this problem.
        /// </summary>
        public abstract string MessageKey { get; }
    }

    public sealed record NotFound : Problem
    {
        public static readonly NotFound Instance = new();
        public override string MessageKey => "MsgAetherExitNodeNotFound";
    }

    public sealed record SameName : Problem
    {
        public static readonly SameName Instance = new();
        public override string MessageKey => "MsgAetherExitNodeDuplicate";
    }

    /// <summary>The exit yields no usable outbound.</summary>
    public sealed record NoOutbound : Problem
    {
        /// <summary>
        /// Never produced by Of; it only yields One, SameName or NotFound.
        /// </summary>
        public static readonly NoOutbound Instance = new();
        public override string MessageKey => "MsgAetherExitNodeUnusable";
    }

    /// <summary>The exit's ECH setting cannot actually run.</summary>
    public sealed record EchUnusable : Problem
    {
        /// <summary>
        /// Never produced by Of; it only yields One, SameName or NotFound.
        /// </summary>
        public static readonly EchUnusable Instance = new();
        public override string MessageKey => "MsgAetherExitNodeEchUnusable";
    }

    /// <summary>
    /// Pure mapping from the by-name search result and a converted exit's outbound text to
    /// the lookup outcome.
    /// </summary>
    public static ExitNodeLookup Of(
        ByName<ProfileItem> found,
        Func<ProfileItem, string?>? outboundText = null)
    {
        // Only One reaches AetherExit.ContentOf; Several maps to SameName, and None or any other
        // case maps to NotFound.
        return found switch
        {
            ByName<ProfileItem>.One { Value: var profile } => new One(profile, AetherExit.ContentOf(profile, outboundText)),
            ByName<ProfileItem>.Several => SameName.Instance,
            _ => NotFound.Instance,
        };
    }
}
