/*
 * The support chat under the subscription: "<subscription url>/support/messages" lists messages
 * (optionally after a known id) and takes new ones with an idempotent request id. Message ids are
 * strings that compare as numbers when they are numbers. A small state file keeps, per
 * subscription, the newest known id and the newest operator message seen, for the unread badge.
 */
using System.Net.Http;
using System.Text.Json;

namespace ServiceLib.Services;

/// <summary>
/// Send, fetch, parsing, id ordering, merging and the state file are separate static steps; this
/// class keeps no chat list in memory, and the only shared piece is the lock around the one state
/// file.
/// </summary>
public static class GalvimexSupport
{
    /// <summary>
    /// NormalizeOutgoing rejects anything longer than this after trimming and line-end unifying,
    /// counted in UTF-16 chars.
    /// </summary>
    public const int MaxLength = 4000;
    /// <summary>
    /// Both SendAsync and FetchAsync use this; FetchAsync has no other way to stop.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Serializes reads, writes and deletes of the state file within this process.
    /// </summary>
    private static readonly object _lock = new();
    private static string StatePath => Utils.GetConfigPath("galvimex-support.json");

    /// <summary>
    /// Null when GalvimexPayments.Endpoint gives none; otherwise since is added with "?" or "&amp;"
    /// depending on an existing query, e.g. ".../support/messages" and "41" give
    /// ".../support/messages?since=41".
    /// </summary>
    public static string? Endpoint(SubItem sub, string? sinceId = null)
    {
        var url = GalvimexPayments.Endpoint(Utils.GetPunycode(sub.Url.TrimEx()), "support", "messages");
        return url == null || sinceId.IsNullOrEmpty() ? url
            : url + (url.Contains('?') ? "&" : "?") + "since=" + Uri.EscapeDataString(sinceId!);
    }

