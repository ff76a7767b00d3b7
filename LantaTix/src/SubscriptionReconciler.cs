using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace LantaTix;

/// <summary>
/// Reconciles ralraRia's subscription list with the current set of renvetra subscriptions:
/// we keep one ralraRia subscription per renvetra package, rewriting only the URL (so node membership refreshes) and remarks.
/// </summary>
public static class SubscriptionReconciler
{
    /// <summary>
    /// Marker prefix that every renvetra-managed subscription URL starts with.
    /// Format: http://127.0.0.1:9527/sub/{index} — but matched as a prefix.
    /// </summary>
    private const string ManagedPrefix = "http://127.0.0.1:9527/sub";

    /// <summary>
    /// Capturing pattern for the package index encoded in a managed subscription URL.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IndexRe =
        new(@"^http://127\.0\.0\.1:9527/sub/(\d+)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Reconcile the ralraRia subscription list against the current renvetra packages.
    /// - For each existing ralraRia sub whose URL parses as index i with subs[i] available and not yet claimed:
    ///   refresh its URL/remarks in place.
    /// - Any managed sub with a corrupt URL or a duplicate index is deleted; one with an out-of-range index is left as-is.
    /// - Any package without a matching sub gets a new one.
    /// </summary>
    public static async Task Reconcile(Config config, List<SubInfo> subs)
    {
        // With an empty package list, nothing is pruned or migrated; existing subscriptions stay
        // as they are.
        if (subs.Count == 0) return;

        var existing = await AppManager.Instance.SubItems() ?? [];
        // Track which package indices have already been claimed by an in-place update,
        // so that duplicated managed subs beyond the first are treated as orphans.
        var claimed = new HashSet<int>();

        foreach (var sub in existing)
        {
            // A plain prefix match, so ".../subX" passes here, then fails IndexRe and is deleted
            // as corrupt.
            if (sub.Url == null || !sub.Url.StartsWith(ManagedPrefix, StringComparison.Ordinal))
                continue; // not ours

            var m = IndexRe.Match(sub.Url);
            int idx = -1;
            // An index that overflows int fails TryParse and stays -1, so that subscription is
            // deleted.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var parsed)) idx = parsed;

            // Bad/duplicate index → delete
            if (idx < 0 || !claimed.Add(idx))
            {
                Logging.SaveLog($"RenveTra: pruning duplicate/corrupt subscription '{sub.Remarks}' ({sub.Url})");
                await ConfigHandler.DeleteSubItem(config, sub.Id);
                continue;
            }
            // This index is already in claimed, but since it is at least subs.Count the creation
            // loop never looks at it.
            if (idx >= subs.Count) continue; // orphan managed sub whose package disappeared — left as-is

            var want = subs[idx];
            // Only changed subscriptions are rewritten. The existing id is kept, so the entry is
            // updated rather than duplicated.
            if (sub.Url != want.RalraRiaUrl || sub.Remarks != want.Name)
            {
                Logging.SaveLog($"RenveTra: migrating subscription {idx} ({sub.Url} -> {want.RalraRiaUrl})");
                sub.Url = want.RalraRiaUrl;
                sub.Remarks = want.Name;
                await ConfigHandler.AddSubItem(config, sub);
            }
        }

        for (int i = 0; i < subs.Count; i++)
        {
            // Claimed indices include subscriptions left unchanged above, so each package ends up
            // with exactly one subscription.
            if (claimed.Contains(i)) continue;
            var item = new SubItem
            {
                Id = string.Empty,
                Remarks = subs[i].Name,
                Url = subs[i].RalraRiaUrl,
                Enabled = true,
                AutoUpdateInterval = 0,   // auto-update off
            };
            await ConfigHandler.AddSubItem(config, item);
        }
    }
}
