/*
 * Runs the Yak classes against loopback servers by pointing YakPay.Base or YakUpdate.ManifestUrl
 * at them. The account tests cover password sign-in, one device re-auth after a 401, payment
 * status, and how SessionAliveAsync reports true, false or null. The other tests cover
 * subscription deep links, main and fallback subscription URLs, moving old-domain rows, and update
 * offers. Tokens and the pending payment live in YakSettings.Instance, so tests clear them with
 * ForgetSession and ClearPending.
 */
using ServiceLib.Yak;

namespace ServiceLib.Tests.Small.Yak;

/// <summary>Yak against a loopback API and update site (YakPay.Base, YakUpdate.ManifestUrl).</summary>
public class YakTests
{
    /// <summary>
    /// Token reply body in which the refresh token is the access token prefixed with r-.
    /// </summary>
    private static string Tokens(string access) => $$"""{"access_token":"{{access}}","refresh_token":"r-{{access}}","expires_in":3600}""";

    [Fact]
    public async Task AccountSignsInRenewsADeadTokenOnceAndPaymentsStayUnpaid()
    {
        // A unique token per run, so the /me route matches only the token issued by /auth/device
        // in this test.
        var fresh = "acc-" + Guid.NewGuid().ToString("N");
        // Routes on method, path and Authorization. Anything unmatched, including /me with the
        // password token, gets 401 with a token-expired detail.
        using var api = new Loopback(r => (r.Method, r.PathAndQuery, r.Headers["Authorization"]) switch
        {
            ("POST", "/api/v1/auth/password", _) when r.Body.Contains("\"hwid\":\"" + YakIdentity.Hwid) => Reply.Json(Tokens("pw")),
            ("GET", "/api/v1/auth/session", "Bearer pw") => Reply.Json("{}"),
            ("POST", "/api/v1/auth/device", _) => Reply.Json(Tokens(fresh)),
            ("GET", "/api/v1/me", var a) when a == "Bearer " + fresh => Reply.Json(
                """{"subscription":{"url":"https://sub.vpnservice.example/t1","expire_at":"2031-01-02T03:04:05.123456"},"trial":{"available":false},"email_required":true}"""),
            ("POST", "/api/v1/payments", _) => Reply.Json("""{"id":"pay-1","pay_url":"https://pay.test/1","applied":false}"""),
            ("GET", "/api/v1/payments/pay-1", _) => Reply.Json("""{"status":"waiting","applied":false}"""),
            _ => new Reply(401, """{"detail":"token expired"}"""),
        });
        YakPay.Base = api.Url + "/api/v1";

        // The email is padded with spaces; the login route only checks that the body carries
        // YakIdentity.Hwid.
        await YakPay.PasswordLoginAsync(" me@yak.test ", "secret");
        Assert.True(await YakPay.SessionAliveAsync());

        // "me" refuses the signed-in token: one device re-auth, then the retry succeeds.
        var device = await YakPay.DeviceAsync();
        Assert.Equal(("https://sub.vpnservice.example/t1", false, true), (device.SubscriptionUrl, device.TrialAvailable, device.EmailRequired));
        Assert.Equal(fresh, YakSettings.Instance.AccessToken);

        var tariff = new YakPay.Tariff(0, "month", "Pro: 1 month", 30, new() { [1] = 299 }, new());
        var created = await YakPay.CreatePaymentAsync(new YakPay.Caller(device.SubscriptionUrl, YakIdentity.Hwid), tariff, 1, "card");
        Assert.Equal("pay-1", YakSettings.Instance.Pending());
        // The server's waiting status is expected to read as pending.
        Assert.Equal("pending", (await YakPay.CheckStatusAsync(YakSettings.Instance.PendingCaller(), created.PaymentId)).State);

        YakPay.ForgetSession();
        YakSettings.Instance.ClearPending();
        // With no session left, the check answers null, not true or false.
        Assert.Null(await YakPay.SessionAliveAsync());
    }

    [Fact]
    public async Task SessionRejectedTwiceReadsAsSignedOutButAnOutageAsUnknown()
    {
        // Every path except /auth/device answers 403, so the session check is refused even after a
        // device token is fetched.
        using var api = new Loopback(r => r.PathAndQuery == "/api/v1/auth/device" ? Reply.Json(Tokens("dev")) : new Reply(403, "{}"));
        YakPay.Base = api.Url + "/api/v1";
        YakSettings.Instance.RefreshToken = "stale";
        // AccessExp 0 makes the stored access token count as expired, so the stale refresh token
        // is the only way in.
        YakSettings.Instance.AccessExp = 0;
        Assert.False(await YakPay.SessionAliveAsync());

        // Nothing listens on loopback port 9; an unreachable server yields null, unlike a refusal.
        YakPay.Base = "http://127.0.0.1:9/api/v1";
        Assert.Null(await YakPay.SessionAliveAsync());
        YakPay.ForgetSession();
    }

