/*
 * Runs the private API client, the login screen and the startup subscription updater against
 * Loopback nodes placed into PrivateApiService's own URL lists. The service is a singleton, so
 * each test instance captures its lists and the config's PrivateApiItem at construction, and
 * Dispose puts them back. Node answers ping, getconfig and login, with a hook for other paths. The
 * remaining tests check user-info state parsing, the captcha envelope, the password store and the
 * retry logic.
 */
using ReactiveUI.Primitives;
using ServiceLib.Services;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Small.Private;

/// <summary>
/// Private API client and its two consumers against loopback API nodes put into the service's
/// own node lists. One class: PrivateApiService is a singleton and the tests change its lists and
/// the app config's PrivateApiItem (restored after each test).
/// </summary>
public class PrivateTests : IDisposable
{
    private static Config Config => AppManager.Instance.Config;
    /// <summary>
    /// xUnit creates a new instance for each test, so these initializers capture the state just
    /// before that test runs.
    /// </summary>
    private readonly PrivateApiItem? _saved = Config.PrivateApiItem;
    private readonly List<string> _urls = [.. PrivateApiService.Instance.Urls];
    private readonly List<string> _updateUrls = [.. PrivateApiService.Instance.UpdateUrls];

    public void Dispose()
    {
        Config.PrivateApiItem = _saved;
        Point(PrivateApiService.Instance.Urls, _urls);
        Point(PrivateApiService.Instance.UpdateUrls, _updateUrls);
    }

    /// <summary>
    /// Clears and refills the service's own list object instead of replacing it, so the service
    /// sees the change.
    /// </summary>
    private static void Point(List<string> list, IEnumerable<string> urls)
    {
        list.Clear();
        list.AddRange(urls);
    }

    /// <summary>
    /// A loopback URL that the tests expect not to answer, so node selection has to skip it.
    /// </summary>
    private const string Dead = "http://127.0.0.1:9";
    private const string UrlConfig = """{"ret":1,"data":{"user_ticket":"https://t.test/ticket","user_buy":"","user_reg":"https://t.test/reg","user_reset":"https://t.test/reset"}}""";

    /// <summary>
    /// Login succeeds only when the JSON body holds the string "right"; otherwise it returns ret
    /// 445 with its message. Paths not listed go to the extra handler, or get 404.
    /// </summary>
    private static Loopback Node(Func<Seen, Reply>? more = null) => new(r => r.PathAndQuery switch
    {
        "/api/client/v3/Ping" => Reply.Json("{}"),
        "/api/client/v3/getconfig" => Reply.Json(UrlConfig),
        "/api/client/v4/login" when r.Body.Contains("\"right\"") => Reply.Json("""{"ret":1,"data":{"access_token":"tok2","subUrl":"https://s.test/1","user_ticket":"tk"}}"""),
        "/api/client/v4/login" => Reply.Json("""{"ret":445,"msg":"用户到期"}"""),
        _ => more?.Invoke(r) ?? new Reply(404),
    });

    [Fact]
    public async Task LoginPicksALiveNodeStoresTheSessionAndRenewsItWhenUserInfoIsRefused()
    {
        // User info is served only with the token issued by a successful login; any other token
        // gets 401.
        using var node = Node(r => r.Headers["Authorization"] == "Bearer tok2"
            ? Reply.Json("""{"ret":1,"data":{"account":"a@p.test","transfer_enable":1000,"u":"100","d":200,"expired_at":"2030-01-01 00:00:00"}}""")
            : new Reply(401, "{}"));
        Point(PrivateApiService.Instance.Urls, [Dead, node.Url]);
        Config.PrivateApiItem = new();

        // The first URL does not answer, so the loopback node is chosen. Its label carries its
        // position in the list, 2.
        Assert.True(await PrivateApiService.Instance.CheckUrlStatus());
        Assert.Equal(node.Url, PrivateApiService.Instance.CurrentUrl);
        Assert.Equal("备用 2", PrivateApiService.Instance.GetNodeLabel(node.Url));

        Assert.Equal((1, "登录成功"), await PrivateApiService.Instance.Login(Config, node.Url, "a@p.test", "right"));
        Assert.True(Config.PrivateApiItem.IsLoggedIn);
        // A successful login stores the token and the URL set from getconfig; UserReg comes from
        // UrlConfig.
        Assert.Equal(("tok2", "https://t.test/reg"), (Config.PrivateApiItem.AccessToken, Config.PrivateApiItem.UrlConfig.UserReg));

        Config.PrivateApiItem.AccessToken = "old";
        // With preserveLoginStateOnFailure, a refused login returns the server's ret and msg and
        // leaves the session logged in.
        var (ret, msg) = await PrivateApiService.Instance.Login(Config, node.Url, "a@p.test", "wrong", preserveLoginStateOnFailure: true);
        Assert.Equal((445, "用户到期", true), (ret, msg, Config.PrivateApiItem.IsLoggedIn));

        // The token is now "old", which the node refuses with 401. An Ok result means the service
        // got tok2 again and repeated the call. Used is u "100" + d 200 = 300.
        var info = await PrivateApiService.Instance.GetUserInfo(Config);
        Assert.Equal(EPrivateAccountState.Ok, info.State);
        Assert.Equal(300, info.Info.Used);
    }

