namespace ServiceLib.Aether;

/// <summary>
/// How Tor composes with AetherCore's forward hops.
/// </summary>
public sealed record AetherTor
{
    /// <summary>No Tor.</summary>
    public static readonly AetherTor Off = new("off");

    /// <summary>
    /// Chain, Reverse and Only have no summaries. The code only fixes their persisted words.
    /// </summary>
    public static readonly AetherTor Chain = new("chain");

    public static readonly AetherTor Reverse = new("reverse");

    public static readonly AetherTor Only = new("only");

    /// <summary>
    /// Instances exist only as the four static fields, so comparing with == against them is
    /// reliable.
    /// </summary>
    private AetherTor(string type)
    {
        Type = type;
    }

    public string Type { get; }

    /// <summary>Every defined Tor composition, in stable display order.</summary>
    public static IReadOnlyList<AetherTor> All { get; } = [Off, Chain, Reverse, Only];

    /// <summary>Parses a persisted string, falling back to <see cref="Off" /> for unknown values.</summary>
    public static AetherTor FromString(string? type)
        => All.FirstOrDefault(it => it.Type == type) ?? Off;

    public override string ToString() => Type;
}
