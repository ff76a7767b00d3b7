namespace ServiceLib.Aether;

/// <summary>
/// Scan modes of the Aether core; the older "stealth" mode reads as verified.
/// </summary>
public sealed record AetherScanMode
{
    /// <summary>
    /// Stealth is not in All, so it is never a value of its own: "stealth" parses to Verified,
    /// which writes back as "verified".
    /// </summary>
    public const string Stealth = "stealth";
    private readonly string _type;

    private AetherScanMode(string type)
    {
        _type = type;
    }

    public string Type { get => _type; }

    public static AetherScanMode FromString(string type)
    {
        // Examples: "turbo" gives Turbo, "stealth" gives Verified, and "" or "Turbo" gives
        // Balanced.
        return All.FirstOrDefault(it => it.Type == type)
               ?? (type == Stealth ? Verified : Balanced);
    }

    public override string ToString()
    {
        return Type;
    }

    public static readonly AetherScanMode Turbo = new("turbo");
    public static readonly AetherScanMode Balanced = new("balanced");
    public static readonly AetherScanMode Thorough = new("thorough");
    public static readonly AetherScanMode Verified = new("verified");
    public static readonly AetherScanMode Ironclad = new("ironclad");

    /// <summary>
    /// Static initializers run in textual order, so All must stay below the fields it lists or it
    /// would hold nulls; FromString finds a mode only if it is listed here.
    /// </summary>
    public static IReadOnlyList<AetherScanMode> All { get; } = [Turbo, Balanced, Thorough, Verified, Ironclad];
}

public sealed record AetherTransport
{
    private readonly string _type;

    private AetherTransport(string type)
    {
        _type = type;
    }

    public string Type { get => _type; }

    public static AetherTransport FromString(string type)
    {
        // Any transport string other than "h3" or "h2" reads as Http3.
        return All.FirstOrDefault(it => it.Type == type) ?? Http3;
    }

    public override string ToString()
    {
        return Type;
    }

    public static readonly AetherTransport Http3 = new("h3");
    public static readonly AetherTransport Http2 = new("h2");

    public static IReadOnlyList<AetherTransport> All { get; } = [Http3, Http2];
}

public sealed record AetherObfuscation
{
    private readonly string _type;

    private AetherObfuscation(string type)
    {
        _type = type;
    }

    public string Type { get => _type; }

    public static AetherObfuscation FromString(string type)
    {
        return All.FirstOrDefault(it => it.Type == type) ?? Auto;
    }

    public override string ToString()
    {
        return Type;
    }

    public static readonly AetherObfuscation Auto = new("auto");
    public static readonly AetherObfuscation Off = new("off");
    public static readonly AetherObfuscation Light = new("light");
    public static readonly AetherObfuscation Firewall = new("firewall");
    /// <summary>
    /// This value and AetherScanMode.Balanced both wrap "balanced" but are never equal, since
    /// records of different types do not compare equal.
    /// </summary>
    public static readonly AetherObfuscation Balanced = new("balanced");
    public static readonly AetherObfuscation Gfw = new("gfw");
    public static readonly AetherObfuscation Aggressive = new("aggressive");

    public static IReadOnlyList<AetherObfuscation> All { get; } = [Auto, Off, Light, Firewall, Balanced, Gfw, Aggressive];
}

public sealed record AetherIpVersion
{
    private readonly string _type;

    private AetherIpVersion(string type)
    {
        _type = type;
    }

    public string Type { get => _type; }

    public static AetherIpVersion FromString(string type)
    {
        // Dual is written as "both", so "dual" is not matched and falls back to V4.
        return All.FirstOrDefault(it => it.Type == type) ?? V4;
    }

    public override string ToString()
    {
        return Type;
    }

    public static readonly AetherIpVersion V4 = new("v4");
    public static readonly AetherIpVersion V6 = new("v6");
    public static readonly AetherIpVersion Dual = new("both");

    public static IReadOnlyList<AetherIpVersion> All { get; } = [V4, V6, Dual];
}

public sealed record AetherPsiphon
{
    private readonly string _type;

    private AetherPsiphon(string type)
    {
        _type = type;
    }

    public string Type { get => _type; }

    public static AetherPsiphon FromString(string type)
    {
        // An unknown Psiphon string turns Psiphon off rather than picking a mode.
        return All.FirstOrDefault(it => it.Type == type) ?? Off;
    }

    public override string ToString()
    {
        return Type;
    }

    public static readonly AetherPsiphon Off = new("off");
    public static readonly AetherPsiphon Chain = new("chain");
    public static readonly AetherPsiphon Reverse = new("reverse");
    public static readonly AetherPsiphon Only = new("only");

    public static IReadOnlyList<AetherPsiphon> All { get; } = [Off, Chain, Reverse, Only];
}
