/*
 * Holds transport values as init-only members; the sing-box builder uses a non-null Host or Path
 * here before the profile's own fields.
 */
namespace ServiceLib.Models.Entities;

/// <summary>
/// Transport settings kept as JSON in ProfileItem.TransportExtra.
/// </summary>
public partial record TransportExtraItem
{
    public string? Host { get; init; }
    public string? Path { get; init; }
    public string? RawHeaderType { get; init; }
    public string? GrpcAuthority { get; init; }
    public string? GrpcServiceName { get; init; }
    public string? KcpSeed { get; init; }
    public string? XhttpMode { get; init; }
    public string? XhttpExtra { get; init; }
}
