/*
 * Reads a partner's API for the signed-in user: account, status incidents, allowed servers,
 * recommended actions and tariff cards. Every public read first resolves the API root through Base
 * and gives up with null if the listing or host check fails. It then builds one URL and sends it
 * through the replaceable Fetch delegate, which by default tries a direct GET and then the local
 * proxy. Account and status bodies are parsed here into bounded records, while server,
 * recommendation and card bodies go to GardarexPartnerCatalog. A null result always means the value
 * could not be obtained, never that it is empty.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>Counts only for row composition — never names or location.</summary>
public sealed record GardarexPartnerAccount(
    string Plan,
    string Status,
    int? Healthy,
    int? Total,
    int? Devices,
    int? DeviceLimit,
    DateOnly? Until,
    string Note);

/// <summary>One incident from the provider's status feed (global, no token).</summary>
public sealed record GardarexPartnerIncident(string Title, string Text, bool Severe);

/// <summary>
/// The personal API of a partner: `/account` is read with the user's key as bearer, the status feed is global and sent without one. All reads are plain HTTPS GET requests against the partner's API root.
/// </summary>
public static class GardarexPartnerApi
{
    /// <summary>Refuses longer answers — a provider can't put a big object to every device's memory.</summary>
    public const int MaxBytes = 64 * 1024;
    /// <summary>
    /// Caps the account note and incident text; the plan uses MaxShort.
    /// </summary>
    private const int MaxText = 300;
    private const int MaxShort = 60;
    /// <summary>
    /// The incident list never holds more than this many entries, whatever the feed sends.
    /// </summary>
    private const int MaxIncidents = 3;

    /// <summary>
    /// The fetch layer for everything a partner account hands the app. Always a GET: direct first; if that call got no status at all and a local proxy is running, one more round over that proxy.
    /// </summary>
    public static Func<string, string?, CancellationToken, Task<GardarexHttp.Result>> Fetch { get; set; }
        = DefaultFetchAsync;

    /// <summary>Personal.</summary>
    public static async Task<GardarexPartnerAccount?> GetAccountAsync(
        GardarexPartner partner, string token, CancellationToken cancellationToken = default)
    {
        // Base returns null unless the listing allows "account" and the host passes the trust
        // check, so the token is only parsed when a call could actually be made.
        var baseUrl = Base(partner);
        // Only the account read stops early when ParseToken gives null; the other personal reads
        // pass its result on as the bearer unchanged.
        var bearer = baseUrl == null ? null : Handler.SubPanelHeaders.ParseToken(token);
        if (bearer == null)
            return null;
        var answer = await Fetch(baseUrl + "account", bearer, cancellationToken);
        // Unlike the catalog reads below, the body is parsed whenever one exists, without looking
        // at answer.Ok.
        return answer.Body == null ? null : ParseAccount(answer.Body);
    }

    /// <summary>The provider's current incidents (global feed, no bearer); the reply shape is { incidents: [{ title, text, severity }] }.</summary>
    public static async Task<IReadOnlyList<GardarexPartnerIncident>?> GetStatusAsync(
        GardarexPartner partner, CancellationToken cancellationToken = default)
    {
        var baseUrl = Base(partner);
        if (baseUrl == null)
            return null;
        var answer = await Fetch(baseUrl + "status", null, cancellationToken);
        return answer.Body == null ? null : ParseStatus(answer.Body);
    }

    /// <summary>
    /// The servers the key's group may use — the provider's answer, not the pack's compatibility list. Same rules as account: ONE GET, device-authenticated, bounded; null when unreachable (never a fake empty list — that would read as "your group has none" when the app simply couldn't ask).
    /// </summary>
    public static async Task<IReadOnlyList<GardarexServerNote>?> GetServersAsync(
        GardarexPartner partner, string token, CancellationToken cancellationToken = default)
    {
        var baseUrl = Base(partner);
        if (baseUrl == null)
            return null;
        // The catalog parsers run only when answer.Ok holds, so a failed call stays null rather
        // than becoming a parsed answer.
        var answer = await Fetch(baseUrl + "servers", Handler.SubPanelHeaders.ParseToken(token), cancellationToken);
        return answer.Ok ? GardarexPartnerCatalog.ParseServersAnswer(answer.Body) : null;
    }

    /// <summary>The ordered action ids recommended for a purpose (only purposes the app knows are asked for) — null when the provider can't be reached.</summary>
    public static async Task<IReadOnlyList<string>?> GetRecommendAsync(
        GardarexPartner partner, string token, string purpose, CancellationToken cancellationToken = default)
    {
        var baseUrl = Base(partner);
        // Purposes outside GardarexPurposes.All are never sent; the accepted one is escaped before it
        // goes into the query string.
        if (baseUrl == null || !GardarexPurposes.All.Contains(purpose))
            return null;
        var answer = await Fetch(
            baseUrl + "recommend?purpose=" + Uri.EscapeDataString(purpose), Handler.SubPanelHeaders.ParseToken(token),
            cancellationToken);
        return answer.Ok ? GardarexPartnerCatalog.ParseRecommendAnswer(answer.Body) : null;
    }

    /// <summary>One tariff action resolved NOW for this user — what answers an "Offered" row. Device-authenticated like account; null when unreachable.</summary>
    public static async Task<GardarexPartnerCard?> GetCardAsync(
        GardarexPartner partner, string token, string actionId, CancellationToken cancellationToken = default)
    {
        var baseUrl = Base(partner);
        if (baseUrl == null)
            return null;
        var answer = await Fetch(
            baseUrl + "card?id=" + Uri.EscapeDataString(actionId), Handler.SubPanelHeaders.ParseToken(token),
            cancellationToken);
        return answer.Ok ? GardarexPartnerCatalog.ParseCardAnswer(answer.Body) : null;
    }

    /// <summary>
    /// The partner's API root, only when both sides really allow asking: a listing that allows "account" and an API host the trust check accepts for that listing — a tampered cached pack can't bounce the app's calls to a host of the attacker's choosing.
    /// </summary>
    private static string? Base(GardarexPartner partner)
    {
        var api = partner.Pack.ApiUrl;
        // All three conditions must pass; any failing one makes every read in this class return
        // null without a request.
        if (api.IsNullOrEmpty() || !partner.Listing.Allows("account")
            || !GardarexPartnerTrust.DomainAllowed(partner.Listing, api))
            return null;
        return api.EndsWith('/') ? api : api + "/";
    }

    /// <summary>
    /// The reply shape: { plan, status, servers: { healthy, total }, devices: { count, limit }, until, note } — unknown fields ignored. Every number is bounded, every text cleaned and cut, healthy above total is clamped to total, and the server counts are left out unless total is positive. Null: not a JSON object.
    /// </summary>
    public static GardarexPartnerAccount? ParseAccount(byte[] json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject answer)
                return null;
            // A missing or non-object "servers" or "devices" gives null here, so each count under
            // it reads as null.
            var servers = answer["servers"] as JsonObject;
            var devices = answer["devices"] as JsonObject;
            var healthy = Count(servers?["healthy"]);
            var total = Count(servers?["total"]);
            // With healthy 12 and total 10, healthy becomes 10. If either value is null the
            // comparison is false, so no clamp happens.
            if (healthy > total)
                healthy = total;
            return new GardarexPartnerAccount(
                Plan: Text(answer["plan"], MaxShort),
                Status: Text(answer["status"], 24),
                Healthy: total > 0 ? healthy : null,
                Total: total > 0 ? total : null,
                Devices: Count(devices?["count"]),
                DeviceLimit: Count(devices?["limit"]),
                Until: DateOnly.TryParse(
                    Text(answer["until"], 32) ?? string.Empty,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var until) ? until : null,
                Note: Text(answer["note"], MaxText));
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            // Malformed JSON yields null instead of an exception; exception types outside the
            // filter still propagate.
            return null;
        }
    }

    /// <summary>
    /// { incidents: [{ title, text, severity }] } → at most 3, bounded; entries without a title are skipped. Null: not JSON, or no incidents array; an empty array reads as an empty list.
    /// </summary>
    public static IReadOnlyList<GardarexPartnerIncident>? ParseStatus(byte[] json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject answer
                || answer["incidents"] is not JsonArray incidents)
                return null;
            var result = new List<GardarexPartnerIncident>();
            // OfType drops non-object entries, and Take(64) caps how many are examined. Entries
            // without a title use up this budget but not the three result slots.
            foreach (var item in incidents.OfType<JsonObject>().Take(64))
            {
                if (result.Count >= MaxIncidents)
                    break;
                var title = Text(item["title"], 80);
                // A title that is missing, not a string, or blank after cleaning drops the whole
                // incident.
                if (title == null)
                    continue;
                result.Add(new GardarexPartnerIncident(
                    Title: title,
                    Text: Text(item["text"], MaxText),
                    Severe: Text(item["severity"], 16) == "major"));
            }
            return result;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>One display string out of a node: a string only (never a number rendered as &quot;123&quot;), control characters stripped, trimmed; an empty result is null, a long one is cut.</summary>
    private static string? Text(JsonNode? node, int max)
    {
        if (node is not JsonValue value || !value.TryGetValue<string>(out var raw))
            return null;
        // Removes every control character, including newlines and tabs, before trimming, so a
        // value made only of whitespace and control characters ends up empty.
        var clean = new string([.. raw.Where(c => !char.IsControl(c))]).Trim();
        if (clean.Length == 0)
            return null;
        // With max 60 and 70 clean characters, the result is the first 59 characters plus "…",
        // exactly 60 long.
        return clean.Length <= max ? clean : clean[..(max - 1)] + "…";
    }

    /// <summary>
    /// Accepts only values stored as int between 0 and 1,000,000; -1 or 1,000,001 give null.
    /// </summary>
    private static int? Count(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<int>(out var number) && number is >= 0 and <= 1000000
            ? number
            : null;

    /// <summary>Sends the bearer when one is given; the status feed passes none.</summary>
    private static async Task<GardarexHttp.Result> DefaultFetchAsync(
        string url, string? bearer, CancellationToken cancellationToken)
    {
        // Direct first; only when that attempt got no status at all, and only if
        // a local proxy is actually running, one more attempt through that proxy.
        var direct = await GardarexHttp.GetAsync(
            url, proxy: null, maxBytes: MaxBytes, cancellationToken: cancellationToken,
            bearerToken: bearer, refusedOnly: true);
        // A reply with any HTTP status, such as a 500, has Status set and is not retried. The
        // proxy round happens only when the direct attempt got no status and LocalProxyAsync finds
        // a running proxy.
        if (!direct.Status.HasValue && await GardarexHttp.LocalProxyAsync(cancellationToken)
                is { } proxy)
        {
            return await GardarexHttp.GetAsync(
                url, proxy, MaxBytes, cancellationToken, bearerToken: bearer, refusedOnly: true);
        }
        // Also returned when no proxy is running, so callers see the direct failure and its null
        // Body.
        return direct;
    }
}
