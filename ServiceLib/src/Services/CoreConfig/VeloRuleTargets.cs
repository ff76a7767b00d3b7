/*
 * Rewrites routing rules whose policy names a configuration node as "node:{indexId}".
 * ReferencedIds scans the configured rule text, or the default rules, for such targets. Apply then
 * replaces each node policy with its target's tag and appends that target's proxies and groups to
 * lists the caller owns, once per id. Remap rewrites stored node policies in native rule sets and
 * in the rule text when IndexIds change. PolicyIndex is shared, so all three agree on which field
 * holds the policy.
 */
using System.Security.Cryptography;
using System.Text;
using ServiceLib.Common;
using ServiceLib.Models.Configs;

namespace ServiceLib.Services.CoreConfig;

/// <summary>
/// Routing rules may target a configuration node by IndexId (policy "node:{indexId}"). The platform rule
/// engine sees only standard tags, so the rule's policy is remapped to the tag of the node's generated rule
/// set before it is written.
/// </summary>
public static class VeloRuleTargets
{
    /// <summary>
    /// Policy prefix. The id is everything after it, so IdOf and NodePolicy reverse each other for
    /// valid ids.
    /// </summary>
    public const string Prefix = "node:";

    /// <summary>
    /// True only for the prefix followed by at least one ASCII letter, digit, '-' or '_'.
    /// "node:ab_1" passes, while "node:" and "node:a b" fail, and null yields false instead of
    /// throwing.
    /// </summary>
    public static bool IsNodePolicy(string policy)
        => policy != null
           && policy.StartsWith(Prefix, StringComparison.Ordinal)
           && policy.Length > Prefix.Length
           && policy.Substring(Prefix.Length).All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static string NodePolicy(string indexId) => Prefix + indexId;

    /// <summary>
    /// Assumes IsNodePolicy has already been checked; a string shorter than the prefix makes
    /// Substring throw.
    /// </summary>
    public static string IdOf(string policy) => policy.Substring(Prefix.Length);

    /// <summary>
    /// Tag identifying the rule set generated for one node: a short SHA-256 digest of its IndexId, so the
    /// same node keeps the same tag on every regeneration.
    /// </summary>
    public static string Tag(string indexId) => $"rule_{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(indexId))).Substring(0, 10).ToLowerInvariant()}";

    // ReSharper disable once CognitiveComplexity
    /// <summary>
    /// Node-targeted policies referenced by enabled rules. Malformed rule lines are skipped; the generation
    /// pipeline validates rules strictly.
    /// </summary>
    public static List<string> ReferencedIds(Config config)
    {
        // Falls back to the default rules when NullIfEmpty gives null, so a blank setting still
        // reports the nodes the defaults reference.
        var rules = config.CoreBasicItem.VeloRoutingRules.NullIfEmpty() ?? VeloRoutingConfig.DefaultRules;
        var result = new List<string>();
        foreach (var raw in rules.Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines and lines starting with '#' or ';' are comments, not rules.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';'))
                continue;

            string[] parts;
            try
            {
                parts = VeloRoutingConfig.SplitRule(line);
            }
            catch (FormatException)
            {
                // A line that SplitRule rejects is ignored here instead of aborting the scan.
                continue;
            }

