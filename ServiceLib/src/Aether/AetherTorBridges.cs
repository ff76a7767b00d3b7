namespace ServiceLib.Aether;

/// <summary>
/// Tor bridge tactics, independent of AetherTor.
/// </summary>
public sealed record AetherTorBridges
{
    public static readonly AetherTorBridges Auto = new("auto");

    public static readonly AetherTorBridges First = new("first");

    /// <summary>Never use Tor bridges.</summary>
    public static readonly AetherTorBridges Never = new("never");

    /// <summary>Use only the custom bridge lines.</summary>
    public static readonly AetherTorBridges Own = new("own");

    private AetherTorBridges(string type)
    {
        Type = type;
    }

    public string Type { get; }

    /// <summary>
    /// This gives the display order. Parsing picks the first entry whose Type matches.
    /// </summary>
    public static IReadOnlyList<AetherTorBridges> All { get; } = [Auto, First, Never, Own];

    /// <summary>
    /// Unknown, null or differently cased text falls back to Auto.
    /// </summary>
    public static AetherTorBridges FromString(string? type)
        => All.FirstOrDefault(it => it.Type == type) ?? Auto;

    public override string ToString() => Type;
}
