/*
 * Holds per-protocol settings as init-only nullable members, so a changed set is made as a copy
 * with a with expression.
 */
namespace ServiceLib.Models.Entities;

/// <summary>
/// Protocol settings kept as JSON in ProfileItem.ProtoExtra.
/// </summary>
public partial record ProtocolExtraItem
{
    public string? ChildItems { get; init; }
    /// <summary>
    /// In the sing-box builder, LeastPing turns a Group or PolicyGroup into a urltest outbound; any
    /// other value gives a selector.
    /// </summary>
    public EMultipleLoad? MultipleLoad { get; init; }
    public string? Flow { get; init; }
    public string? VlessEncryption { get; init; }
    public string? VmessSecurity { get; init; }
    public int? AlterId { get; init; }
    public string? SsMethod { get; init; }
    public string? SalamanderPass { get; init; }
    public int? UpMbps { get; init; }
    public int? DownMbps { get; init; }
    public string? CongestionControl { get; init; }
    public string? WgPublicKey { get; init; }
    public string? WgPresharedKey { get; init; }
    public string? WgInterfaceAddress { get; init; }
    public string? WgReserved { get; init; }
    public int? WgMtu { get; init; }
    public bool? Uot { get; init; }
    /// <summary>
    /// Comma-separated ports or ranges; the sing-box builder rewrites each range for Hysteria2,
    /// e.g. "20000-30000" becomes "20000:30000".
    /// </summary>
    public string? Ports { get; init; }
    public string? MieruTransport { get; init; }
    public string? MieruTrafficPattern { get; init; }
    public string? MasqueMode { get; init; }
    public string? MasquePath { get; init; }
    public bool? MasqueUdp { get; init; }
}