            var policyIndex = PolicyIndex(parts);
            // Rules too short to hold a policy field are skipped; for example, a bare "FINAL" has
            // no field 1.
            if (parts.Length > policyIndex && IsNodePolicy(parts[policyIndex]))
            {
                result.Add(IdOf(parts[policyIndex]));
            }
        }

        // Duplicates collapse, so an id used by several rules is reported once.
        return result.Distinct().ToList();
    }

    /// <summary>FINAL has no match field, so its policy is the second field; other rules carry it in the third.</summary>
    private static int PolicyIndex(string[] parts)
        => parts.Length > 0 && parts[0] == "FINAL" ? 1 : 2;

    /// <summary>
    /// Non-node rules pass through unchanged. A node rule gets its target's Tag, or "proxy" when
    /// targets has no entry for the id. The first rule naming an id appends that target's Proxies
    /// and Groups to the caller's lists; later rules naming it only reuse the tag.
    /// </summary>
    public static List<string> Apply(
        IEnumerable<string> rules,
        IReadOnlyDictionary<string, VeloRuleTarget> targets,
        List<string> proxies,
        List<string> groups)
    {
        // Ids whose proxies and groups have already been appended.
        var emitted = new HashSet<string>();
        var result = new List<string>();
        foreach (var rule in rules)
        {
            var parts = VeloRoutingConfig.SplitRule(rule);
            var policyIndex = PolicyIndex(parts);
            if (parts.Length <= policyIndex || !IsNodePolicy(parts[policyIndex]))
            {
                result.Add(rule);
                continue;
            }

            var id = IdOf(parts[policyIndex]);
            var tag = "proxy";
            if (targets.TryGetValue(id, out var target))
            {
                tag = target.Tag;
                if (emitted.Add(id))
                {
                    proxies.AddRange(target.Proxies);
                    groups.AddRange(target.Groups);
                }
            }

            // The last occurrence of the comma-prefixed policy token is replaced by the tag; the rest of the
            // line is kept as written.
            var token = "," + parts[policyIndex];
            var index = rule.LastIndexOf(token, StringComparison.Ordinal);
            // Example: in "TYPE,value,node:a" the token's comma is at index 10. The code keeps
            // "TYPE,value," and puts the tag where "node:a" was, giving "TYPE,value,rule_…".
            result.Add(string.Concat(rule.AsSpan(0, index + 1), tag, rule.AsSpan(index + 1 + parts[policyIndex].Length)));
        }

        return result;
    }

    /// <summary>
    /// Rebinds node-targeted policies of the native rule sets and of the routing rules to their successor
    /// IndexIds. Returns whether anything changed.
    /// <paramref name="map"/> is old IndexId → new IndexId.
    /// </summary>
    public static bool Remap(Config config, IReadOnlyDictionary<string, string> map)
    {
        var changed = false;
        // Native rule-set items are edited in place; a null list is treated as empty.
        foreach (var item in config.CoreBasicItem.NativeRuleSets ?? [])
        {
            if (IsNodePolicy(item.Policy) && map.TryGetValue(IdOf(item.Policy), out var id))
            {
                item.Policy = NodePolicy(id);
                changed = true;
            }
        }

        var veloRules = config.CoreBasicItem.VeloRoutingRules;
        if (!veloRules.IsNullOrEmpty())
        {
            // Each line is checked against the map entries in enumeration order. The first entry
            // whose token matches is replaced and no other entry is tried, so a line changes at
            // most once.
            var remapped = veloRules.Split('\n')
                .Select(line =>
                {
                    foreach (var (old, id) in map)
                    {
                        // The policy token must end the line or a comma-separated field; a match field whose
                        // text merely ends with the node policy is left alone.
                        var token = "," + NodePolicy(old);
                        var index = line.LastIndexOf(token, StringComparison.Ordinal);
                        var end = index + token.Length;
                        // Only the last occurrence is tested. With map a→b, "TYPE,v,node:a"
                        // becomes "TYPE,v,node:b", while "TYPE,v,node:ab" is kept because the
                        // character after the token is 'b'.
                        if (index >= 0 && (end == line.Length || line[end] == ',' || (line[end] == '\r' && end == line.Length - 1)))
                        {
                            return string.Concat(line.AsSpan(0, index + 1), NodePolicy(id), line.AsSpan(end));
                        }
                    }

                    return line;
                })
                .ToList();
            var joined = string.Join("\n", remapped);
            // Lines are split and rejoined on '\n' alone, so untouched text round-trips exactly
            // and this comparison shows whether any line changed.
            if (joined != veloRules)
            {
                config.CoreBasicItem.VeloRoutingRules = joined;
                changed = true;
            }
        }

        return changed;
    }
}