    [Fact]
    public async Task RejectedStoredTokensReadAsSignedOutThoughTheDeviceCouldSignInAnew()
    {
        using var api = new Loopback(r => (r.PathAndQuery, r.Headers["Authorization"]) switch
        {
            ("/api/v1/auth/device", _) => Reply.Json(Tokens("dev")),
            ("/api/v1/auth/session", "Bearer dev") => Reply.Json("{}"),
            _ => new Reply(401, "{}"),
        });
        YakPay.Base = api.Url + "/api/v1";
        YakSettings.Instance.AccessToken = "old";
        YakSettings.Instance.RefreshToken = "r-old";
        // AccessExp is Unix time in milliseconds; an hour ahead keeps the old token unexpired by
        // the local clock.
        YakSettings.Instance.AccessExp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        // The server rejects the stored token, and the result is false even though /auth/device
        // would hand out an accepted token.
        Assert.False(await YakPay.SessionAliveAsync());
        YakPay.ForgetSession();
    }

    [Fact]
    public async Task SubscriptionDeepLinkIsTakenOnceOnTheCurrentDomainAndItsUsageIsKeptByUrl()
    {
        YakLinks.Store("evvono://install-sub?url=" + Uri.EscapeDataString("https://s.vpnservice-old.example/k/abc?x=1"));
        // The old-domain URL is moved to the current subscription host with its query dropped, and
        // a second take finds nothing.
        Assert.Equal("https://sub.vpnservice.example/k/abc", YakLinks.TakeSubscription());
        Assert.Null(YakLinks.TakeSubscription());
        // A link to a host outside the service is refused.
        Assert.Null(YakLinks.ParseInstallSub("evvono://install-sub?url=" + Uri.EscapeDataString("https://evil.example/k/abc")));

        var main = "https://sub.vpnservice.example/k/" + Guid.NewGuid().ToString("N");
        // Main and fallback URLs convert both ways for the same path.
        var fallback = YakSub.FallbackUrl(main)!;
        Assert.StartsWith("https://s.fallback.example/k/", fallback);
        Assert.Equal(main, YakSub.MainUrl(fallback));

        // Stored under the fallback URL and read under the main one. Used is upload plus download,
        // 100 + 50 = 150; total=0 reads as unlimited; an unparsable expire gives no date.
        YakSub.StoreUserInfo(fallback, "upload=100; download=50; total=0; expire=abc");
        var info = YakSub.LoadUserInfo(main)!;
        Assert.Equal((150L, true, (DateTime?)null), (info.Used, info.Unlimited, info.ExpireAt));
    }

    [Fact]
    public async Task LegacySubscriptionRowsMoveToTheCurrentDomain()
    {
        // The URL has surrounding spaces and the old domain; after migration it must equal what
        // CurrentSubUrl gives.
        var sub = new SubItem { Remarks = "yak-test", Url = $" https://sub.vpnservice-old.example/{Guid.NewGuid():N} " };
        Assert.Equal(0, await ConfigHandler.AddSubItem(AppManager.Instance.Config, sub));
        await YakPay.MigrateSubscriptionsAsync();
        Assert.Equal(YakPay.CurrentSubUrl(sub.Url), (await AppManager.Instance.GetSubItem(sub.Id))!.Url);
        await ConfigHandler.DeleteSubItem(AppManager.Instance.Config, sub.Id);
    }

    [Fact]
    public async Task UpdateIsOfferedOnlyWhenNewerAndOnTheServiceSite()
    {
        var manifest = "";
        // The handler returns whatever manifest holds when the request arrives, so reassigning it
        // changes the next CheckAsync answer.
        using var site = new Loopback(_ => Reply.Json(manifest));
        YakUpdate.ManifestUrl = site.Url + "/download/linux.json";

        manifest = """{"version":"99.0.1","url":"https://vpn-updates.example/app-99.deb","notes":"new"}""";
        Assert.Equal(new YakUpdate.Release("99.0.1", "https://vpn-updates.example/app-99.deb", "new"), await YakUpdate.CheckAsync());
        // The manifest request carries a t= query after the path.
        Assert.StartsWith("/download/linux.json?t=", site.Last("/").PathAndQuery);

        manifest = """{"version":"99.0.1","url":"https://vpn-updates.example.evil/app.deb"}""";
        // A host that only begins with the update domain is refused.
        Assert.Null(await YakUpdate.CheckAsync());
        manifest = $$"""{"version":"{{YakSettings.AppVersion}}","url":"https://vpn-updates.example/same"}""";
        // A manifest at the app's own version offers nothing.
        Assert.Null(await YakUpdate.CheckAsync());

        // Asked state is kept per version string.
        YakUpdate.MarkAsked("99.0.1");
        Assert.True(YakUpdate.WasAsked("99.0.1"));
        Assert.False(YakUpdate.WasAsked("99.0.2"));
    }
}
