/*
 * Wraps the panel's account endpoints: each public async method builds a path under "account" from
 * the subscription URL, sends it through CallAsync, and turns the HTTP status and body into a
 * GalvimexAcctResult via Interpret. Callers then pass the body to the matching Parse method, which
 * reads the JSON leniently through the private Str, Bool, Dec and Int readers and returns null
 * when the shape is wrong. The formatting methods turn parsed values into English or Russian
 * labels, picked by the en flag. No state is kept between calls apart from the fixed request
 * timeout.
 */
using System.Net.Http;
using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Models.Entities;

namespace ServiceLib.Services;

public static class GalvimexAccountApi
{
    private const string _tag = nameof(GalvimexAccountApi);

    /// <summary>
    /// Puts "account" in front of the given segments, so ["devices", "7"] becomes account/devices/7
    /// under whatever base GalvimexPayments.Endpoint derives; a null result makes CallAsync report
    /// Error without sending anything.
    /// </summary>
    public static string? Endpoint(string subscriptionUrl, params string[] segments)
    {
        return GalvimexPayments.Endpoint(subscriptionUrl, ["account", .. segments]);
    }

    /// <summary>
    /// A null status means no HTTP answer came back (Offline). 402 is the only refusal that keeps
    /// the body, so it can still be read afterwards. Unlisted codes such as 500 become a plain
    /// Error with no detail.
    /// </summary>
    public static GalvimexAcctResult Interpret(int? status, string? body) =>
        status is null
            ? new GalvimexAcctResult(GalvimexAcctKind.Offline, null, null)
            : status is >= 200 and < 300
                ? new GalvimexAcctResult(GalvimexAcctKind.Ok, body, null)
                : (status switch
                {
                    403 => new GalvimexAcctResult(GalvimexAcctKind.NotManager, null, DetailOf(body)),
                    402 => new GalvimexAcctResult(GalvimexAcctKind.PaymentRequired, body, DetailOf(body)),
                    429 => new GalvimexAcctResult(GalvimexAcctKind.TooMany, null, DetailOf(body)),
                    409 or 422 => new GalvimexAcctResult(GalvimexAcctKind.Refused, null, DetailOf(body)),
                    _ => new GalvimexAcctResult(GalvimexAcctKind.Error, null, null),
                });

