/*
 * Keeps the bypass switches, the fixed fragment variants and the learned records on the config,
 * plus one in-memory trial slot shared with the plan builder. CandidatesFor decides which variants
 * a server may get at all. Learned, Remember and Forget read and write records keyed by server id
 * and network key, at most one record per pair. SetTrial and Trial hold the candidate under test
 * behind a lock, so a plan built on another thread sees either the whole trial or none of it.
 */
namespace ServiceLib;

/// <summary>
/// In Direct mode, learning which tricks keep one server alive.
///
/// <para>The feature is opt-in. It is switched on through the bypass item in the config, and
/// each of its parts (calm tests, auto tune, direct fragment) has its own switch.</para>
///
/// <para>What is tunable is the TLS fragment variant itself, against one real server:
/// <c>tlshello</c> or every first write (<c>1-3</c>) on the TLS leg.</para>
///
/// <para>Only two things are learned: the variant that kept a server alive, and that nothing
/// was needed, which removes what was learned before.</para>
/// </summary>
public static class GardarexBypass
{
    /// <summary>
    /// Cap on stored records: when Remember pushes the list past it, only the records with the
    /// newest At survive, so 301 records become the 300 newest.
    /// </summary>
    public const int MaxLearned = 300;

    /// <summary>The network key used when learning is not kept per network.</summary>
    public const string AnyNetwork = "*";

    public const int CalmAtOnce = 12;

    /// <summary>
    /// The variant being tried right now. Not persisted: it is a candidate, and writing one to
    /// config.json is indistinguishable from a variant that worked.
    /// </summary>
    private static readonly System.Threading.Lock TrialLock = new();
    /// <summary>
    /// Null means no trial. A variant id that matches nothing in All, such as the empty id the
    /// tuner passes for a clean run, makes the plan drop that server's variant.
    /// </summary>
    private static (string ServerId, string Variant)? _trial;

    /// <summary>
    /// These ids are what learned records store and what Variant looks up, so renaming one makes
    /// stored records with the old id resolve to null and be ignored.
    /// </summary>
    public static readonly GardarexBypassVariant Fragment = new("fragment", new GardarexFragment("tlshello", "100-200", "10-20"));
    public static readonly GardarexBypassVariant FragmentFine = new("fragment-fine", new GardarexFragment("tlshello", "10-30", "5-15"));
    public static readonly GardarexBypassVariant FragmentTcp = new("fragment-tcp", new GardarexFragment("1-3", "50-100", "10-20"));

    public static IReadOnlyList<GardarexBypassVariant> All { get; } = [Fragment, FragmentFine, FragmentTcp];

    /// <summary>Quiet between calm variants.</summary>
    public static readonly TimeSpan CalmPause = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Returns null for a null or unknown id, which is how stale ids in config are skipped.
    /// </summary>
    public static GardarexBypassVariant? Variant(string? id) => All.FirstOrDefault(v => v.Id == id);

    /// <summary>
    /// Mutates the config by attaching an empty item when none exists, so callers can write through
    /// the result.
    /// </summary>
    public static GardarexBypassItem Item(Config config) => config.GardarexBypassItem ??= new GardarexBypassItem();

    /// <summary>
    /// A null config or a missing item both count as off.
    /// </summary>
    public static bool On(Config? config) => config?.GardarexBypassItem?.Enabled == true;

    /// <summary>
    /// The null-forgiving access holds because On is true only when the item exists.
    /// </summary>
    public static bool Calm(Config config) => On(config) && config.GardarexBypassItem!.CalmTests;

    /// <summary>The auto tune, gated on the mode's switch exactly like Calm.</summary>
    public static bool AutoTune(Config config) => On(config) && config.GardarexBypassItem!.AutoTune;

    /// <summary>
    /// Gated on On the same way as Calm and AutoTune.
    /// </summary>
    public static bool DirectFragment(Config config) => On(config) && config.GardarexBypassItem!.DirectFragment;

