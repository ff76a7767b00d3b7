/*
 * Turns each subscription's partner card and subscription info into a lock state, and caches two
 * maps so UI code can ask synchronously: subscription id to lock state, and subscription id to
 * partner. The single instance refreshes once when it is created, and again whenever the partners
 * or the subscription info raise Changed. Every refresh runs under one gate, rebuilds both maps
 * from the database, swaps them in whole, and raises Changed only when something differs. Async
 * callers can skip the cache and read the database directly. Backups are pruned using a refresh
 * taken at that moment.
 */
using ServiceLib.Common;
using ServiceLib.Handler.Data;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using System.Threading;

namespace ServiceLib;

/// <summary>
/// The per-subscription policy the gardarex partner card carries.
///
/// Two flags, and they are independent:
///   Settings — the functions that would reconfigure the core are hidden.
///   HideUrl  — the subscription URL must not leak.
/// </summary>
public sealed record GardarexLockState(bool Settings, bool HideUrl, string? PartnerName)
{
    /// <summary>
    /// Every unlocked case returns this one instance, so callers can read its false flags without
    /// null checks.
    /// </summary>
    public static readonly GardarexLockState None = new(false, false, null);

    /// <summary>Something is hidden.</summary>
    public bool Any => Settings || HideUrl;

    /// <summary>Per-node functions that reconfigure the core. <see cref="HideUrl"/> locks them too.</summary>
    public bool UrlLocked => Settings || HideUrl;

    /// <summary>Reads the state from the partner card and the subscription info.</summary>
    public static GardarexLockState For(GardarexPartner? partner, SubInfoItem info)
        => For(partner?.Listing, partner?.Pack, info, partner?.Name);

    public static GardarexLockState For(GardarexPartnerListing? listing, GardarexPartnerPack? pack, SubInfoItem info, string? name)
    {
        // Without the listing's "lock" permission the result is None, whatever the info row or the
        // pack ask for.
        if (listing?.Allows("lock") != true)
        {
            return None;
        }

        // Settings are hidden when either the info row or the pack asks for it, but HideUrl comes
        // only from the info row. For example, info.HideUrl set with no pack lock gives (false,
        // true, name). A new state is built only when one flag is set, and the listing's name is
        // used when no name was passed.
        bool hideSettings = info?.HideSettings == true || pack?.Lock == true;
        bool hideUrl      = info?.HideUrl == true;
        return hideSettings || hideUrl
            ? new GardarexLockState(hideSettings, hideUrl, name ?? listing.Name)
            : None;
    }
}

