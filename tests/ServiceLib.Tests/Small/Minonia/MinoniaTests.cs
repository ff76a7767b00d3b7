/*
 * Runs the Minonia client against a Loopback panel whose URL and account suffix are written into
 * MinoniaConfig's metadata. It covers sign-in, subscription refresh and session expiry, the plan
 * checks, completed-order lookup, replacement of stored routes in the app database, and route
 * probe snapshots. Session state lives in static MinoniaSession members. Saved covers the platform
 * split: a step that saves the session must succeed on Windows and must throw
 * PlatformNotSupportedException elsewhere.
 */
using System.Text;
using System.Text.Json;
using ServiceLib.Helper;
using ServiceLib.Minonia;

namespace ServiceLib.Tests.Small.Minonia;

/// <summary>
/// Minonia against a loopback panel named by the build metadata MinoniaConfig reads. The session
/// file is DPAPI-only: off Windows every session save throws PlatformNotSupportedException after
/// the change is made in memory, so these tests check the in-memory session there.
/// </summary>
public class MinoniaTests
{
    private static readonly bool Win = OperatingSystem.IsWindows();

    private static Loopback Panel(Func<Seen, Reply> handler)
    {
        var panel = new Loopback(handler);
        // These metadata entries are shared and overwritten by every Panel call, so the most
        // recent panel is the one in use.
        MinoniaConfig._meta["MinoniaPanelUrl"] = panel.Url;
        MinoniaConfig._meta["MinoniaAccountSuffix"] = "@mino.test";
        return panel;
    }

    private static async Task Saved(Func<Task> step)
    {
        if (Win) await step();
        else await Assert.ThrowsAsync<PlatformNotSupportedException>(step);
    }

    [Fact]
    public async Task SignInSendsTheSuffixedAccountAndKeepsTheTypedOne()
    {
        // Only a login whose form body holds the URL-encoded suffixed account succeeds. Typed "
        // alice " is trimmed, gets the suffix, and "@" encodes to "%40". Anything else gets a 422
        // with an errors object.
        using var panel = Panel(r => r.PathAndQuery == "/api/v1/passport/auth/login" && r.Body.Contains("email=alice%40mino.test")
            ? Reply.Json("""{"data":{"auth_data":"12|signin","is_admin":1}}""")
            : new Reply(422, """{"message":"bad","errors":{"email":["Wrong email or password"]}}"""));

        await Saved(() => MinoniaSync.Login(" alice ", "pw"));
        Assert.Equal("12|signin", MinoniaSession.AuthData);
        // The session keeps the trimmed account as typed, without the suffix, and is_admin 1 reads
        // as true.
        Assert.Equal("alice", MinoniaSession.Account);
        Assert.True(MinoniaSession.IsAdmin);
        Assert.Contains("password=pw", panel.Last("/api/v1/passport").Body);
        Assert.Contains(panel.Last("/api/v1/passport").Headers["Content-Language"], new[] { "en-US", "zh-CN" });

        // "bob" produces a different email, so the login is refused. The exception message is the
        // first entry under errors.email, not the top-level message, and HttpCode holds the 422.
        var refused = await Assert.ThrowsAsync<XboardException>(() => MinoniaSync.Login("bob", "pw"));
        Assert.Equal("Wrong email or password", refused.Message);
        Assert.Equal(422, refused.HttpCode);
    }

