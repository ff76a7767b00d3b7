/*
 * Turns partners' routing presets into stored routing items. Plan compares them with the stored
 * items and returns what to upsert, delete and activate; SyncAsync reads the store, applies that
 * plan and returns it. Items are matched by an id built from the partner id. Inside an item,
 * preset rules are told apart by their rule-id prefix, so rules a person added to a partner's item
 * survive a resync.
 */
using System.Threading.Tasks;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Data;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;

namespace ServiceLib;

/// <summary>
/// Keeps a routing item for each partner whose reviewed files carry routing rules. Every id
/// begins with <see cref="IdPrefix"/>, which is what lets a sync tell a partner's routing apart
/// from one the person wrote; the partner's rule ids begin with <see cref="RuleIdPrefix"/>.
/// </summary>
public static class GardarexPartnerRoutes
{
    public const string IdPrefix = "gardarex-partner-";
    public const string RuleIdPrefix = "gardarex-partner-rule-";
    /// <summary>
    /// Does not start with IdPrefix, so it is never mistaken for a partner's item.
    /// </summary>
    public const string FallbackId = "gardarex-all";

    public sealed record Changes(IReadOnlyList<RoutingItem> Upserts, IReadOnlyList<RoutingItem> Deletes,
        RoutingItem? Activate, bool ActiveChanged)
    {
        /// <summary>
        /// Activate is left out because it is only set when a delete happened.
        /// </summary>
        public bool Any => Upserts.Count > 0 || Deletes.Count > 0;
    }

    public static string Id(string partnerId) => IdPrefix + partnerId;

    public static bool IsPartnerRoute(string? routingId)
        => routingId?.StartsWith(IdPrefix, StringComparison.Ordinal) is true;

    public static string? PartnerOf(string? routingId)
        => IsPartnerRoute(routingId) ? routingId![IdPrefix.Length..] : null;

    /// A rule that sends all traffic: enabled, not a DNS rule, and not narrowed by domain, IP,
    /// process, protocol, inbound tag, network or port.
    public static bool IsCatchAll(RulesItem rule)
        => rule.Enabled
           && rule.RuleType != ERuleType.DNS
           && rule.Domain is not { Count: > 0 }
           && rule.Ip is not { Count: > 0 }
           && rule.Process is not { Count: > 0 }
           && rule.Protocol is not { Count: > 0 }
           && rule.InboundTag is not { Count: > 0 }
           && (rule.Network.IsNullOrEmpty()
               || rule.Network.Replace(" ", string.Empty) is "tcp,udp" or "udp,tcp")
           && (rule.Port.IsNullOrEmpty() || rule.Port.Trim() is "0-65535" or "1-65535");

    public static string Title(string partnerName) => string.Format(ResUI.GardarexPartnerRoutesName, partnerName);

    /// Works out what to write to bring the partners' routing items in line with their rules. An
    /// item is written only when its title, domain strategy or rules would change; items of
    /// partners that no longer carry rules are removed, and if one of them was active, the
    /// fallback routing, or else the first routing that is not a partner's, is activated instead.
    public static Changes Plan(IReadOnlyList<RoutingItem> existing, IEnumerable<GardarexPartner> partners)
    {
        var upserts = new List<RoutingItem>();
        var deletes = new List<RoutingItem>();
        var activeChanged = false;
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        // New items go after every existing one: with sorts 1 and 4 stored, the first new item
        // gets 5 and the next 6; with nothing stored they start at 1.
        var sort = (existing.Count > 0 ? existing.Max(t => t.Sort) : 0) + 1;

        foreach (var partner in partners)
        {
            // A partner without a routing preset is not added to wanted, so its stored item, if
            // any, is deleted below.
            if (partner.Features.Routing is not { } preset)
            {
                continue;
            }

            var id = Id(partner.Id);
            wanted.Add(id);

            var presetRules = preset.ToRules();
            for (var i = 0; i < presetRules.Count; i++)
            {
                // Ids follow position, "gardarex-partner-rule-0", "-1" and so on, so the serialized
                // set stays the same while the preset does.
                presetRules[i].Id = $"{RuleIdPrefix}{i}";
            }

            var current = existing.FirstOrDefault(t => t.Id == id);
            // From the stored item, only rules without the partner rule prefix are kept, and only
            // when they do not equal a preset rule apart from id. These rules are placed ahead of
            // the preset rules.
            var userRules = (JsonUtils.Deserialize<List<RulesItem>>(current?.RuleSet ?? string.Empty)
                             ?? [])
                .Where(r => r.Id?.StartsWith(RuleIdPrefix, StringComparison.Ordinal) is not true)
                .Where(r => !presetRules.Any(p => SameRule(p, r)))
                .ToList();
            var rules = userRules.Concat(presetRules).ToList();
            var ruleSet = JsonUtils.Serialize(rules, false, false);

            // Equality is on the serialized rule set, so any change in rule content or order
            // forces a write.
            if (current is not null
                && current.Remarks == Title(partner.Name)
                && current.DomainStrategy == preset.DomainStrategy
                && current.RuleSet == ruleSet)
            {
                continue;
            }

            var item = current is not null
                ? JsonUtils.DeepCopy(current)
                : new RoutingItem { Id = id, Sort = sort++, Enabled = true };
            item.Remarks = Title(partner.Name);
            item.DomainStrategy = preset.DomainStrategy;
            item.DomainStrategy4Singbox = string.Empty;
            item.Enabled = true;
            item.RuleSet = ruleSet;
            item.RuleNum = rules.Count;
            upserts.Add(item);
            // ActiveChanged reports that the active routing was rewritten or removed, even when
            // nothing new is activated.
            activeChanged |= current?.IsActive == true;
        }

        foreach (var t in existing.Where(t => IsPartnerRoute(t.Id) && !wanted.Contains(t.Id)))
        {
            deletes.Add(t);
            activeChanged |= t.IsActive;
        }

        RoutingItem? activate = null;
        if (deletes.Any(d => d.IsActive))
        {
            // Chosen only from existing items; when neither the fallback nor any non-partner item
            // exists, nothing is activated.
            activate = existing.FirstOrDefault(t => t.Id == FallbackId)
                       ?? existing.Where(t => !IsPartnerRoute(t.Id)).OrderBy(t => t.Sort).FirstOrDefault();
        }

        return new(upserts, deletes, activate, activeChanged);
    }

    public static async Task<Changes> SyncAsync(Config config, IEnumerable<GardarexPartner> partners)
    {
        // A null result from the store is treated as no items, so every partner with a preset gets
        // a new item.
        var existing = await ConfigDbQuery.RoutingItems() ?? [];
        var changes = Plan(existing, partners);

        foreach (var item in changes.Upserts)
        {
            await ConfigDbHandler.SaveRoutingItem(item);
        }

        foreach (var item in changes.Deletes)
        {
            await ConfigDbHandler.RemoveRoutingItem(item);
            Logging.SaveLog($"GardarexPartnerRoutes: removed {item.Id}");
        }

        if (changes.Activate is not null)
        {
            await ConfigDbHandler.SetDefaultRouting(changes.Activate);
        }

        return changes;
    }

    private static bool SameRule(RulesItem a, RulesItem b)
    {
        // Copies are made so clearing the ids does not touch the rules being compared; two rules
        // that differ only in id count as the same.
        var x = JsonUtils.DeepCopy(a);
        var y = JsonUtils.DeepCopy(b);
        x.Id = y.Id = string.Empty;
        return JsonUtils.Serialize(x, false, false) == JsonUtils.Serialize(y, false, false);
    }
}