/// <summary>
/// Reads the card from each subscription and serves it to the UI synchronously.
///
/// The UI needs the answer synchronously and on the UI thread, but the answer lives in the database. So it is
/// cached: reloaded at start-up and whenever the partners or the subscription info change.
/// </summary>
public sealed class GardarexLocks
{
    /// <summary>
    /// Lazy creation makes the constructor, with its event hooks and first refresh, run once on
    /// first use.
    /// </summary>
    public static GardarexLocks Instance => _instance.Value;
    private static readonly Lazy<GardarexLocks> _instance = new(() => new());
    private GardarexLocks()
    {
        // The returned tasks are discarded; RefreshAsync logs its own exceptions, so nothing
        // escapes these handlers. Until the first refresh finishes, both maps are empty and every
        // subscription reads as unlocked.
        GardarexPartners.Instance.Changed += () => _ = RefreshAsync();
        SubInfoManager.Instance.Changed += _ => RefreshAsync();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Both maps are replaced whole and never changed after they are published. They are volatile
    /// so that a reader on another thread sees the newest complete map.
    /// </summary>
    private volatile IReadOnlyDictionary<string, GardarexLockState> _bySub = new Dictionary<string, GardarexLockState>();
    private volatile IReadOnlyDictionary<string, GardarexPartner> _partnerBySub = new Dictionary<string, GardarexPartner>();
    /// <summary>
    /// Lets one refresh run at a time, so overlapping triggers cannot interleave their reads and
    /// swaps.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>The partner card a row's subscription carries, or <c>null</c> if it carries none.</summary>
    public GardarexPartner? PartnerOf(string subId)
        => subId.IsNotEmpty() && _partnerBySub.TryGetValue(subId, out GardarexPartner? partner) ? partner : null;

    /// <summary>All cached subscription partners. Read on the UI thread.</summary>
    public IReadOnlyDictionary<string, GardarexPartner> Partners => _partnerBySub;

    /// <summary>
    /// Raised on whatever thread ran the refresh, and only when a lock state or a partner
    /// assignment differs from the previous maps.
    /// </summary>
    public event Action? Changed;

    /// <summary>The lock state of one subscription's card right now, from the cache. Read on the UI thread.</summary>
    public GardarexLockState ForSub(string subId)
        => subId.IsNotEmpty() && _bySub.TryGetValue(subId, out GardarexLockState? state) ? state : GardarexLockState.None;

    /// <summary>
    /// Only the Settings flag counts here; a subscription that only hides its URL returns false.
    /// </summary>
    public bool Hides(ProfileItem item) => ForSub(item?.Subid).Settings;
    public bool Hides(string subId) => ForSub(subId).Settings;

    /// <summary>Reads one subscription's card now, from the database row behind it.</summary>
    public async Task<GardarexLockState> ForSubAsync(string subId)
    {
        if (subId.IsNullOrEmpty())
        {
            return GardarexLockState.None;
        }

        try
        {
            // Loads partners and subscription info before reading them, so the answer reflects the
            // database rather than the cache.
            await SubInfoManager.Instance.LoadAsync();
            await GardarexPartners.Instance.LoadAsync();
            SubItem? sub = await ConfigDbQuery.GetSubItem(subId);
            return sub == null
                ? GardarexLockState.None
                : GardarexLockState.For(GardarexPartners.Instance.ForSubscription(sub), SubInfoManager.Instance.Get(sub.Id));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GardarexLocks", ex);
            // If the database read fails, the cached answer is returned instead of failing the
            // caller.
            return ForSub(subId);
        }
    }

    /// <summary>Whether any of these rows sits in a subscription whose partner hides settings. A group counts too — its
    /// members are checked as well.</summary>
    public async Task<bool> AnyClosedAsync(IEnumerable<ProfileItem> items)
    {
        // Remembers each subscription's answer for this call, so many rows from one subscription
        // cost one database read.
        Dictionary<string, bool> known = new(StringComparer.Ordinal);
        async Task<bool> ClosedAsync(string subId)
        {
            if (subId.IsNullOrEmpty())
            {
                return false;
            }
            if (known.TryGetValue(subId, out bool v))
            {
                return v;
            }
            return known[subId] = (await ForSubAsync(subId)).Settings;
        }

        foreach (ProfileItem item in items)
        {
            if (await ClosedAsync(item.Subid))
            {
                return true;
            }
            // A group's own subscription is checked first, then the subscription of each member
            // returned for it. The first closed one ends the search.
            if (item.ConfigType.IsGroupType())
            {
                foreach (ProfileItem child in await GroupMembersAsync(item))
                {
                    if (await ClosedAsync(child.Subid))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    private static async Task<List<ProfileItem>> GroupMembersAsync(ProfileItem group)
    {
        try
        {
            return (await GroupProfileManager.GetChildProfileItems(group)).Item1;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GardarexLocks", ex);
            // A failure to list members is logged and treated as an empty group, so it never
            // counts as closed.
            return [];
        }
    }

    /// <summary>Removes the locked subscriptions' profiles and, when the subscription hides its URL, the subscription
    /// row itself, from a backup database.</summary>
    public async Task StripFromBackupAsync(string dbFile)
    {
        // Refreshes instead of reading the cache, so the backup is pruned by the locks as they
        // stand right now.
        IReadOnlyDictionary<string, GardarexLockState> closed = await RefreshLocksAsync();
        StripBackup(dbFile, closed);
    }

    internal static void StripBackup(string dbFile, IReadOnlyDictionary<string, GardarexLockState> closed)
    {
        // With no locks, or no file, nothing is touched.
        if (closed.Count == 0 || !File.Exists(dbFile))
        {
            return;
        }

        using SQLite.SQLiteConnection db = new(dbFile, storeDateTimeAsTicks: false);
        // Every subscription in the map loses its profiles, and only those with HideUrl also lose
        // their SubItem row. All deletes share one transaction.
        db.RunInTransaction(() =>
        {
            foreach ((string subId, GardarexLockState state) in closed)
            {
                db.Execute("DELETE FROM ProfileItem WHERE Subid = ?", subId);
                if (state.HideUrl)
                {
                    db.Execute("DELETE FROM SubItem WHERE Id = ?", subId);
                }
            }
        });
        // VACUUM runs after the commit because SQLite rejects it inside a transaction. It rebuilds
        // the file so deleted rows do not linger in free pages.
        db.Execute("VACUUM");
    }

    public async Task RefreshAsync()
    {
        try
        {
            await RefreshLocksAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GardarexLocks", ex);
        }
    }

    /// <summary>Rebuilds the closed-subscription map from the database and returns the snapshot (subId → state)
    /// taken under the refresh gate. Concurrent callers serialize on _refreshGate, so each sees a map its own
    /// database read produced.</summary>
    private async Task<IReadOnlyDictionary<string, GardarexLockState>> RefreshLocksAsync()
    {
        await _refreshGate.WaitAsync();
        try
        {
            await SubInfoManager.Instance.LoadAsync();
            await GardarexPartners.Instance.LoadAsync();

            List<SubItem> subs = await ConfigDbQuery.SubItems() ?? [];
            Dictionary<string, GardarexLockState> bySub = new(StringComparer.Ordinal);
            Dictionary<string, GardarexPartner> partnerBySub = new(StringComparer.Ordinal);
            // Rows without an Id are skipped. A partner is recorded for every subscription that
            // has one, but only states with a flag set enter the lock map, so a missing key means
            // unlocked.
            foreach (SubItem sub in subs.Where(s => s.Id.IsNotEmpty()))
            {
                GardarexPartner? partner = GardarexPartners.Instance.ForSubscription(sub);
                if (partner != null)
                {
                    partnerBySub[sub.Id] = partner;
                }

                GardarexLockState state = GardarexLockState.For(partner, SubInfoManager.Instance.Get(sub.Id));
                if (state.Any)
                {
                    bySub[sub.Id] = state;
                }
            }

            // Lock states are records and compare by value. Partners compare by reference, so a
            // reloaded partner object counts as a change even when its contents match.
            bool changed = bySub.Count != _bySub.Count
                        || bySub.Any(kv => !_bySub.TryGetValue(kv.Key, out GardarexLockState? prev) || prev != kv.Value)
                        || partnerBySub.Count != _partnerBySub.Count
                        || partnerBySub.Any(kv => !_partnerBySub.TryGetValue(kv.Key, out GardarexPartner? prev) || !ReferenceEquals(prev, kv.Value));

            _bySub = bySub;
            _partnerBySub = partnerBySub;
            // The maps are published before Changed fires, so handlers read the new values.
            if (changed)
            {
                Changed?.Invoke();
            }
            return bySub;
        }
        finally
        {
            _refreshGate.Release();
        }
    }
}