    [Fact]
    public async Task SubscriptionSyncStoresThePlanAndA403EndsTheSession()
    {
        var expired = false;
        // The subscription is served only for the token returned by login, and only until expired
        // is set; every other request gets 403.
        using var panel = Panel(r => r.PathAndQuery switch
        {
            "/api/v1/passport/auth/login" => Reply.Json("""{"data":{"auth_data":"34|sync"}}"""),
            "/api/v1/user/getSubscribe" when r.Headers["Authorization"] == "34|sync" && !expired => Reply.Json(
                """{"data":{"subscribe_url":"https://sub.mino.test/s/abc","plan":{"id":"3","name":"Pro"},"u":"10","d":20,"transfer_enable":1000,"expired_at":4102444800,"token":"abc"}}"""),
            _ => new Reply(403, """{"message":"expired session"}"""),
        });
        await Saved(() => MinoniaSync.Login("carol", "pw"));

        // Not awaited here, so the same task can be checked for success on Windows or for the save
        // exception elsewhere.
        var result = MinoniaSync.RefreshInfo();
        if (Win) Assert.Equal(MinoniaSyncStatus.Ok, (await result).Status);
        else await Assert.ThrowsAsync<PlatformNotSupportedException>(() => result);
        var info = MinoniaSession.Info!;
        // The string values "3" and "10" are read as numbers. Remaining = transfer_enable − u − d
        // = 1000 − 10 − 20 = 970.
        Assert.Equal((3L, "Pro", 970L), (info.PlanId, info.PlanName, info.Remaining));
        Assert.Null(info.UnavailableReason(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        // At exactly the expired_at second the plan already counts as expired.
        Assert.Equal("Expired", info.UnavailableReason(4102444800));

        // From here getSubscribe answers 403. On both platforms the session must end up logged out
        // with Info cleared.
        expired = true;
        var rejected = MinoniaSync.RefreshInfo();
        if (Win) Assert.Equal(MinoniaSyncStatus.SessionExpired, (await rejected).Status);
        else await Assert.ThrowsAsync<PlatformNotSupportedException>(() => rejected);
        Assert.False(MinoniaSession.IsLoggedIn);
        Assert.Null(MinoniaSession.Info);
    }

    [Fact]
    public void PlanStatusGatesEveryUnusablePlan()
    {
        // Wraps a data object in the panel's {"data":...} envelope before parsing.
        static SubscribeInfo Plan(string data) => XboardApi.ParseSubscribe("{\"data\":" + data + "}");
        var now = 2_000_000_000L;
        // There is no plan_id, so the result is NoPlan.
        Assert.Equal("NoPlan", Plan("""{"subscribe_url":"x","transfer_enable":9}""").UnavailableReason(now));
        // expired_at 1999999999 is one second before now (2000000000), so the result is Expired.
        Assert.Equal("Expired", Plan("""{"plan_id":1,"subscribe_url":"x","transfer_enable":9,"expired_at":1999999999}""").UnavailableReason(now));
        // u + d = 5 + 4 = 9 equals transfer_enable, so traffic that exactly reaches the limit
        // counts as UsedUp.
        Assert.Equal("UsedUp", Plan("""{"plan_id":1,"subscribe_url":"x","transfer_enable":9,"u":5,"d":4}""").UnavailableReason(now));
        // A plan with no subscribe_url has no nodes to import, so the result is NoNodes.
        Assert.Equal("NoNodes", Plan("""{"plan_id":1,"transfer_enable":9}""").UnavailableReason(now));
        // expired_at 0 is treated as no expiry date, so the plan is usable.
        Assert.Null(Plan("""{"plan_id":1,"subscribe_url":"x","transfer_enable":9,"expired_at":0}""").UnavailableReason(now));
    }

    [Fact]
    public async Task StoreSeesOnlyCompletedOrdersSoAnUnpaidOrderImportsNothing()
    {
        // The list has T1 twice (status 3 as a number and as a string), T2 with status 0, and an
        // entry with no trade_no.
        using var panel = Panel(r => Reply.Json(
            """{"data":[{"trade_no":"T1","status":3},{"trade_no":"T2","status":0},{"trade_no":"T1","status":"3"},{"status":3}]}"""));
        using var http = new HttpClient();

        var completed = await XboardApi.CompletedOrders(http, "56|shop", default);
        // Duplicates collapse, the status-0 order is dropped, and so is the entry without a trade
        // number.
        Assert.Equal(new[] { "T1" }, completed);
        // The client asks the panel for status 3 orders in the query string.
        Assert.Equal("/api/v1/user/order/fetch?status=3", panel.Last("/").PathAndQuery);
        // Off Windows, constructing PurchaseRelay throws InvalidOperationException.
        if (!Win) Assert.Throws<InvalidOperationException>(() => new PurchaseRelay("127.0.0.1"));
    }

    /// <summary>
    /// Builds a mierus link and escapes the remark so that spaces and other characters survive in
    /// the fragment.
    /// </summary>
    private static string Mieru(string host, int port, string remark) => $"mierus://u:p@{host}?port={port}#{Uri.EscapeDataString(remark)}";

    [Fact]
    public async Task StoredRoutesAreReplacedKeepingTheIdsOfRoutesThatStay()
    {
        // Works on the shared app config and database. A unique subscription ID keeps these rows
        // apart, and the last line deletes them.
        var config = AppManager.Instance.Config;
        var subId = "mino-" + Guid.NewGuid().ToString("N");
        // Two identical DE 2 lines and a fourth link at 10.0.0.9. Of these, only the JP 1 and DE 2
        // routes are stored.
        var first = string.Join("\n", Mieru("10.0.0.1", 1001, "JP 1"), Mieru("10.0.0.2", 1002, "DE 2"),
            Mieru("10.0.0.2", 1002, "DE 2"), Mieru("10.0.0.9", 1, "剩余流量：5 GB"));
        // The first content is Base64-encoded; the later call passes plain CRLF-separated text.
        await MinoniaSync.ReplaceMemberRoutes(config, subId, Convert.ToBase64String(Encoding.UTF8.GetBytes(first)));
        var stored = (await AppManager.Instance.ProfileItems(subId))!;
        Assert.Equal(new[] { "DE 2", "JP 1" }, stored.Select(p => p.Remarks).Order());
        Assert.All(stored, p => Assert.True(p.IsSub));
        var jp = stored.Single(p => p.Remarks == "JP 1").IndexId;
        var de = stored.Single(p => p.Remarks == "DE 2").IndexId;

        // JP keeps its id by key, the renamed DE line by its endpoint; the gone route goes.
        await MinoniaSync.ReplaceMemberRoutes(config, subId, string.Join("\r\n", Mieru("10.0.0.1", 1001, "JP 1"), Mieru("10.0.0.2", 1002, "DE 2 fast"), Mieru("10.0.0.3", 1003, "US 3")));
        var again = (await AppManager.Instance.ProfileItems(subId))!;
        Assert.Equal(3, again.Count);
        Assert.Equal(jp, again.Single(p => p.Remarks == "JP 1").IndexId);
        Assert.Equal(de, again.Single(p => p.Remarks == "DE 2 fast").IndexId);

        // One line that is not a link rejects the whole batch with InvalidDataException and leaves
        // the three stored routes untouched.
        await Assert.ThrowsAsync<InvalidDataException>(() => MinoniaSync.ReplaceMemberRoutes(config, subId, Mieru("10.0.0.4", 4, "ok") + "\nnot a link"));
        Assert.Equal(3, (await AppManager.Instance.ProfileItems(subId))!.Count);
        await SQLiteHelper.Instance.ExecuteAsync("delete from ProfileItem where Subid = ?", subId);
    }

    [Fact]
    public void RouteTestKeepsEachColumnsTimeAndOnlyListedRoutes()
    {
        var t1 = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var t2 = t1.AddMinutes(5);
        // The first probe, not over TCP, records a and b at t1 and lists both routes. The second,
        // over TCP, records only a at t2.
        var probe = RouteDiagnostics.RecordProbe(null, new() { ["a"] = 80, ["b"] = 120 }, tcp: false, t1, ["a", "b"]);
        probe = RouteDiagnostics.RecordProbe(probe, new() { ["a"] = 30 }, tcp: true, t2, null);
        // Route a keeps both columns: 30 from the TCP probe and 80 from the earlier one.
        Assert.Equal(new RouteReading(30, 80), probe.Routes["a"]);
        Assert.Equal(t1, RouteDiagnostics.LastMeasured(probe, tcp: false));
        Assert.Equal(t2, RouteDiagnostics.LastMeasured(probe, tcp: true));

        // With the new list a, c: b is removed and c is added, giving counts 1 and 1. Only a
        // appears in Routes, since c has no reading yet.
        var refreshed = RouteDiagnostics.RefreshInventory(probe, [], ["a", "c"]);
        Assert.Equal(new[] { "a" }, refreshed.Routes.Keys);
        Assert.Equal((1, 1), (refreshed.Added, refreshed.Removed));

        // The random directory does not exist yet, so Save has to create it before writing.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "route.json");
        RouteDiagnostics.Save(path, refreshed);
        // The snapshot is read back with System.Text.Json, and the readings and the TCP time must
        // come back unchanged.
        var loaded = JsonSerializer.Deserialize<RouteSnapshot>(File.ReadAllText(path))!;
        Assert.Equal(refreshed.Routes["a"], loaded.Routes["a"]);
        Assert.Equal(t2, RouteDiagnostics.LastMeasured(loaded, tcp: true));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
