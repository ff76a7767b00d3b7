using ServiceLib.Enums;
using ServiceLib.Handler.Builder;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;

namespace ServiceLib.Aether;

/// <summary>
/// Picks the items of a speed-test batch that must run on the Aether core.
///
/// <para>An item qualifies when it is an Aether chain, a group holding one, or a plain item
/// whose subscription names an Aether neighbour or a neighbour that does not resolve.</para>
/// </summary>
public sealed class AetherTestCandidates
{
    /// <summary>
    /// An instance reading subscriptions, neighbours and group members from the stores.
    /// </summary>
    public static AetherTestCandidates FromDatabase() => new(
        subscription: subId => AppManager.Instance.GetSubItem(subId),
        profileNamed: subscriptionName => CoreConfigContextBuilder.FindSubscriptionNeighbourAsync(subscriptionName),
        members: async group => (await GroupProfileManager.GetAllChildProfileItems(group)).Values,
        // Whether the config builder's validation rejects the item.
        refused: async profile => !(await CoreConfigContextBuilder.Build(
            AppManager.Instance.Config, profile, false, false)).ValidatorResult.Success);

    private readonly Func<string, Task<SubItem?>> _subscription;
    private readonly Func<string, Task<ByName<ProfileItem>>>? _profileNamed;
    private readonly Func<ProfileItem, Task<IEnumerable<ProfileItem>>>? _members;

    // Items not on the Xray core leave the batch only when this refuses them.
    private readonly Func<ProfileItem, Task<bool>>? _refused;

    // A subscription's chain is read once no matter how many items it underlies.
    private readonly Dictionary<string, SubscriptionChain> _subscriptions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Neighbour> _names = new(StringComparer.Ordinal);

    public AetherTestCandidates(
        Func<string, Task<SubItem?>> subscription,
        Func<string, Task<ByName<ProfileItem>>>? profileNamed,
        Func<ProfileItem, Task<IEnumerable<ProfileItem>>>? members,
        Func<ProfileItem, Task<bool>>? refused = null)
    {
        _subscription = subscription;
        _profileNamed = profileNamed;
        _members = members;
        _refused = refused;
    }

    /// <summary>
    /// The Aether items of a batch, removed from it.
    /// </summary>
    public async Task<List<ServerTestItem>> TakeAsync(ESpeedActionType actionType, List<ServerTestItem> items)
    {
        var taken = new List<ServerTestItem>();
        foreach (var item in items)
        {
            // For an Aether core test, only the item's own config type counts; subscriptions,
            // groups and the refusal check are not consulted.
            var leaves = actionType == ESpeedActionType.AetherCoreTest
                ? item.ConfigType == EConfigType.Aether
                : await LeavesTheBatchAsync(item);

            if (leaves)
            {
                taken.Add(item);
            }
        }

        if (taken.Count > 0)
        {
            // Matched by reference, so an item equal by value but not taken stays in the batch.
            var holds = new HashSet<ServerTestItem>(taken, ReferenceEqualityComparer.Instance);
            // Removal happens after the loop so the loop never iterates a list being changed.
            items.RemoveAll(holds.Contains);
        }

        return taken;
    }

    /// <summary>
    /// Whether <paramref name="profile"/> holds an Aether chain, or stands in a subscription
    /// whose neighbour holds one.
    /// </summary>
    public async Task<bool> NeedsAetherAsync(ProfileItem profile)
    {
        if (await HoldsAetherAsync(profile).ConfigureAwait(false))
        {
            return true;
        }

        var chain = await ChainOfAsync(profile).ConfigureAwait(false);
        return chain.HoldsAether;
    }

