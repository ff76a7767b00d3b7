/*
 * A closed set of three relay-use options, each a singleton whose Type string is both the
 * persisted form and its ToString result.
 */
namespace ServiceLib.Aether;

/// <summary>
/// Use of Tor-list relays inside AetherCore forward hops.
/// </summary>
public sealed record AetherTorRelays
{
    public static readonly AetherTorRelays Auto = new("auto");
    public static readonly AetherTorRelays Only = new("only");
    public static readonly AetherTorRelays Off = new("off");

    private AetherTorRelays(string type)
    {
        Type = type;
    }

    public string Type { get; }

    public static IReadOnlyList<AetherTorRelays> All { get; } = [Auto, Only, Off];

    /// <summary>
    /// Matching is exact and case-sensitive, so "Only" or null parses to Auto.
    /// </summary>
    public static AetherTorRelays FromString(string? type)
        => All.FirstOrDefault(it => it.Type == type) ?? Auto;

    public override string ToString() => Type;
}
