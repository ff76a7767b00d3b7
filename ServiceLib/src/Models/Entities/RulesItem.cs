/*
 * Holds one rule's match lists and its target tag; the sing-box builder skips a rule whose Enabled
 * is false or whose RuleType is DNS.
 */
namespace ServiceLib.Models.Entities;

/// <summary>
/// One routing rule inside RoutingItem.RuleSet.
/// </summary>
[Serializable]
public partial class RulesItem
{
    public string? Id { get; set; }
    public string? Type { get; set; }
    public string? Port { get; set; }
    public string? Network { get; set; }
    public List<string>? InboundTag { get; set; }
    public string? OutboundTag { get; set; }
    public List<string>? Ip { get; set; }
    /// <summary>
    /// Entries may start with full:, domain:, keyword: or regexp:; an entry with no colon counts as
    /// a domain suffix.
    /// </summary>
    public List<string>? Domain { get; set; }
    public List<string>? Protocol { get; set; }
    public List<string>? Process { get; set; }
    public bool Enabled { get; set; } = true;
    public string? Remarks { get; set; }
    public ERuleType? RuleType { get; set; }
}
