/*
 * Runs the client half of a password-free sign-in: StartAsync sends device facts and the SHA-256
 * challenge of a fresh random verifier, then turns the reply into a GalvimexLoginSession only
 * after the code, bot link and recovery flag pass checks. WaitForConfirmationAsync then calls
 * PollAsync on a timer until a final outcome arrives or the session deadline passes. InterpretPoll
 * maps each HTTP status and body to a GalvimexPollOutcome, and only an "ok" reply with an
 * acceptable link yields a subscription URL. The raw verifier travels only in the session's own
 * poll and acknowledgement requests.
 */
namespace ServiceLib.Services;

/// <summary>
/// Outcome of one status poll. Every attempt ends in an explicit terminal state, so a session can
/// never spin forever on a malformed or unexpected reply.
/// </summary>
public sealed record GalvimexPollOutcome(
    GalvimexPollKind Kind,
    string? SubscriptionUrl = null,
    TimeSpan? RetryAfter = null,
    bool TrialAttached = false,
    string? TrialNote = null,
    GalvimexTrialHandover? TrialHandover = null)
{
    /// <summary>Terminal states stop the poll; everything else keeps waiting until the deadline.</summary>
    public bool IsFinal => Kind is not (GalvimexPollKind.Pending or GalvimexPollKind.Retry);
}

/// <summary>
/// State of one pending app sign-in.
/// <para>
/// Carries secrets (<see cref="Code"/>, <see cref="BotUrl"/>, <see cref="PollVerifier"/>): callers must
/// log through <see cref="ToString"/>, which redacts them.
/// </para>
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Security", "CA1056:URI-like properties should not be strings",
    Justification = "BotUrl is an opaque server-describable string compared verbatim during renewal; no local URI behavior is needed.")]
public sealed record GalvimexLoginSession(
    string Code,
    string BotUrl,
    DateTimeOffset Deadline,
    TimeSpan PollInterval)
{
    /// <summary>Raw poll verifier sent with this session's own requests; never serialised.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? PollVerifier { get; init; }

    /// <summary>
    /// Copied from the start reply by ToProtectedSession; AcknowledgeAsync sends nothing unless
    /// this is true.
    /// </summary>
    public bool TrialHandover { get; init; }

    /// <summary>
    /// Replaces the compiler-generated record ToString, which would print every positional
    /// property, Code and BotUrl included.
    /// </summary>
    public override string ToString() => "GalvimexLoginSession { secrets redacted }";

    /// <summary>Whole seconds remaining (rounded up), never negative: drives the on-screen timer.</summary>
    public int SecondsLeft(DateTimeOffset now)
        => Math.Max(0, checked((int)Math.Ceiling((Deadline - now).TotalSeconds)));

    /// <summary>
    /// A session is already expired at the exact deadline instant, matching the `remaining &lt;=
    /// TimeSpan.Zero` check in WaitForConfirmationAsync.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now >= Deadline;
}

/// <summary>
/// Outcome of the call that starts a session.
/// </summary>
public sealed record GalvimexLoginStart(GalvimexLoginStartKind Kind, GalvimexLoginSession? Session = null);

/// <summary>
/// Client side of the no-password <b>app sign-in</b>.
/// </summary>
/// <remarks>
/// The flow:
/// <list type="number">
///   <item>The app sends a couple of device facts and asks the server for a one-time code.
///   Only the hash of a locally made poll verifier goes out with it.</item>
///   <item>The user confirms in the bot.</item>
///   <item>The app polls; on confirmation it receives its subscription link.</item>
/// </list>
/// <para>This class owns the protocol logic (building requests, interpreting replies) so it can be
/// verified without a device, a GUI or the network. <see cref="GalvimexHttp"/> owns the transport.</para>
/// </remarks>
public static partial class GalvimexLogin
{
    /// <summary>
    /// Prefix for every log line written by this class.
    /// </summary>
    private const string _tag = "GalvimexLogin";

    public const string DefaultApiBase = "https://api.service.example";

