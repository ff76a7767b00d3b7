/*
 * Timestamped route readings keyed by route name, with optional added and removed counts, an
 * inventory, and separate times for the TCP and connection readings.
 */
namespace ServiceLib.Minonia;

/// <summary>
/// Both values are nullable, so a missing reading can be told apart from zero.
/// </summary>
public sealed record RouteReading(int? Tcp, int? Connection);

/// <summary>
/// A timestamped set of route readings. TCP and Connection readings may carry
/// their own times.
/// </summary>
public sealed record RouteSnapshot(
    DateTimeOffset Time,
    Dictionary<string, RouteReading> Routes,
    int Format = 0,
    int? Added = null,
    int? Removed = null,
    string[]? Inventory = null,
    DateTimeOffset? TcpTime = null,
    DateTimeOffset? ConnectionTime = null);
