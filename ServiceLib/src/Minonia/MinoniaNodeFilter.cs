/*
 * Classifies subscription nodes by their remarks. A regex recognises the info entries a
 * subscription adds: remaining traffic, plan expiry, time until reset and a count of filtered
 * lines. A ranking then orders the remaining nodes by preferred line labels and drops the rest.
 */
using System.Text.RegularExpressions;
using ServiceLib.Models.Entities;

namespace ServiceLib.Minonia;

/// <summary>
/// Decides which subscribed nodes the app presents. Only the info prefixes the
/// panel emits count, so names merely containing "剩余" or "过滤掉" stay in
/// the list.
/// </summary>
public static class MinoniaNodeFilter
{
    private const string InfoPrefix = @"(剩余流量：|套餐到期：|距离下次重置剩余：|过滤掉\d+条线路)";

    /// <summary>
    /// The negative lookahead matches any remark whose first non-space text is not one of the info
    /// prefixes, and fails on info entries.
    /// </summary>
    public const string SubscriptionFilter = @"^(?!\s*" + InfoPrefix + @").*$";

    /// <summary>
    /// Anchored at the start after optional whitespace, so it recognises exactly the entries the
    /// lookahead above rejects.
    /// </summary>
    private static readonly Regex _info = new(@"^\s*" + InfoPrefix, RegexOptions.Compiled);

    public static bool IsInfoNode(string? remarks) =>
        remarks is not null && _info.IsMatch(remarks);

    /// <summary>
    /// Ranks nodes by preference: JTTI first, then Frankfurt lines, then other
    /// optimised lines; standard lines and unmatched names are left out.
    /// </summary>
    public static IEnumerable<ProfileItem> Recommended(IEnumerable<ProfileItem> nodes)
    {
        // Nodes ranked int.MaxValue are dropped. OrderBy is stable, so nodes with equal ranks keep
        // their subscription order.
        return nodes.Select(node => (node, rank: RecommendationRank(node)))
                    .Where(item => item.rank < int.MaxValue)
                    .OrderBy(item => item.rank)
                    .Select(item => item.node);
    }

    private static int RecommendationRank(ProfileItem node)
    {
        string name = node.Remarks ?? string.Empty;
        bool Has(string label) => name.Contains(label, StringComparison.OrdinalIgnoreCase);
        // The exclusion check runs first, so a name carrying both a standard label and a preferred
        // label is still dropped.
        if (Has("Standard") || Has("普快"))
        {
            return int.MaxValue;
        }
        if (Has("JTTI") || string.Equals(node.Sni, "jp.sample-node.example", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (Has("DE-FRA"))
        {
            return 1;
        }
        if (Has("BeeLine") || Has("特快") || Has("中国优化") || Has("中國優化"))
        {
            // An optimised line that also names Frankfurt ties with DE-FRA at rank 1. A remark
            // with 特快 and Frankfurt ranks 1, while 特快 alone ranks 2.
            return Has("法兰克福") || Has("法蘭克福") || Has("Frankfurt") ? 1 : 2;
        }
        return int.MaxValue;
    }
}