    [Fact]
    public void AccountStatesFollowTheServersCodes()
    {
        // A 401 maps to Unauthorized regardless of the body.
        Assert.Equal(EPrivateAccountState.Unauthorized, PrivateUserInfoParser.Parse(401, "").State);
        Assert.Equal(EPrivateAccountState.Expired, PrivateUserInfoParser.Parse(200, """{"ret":445}""").State);
        // The same ret 446 gives TrafficExhausted with this message and Disabled without it, so
        // the message decides between them.
        Assert.Equal(EPrivateAccountState.TrafficExhausted, PrivateUserInfoParser.Parse(200, """{"ret":"446","msg":"流量已用完"}""").State);
        Assert.Equal(EPrivateAccountState.Disabled, PrivateUserInfoParser.Parse(200, """{"ret":446}""").State);
        Assert.Equal(EPrivateAccountState.NotActivated, PrivateUserInfoParser.Parse(200, """{"ret":0,"msg":"请先激活"}""").State);
        // ret 1 without data is not a usable answer and gives Failed, as does a 502.
        Assert.Equal(EPrivateAccountState.Failed, PrivateUserInfoParser.Parse(200, """{"ret":1}""").State);
        Assert.Equal(EPrivateAccountState.Failed, PrivateUserInfoParser.Parse(502, "").State);
    }

    [Fact]
    public async Task VersionCheckUsesTheFirstUpdateNodeThatAnswers()
    {
        // Answers only a query that carries tag=v2 and appverion=7.1, spelled as the client sends
        // them.
        using var node = new Loopback(r => r.PathAndQuery.StartsWith("/api/client/v3/version?tag=v2&appverion=7.1")
            ? Reply.Json("""{"ret":1,"data":{"appversion":"7.2","appmsg":"new","appdownload":"https://d.test/7.2","versionupdate":1}}""")
            : Reply.Json("{}"));
        Point(PrivateApiService.Instance.UpdateUrls, [Dead, node.Url]);
        var version = (await PrivateApiService.Instance.CheckVersion("7.1"))!;
        Assert.Equal(("7.2", 1), (version.AppVersion, version.VersionUpdate));
        // The update node that answered becomes the current one, after the first URL failed.
        Assert.Equal(node.Url, PrivateApiService.Instance.CurrentUpdateUrl);
    }

