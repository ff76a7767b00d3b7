using System.Net;
using System.Reflection;
using System.Text;
using RenveTraApi;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Builder;
using ServiceLib.Handler.Fmt;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services.CoreConfig;
using Xunit;

namespace LantaTix.Tests;

/// <summary>
/// The RenveTra plug-in's jobs through its own code, against the sign-in stand-in on loopback
/// (the API URLs come from the test renvetra.conf: a dead port first, then the stand-in).
/// </summary>
public sealed class LantaTixJobTests : IDisposable
{
    private const int ApiPort = 18650;
    /// <summary>
    /// One account with two packages. The second has an empty name and only a ralraria
    /// subscription, which is why its clash-meta fetch comes back empty and the integration names
    /// it "RenveTra pkg 1".
    /// </summary>
    private static readonly ServerSetup Setup = new()
    {
        MinVersion = "1.3.0",
        Accounts =
        [
            new Account
            {
                Email = "a@example.org", Password = "pw", Name = "A",
                Packages =
                [
                    new Package { Name = "One", NodeCount = 2, TrafficGB = 50, Subscriptions = { ["ralraria"] = "ss-links-of-one", ["clash-meta"] = "proxies: []" } },
                    new Package { Name = "", NodeCount = 1, Subscriptions = { ["ralraria"] = "ss-links-of-two" } },
                ],
            },
        ],
    };

    /// <summary>
    /// Not readonly, because the offline test disposes this server and puts a new one in its place.
    /// </summary>
    private RenveTraApiServer _api = new(ApiPort, Setup);
    private readonly HttpClient _http = new();

