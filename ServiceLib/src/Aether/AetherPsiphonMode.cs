namespace ServiceLib.Aether;

/// <summary>
/// Whether Psiphon may use its CDN front route.
/// </summary>
public sealed record AetherPsiphonMode
{
    /// <summary>
    /// Auto has no summary. FromString also falls back to it for unknown or null text.
    /// </summary>
    public static readonly AetherPsiphonMode Auto = new("auto");

    /// <summary>CDN mode.</summary>
    public static readonly AetherPsiphonMode Cdn = new("cdn");

    /// <summary>Direct mode, no CDN involvement.</summary>
    public static readonly AetherPsiphonMode Direct = new("direct");

    private AetherPsiphonMode(string type)
    {
        Type = type;
    }

    /// <summary>
    /// Type is the persisted word, and ToString returns it so saved text parses back.
    /// </summary>
    public string Type { get; }

    /// <summary>Every defined mode, in stable display order.</summary>
    public static IReadOnlyList<AetherPsiphonMode> All { get; } = [Auto, Cdn, Direct];

    /// <summary>Parses a persisted string, falling back to <see cref="Auto" /> for unknown values.</summary>
    public static AetherPsiphonMode FromString(string? type)
        => All.FirstOrDefault(it => it.Type == type) ?? Auto;

    public override string ToString() => Type;
}
