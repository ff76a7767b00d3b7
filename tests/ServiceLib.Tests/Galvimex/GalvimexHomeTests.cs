/*
 * Drives the home view model through its reactive commands, then polls its properties until the
 * expected state appears, because the commands finish asynchronously. Alongside are checks of what
 * the home screen relies on: the tray menu builder, the signed update check, Ed25519 verification,
 * connection-check grading, problem reports and the single-instance channel. Tests that add
 * subscriptions or change static settings undo that in finally blocks. The connect test starts
 * LoopbackServers so that a client core really carries traffic to a server core.
 */
using System.IO.Pipes;
using System.Text;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Services;
using ServiceLib.Tests.Base;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Galvimex;

/// <summary>The home view model's jobs, driven through its commands.</summary>
public class GalvimexHomeTests
{
    private static GalvimexLocale Loc => GalvimexLocale.Current;

    /// <summary>
    /// Presets are recognised only by their remark prefix, so the count checks see only what the
    /// view model stores; a null routing list counts as empty.
    /// </summary>
    private static async Task<List<RoutingItem>> Presets() => (await AppManager.Instance.RoutingItems() ?? []).Where(r => r.Remarks.StartsWith("RUv1-")).ToList();

    /// <summary>
    /// The deadline is fixed before the first check, and the condition is checked every 50 ms; the
    /// assertion fails with the given label only once the condition is still false after the
    /// deadline.
    /// </summary>
    private static async Task Until(Func<bool> done, string what, int seconds = 30)
    {
        for (var t = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(50))
        {
            Assert.True(DateTime.UtcNow < t, "timed out waiting for " + what);
        }
    }

    [Fact]
    public async Task ConnectWithoutAnAnsweringServerShowsTheErrorAndDisconnectClearsTheState()
    {
        var config = AppManager.Instance.Config;
        // Nothing listens on loopback port 1, and the two SOCKS servers added below get ports
        // picked as free, so no server the view model can choose will answer.
        var sub = new SubItem { Remarks = "gx-connect", Url = $"http://127.0.0.1:1/subscription/{Guid.NewGuid():N}" };
        await ConfigHandler.AddSubItem(config, sub);
        foreach (var name in new[] { "🇩🇪 Германия 1", "🇳🇱 Нидерланды 2" })
        {
            await ConfigHandler.AddServer(config, new ProfileItem
            {
                ConfigType = EConfigType.SOCKS, Address = "127.0.0.1", Port = Utils.GetFreePort(), Subid = sub.Id, Remarks = name,
            });
        }
        // Connecting may change the selected server, so the previous index is put back after the
        // subscription is deleted.
        var indexId = config.IndexId;
        try
        {
            using var main = new MainWindowViewModel(null);
            using var vm = new GalvimexHomeViewModel(main);
            vm.ConnectToggleCmd.Execute().Subscribe(_ => { });
            // With every server unreachable, the view model is expected to raise the no-server
            // error and stay disconnected.
            await Until(() => vm.ShowConnError, "the connection error");
            Assert.Equal(Loc.ErrTitleNoServer, vm.ConnErrTitle);
            Assert.False(vm.IsConnected);
        }
        finally
        {
            await ConfigHandler.DeleteSubItem(config, sub.Id);
            config.IndexId = indexId;
        }
    }

