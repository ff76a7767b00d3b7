/*
 * Runs PanelHandler against a loopback server that serves a two-step remote config chain, a login
 * endpoint, a subscribe endpoint and a base64 subscription body. Start builds that server and
 * points the static PanelHandler.RemoteConfigUrl at it. Each test then resolves the panel through
 * the chain, logs in, and reads or syncs the subscription. Session, IsLoggedIn and RemoteConfigUrl
 * are static, so every test sets the config URL first, and the sync test logs out in finally.
 */
using System.Text;
using ServiceLib.Services;

namespace ServiceLib.Tests.Small.Unprefixed;

/// <summary>PanelHandler against a loopback panel found through its remote config chain (PanelHandler.RemoteConfigUrl).</summary>
public class PanelHandlerTests
{
    private static Loopback Start(string email)
    {
        // The route lambda captures this variable, not its value; it is filled in once the server
        // has a port, so the config replies carry the real address.
        var url = "";
        // The first config_urls entry is empty and must be skipped for b.json, whose panel_url has
        // a trailing slash and space that the tests expect to be trimmed to panel.Url.
        var panel = new Loopback(r => r.PathAndQuery switch
        {
            "/app-config.json" => Reply.Json($$"""{"config_urls":["", "{{url}}/b.json"]}"""),
            "/b.json" => Reply.Json($$"""{"panel_url":"{{url}}/ ","version":3}"""),
            "/api/v1/passport/auth/login" when r.Body.Contains(email) && r.Body.Contains("\"password\":\"pw\"") => Reply.Json("""{"data":{"auth_data":"Bearer 9|panel"}}"""),
            "/api/v1/passport/auth/login" => new Reply(422, """{"message":"邮箱或密码错误"}"""),
            "/api/v1/user/getSubscribe" when r.Headers["Authorization"] == "Bearer 9|panel" => Reply.Json("""{"data":{"token":"tok9","subscribe_url":"https://elsewhere.test/s/x"}}"""),
            "/s/tok9" => new Reply(200, Convert.ToBase64String(Encoding.UTF8.GetBytes("mierus://u:p@10.9.9.9?port=443#panel-node")), "text/plain"),
            _ => new Reply(404),
        });
        url = panel.Url;
        PanelHandler.RemoteConfigUrl = url + "/app-config.json";
        return panel;
    }

    [Fact]
    public async Task LoginFollowsTheRemoteConfigToThePanelAndKeepsTheSession()
    {
        using var panel = Start("p1@panel.test");
        Assert.Equal(panel.Url, await PanelHandler.ResolvePanelUrlAsync());

        // A wrong password gets HTTP 422, and LoginAsync is expected to return false together with
        // the server's message text.
        Assert.Equal((false, "邮箱或密码错误"), await PanelHandler.LoginAsync("p1@panel.test", "bad"));
        Assert.Equal((true, (string?)null), await PanelHandler.LoginAsync("p1@panel.test", "pw"));
        Assert.True(PanelHandler.IsLoggedIn);
        Assert.Equal((panel.Url, "p1@panel.test"), (PanelHandler.Session!.PanelUrl, PanelHandler.CurrentEmail));
        // The subscribe reply names another host, yet the expected URL is the panel's own host
        // plus /s/ and the returned token.
        Assert.Equal(panel.Url + "/s/tok9", await PanelHandler.GetSubscriptionUrlAsync());

        // With the remote config unreachable, the cached panel is used.
        PanelHandler.RemoteConfigUrl = "http://127.0.0.1:9/app-config.json";
        Assert.Equal(panel.Url, await PanelHandler.ResolvePanelUrlAsync());
    }

    [Fact]
    public async Task AnUnreachableFallbackConfigIsSkippedForTheNextOne()
    {
        using var panel = Start("p3@panel.test");
        // The chain's first entry is loopback port 9, where no server listens, so resolution must
        // fail over to the second entry on the panel.
        using var chain = new Loopback(r => r.PathAndQuery == "/app-config.json"
            ? Reply.Json($$"""{"config_urls":["http://127.0.0.1:9/a.json", "{{panel.Url}}/b.json"]}""")
            : new Reply(404));
        PanelHandler.RemoteConfigUrl = chain.Url + "/app-config.json";
        Assert.Equal(panel.Url, await PanelHandler.ResolvePanelUrlAsync());
    }

    [Fact]
    public async Task SubscriptionSyncImportsThePanelsServersAndLogoutRemovesThem()
    {
        var config = AppManager.Instance.Config;
        // SubIndexId is saved and put back after logout, so the shared config leaves this test as
        // it found it.
        var subIndex = config.SubIndexId;
        using var panel = Start("p2@panel.test");
        Assert.True((await PanelHandler.LoginAsync("p2@panel.test", "pw")).ok);
        try
        {
            // The callback does nothing. The sync is expected to store a sub item under
            // PanelHandler.SubId and one profile decoded from the base64 body.
            Assert.True(await PanelHandler.SyncSubscriptionAsync(config, (_, _) => Task.CompletedTask));
            Assert.Equal(panel.Url + "/s/tok9", (await AppManager.Instance.GetSubItem(PanelHandler.SubId))!.Url);
            Assert.Equal("panel-node", Assert.Single((await AppManager.Instance.ProfileItems(PanelHandler.SubId))!).Remarks);
        }
        finally
        {
            await PanelHandler.LogoutAsync(config);
            config.SubIndexId = subIndex;
        }
        Assert.False(PanelHandler.IsLoggedIn);
        // Logout is expected to delete the synced sub item as well as end the session.
        Assert.Null(await AppManager.Instance.GetSubItem(PanelHandler.SubId));
    }
}
