/*
 * Requests a free trial by posting a consent request with a stored install id and the OS platform,
 * then maps the HTTP status, body and trial reason to a single outcome kind that callers can act
 * on. The stored id is created once and reused, so repeated requests send the same value. Helpers
 * build legal-page and chat-bot links and clean server detail text. Trial info is stored as a
 * compact "days|unixSeconds" string and rendered as a Russian or English status line.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ServiceLib.Services;

public sealed record GalvimexTrialRequest(
    [property: JsonPropertyName("consent")] bool Consent,
    [property: JsonPropertyName("install_id")] string InstallId,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("ref"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Ref = null,
    [property: JsonPropertyName("campaign"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Campaign = null);

public sealed record GalvimexTrialResponse(
    [property: JsonPropertyName("subscription_url")] string? SubscriptionUrl,
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("days")] int? Days,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);

public sealed record GalvimexTrialOutcome(
    GalvimexTrialKind Kind,
    string? SubscriptionUrl = null,
    string? Code = null,
    int Days = 0,
    DateTimeOffset? ExpiresAt = null,
    string? Reason = null,
    string? Detail = null);

public static class GalvimexTrial
{
    private const string _tag = "GalvimexTrial";
    /// <summary>
    /// Every character here is allowed by InstallIdPattern, and the 32-character length is inside
    /// its 16–128 range, so generated ids always pass IsValidInstallId.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
    private static readonly Regex InstallIdPattern = new("^[A-Za-z0-9_-]{16,128}$", RegexOptions.CultureInvariant);
    private static readonly Regex CodePattern = new("^[A-Za-z0-9_-]{4,128}$", RegexOptions.CultureInvariant);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    public const int InstallIdLength = 32;

    public const string BotName = "example_bot";

    /// <summary>
    /// Each of the 32 characters is picked from Alphabet by a cryptographic random generator.
    /// </summary>
    public static string NewInstallId() => RandomNumberGenerator.GetString(Alphabet, InstallIdLength);

    public static bool IsValidInstallId(string? s) => s != null && InstallIdPattern.IsMatch(s);

    public static string? TrialPlatform()
    {
        if (OperatingSystem.IsMacOS())
        {
            return "macos";
        }

        if (OperatingSystem.IsWindows())
        {
            return "windows";
        }

        // Any other OS gets null, which StartAsync turns into Failed without making a request.
        return null;
    }

    /// <summary>
    /// Returns the stored id if it matches the pattern; an empty or malformed value is replaced by
    /// a new id, which is saved before it is returned.
    /// </summary>
    public static string InstallId()
    {
        string raw = GalvimexSettings.InstallIdRaw;
        if (IsValidInstallId(raw))
        {
            return raw;
        }

        string id = NewInstallId();
        GalvimexSettings.InstallIdRaw = id;
        return id;
    }

    /// <summary>
    /// Consent is always sent as true; empty ref or campaign values become null, so WhenWritingNull
    /// leaves them out of the JSON.
    /// </summary>
    public static GalvimexTrialRequest BuildRequest(string installId, string platform, string? refCode = null, string? campaign = null)
        => new(true, installId, platform, refCode.IsNullOrEmpty() ? null : refCode, campaign.IsNullOrEmpty() ? null : campaign);

    public static string LegalUrl(string kind, bool en)
    {
        // Any kind other than consent or privacy falls through to the terms page.
        string file = kind switch
        {
            "consent" => "consent.html",
            "privacy" => "privacy.html",
            _ => "terms.html"
        };
        return $"https://portal.example/static/{file}" + (en ? "?lang=en" : string.Empty);
    }

    /// <summary>
    /// Returns null unless the code is 4–128 URL-safe characters, so only a validated code is put
    /// into the redeem link.
    /// </summary>
    public static string? BindUrl(string? code)
        => code != null && CodePattern.IsMatch(code) ? "https://t.me/example_bot?start=redeem_" + Uri.EscapeDataString(code) : null;

    public static string BotUrl => "https://t.me/example_bot";

    public static string CleanDetail(string? s)
    {
        // Removes control characters such as newlines, trims, then caps at 300 UTF-16 units; for
        // example "  busy\n " becomes "busy".
        string t = new string((s ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
        return t.Length <= 300 ? t : t.Substring(0, 300);
    }

    public static GalvimexTrialOutcome Interpret(int? status, string? body, string? trialReason)
    {
        if (status == null)
        {
            // A missing status is treated as Offline.
            return new(GalvimexTrialKind.Offline);
        }

        switch (status.Value)
        {
            case 200:
                GalvimexTrialResponse? r = null;
                try
                {
                    // A blank body skips parsing, and parse errors of the listed kinds leave r
                    // null, which ends in Failed.
                    r = string.IsNullOrWhiteSpace(body)
                        ? null
                        : JsonSerializer.Deserialize<GalvimexTrialResponse>(body, GalvimexAccount.InfoJsonOptions);
                }
                catch (Exception e) when (e is JsonException or NotSupportedException or ArgumentException or InvalidOperationException)
                {
                    r = null;
                }

                // Issued only if the URL passes the subscription check, the code matches
                // CodePattern and days is 1–366; days of 0 or 400 gives Failed. ExpiresAt may be
                // null.
                if (r != null && IsAcceptableUrl(r.SubscriptionUrl) && r.Code != null && CodePattern.IsMatch(r.Code) && r.Days is > 0 and <= 366)
                {
                    return new(GalvimexTrialKind.Ok, r.SubscriptionUrl!.Trim(), r.Code, r.Days.Value, r.ExpiresAt);
                }

                return new(GalvimexTrialKind.Failed);
            case 429:
                // The reason is trimmed and lowercased, so " Subnet " becomes "subnet"; a missing
                // or unknown reason such as "foo" becomes "ip".
                string reason = (trialReason ?? string.Empty).Trim().ToLowerInvariant();
                if (reason != "busy" && reason != "ip" && reason != "subnet" && reason != "install")
                {
                    reason = "ip";
                }

                return new(GalvimexTrialKind.Refused, Reason: reason, Detail: DetailOf(body));
            case 400:
                return new(GalvimexTrialKind.NoConsent);
            case 422:
                return new(GalvimexTrialKind.BadInstall);
            case 408:
            // 408 and every 5xx except 503 count as Offline, while 503 gets its own NotConfigured
            // case.
            case >= 500 when status.Value != 503:
                return new(GalvimexTrialKind.Offline);
            case 503:
                return new(GalvimexTrialKind.NotConfigured);
            default:
                // Any other status, such as 401 or 404, is Failed.
                return new(GalvimexTrialKind.Failed);
        }
    }

    /// <summary>
    /// Returns the cleaned "detail" string from a JSON object body; a non-object body, a missing or
    /// non-string field, or invalid JSON all give an empty string.
    /// </summary>
    private static string DetailOf(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("detail", out JsonElement v)
                   && v.ValueKind == JsonValueKind.String
                ? CleanDetail(v.GetString())
                : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    public static bool IsAcceptableUrl(string? url) => GalvimexLogin.IsAcceptableSubscriptionUrl(url);

    /// <summary>
    /// For example, 7 days ending 100 seconds after the Unix epoch encodes as "7|100"; DecodeInfo
    /// reverses this.
    /// </summary>
    public static string EncodeInfo(int days, DateTimeOffset until) => $"{days}|{until.ToUnixTimeSeconds()}";

    public static (int Days, DateTimeOffset Until)? DecodeInfo(string? raw)
    {
        string[] parts = (raw ?? string.Empty).Split('|');
        // NumberStyles.None rejects signs and spaces, so "7|-1", "0|100" and "7" all return null.
        if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int days) || days <= 0
            || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long unix))
        {
            return null;
        }

        return (days, DateTimeOffset.FromUnixTimeSeconds(unix));
    }

    public static string TrialLine(int days, DateTimeOffset until, DateTimeOffset now, bool en)
    {
        string date = GalvimexAccount.FormatDate(until, now, en);
        // An end time equal to or before now is shown as ended.
        if (until <= now)
        {
            return en ? "Trial access ended on " + date : "Пробный доступ закончился " + date;
        }

        // The ! relies on Left returning a value whenever until is later than now.
        string left = GalvimexAccount.LeftPhrase(GalvimexAccount.Left(until, now)!.Value, en);
        return en ? "Trial access: " + left + ", until " + date : "Пробный доступ: " + left + ", до " + date;
    }

    /// <summary>
    /// Runs the whole flow: platform check, install id, POST to the trial endpoint with a 20-second
    /// timeout, Interpret, then a log line with the kind and any rate-limit reason.
    /// </summary>
    public static async Task<GalvimexTrialOutcome> StartAsync(CancellationToken ct)
    {
        string? platform = TrialPlatform();
        if (platform == null)
        {
            return new(GalvimexTrialKind.Failed);
        }

        GalvimexTrialRequest body = BuildRequest(InstallId(), platform);
        GalvimexHttpResult http = await GalvimexHttp.PostJsonAsync(GalvimexLogin.ApiBase + "/app/trial", body, null, RequestTimeout, ct);
        GalvimexTrialOutcome outcome = Interpret(http.Status, http.Body, http.TrialReason);
        Logging.SaveLog($"{_tag}: trial -> {outcome.Kind}{(outcome.Reason == null ? string.Empty : " (" + outcome.Reason + ")")}");
        return outcome;
    }
}
