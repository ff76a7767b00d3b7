using System.Net.NetworkInformation;

namespace ServiceLib.Aether;

/// <param name="Interface">The route's interface.</param>
/// <param name="Metric">The route's metric.</param>
/// <param name="Up">Whether the interface is up.</param>
public sealed record AetherUplinkRoute(string Interface, long Metric, bool Up = true);
