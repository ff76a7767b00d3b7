/*
 * Holds a partner's piece of core configuration for xray or sing-box and grafts it into the
 * client's generated config. The piece holds outbounds, balancers, probe settings and routing
 * rules. Every tag it carries is rewritten through TagFor into a partner-scoped name. Every
 * reference to a tag is rewritten the same way, so links between the pieces survive the rename:
 * dialerProxy, detour, urltest members, balancer selectors and rule targets. OutboundsFor,
 * MergeOutbounds, MergeXrayRouting and RulesFor build copies for one partner id and leave the
 * fragment itself unchanged. CheckTag and CheckOutbound judge raw input, each returning an error
 * text that names the place, or null when the piece passes.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;
using ServiceLib.Models.CoreConfigs;

namespace ServiceLib;

/// <summary>
/// A partner's wording of the core: at most eight outbounds and four balancers, thirty-two rules,
/// and nothing else from a core's own file.
/// </summary>
public sealed partial class GardarexCoreFragment
{
    /// <summary>
    /// Stores the parts exactly as given; nothing here checks limits or tags.
    /// </summary>
    private GardarexCoreFragment(string core, IReadOnlyList<JsonObject> outbounds, string dialer, IReadOnlyList<GardarexBalancer> balancers, string probeUrl, string probeInterval, IReadOnlyList<GardarexRouteRule> rules, IReadOnlyList<string> allowTop)
    {
        Core = core;
        Outbounds = outbounds;
        Dialer = dialer;
        Balancers = balancers;
        ProbeUrl = probeUrl;
        ProbeInterval = probeInterval;
        Rules = rules;
        AllowTop = allowTop;
    }

    public const string Xray = "xray";
    public const string Singbox = "sing-box";

    public const int MaxOutbounds = 8;
    public const int MaxBalancers = 4;
    public const int MaxRules = 32;
    public const int MaxSelector = 8;

    public const string DefaultProbeUrl = "https://www.gstatic.com/generate_204";
    public const string DefaultProbeInterval = "1m";

    /// <summary>
    /// Either Xray or Singbox; any other text is handled as sing-box by CoreType and by every else
    /// branch below.
    /// </summary>
    public string Core { get; }

    /// <summary>Whether this fragment is xray or sing-box, as the core that runs it is.</summary>
    public ECoreType CoreType => Core == Xray ? ECoreType.Xray : ECoreType.sing_box;

    public IReadOnlyList<JsonObject> Outbounds { get; }
    public string Dialer { get; }
    public IReadOnlyList<GardarexBalancer> Balancers { get; }
    public string ProbeUrl { get; }
    public string ProbeInterval { get; }
    public IReadOnlyList<GardarexRouteRule> Rules { get; }
    public IReadOnlyList<string> AllowTop { get; }

    /// <summary>
    /// Top-level sections a fragment of each core may bring besides its outbounds, keyed by Core:
    /// none for xray, ntp and certificate for sing-box.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> AllowableTop =
        new Dictionary<string, IReadOnlyList<string>>
        {
            [Xray] = [],
            [Singbox] = ["ntp", "certificate"],
        };

    /// <summary>
    /// For partner id "p1" this is "partner-p1-"; every scoped tag starts with it, which is what
    /// Owns tests.
    /// </summary>
    public static string Prefix(string partnerId) => $"partner-{partnerId}-";

    /// <summary>
    /// The client's own proxy tag passes through unscoped, so a partner's outbound or rule can
    /// still point at it; any other tag, say "eu1" for partner "p1", becomes "partner-p1-eu1".
    /// </summary>
    public static string TagFor(string partnerId, string tag)
        => tag == Global.ProxyTag ? Global.ProxyTag : Prefix(partnerId) + tag;

    /// <summary>
    /// True only when the tag carries this partner's prefix and the rest is the raw tag of one of
    /// the fragment's outbounds or balancers; a null tag, another partner's prefix or an unknown
    /// name after the prefix gives false.
    /// </summary>
    public bool Owns(string partnerId, string tag)
        => tag is not null && tag.StartsWith(Prefix(partnerId), StringComparison.Ordinal)
            && OwnTags().Contains(tag[Prefix(partnerId).Length..]);

    /// <summary>
    /// Raw, unscoped tags; the null-forgiving read assumes every outbound has a string tag.
    /// </summary>
    private IEnumerable<string> OwnTags()
        => Outbounds.Select(o => Str(o["tag"])!).Concat(Balancers.Select(b => b.Tag));

    // ----- Attaching ---------------------------------------------------------

    public string? DialerFor(string partnerId)
        => Dialer is null ? null : TagFor(partnerId, Dialer);

    /// <summary>
    /// Each outbound is deep-cloned before editing, so the stored fragment keeps its raw tags and
    /// the returned nodes have no parent; System.Text.Json refuses to add a node that already has a
    /// parent to another JsonArray.
    /// </summary>
    public List<JsonObject> OutboundsFor(string partnerId, GardarexTransport? transport)
    {
        var result = new List<JsonObject>();
        foreach (var x in Outbounds)
        {
            var o = (JsonObject)x.DeepClone();
            o["tag"] = TagFor(partnerId, Str(o["tag"])!);

            if (Core == Xray)
            {
                // Xray chains through sockopt.dialerProxy, so that reference is renamed to the
                // scoped tag of its target.
                if (o["streamSettings"]?["sockopt"] is JsonObject so && Str(so["dialerProxy"]) is { } dialer)
                    so["dialerProxy"] = TagFor(partnerId, dialer);
                // The transport is applied after renaming and only to the copy.
                transport?.ApplyXray(o);
            }
            else
            {
                // Sing-box chains through detour and groups members through a urltest's outbounds
                // list; both are renamed so they name the scoped copies.
                if (Str(o["detour"]) is { } detour)
                    o["detour"] = TagFor(partnerId, detour);
                if (o["outbounds"] is JsonArray members)
                    o["outbounds"] = new JsonArray(members
                        .Select(m => JsonValue.Create(TagFor(partnerId, Str(m)!))).ToArray());

                // TLS fragmenting is switched on only when the transport asks for it, tls.enabled
                // is the JSON boolean true, and there is no detour; an outbound that chains
                // through another keeps its TLS settings as written.
                if ((transport?.Fragment is not null)
                    && o["tls"] is JsonObject tls
                    && tls["enabled"] is JsonValue flag
                    && flag.TryGetValue<bool>(out var tlsOn)
                    && tlsOn
                    && Str(o["detour"]) is null)
                {
                    tls["fragment"] = true;
                    tls["record_fragment"] = true;
                }
            }
            result.Add(o);
        }
        return result;
    }

    /// <summary>
    /// Balancer "lb" of partner "p1" becomes "partner-p1-lb-balancer", and its selector names the
    /// scoped outbound tags that OutboundsFor produces, so both must be merged for the names to
    /// match.
    /// </summary>
    public List<BalancersItem4Ray> XrayBalancers(string partnerId)
        => Balancers.Select(b => new BalancersItem4Ray
        {
            tag = TagFor(partnerId, b.Tag) + "-balancer",
            selector = b.Selector.Select(s => TagFor(partnerId, s)).ToList(),
            strategy = new BalancersStrategy4Ray { type = b.Strategy },
        }).ToList();

    /// <summary>
    /// A rule with both domains and IPs becomes two items with the same target, one matching
    /// domains and one matching IPs; a rule with neither gives none.
    /// </summary>
    public List<RulesItem> RulesFor(string partnerId)
    {
        var result = new List<RulesItem>();
        foreach (var rule in Rules)
        {
            var to = TagFor(partnerId, rule.To);
            // Ids count the items made so far in this call: a first rule with both lists gives 0
            // and 1, and a second rule with only IPs gives 2.
            if (rule.Domains.Count > 0)
                result.Add(new RulesItem
                {
                    Id = $"gardarex-partner-core-{result.Count}",
                    Enabled = true,
                    OutboundTag = to,
                    Domain = [.. rule.Domains],
                });
            if (rule.Ips.Count > 0)
                result.Add(new RulesItem
                {
                    Id = $"gardarex-partner-core-{result.Count}",
                    Enabled = true,
                    OutboundTag = to,
                    Ip = [.. rule.Ips],
                });
        }
        return result;
    }

    /// <summary>Xray only: balancers and their observatories, which are the fragment's own.</summary>
    public void MergeXrayRouting(V2rayConfig config, string partnerId)
    {
        // With no balancers the config is left as it is, not even given an empty balancers list.
        if (Balancers.Count == 0)
        {
            return;
        }

        config.routing.balancers ??= [];
        config.routing.balancers.AddRange(XrayBalancers(partnerId));

        foreach (var b in Balancers)
        {
            // Scoped the same way as in XrayBalancers, so the observatories watch the very
            // outbounds the balancers pick from.
            var selector = b.Selector.Select(s => TagFor(partnerId, s)).ToList();
            // leastPing needs the observatory and leastLoad the burst observatory; random and
            // roundRobin need neither.
            if (b.Strategy == "leastPing")
            {
                // Created on first need with this fragment's probe URL and interval; an
                // observatory already in the config keeps its own settings and only gains
                // subjects.
                config.observatory ??= new Observatory4Ray
                {
                    probeUrl = ProbeUrl,
                    probeInterval = ProbeInterval,
                    enableConcurrency = true,
                    subjectSelector = [],
                };
                config.observatory.subjectSelector ??= [];
                // Tags already listed are skipped, so balancers that share members, or a repeated
                // merge, add each subject once.
                config.observatory.subjectSelector.AddRange(selector.Where(s => !config.observatory.subjectSelector.Contains(s)));
            }
            else if (b.Strategy == "leastLoad")
            {
                // The same pattern for leastLoad, with a fixed 30s timeout and a sampling of 2.
                config.burstObservatory ??= new BurstObservatory4Ray
                {
                    subjectSelector = [],
                    pingConfig = new BurstObservatoryPingConfig4Ray
                    {
                        destination = ProbeUrl,
                        interval = ProbeInterval,
                        timeout = "30s",
                        sampling = 2,
                    },
                };
                config.burstObservatory.subjectSelector ??= [];
                config.burstObservatory.subjectSelector.AddRange(selector.Where(s => !config.burstObservatory.subjectSelector.Contains(s)));
            }
        }
    }

    /// <summary>
    /// An outbounds entry that is missing or not an array is replaced by a new empty array before
    /// anything is added.
    /// </summary>
    public void MergeOutbounds(JsonObject config, string partnerId, GardarexTransport? transport)
    {
        if (config["outbounds"] is not JsonArray outbounds)
        {
            config["outbounds"] = outbounds = new JsonArray();
        }
        // Tags present before the merge win: a scoped outbound whose tag is already there is
        // skipped, so merging the same partner twice adds nothing the second time.
        var taken = outbounds.OfType<JsonObject>().Select(o => Str(o["tag"])).ToHashSet();
        foreach (var outbound in OutboundsFor(partnerId, transport))
            if (!taken.Contains(Str(outbound["tag"])))
                outbounds.Add((JsonNode)outbound);
    }

    // ----- The subscription filter ------------------------------------------

    private static readonly Regex TagPattern = new("^[a-z0-9][a-z0-9-]{0,23}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A whole number from 1 to 9999 with no leading zero, then s, m or h; "30s" and "1h" match,
    /// "05m", "1.5h" and "1d" do not.
    /// </summary>
    private static readonly Regex Duration = new("^([1-9][0-9]{0,3})(s|m|h)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Protocols an xray outbound may use; CheckOutbound refuses any other.
    /// </summary>
    private static readonly HashSet<string> XrayProtocols = new() { "vless", "vmess", "trojan", "shadowsocks", "socks", "http", "hysteria", "wireguard" };

    /// <summary>
    /// Sing-box outbound types taken; urltest is the only group type and gets further checks.
    /// </summary>
    private static readonly HashSet<string> SingboxTypes = new()
    {
        "vless", "vmess", "trojan", "shadowsocks", "socks", "http",
        "hysteria2", "tuic", "anytls", "urltest",
    };

    private static readonly HashSet<string> BalancerStrategies = new() { "random", "roundRobin", "leastPing", "leastLoad" };

    /// <summary>
    /// Passes a tag of 1 to 24 lowercase letters, digits and dashes starting with a letter or digit
    /// ("eu-1" passes, "-eu" and "EU" fail). The tag must not be the client's proxy, direct or
    /// block tag, and must not already be in taken. Returns null on success, otherwise a message
    /// prefixed with at.
    /// </summary>
    private static string? CheckTag(string? tag, HashSet<string> taken, string at)
    {
        if (tag is null || !TagPattern.IsMatch(tag))
        {
            return $"{at}: lowercase letters, digits and dashes, up to 24";
        }
        if (tag == Global.ProxyTag || tag == "direct" || tag == "block" || taken.Contains(tag))
        {
            return $"{at}: {tag} is Gardarex's own or used twice";
        }
        return null;
    }

    /// <summary>
    /// Returns the first problem found as a message prefixed with at, or null. The tag is read as a
    /// string without a check. tags holds the names that a chain or a urltest group may point at.
    /// </summary>
    private static string? CheckOutbound(string core, JsonObject outbound, HashSet<string> tags, string at)
    {
        var tag = Str(outbound["tag"])!;

        // A core.json this client itself downloads passes from the same list a subscription does.
        var taken = new List<string>();
        // The outbound must come through the subscription filter untouched. It is refused if the
        // filter drops it (null) or lists any part it took out; the message names the removed
        // parts, or says "all of it" when none were listed.
        var kept = GardarexCoreConfigFilter.FilterOutbound(core == Xray ? ECoreType.Xray : ECoreType.sing_box, outbound.ToJsonString(), taken);
        if (kept is null || taken.Count > 0)
        {
            return $"{at}: the subscription filter takes out {string.Join(", ", taken.DefaultIfEmpty("all of it"))}";
        }

        if (core == Xray)
        {
            var protocol = Str(outbound["protocol"]);
            if (protocol is null || !XrayProtocols.Contains(protocol))
            {
                return $"{at}.protocol: one of {string.Join(", ", XrayProtocols)}";
            }

            // Xray chaining is accepted only through dialerProxy, which CheckDetour then ties to
            // another outbound of the fragment.
            foreach (var what in new[] { "proxySettings", "sendThrough" })
            {
                if (outbound.ContainsKey(what))
                {
                    return $"{at}.{what}: not taken; chain outbounds with streamSettings.sockopt.dialerProxy";
                }
            }
            return CheckDetour(Str(outbound["streamSettings"]?["sockopt"]?["dialerProxy"]), "streamSettings.sockopt.dialerProxy");
        }

        var type = Str(outbound["type"]);
        if (type is null || !SingboxTypes.Contains(type))
        {
            return $"{at}.type: one of {string.Join(", ", SingboxTypes)}";
        }

        foreach (var what in new[] { "domain_resolver", "netns" })
        {
            if (outbound.ContainsKey(what))
            {
                return $"{at}.{what}: not taken; Gardarex resolves the server's name itself";
            }
        }
        // detour follows the same rule as xray's dialerProxy.
        if (CheckDetour(Str(outbound["detour"]), "detour") is { } detourError)
        {
            return detourError;
        }

        // type "urltest" is what a leastPing group is right here.
        if (type == "urltest")
        {
            // A non-string entry reads as null and fails the check below.
            var members = (outbound["outbounds"] as JsonArray)?.Select(m => Str(m)).ToList();
            // Passes with 1 to MaxSelector members, each either the client's proxy tag or a name
            // in tags, and never the group itself.
            if (members is null || members.Count is < 1 or > MaxSelector || members.Any(m => m is null || m == tag || m != Global.ProxyTag && !tags.Contains(m)))
            {
                return $"{at}.outbounds: 1 to {MaxSelector} outbounds of core.json or {Global.ProxyTag}";
            }
            // The probe URL may be absent, but if present must parse as an https URI.
            if (Str(outbound["url"]) is { } url && Utils.TryUri(url)?.Scheme != Uri.UriSchemeHttps)
            {
                return $"{at}.url: https";
            }
            // "30s" and "1h" pass; "5s" is 5 seconds and "2h" is 7200, both outside 10 to 3600.
            if (Str(outbound["interval"]) is { } interval && !IsDuration(interval, 10, 3600))
            {
                return $"{at}.interval: from 10s to 1h";
            }
        }
        return null;

        // A missing target is fine; otherwise it may not be the outbound's own tag and must be one
        // of tags.
        string? CheckDetour(string? target, string what)
        {
            if (target is null)
            {
                return null;
            }
            return target == tag
                ? $"{at}.{what}: an outbound cannot lead to itself"
                : tags.Contains(target) ? null : $"{at}.{what}: {target} is not an outbound of core.json";
        }
    }

    /// <summary>
    /// Value, not syntax: the daemons parse what "10m00s" is and what a fifty-day timeout does to them,
    /// and a field that makes them refuse the file refuses it for everyone on it.
    /// </summary>
    private static bool IsDuration(string text, int minSeconds, int maxSeconds)
    {
        var match = Duration.Match(text);
        if (!match.Success)
        {
            return false;
        }
        // The regex caps the number at 9999, so the product is at most 9999 × 3600 and fits an
        // int; "10m" gives 600 seconds and "90m" gives 5400.
        var seconds = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * match.Groups[2].Value switch { "s" => 1, "m" => 60, _ => 3600 };
        return seconds >= minSeconds && seconds <= maxSeconds;
    }

    /// <summary>
    /// Only a JSON string yields text; numbers, booleans, objects, arrays and a missing or null
    /// node all give null, which callers treat as absent.
    /// </summary>
    private static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