    /// <summary>
    /// Read on every access, so a non-empty test-hook value redirects all later requests; an empty
    /// or null hook falls back to DefaultApiBase.
    /// </summary>
    public static string ApiBase =>
        string.IsNullOrEmpty(GalvimexTestHooks.ApiBase) ? DefaultApiBase : GalvimexTestHooks.ApiBase;

    /// <summary>
    /// Fallbacks that ToSession uses when the server omits the lifetime or poll interval, or sends
    /// one out of range.
    /// </summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(3);

    /// <summary>Growing pauses between retries when the subscription reply comes back empty.</summary>
    public static readonly TimeSpan[] EmptySubscriptionRetries =
    [
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60)
    ];

    /// <summary>
    /// Applied to each single start, poll and acknowledgement request, not to the whole sign-in.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);

    /// <summary>A login code is a short, opaque, URL-safe token.</summary>
    private static readonly System.Text.RegularExpressions.Regex CodePattern = new(
        "^[A-Za-z0-9_-]{4,128}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>OS keyword sent with every start.</summary>
    public static string PlatformName()
    {
        // Checked in this order and the first match wins; any other OS reports "other".
        if (OperatingSystem.IsMacOS()) { return "macos"; }
        if (OperatingSystem.IsWindows()) { return "windows"; }
        if (OperatingSystem.IsLinux()) { return "linux"; }
        return "other";
    }

    /// <summary>Device label (host name), capped at 64 characters.</summary>
    public static string DeviceName(string machineName)
    {
        // A null or all-whitespace name becomes "Computer"; a 100-character name is cut to its
        // first 64 characters.
        var trimmed = (machineName ?? string.Empty).Trim();
        if (trimmed.Length == 0) { return "Computer"; }
        return trimmed.Length <= 64 ? trimmed : trimmed[..64];
    }

    /// <summary>Decodes the start response. Null on an unusable body so the caller shows one generic error.</summary>
    public static GalvimexLoginSession? ToSession(GalvimexLoginStartResponse? r, DateTimeOffset now)
    {
        // Any one failed check rejects the whole reply: a two-character code, a code containing
        // '/', or a bot link that IsSafeRenewUrl refuses all return null.
        if (r?.Code is null || !CodePattern.IsMatch(r.Code) || !IsSafeBotUrl(r.BotUrl))
        {
            return null;
        }
        // Only 1 to 3600 seconds is accepted as given: ExpiresIn 600 gives a ten-minute deadline,
        // while 0, a negative value, 7200 or a missing value all give the five-minute default.
        var lifetime = r.ExpiresIn is > 0 and <= 3600
            ? TimeSpan.FromSeconds(r.ExpiresIn.Value)
            : DefaultLifetime;
        // Positive values are clamped into 1..15 seconds, so 30 becomes 15 and 2 stays 2; zero,
        // negative or missing gives the three-second default.
        var interval = r.PollInterval is > 0
            ? TimeSpan.FromSeconds(Math.Clamp(r.PollInterval.Value, 1, 15))
            : DefaultPollInterval;
        return new GalvimexLoginSession(r.Code, r.BotUrl, now + lifetime, interval);
    }

    /// <summary>
    /// Builds the anonymous poll verifier before the start request. Only its SHA-256 goes with the start;
    /// the raw value goes only with the session's own requests.
    /// </summary>
    public static (string Verifier, string Challenge) NewPollProof()
    {
        // 32 random bytes give a 64-character lowercase hex verifier, which sits inside the
        // 43..128 length that ToProtectedSession requires.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var verifier = Convert.ToHexString(bytes).ToLowerInvariant();
        // The hash covers the UTF-8 bytes of the hex text, not the raw random bytes, so the server
        // must hash the verifier string exactly as received.
        var digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(verifier));
        return (verifier, Convert.ToHexString(digest).ToLowerInvariant());
    }

    /// <summary>Accept a challenge-protected session only when the server confirms poll recovery and the verifier is well-formed.</summary>
    public static GalvimexLoginSession? ToProtectedSession(GalvimexLoginStartResponse? response, DateTimeOffset now, string verifier)
    {
        // PollRecovery must be exactly true, so false or a missing value rejects the reply. The
        // verifier is checked before any of the reply's own fields are looked at.
        if (response?.PollRecovery != true || !System.Text.RegularExpressions.Regex.IsMatch(
            verifier, "^[A-Za-z0-9._~-]{43,128}$"))
        {
            return null;
        }
        // The `with` copy keeps Code, BotUrl, Deadline and PollInterval from ToSession and adds
        // only the verifier and the handover flag.
        var session = ToSession(response, now);
        return session is null
            ? null
            : session with { PollVerifier = verifier, TrialHandover = response.TrialHandover };
    }

    /// <summary>
    /// The confirmation link must pass the same check as the renewal link, so a spoofed response cannot
    /// redirect the user to an arbitrary URL.
    /// </summary>
    public static bool IsSafeBotUrl(string? url) => GalvimexAccount.IsSafeRenewUrl(url);

    /// <summary>
    /// Only an absolute HTTPS link without user info is handed on to the profile import.
    /// Plain HTTP is accepted for a loopback host on a test instance only.
    /// </summary>
    public static bool IsAcceptableSubscriptionUrl(string? url)
    {
        // Null or longer than 2048 characters is rejected before any parsing.
        if (url is null || url.Length > 2048)
        {
            return false;
        }
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }
        // Plain HTTP passes only when all three hold: http scheme, a test instance and a loopback
        // host. Every other non-HTTPS scheme fails.
        var loopback = uri.Scheme == Uri.UriSchemeHttp && GalvimexTestHooks.IsTestInstance && uri.IsLoopback;
        return (uri.Scheme == Uri.UriSchemeHttps || loopback) && uri.UserInfo.Length == 0 && uri.Host.Length > 0;
    }

    /// <summary>Known trial-note keywords pass through; anything else becomes "error", so wire text
    /// is never shown.</summary>
    public static string? NormalizeTrialNote(string? note)
    {
        // " Cooldown " becomes "cooldown" and passes through, "other" becomes "error", and a null
        // or blank note returns null so no note is shown.
        var raw = (note ?? string.Empty).Trim().ToLowerInvariant();
        if (raw.Length == 0)
        {
            return null;
        }
        return raw is "code_unavailable" or "cooldown" ? raw : "error";
    }

    /// <summary>
    /// Interprets one poll reply. Status codes:
    /// <c>200</c> = carries the result; <c>202</c> = still waiting;
    /// <c>408/425/429/5xx</c> and transport errors = transient, retried until the deadline;
    /// <c>404</c> = expired (definitive); <c>410</c> = declined / used (definitive).
    /// </summary>
    public static GalvimexPollOutcome InterpretPoll(
        int? status, string? body, TimeSpan? retryAfter = null)
    {
        // 429 is handled before the switch because it is the only transient status that keeps the
        // server's Retry-After. The other retry cases below drop it.
        if (status == 429)
        {
            return new GalvimexPollOutcome(GalvimexPollKind.Retry, RetryAfter: retryAfter);
        }
        switch (status)
        {
            case 200:
                // A 200 whose body is blank or not valid JSON gives a null status and ends as
                // Failed, not Retry.
                var r = Parse(body);
                var outcome = r?.Status?.Trim().ToLowerInvariant();
                if (outcome == "pending")
                {
                    return new GalvimexPollOutcome(GalvimexPollKind.Pending);
                }
                // The null-forgiving `r!` holds because a non-null outcome string can only come
                // from a non-null reply. An "ok" carrying a missing or unacceptable link is
                // Failed.
                if (outcome == "ok" && IsAcceptableSubscriptionUrl(r!.SubscriptionUrl))
                {
                    return new GalvimexPollOutcome(
                        GalvimexPollKind.Ok,
                        SubscriptionUrl: r.SubscriptionUrl!.Trim(),
                        TrialAttached: r.TrialAttached == true,
                        TrialNote: NormalizeTrialNote(r.TrialNote),
                        TrialHandover: r.TrialHandover);
                }
                return new GalvimexPollOutcome(GalvimexPollKind.Failed);

            case 202:
                return new GalvimexPollOutcome(GalvimexPollKind.Pending);

            // Unknown link: never issued, already finished, or past its window.
            case 404:
                return new GalvimexPollOutcome(GalvimexPollKind.Expired);

            // Terminal: declined, or the link was somehow used already.
            case 410:
                // A 410 whose body is missing, unreadable or carries an unknown status is treated
                // as Expired.
                return Parse(body)?.Status?.Trim().ToLowerInvariant() switch
                {
                    "declined" => new GalvimexPollOutcome(GalvimexPollKind.Declined),
                    "used" => new GalvimexPollOutcome(GalvimexPollKind.Used),
                    _ => new GalvimexPollOutcome(GalvimexPollKind.Expired),
                };

            case 408:
            case 425:
            // A null status stands for a request that got no HTTP reply at all, which counts as
            // transient like a timeout.
            case null:
            case >= 500:
                return new GalvimexPollOutcome(GalvimexPollKind.Retry);

            // Any other status, for example 400, 401 or 403, ends the wait at once as Failed.
            default:
                return new GalvimexPollOutcome(GalvimexPollKind.Failed);
        }
    }

    /// <summary>
    /// Only the listed exception types become null; any other exception from deserialisation
    /// propagates to the caller.
    /// </summary>
    private static GalvimexLoginPollResponse? Parse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<GalvimexLoginPollResponse>(body, GalvimexAccount.InfoJsonOptions);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
                                      or NotSupportedException
                                      or ArgumentException
                                      or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Format a remaining-seconds value for the on-screen timer, e.g. 4:56.</summary>
    public static string FormatCountdown(int seconds)
    {
        // Negative input prints as 0:00; 296 gives "4:56" and 61 gives "1:01" because seconds are
        // padded to two digits.
        seconds = Math.Max(0, seconds);
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>
    /// Wait until the sign-in is confirmed, declined, expired or its deadline passes.
    /// The deadline is checked before every request, so the GUI poll cannot outlive it. Pure and
    /// injectable (a <c>poll</c> step, a <c>delay</c> and a clock) so the deadline logic is unit-checked.
    /// </summary>
    public static async Task<GalvimexPollOutcome> WaitForConfirmationAsync(
        GalvimexLoginSession session,
        Func<CancellationToken, Task<GalvimexPollOutcome>> poll,
        Func<TimeSpan, CancellationToken, Task> delay,
        Func<DateTimeOffset> now,
        CancellationToken ct)
    {
        // Holds the pause the last Retry reply asked for; null means use the session's own
        // interval.
        TimeSpan? serverInterval = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var remaining = session.Deadline - now();
            if (remaining <= TimeSpan.Zero)
            {
                return new GalvimexPollOutcome(GalvimexPollKind.Expired);
            }

            // The server's pause only ever lengthens the wait: with a 3-second session interval,
            // Retry-After 20 s waits 20 s, while Retry-After 1 s still waits 3 s.
            var interval = serverInterval is { } dynamic && dynamic > session.PollInterval
                ? dynamic
                : session.PollInterval;
            // The wait comes before each poll, so the first request goes out one interval after
            // start. With 2 s left and a 3 s interval it waits 2 s, polls once more, and the next
            // pass returns Expired.
            await delay(remaining < interval ? remaining : interval, ct);

            var outcome = await poll(ct);
            if (outcome.IsFinal)
            {
                return outcome;
            }
            // Capped at 60 seconds, so Retry-After 120 waits 60. A Pending or a Retry without
            // Retry-After clears it, and the next wait falls back to the session interval.
            serverInterval = outcome.RetryAfter is { } requested
                ? TimeSpan.FromSeconds(Math.Min(requested.TotalSeconds, 60))
                : null;
        }
    }

    /// <summary>Ask the server for a login code. <paramref name="trialCode"/> is an optional first-run trial code.</summary>
    public static async Task<GalvimexLoginStart> StartAsync(CancellationToken ct, string? trialCode = null,
        bool trialHandover = false)
    {
        // Only the platform keyword and the capped host name are sent as device facts.
        var device = new GalvimexLoginDevice { Platform = PlatformName(), Name = DeviceName(Environment.MachineName) };
        // A new verifier is made for every start. Only the challenge leaves with this request, and
        // the verifier is kept in the session created below.
        var (verifier, challenge) = NewPollProof();
        var payload = new GalvimexLoginStartRequest(device.Name, device.Platform, trialCode, challenge, trialHandover ? true : null);
        var body = System.Text.Json.JsonSerializer.Serialize(payload, GalvimexAccount.InfoJsonOptions);
        var result = await GalvimexHttp.SendAsync(
            HttpMethod.Post, ApiBase + "/app/login/start", body, null, RequestTimeout, ct);
        if (result.Status != 200)
        {
            Logging.SaveLog($"{_tag}: start failed ({result.Status ?? 0})");
            // A transport failure reported as GalvimexHttp.NoHttpStatus is classed as Network; any
            // other non-200 status is ServiceError.
            return new GalvimexLoginStart(result.Status == GalvimexHttp.NoHttpStatus
                ? GalvimexLoginStartKind.Offline
                : GalvimexLoginStartKind.Unavailable);
        }
        try
        {
            // A null body or malformed JSON throws here and is turned into InvalidResponse by the
            // catch below, as is a reply that ToProtectedSession rejects.
            var response = System.Text.Json.JsonSerializer.Deserialize<GalvimexLoginStartResponse>(
                result.Body!, GalvimexAccount.InfoJsonOptions);
            // The deadline is counted from the local UTC clock at the moment the reply is read,
            // not from any server time.
            var session = ToProtectedSession(response, DateTimeOffset.UtcNow, verifier);
            return session is null
                ? new GalvimexLoginStart(GalvimexLoginStartKind.Unavailable)
                : new GalvimexLoginStart(GalvimexLoginStartKind.Ok, session);
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"{_tag}: could not read the start reply", ex);
            return new GalvimexLoginStart(GalvimexLoginStartKind.Unavailable);
        }
    }

    /// <summary>One status poll.</summary>
    public static async Task<GalvimexPollOutcome> PollAsync(GalvimexLoginSession s, CancellationToken ct)
    {
        // The code is escaped as one path segment even though ToSession has already limited it to
        // URL-safe characters.
        var url = ApiBase + "/app/login/poll/" + Uri.EscapeDataString(s.Code);
        var result = await GalvimexHttp.SendAsync(HttpMethod.Get, url, null, null, RequestTimeout, ct,
            loginVerifier: s.PollVerifier);
        var outcome = InterpretPoll(result.Status, result.Body, result.RetryAfter);
        // Pending replies are not logged, so a long wait adds no log lines; every other kind is
        // logged once, by name only.
        if (outcome.Kind != GalvimexPollKind.Pending)
        {
            Logging.SaveLog($"{_tag}: poll -> {outcome.Kind}");
        }
        return outcome;
    }

    public static async Task<GalvimexHandoverAck> AcknowledgeAsync(GalvimexLoginSession session, CancellationToken ct)
    {
        // Without the handover flag or a verifier it returns Retry at once and sends no request.
        if (!session.TrialHandover || string.IsNullOrEmpty(session.PollVerifier))
        {
            return GalvimexHandoverAck.Retry;
        }
        var url = ApiBase + "/app/login/ack/" + Uri.EscapeDataString(session.Code);
        // The acknowledgement proves ownership with the same raw verifier as the polls and sends
        // an empty JSON object as its body.
        var result = await GalvimexHttp.SendAsync(HttpMethod.Post, url, "{}", null, RequestTimeout, ct,
            loginVerifier: session.PollVerifier);
        return InterpretAcknowledgement(result.Status, result.Body);
    }
}