    public static async Task<GalvimexSendResult> SendAsync(SubItem sub, string text, int? port, CancellationToken ct, string? requestId)
    {
        var url = Endpoint(sub);
        if (url == null)
        {
            return new(GalvimexSendKind.Failed, null, null);
        }
        // The request id travels in the body, so a repeated send with the same id can be
        // recognized as one message.
        var http = await GalvimexHttp.PostJsonAsync(url, new GalvimexSupportPostRequest(text, requestId), port, RequestTimeout, ct);
        Logging.SaveLog($"GalvimexSupport: send -> {http.Status?.ToString(CultureInfo.InvariantCulture) ?? "no answer"}");
        switch (http.Status)
        {
            case null:
                return new(GalvimexSendKind.Offline, null, null);
            case >= 200 and < 300:
                // A 2xx with an empty or malformed body still counts as Ok, but then no message is
                // returned.
                string? id = null;
                try
                {
                    id = http.Body.IsNullOrEmpty() ? null : JsonSerializer.Deserialize<GalvimexSupportPostResponse>(http.Body!)?.Id;
                }
                catch (JsonException)
                {
                }
                // The timestamp is the local clock in Unix seconds, not the server's time.
                return new(GalvimexSendKind.Ok,
                    id.IsNullOrEmpty() ? null : new GalvimexChatMessage(id!, false, text, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), false),
                    null);
            case 400 or 413 or 422:
                return new(GalvimexSendKind.Invalid, null, null);
            // Only the 429 case carries the Retry-After delay.
            case 429:
                return new(GalvimexSendKind.RateLimited, null, http.RetryAfter);
            case 401 or 403:
                return new(GalvimexSendKind.Guest, null, null);
            // 503 counts as unavailable here, while FetchAsync maps 503 to Unknown.
            case 404 or 410 or 501 or 503:
                return new(GalvimexSendKind.Unavailable, null, null);
            default:
                return new(GalvimexSendKind.Failed, null, null);
        }
    }

    public static async Task<GalvimexSupportFetch> FetchAsync(SubItem sub, string? sinceId, int? port)
    {
        var url = Endpoint(sub, sinceId);
        if (url == null)
        {
            return new(null, GalvimexSupportAvailability.Unknown);
        }
        var http = await GalvimexHttp.GetAsync(url, port, RequestTimeout, CancellationToken.None);
        // A 2xx whose body ParseMessages rejects gives Unknown, not Available.
        return http.Status switch
        {
            null => new(null, GalvimexSupportAvailability.Offline),
            >= 200 and < 300 => ParseMessages(http.Body) is { } list
                ? new(list, GalvimexSupportAvailability.Available)
                : new(null, GalvimexSupportAvailability.Unknown),
            401 or 403 => new(null, GalvimexSupportAvailability.Guest),
            404 or 410 or 501 => new(null, GalvimexSupportAvailability.Unavailable),
            _ => new(null, GalvimexSupportAvailability.Unknown),
        };
    }

    /// <summary>A JSON array of messages, or an object holding one under "messages"; null for anything else.</summary>
    public static List<GalvimexChatMessage>? ParseMessages(string? body)
    {
        if (body.IsNullOrEmpty())
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(body!);
            // A default JsonElement has kind Undefined, so roots that are neither an array nor an
            // object with "messages" fall through to null.
            var arr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement
                : doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("messages", out var m) ? m
                : default;
            if (arr.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            var list = new List<GalvimexChatMessage>();
            foreach (var e in arr.EnumerateArray())
            {
                var dto = e.Deserialize<GalvimexSupportMessageDto>();
                // True when the element is null or lacks an id, so entries without an id or text
                // are skipped rather than failing the list.
                if (dto?.Id.IsNullOrEmpty() != false || dto.Text.IsNullOrEmpty())
                {
                    continue;
                }
                // Any sender other than "user", including a missing one, counts as operator; the
                // server's own label is kept in From.
                var op = !string.Equals(dto.From, "user", StringComparison.OrdinalIgnoreCase);
                list.Add(new GalvimexChatMessage(dto.Id!, op, dto.Text!, dto.At, false) { From = op ? dto.From ?? "operator" : "user" });
            }
            return list;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Numeric ids compare as numbers, others by length then ordinally; null is lowest.</summary>
    public static int CompareIds(string? a, string? b)
    {
        // Null and empty compare equal and lower than any id.
        if (a.IsNullOrEmpty() || b.IsNullOrEmpty())
        {
            return a.IsNullOrEmpty() ? (b.IsNullOrEmpty() ? 0 : -1) : 1;
        }
        // Only when both parse as numbers: "9" sorts before "10", and "10.0" equals "10".
        if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var x)
            && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var y))
        {
            return x.CompareTo(y);
        }
        // Mixed or non-numeric ids go by length first, so "12" sorts before "abc".
        return a!.Length != b!.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// On a tie the first argument is kept.
    /// </summary>
    public static string? MaxId(string? a, string? b) => CompareIds(a, b) >= 0 ? a : b;

    /// <summary>
    /// The null seed makes an empty list give null; local entries never count.
    /// </summary>
    public static string? LastOperatorId(IEnumerable<GalvimexChatMessage> list) =>
        list.Where(m => m.FromOperator && !m.Local).Select(m => m.Id).Aggregate((string?)null, MaxId);

    public static string? LastServerId(IEnumerable<GalvimexChatMessage> list) =>
        list.Where(m => !m.Local).Select(m => m.Id).Aggregate((string?)null, MaxId);

    /// <summary>An operator message newer than the last one the user saw.</summary>
    public static bool HasUnread(string? boundary, string? lastSeen) =>
        !boundary.IsNullOrEmpty() && CompareIds(boundary, lastSeen) > 0;

    /// <summary>Server messages by id (newer copies win), in id order; local entries stay last.</summary>
    public static List<GalvimexChatMessage> Merge(List<GalvimexChatMessage> current, IEnumerable<GalvimexChatMessage> incoming)
    {
        // Keyed by id so repeated copies collapse; incoming follows current in the sequence, so an
        // incoming copy overwrites the current one.
        var byId = new Dictionary<string, GalvimexChatMessage>();
        foreach (var m in current.Concat(incoming).Where(m => !m.Local))
        {
            byId[m.Id] = m;
        }
        var merged = byId.Values.ToList();
        // Ids are unique here after the dictionary, so the unstable sort still gives one order.
        merged.Sort((a, b) => CompareIds(a.Id, b.Id));
        // Local entries keep their order and are not deduplicated against each other or against
        // server copies.
        merged.AddRange(current.Concat(incoming).Where(m => m.Local));
        return merged;
    }

    public static GalvimexSupportState LoadState(string subId)
    {
        lock (_lock)
        {
            try
            {
                // The file holds one subscription only; a state saved for another SubId is ignored
                // and a fresh state returned.
                if (File.Exists(StatePath)
                    && JsonSerializer.Deserialize<GalvimexSupportState>(File.ReadAllText(StatePath)) is { } s && s.SubId == subId)
                {
                    return s;
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
            }
            return new GalvimexSupportState { SubId = subId };
        }
    }

    /// <summary>
    /// Overwrites the single file, replacing the state of any other subscription; errors propagate
    /// to the caller.
    /// </summary>
    public static void SaveState(GalvimexSupportState state)
    {
        lock (_lock)
        {
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
    }

    public static void ClearState()
    {
        lock (_lock)
        {
            File.Delete(StatePath);
        }
    }

    /// <summary>
    /// Null on either side is never the same; both id and the normalized subscription URL must
    /// agree.
    /// </summary>
    public static bool SameSubscription(SubItem? a, SubItem? b) =>
        a != null && b != null && a.Id == b.Id
        && GalvimexAccessIdentity.SubscriptionUrl(a.Url) == GalvimexAccessIdentity.SubscriptionUrl(b.Url);

    /// <summary>Trimmed text with unified line ends; null when empty or longer than MaxLength.</summary>
    public static string? NormalizeOutgoing(string? text)
    {
        // CRLF is replaced before lone CR so "\r\n" becomes one "\n", not two.
        var t = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        return t.Length == 0 || t.Length > MaxLength ? null : t;
    }

    public static GalvimexSupportView ViewOf(bool hasState, GalvimexSupportAvailability avail, bool offline, int count)
    {
        // Unknown with messages already held keeps the chat shown, e.g. after a failed refresh.
        var chat = hasState && (avail == GalvimexSupportAvailability.Available || avail == GalvimexSupportAvailability.Unknown && count > 0);
        // Loading appears only while nothing is known yet, the network is up and no message is
        // held.
        var loading = hasState && avail == GalvimexSupportAvailability.Unknown && !offline && count == 0;
        // With state and Unavailable, the chat is hidden and the bot shown; Offline needs
        // hasState, so it is false without state.
        return new GalvimexSupportView(
            CanType: hasState && avail == GalvimexSupportAvailability.Available && !offline,
            Offline: hasState && offline,
            ChatVisible: chat,
            BotVisible: !hasState || avail is GalvimexSupportAvailability.Guest or GalvimexSupportAvailability.Unavailable,
            Loading: loading,
            Empty: chat && count == 0);
    }
}
