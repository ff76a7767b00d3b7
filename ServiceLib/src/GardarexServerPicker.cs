/*
 * Ranks and selects servers that callers describe through delegates, so the class keeps no state
 * of its own beyond its limits. Replacements sorts the other visible servers into country and
 * subscription groups, PickFastest chooses a single responder, and Candidates builds the capped
 * menu list. Remember maintains a most-recent-first id list that the caller owns and later passes
 * to Candidates as recent. A delay of zero or less counts as no reply everywhere.
 */
namespace ServiceLib;

/// <summary>
/// The server picking logic
/// </summary>
public static class GardarexServerPicker
{
    /// <summary>
    /// How old a measurement may be and still count as current
    /// </summary>
    public static readonly TimeSpan FreshWindow = TimeSpan.FromMinutes(30);

    /// <summary>
    /// How many candidates the list menu gets, at the most
    /// </summary>
    public const int MaxCandidates = 24;

    /// <summary>
    /// How many responders the quickest set keeps
    /// </summary>
    public const int QuickestCandidates = 12;

    /// <summary>
    /// How many recently picked servers it remembers
    /// </summary>
    public const int MaxRecent = 8;

    /// <summary>
    /// The replacements for a server: servers of the same country from the same
    /// subscription, those of that country from other subscriptions, and the
    /// rest of the same subscription
    /// </summary>
    public static GardarexReplacements Replacements(ProfileItem current, IEnumerable<ProfileItem> all, Func<ProfileItem, string> country, Func<ProfileItem, bool> hidden)
    {
        // An empty country code leaves fromSub and other empty, so theRest then holds every other
        // visible server of the subscription.
        var code = country(current);
        var alts = all.Where(p => p.IndexId != current.IndexId && !hidden(p)).ToList();
        // A null Subid counts as empty, so servers without a subscription match one another;
        // theRest, however, stays empty when the current server has none.
        var fromSub = alts.Where(p => string.Equals(p.Subid ?? string.Empty, current.Subid ?? string.Empty, StringComparison.Ordinal) && code.IsNotEmpty() && string.Equals(country(p), code, StringComparison.OrdinalIgnoreCase)).ToList();
        var other = alts.Where(p => !string.Equals(p.Subid ?? string.Empty, current.Subid ?? string.Empty, StringComparison.Ordinal) && code.IsNotEmpty() && string.Equals(country(p), code, StringComparison.OrdinalIgnoreCase)).ToList();
        var theRest = current.Subid.IsNotEmpty() ? alts.Where(p => string.Equals(p.Subid ?? string.Empty, current.Subid ?? string.Empty, StringComparison.Ordinal) && !(code.IsNotEmpty() && string.Equals(country(p), code, StringComparison.OrdinalIgnoreCase))).ToList() : new List<ProfileItem>();
        return new GardarexReplacements(fromSub, other, theRest);
    }

    /// <summary>
    /// The quickest server in a group, never one that does not reply, the
    /// reliable ones before the others; null when none replies
    /// </summary>
    /// <remarks>
    /// With measurement times given, only figures within <see cref="FreshWindow" />
    /// of the newest one count
    /// </remarks>
    public static T? PickFastest<T>(IEnumerable<T> items, Func<T, int> delay, Func<T, bool> unreliable, Func<T, DateTime?>? measuredAt = null) where T : class
    {
        var reply = items.Where(m => delay(m) > 0).ToList();
        // A nullable Max yields null when no time is known or nothing replied, and then every
        // responder counts.
        if (measuredAt is not null && reply.Select(measuredAt).Max() is { } newest)
        {
            // With the newest at 12:40, a figure from 12:15 stays and one from 12:05 (35 minutes
            // older) drops, as does any responder without a time.
            reply = reply.Where(m => measuredAt(m) is { } at && newest - at <= FreshWindow).ToList();
        }
        // MinBy gives null on an empty set, so unreliable responders are used only when no
        // reliable one replied.
        return reply.Where(m => !unreliable(m)).MinBy(delay) ?? reply.MinBy(delay);
    }

    /// <summary>
    /// The candidates of the list menu: the quickest ones first, then the
    /// favorites and the recent picks, kept to <see cref="MaxCandidates" />
    /// </summary>
    public static List<T> Candidates<T>(IEnumerable<T> all, IEnumerable<T> favorites, IReadOnlyCollection<string> recent, Func<T, string?> id, Func<T, int> delay, Func<IEnumerable<T>, IEnumerable<T>> distinct)
    {
        var list = all.ToList();
        // GroupBy keeps the first item per id in order of first appearance, so a quick server
        // keeps its slot ahead of its favorite or recent copy; recent ones follow the order of
        // all, not of recent.
        return distinct(list.Where(m => delay(m) > 0)
            .OrderBy(delay)
            .Take(QuickestCandidates)
            .Concat(favorites)
            .Concat(list.Where(m => recent.Contains(id(m)))))
            .GroupBy(id)
            .Select(g => g.First())
            .Take(MaxCandidates)
            .ToList();
    }

    /// <summary>
    /// Records a pick at the top of the recent list, true when it had to
    /// </summary>
    public static bool Remember(List<string> recent, string? indexId)
    {
        // An id already on top changes nothing and returns false, so callers can skip saving.
        if (indexId.IsNullOrEmpty() || recent.FirstOrDefault() == indexId)
        {
            return false;
        }
        // Removing first keeps each id once; with eight ids, a ninth pushes the oldest off in the
        // trim below.
        recent.Remove(indexId!);
        recent.Insert(0, indexId!);
        if (recent.Count > MaxRecent)
        {
            recent.RemoveRange(MaxRecent, recent.Count - MaxRecent);
        }
        return true;
    }
}