    public void Dispose()
    {
        _api.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// Logs in, then fetches both subscription kinds of each package by its index, turning a null
    /// fetch into an empty string. The result is the same CachedData the login window would hand
    /// over, so the package order must match the server's.
    /// </summary>
    private static async Task<CachedData> LoginAndCache(ApiClient api, string email, string password)
    {
        var result = await api.LoginAsync(email, password);
        Assert.True(result.Success, result.ErrorMessage);
        var data = new CachedData { Name = result.Data!.Name!, Email = result.Data.Email! };
        for (var i = 0; i < result.Data.Packages!.Count; i++)
        {
            var p = result.Data.Packages[i];
            data.Packages.Add(new CachedPackage
            {
                Name = p.Name, NodeCount = p.NodeCount, TrafficGB = p.TrafficGB,
                SubRalraRia = await api.FetchSubscriptionAsync(i, "ralraria") ?? "",
                SubClash = await api.FetchSubscriptionAsync(i, "clash-meta") ?? "",
            });
        }
        return data;
    }

    [Fact]
    public async Task ManualLoginFailsOverToTheAnsweringServerAndFetchesEachPackage()
    {
        using var api = new ApiClient();
        var wrong = await api.LoginAsync("a@example.org", "nope");
        // A wrong password still reaches the server, so ServerReachable is true while Success is
        // false; no subscription can be fetched before a successful login.
        Assert.Equal((false, true, "Invalid email or password"), (wrong.Success, wrong.ServerReachable, wrong.ErrorMessage));
        Assert.Null(await api.FetchSubscriptionAsync(0));

        var data = await LoginAndCache(api, "a@example.org", "pw");
        Assert.Equal(["ss-links-of-one", "ss-links-of-two"], data.Packages.Select(p => p.SubRalraRia));
        // The second package has no clash-meta subscription, so LoginAndCache stores "" for it.
        Assert.Equal(["proxies: []", ""], data.Packages.Select(p => p.SubClash));
        Assert.Equal("1.3.0", (await api.LoginAsync("a@example.org", "pw")).MinVersion);
    }

    [Fact]
    public async Task RepeatedFailuresNeedTheCaptchaShownInThePicture()
    {
        using var api = new ApiClient();
        // The failures use an upper-cased email, yet the next correct login is blocked, so the
        // failure count must apply to the same account regardless of case.
        for (var i = 0; i < 3; i++)
        {
            await api.LoginAsync("A@example.org", "bad");
        }
        var blocked = await api.LoginAsync("a@example.org", "pw");
        Assert.Equal((false, true), (blocked.Success, blocked.CaptchaRequired));

        var captcha = await api.GetCaptchaAsync();
        // The image is a data URI; the prefix is cut off before decoding, and bytes 1 to 3 of any
        // PNG file read "PNG".
        var png = Convert.FromBase64String(captcha!.Image!["data:image/png;base64,".Length..]);
        Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
        Assert.Equal("Invalid captcha", (await api.LoginAsync("a@example.org", "pw", captcha.CaptchaId, "xxxx")).ErrorMessage);

        captcha = await api.GetCaptchaAsync();
        var ok = await api.LoginAsync("a@example.org", "pw", captcha!.CaptchaId, _api.CaptchaAnswers[captcha.CaptchaId!]);
        Assert.True(ok.Success, ok.ErrorMessage);
    }

    [Fact]
    public async Task OfflineOnlyAValidCacheIsAccepted()
    {
        _api.Dispose();
        using var api = new ApiClient();
        var offline = await api.LoginAsync("a@example.org", "pw");
        Assert.Equal((false, false), (offline.Success, offline.ServerReachable));

        // A cache whose only package has no subscription text and no nodes is refused by Save.
        Assert.False(SubCacheManager.Save(new CachedData { Packages = [new CachedPackage { Name = "empty" }] }));
        var cache = new CachedData { Name = "A", Packages = [new CachedPackage { Name = "One", NodeCount = 2, SubRalraRia = "x" }] };
        Assert.True(SubCacheManager.Save(cache));
        Assert.True(SubCacheManager.HasCache);
        Assert.True(SubCacheManager.IsValid(SubCacheManager.Load()));
        // Replaces the disposed server, so Dispose stops a running one as in the other tests.
        _api = new RenveTraApiServer(ApiPort, Setup);
    }

    [Fact]
    public async Task SavedCredentialsLogInAgainOnWindowsAndAreUnavailableElsewhere()
    {
        // The credential store works only on Windows; elsewhere Save throws and Load gives null.
        if (!OperatingSystem.IsWindows())
        {
            Assert.Throws<PlatformNotSupportedException>(() => CredentialStore.Save("a@example.org", "pw"));
            Assert.Null(CredentialStore.Load());
            return;
        }
        CredentialStore.Save("a@example.org", "pw");
        var saved = CredentialStore.Load()!;
        using var api = new ApiClient();
        Assert.True((await api.LoginAsync(saved.Email, saved.Password)).Success);
        // Deleting leaves no saved credentials behind for later runs, which the final Load
        // confirms.
        CredentialStore.Delete();
        Assert.Null(CredentialStore.Load());
    }

    [Fact]
    public async Task StartRunsTheLoginGateAndServesEachPackageLocally()
    {
        // A login that returns null stands for the window closed without signing in; Run then
        // returns null, but the custom-scheme hook is still installed, as the next assertion
        // checks.
        LoginWindow.Login = () => null;
        Assert.Null(RenveTraIntegration.Run());
        Assert.Equal(RenveTraHookRegistry.ResolveCustomScheme, Hooks.TryResolveCustomScheme);

        using var api = new ApiClient();
        var data = await LoginAndCache(api, "a@example.org", "pw");
        LoginWindow.Login = () => data;
        var started = RenveTraIntegration.Run()!;
        try
        {
            Assert.Equal(["One", "RenveTra pkg 1"], started.Subscriptions.Select(s => s.Name));
            Assert.Equal("ss-links-of-one", await _http.GetStringAsync(started.Subscriptions[0].RalraRiaUrl));
            Assert.Equal("proxies: []", await _http.GetStringAsync(started.Subscriptions[0].ClashUrl));
            Assert.Equal("ss-links-of-two", await _http.GetStringAsync(started.Subscriptions[1].RalraRiaUrl));
            // Package 1 has no clash-meta text and package 7 does not exist; both give 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("http://127.0.0.1:9527/sub/1?type=clash-meta")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("http://127.0.0.1:9527/sub/7")).StatusCode);
            using var second = new LocalHttpServer();
            // The running server still holds the port, so a second one cannot start.
            Assert.False(second.Start(data));
        }
        finally
        {
            // Shutdown frees the port, and the login double is reset for the other tests.
            RenveTraIntegration.Shutdown();
            LoginWindow.Login = null;
        }
    }

    [Fact]
    public async Task ReconcileKeepsOneSubscriptionPerPackage()
    {
        var config = AppManager.Instance.Config;
        // The shared config may hold local-sub entries from earlier tests or runs; they are
        // deleted so the counts below are exact.
        foreach (var old in (await AppManager.Instance.SubItems())!.Where(s => s.Url.StartsWith("http://127.0.0.1:9527/sub")))
        {
            await ConfigHandler.DeleteSubItem(config, old.Id);
        }
        // Package 0 appears twice (clash-meta and ralraria URLs), one URL cannot be parsed, and
        // package 5 has no matching subscription.
        var first = new SubItem { Remarks = "old name", Url = "http://127.0.0.1:9527/sub/0?type=clash-meta" };
        var dup = new SubItem { Remarks = "dup", Url = "http://127.0.0.1:9527/sub/0?type=ralraria" };
        var corrupt = new SubItem { Remarks = "corrupt", Url = "http://127.0.0.1:9527/subX" };
        var orphan = new SubItem { Remarks = "orphan", Url = "http://127.0.0.1:9527/sub/5?type=ralraria" };
        foreach (var s in new[] { first, dup, corrupt, orphan })
        {
            await ConfigHandler.AddSubItem(config, s);
        }
        List<SubInfo> subs =
        [
            new() { Name = "One", RalraRiaUrl = "http://127.0.0.1:9527/sub/0?type=ralraria" },
            new() { Name = "Two", RalraRiaUrl = "http://127.0.0.1:9527/sub/1?type=ralraria" },
        ];
        await SubscriptionReconciler.Reconcile(config, subs);
        var managed = (await AppManager.Instance.SubItems())!.Where(s => s.Url.StartsWith("http://127.0.0.1:9527/sub")).ToList();
        // Reconcile renamed the first entry to "One", dropped the duplicate and the corrupt entry,
        // added "Two", and left the orphan untouched.
        Assert.Equal(["One", "Two", "orphan"], managed.Select(s => s.Remarks).Order(StringComparer.Ordinal));
        // The first entry keeps its Id while its URL is switched to the ralraria one.
        Assert.Equal(subs[0].RalraRiaUrl, managed.Single(s => s.Id == first.Id).Url);

        // A second run changes nothing, leaving exactly the same three entries.
        await SubscriptionReconciler.Reconcile(config, subs);
        Assert.Equal(3, (await AppManager.Instance.SubItems())!.Count(s => s.Url.StartsWith("http://127.0.0.1:9527/sub")));
    }

    [Fact]
    public async Task PluginLinksImportAndTheirParametersReachTheSingboxConfig()
    {
        Hooks.RegisterToServiceLib();
        var config = AppManager.Instance.Config;
        // The user part is base64 of "method:password", from which both links get their
        // Shadowsocks method and password.
        var user = Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-128-gcm:secret"));
        var subId = Guid.NewGuid().ToString();
        // The subscription id in the remarks keeps these servers apart from any others in the
        // shared config.
        var links = $"shadow-tls://{user}@127.0.0.1:8443?host=cdn.example.org&password=stpw&version=2#st-{subId}\n"
            + $"ss-v2ray://{user}@127.0.0.1:8444?host=ws.example.org&path=/ws&tls=true#sv-{subId}";
        Assert.Equal(2, await ConfigHandler.AddBatchServers(config, links, subId, false));
        // A malformed link yields no profile, and the message begins with its scheme.
        Assert.Null(FmtHandler.ResolveConfig("shadow-tls://bad@@", out var msg));
        Assert.StartsWith("shadow-tls:", msg);

        var items = (await AppManager.Instance.ProfileItems(subId))!.OrderBy(t => t.Port).ToList();
        Assert.All(items, t => Assert.Equal((EConfigType.Shadowsocks, ECoreType.sing_box, "aes-128-gcm", "secret"),
            (t.ConfigType, t.CoreType, t.GetProtocolExtra().SsMethod, t.Password)));

        var outbounds = new List<System.Text.Json.Nodes.JsonNode?>();
        foreach (var item in items)
        {
            // Each profile gets its own sing-box config; the outbounds of all of them are
            // collected.
            var (context, _) = await CoreConfigContextBuilder.Build(config, item, false, false);
            var json = System.Text.Json.Nodes.JsonNode.Parse(new CoreConfigSingboxService(context!).GenerateClientConfigContent().Data!.ToString()!)!;
            outbounds.AddRange(json["outbounds"]!.AsArray());
        }
        var shadowTls = outbounds.Single(o => (string?)o!["type"] == "shadowtls");
        // The shadow-tls link's host, password and version land in the shadowtls outbound's
        // tls.server_name, password and version.
        Assert.Equal(("cdn.example.org", "stpw", 2), ((string?)shadowTls!["tls"]!["server_name"], (string?)shadowTls["password"], (int)shadowTls["version"]!));
        // Another outbound detours through the shadowtls tag, chaining the Shadowsocks server
        // through it.
        Assert.Contains(outbounds, o => (string?)o!["detour"] == (string?)shadowTls["tag"]);
        // The ss-v2ray parameters become one v2ray-plugin option string: websocket mode, tls, then
        // host and path.
        Assert.Contains(outbounds, o => (string?)o!["plugin"] == "v2ray-plugin" && (string?)o["plugin_opts"] == "mode=websocket;tls;host=ws.example.org;path=/ws");
        await ConfigHandler.RemoveServersViaSubid(subId, false);
    }

    [Fact]
    public void AParamsFileLockedAtFirstLoadKeepsItsEntriesOnTheNextSave()
    {
        var keep = PluginParamsStore.Fingerprint("keep.example.org", 443, "keep");
        PluginParamsStore.Save(keep, new PluginParams { SsV2ray = new SsV2rayPluginParams { Host = "keep.example.org" } });
        // Forget the loaded store, as in a new process.
        var cache = typeof(PluginParamsStore).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static)!;
        cache.SetValue(null, null);
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RenveTraConfig.AppDataSubdir, "renvetra_plugin_params.json");
        // Opening the file with FileShare.None makes the store's load fail, so Get finds nothing.
        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Null(PluginParamsStore.Get(keep));
        }
        // Saving after that failed load, then reloading, shows the earlier "keep" entry was
        // written back along with the new one.
        PluginParamsStore.Save(PluginParamsStore.Fingerprint("new.example.org", 443, "new"), new PluginParams { ShadowTls = new ShadowTlsParams() });
        cache.SetValue(null, null);
        Assert.Equal("keep.example.org", PluginParamsStore.Get(keep)?.SsV2ray?.Host);
    }
}