    /// <summary>The current network's id when learning is per network, otherwise <see cref="AnyNetwork"/>.</summary>
    public static string NetworkKey(Config config)
        => Item(config).PerNetwork && GardarexNetworkId.Current.IsNotEmpty() ? GardarexNetworkId.Current! : AnyNetwork;

    /// <summary>
    /// The mode is TLS-only, checked on the profile's own stream type so QUIC-based transports
    /// are never offered a variant. <paramref name="core"/> narrows the list: under sing-box
    /// only the plain fragment is tried.
    /// </summary>
    public static IReadOnlyList<GardarexBypassVariant> CandidatesFor(ProfileItem node, ECoreType core)
    {
        // Group, custom, outbound and these protocols get an empty list, so the tuner has at most
        // the clean run to try for them.
        if (node.ConfigType.IsGroupType() || node.ConfigType is EConfigType.Custom or EConfigType.Outbound
            || node.ConfigType is EConfigType.Hysteria2 or EConfigType.TUIC or EConfigType.WireGuard or EConfigType.Naive or EConfigType.Masque)
        {
            return Array.Empty<GardarexBypassVariant>();
        }

        // Only TLS or Reality security qualifies; any other value, including none, gets no
        // variants.
        if (node.StreamSecurity is not (Global.StreamSecurity or Global.StreamSecurityReality))
        {
            return Array.Empty<GardarexBypassVariant>();
        }

        // KCP and QUIC transports are excluded even when the security is TLS.
        if (node.GetNetwork() is "kcp" or "quic")
        {
            return Array.Empty<GardarexBypassVariant>();
        }

        // sing-box only gets the plain fragment.
        if (core == ECoreType.sing_box)
        {
            return [Fragment];
        }

        // Reality starts with the TCP fragment and skips the plain one.
        return node.StreamSecurity == Global.StreamSecurityReality
            ? [FragmentTcp, FragmentFine]
            : [Fragment, FragmentFine, FragmentTcp];
    }

    /// <summary>
    /// Remember keeps one record per server and network, so the first match is the only one; a
    /// stored id unknown to All yields null.
    /// </summary>
    public static GardarexBypassVariant? Learned(Config config, string serverId, string network)
        => Variant(Item(config).Learned?.FirstOrDefault(l => l.ServerId == serverId && l.Network == network)?.Variant);

    public static void Remember(Config config, string serverId, string network, string variant, long? now = null)
    {
        // Creates the list on first use, since ForgetAll leaves it null.
        var learned = Item(config).Learned ??= [];
        // Dropping the old record first keeps one per server and network, so remembering again
        // replaces the variant and refreshes At.
        learned.RemoveAll(l => l.ServerId == serverId && l.Network == network);
        learned.Add(new GardarexBypassLearned { ServerId = serverId, Network = network, Variant = variant, At = now ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        if (learned.Count > MaxLearned)
        {
            // Ordering by At keeps the MaxLearned newest records and removes the rest from the
            // list in place.
            var keep = learned.OrderByDescending(l => l.At).Take(MaxLearned).ToHashSet();
            learned.RemoveAll(l => !keep.Contains(l));
        }
    }

    /// <summary>
    /// True only when at least one record was removed; false for a null list or no match.
    /// </summary>
    public static bool Forget(Config config, string serverId, string network)
        => (Item(config).Learned?.RemoveAll(l => l.ServerId == serverId && l.Network == network) ?? 0) > 0;

    /// <summary>
    /// Sets the list to null rather than clearing it; every reader treats null as empty.
    /// </summary>
    public static void ForgetAll(Config config) => Item(config).Learned = null;

    internal static void SetTrial(string? serverId, string? variant)
    {
        lock (TrialLock)
        {
            // A missing server id or a null variant clears the trial, but an empty variant string
            // still sets one.
            _trial = serverId.IsNotEmpty() && variant != null ? (serverId!, variant) : null;
        }
    }

    internal static (string ServerId, string Variant)? Trial
    {
        // Read under the same lock so both tuple fields come from one write.
        get { lock (TrialLock) { return _trial; } }
    }
}
