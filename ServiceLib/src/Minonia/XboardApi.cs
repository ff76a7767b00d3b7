/*
 * Wraps the panel's HTTP API in static async methods that each build one request, pass it through
 * Send and hand the response body to a matching public Parse method. Send adds the JSON Accept
 * header, the UI language, a User-Agent carrying the app version and, when given, the auth_data
 * string as the Authorization header. It turns any non-2xx status into an XboardException that
 * carries the panel's own error text. The parsers share Root, DataObject and the Str, Long and
 * Bool readers, which accept numbers sent as strings and the reverse. Callers get auth_data from
 * Login and pass it to every user call, while GetWindowsVersion uses the subscription token that
 * ParseSubscribe reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLib.Minonia;

/// <summary>Thin HTTP client for the Xboard panel API.</summary>
public static class XboardApi
{
    /// <summary>
    /// One client shared by every call that passes no client of its own. Per-request headers go on
    /// each message, never on this client, so concurrent calls do not affect one another.
    /// </summary>
    private static readonly HttpClient _client = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(15)
    })
    {
        // The 25-second limit covers the whole exchange, including reading the body. The 15-second
        // connect limit above only bounds opening the socket.
        Timeout = TimeSpan.FromSeconds(25)
    };

    /// <summary>The UI's current language, shared with every request.</summary>
    private static string Language() => MinoniaStrings.Normalize(MinoniaStrings.Language) == "en" ? "en-US" : "zh-CN";

    /// <summary>
    /// Joins the configured panel base with the versioned API prefix, so "user/getSubscribe"
    /// becomes the panel URL followed by "/api/v1/user/getSubscribe".
    /// </summary>
    private static string Api(string path) => MinoniaConfig.PanelUrl + "/api/v1/" + path;

    /// <param name="client">Optional override of the shared HttpClient.</param>
    public static async Task<LoginResult> Login(string email, string password,
        CancellationToken ct = default, HttpClient? client = null)
    {
        // Login sends no Authorization header because the auth_data it returns is what later calls
        // need.
        using var req = new HttpRequestMessage(HttpMethod.Post, Api("passport/auth/login"))
        {
            Content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("email", email),
                new KeyValuePair<string, string>("password", password)
            })
        };
        // Success needs both a 2xx status (checked by Send) and a non-blank auth_data (checked by
        // ParseLogin).
        return ParseLogin(await Send(req, null, ct, client));
    }

    public static async Task<SubscribeInfo> GetSubscribe(string authData, CancellationToken ct = default,
        HttpClient? client = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Api("user/getSubscribe"));
        return ParseSubscribe(await Send(req, authData, ct, client));
    }

    public static async Task<HashSet<string>> CompletedOrders(HttpClient client, string authData, CancellationToken ct)
    {
        // The query asks the panel for completed orders, and the list is filtered again on status
        // below.
        using var req = new HttpRequestMessage(HttpMethod.Get, Api("user/order/fetch?status=3"));
        var body = await Send(req, authData, ct, client);
        // status 3 = 已完成 (completed) on this panel.
        if (Root(body)["data"] is not JsonArray arr) throw new XboardException("Invalid order list");
        // Orders without a trade_no are dropped, and duplicate numbers collapse into one entry in
        // the ordinal set.
        return arr.OfType<JsonObject>()
            .Where(o => Long(o, "status") == 3)
            .Select(o => Str(o, "trade_no"))
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
    }

    public static async Task<List<Notice>> FetchNotices(string authData, CancellationToken ct = default,
        HttpClient? client = null)
    {
        // Only the first page of notices is requested.
        using var req = new HttpRequestMessage(HttpMethod.Get, Api("user/notice/fetch?current=1"));
        return ParseNotices(await Send(req, authData, ct, client));
    }

    /// <summary>Latest Windows build the panel advertises.</summary>
    public static async Task<AppVersionInfo?> GetWindowsVersion(string subscriptionToken, CancellationToken ct = default)
    {
        // Authenticates by the subscription token in the query rather than by auth_data.
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            Api("client/app/getVersion?token=" + Uri.EscapeDataString(subscriptionToken)));
        // A non-2xx status still throws from Send; only a malformed 2xx body yields null.
        return ParseWindowsVersion(await Send(req, null, ct));
    }

    public static async Task<List<string>> FetchInviteCodes(string authData, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Api("user/invite/fetch"));
        // ParseInviteCodes throws when the body has no data object, but returns an empty list when
        // that object has no codes array.
        return ParseInviteCodes(await Send(req, authData, ct));
    }

    public static async Task GenerateInviteCode(string authData, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Api("user/invite/save"));
        // The response body is discarded, so success means only that Send did not throw.
        await Send(req, authData, ct);
    }

    public static string InviteLink(string code) => MinoniaConfig.WebUrl("register?code=" + code);

    public static async Task<string> GetQuickLoginUrl(string authData, string page, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Api("passport/auth/getQuickLoginUrl"))
        {
            Content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("redirect", page) })
        };
        // ParseQuickLoginUrl expects data to be the URL string itself rather than an object.
        var url = ParseQuickLoginUrl(await Send(req, authData, ct));
        // Rehome whatever the panel returns onto the configured panel.
        return RewriteQuickLoginUrl(url, MinoniaConfig.PanelUrl);
    }

    public static async Task RemoveCurrentSession(string authData, CancellationToken ct = default)
    {
        // The session id is the part of auth_data before the first '|'.
        string token = authData.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authData[7..]
            : authData;
        // Example: "Bearer 12|abc" is stripped to "12|abc", sep is 2 and the session id sent is
        // "12".
        var sep = token.IndexOf('|');
        // With no '|', or a '|' in first place, there is no session id, and the method returns
        // without any request.
        if (sep <= 0) return;

        using var req = new HttpRequestMessage(HttpMethod.Post, Api("user/removeActiveSession"))
        {
            Content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("session_id", token[..sep])
            })
        };
        // The original authData, prefix included, still authorizes the request.
        await Send(req, authData, ct);
    }

    /// <summary>Throws XboardException on a non-2xx status.</summary>
    private static async Task<string> Send(HttpRequestMessage req, string? authData, CancellationToken ct,
        HttpClient? client = null)
    {
        // Callers own and dispose the request message; Send adds headers to it, and an empty body
        // when it has none so the Content-Language content header can be carried.
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        req.Content ??= new ByteArrayContent(Array.Empty<byte>());
        req.Content.Headers.TryAddWithoutValidation("Content-Language", Language());
        req.Headers.UserAgent.TryParseAdd("MinoNiaProxy/" + MinoniaInfo.Version);
        // authData is sent exactly as given, so callers include any "Bearer " prefix themselves.
        if (!string.IsNullOrEmpty(authData)) req.Headers.TryAddWithoutValidation("Authorization", authData);

        using var resp = await (client ?? _client).SendAsync(req, ct);
        // The body is read before the status check so an error body can supply the exception text.
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new XboardException(ParseErrorMessage(body) ?? $"HTTP {(int)resp.StatusCode}", (int)resp.StatusCode);
        return body;
    }

    // ---- Parsing -------------------------------

    public static LoginResult ParseLogin(string text)
    {
        var data = DataObject(text);
        var authData = Str(data, "auth_data");
        // A blank or whitespace auth_data counts as a failed login even on a 2xx response.
        if (string.IsNullOrWhiteSpace(authData))
            throw new XboardException(ParseErrorMessage(text) ?? "Login failed");
        // is_admin may arrive as a boolean or as 0/1; anything else reads as false.
        return new LoginResult(authData, Bool(data, "is_admin"));
    }

    public static SubscribeInfo ParseSubscribe(string text)
    {
        var data = DataObject(text);
        var plan = data["plan"] as JsonObject;
        var expired = Long(data, "expired_at");
        // plan_id falls back to the nested plan's id. Missing traffic counters become 0, and an
        // expired_at of 0 or less becomes null. A reset_day outside the int range throws
        // OverflowException through the checked cast.
        return new SubscribeInfo
        {
            SubscribeUrl = Str(data, "subscribe_url") ?? string.Empty,
            PlanId = Long(data, "plan_id") ?? (plan == null ? null : Long(plan, "id")),
            Email = Str(data, "email") ?? string.Empty,
            PlanName = plan == null ? null : Str(plan, "name"),
            Upload = Long(data, "u") ?? 0L,
            Download = Long(data, "d") ?? 0L,
            Total = Long(data, "transfer_enable") ?? 0L,
            ExpiredAt = expired is > 0 ? expired : null,
            ResetDay = Long(data, "reset_day") is { } d ? checked((int)d) : null,
            Token = Str(data, "token")
        };
    }

    public static List<Notice> ParseNotices(string text)
    {
        // A body without a data array yields an empty list rather than an error.
        if (Root(text)["data"] is not JsonArray arr) return new();
        var list = new List<Notice>();
        foreach (var node in arr)
        {
            // Entries that are not objects or have no readable id are skipped.
            if (node is not JsonObject o || Long(o, "id") is not { } id) continue;
            // Tags that are not strings are dropped and a missing tags array becomes an empty
            // list.
            var tags = (o["tags"] as JsonArray)?.Select(t => t is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                .OfType<string>().ToList() ?? new List<string>();
            list.Add(new Notice(id, Str(o, "title") ?? string.Empty, Str(o, "content") ?? string.Empty, tags,
                Long(o, "created_at") ?? 0));
        }
        return list;
    }

    /// <summary>Windows version and download URL from the panel. Returns null on any
    /// parse anomaly.</summary>
    public static AppVersionInfo? ParseWindowsVersion(string text)
    {
        JsonObject data;
        // Only XboardException is caught. DataObject maps JSON syntax errors to that type, so
        // malformed JSON also yields null.
        try { data = DataObject(text); }
        catch (XboardException) { return null; }
        var version = Str(data, "windows_version")?.Trim() ?? string.Empty;
        var url = Str(data, "windows_download_url")?.Trim() ?? string.Empty;
        // Both the version and the download URL must be non-blank after trimming, or the result is
        // null.
        return version.Length > 0 && url.Length > 0 ? new AppVersionInfo(version, url) : null;
    }

    public static List<string> ParseInviteCodes(string text)
    {
        if (DataObject(text)["codes"] is not JsonArray arr) return new();
        // status 0 (or missing) = unused.
        return arr.OfType<JsonObject>()
            .Where(o => (Long(o, "status") ?? 0) == 0)
            .Select(o => Str(o, "code"))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToList()!;
    }

    /// <summary>True when `remote` is strictly greater. Each part compares by its leading
    /// integer; equal numeric prefixes are not newer.</summary>
    public static bool IsNewer(string remote, string local)
    {
        // Example: "v1.10.0-beta" becomes [1, 10, 0, 0]. "beta" has no leading digits, so it reads
        // as 0, as do parts that overflow int.
        static List<int> Parts(string v) =>
            v.Trim().TrimStart('v', 'V')
                .Split('.', '-', '_')
                .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
                .ToList();
        var a = Parts(remote);
        var b = Parts(local);
        // Missing parts count as 0. "1.10" against "1.9" is newer at the second part, while "1.2"
        // against "1.2.0" is equal and so not newer.
        for (var i = 0; i < Math.Max(a.Count, b.Count); i++)
        {
            var x = i < a.Count ? a[i] : 0;
            var y = i < b.Count ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    public static string ParseQuickLoginUrl(string text)
    {
        var root = Root(text);
        // Str also turns a numeric data value into text, so only a missing, blank or non-scalar
        // value throws.
        var url = Str(root, "data");
        if (string.IsNullOrWhiteSpace(url))
            throw new XboardException(Str(root, "message") ?? "Bad response");
        return url;
    }

    /// <summary>Keeps everything from `/#/` on and swaps in the configured panel's base.</summary>
    public static string RewriteQuickLoginUrl(string url, string panelUrl)
    {
        var idx = url.IndexOf("/#/", StringComparison.Ordinal);
        // Example: a URL containing "/#/login?x=1" keeps that tail on the panel base with trailing
        // slashes removed. A URL without "/#/", or a blank panelUrl, is returned unchanged.
        return idx < 0 || string.IsNullOrWhiteSpace(panelUrl) ? url : panelUrl.TrimEnd('/') + url[idx..];
    }

    /// <summary>Returns the first `errors.&lt;field&gt;[0]` message, else the top-level
    /// `message`. Anything unparseable stays null so the caller falls back to "HTTP nnn".</summary>
    public static string? ParseErrorMessage(string text)
    {
        try
        {
            if (JsonNode.Parse(text) is not JsonObject root) return null;
            if (root["errors"] is JsonObject errors)
                foreach (var (_, val) in errors)
                    if (val is JsonArray { Count: > 0 } msgs && (msgs[0] as JsonValue)?.TryGetValue<string>(out var m) == true)
                        return m;
            var message = Str(root, "message");
            return string.IsNullOrWhiteSpace(message) ? null : message;
        }
        catch
        {
            // Any failure, including malformed JSON, becomes null instead of hiding the HTTP error
            // behind a parse exception.
            return null;
        }
    }

    private static JsonObject Root(string text)
    {
        // An array, literal or JSON null at the top level is rejected the same way as a syntax
        // error.
        try { return JsonNode.Parse(text) as JsonObject ?? throw new XboardException("Bad response"); }
        catch (System.Text.Json.JsonException) { throw new XboardException("Bad response"); }
    }

    private static JsonObject DataObject(string text)
    {
        var root = Root(text);
        // An error envelope carries no `data` object — carry the panel's own 'message'.
        return root["data"] as JsonObject ?? throw new XboardException(Str(root, "message") ?? "Bad response");
    }

    private static string? Str(JsonObject o, string key)
    {
        // Integer values are returned as invariant-culture text. Booleans and non-integer numbers
        // give null.
        if (o[key] is JsonValue v)
        {
            if (v.TryGetValue<string>(out var s)) return s;
            if (v.TryGetValue<long>(out var l)) return l.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return null;
    }

    private static long? Long(JsonObject o, string key)
    {
        if (o[key] is JsonValue v)
        {
            if (v.TryGetValue<long>(out var l)) return l;
            // A fractional number is truncated toward zero, for example 3.7 to 3, and a value
            // beyond the long range throws OverflowException.
            if (v.TryGetValue<double>(out var d)) return checked((long)d);
            // Numeric strings such as "42" are accepted because the panel may quote numbers.
            if (v.TryGetValue<string>(out var s) && long.TryParse(s, out var r)) return r;
        }
        return null;
    }

    private static bool Bool(JsonObject o, string key)
    {
        if (o[key] is JsonValue v)
        {
            if (v.TryGetValue<bool>(out var b)) return b;
            // Any nonzero integer reads as true. Strings and other types read as false.
            if (v.TryGetValue<long>(out var l)) return l != 0;
        }
        return false;
    }
}

public static class MinoniaInfo
{
    public const string AppName = "MinoNiaProxy";
    /// <summary>
    /// Sent as the User-Agent version on every request.
    /// </summary>
    public const string Version = "0.2.10";
    public const string BasedOn = "ralraRia 7.25.6";
}

public enum MinoniaSyncStatus
{
    Ok,
    SessionExpired,
    Failed
}
