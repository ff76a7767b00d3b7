using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib.Yak;

/// <summary>Client for the EvvoNo payment API, authenticated like Yak Security.</summary>
public static class YakPay
{
    public static string Base { get; internal set; } = "https://api.vpnservice.example/api/v1";
    public const string SubPrefix = "https://sub.vpnservice.example/";
    private static readonly string[] LegacySubPrefixes = ["https://sub.vpnservice-old.example/", "https://s.vpnservice-old.example/"];
    public const string BotUrl = "https://t.me/examplevpnbot";
    public const string SupportUrl = "https://t.me/examplesupport";
    public const string CabinetUrl = "https://app.vpnservice.example/";

    /// <summary>
    /// UseProxy is false, so API calls go out directly and never through a system proxy. The
    /// connect timeout is 15 s and a whole request may take up to 30 s.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(15),
        UseProxy = false
    }) { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// One holder at a time. It serialises token refresh and the sign-in calls, so two concurrent
    /// requests cannot both refresh and overwrite each other's tokens in Save.
    /// </summary>
    private static readonly SemaphoreSlim AuthLock = new(1, 1);

    /// <summary>Either address form of our signed subscription (current or legacy domain).</summary>
    public static bool IsYakSub(string url)
    {
        var u = url?.Trim() ?? "";
        return u.StartsWith(SubPrefix, StringComparison.OrdinalIgnoreCase)
               || LegacySubPrefixes.Any(p => u.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Same subscription under the current yak link domain (the old one is 301-redirected,
    /// which not every client keeps recognising), or null for a foreign/equal one.</summary>
    public static string CurrentSubUrl(string url)
    {
        var u = url?.Trim() ?? "";
        if (u.StartsWith(SubPrefix, StringComparison.OrdinalIgnoreCase)) return u;
        var legacy = LegacySubPrefixes.FirstOrDefault(p => u.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        return legacy == null ? null : SubPrefix + u[legacy.Length..];
    }

    /// <summary>Keep the yak link in the subscriptions list pointing at the current domain; the row
    /// is the client's own memory of where the account lives, so a stale host in it would outlive the redirect.</summary>
    public static async Task MigrateSubscriptionsAsync()
    {
        try
        {
            var subs = await AppManager.Instance.SubItems() ?? [];
            foreach (var sub in subs)
            {
                var fixedUrl = CurrentSubUrl(sub.Url);
                // The row is rewritten only when the current form differs from its trimmed URL, so
                // links that are already current are not saved again.
                if (fixedUrl != null && fixedUrl != sub.Url.TrimEx())
                {
                    sub.Url = fixedUrl;
                    await ConfigHandler.AddSubItem(AppManager.Instance.Config, sub);
                }
            }
        }
        catch (Exception ex) { Logging.SaveLog("YakPay migrate subscriptions", ex); }
    }

    /// <summary>The account's yak subscription link — the one previously added to ralraRia, which identifies the account in every call here.</summary>
    public static async Task<string> SubscriptionUrlAsync()
    {
        // Migrating first lets rows still on a legacy domain match the SubPrefix filter below.
        await MigrateSubscriptionsAsync();
        var subs = await AppManager.Instance.SubItems();
        return subs?.Select(s => s.Url.TrimEx()).FirstOrDefault(u => u.StartsWith(SubPrefix, StringComparison.OrdinalIgnoreCase));
    }

    public static async Task<Caller> CallerAsync() => new(await SubscriptionUrlAsync(), YakIdentity.Hwid);

    public static async Task<DeviceState> DeviceAsync()
    {
        var j = await Get("me");
        var sub = (JsonObject)j["subscription"];
        var trial = (JsonObject)j["trial"];
        return new DeviceState(Str(sub, "url"), Bool(trial, "available"), Int(trial, "days"),
            Bool(j, "email_required"));
    }

    public static async Task<string> ActivateTrialAsync()
    {
        var j = await Post("me/trial", []);
        return Str((JsonObject)j["subscription"], "url") ?? throw new HttpError(502, null);
    }

    /// <summary>Reachability of each exit server as reported by the API.</summary>
    public static async Task<Dictionary<string, bool>> ServerStatusAsync()
    {
        try
        {
            // The 4 s limit is separate from the client timeout, so a slow status endpoint does
            // not hold up the caller for 30 s.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var s = JsonNode.Parse(await Http.GetStringAsync(Base + "/servers/status", cts.Token))?["servers"]?.AsObject();
            // A server with a null value counts as reachable. Any failure, including a timeout,
            // gives an empty dictionary instead of an exception.
            return s?.ToDictionary(kv => kv.Key, kv => kv.Value?.GetValue<bool>() ?? true) ?? new();
        }
        catch { return new(); }
    }

    public static async Task<Offer> LoadOfferAsync(Caller who)
    {
        var me = await Get("me");
        var sub = (JsonObject)me["subscription"];
        var t = await Get("tariffs");
        var tariffs = new List<Tariff>();
        var nextId = 0;
        foreach (var node in t["tariffs"]?.AsArray() ?? [])
        {
            if (node is not JsonObject o) continue;
            var prices = new Dictionary<int, int>();
            var stars = new Dictionary<int, int>();
            foreach (var opt in o["options"]?.AsArray().OfType<JsonObject>() ?? [])
            {
                // An option without "devices" counts as 1 device. A later option with the same
                // count overwrites the earlier one.
                var devices = Int(opt, "devices") ?? 1;
                // Prices arrive in hundredths and are divided as integers, so the remainder is
                // dropped. For example, 29950 gives 299.
                prices[devices] = (Int(opt, "price") ?? 0) / 100;
                stars[devices] = Int(opt, "stars") ?? 0;
            }
            // Leading characters that are neither letters nor digits are removed, and " · "
            // becomes ": " so Name and Period can split on the colon. For example, "🔥 Pro · 1
            // month" becomes "Pro: 1 month".
            var title = System.Text.RegularExpressions.Regex.Replace(Str(o, "title") ?? "", @"^[^\p{L}\p{N}]+", "")
                .Replace(" · ", ": ");
            if ((Str(o, "code") ?? "").StartsWith("great")) title = "⭐ " + title;
            tariffs.Add(new Tariff(nextId++, Str(o, "code") ?? "", title, Int(o, "days") ?? 0, prices, stars));
        }
        var providers = (t["providers"]?.AsArray() ?? []).Select(x => x.GetValue<string>()).ToList();
        var current = Str(sub, "tariff");
        // A subscription with no expire_at is reported as new.
        return new Offer(IsoZ(Str(sub, "expire_at")),
            tariffs.FirstOrDefault(x => x.Code == current)?.Period,
            Int(sub, "device_limit"), current == "trial", Str(sub, "expire_at") == null,
            tariffs, providers, (Int(me, "balance") ?? 0) / 100, current, Bool(sub, "free"));
    }

    public static async Task<Created> CreatePaymentAsync(Caller who, Tariff tariff, int? devices, string provider)
    {
        var body = new JsonObject { ["tariff"] = tariff.Code, ["provider"] = provider, ["client"] = YakIdentity.Platform };
        if (devices != null) body["devices"] = devices;
        var j = await Post("payments", body);
        var c = new Created(Str(j, "id"), Str(j, "pay_url"), Bool(j, "applied"));
        // A payment is recorded as pending only when the server did not apply it at once, so an
        // instant payment never leaves a pending entry.
        if (!c.Applied) YakSettings.Instance.SetPending(c.PaymentId, who.SubUrl);
        return c;
    }

    public static async Task<Status> CheckStatusAsync(Caller who, string paymentId)
    {
        var s = await Get($"payments/{paymentId}");
        // Once applied, the fresh expiry and URL are read from "me". The device limit is returned
        // only for device purchases.
        if (Bool(s, "applied"))
        {
            var me = await Get("me");
            var sub = (JsonObject)me["subscription"];
            return new Status("renewed", IsoZ(Str(sub, "expire_at")), Str(sub, "url"),
                Str(s, "kind") == "devices" ? Int(sub, "device_limit") : null);
        }
        var state = Str(s, "status");
        // Any status other than canceled or failed, including a missing one, keeps the payment
        // pending.
        return state is "canceled" or "failed" ? new Status("canceled", null, null) : new Status("pending", null, null);
    }

    public static async Task<Inbox> InboxAsync(Caller who, long? since)
    {
        var me = await Get("me");
        return new Inbox(IsoZ(Str((JsonObject)me["subscription"], "expire_at")), since ?? 0, []);
    }

    public static async Task LinkEmailAsync(string email)
    {
        // Only Russian gets its own language. Every other UI culture is sent as "en".
        var lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";
        await Post("me/email", new JsonObject { ["email"] = email.Trim(), ["lang"] = lang });
    }

    // ── Session (OAuth, same as Yak Security) ──────────────────────────

    /// <summary>Whether a prior sign-in left tokens behind (even after sign-out the refresh token
    /// survives so the old account comes back with one tap, like Yak Security's last_account_id).</summary>
    public static bool HasSession => YakSettings.Instance.RefreshToken.IsNotEmpty() ||
                                     YakSettings.Instance.AccessToken.IsNotEmpty();

    /// <summary>True only when the server explicitly rejected our tokens (access AND refresh) —
    /// stale but kept spillover from another account. Null = transient trouble (offline etc.),
    /// which the UI must treat as NOT signed out, or every VPN restart eats the session.</summary>
    public static async Task<bool?> SessionAliveAsync()
    {
        // With no stored token this returns null, not false, so a device that was never signed in
        // is not reported as rejected.
        if (!HasSession) return null;
        await AuthLock.WaitAsync();
        try
        {
            // Only the stored tokens are tried here; device auth would mint a new session and hide a rejection.
            var s = YakSettings.Instance;
            if (s.AccessToken.IsNotEmpty())
                try
                {
                    await Call("auth/session", null, s.AccessToken);
                    return true;
                }
                catch (HttpError e) when (e.Code == 401 || e.Code == 403) { }
            if (s.RefreshToken.IsNullOrEmpty()) return false;
            Save(await Call("auth/refresh", new JsonObject { ["refresh_token"] = s.RefreshToken }));
            return true;
        }
        catch (HttpError e) when (e.Code == 401 || e.Code == 403) { return false; }
        catch (Exception) { return null; }
        finally { AuthLock.Release(); }
    }

    public static async Task SignOutAsync()
    {
        try
        {
            var s = YakSettings.Instance;
            await Call("auth/logout", new JsonObject
            {
                ["refresh_token"] = s.RefreshToken.IsNotEmpty() ? s.RefreshToken : "-",
                ["hwid"] = YakIdentity.Hwid,
                ["device_key"] = s.EnsureDeviceKey()
            });
        }
        catch (Exception ex) { Logging.SaveLog("YakPay sign out", ex); }
    }

    /// <summary>Drop all stored tokens.</summary>
    public static void ForgetSession()
    {
        var s = YakSettings.Instance;
        s.AccessToken = null;
        s.RefreshToken = null;
        s.AccessExp = 0;
        s.Save();
    }

    private static string Lang => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";

    public static async Task SendCodeAsync(string email, bool forThisAccount, string intent = null)
    {
        var body = new JsonObject { ["email"] = email.Trim(), ["lang"] = Lang };
        // intent "reset" lets a forgotten email reach its account; "link" deliberately does not,
        // so an email tied to another account is refused on the link flow instead of ever merging.
        if (intent != null && !forThisAccount) body["intent"] = intent;
        if (forThisAccount) await Post("me/email/code", body);
        else await Call("auth/email/code", body);
    }

    public static async Task<bool> VerifyCodeAsync(string email, string code, string intent = null, string password = null)
    {
        var body = DeviceBody();
        body["email"] = email.Trim();
        body["code"] = code;
        body["lang"] = Lang;
        // intent "reset" permits replacing the wrong account on this device with the one behind the address.
        if (intent != null) body["intent"] = intent;
        // A reset that carries the new password lands in one step: the server sets it and signs in.
        if (password != null) body["password"] = password;
        await AuthLock.WaitAsync();
        try
        {
            // Call is used here and not Post because this method already holds AuthLock.
            var j = await Call("auth/email/verify", body);
            Save(j);
            // This is true when the verified address created a new account.
            return Bool(j, "new_user");
        }
        finally { AuthLock.Release(); }
    }

    public static async Task CheckCodeAsync(string email, string code, string intent) =>
        // Non-consuming pre-check for the reset flow: right code, but no account behind the
        // address means the 404 surfaces before the user types a new password.
        await Call("auth/email/check", new JsonObject { ["email"] = email.Trim(), ["code"] = code, ["intent"] = intent });

    public static async Task PasswordLoginAsync(string email, string password)
    {
        var body = DeviceBody();
        body["email"] = email.Trim();
        body["password"] = password;
        await AuthLock.WaitAsync();
        try { Save(await Call("auth/password", body)); }
        finally { AuthLock.Release(); }
    }

    public static async Task ChangePasswordAsync(string oldPassword, string newPassword) =>
        await Post("me/password", new JsonObject { ["old_password"] = oldPassword, ["new_password"] = newPassword });

    private static JsonObject DeviceBody() => new()
    {
        ["hwid"] = YakIdentity.Hwid,
        ["platform"] = YakIdentity.Platform,
        ["model"] = Environment.MachineName,
        ["device_key"] = YakSettings.Instance.EnsureDeviceKey()
    };

    // ── Paid extra devices (same device-scaled tiers as the website and bot) ──

    /// <summary>The device choice and its applicability/mode, or why it's closed.</summary>
    public static async Task<DevicesOffer> DevicesOfferAsync()
    {
        var j = await Get("me/devices/offer");
        var options = (j["options"]?.AsArray() ?? []).OfType<JsonObject>().Select(x =>
        {
            var stars = Int(x, "stars");
            return new DeviceOption(Int(x, "devices") ?? 0, Int(x, "add") ?? 0,
                (Int(x, "price") ?? 0) / 100, stars is > 0 ? stars : null);
        }).ToList();
        var providers = (j["providers"]?.AsArray() ?? []).Select(x => x.GetValue<string>()).ToList();
        // A missing current device count defaults to 1.
        return new DevicesOffer(Bool(j, "available"), Str(j, "reason"), Int(j, "current") ?? 1,
            Int(j, "days_left") ?? 0, options, providers);
    }

    public static async Task<Created> CreateDevicesPaymentAsync(Caller who, int total, string provider)
    {
        var j = await Post("payments", new JsonObject
        {
            ["kind"] = "devices", ["devices"] = total, ["provider"] = provider, ["client"] = YakIdentity.Platform
        });
        var c = new Created(Str(j, "id"), Str(j, "pay_url"), Bool(j, "applied"));
        if (!c.Applied) YakSettings.Instance.SetPending(c.PaymentId, who.SubUrl);
        return c;
    }

    public static async Task VerifyLinkAsync(string email, string code) =>
        await Post("me/email/verify", new JsonObject { ["email"] = email.Trim(), ["code"] = code });

    public static async Task<string> LinkTelegramUrlAsync()
    {
        var j = await Post("me/link/telegram", []);
        return Str(j, "bot_url");
    }

    public static async Task<SubPublic> SubPublicAsync(string subUrl)
    {
        var token = subUrl.Trim().TrimEnd('/').Split('/').Last().Split('?', '#')[0];
        var j = await Call("sub/" + Uri.EscapeDataString(token), null);
        return new SubPublic(Str(j, "email_masked"), IsoZ(Str(j, "expire_at")),
            Int(j, "device_limit") is > 0 ? Int(j, "device_limit") : null,
            Int(j, "devices_used"),
            Bool(j, "free"));
    }

    public static async Task<Profile> ProfileAsync()
    {
        var me = await Get("me");
        var tg = me["telegram"] as JsonObject;
        var refo = (JsonObject)me["referral"];
        JsonObject stats = null;
        // If the referral stats cannot be loaded, the profile still loads and shows zero invited
        // and zero earned.
        try { stats = await Get("me/referrals"); } catch (Exception) { }
        var levels = (refo["levels"]?.AsArray() ?? []).Select(x => x.GetValue<int>()).ToList();
        return new Profile(
            tg == null ? null : Str(tg, "username") is string u ? "@" + u : Str(tg, "first_name") ?? "Telegram",
            (Int(me, "balance") ?? 0) / 100,
            Str(refo, "link") ?? BotUrl,
            levels,
            stats == null ? 0 : Int(stats, "invited") ?? 0,
            stats == null ? 0 : (Int(stats, "earned") ?? 0) / 100,
            Str(me, "support_url") ?? BotUrl,
            Str(me, "yak_id"),
            Str(me, "yak_id_display"),
            Str(me, "email"),
            Str((JsonObject)me["subscription"], "url"),
            Int((JsonObject)me["subscription"], "device_limit") ?? 1,
            (me["has_password"] as JsonValue)?.TryGetValue<bool>(out var hp) == true ? hp : true,
            Bool((JsonObject)me["subscription"], "active"),
            Str((JsonObject)me["subscription"], "tariff"));
    }

    public static async Task<List<Device>> DevicesAsync()
    {
        var j = await Get("me/devices");
        var arr = j["devices"]?.AsArray() ?? [];
        return arr.OfType<JsonObject>().Select(x => new Device(
            Str(x, "hwid") ?? "", Str(x, "platform"), Str(x, "model"))).Where(x => x.Hwid != "").ToList();
    }

    /// <summary>Sign out a device remotely: drops its cached VPN key and re-issues its subscription.</summary>
    public static async Task UnlinkDeviceAsync(string hwid)
    {
        await Post("me/devices/delete", new JsonObject { ["hwid"] = hwid });
    }

    // ── Yak-ID login (replaces the old Telegram binding) ───────────────

    public static async Task<string> LoginByYakIdAsync(string yakId)
    {
        // Every non-digit is stripped, so "123-456 789" is sent as "123456789".
        var digits = new string(yakId.Where(char.IsDigit).ToArray());
        var body = new JsonObject
        {
            ["yak_id"] = digits,
            ["hwid"] = YakIdentity.Hwid,
            ["platform"] = YakIdentity.Platform,
            ["model"] = Environment.MachineName,
            ["device_key"] = YakSettings.Instance.EnsureDeviceKey()
        };
        await AuthLock.WaitAsync();
        try { Save(await Call("auth/yakid", body)); }
        finally { AuthLock.Release(); }
        // DeviceAsync goes through Get and therefore TokenAsync. It must run after the lock is
        // released above, or it would deadlock.
        return (await DeviceAsync()).SubscriptionUrl;
    }

    /// <summary>Fresh access token, refreshing or re-registering per the OAuth flow.</summary>
    /// <param name="forceNew">Skip the cached token — a 401 means it's dead (e.g. the other
    /// client just re-logged the same account) and the cached one can't be trusted.</param>
    private static async Task<string> TokenAsync(bool forceNew = false)
    {
        // Every token read and write runs under AuthLock. SemaphoreSlim is not reentrant, so code
        // that already holds the lock must call Call directly and never Get, Post or TokenAsync,
        // or it would wait on itself forever.
        await AuthLock.WaitAsync();
        try
        {
            var s = YakSettings.Instance;
            if (!forceNew)
            {
                // A cached access token is reused only while it has more than 60 seconds left, so
                // a request never starts with a token that could expire in flight.
                if (s.AccessToken.IsNotEmpty() && s.AccessExp > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000)
                    return s.AccessToken;
                // A failed refresh does not end the sign-in. It falls through to device auth
                // below, so a dead refresh token turns into a fresh device session instead of an
                // error.
                if (s.RefreshToken.IsNotEmpty())
                    try
                    {
                        return Save(await Call("auth/refresh",
                            new JsonObject { ["refresh_token"] = s.RefreshToken }));
                    }
                    catch (HttpError) { /* refresh token died — fall through to device auth */ }
            }

            // forceNew skips both the cache and the refresh and goes straight here. After a 401
            // the refresh token from the same session is not tried again.
            var body = new JsonObject
            {
                ["hwid"] = YakIdentity.Hwid,
                ["platform"] = YakIdentity.Platform,
                ["model"] = Environment.MachineName,
                ["device_key"] = YakSettings.Instance.EnsureDeviceKey()
            };
            return Save(await Call("auth/device", body));
        }
        finally { AuthLock.Release(); }
    }

    private static string Save(JsonObject t)
    {
        var s = YakSettings.Instance;
        s.AccessToken = Str(t, "access_token");
        s.RefreshToken = Str(t, "refresh_token");
        // expires_in is in seconds and defaults to 1800 when it is absent. For example, expires_in
        // 3600 gives an expiry of now plus 3,600,000 ms.
        s.AccessExp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (Int(t, "expires_in") ?? 1800) * 1000L;
        s.Save();
        return s.AccessToken;
    }

    private static Task<JsonObject> Get(string path) => Authed(path);
    private static Task<JsonObject> Post(string path, JsonObject body) => Authed(path, body);

    private static async Task<JsonObject> Authed(string path, JsonObject body = null)
    {
        // A 401 is retried exactly once with a newly issued token. A second 401, or any other
        // error, propagates to the caller.
        try { return await Call(path, body, await TokenAsync()); }
        catch (HttpError e) when (e.Code == 401)
        {
            // The cached token is dead (e.g. the other client re-logged the same account) —
            // re-auth through device auth and retry once instead of failing straight through.
            return await Call(path, body, await TokenAsync(true));
        }
    }

    private static async Task<JsonObject> Call(string path, JsonObject body, string bearer = null)
    {
        using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post,
            Base + "/" + path);
        if (bearer != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req);
        var txt = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            string detail = null;
            // An error body that is not JSON, or that has no "detail", leaves detail null and does
            // not mask the HTTP error.
            try { detail = JsonNode.Parse(txt) is JsonObject e ? e["detail"]?.ToString() : null; }
            catch (Exception) { }
            // Keep YakPay failures in the same diagnostic log as proxy/core ones —
            // otherwise only the stringly MessageUI toast is left to reconstruct them.
            Logging.SaveLog($"YakPay {path} -> HTTP {(int)resp.StatusCode} {detail}");
            throw new HttpError((int)resp.StatusCode, detail);
        }
        // An empty body becomes an empty object. A body that is JSON but not an object also
        // becomes an empty object, so callers can index it without a null check.
        return JsonNode.Parse(txt.IsNullOrEmpty() ? "{}" : txt) as JsonObject ?? new JsonObject();
    }

    /// <summary>Seconds granularity returned ISO with fraction; keep it stable for display.</summary>
    public static string IsoZ(string iso) => iso == null || iso.Length < 19 ? null : iso[..19] + "Z";
    private static string Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.IsNotEmpty() ? s : null;
    /// <summary>
    /// A value that is not an int, such as a fractional number, gives null.
    /// </summary>
    private static int? Int(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<int>(out var n) ? n : null;
    /// <summary>
    /// A missing, null or non-boolean value reads as false.
    /// </summary>
    private static bool Bool(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public class HttpError(int code, string detail) : Exception
    {
        public int Code { get; } = code;
        public string Detail { get; } = detail;
    }

    /// <summary>A device-count option: total to buy, and what it adds from now to the subscription end.</summary>
    public sealed record DeviceOption(int Total, int Add, int PriceRub, int? Stars);

    /// <summary>Extra-device offer: tiers for the current tariff/limit, or why the purchase is closed.</summary>
    public sealed record DevicesOffer(bool Available, string Reason, int Current, int DaysLeft,
        List<DeviceOption> Options, List<string> Providers);

    /// <summary>What a subscription page shows without a key: the same account data as the website.</summary>
    public sealed record SubPublic(string EmailMasked, string ExpireAt, int? DeviceLimit, int? DevicesUsed,
        bool Free = false);

    /// <summary>Identifies the account by its subscription; sent with every call.</summary>
    public sealed record Caller(string SubUrl, string Hwid);

    public sealed record Tariff(
        int Id, string Code, string Title, int Days, Dictionary<int, int> Prices, Dictionary<int, int> Stars)
    {
        /// <summary>
        /// The device counts are sorted ascending, so the first one is the smallest tier.
        /// </summary>
        public List<int> DeviceOptions => Prices.Keys.OrderBy(x => x).ToList();
        public bool Configurable => Prices.Count > 1;
        public int? DefaultDevices => DeviceOptions.FirstOrDefault();

        /// <summary>
        /// The requested count is clamped to a known tier first. If that still finds no price, the
        /// first listed price is used.
        /// </summary>
        public int PriceFor(int? devices) =>
            Prices.TryGetValue(ClampDevices(devices) ?? 1, out var p) ? p : Prices.Values.FirstOrDefault();

        /// <summary>Telegram Stars for the same tier, or null when this tariff isn't payable with them.</summary>
        public int? StarsFor(int? devices) =>
            Stars.TryGetValue(ClampDevices(devices) ?? 1, out var s) && s > 0 ? s : null;

        public int? ClampDevices(int? devices) =>
            Prices.Count == 0 ? null : devices is int d && Prices.ContainsKey(d) ? d : DeviceOptions.Min();

        /// <summary>
        /// The part before the first colon is the name. Without a colon the name is empty and
        /// Period returns the whole title.
        /// </summary>
        public string Name => Title.Contains(':') ? Title[..Title.IndexOf(':')].Trim() : "";
        public string Period => Title.Contains(':') ? Title[(Title.IndexOf(':') + 1)..].Trim() : Title;
    }

    public sealed record Offer(
        string ExpireAt, string CurrentTariff, int? DeviceLimit, bool IsTrial, bool IsNew,
        List<Tariff> Tariffs, List<string> Providers, int BalanceRub,
        string CurrentCode = null, bool Free = false);

    public sealed record Created(string PaymentId, string PayUrl, bool Applied);

    public sealed record Status(string State, string ExpireAt, string SubscriptionUrl, int? DeviceLimit = null);

    public sealed record DeviceState(string SubscriptionUrl, bool TrialAvailable, int? TrialDays,
        bool EmailRequired = false);

    public sealed record Profile(
        string TelegramName, int BalanceRub, string ReferralLink, List<int> ReferralLevels,
        int Invited, int EarnedRub, string SupportUrl,
        string YakId = null, string YakIdDisplay = null, string Email = null,
        string SubscriptionUrl = null, int DeviceLimit = 1, bool HasPassword = true,
        bool SubscriptionActive = false, string Tariff = null);

    public sealed record Device(string Hwid, string Platform, string Model);

    public sealed record InboxMessage(long Id, string Text);

    public sealed record Inbox(string ExpireAt, long LastId, List<InboxMessage> Messages);
}