    /// <summary>
    /// Returns the trimmed "detail" string only if it is 1 to 300 characters long. A body that
    /// isn't JSON, isn't an object or is too long yields null.
    /// </summary>
    private static string? DetailOf(string? body)
    {
        if (body.IsNullOrEmpty())
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(body!);
            var text = Str(doc.RootElement, "detail");
            return text is { Length: > 0 and <= 300 } ? text : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// AssumeUniversal makes a timestamp with no offset count as UTC rather than local time. Empty
    /// or unparsable text gives null.
    /// </summary>
    public static DateTimeOffset? ParseTime(string? s) =>
        s.IsNotEmpty() && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? t
            : null;

    /// <summary>
    /// Returns null unless the root is an object with a "devices" array; an empty array gives an
    /// empty list.
    /// </summary>
    public static List<GalvimexAcctDevice>? ParseDevices(string? json)
    {
        if (!TryRoot(json, out var root)
            || !root.TryGetProperty("devices", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var list = new List<GalvimexAcctDevice>();
        foreach (var d in arr.EnumerateArray())
        {
            // TryInt accepts only a JSON number that fits Int32, so entries whose id is a string
            // or a fraction are dropped silently.
            if (!TryInt(d, "id", out var id))
            {
                continue;
            }

            var platform = Str(d, "platform") ?? string.Empty;
            var name = Str(d, "name");
            list.Add(new GalvimexAcctDevice(
                id,
                name.IsNullOrEmpty() ? PlatformLabel(platform, false) : name!,
                platform,
                ParseTime(Str(d, "last_seen")),
                Bool(d, "is_this_device"),
                Bool(d, "can_manage"),
                Bool(d, "paid_slot"),
                !d.TryGetProperty("is_active", out _) || Bool(d, "is_active")));
        }
        return list;
    }

    public static GalvimexReferrals? ParseReferrals(string? json)
    {
        if (!TryRoot(json, out var root))
        {
            return null;
        }

        // Any reward other than exactly "days", including a missing one, is normalised to "money".
        var reward = Str(root, "reward") == "days" ? "days" : "money";

        var link = Str(root, "link");
        var siteLink = Str(root, "site_link");
        return new GalvimexReferrals(
            IsHttps(link) ? link : null,
            IsHttps(siteLink) ? siteLink : null,
            Int(root, "invited_count"),
            Dec(root, "bonus_rub"),
            Int(root, "bonus_days"),
            reward,
            Dec(root, "bonus_percent"),
            Int(root, "bonus_days_per_payment"));
    }

    /// <summary>
    /// Entries that are not objects are skipped. Missing fields default to RUB, an empty provider,
    /// kind "purchase" and status "paid".
    /// </summary>
    public static List<GalvimexPaymentItem>? ParsePayments(string? json)
    {
        if (!TryRoot(json, out var root)
            || !root.TryGetProperty("payments", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var list = new List<GalvimexPaymentItem>();
        foreach (var p in arr.EnumerateArray())
        {
            if (p.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            list.Add(new GalvimexPaymentItem(
                ParseTime(Str(p, "date")),
                Dec(p, "amount"),
                Str(p, "currency") ?? "RUB",
                Str(p, "provider") ?? string.Empty,
                Str(p, "kind") ?? "purchase",
                Int(p, "plan_days"),
                Str(p, "status") ?? "paid") { Id = TryInt(p, "id", out var id) ? id : null });
        }
        return list;
    }

    public static GalvimexInvite? ParseInvite(string? json)
    {
        if (!TryRoot(json, out var root))
        {
            return null;
        }

        var price = Int(root, "price_rub");
        // When payment is needed no link is expected, so the balance is returned instead of a URL.
        if (Bool(root, "needs_payment"))
        {
            return new GalvimexInvite(true, price, Dec(root, "balance_rub"), null, null);
        }

        var url = Str(root, "join_url");
        // A join link that fails IsSafeRenewUrl discards the whole invite, not just the URL.
        if (!GalvimexAccount.IsSafeRenewUrl(url))
        {
            return null;
        }

        // Balance is reported as 0 in the link case, because only the payment case reads
        // balance_rub.
        return new GalvimexInvite(false, price, 0, url, ParseTime(Str(root, "expires_at")));
    }

    public static GalvimexInvite? ParseNoFunds(string? json) =>
        !TryRoot(json, out var root)
            ? null
            : new GalvimexInvite(true, Int(root, "price_rub"), Dec(root, "balance_rub"), null, null);

    /// <summary>
    /// Returns the new subscription_url only if it passes IsSafeRenewUrl, otherwise null.
    /// </summary>
    public static string? ParseRotated(string? json)
    {
        var url = TryRoot(json, out var r) ? Str(r, "subscription_url") : null;
        return !GalvimexAccount.IsSafeRenewUrl(url) ? null : url;
    }

    public static string PlatformLabel(string? platform, bool en)
    {
        // Input is trimmed and lower-cased first, so null, "" and "  " all reach the "" case. The
        // default branch therefore always has at least one character, and "freebsd" becomes
        // "Freebsd".
        var p = (platform ?? string.Empty).Trim().ToLowerInvariant();
        return p switch
        {
            "android" => "Android",
            "ios" or "iphone" or "ipad" => "iOS",
            "windows" or "win" => "Windows",
            "macos" or "mac" or "darwin" or "osx" => "macOS",
            "linux" => "Linux",
            "tv" or "androidtv" => "TV",
            "router" => en ? "Router" : "Роутер",
            "" => en ? "Device" : "Устройство",
            _ => char.ToUpperInvariant(p[0]) + p[1..],
        };
    }

    /// <summary>
    /// Future times give a negative span and so read as "just now". Spans under an hour are shown
    /// in whole minutes and spans under a day in whole hours, so 90 minutes shows as 1 h.
    /// </summary>
    public static string RelativeTime(DateTimeOffset? at, DateTimeOffset now, bool en)
    {
        if (at is not { } last)
        {
            return en ? "never connected" : "ещё не подключалось";
        }

        var span = now - last;
        if (span < TimeSpan.FromMinutes(1))
        {
            return en ? "just now" : "только что";
        }
        if (span < TimeSpan.FromHours(1))
        {
            var m = (int)span.TotalMinutes;
            return en ? $"{m} min ago" : $"{m} мин назад";
        }
        if (span < TimeSpan.FromHours(24))
        {
            var h = (int)span.TotalHours;
            return en ? $"{h} h ago" : $"{h} ч назад";
        }

        // Beyond 24 hours the count is of local calendar days, not elapsed time: 30 hours that
        // cross one midnight give 1 ("yesterday"). Seven or more days fall through to a formatted
        // date.
        var days = (int)Math.Floor((now.ToLocalTime().Date - last.ToLocalTime().Date).TotalDays);
        if (days <= 1)
        {
            return en ? "yesterday" : "вчера";
        }
        if (days < 7)
        {
            return en ? $"{days} days ago" : $"{days} {GalvimexAccount.RuPlural(days, "день", "дня", "дней")} назад";
        }
        return GalvimexAccount.FormatDate(last, now, en);
    }

    /// <summary>
    /// The checks run in order: a kind containing "gift" wins over "device", and "device" wins over
    /// top-up. A plan of 0 or fewer days always ends as Top-up, while kind "purchase" with 30 days
    /// gives "Subscription 30 d.".
    /// </summary>
    public static string PaymentWhat(string? kind, int planDays, string? provider, bool en)
    {
        var k = (kind ?? string.Empty).ToLowerInvariant();
        if (k.Contains("gift"))
        {
            return en ? "Gift" : "Подарок";
        }

        if (k.Contains("device"))
        {
            return en ? "Device" : "Устройство";
        }

        if (k.Contains("topup") || k.Contains("balance") || (planDays <= 0 && !k.Contains("purchase")))
        {
            return en ? "Top-up" : "Пополнение";
        }

        if (planDays <= 0)
        {
            return en ? "Top-up" : "Пополнение";
        }

        return en
            ? $"Subscription {planDays} d."
            : $"Подписка {planDays} дн.";
    }

    /// <summary>
    /// "paid" and unknown statuses return null so that PaymentCaption leaves them out.
    /// </summary>
    public static string? PaymentStatusWord(string? status, bool en) =>
        (status ?? string.Empty).ToLowerInvariant() switch
        {
            "pending" => en ? "waiting for payment" : "ждёт оплаты",
            "failed" => en ? "failed" : "не прошла",
            "expired" => en ? "expired" : "истекла",
            _ => null,
        };

    /// <summary>
    /// Empty and ruble spellings go to FormatMoney. Other currencies drop a zero fraction and keep
    /// up to two decimals in the chosen culture, followed by a non-breaking space and the code:
    /// 12.5 USD gives "12.5 USD" in English and "12,5 USD" in Russian, and 10 EUR gives "10 EUR".
    /// </summary>
    public static string PaymentAmount(decimal amount, string? currency, bool en)
    {
        var c = (currency ?? string.Empty).Trim().ToUpperInvariant();
        return c is "" or "RUB" or "RUR" or "₽"
            ? GalvimexAccount.FormatMoney(amount, en)
            : amount.ToString(decimal.Truncate(amount) == amount ? "0" : "0.##",
                  en ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))
              + "\u00A0" + c;
    }

    /// <summary>
    /// Joins whichever of date, provider and status word are present with " · "; it returns an
    /// empty string when none are present.
    /// </summary>
    public static string PaymentCaption(GalvimexPaymentItem p, DateTimeOffset now, bool en)
    {
        var parts = new List<string>();
        if (p.Date is { } d)
        {
            parts.Add(GalvimexAccount.FormatDate(d, now, en));
        }
        if (p.Provider.IsNotEmpty())
        {
            parts.Add(p.Provider);
        }
        var status = PaymentStatusWord(p.Status, en);
        if (status != null)
        {
            parts.Add(status);
        }
        return string.Join(" · ", parts);
    }

    public static string ReferralRule(decimal percent, int days, bool en)
    {
        // The percent always uses invariant formatting, so 7.5 prints as "7.5" in both languages
        // and 10.00 prints as "10".
        var p = percent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        return en
            ? $"{p}% or {days} {(days == 1 ? "day" : "days")} from every payment and top-up of your friend"
            : $"{p}% или {days} {GalvimexAccount.RuPlural(days, "день", "дня", "дней")} с каждой оплаты и пополнения друга";
    }

    private static string SubUrl(SubItem sub) =>
        Utils.GetPunycode(sub.Url.TrimEx());

    private static async Task<GalvimexAcctResult> CallAsync(
        SubItem sub, HttpMethod method, string[] segments,
        object? body, int? socksPort, CancellationToken ct)
    {
        // The URL is trimmed and converted to punycode before the endpoint is derived.
        var file = Endpoint(SubUrl(sub), segments);
        if (file == null)
        {
            return new GalvimexAcctResult(GalvimexAcctKind.Error, null, null);
        }

        var http = await GalvimexHttp.SendAsync(
            method,
            file,
            body == null ? null : System.Text.Json.JsonSerializer.Serialize(body),
            socksPort,
            RequestTimeout,
            ct,
            null,
            null,
            true);

        // Only the first segment is logged, followed by "/…" when there are more, so device ids
        // never reach the log.
        Logging.SaveLog(
            $"{_tag}: {method.Method} {segments[0]}{(segments.Length > 1 ? "/…" : string.Empty)} " +
            $"-> {http.Status?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "no answer"}");

        return Interpret(http.Status, http.Body);
    }

    public static Task<GalvimexAcctResult> GetDevicesAsync(
        SubItem sub, int? port, CancellationToken ct) =>
        CallAsync(sub, HttpMethod.Get, ["devices"], null, port, ct);

    /// <summary>
    /// Ids are formatted with the invariant culture, so the path segment is always plain digits.
    /// </summary>
    public static Task<GalvimexAcctResult> RenameAsync(
        SubItem sub, int id, string name, int? port, CancellationToken ct) =>
        CallAsync(sub, HttpMethod.Patch, ["devices", id.ToString(System.Globalization.CultureInfo.InvariantCulture)],
            new { name }, port, ct);

    public static Task<GalvimexAcctResult> RemoveAsync(SubItem sub, int id, int? port,
        CancellationToken ct) =>
        CallAsync(sub, HttpMethod.Delete, ["devices", id.ToString(System.Globalization.CultureInfo.InvariantCulture)],
            null, port, ct);

    public static Task<GalvimexAcctResult> SetManageAsync(
        SubItem sub, int id, bool on, int? port, CancellationToken ct) =>
        CallAsync(sub, HttpMethod.Post, ["devices", id.ToString(System.Globalization.CultureInfo.InvariantCulture), "manage"],
            new { can_manage = on }, port, ct);

    public static Task<GalvimexAcctResult> InviteAsync(
        SubItem sub, bool confirmPay, int? port, CancellationToken ct) =>
        CallAsync(sub, HttpMethod.Post, ["devices", "invite"],
            new { confirm_pay = confirmPay }, port, ct);

    public static Task<GalvimexAcctResult> GetReferralsAsync(
        SubItem sub, int? port, CancellationToken ct) =>
        CallAsync(sub, HttpMethod.Get, ["referrals"], null, port, ct);

    public static Task<GalvimexAcctResult> SetRewardAsync(
        SubItem sub, string reward, int? port, CancellationToken ct) =>
        CallAsync(sub, HttpMethod.Patch, ["referrals"],
            new { reward }, port, ct);

    public static Task<GalvimexAcctResult> GetPaymentsAsync(
        SubItem sub, int? port, CancellationToken ct) =>
        CallAsync(sub, HttpMethod.Get, ["payments"], null, port, ct);

    public static Task<GalvimexAcctResult> RotateLinkAsync(
        SubItem sub, int? port, CancellationToken ct) =>
        CallAsync(sub, HttpMethod.Post, ["rotate-link"],
            null, port, ct);

    /// <summary>
    /// Clone is needed because the JsonDocument is disposed when the using block ends. A valid JSON
    /// array or scalar root still returns false.
    /// </summary>
    private static bool TryRoot(string? json, out JsonElement root)
    {
        root = default;
        if (json.IsNullOrEmpty())
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json!);
            root = doc.RootElement.Clone();
            return root.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Strings come back trimmed and numbers as their raw text (42 gives "42"); booleans, null,
    /// arrays and objects give null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty(name, out var v))
        {
            return null;
        }

        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString()?.Trim(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// Only a JSON true counts: the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Numeric strings are parsed with the invariant culture, so "1,5" fails and gives 0. Missing
    /// or non-numeric values also give 0.
    /// </summary>
    private static decimal Dec(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v))
        {
            return 0m;
        }

        return v.ValueKind switch
        {
            JsonValueKind.String =>
                decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out var d) ? d : 0m,
            JsonValueKind.Number => v.TryGetDecimal(out var d) ? d : 0m,
            _ => 0m,
        };
    }

    /// <summary>
    /// Rounds with the default to-even rule (2.5 gives 2) and clamps negatives to 0, so -3 gives 0.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        (int)Math.Clamp(Math.Round(Dec(e, name)), 0, int.MaxValue);

    private static bool TryInt(JsonElement e, string name, out int n)
    {
        n = 0;
        return e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out n);
    }

    private static bool IsHttps(string? url) =>
        url.IsNotEmpty() && Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Every account call gets this 15-second limit, which CallAsync passes to SendAsync.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
}
