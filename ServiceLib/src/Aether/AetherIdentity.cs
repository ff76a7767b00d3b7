namespace ServiceLib.Aether;

/// <summary>
/// The identity of one tunnel endpoint, as the component reports it.
/// </summary>
/// <param name="DeviceId">The endpoint's device id.</param>
/// <param name="Ipv4">Its IPv4 address, when it has one.</param>
/// <param name="Ipv6">Its IPv6 address, when it has one.</param>
public sealed record AetherIdentity(string? DeviceId, string? Ipv4, string? Ipv6);

/// <summary>
/// The identity of one of the two hops, as the component reports it.
/// </summary>
/// <param name="Protocol">Which hop.</param>
/// <param name="Primary">This instance's identity on that hop.</param>
/// <param name="Secondary">The peer's identity on that hop.</param>
public sealed record AetherIdentityStatus(AetherProtocol Protocol, AetherIdentity? Primary,
    AetherIdentity? Secondary = null);

/// <summary>
/// Where an endpoint keeps the keys of its identity.
/// </summary>
/// <param name="File">The key file.</param>
/// <param name="Identity">The identity inside the file.</param>
public sealed record AetherKey(string File, AetherIdentity Identity);
