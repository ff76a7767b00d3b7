using ServiceLib.Models.Entities;

namespace ServiceLib.Aether;

/// <summary>
/// The target strategy an Aether outbound applies.
/// </summary>
public static class AetherOutbound
{
    /// <summary>The dual-stack forced strategy.</summary>
    public const string ForceIPv4v6 = "ForceIPv4v6";

    /// <summary>
    /// Traffic that leaves through WARP defaults to the dual-stack force;
    /// everything else keeps the strategy as is.
    /// </summary>
    public static string DefaultTargetStrategy(ProfileItem profile)
        => AetherCore.LeavesThroughWarp(profile) ? ForceIPv4v6 : "AsIs";

    /// <summary>
    /// The strategy applied to the traffic the profile denotes, or
    /// <c>null</c> when it is "AsIs".
    /// </summary>
    public static string? TargetStrategyOf(ProfileItem profile)
    {
        // A whitespace-only or null TargetStrategy counts as unset and falls through to the
        // default, the same test KeepsTargetStrategyBehindAHop uses.
        var value = profile.TargetStrategy?.Trim();
        var strategy = string.IsNullOrEmpty(value) ? DefaultTargetStrategy(profile) : value;

        // "AsIs" in any casing, whether typed or defaulted, maps to null so callers can omit the
        // setting entirely.
        return strategy.Equals("AsIs", StringComparison.OrdinalIgnoreCase) ? null : strategy;
    }

    /// <summary>
    /// Whether the profile asked for a strategy of its own, which is then
    /// kept behind a hop as well.
    /// </summary>
    public static bool KeepsTargetStrategyBehindAHop(ProfileItem profile)
        => !string.IsNullOrWhiteSpace(profile.TargetStrategy);

    /// <summary>
    /// The strategy Aether applies, given the one the profile asked for.
    /// ralraRia vocabulary is the "Use" family ("UseIP", "UseIPv4", ...), where
    /// Aether's is "Force" ("ForceIP", "ForceIPv4"); the two mean the same.
    /// Anything unrecognised falls back to "ForceIP".
    /// </summary>
    public static string ForcedStrategyOf(string strategy)
    {
        // Only the prefix is rewritten: "UseIPv4" becomes "ForceIPv4" and "forceipv6" becomes
        // "Forceipv6". A null or empty input becomes an empty string that matches nothing below.
        var forced = (strategy?.Trim() ?? string.Empty) switch
        {
            var candidate when candidate.StartsWith("Use", StringComparison.OrdinalIgnoreCase) => "Force" + candidate["Use".Length..],
            var candidate when candidate.StartsWith("Force", StringComparison.OrdinalIgnoreCase) => "Force" + candidate["Force".Length..],
            _ => string.Empty,
        };

        // Only "Force" entries in Global.TargetStrategies are accepted, compared without case. The
        // list's own spelling is returned, so "Forceipv6" comes back in canonical casing. Anything
        // not in the list, including the empty string, yields "ForceIP".
        return Global.TargetStrategies.FirstOrDefault(known => known.StartsWith("Force", StringComparison.Ordinal)
                && known.Equals(forced, StringComparison.OrdinalIgnoreCase))
            ?? "ForceIP";
    }
}
