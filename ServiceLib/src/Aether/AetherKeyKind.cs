namespace ServiceLib.Aether;

/// <summary>
/// The AetherCore key families, plus the `all` aggregate. <c>Type</c> is the persisted
/// word; <c>Register</c> is the family's registry name.
/// </summary>
public sealed record AetherKeyKind
{
    public static readonly AetherKeyKind AllKeys = new("all", "all");

    public static readonly AetherKeyKind WireGuard = new("wg", "wg");

    public static readonly AetherKeyKind Masque = new("masque", "masque");

    /// <summary>
    /// Type and Register differ here. Gool is saved as "gool" but registers as "gool-classic".
    /// </summary>
    public static readonly AetherKeyKind Gool = new("gool", "gool-classic");

    public static readonly AetherKeyKind Mim = new("mim", "mim");

    /// <summary>
    /// This kind registers as "gool", which is the Type of Gool. Keep Type lookups (FromString)
    /// separate from register lookups (OfRegister), because the same word maps to different kinds.
    /// </summary>
    public static readonly AetherKeyKind WgOverMasque = new("wg-over-masque", "gool");

    private AetherKeyKind(string type, string register)
    {
        Type = type;
        Register = register;
    }

    public string Type { get; }

    public string Register { get; }

    public static IReadOnlyList<AetherKeyKind> All { get; } =
    [
        AllKeys,
        WireGuard,
        Masque,
        Gool,
        Mim,
        WgOverMasque
    ];

    /// <summary>Parses the <c>Type</c> persisted in settings, falling back to
    /// <see cref="AllKeys" /> for unknown values.</summary>
    public static AetherKeyKind FromString(string? type)
        => All.FirstOrDefault(it => it.Type == type) ?? AllKeys;

    /// <summary>Maps a user-typed register word (trimmed, lower-cased) to its key kind;
    /// null for an unknown word.</summary>
    public static AetherKeyKind? OfRegister(string? word)
    {
        // Input is trimmed and lower-cased first, so " WARP " maps to WireGuard. Null and
        // whitespace-only input reach the default and give null.
        switch (word?.Trim().ToLowerInvariant())
        {
            case "all":
                return AetherKeyKind.AllKeys;
            case "wg":
            case "wireguard":
            case "warp":
                return AetherKeyKind.WireGuard;
            case "masque":
                return AetherKeyKind.Masque;
            case "wiw":
            case "gool-classic":
            case "warp-in-warp":
                return AetherKeyKind.Gool;
            case "mim":
            case "masque-in-masque":
                return AetherKeyKind.Mim;
            // The register word "gool" resolves to WgOverMasque, not Gool, matching the Register
            // values above.
            case "gool":
            case "wg-over-masque":
                return AetherKeyKind.WgOverMasque;
            default:
                return null;
        }
    }

    public override string ToString() => Type;
}
