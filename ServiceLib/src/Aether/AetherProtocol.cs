namespace ServiceLib.Aether;

/// <summary>
/// A protocol of the Aether core: its type string and the core name it runs under, which is the
/// type itself except for "wg-over-masque", run as "gool".
/// </summary>
public sealed record AetherProtocol
{
    private readonly string _type;
    private readonly string _core;

    /// <summary>
    /// Core defaults to the type, so only a protocol run under another core name passes one.
    /// </summary>
    private AetherProtocol(string type, string? core = null)
    {
        _type = type;
        _core = core ?? type;
    }

    public string Type { get => _type; }

    public string Core { get => _core; }

    /// <summary>
    /// Masque, Mim and WgOverMasque run over MASQUE.
    /// </summary>
    public bool OverMasque { get => this == Masque || this == Mim || this == WgOverMasque; }
    /// <summary>
    /// Gool, Mim and WgOverMasque use two hops.
    /// </summary>
    public bool TwoHops { get => this == Gool || this == Mim || this == WgOverMasque; }

    /// <summary>
    /// Of the two-hop protocols, WgOverMasque is the one not counted as distinct hops.
    /// </summary>
    public bool DistinctHops { get => this == Gool || this == Mim; }

    public static AetherProtocol FromString(string type)
    {
        // An unknown or empty type reads as WireGuard, so parsing never fails.
        return All.FirstOrDefault(it => it.Type == type) ?? WireGuard;
    }

    public override string ToString()
    {
        return Type;
    }

    public static readonly AetherProtocol Masque = new("masque");
    public static readonly AetherProtocol WireGuard = new("wg");
    public static readonly AetherProtocol Gool = new("gool");
    public static readonly AetherProtocol Mim = new("mim");
    public static readonly AetherProtocol WgOverMasque = new("wg-over-masque", "gool");

    /// <summary>
    /// FromString looks types up here, so a protocol missing from this list reads as WireGuard.
    /// </summary>
    public static IReadOnlyList<AetherProtocol> All { get; } = [Masque, WireGuard, Gool, Mim, WgOverMasque];
}
