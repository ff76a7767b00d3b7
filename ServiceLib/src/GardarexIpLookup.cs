/*
 * Finds the public address that traffic leaves from, once through the local proxy and, if asked,
 * once without it, then rates the proxied address. LookUpAsync resolves the proxy once and starts
 * the exit and direct lookups together. It asks for reputation only after the exit address is
 * known, and raises Completed with the combined Report. DetailsAsync tries one geo-IP host and
 * falls back to a second. The parsers map each host's JSON onto the shared Details shape through
 * small readers that return null, not an exception, for missing or mistyped fields.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLib;

/// <summary>
/// Asks public geo-IP services what address a request leaves from, so the user can see
/// where their traffic appears to come from once the proxy is on. No key, no account.
/// </summary>
public static class GardarexIpLookup
{
    public static string IpWhoUrl { get; set; } = "https://ipwho.is/";
    public static string IpSbUrl { get; set; } = "https://api.ip.sb/geoip";
    public const string BrowserUrl = "https://2ip.io/";
    /// <summary>
    /// Passed as the body limit to every request here, so all three services share one 64 KiB
    /// ceiling.
    /// </summary>
    private const int MaxBytes = 64 * 1024;

    /// <summary>
    /// `proxycheck.io` names the exit address's network kind and risk score.
    /// </summary>
    public static string ReputationUrl(string ip)
        => "https://proxycheck.io/v2/" + Uri.EscapeDataString(ip) + "?vpn=1&asn=1&risk=1";

    /// <summary>
    /// What the lookup found, in one place.
    /// </summary>
    /// <param name="Exit">How the traffic appears to a site; null when the leg is down.</param>
    /// <param name="ExitReputation">What proxycheck.io says about <see cref="Exit"/>; null
    /// when the leg is down or the service had nothing to say.</param>
    /// <param name="Direct">How traffic appears without the proxy; null when not asked.</param>
    /// <param name="ViaProxy">Whether the request went through the local HTTP inbound.</param>
    /// <param name="DirectAsked">Whether a non-proxied answer was asked for at all.</param>
    public sealed record Report(Details? Exit, Reputation? ExitReputation, Details? Direct, bool ViaProxy, bool DirectAsked)
    {
        /// <summary>What to headline with - the exit if there is one, else the honest address.</summary>
        public Details? Main => Exit ?? Direct;

        /// <summary>Both answered and agree: the proxy is not changing the picture at all.</summary>
        public bool Leaks => Exit is not null && Direct is not null
                             && string.Equals(Exit.Ip, Direct.Ip, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fires when a lookup completes - from off the main thread.
    /// </summary>
    public static event Action<Report>? Completed;

    public static async Task<Report> LookUpAsync(bool askDirect, CancellationToken cancellationToken = default)
    {
        // Resolved once rather than per request, so the exit and the honest address are
        // asked with the same idea of where the proxy is.
        var proxy = await GardarexHttp.LocalProxyAsync(cancellationToken);
        // The direct leg is forced on when no proxy is found, so the report always has something
        // to headline: with no proxy, Exit stays null and Report.Main falls back to Direct.
        var direct = askDirect || proxy is null;

        // No proxy means there is nothing to be behind, so the exit lookup is skipped
        // and the honest one stands in for it.
        var exitTask = proxy is null ? Task.FromResult<Details?>(null) : DetailsAsync(proxy, cancellationToken);
        // Both tasks are started before either is awaited, so the proxied and direct lookups run
        // at the same time.
        var directTask = direct ? DetailsAsync(null, cancellationToken) : Task.FromResult<Details?>(null);
        var exit = await exitTask;

        // Reputation needs the address the exit lookup found, so it runs after that - not with
        // directTask.
        var reputationTask = exit is null ? Task.FromResult<Reputation?>(null) : ReputationAsync(exit.Ip, proxy, cancellationToken);
        // Awaiting both here keeps the Result reads below from blocking; an exception from either
        // task is rethrown here, and Completed is then not raised.
        await Task.WhenAll(directTask, reputationTask);

        // ViaProxy reflects only whether a proxy was found; DirectAsked is also true in the forced
        // no-proxy case.
        var report = new Report(exit, reputationTask.Result, directTask.Result, proxy is not null, direct);
        // Handlers run synchronously on whichever thread finished the awaits, before the caller
        // receives the report.
        Completed?.Invoke(report);
        return report;
    }

    private static async Task<Details?> DetailsAsync(System.Net.IWebProxy? proxy, CancellationToken cancellationToken)
    {
        // Two hosts with different field names; the second is asked only when the first
        // gives no usable answer.
        var first = await GardarexHttp.GetAsync(IpWhoUrl, proxy, MaxBytes, cancellationToken);
        // Falls through to the second host on a failed request, a body that is not a JSON object,
        // an explicit success of false, or a missing ip.
        if (first.Ok)
        {
            var parsed = ParseIpWho(Encoding.UTF8.GetString(first.Body));
            if (parsed is not null) return parsed;
        }

        var second = await GardarexHttp.GetAsync(IpSbUrl, proxy, MaxBytes, cancellationToken);
        // Returns null only when both hosts fail to give an address.
        return second.Ok ? ParseIpSb(Encoding.UTF8.GetString(second.Body)) : null;
    }

    /// <summary>
    /// What proxycheck.io makes of an exit address. <c>null</c> when the service had nothing
    /// to say or refused the request.
    /// </summary>
    private static async Task<Reputation?> ReputationAsync(string ip, System.Net.IWebProxy? proxy, CancellationToken cancellationToken)
    {
        var result = await GardarexHttp.GetAsync(ReputationUrl(ip), proxy, MaxBytes, cancellationToken);
        // Sent through the same proxy as the exit lookup, so this request also leaves from the
        // exit address it asks about.
        return result.Ok ? ParseReputation(Encoding.UTF8.GetString(result.Body), ip) : null;
    }

    public static Details? ParseIpWho(string json)
    {
        if (Parse(json) is not JsonObject o) return null;
        // Only an explicit false rejects; a missing or non-boolean success field reads as null and
        // passes.
        if (Bool(o["success"]) == false) return null;
        var ip = Str(o["ip"]);
        if (ip is null) return null;

        var conn = o["connection"] as JsonObject;
        var tz = o["timezone"] as JsonObject;
        // When type is absent, the version comes from the address text: "2001:db8::1" parses as
        // InterNetworkV6 and gives "IPv6".
        return new Details(ip, Str(o["type"]) ?? VersionOf(ip),
                           Str(o["country"]), Str(o["country_code"]),
                           Str(o["region"]), Str(o["city"]), Str(o["postal"]),
                           Num(o["latitude"]), Num(o["longitude"]),
                           Str(tz?["id"]), Str(tz?["utc"]),
                           Long(conn?["asn"]), Str(conn?["org"]), Str(conn?["isp"]), Str(conn?["domain"]),
                           "ipwho.is");
    }

    public static Details? ParseIpSb(string json)
    {
        if (Parse(json) is not JsonObject o) return null;
        var ip = Str(o["ip"]);
        if (ip is null) return null;

        // This host names the postal field differently and gives the offset in seconds, so -18000
        // becomes "-05:00"; it has no domain field, so Domain is null.
        return new Details(ip, VersionOf(ip),
                           Str(o["country"]), Str(o["country_code"]),
                           Str(o["region"]), Str(o["city"]), Str(o["postal_code"]),
                           Num(o["latitude"]), Num(o["longitude"]),
                           Str(o["timezone"]), Long(o["offset"]) is { } offset ? Offset(offset) : null,
                           Long(o["asn"]), Str(o["asn_organization"]), Str(o["isp"]) ?? Str(o["organization"]),
                           null,
                           "ip.sb");
    }

    public static Reputation? ParseReputation(string json, string ip)
    {
        if (Parse(json) is not JsonObject o) return null;
        var status = Str(o["status"]);
        // Any other status goes on to read the result nested under the address string itself, so
        // an answer for a different address yields null.
        if (status is "error" or "denied") return null;
        if (o[ip] is not JsonObject entry) return null;

        // Only the exact strings yes and no set a value; anything else, or no field at all, leaves
        // Proxy null.
        bool? proxy = Str(entry["proxy"]) switch
        {
            "yes" => true,
            "no" => false,
            _ => null
        };
        var riskValue = Long(entry["risk"]);
        var kind = Str(entry["type"]);
        // A risk outside 0..100, such as 150 or -1, becomes null rather than being clamped.
        int? risk = riskValue is >= 0 and <= 100 ? (int)riskValue.Value : null;
        return new Reputation(proxy, kind, risk);
    }

    /// <summary>
    /// How one address appears to a geo-IP service.
    /// </summary>
    public sealed record Details(string Ip, string Version, string? Country, string? CountryCode,
                                 string? Region, string? City, string? Postal,
                                 double? Latitude, double? Longitude,
                                 string? TimeZone, string? UtcOffset,
                                 long? Asn, string? AsnOrg, string? Isp, string? Domain,
                                 string Source);

    /// <summary>
    /// proxycheck.io's answer for one address. `Proxy` is tri-state on purpose - the service
    /// states it either way or not at all.
    /// </summary>
    /// <param name="Proxy"><c>true</c>/<c>false</c>, or null when the service did not say.</param>
    public sealed record Reputation(bool? Proxy, string? Kind, int? Risk);

    public static string Offset(long seconds)
    {
        // ±HH:MM rather than ±HHMM: this string is shown to the user, where the
        // colon is what they are used to reading.
        var span = TimeSpan.FromSeconds(Math.Abs(seconds));
        // The time comes from the absolute value and the sign is added separately: -16200 seconds
        // gives 04:30 with '-', so "-04:30".
        return $"{(seconds < 0 ? '-' : '+')}{span.Hours:00}:{span.Minutes:00}";
    }

    /// <summary>
    /// Text that fails to parse is labelled IPv4 as well.
    /// </summary>
    private static string VersionOf(string ip)
        => System.Net.IPAddress.TryParse(ip, out var address)
           && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? "IPv6" : "IPv4";

    private static JsonNode? Parse(string json)
    {
        // Malformed text yields null, which every parser turns into a null result.
        try { return JsonNode.Parse(json); }
        catch (JsonException) { return null; }
    }

    private static string? Str(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        // Non-string values are read through ToString, so a numeric postal code 10001 becomes
        // "10001"; blank or whitespace-only text reads as null.
        var value = v.TryGetValue<string>(out var s) ? s : v.ToString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static double? Num(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return d;
        // Numbers sent as strings are parsed with the invariant culture, so "52.5" reads the same
        // under any user locale.
        if (v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            return d;
        return null;
    }

    /// <summary>
    /// Goes through double, so a fractional 3.7 truncates to 3, and numeric strings are accepted as
    /// well.
    /// </summary>
    private static long? Long(JsonNode? node) => Num(node) is { } d ? checked((long)d) : null;

    private static bool? Bool(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}
