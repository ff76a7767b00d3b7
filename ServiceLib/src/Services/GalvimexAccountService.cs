/*
 * The account card's data: fetches the panel's account info for the current subscription
 * ("<subscription url>/info"), keeps the last answer on disk with the time it was fetched, and
 * works out the card state (active, expiring, expired, inactive) from it. Also the date, money,
 * size and time-left texts shared by the Galvimex screens. All enforcement stays on the server:
 * the state here only chooses what is shown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServiceLib.Services;

/// <summary>The account info as the panel sends it, kept verbatim in the cache.</summary>
public sealed record GalvimexAccountInfo(
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("expire_at"), JsonConverter(typeof(GalvimexFlexibleTimeConverter))] long? ExpireAt,
    [property: JsonPropertyName("traffic_used")] long? TrafficUsed,
    [property: JsonPropertyName("traffic_total")] long? TrafficTotal,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("devices_used")] int? DevicesUsed,
    [property: JsonPropertyName("devices_allowed")] int? DevicesAllowed,
    [property: JsonPropertyName("renew_url")] string? RenewUrl,
    [property: JsonPropertyName("balance_rub")] decimal? Balance,
    [property: JsonPropertyName("topup_url")] string? TopupUrl,
    [property: JsonPropertyName("telegram")] string? Telegram,
    [property: JsonPropertyName("devices")] List<GalvimexAccountInfoDevice>? Devices);

public sealed record GalvimexAccountInfoDevice(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("platform")] string? Platform,
    [property: JsonPropertyName("this")] bool This);

/// <summary>The last account info fetched for one subscription.</summary>
public sealed record GalvimexAccountCache(string? SubId, long? LastFetchedAt, GalvimexAccountInfo? Info);

/// <summary>
/// Reached is false when the URL could not be built or no HTTP answer came back. Updated is true
/// only when a parsed body was saved. Reached without Updated means the server answered with a
/// failure status, an empty body or JSON that did not parse.
/// </summary>
public readonly record struct GalvimexAccountRefresh(bool Reached, bool Updated);

public static class GalvimexAccount
{
    /// <summary>
    /// Serializes every read, write and delete of the cache file across threads.
    /// </summary>
    private static readonly object _lock = new();
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Raised after the cache changed (fetched or cleared).</summary>
    public static event Action? Changed;

    /// <summary>
    /// Used for both the network answer and the cache file, so numbers sent as strings still parse
    /// and property names match regardless of case.
    /// </summary>
    public static readonly JsonSerializerOptions InfoJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private static string CachePath => Utils.GetConfigPath("galvimex-account.json");

    /// <summary>Renew, top-up, bot and join links must be plain https links.</summary>
    public static bool IsSafeRenewUrl(string? url) => url is not null && GalvimexHttp.IsSafeBrowserUrl(url);

    /// <summary>The subscription the screen works with: the one of the selected server, else the first enabled one.</summary>
    public static async Task<SubItem?> CurrentSubscriptionAsync(Config config)
    {
        // A null list from SubItems is treated as empty.
        var subs = await AppManager.Instance.SubItems() ?? [];
        if (subs.Count == 0)
        {
            return null;
        }
        var server = config.IndexId.IsNullOrEmpty() ? null : await AppManager.Instance.GetProfileItem(config.IndexId);
        // Priority is the subscription owning the selected server, then the one whose Id equals
        // SubIndexId, then the enabled subscription with the lowest Sort; if none matches and none
        // is enabled, the result is null.
        return subs.FirstOrDefault(s => server?.Subid == s.Id)
               ?? subs.FirstOrDefault(s => s.Id == config.SubIndexId)
               ?? subs.Where(s => s.Enabled).OrderBy(s => s.Sort).FirstOrDefault();
    }

    public static async Task<GalvimexAccountRefresh> RefreshAsync(SubItem sub, int? port)
    {
        // The URL is trimmed and its host converted to punycode before Endpoint appends "info"; a
        // null from Endpoint ends the refresh as unreached without any request.
        var url = GalvimexPayments.Endpoint(Utils.GetPunycode(sub.Url.TrimEx()), "info");
        if (url == null)
        {
            return new(false, false);
        }
        var http = await GalvimexHttp.GetAsync(url, port, RequestTimeout, CancellationToken.None);
        // Only the status code is logged, never the body.
        Logging.SaveLog($"GalvimexAccount: info -> {http.Status?.ToString(CultureInfo.InvariantCulture) ?? "no answer"}");
        if (http.Status is null)
        {
            return new(false, false);
        }
        GalvimexAccountInfo? info = null;
        // Failure codes and empty bodies skip parsing, and unparseable JSON is treated the same,
        // so in all these cases the earlier cache stays untouched.
        if (http.IsSuccess && http.Body.IsNotEmpty())
        {
            try
            {
                info = JsonSerializer.Deserialize<GalvimexAccountInfo>(http.Body!, InfoJsonOptions);
            }
            catch (JsonException)
            {
                info = null;
            }
        }
        if (info == null)
        {
            return new(true, false);
        }
        // The new cache replaces any earlier one, even one written for a different subscription,
        // and records the fetch time in Unix seconds.
        Save(new GalvimexAccountCache(sub.Id, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), info));
        return new(true, true);
    }

    public static GalvimexAccountCache? LoadCache()
    {
        lock (_lock)
        {
            try
            {
                // A missing file, a corrupt file and a read failure all give null instead of
                // throwing.
                return File.Exists(CachePath)
                    ? JsonSerializer.Deserialize<GalvimexAccountCache>(File.ReadAllText(CachePath), InfoJsonOptions)
                    : null;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                return null;
            }
        }
    }

    private static void Save(GalvimexAccountCache cache)
    {
        lock (_lock)
        {
            File.WriteAllText(CachePath, JsonSerializer.Serialize(cache, InfoJsonOptions));
        }
        // Changed is raised only after the write finished and the lock was released, so handlers
        // that call LoadCache see the new contents.
        Changed?.Invoke();
    }

    public static Task ClearCacheAsync()
    {
        lock (_lock)
        {
            if (File.Exists(CachePath))
            {
                File.Delete(CachePath);
            }
        }
        // Changed is raised even when there was no file to delete.
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>The card state at <paramref name="now"/>; no cache gives Unknown.</summary>
    public static GalvimexAccountStatus Compute(GalvimexAccountCache? cache, DateTimeOffset now)
    {
        var i = cache?.Info;
        if (i == null)
        {
            return new GalvimexAccountStatus(GalvimexAccountState.Unknown, null, null, null, null, null, null, null, null, []);
        }
        // ExpireAt is read as Unix seconds.
        DateTimeOffset? until = i.ExpireAt is { } e ? DateTimeOffset.FromUnixTimeSeconds(e) : null;
        // Days are rounded up and floored at zero: 1.2 days left gives 2, 0.1 days gives 1, and a
        // past expiry gives 0.
        int? daysLeft = until is { } u ? Math.Max(0, (int)Math.Ceiling((u - now).TotalDays)) : null;
        var status = i.Status?.Trim().ToLowerInvariant();
        // Order matters. An inactive-like status wins even over a past date. An ExpireAt at or
        // before now gives Expired whatever the status says, and status "expired" gives Expired
        // even with a future date. Otherwise daysLeft at or below WarnDays gives Expiring; with no
        // ExpireAt and any other status the state is Active.
        var state = status is "inactive" or "disabled" or "deleted" or "none" ? GalvimexAccountState.Inactive
            : until is { } end && end <= now ? GalvimexAccountState.Expired
            : status is "expired" ? GalvimexAccountState.Expired
            : daysLeft is { } d && d <= GalvimexAccountStatus.WarnDays ? GalvimexAccountState.Expiring
            : GalvimexAccountState.Active;
        // Devices without a name are shown as "—".
        var devices = (i.Devices ?? [])
            .Select(x => new GalvimexDeviceRow(x.Name ?? "—", GalvimexAccountApi.PlatformLabel(x.Platform, false), x.This))
            .ToList();
        // A zero or negative TrafficTotal becomes null, empty Plan and Telegram become null, and
        // renew or top-up links that fail IsSafeRenewUrl are dropped, so the card never offers
        // them.
        return new GalvimexAccountStatus(state, until, daysLeft, i.TrafficUsed, i.TrafficTotal is > 0 ? i.TrafficTotal : null,
            i.Plan.IsNullOrEmpty() ? null : i.Plan, i.DevicesUsed, i.DevicesAllowed,
            IsSafeRenewUrl(i.RenewUrl) ? i.RenewUrl : null, devices)
        {
            Balance = i.Balance,
            TopupUrl = IsSafeRenewUrl(i.TopupUrl) ? i.TopupUrl : null,
            Telegram = i.Telegram.IsNullOrEmpty() ? null : i.Telegram,
        };
    }

    /// <summary>Russian plural: 1 день, 2 дня, 5 дней, 11 дней, 21 день.</summary>
    public static string RuPlural(int n, string one, string few, string many)
    {
        // a is the last two digits and b the last digit. For 21, b is 1 and gives one. For 112, a
        // is 12, which falls in 11–14 and gives many. For 3, b is 3 and gives few.
        var a = Math.Abs(n) % 100;
        var b = a % 10;
        return a is >= 11 and <= 14 ? many : b == 1 ? one : b is >= 2 and <= 4 ? few : many;
    }

    /// <summary>
    /// Genitive month names, as they follow a day number, indexed by Month minus one.
    /// </summary>
    private static readonly string[] RuMonths = ["января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря"];

    /// <summary>"5 марта" / "Mar 5", with the year when it differs from now's.</summary>
    public static string FormatDate(DateTimeOffset at, DateTimeOffset now, bool en)
    {
        var sameYear = at.Year == now.Year;
        // English uses the invariant culture's abbreviated month names, for example "Mar 5"; the
        // year is added only when it differs from now's.
        return en
            ? at.ToString(sameYear ? "MMM d" : "MMM d, yyyy", CultureInfo.InvariantCulture)
            : $"{at.Day} {RuMonths[at.Month - 1]}" + (sameYear ? string.Empty : $" {at.Year}");
    }

    /// <summary>"1 250 ₽" / "1,250 ₽"; a zero fraction is dropped.</summary>
    public static string FormatMoney(decimal amount, bool en)
    {
        // A clone is edited because the invariant culture's own format object is read-only.
        var nf = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        nf.NumberGroupSeparator = en ? "," : "\u00a0";
        nf.NumberDecimalSeparator = en ? "." : ",";
        // 1250 gives "1,250 ₽" in English and "1 250 ₽" with a non-breaking space in Russian; 12.5
        // gives "12.50" or "12,50". The currency sign is also joined by a non-breaking space.
        return amount.ToString(amount == decimal.Truncate(amount) ? "#,0" : "#,0.00", nf) + "\u00a0₽";
    }

    /// <summary>"1.5 GB" / "1,5 ГБ".</summary>
    public static string FormatBytes(long bytes, bool en)
    {
        string[] units = en ? ["B", "KB", "MB", "GB", "TB"] : ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        // Negative sizes are shown as 0.
        double v = Math.Max(0, bytes);
        var i = 0;
        // Divides by 1024 while a larger unit exists, stopping at TB: 1,610,612,736 bytes goes to
        // 1572864 KB, then 1536 MB, then 1.5 GB.
        while (v >= 1024 && i < units.Length - 1)
        {
            v /= 1024;
            i++;
        }
        // Plain bytes and values of 100 or more show no fraction, and others keep one digit: 1.5
        // GB stays "1.5", while 150.7 MB becomes "151".
        var text = v.ToString(v >= 100 || i == 0 ? "0" : "0.#", CultureInfo.InvariantCulture);
        return (en ? text : text.Replace('.', ',')) + " " + units[i];
    }

    /// <summary>Time left until <paramref name="until"/>; null once it has passed.</summary>
    public static GalvimexLeft? Left(DateTimeOffset until, DateTimeOffset now)
    {
        var span = until - now;
        // Days are whole days, truncated, and Hours is the leftover hour part: 2 days, 5 hours and
        // 40 minutes gives 2 and 5.
        return span <= TimeSpan.Zero ? null : new GalvimexLeft((int)span.TotalDays, span.Hours);
    }

    /// <summary>"3 дня" / "3 days", or hours under a day.</summary>
    public static string LeftUnit(GalvimexLeft l, bool en)
    {
        // Days are shown once at least one whole day remains, hours only below a day, and a fixed
        // phrase below an hour.
        if (l.Days > 0)
        {
            return en ? $"{l.Days} day{(l.Days == 1 ? "" : "s")}" : $"{l.Days} {RuPlural(l.Days, "день", "дня", "дней")}";
        }
        if (l.Hours > 0)
        {
            return en ? $"{l.Hours} hour{(l.Hours == 1 ? "" : "s")}" : $"{l.Hours} {RuPlural(l.Hours, "час", "часа", "часов")}";
        }
        return en ? "less than an hour" : "меньше часа";
    }

    /// <summary>"осталось 3 дня" / "3 days left".</summary>
    public static string LeftPhrase(GalvimexLeft l, bool en) =>
        en ? LeftUnit(l, true) + " left" : "осталось " + LeftUnit(l, false);
}
