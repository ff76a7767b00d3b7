/*
 * Picks one proxy candidate, or narrows a candidate list, using pure functions over the lists
 * passed in. InScope removes hidden servers and applies the scope's constraints. Best then applies
 * the named strategy, and both the stable and load branches fall back to Fastest when no candidate
 * qualifies. Recommended and RecommendedIn resolve operator-given names against the same list.
 * Stability turns a latency history into the sort keys used by the stable strategy.
 */
namespace ServiceLib;

public static class GardarexPartnerChoice
{
    /// <summary>
    ///     一条备注的注解:取 pack 里首个匹配的注解,再由 live 里匹配的注解覆盖它。
    /// </summary>
    public static GardarexServerNote Describe(IReadOnlyList<GardarexServerNote> pack, IReadOnlyList<GardarexServerNote>? live, string remarks, string address)
    {
        var note = pack.FirstOrDefault(n => n.Matches(remarks, address));
        var overlay = live?.FirstOrDefault(n => n.Matches(remarks, address));
        // When live is null or has no match, overlay is null and the pack note (possibly null) is
        // returned as is. Otherwise the result of laying the live note over it is used, unless
        // that result is null.
        return overlay?.Over(note) ?? note;
    }

    /// <summary>
    ///     策略挑选的范围:过滤隐藏候选,再按范围的分组、用途与指定服务器收窄。
    /// </summary>
    public static IReadOnlyList<GardarexCandidate> InScope(IEnumerable<GardarexCandidate> servers, GardarexActionScope? scope)
    {
        // The filters are chained lazily, so a candidate must pass every non-null criterion. A
        // null scope only removes hidden servers.
        IEnumerable<GardarexCandidate> pool = servers.Where(s => !s.Hidden);
        var group = scope?.Group;
        if (group != null)
        {
            // A candidate without a note never matches a group.
            pool = pool.Where(s => string.Equals(s.Note?.Group, group, StringComparison.CurrentCultureIgnoreCase));
        }

        var purpose = scope?.Purpose;
        if (purpose != null)
        {
            pool = pool.Where(s => s.Note?.HasPurpose(purpose) == true);
        }

        // An empty server list means no name restriction, not an empty result.
        if (scope is { Servers.Count: > 0 } named)
        {
            pool = pool.Where(s => named.Servers.Any(s.Is));
        }

        return pool.ToList();
    }

    /// <summary>
    ///     策略选择:`stable` 比历史,`load` 看探测到的 Load,其余只看实测延迟。
    /// </summary>
    public static GardarexChoice? Best(IReadOnlyList<GardarexCandidate> servers, string strategy)
    {
        switch (strategy)
        {
            case "stable":
                // Sample count is ordered first, so more non-timeout measurements beat a lower
                // median. For example, if A has 10 good samples with median 200 and B has 9 with
                // median 50, A is chosen. Median, spread and then higher priority only break ties.
                var steadiest = servers.Select(s => (s, stats: Stability(s.History)))
                    .Where(t => t.stats.n > 0)
                    .OrderByDescending(t => t.stats.n)
                    .ThenBy(t => t.stats.med)
                    .ThenBy(t => t.stats.spread)
                    .ThenByDescending(t => t.s.Priority)
                    .Select(t => t.s)
                    .FirstOrDefault();
                return steadiest != null ? new GardarexChoice(steadiest, GardarexChoiceReason.Steadiest) : Fastest(servers);
            case "load":
                // Only healthy candidates with a reported load and a non-negative delay qualify.
                // Among equal loads, a delay of 0 sorts as int.MaxValue, so it comes after any
                // measured delay.
                var least = servers.Where(s => s.Note?.Load is not null && s.Note?.Healthy == true && s.Delay >= 0)
                    .OrderBy(s => s.Note.Load!.Value)
                    .ThenBy(s => s.Delay > 0 ? s.Delay : int.MaxValue)
                    .ThenByDescending(s => s.Priority)
                    .FirstOrDefault();
                return least != null ? new GardarexChoice(least, GardarexChoiceReason.LeastLoaded) : Fastest(servers);
            default:
                // Any other strategy name uses latency alone.
                return Fastest(servers);
        }
    }

    /// <summary>只看实测延迟的最佳选择,不看 `Load` 或历史稳定性。</summary>
    public static GardarexChoice? Fastest(IReadOnlyList<GardarexCandidate> servers)
    {
        // A delay of 0 or below counts as unreachable and is excluded. Equal delays go to the
        // higher priority.
        var fastest = servers.Where(s => s.Delay > 0).OrderBy(s => s.Delay).ThenByDescending(s => s.Priority).FirstOrDefault();
        return fastest == null ? null : new GardarexChoice(fastest, GardarexChoiceReason.Fastest);
    }

    /// <summary>partner 偏好:按给定顺序逐个名字匹配,返回第一个可达的。</summary>
    public static GardarexChoice? Recommended(IReadOnlyList<string> recommended, IReadOnlyList<GardarexCandidate> servers)
    {
        // Name order is preference order. Only the first candidate matching each name is checked,
        // so another candidate with the same name is never tried even when the first has no delay.
        foreach (var name in recommended)
        {
            var server = servers.FirstOrDefault(s => s.Is(name));
            if (server is { Delay: > 0 })
            {
                return new GardarexChoice(server, GardarexChoiceReason.ByPartner);
            }
        }

        return null;
    }

    /// <summary>按指定名字保序取出所有匹配到的 partner 候选(去重)。</summary>
    public static IReadOnlyList<GardarexCandidate> RecommendedIn(IReadOnlyList<string> recommended, IReadOnlyList<GardarexCandidate> servers) =>
        recommended.Select(name => servers.FirstOrDefault(s => s.Is(name)))
            .Where(s => s != null)
            .Select(s => s!)
            .Distinct()
            .ToList();

    /// <summary>按连接名匹配 partner 候选。</summary>
    public static GardarexCandidate? Named(string nameOrHost, IReadOnlyList<GardarexCandidate> servers) => servers.FirstOrDefault(s => s.Is(nameOrHost));

    /// <summary>从实测历史算延迟稳定性 — n 是非超时测量数,med 是中位数,spread 是极差。</summary>
    public static (int n, int med, int spread) Stability(IReadOnlyList<int> history)
    {
        // Timeouts and other non-positive values are dropped before sorting.
        var good = (history ?? []).Where(d => d > 0).Order().ToList();
        if (good.Count == 0)
        {
            // MaxValue for the median and spread keeps an empty history last in any ascending
            // sort.
            return (0, int.MaxValue, int.MaxValue);
        }

        var mid = good.Count / 2;
        // For example, [120, -1, 80, 100, 90] gives good = [80, 90, 100, 120] and mid = 2. The
        // median is (90 + 100) / 2 = 95 and the spread is 40. Integer division truncates an odd
        // sum.
        var med = good.Count % 2 == 1 ? good[mid] : (good[mid - 1] + good[mid]) / 2;
        return (good.Count, med, good[^1] - good[0]);
    }
}
