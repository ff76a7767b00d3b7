/*
 * Turns a subscription URL into payment endpoints, fetches and tolerantly parses the plan
 * catalogue, starts a payment and reads its status, all through GalvimexHttp with a per-request
 * time budget. Parsing and interpretation are static pure functions that take an HTTP status and a
 * body, so the async transports only build the URL, send, log the status code and hand off. A
 * checkout runs GetPlansAsync, then StartAsync with a chosen plan id and method id, then WaitAsync
 * polling a status fetch such as GetStatusAsync until a terminal status, a timeout or a
 * cancellation. Failures come back as result kinds or null, not as exceptions.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServiceLib.Services;

/// <summary>
/// Self-service payments against the Galvimex panel. URL building, tolerant parsing
/// and status interpretation are pure so they can be covered by unit tests, while
/// <see cref="StartAsync"/> and <see cref="GetPlansAsync"/> are the host-side
/// transports on top of <see cref="GalvimexHttp"/>.
/// </summary>
public static class GalvimexPayments
{
    /// <summary>How often an open checkout asks whether the payment went through.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    /// <summary>How long an open checkout keeps asking before it gets out of the way.</summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Prefix for every log line written here; only the status code or "no answer" is logged, never
    /// the URL or the body.
    /// </summary>
    private const string _tag = "GalvimexPayments";

    /// <summary>The time budget for a single panel request.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Absolute endpoint of one apiv1 payment operation below the subscription
    /// URL (<c>.../plans</c>, <c>.../pay</c>, <c>.../pay/{id}</c>), keeping any
    /// query the URL already carries. Null when the URL is not a
    /// usable http(s) one.
    /// </summary>
    public static string Endpoint(string subscriptionUrl, params string[] segments)
    {
        // Empty input, a relative or unparsable URL, or any scheme other than http and https all
        // yield null; since && binds tighter than ||, the two scheme tests form one clause.
        if (subscriptionUrl.IsNullOrEmpty() ||
            !Uri.TryCreate(subscriptionUrl.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return null;
        }

        // The fragment is dropped because it would otherwise trail the new path; the query stays
        // on the builder and so survives.
        var builder = new UriBuilder(uri) { Fragment = string.Empty };
        builder.Path = builder.Path.TrimEnd('/') + "/"
                       + string.Join("/", segments.Select(Uri.EscapeDataString));
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// The node's catalogue. Unknown fields and malformed entries are skipped rather than
    /// rejected, so a grown node keeps paying through an un-updated client; null
    /// on anything that is not a usable plans document.
    /// </summary>
    public static GalvimexPlans ParsePlans(string json)
    {
        // Null or empty text is no catalogue at all.
        if (json.IsNullOrEmpty())
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Tolerance applies to fields, not to shape: a top-level array or scalar is rejected.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var plans = new List<GalvimexPlan>();
            if (root.TryGetProperty("plans", out var plansEl) && plansEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var itemEl in plansEl.EnumerateArray())
                {
                    // Str also accepts numbers, so an id of 7 becomes "7"; a plan lacking an id, a
                    // title or a non-negative whole price is skipped, not fatal.
                    var id = Str(itemEl, "id");
                    var title = Str(itemEl, "title");
                    if (id.IsNullOrEmpty() || title.IsNullOrEmpty()
                        || !itemEl.TryGetProperty("price_rub", out var priceEl)
                        || !TryInt(priceEl, out var rub) || rub < 0)
                    {
                        continue;
                    }

                    // Days is optional: a missing, non-numeric or non-positive value becomes 0, so
                    // a plan without a term is still listed.
                    var days = itemEl.TryGetProperty("days", out var daysEl) && TryInt(daysEl, out var nDays) && nDays > 0
                        ? nDays
                        : 0;
                    plans.Add(new GalvimexPlan(id, title, rub, days));
                }
            }

            var methods = new List<GalvimexPayMethod>();
            if (root.TryGetProperty("methods", out var methodsEl) && methodsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var itemEl in methodsEl.EnumerateArray())
                {
                    var id = Str(itemEl, "id");
                    var title = Str(itemEl, "title");
                    // A method needs only an id and a title; any other fields are ignored.
                    if (id.IsNotEmpty() && title.IsNotEmpty())
                    {
                        methods.Add(new GalvimexPayMethod(id, title));
                    }
                }
            }

            // A catalogue is usable only with at least one plan and one method, since StartAsync
            // needs both ids; otherwise the result is null, which GetPlansAsync reports as
            // Unavailable.
            if (plans.Count == 0 || methods.Count == 0)
            {
                return null;
            }

            // An offer link that is not absolute https becomes null rather than failing the whole
            // catalogue.
            var offer = Str(root, "offer_url");
            return new GalvimexPlans(plans, methods, IsHttps(offer) ? offer : null);
        }
        catch (JsonException)
        {
            // Malformed JSON ends as null, like any other unusable document.
            return null;
        }
    }

    /// <summary>
    /// What a <c>POST /pay</c> answer means. 404, 405 and 501 mean unavailable; any
    /// other non-2xx status and any body that lacks the two fields the client needs is a
    /// plain error, and an unanswered request (status null) is an offline one.
    /// </summary>
    public static GalvimexPayStartResult InterpretStart(int? status, string body)
    {
        // The checks run in order: no status first, then the unavailable codes, then the general
        // non-2xx test, which would otherwise swallow those codes as Error.
        if (status == null)
        {
            return new GalvimexPayStartResult(GalvimexPaymentsKind.Offline);
        }
        if (status is 404 or 405 or 501)
        {
            return new GalvimexPayStartResult(GalvimexPaymentsKind.Unavailable);
        }
        if (status < 200 || status >= 300)
        {
            return new GalvimexPayStartResult(GalvimexPaymentsKind.Error);
        }

        try
        {
            // A null body is parsed as empty text, which throws JsonException and so ends as
            // Error.
            using var document = JsonDocument.Parse(body ?? string.Empty);
            var root = document.RootElement;
            var paymentId = Str(root, "payment_id");
            var payUrl = Str(root, "pay_url");
            // Both fields are required: a payment id to poll with and an absolute https pay URL to
            // open. A non-object root makes Str return null and so also falls to Error.
            return paymentId.IsNotEmpty() && IsHttps(payUrl)
                ? new GalvimexPayStartResult(GalvimexPaymentsKind.Ok, paymentId, payUrl)
                : new GalvimexPayStartResult(GalvimexPaymentsKind.Error);
        }
        catch (JsonException)
        {
            return new GalvimexPayStartResult(GalvimexPaymentsKind.Error);
        }
    }

    /// <summary>The operation status of an answer, or null when it carries none.</summary>
    public static GalvimexPayStatus? ParseStatus(int? httpStatus, string body)
    {
        // Unlike InterpretStart, any failed or missing answer is simply no status, which leaves
        // the waiting loop to ask again.
        if (httpStatus == null || httpStatus < 200 || httpStatus >= 300)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body ?? string.Empty);
            // Matching ignores case, so PAID counts; unknown words, numbers and a missing field
            // map to null, never to a terminal status.
            return Str(document.RootElement, "status")?.ToLowerInvariant() switch
            {
                "paid" => GalvimexPayStatus.Paid,
                "failed" => GalvimexPayStatus.Failed,
                "expired" => GalvimexPayStatus.Expired,
                "pending" => GalvimexPayStatus.Pending,
                _ => null
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Polls until the payment reaches a terminal status, the wait budget runs
    /// out, or the caller leaves. Timeout is its own outcome: the
    /// *client's* patience ran out, the payment may still confirm later, and the
    /// caller must be able to tell that apart from a refused one.
    /// </summary>
    public static async Task<GalvimexWaitOutcome> WaitAsync(
        Func<CancellationToken, Task<GalvimexPayStatus?>> fetch,
        TimeSpan interval,
        TimeSpan maxWait,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken ct)
    {
        // Only the sleep intervals are counted, not the time each fetch takes, so the real wait
        // exceeds maxWait by the sum of the request times.
        var waited = TimeSpan.Zero;
        try
        {
            // The bound is inclusive. With 3 s and 15 min, fetches run at waited 0, 3, ... 900,
            // which is 301 fetches; waited then reaches 903 and the loop ends with TimedOut.
            while (waited <= maxWait)
            {
                var status = await fetch(ct);
                // Pending and null both fall through the switch and keep polling; only Paid,
                // Failed and Expired end the wait.
                switch (status)
                {
                    case GalvimexPayStatus.Paid:
                        return GalvimexWaitOutcome.Paid;
                    case GalvimexPayStatus.Failed:
                        return GalvimexWaitOutcome.Failed;
                    case GalvimexPayStatus.Expired:
                        return GalvimexWaitOutcome.Expired;
                }
                // The delay is injected, so a test can pass one that returns at once. It receives
                // ct, so cancellation interrupts the sleep as well as the fetch.
                await delay(interval, ct);
                waited += interval;
            }
            return GalvimexWaitOutcome.TimedOut;
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown by fetch or delay, including TaskCanceledException, becomes the
            // Cancelled outcome; any other exception propagates to the caller.
            return GalvimexWaitOutcome.Cancelled;
        }
    }

    /// <summary>A ruble price in Russian number formatting.</summary>
    public static string FormatPrice(int rub) =>
        rub.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")) + " ₽";

    /// <summary>
    /// Used for pay and offer URLs: only absolute https passes, so an http or relative link is
    /// treated as absent.
    /// </summary>
    private static bool IsHttps(string url) =>
        url.IsNotEmpty() && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    /// <summary>A string field, tolerating numbers and absence; null otherwise.</summary>
    private static string Str(JsonElement e, string name)
    {
        // Strings are trimmed and numbers are returned as their raw JSON text, so 1490 gives
        // "1490". Booleans, nulls, arrays, objects, a missing field or a non-object element all
        // give null.
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString()?.Trim(),
                JsonValueKind.Number => v.GetRawText(),
                _ => null
            }
            : null;
    }

    private static bool TryInt(JsonElement v, out int n)
    {
        n = 0;
        if (v.ValueKind == JsonValueKind.Number)
        {
            // A whole number within int range takes this exact path, negatives included.
            if (v.TryGetInt32(out n))
            {
                return true;
            }
            // Fractional or exponent-form numbers are rounded. 990.5 gives 990 under the default
            // to-even rounding, and 1e3 gives 1000. Negative fractions and values at or above
            // int.MaxValue fail.
            if (v.TryGetDouble(out var d) && d is >= 0 and < int.MaxValue)
            {
                n = (int)Math.Round(d);
                return true;
            }
            return false;
        }
        // Numeric strings such as "1490" are accepted too, parsed with the current culture's
        // integer rules.
        return v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out n);
    }

    /// <summary>
    /// All three transports derive their endpoint from this one value, so the plans, pay and status
    /// routes always share a base.
    /// </summary>
    private static string SubUrl(SubItem sub) => Utils.GetPunycode(sub.Url.TrimEx());

    /// <summary>
    /// The node's catalogue, or why there isn't one. An explicit "this node
    /// cannot take a payment" and a body that is no usable catalogue read as
    /// unavailable; a dead panel and any other failed status stay errors, so the
    /// checkout can offer a retry.
    /// </summary>
    public static async Task<GalvimexPlansResult> GetPlansAsync(
        SubItem sub, int? socksPort, CancellationToken ct)
    {
        // A subscription without a usable http(s) URL cannot host payments, so it reads as
        // Unavailable rather than as an error.
        var url = Endpoint(SubUrl(sub), "plans");
        if (url == null)
        {
            return new GalvimexPlansResult(GalvimexPaymentsKind.Unavailable);
        }

        var resp = await GalvimexHttp.GetAsync(url, socksPort, RequestTimeout, ct);
        Logging.SaveLog(_tag + $": plans -> {resp.Status?.ToString(CultureInfo.InvariantCulture) ?? "no answer"}");
        // This is the same status ladder as InterpretStart, except that a 2xx body which is no
        // usable catalogue becomes Unavailable rather than Error.
        if (resp.Status == null)
        {
            return new GalvimexPlansResult(GalvimexPaymentsKind.Offline);
        }
        if (resp.Status is 404 or 405 or 501)
        {
            return new GalvimexPlansResult(GalvimexPaymentsKind.Unavailable);
        }
        if (!resp.IsSuccess)
        {
            return new GalvimexPlansResult(GalvimexPaymentsKind.Error);
        }

        var plans = ParsePlans(resp.Body);
        return plans == null
            ? new GalvimexPlansResult(GalvimexPaymentsKind.Unavailable)
            : new GalvimexPlansResult(GalvimexPaymentsKind.Ok, plans);
    }

    /// <summary>
    /// Asks the node to open a payment for the plan. The client only names the
    /// plan and the method.
    /// </summary>
    public static async Task<GalvimexPayStartResult> StartAsync(
        SubItem sub, string planId, string method, int? socksPort, CancellationToken ct)
    {
        // As in GetPlansAsync, an unusable subscription URL means Unavailable.
        var url = Endpoint(SubUrl(sub), "pay");
        if (url == null)
        {
            return new GalvimexPayStartResult(GalvimexPaymentsKind.Unavailable);
        }

        // The body carries only the two ids; what the answer means is decided entirely by
        // InterpretStart.
        var resp = await GalvimexHttp.PostJsonAsync(
            url, new GalvimexPayRequest(planId, method), socksPort, RequestTimeout, ct);
        Logging.SaveLog(_tag + $": pay -> {resp.Status?.ToString(CultureInfo.InvariantCulture) ?? "no answer"}");
        return InterpretStart(resp.Status, resp.Body);
    }

    /// <summary>One operation status through the node, or null when it offers no answer.</summary>
    public static async Task<GalvimexPayStatus?> GetStatusAsync(
        SubItem sub, string paymentId, int? socksPort, CancellationToken ct)
    {
        // The payment id becomes its own escaped segment, giving .../pay/{id}. Once the sub, id
        // and port are bound, this method fits WaitAsync's fetch parameter.
        var url = Endpoint(SubUrl(sub), "pay", paymentId);
        if (url == null)
        {
            return null;
        }

        var resp = await GalvimexHttp.GetAsync(url, socksPort, RequestTimeout, ct);
        // Any failure, including no answer, surfaces as null, which WaitAsync treats the same as
        // pending.
        return ParseStatus(resp.Status, resp.Body);
    }
}
