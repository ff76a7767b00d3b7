using System.Text.RegularExpressions;

namespace ServiceLib.Aether;

/// <summary>
/// Psiphon's CDN host-pool subsets, one per provider. A selection is stored as a
/// comma list of provider names, not domains. An empty selection means no restriction.
/// </summary>
public sealed partial record AetherPsiphonCdnSet
{
    public static readonly AetherPsiphonCdnSet Cloudflare = new("cloudflare");
    public static readonly AetherPsiphonCdnSet Fastly = new("fastly");
    public static readonly AetherPsiphonCdnSet Cloudfront = new("cloudfront");
    public static readonly AetherPsiphonCdnSet Akamai = new("psiphon-akamai");
    public static readonly AetherPsiphonCdnSet Bunny = new("psiphon-bunny");
    public static readonly AetherPsiphonCdnSet Vercel = new("vercel");
    public static readonly AetherPsiphonCdnSet Github = new("github");
    public static readonly AetherPsiphonCdnSet Curated = new("curated-fronting");
    public static readonly AetherPsiphonCdnSet Legacy = new("legacy-android-overrides");

    /// <summary>
    /// The constructor is private, so the static fields are the only instances and records compare
    /// them by Type.
    /// </summary>
    private AetherPsiphonCdnSet(string type)
    {
        Type = type;
    }

    public string Type { get; }

    /// <summary>Every defined subset, in stable display order.</summary>
    public static IReadOnlyList<AetherPsiphonCdnSet> All { get; } =
    [
        Cloudflare, Fastly, Cloudfront, Akamai, Bunny, Vercel, Github, Curated, Legacy
    ];

    /// <summary>
    /// Splits a comma/whitespace separated list and returns the known subsets it names,
    /// in display order. Unknown entries are ignored.
    /// </summary>
    public static List<AetherPsiphonCdnSet> Parse(string? text)
    {
        // Separators are commas and ASCII whitespace, so "cloudflare, fastly" and
        // "cloudflare\nfastly" parse the same. Null, empty and repeated names collapse to nothing
        // or one entry, and matching is case-sensitive.
        HashSet<string> named = [.. SeparatorRegex().Split(text ?? string.Empty).Where(static it => it.Length > 0)];
        // Order comes from All, not the input, so "vercel,cloudflare" parses to Cloudflare then
        // Vercel.
        return [.. All.Where(it => named.Contains(it.Type))];
    }

    /// <summary>
    /// Canonical comma-joined form in display order, or null for the empty selection.
    /// </summary>
    public static string? Join(IEnumerable<AetherPsiphonCdnSet> sets)
    {
        // Duplicates in the input are dropped here, so each provider is written at most once.
        HashSet<AetherPsiphonCdnSet> wanted = [.. sets];
        string joined = string.Join(",", All.Where(wanted.Contains).Select(static it => it.Type));
        // An empty selection is saved as null rather than "", so there is one stored form for "no
        // restriction".
        return joined.Length == 0 ? null : joined;
    }

    public override string ToString() => Type;

    [GeneratedRegex("[,\\t\\n\\x0B\\f\\r ]+", RegexOptions.CultureInvariant)]
    private static partial Regex SeparatorRegex();
}