    [Fact]
    public void CaptchaChallengeIsReadFromTheLoginRefusal()
    {
        var envelope = PrivateApiEnvelope.Parse("""{"ret":"3","msg":"need captcha","retry_after":12.7,"data":{"captcha_required":true,"captcha":{"type":"image_captcha","fetch_api":"/api/captcha","params":["captcha_key","captcha_code"]}}}""")!;
        // ret "3" as a string is read as 3, and retry_after 12.7 becomes 12.
        Assert.Equal((3, 12), (envelope.Ret, envelope.RetryAfter));
        var failure = envelope.DataAs<PrivateLoginFailureData>()!;
        Assert.True(failure.CaptchaRequired && failure.Captcha!.IsSupported);
        Assert.False(new PrivateCaptchaField { Type = "recaptcha", FetchApi = "/x" }.IsSupported);

        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47 };
        // A base64 data URL decodes to its bytes, while a plain http URL gives null.
        Assert.Equal(png, new PrivateCaptchaChallenge { Img = "data:image/png;base64," + Convert.ToBase64String(png) }.ImageBytes());
        Assert.Null(new PrivateCaptchaChallenge { Img = "https://x.test/a.png" }.ImageBytes());
        // A body without ret does not parse as an envelope at all.
        Assert.Null(PrivateApiEnvelope.Parse("""{"msg":"no ret"}"""));
    }

    [Fact]
    public void CredentialStoreKeepsOneFormOfThePassword()
    {
        var item = new PrivateApiItem { Password = "legacy" };
        // Migration reports a change only on Windows, and the password can be read back on every
        // platform.
        Assert.Equal(OperatingSystem.IsWindows(), PrivateCredentialStore.MigrateLegacy(item));
        Assert.Equal("legacy", PrivateCredentialStore.GetPassword(item));

        PrivateCredentialStore.SetPassword(item, "s3cret");
        Assert.Equal("s3cret", PrivateCredentialStore.GetPassword(item));
        // After SetPassword exactly one of the plain and protected fields is set.
        Assert.True(item.Password is null ^ item.PasswordProtected is null);
        if (OperatingSystem.IsWindows()) Assert.DoesNotContain("s3cret", item.PasswordProtected);

        // An empty password clears the stored one, so GetPassword returns null.
        PrivateCredentialStore.SetPassword(item, "");
        Assert.Null(PrivateCredentialStore.GetPassword(item));
    }

    /// <summary>Completes when the observed sequence yields a value that passes, or ends.</summary>
    private sealed class Until<T>(Func<T, bool> pass) : IObserver<T>
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        /// the observer callback.
        /// </summary>
        public TaskCompletionSource Task { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void OnCompleted() => Task.TrySetResult();
        public void OnError(Exception error) => Task.TrySetException(error);
        public void OnNext(T value) { if (pass(value)) Task.TrySetResult(); }
    }

    [Fact]
    public async Task LoginScreenSignsInThroughTheChosenNodeAndClosesOnSuccess()
    {
        using var node = Node();
        Point(PrivateApiService.Instance.Urls, [node.Url]);
        Config.PrivateApiItem = new() { Username = "a@p.test", Password = "right" };
        var actions = new List<EViewAction>();
        var vm = new LoginViewModel((action, _) => { lock (actions) actions.Add(action); return Task.FromResult(true); });
        // The list has one entry ahead of the label of the single node.
        Assert.Equal(["自动", "备用 1"], vm.UrlNames);
        // The view model is filled in from the stored credentials.
        Assert.Equal(("a@p.test", "right"), (vm.Username, vm.Password));

        var ready = new Until<bool>(can => can);
        // Waits until CanExecute emits true, because executing before then would do nothing. The
        // wait is capped at 20 s.
        using (vm.LoginCommand.CanExecute.Subscribe(ready)) await ready.Task.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The predicate never passes, so this completes only when Execute's sequence ends or
        // fails.
        var done = new Until<RxVoid>(_ => false);
        using (vm.LoginCommand.Execute().Subscribe(done)) await done.Task.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("登录成功", vm.MsgStatus);
        Assert.Contains(EViewAction.CloseWindow, actions);
        Assert.True(Config.PrivateApiItem!.IsLoggedIn);
    }

    [Fact]
    public async Task StartupUpdateRunsOnlyWhileSignedInAndRetriesTransientFailures()
    {
        var config = new Config { PrivateApiItem = new() { IsLoggedIn = true } };
        config.GuiItem.UpdateSubscriptionsOnStartup = true;
        var delays = new List<TimeSpan>();
        // The injected delay only records the requested wait, so the test does not sleep.
        var updater = new StartupSubscriptionUpdater(d => { delays.Add(d); return Task.CompletedTask; });
        var updates = 0;
        // One subscription is disabled, and the enabled one has a URL with spaces around it.
        List<SubItem> subs = [new() { Id = "x", Enabled = false, Url = "https://a.test/s" }, new() { Id = "y", Enabled = true, Url = " https://b.test/s " }];

        Assert.True(await updater.RunAsync(config, Task.CompletedTask, () => Task.FromResult(subs), () => { updates++; return Task.CompletedTask; }));
        // One update ran, after exactly one recorded wait of 10 s.
        Assert.Equal((1, TimeSpan.FromSeconds(10)), (updates, delays.Single()));

        config.PrivateApiItem.IsLoggedIn = false;
        // A signed-out session makes RunAsync return false without calling the update.
        Assert.False(await new StartupSubscriptionUpdater(_ => Task.CompletedTask).RunAsync(config, Task.CompletedTask, () => Task.FromResult(subs), () => { updates++; return Task.CompletedTask; }));
        Assert.Equal(1, updates);

        // The first result is a failure marked for retry and the second a success, so the call
        // retries once and returns true.
        var results = new Queue<SubscriptionUpdateResult>([new(false, true), new(true, false)]);
        Assert.True(await updater.UpdateWithRetryAsync(() => Task.FromResult(results.Dequeue()), () => Task.CompletedTask));
        // A failure not marked for retry returns false.
        Assert.False(await updater.UpdateWithRetryAsync(() => Task.FromResult(new SubscriptionUpdateResult(false, false)), () => Task.CompletedTask));
        // When the extra callback returns false, a thrown exception gives false instead of
        // propagating.
        Assert.False(await updater.UpdateWithRetryAsync(() => throw new InvalidOperationException(), () => Task.CompletedTask, () => false));
    }
}
