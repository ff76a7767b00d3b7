/*
 * One SQLite row, keyed by Id, holds a core type's DNS settings: normal and TUN servers, system
 * hosts use and domain handling.
 */
using SQLite;

namespace ServiceLib.Models.Entities;

/// <summary>
/// The DNS settings of one core type.
/// </summary>
[Serializable]
public partial class DNSItem
{
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;

    public string Remarks { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public ECoreType CoreType { get; set; }
    public bool UseSystemHosts { get; set; }
    public string? NormalDNS { get; set; }
    public string? TunDNS { get; set; }
    public string? DomainStrategy4Freedom { get; set; }
    public string? DomainDNSAddress { get; set; }
}
