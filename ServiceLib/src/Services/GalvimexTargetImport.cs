/*
 * Imports and stages a chosen subscription, then returns the profile items it ends up with.
 * StageAsync first checks the URL and adds the subscription. It then finds the subscription record
 * by its exact URL, and either reuses profiles that are already present or hands a refresh
 * callback to RefreshTargetAsync. RefreshTargetAsync re-reads the profiles between the injected
 * retry waits until some appear. An empty list is the only signal that there is nothing to switch
 * to.
 */
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Services;

/// <summary>
/// The continuity boundary of a Galvimex connect (TRAY4): the target
/// subscription is imported then STAGED, not switched to; the one-click switch is
/// built from the returned profile items. Extracted from the connect flow (F2008a1b2)
/// so the bounded refresh-until-present recovery is testable without the UI.
/// </summary>
public static class GalvimexTargetImport
{
    /// <summary>
    /// Import-and-stage: add (or replace) the acknowledged target subscription,
    /// make sure its profiles are local (a user may already have added it), and
    /// refresh with bounded retry until the profiles are measurable. Returns the
    /// target's profile items — EMPTY means there is nothing to switch to safely
    /// (F2008a1b2: never restart into a nonexistent node).
    /// </summary>
    public static async Task<List<ProfileItem>> StageAsync(
        Config config, string url, bool proxy,
        IEnumerable<TimeSpan> retries, Func<TimeSpan, Task> delay, bool reuseStagedTarget = false)
    {
        // defense in depth (F2008a1b2): this is where a subscription GETS imported,
        // so every caller path must pass the pinned-host trust boundary here, not
        // only the targets that happen to arrive through the remote catalog.
        if (!GalvimexLogin.IsAcceptableSubscriptionUrl(url) || await ConfigHandler.AddSubItem(config, url) != 0)
        {
            // The URL check short-circuits, so AddSubItem is never called for a rejected URL, and
            // any nonzero result from it also ends staging with an empty list.
            return [];
        }
        var subs = await AppManager.Instance.SubItems();
        // The match is on the exact URL string, so if several subscriptions share the URL, the
        // first one returned wins.
        var target = subs.FirstOrDefault(s => s.Url == url);
        if (target is null || string.IsNullOrEmpty(target.Id))
        {
            return [];
        }
        // safe warm reuse (v0.0.23c a99): the dormant picker prestages the very target
        // Connect will switch to. When requested, use ONLY an existing non-empty target
        // and perform ZERO subscription network work. This must never mutate or delete
        // the user's configuration; a missing/empty target keeps the bounded refresh.
        if (reuseStagedTarget)
        {
            var existing = await AppManager.Instance.ProfileItems(target.Id);
            if (existing.Count > 0)
            {
                return existing;
            }
        }
        // The callback may report success several times, and the flag is OR-ed so that a single
        // success counts as imported; if none succeeds, Measure returns empty without reading any
        // profiles.
        return await RefreshTargetAsync(target.Id, retries, delay, async () =>
        {
            var imported = false;
            await SubscriptionHandler.UpdateProcess(
                config, target.Id, proxy, (ok, _) => { imported |= ok; return Task.CompletedTask; });
            return imported;
        });
    }

    /// <summary>
    /// Bounded refresh-until-present: re-measure the target's profiles between
    /// the given retry waits. Empty afterwards means no switch.
    /// </summary>
    public static async Task<List<ProfileItem>> RefreshTargetAsync(
        string targetId, IEnumerable<TimeSpan> retries, Func<TimeSpan, Task> delay, Func<Task<bool>> refresh)
    {
        if (string.IsNullOrEmpty(targetId))
        {
            return [];
        }

        // Profiles are read only after a successful refresh, so a failed refresh counts as "not
        // present" even when stale profiles exist.
        async Task<List<ProfileItem>> Measure()
            => await refresh() ? await AppManager.Instance.ProfileItems(targetId) : [];

        // One attempt is made before any wait, so the total number of attempts is the retry count
        // plus one; for example, with waits of 1s and 2s and nothing ever appearing, this makes
        // three measurements and two delays, then returns empty.
        var present = await Measure();
        foreach (var wait in retries)
        {
            // The check comes before the wait, so no delay is spent after a measurement that
            // already found profiles.
            if (present.Count > 0)
            {
                break;
            }
            await delay(wait);
            present = await Measure();
        }
        return present;
    }
}
