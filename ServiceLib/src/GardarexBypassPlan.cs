/*
 * Builds a snapshot of what a start will apply. From returns the shared Off value when the feature
 * is off; otherwise it maps the learned records for the current network key to known variants and
 * then overlays the trial from GardarexBypass. For then resolves a node's variant by its IndexId.
 */
namespace ServiceLib;

/// <summary>
/// What the Gardarex mode will do, captured once per start.
///
/// <para>The value is the switch positions and the variants for this network, and
/// <see cref="From"/> reads them from the config and the current trial only, which keeps an
/// answer from arriving under a different switch position.</para>
/// </summary>
/// <param name="Calm">Run the calm core rungs for this server.</param>
/// <param name="DirectFragment">A TLS fragment by itself, if nothing learned said otherwise.</param>
/// <param name="Variants">Variant per server, for this network only.</param>
public sealed record GardarexBypassPlan(
    bool Calm,
    bool DirectFragment,
    IReadOnlyDictionary<string, GardarexBypassVariant> Variants)
{
    /// <summary>
    /// One shared instance with an empty dictionary, returned whenever the feature is off.
    /// </summary>
    public static GardarexBypassPlan Off { get; } = new(false, false, new Dictionary<string, GardarexBypassVariant>());

    /// <summary>True when the mode would change nothing about this start.</summary>
    public bool IsOff => !Calm && !DirectFragment && Variants.Count == 0;

    /// <summary>
    /// A null node or an empty IndexId gives null, as does a server with no entry.
    /// </summary>
    public GardarexBypassVariant? For(ProfileItem? node)
        => node?.IndexId is { Length: > 0 } id && Variants.TryGetValue(id, out var v) ? v : null;

    public static GardarexBypassPlan From(Config config)
    {
        if (!GardarexBypass.On(config))
        {
            return Off;
        }

        var item = GardarexBypass.Item(config);
        var network = GardarexBypass.NetworkKey(config);
        var dict = new Dictionary<string, GardarexBypassVariant>();
        // Records for other network keys are skipped, so learning on one network never applies to
        // another.
        foreach (var l in item.Learned ?? [])
        {
            if (l.Network != network)
            {
                continue;
            }

            // Records whose stored id matches no known variant are left out instead of failing the
            // start.
            if (GardarexBypass.Variant(l.Variant) is { } v)
            {
                dict[l.ServerId] = v;
            }
        }

        // The variant on trial overrides what was learned for its server, without being saved.
        if (GardarexBypass.Trial is var trial && trial.HasValue)
        {
            // The trial is copied into a local once, so server and variant come from the same
            // snapshot.
            if (GardarexBypass.Variant(trial.Value.Variant) is { } v)
            {
                dict[trial.Value.ServerId] = v;
            }
            else
            {
                // A trial without a known variant runs the server clean.
                dict.Remove(trial.Value.ServerId);
            }
        }

        // The raw switches are used here because On was already checked at the top.
        return new GardarexBypassPlan(item.CalmTests, item.DirectFragment, dict);
    }
}