    /// <summary>
    /// <see cref="TakeAsync"/>'s leave-the-batch test for one item.
    ///
    /// An item whose subscription names an unresolved neighbour leaves too.
    /// </summary>
    private async Task<bool> LeavesTheBatchAsync(ServerTestItem item)
    {
        var xray = item.CoreType == ECoreType.Xray;
        // Without a refusal check, items on other cores never leave.
        if (!xray && _refused == null)
        {
            return false;
        }

        // An item with no profile is judged by its config type alone.
        var profile = item.Profile ?? new ProfileItem { ConfigType = item.ConfigType };
        bool candidate;
        if (await NeedsAetherAsync(profile).ConfigureAwait(false))
        {
            candidate = true;
        }
        else
        {
            var chain = await ChainOfAsync(profile).ConfigureAwait(false);
            // An unresolved neighbour qualifies as well, though no Aether chain was seen.
            candidate = chain.Unresolved;
        }

        if (!candidate)
        {
            return false;
        }

        // Xray items leave once they are candidates; other cores leave only when the refusal check
        // rejects them.
        return xray || (_refused != null && await _refused(profile).ConfigureAwait(false));
    }

    /// <summary>
    /// Whether <paramref name="profile"/> is an Aether chain, or a group holding one.
    /// </summary>
    private async Task<bool> HoldsAetherAsync(ProfileItem profile)
    {
        if (profile.ConfigType == EConfigType.Aether)
        {
            return true;
        }

        if (!profile.ConfigType.IsGroupType())
        {
            return false;
        }

        // _members must be set whenever a group is checked, or this throws.
        var members = await _members!(profile).ConfigureAwait(false);
        return members.Any(member => member.ConfigType == EConfigType.Aether);
    }

    /// <summary>
    /// The neighbour chain of <paramref name="profile"/>'s subscription, cached per subscription.
    /// </summary>
    private async Task<SubscriptionChain> ChainOfAsync(ProfileItem profile)
    {
        // With no subscription, or a Custom item, the default chain is neither Aether nor
        // unresolved.
        if (profile.Subid.IsNullOrEmpty() || profile.ConfigType == EConfigType.Custom)
        {
            return default;
        }

        if (!_subscriptions.TryGetValue(profile.Subid, out var chain))
        {
            chain = await SubscriptionChainAsync(profile.Subid).ConfigureAwait(false);
            // Cached per subscription id for the lifetime of this instance, so one instance serves
            // one batch's view of the stores.
            _subscriptions[profile.Subid] = chain;
        }

        return chain;
    }

    /// <summary>
    /// The subscription's two neighbour names, each resolved and checked for an Aether chain.
    ///
    /// A name that does not resolve marks the chain unresolved.
    /// </summary>
    private async Task<SubscriptionChain> SubscriptionChainAsync(string subId)
    {
        var subscription = await _subscription(subId).ConfigureAwait(false);
        if (subscription == null)
        {
            // A subscription that is missing counts as neither Aether nor unresolved.
            return default;
        }

        var unresolved = false;
        foreach (var raw in new[] { subscription.PrevProfile, subscription.NextProfile })
        {
            var wanted = KotlinText.TrimOrNull(raw);
            if (wanted.IsNullOrEmpty())
            {
                continue;
            }

            if (!_names.TryGetValue(wanted!, out var neighbour))
            {
                // Any lookup result other than exactly one profile, such as none or several, marks
                // the name unresolved.
                neighbour = await _profileNamed!(wanted!).ConfigureAwait(false) is ByName<ProfileItem>.One one
                    ? await HoldsAetherAsync(one.Value).ConfigureAwait(false) ? Neighbour.HoldsAether : Neighbour.Plain
                    : Neighbour.Unresolved;
                // Neighbour names are cached across subscriptions, so a name shared by several is
                // looked up only once.
                _names[wanted!] = neighbour;
            }

            if (neighbour == Neighbour.HoldsAether)
            {
                // Returns at the first Aether neighbour; for a later name, unresolved is not
                // checked.
                return new SubscriptionChain(true, unresolved);
            }

            unresolved |= neighbour == Neighbour.Unresolved;
            // No else: further names can still carry an Aether leaf.
        }

        return new SubscriptionChain(false, unresolved);
    }

    private readonly record struct SubscriptionChain(bool HoldsAether, bool Unresolved);

    private enum Neighbour
    {
        Plain,
        HoldsAether,
        Unresolved,
    }
}