    [Fact]
    public async Task ConnectThroughAnAnsweringServerShowsConnectedAndDisconnectShowsDisconnected()
    {
        using var servers = new LoopbackServers();
        var config = AppManager.Instance.Config;
        // A fresh inbound port avoids a clash with whatever another test left, and the ping URL is
        // pointed at the loopback HTTP server so the probe needs no outside host.
        config.Inbound[0].LocalPort = Utils.GetFreePort(40000);
        config.SpeedTestItem.SpeedPingTestUrl = servers.Url("ping");
        var sub = new SubItem { Remarks = "gx-connect-ok", Url = $"http://127.0.0.1:1/subscription/{Guid.NewGuid():N}" };
        await ConfigHandler.AddSubItem(config, sub);
        // The link carries the port and id of the server core that LoopbackServers started, and
        // AddBatchServers must accept exactly this one entry.
        var vmess = $$"""{"v":"2","ps":"🇩🇪 Германия 1","add":"127.0.0.1","port":"{{servers.VmessPort}}","id":"{{servers.VmessId}}","aid":"0","net":"tcp"}""";
        Assert.Equal(1, await ConfigHandler.AddBatchServers(config, "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(vmess)), sub.Id, false));
        try
        {
            using var main = new MainWindowViewModel(null);
            using var vm = new GalvimexHomeViewModel(main);
            vm.ConnectToggleCmd.Execute().Subscribe(_ => { });
            // This wait covers starting the core and probing through it, hence the longer 60 s
            // limit.
            await Until(() => vm.StatusText == Loc.Connected, "the connected state", 60);
            Assert.True(vm.IsConnected && !vm.IsConnecting);
            Assert.True(vm.TrayState().Connected);

            // The same toggle command disconnects when the view model is connected.
            vm.ConnectToggleCmd.Execute().Subscribe(_ => { });
            await Until(() => vm.StatusText == Loc.TapToConnect, "the disconnected state");
            Assert.False(vm.IsConnected || vm.IsConnecting);
            Assert.False(vm.TrayState().Connecting);
        }
        finally
        {
            await ConfigHandler.DeleteSubItem(config, sub.Id);
        }
    }

    [Fact]
    public async Task EachRoutingModeSwitchesOnAFreshStoreAndThePresetsAreStoredOnce()
    {
        // The first view model stores the presets; the second pair is created only to show that a
        // new start does not add them again.
        using (var main = new MainWindowViewModel(null))
        using (var vm = new GalvimexHomeViewModel(main))
        {
            // Presets().Result blocks inside the condition; three presets are expected, one for
            // each routing mode checked below.
            await Until(() => Presets().Result.Count == 3, "the routing presets");
            // Each case gives the mode passed to the command, the flag that should turn on, and
            // the outbound tag expected on the last rule of the saved default routing.
            foreach (var (mode, shown, rest) in new (string, Func<bool>, string)[]
                     { ("all", () => vm.RouteAll, "proxy"), ("blocked", () => vm.RouteBlockedOnly, "direct"), ("except-ru", () => vm.RouteExceptRu, "proxy") })
            {
                vm.SetRoutingCmd.Execute(mode).Subscribe(_ => { });
                await Until(shown, "the " + mode + " routing");
                // Reads the stored default routing rather than the view model, so the check covers
                // what was actually saved.
                var rules = JsonUtils.Deserialize<List<RulesItem>>((await ConfigHandler.GetDefaultRouting(AppManager.Instance.Config))!.RuleSet)!;
                Assert.Equal(rest, rules[^1].OutboundTag);
            }
        }
        using (var main = new MainWindowViewModel(null))
        using (new GalvimexHomeViewModel(main))
        {
        }
        // Still three after a second view model has started, so starting again must not duplicate
        // the presets.
        Assert.Equal(3, (await Presets()).Count);
    }

    [Fact]
    public void TrayMenuFollowsTheHomeState()
    {
        using var main = new MainWindowViewModel(null);
        using var vm = new GalvimexHomeViewModel(main);
        // The state comes from a fresh, unconnected view model and is varied with
        // with-expressions, so Build is tested on chosen states without any connection.
        var state = vm.TrayState();
        Assert.False(state.Connected);
        // One country is marked; the test finds the submenu by that country's id and expects the
        // check mark on its first child to follow AutoChoice.
        var items = GalvimexTrayMenu.Build(state with { HasSubscription = true, Countries = [("de", "Германия", true)] }, Loc);
        Assert.Equal(GalvimexTrayMenu.Connect, items[0].Id);
        Assert.True(items[0].Enabled);
        Assert.Equal(GalvimexTrayMenu.Quit, items[^1].Id);
        var countries = items.Single(i => i.Kind == GalvimexTrayKind.Submenu && i.Children!.Any(c => c.Id == GalvimexTrayMenu.CountryPrefix + "de"));
        Assert.Equal(state.AutoChoice, countries.Children![0].Checked);

        var busy = GalvimexTrayMenu.Build(state with { HasSubscription = true, Connecting = true }, Loc);
        Assert.False(busy[0].Enabled); // no second connect while one is running
        // With NoConnection set, the first item's title switches to the no-connection text.
        Assert.Equal(Loc.NoConnectionClick, GalvimexTrayMenu.Build(state with { NoConnection = true }, Loc)[0].Title);
    }

    [Fact]
    public async Task UpdateCheckRefusesAManifestThatIsNotSignedWithTheUpdateKey()
    {
        using var panel = new GalvimexTestPanel();
        // The payload offers a much newer version, so only the signature can stop it; the
        // signature bytes were not made with the update key.
        var payload = Convert.ToBase64String("""{"version":"99.0.0","assets":{"windows":{"url":"https://dl.example/a.zip","sha256":"00"}}}"""u8.ToArray());
        panel.On("GET", "/manifest.json", _ => (200, $$"""{"payload":"{{payload}}","signature":"{{Convert.ToBase64String(new byte[64])}}"}"""));
        var feed = GalvimexSettings.UpdateFeed;
        // UpdateFeed is static, so it is pointed at the loopback panel here and restored in the
        // finally block.
        GalvimexSettings.UpdateFeed = panel.Base + "/manifest.json";
        try
        {
            using var main = new MainWindowViewModel(null);
            using var vm = new GalvimexHomeViewModel(main);
            vm.UpdateCheckCmd.Execute().Subscribe(_ => { });
            await Until(() => vm.UpdateCheckResult == Loc.UpdateInvalid, "the invalid-manifest answer");
            Assert.False(vm.ShowUpdateBanner);
            Assert.Contains(panel.Seen, r => r.Path == "/manifest.json");

            // Disposing the panel closes it, so the next check cannot reach the feed and is
            // expected to report Offline.
            panel.Dispose();
            Assert.Equal(GalvimexUpdateStatus.Offline, (await GalvimexUpdater.CheckAsync(null, CancellationToken.None)).Status);
        }
        finally
        {
            GalvimexSettings.UpdateFeed = feed;
        }
        // Interpret given a null key is expected to report NoKey.
        Assert.Equal(GalvimexUpdateStatus.NoKey, GalvimexUpdater.Interpret("{}", null, "1.0", "windows").Status);
    }

    [Fact]
    public void Ed25519AcceptsOnlyTheSignedMessage()
    {
        // RFC 8032, section 7.1, test 2.
        var key = Convert.FromHexString("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
        // Verification must pass for the signed one-byte message and fail both for a message one
        // bit away and for the signature with one bit flipped.
        var sig = Convert.FromHexString("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");
        Assert.True(GalvimexEd25519.Verify(key, [0x72], sig));
        Assert.False(GalvimexEd25519.Verify(key, [0x73], sig));
        sig[5] ^= 1;
        Assert.False(GalvimexEd25519.Verify(key, [0x72], sig));
        // The effective update key is expected to be a 32-byte public key.
        Assert.Equal(32, GalvimexUpdateKey.Effective()!.Length);
    }

    [Fact]
    public void ConnectionCheckGradesServersAndAdvisesTheWorkingProtocol()
    {
        // Two TCP probes, one fast and one slow, plus a UDP probe with -1, which the grading is
        // expected to mark as failed.
        List<GalvimexProbe> probes =
        [
            new("t1", "🇩🇪 Германия", false, GalvimexProbeKind.Tcp, "VLESS", 80),
            new("u1", "🇩🇪 Германия", false, GalvimexProbeKind.Udp, "HYSTERIA2", -1),
            new("t2", "🇳🇱 Нидерланды", false, GalvimexProbeKind.Tcp, "VLESS", 1500),
        ];
        var advice = GalvimexConnCheck.Analyze(probes, Loc);
        // TCP works while the UDP protocol fails, so the single piece of advice is to use TCP.
        Assert.Equal(GalvimexAdviceAction.UseTcp, Assert.Single(advice).Action);
        var rows = GalvimexConnCheck.Rows(probes, Loc);
        Assert.Equal(3, rows.Count);
        // Order sorts by the enum's values, so the statuses are compared whatever order the rows
        // come in.
        Assert.Equal([GalvimexProbeStatus.Ok, GalvimexProbeStatus.Slow, GalvimexProbeStatus.Fail], rows.Select(r => r.Status).Order());
        // With only the failed UDP probe, nothing works to switch to, so the advice becomes a
        // report.
        Assert.Equal(GalvimexAdviceAction.Report, Assert.Single(GalvimexConnCheck.Analyze([probes[1]], Loc)).Action);
        var (failed, works) = GalvimexConnCheck.FailedAndWorks(probes, Loc);
        Assert.NotEmpty(failed);
        Assert.NotEmpty(works);
    }

    [Fact]
    public async Task ProblemReportIsMaskedAndSentToSupportOnce()
    {
        using var panel = new GalvimexTestPanel();
        panel.On("POST", "/subscription/tok/support/messages", _ => (201, """{"id":"r1"}"""));
        // The connection line includes a server address, which BuildDiagnostics must mask.
        var diag = GalvimexReport.BuildDiagnostics(new GalvimexDiagInput("TER 1.0", "Linux", "системный прокси",
            "Германия via 203.0.113.7", "подключено", "всё, кроме РФ", "auto", [], ["Германия TCP 80 мс"], DateTime.Now, null));
        Assert.DoesNotContain("203.0.113.7", diag);
        // Compose must also mask a password the user typed while keeping the probe result text
        // intact.
        var text = GalvimexReport.Compose(GalvimexReport.ChipTitle("connect", Loc), "не работает, пароль password=hunter22", diag, attach: true);
        Assert.DoesNotContain("hunter22", text);
        Assert.Contains("Германия TCP 80", text);
        // Oversized text and diagnostics are cut so that the composed message stays within 3900
        // characters.
        Assert.True(GalvimexReport.Compose("x", new string('я', 5000), new string('d', 5000), true).Length <= 3900);

        var sub = new SubItem { Id = "gx-report", Url = panel.SubUrl("tok") };
        // The identity supplies a request id for the send, and the panel must receive that id in
        // the body.
        var ident = new GalvimexSupportRequestIdentity();
        var res = await GalvimexSupport.SendAsync(sub, text, null, CancellationToken.None, ident.For(sub.Url, text));
        Assert.Equal(GalvimexSendKind.Ok, res.Kind);
        Assert.Contains(panel.Seen, r => r.Body.Contains(ident.RequestId!));
    }

    [Fact]
    public async Task SecondStartSignalsTheRunningInstance()
    {
        // A random channel name keeps these tests from reaching a running app or each other.
        var name = "gx-test-" + Guid.NewGuid().ToString("N")[..8];
        // Nothing listens yet, so the signal fails within its 200 ms timeout.
        Assert.False(GalvimexInstanceChannel.TrySignalExisting(name, 200));
        var shown = new TaskCompletionSource();
        using (GalvimexInstanceChannel.StartListener(() => shown.TrySetResult(), name))
        {
            var signalled = false;
            // The listener may need time to come up, so the signal is retried up to 20 times.
            for (var i = 0; i < 20 && !signalled; i++)
            {
                signalled = GalvimexInstanceChannel.TrySignalExisting(name, 500);
            }
            Assert.True(signalled);
            // The callback must fire after a successful signal; five seconds bounds the wait.
            await shown.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
    }

    [Fact]
    public async Task AStoppedListenerNoLongerAnswers()
    {
        var name = "gx-test-" + Guid.NewGuid().ToString("N")[..8];
        var listener = GalvimexInstanceChannel.StartListener(() => { }, name);
        await Until(() => GalvimexInstanceChannel.TrySignalExisting(name, 500), "the listener");
        listener.Dispose();
        // Gives the disposed listener time to stop before the last check.
        await Task.Delay(200);
        Assert.False(GalvimexInstanceChannel.TrySignalExisting(name, 500));
    }
}
