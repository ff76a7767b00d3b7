/*
 * Builds the ordered routing rule list for one of three presets, with the user's program and site
 * rules placed ahead of the preset's own rules. It also normalizes typed domains and program names
 * into the form those rules need. Site entries whose stored domain differs from its normalized
 * form are left out, so callers must store normalized values. The With overloads maintain the
 * user's capped lists, and IsAppRule finds the generated program rule by its remark.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using ServiceLib.Models.Entities;

namespace ServiceLib;

/// <summary>One custom routing rule: a site or a domain, through the tunnel or around it.</summary>
public sealed class GardarexSiteRule
{
    /// <summary>The domain as the user types it; <see cref="GardarexPresetRules.NormalizeDomain"/> decides what it becomes.</summary>
    public string Domain { get; set; } = string.Empty;

    /// <summary>True — around the tunnel; false — through it.</summary>
    public bool Direct { get; set; }

    /// <summary>True — the rule covers subdomains ("domain:"); false — only the given host ("full:").</summary>
    public bool Subdomains { get; set; } = true;
}

/// <summary>One custom application rule: a program name that always goes around the tunnel.</summary>
public sealed class GardarexAppRule
{
    /// <summary>
    /// Kept as typed; NormalizeProgram runs only when rules are built, and ProgramKey decides what
    /// counts as a duplicate.
    /// </summary>
    public string Process { get; set; } = string.Empty;
}

public static class GardarexPresetRules
{
    /// <summary>The cap on rules in one settings file. Well beyond a real list, small enough that the file can never become a megabyte of JSON.</summary>
    public const int MaxSites = 200;

    /// <summary>
    /// Enforced by With, which keeps the newest entries.
    /// </summary>
    public const int MaxApps = 100;

    /// <summary>
    /// The remark that marks the application rule among outbound rules. One rule, so one marker:
    /// <see cref="IsAppRule"/> recognises the rule, the apply/target logic cannot drift from it.
    /// The text is visible in the config only.
    /// </summary>
    public const string AppsRemarks = "Gardarex: programs that always go directly";

    /// <summary>
    /// The preset's core rules, to be appended at the end of the active routing rules (ralraRia schema).
    /// </summary>
    public static List<RulesItem> Rules(EV2pnPreset kind, bool blockAds,
        IReadOnlyList<GardarexSiteRule>? sites = null, IReadOnlyList<GardarexAppRule>? apps = null)
    {
        // Applications first: nothing that follows can take a rule away from them.
        var items = AppRules(apps);
        // Site rules come before ad blocking and the private ranges, so a user's choice for a
        // domain wins over the preset.
        items.AddRange(SiteRules(sites));
        if (blockAds)
        {
            // Ad blocking sits above the preset rules, so a listed ad domain is blocked even where
            // a later rule would route it.
            items.Add(Rule("block", domain: ["geosite:category-ads-all"]));
        }
        // Private addresses and domains stay local in every preset, ahead of any catch-all.
        items.Add(Rule("direct", ip: ["geoip:private"]));
        items.Add(Rule("direct", domain: ["geosite:private"]));
        // Each preset ends with a rule over every port, so unmatched traffic goes through the
        // tunnel (All, RussiaDirect) or directly (BlockedOnly); any other kind adds no catch-all.
        switch (kind)
        {
            case EV2pnPreset.All:
                // Everything through the tunnel except what this rule set keeps local anyway.
                items.Add(Rule("proxy", port: TcpOrUdp));
                break;
            case EV2pnPreset.RussiaDirect:
                // Torrent traffic is matched before any domain or address rule can send it through
                // the tunnel.
                items.Add(Rule("direct", protocol: ["bittorrent"]));
                // Exceptions: blocked sites go through the tunnel even inside the Russian zone.
                items.Add(Rule("proxy", domain: ["geosite:ru-blocked"]));
                // Placed after the blocked-site rule, so a blocked site inside these zones still
                // takes the tunnel.
                items.Add(Rule("direct", domain: [.. RussianDomains]));
                items.Add(Rule("direct", ip: ["geoip:ru"]));
                items.Add(Rule("proxy", port: TcpOrUdp));
                break;
            case EV2pnPreset.BlockedOnly:
                items.Add(Rule("direct", protocol: ["bittorrent"]));
                items.Add(Rule("proxy", ip: ["1.1.1.1", "1.0.0.1", "8.8.8.8", "8.8.4.4"]));
                items.Add(Rule("proxy", domain:
                [
                    "geosite:ru-blocked",
                    "geosite:youtube",
                    "geosite:discord",
                    "geosite:telegram",
                    "geosite:category-ai-!cn",
                ]));
                items.Add(Rule("proxy", ip: ["geoip:ru-blocked", "geoip:telegram"]));
                // High UDP ports go through the tunnel; every other unmatched connection falls to
                // the direct catch-all below.
                items.Add(Rule("proxy", port: "50000-65535", network: "udp"));
                items.Add(Rule("direct", port: TcpOrUdp));
                break;
        }
        return items;
    }

    /// <summary>
    /// Normalizes the user's input to the form kept in the rule: a host in ASCII
    /// (punycode) lower case. Null — not a domain.
    /// </summary>
    public static string? NormalizeDomain(string input)
    {
        var value = (input ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return null;
        }

        // Only input with a scheme goes through URI parsing; if that fails, the raw text continues
        // through the manual trimming below.
        if (value.Contains("://", StringComparison.Ordinal)
            && Utils.TryUri(value) is { } uri)
        {
            value = uri.Host;
        }

        // Path, query and fragment are cut by hand, which also covers input without a scheme.
        value = value.Split('/', '?', '#')[0];
        // Example: "Example.com:8443/a" became "Example.com:8443" above and becomes "Example.com"
        // here; input with '[' keeps its colons and fails the checks below.
        if (value.LastIndexOf(':') is > 0 and var colon && !value.Contains('['))
        {
            // Port, most probably ("example.com:443").
            value = value[..colon];
        }

        // Dots at either end are dropped, so "example.com." is kept as "example.com".
        value = value.Trim('.').ToLowerInvariant();
        // Address literals return null here rather than reaching the label checks.
        if (value.Length > 253 || IPAddress.TryParse(value, out _))
        {
            return null;
        }

        try
        {
            // Non-ASCII labels become punycode labels with the xn-- prefix; ASCII labels pass
            // unchanged.
            value = Idn.GetAscii(value);
        }
        catch (ArgumentException)
        {
            // Underscores and other marks IDNA does not accept: such a thing is not a domain.
            return null;
        }

        // At least two labels are required, so a bare "localhost" returns null.
        var labels = value.Split('.');
        return labels.Length >= 2
               && labels.All(Label.IsMatch)
               // A real zone is letters ("example", "xn--p1ai"); an address is not a domain.
               && !labels[^1].All(char.IsDigit)
            ? value
            : null;
    }

    /// <summary>One rule, with defaults inserted as needed.</summary>
    private static RulesItem Rule(string outbound, string[]? domain = null, string[]? ip = null,
        string? port = null, string? network = null, string[]? protocol = null) => new()
    {
        OutboundTag = outbound,
        Domain = domain is null ? null : [.. domain],
        Ip = ip is null ? null : [.. ip],
        Port = port,
        Network = network,
        Protocol = protocol is null ? null : [.. protocol],
    };

    /// <summary>
    /// Selected sites: one rule for those kept around the tunnel, one for those sent through it.
    /// Entries that are not in normalized form are skipped.
    /// </summary>
    private static List<RulesItem> SiteRules(IReadOnlyList<GardarexSiteRule>? sites)
    {
        var items = new List<RulesItem>();
        // Direct sites are emitted before tunnelled ones, giving at most two rules.
        foreach (var direct in new[] { true, false })
        {
            // Entries not stored in normalized form, such as "Example.com" or a full URL, are
            // dropped rather than fixed here. Example: a direct "example.com" with subdomains on
            // becomes "domain:example.com".
            var domains = (sites ?? Array.Empty<GardarexSiteRule>())
                .Where(s => s.Direct == direct && NormalizeDomain(s.Domain) == s.Domain)
                .Select(s => (s.Subdomains ? "domain:" : "full:") + s.Domain)
                .Distinct()
                .ToArray();
            if (domains.Length > 0)
            {
                items.Add(Rule(direct ? "direct" : "proxy", domain: domains));
            }
        }
        return items;
    }

    /// <summary>
    /// The application rule. Names are deduplicated by their keyword form (<see cref="ProgramKey"/>),
    /// so the same program in two spellings does not occupy two slots.
    /// </summary>
    private static List<RulesItem> AppRules(IReadOnlyList<GardarexAppRule>? apps)
    {
        // Names are normalized, invalid ones dropped and the first spelling of each key kept
        // before GardarexPins.ProgramNames builds the final list; if that list is empty, no rule is
        // emitted.
        var names = GardarexPins.ProgramNames(
            (apps ?? Array.Empty<GardarexAppRule>()).Select(a => NormalizeProgram(a.Process)).OfType<string>()
                .DistinctBy(ProgramKey));
        return names.Count == 0
            ? []
            : [new RulesItem { OutboundTag = "direct", Process = names, Remarks = AppsRemarks }];
    }

    /// <summary>True for a rule produced by the application rule.</summary>
    public static bool IsAppRule(RulesItem rule) => rule.Remarks == AppsRemarks && rule.Process is { Count: > 0 };

    /// <summary>
    /// A program name as the user typed it: trimmed, any quotes removed, any path taken off
    /// (Explorer puts the full path onto the clipboard on Windows, and a Mac user pastes the bundle's path).
    /// Null — not a program name.
    /// </summary>
    public static string? NormalizeProgram(string input)
    {
        // Example: a quoted C:\Games\GTA5.exe becomes GTA5.exe, and "/Applications/Foo.app/" loses
        // the trailing slash, the path and the suffix to become "Foo".
        var value = (input ?? string.Empty).Trim().Trim('"').Trim().TrimEnd('/', '\\');
        value = value[(value.LastIndexOfAny(['/', '\\']) + 1)..].Trim();
        if (value.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            // macOS applications are bundles; the name a detector sees is the program itself.
            value = value[..^4].Trim();
        }
        // The reserved characters are checked only after the path is removed, so a drive colon
        // does not reject the name.
        return value.Length == 0 || value.Length > 255 || value is "." or ".."
               || value.StartsWith('#') || value.IndexOfAny(NotInFileNames) >= 0
               || value.Any(char.IsControl)
            ? null
            : value;
    }

    /// <summary>Identity of a detected process: the name with any <c>.exe</c> suffix removed, so <c>GTA5</c> and <c>GTA5.exe</c> are one program.</summary>
    public static string ProgramKey(string name) => name.ToLowerInvariant() is var value
        && value.EndsWith(".exe", StringComparison.Ordinal) && value.Length > 4
        ? value[..^4]
        : value;

    /// <summary>The list with one rule for the program added; an exact duplicate (either spelling) is not added twice. The most recently added rules are kept if the list is full.</summary>
    public static List<GardarexAppRule> With(IReadOnlyList<GardarexAppRule> apps, GardarexAppRule app) =>
        [.. (apps ?? Array.Empty<GardarexAppRule>())
            .Where(a => ProgramKey(a.Process) != ProgramKey(app.Process))
            .Append(app)
            .TakeLast(MaxApps)];

    /// <summary>The list with one rule for the site added, replacing a rule for the same domain. The most recently added rules are kept if the list is full.</summary>
    public static List<GardarexSiteRule> With(IReadOnlyList<GardarexSiteRule> sites, GardarexSiteRule site) =>
        [.. (sites ?? Array.Empty<GardarexSiteRule>())
            .Where(s => s.Domain != site.Domain)
            .Append(site)
            .TakeLast(MaxSites)];

    /// <summary>
    /// Path separators are absent because NormalizeProgram strips the path before this check.
    /// </summary>
    private static readonly char[] NotInFileNames = ['<', '>', ':', '"', '|', '?', '*'];

    /// <summary>IDNA mapping: Cyrillic zones are written in the rule as punycode.</summary>
    private static readonly IdnMapping Idn = new();

    /// <summary>
    /// One DNS label: 1 to 63 lowercase letters, digits or hyphens, with no hyphen at either end;
    /// underscores fail.
    /// </summary>
    private static readonly Regex Label = new("^(?!-)[a-z0-9-]{1,63}(?<!-)$");

    /// <summary>
    /// The domains the Russia preset keeps around the tunnel.
    /// </summary>
    private static readonly string[] RussianDomains =
    [
        // Geo blocking
        "geosite:ru-available-only-inside",
        // Public institutions
        "geosite:category-gov-ru",
        // Banks
        "geosite:category-bank-ru",

        // Russian domains
        "geosite:category-ru",
        "domain:ru",
        "domain:su",
        "domain:xn--p1ai",
    ];

    /// <summary>The full port range for the rule's port grammar.</summary>
    private const string TcpOrUdp = "0-65535";
}
