/*
 * Runs the app's screen jobs through the same view-model and handler calls the views make, against
 * the shared AppManager config and database. Servers added by a test carry a per-instance
 * subscription id, so Dispose removes them in one call and restores the selected IndexId. View
 * records each host call and returns _answer, which lets a test decline a confirmation. Reloads
 * turns the status bar's next ReloadRequested into an awaitable task. Web-facing jobs are pointed
 * at AppLoopback routes, and each test restores the settings it changes in finally.
 */
using System.Collections.Concurrent;
using System.Text;
using ServiceLib.Tests.Base;
using ServiceLib.ViewModels;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Resx;

namespace ServiceLib.Tests.App;

/// <summary>
/// The Dalbedex screens' jobs, through the view-model and handler calls the views make.
/// </summary>
[Collection("App")]
public class AppJobTests : IDisposable
{
    private static Config Config => AppManager.Instance.Config;
    private readonly string _subId = Guid.NewGuid().ToString();
    private readonly string _oldIndexId = Config.IndexId;
    private readonly List<(EViewAction Action, object? Arg)> _viewCalls = [];
    private bool _answer = true;

    public void Dispose()
    {
        ConfigHandler.RemoveServersViaSubid(_subId, false).Wait();
        Config.IndexId = _oldIndexId;
    }

    private Task<bool> View(EViewAction action, object? arg)
    {
        _viewCalls.Add((action, arg));
        return Task.FromResult(_answer);
    }

    private static TaskCompletionSource Reloads(StatusBarViewModel vm)
    {
        var tcs = new TaskCompletionSource();
        // TrySetResult is used because later reloads would otherwise throw once the task has
        // completed.
        vm.ReloadRequested.AsObservable().Subscribe(_ => tcs.TrySetResult());
        return tcs;
    }

    private async Task<ProfileItem> AddServer(string remarks, EConfigType type = EConfigType.SOCKS)
    {
        var item = new ProfileItem { ConfigType = type, Remarks = remarks, Address = "127.0.0.1", Port = 1080, Subid = _subId, IsSub = false };
        // A result of 0 means the server was stored; the item's IndexId is then available to the
        // caller.
        Assert.Equal(0, await ConfigHandler.AddServer(Config, item));
        return item;
    }

    [Fact]
    public async Task ConnectSetsTheProxyModeAndTunModeRestartsTheCore()
    {
        var (oldType, oldTun) = (Config.SystemProxyItem.SysProxyType, Config.TunModeItem.EnableTun);
        try
        {
            // Tun is switched off first so that setting EnableTun below is a real change that
            // requests a reload.
            Config.TunModeItem.EnableTun = false;
            var vm = new StatusBarViewModel(null);
            // ForcedChange turns the set flag on and the clear flag off, and ForcedClear reverses
            // both and selects its own index, (int)ForcedClear.
            await vm.ChangeSystemProxyAsync(ESysProxyType.ForcedChange, false);
            Assert.Equal((ESysProxyType.ForcedChange, true, false), (Config.SystemProxyItem.SysProxyType, vm.BlSystemProxySet, vm.BlSystemProxyClear));
            await vm.ChangeSystemProxyAsync(ESysProxyType.ForcedClear, false);
            Assert.Equal((ESysProxyType.ForcedClear, false, true, (int)ESysProxyType.ForcedClear), (Config.SystemProxyItem.SysProxyType, vm.BlSystemProxySet, vm.BlSystemProxyClear, vm.SystemProxySelected));

            var reload = Reloads(vm);
            vm.EnableTun = true;
            await reload.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // LoadConfig reads the saved file, so this shows the tun change reached disk and not
            // only memory.
            Assert.True(ConfigHandler.LoadConfig().TunModeItem.EnableTun);
        }
        finally
        {
            // Both values are restored and then saved so that the file on disk matches them again.
            Config.SystemProxyItem.SysProxyType = oldType;
            Config.TunModeItem.EnableTun = oldTun;
            await ConfigHandler.SaveConfig(Config);
        }
    }

    [Fact]
    public async Task PickingARoutingMakesItTheActiveOneAndRestartsTheCore()
    {
        await ConfigHandler.InitRouting(Config);
        var old = await ConfigHandler.GetDefaultRouting(Config);
        try
        {
            var vm = new StatusBarViewModel(null) { SelectedRouting = old };
            var other = (await AppManager.Instance.RoutingItems())!.First(t => t.Id != old!.Id);
            // Setting SelectedRouting in the initializer starts a change, which is awaited before
            // reloads are counted so that it adds none.
            await vm.PendingRoutingChange;
            var reloads = 0;
            vm.ReloadRequested.AsObservable().Subscribe(_ => Interlocked.Increment(ref reloads));
            // As DalbedexSettingsView.CmbRouting_SelectionChanged: the status bar's pick, then the
            // view's own store, which may land before the pick is applied.
            for (var i = 0; i < 10; i++)
            {
                // The picks alternate starting with other, so the tenth pick (i = 9, odd) is old,
                // and that must be the stored default afterwards, with one reload for each pick.
                var pick = i % 2 == 0 ? other : old!;
                vm.SelectedRouting = pick;
                await ConfigHandler.SetDefaultRouting(Config, pick);
            }
            // The last pending change is awaited so that every queued pick has been applied before
            // the counts are read.
            await vm.PendingRoutingChange;
            Assert.Equal(10, reloads);
            Assert.Equal(old!.Id, (await ConfigHandler.GetDefaultRouting(Config))!.Id);
            Assert.True((await AppManager.Instance.GetRoutingItem(old.Id))!.IsActive);
        }
        finally
        {
            await ConfigHandler.SetDefaultRouting(Config, old!);
        }
    }

    [Fact]
    public async Task TrafficThroughTheAppsCoreReachesTheLiveStatistics()
    {
        using var servers = new LoopbackServers();
        var port = Utils.GetFreePort(41000);
        // The loop ends only when GetFreePort(port + 1) returns port + 1, meaning the next port is
        // also reported free; each retry starts its search at port + 2.
        while (Utils.GetFreePort(port + 1) != port + 1)
        {
            port = Utils.GetFreePort(port + 2);
        }
        Config.Inbound[0].LocalPort = port;
        // The vmess link is base64 of a JSON body naming the loopback server's port and id, with
        // the tcp transport.
        var link = "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $$"""{"v":"2","ps":"stats","add":"127.0.0.1","port":"{{servers.VmessPort}}","id":"{{servers.VmessId}}","aid":"0","net":"tcp"}"""));
        Assert.Equal(1, await ConfigHandler.AddBatchServers(Config, link, _subId, false));
        Config.IndexId = (await AppManager.Instance.ProfileItems(_subId))![0].IndexId;
        var seen = new ConcurrentQueue<ServerSpeedItem>();
        // Events are collected in a ConcurrentQueue because they may be raised off the test
        // thread.
        using var events = AppEvents.DispatcherStatisticsRequested.AsObservable().Subscribe(seen.Enqueue);

        using var main = new MainWindowViewModel(null);
        await main.Reload();
        LoopbackServers.WaitForPort(AppManager.Instance.GetLocalPort(EInboundProtocol.socks));
        using var client = new HttpClient(new SocketsHttpHandler { Proxy = AppManager.Instance.GetLocalWebProxy() });
        // Downloads repeat at most 20 times with 300 ms pauses until the summed proxy and direct
        // download counters reach 256 * 1024 = 262144 bytes.
        for (var i = 0; i < 20 && seen.Sum(s => s.ProxyDown + s.DirectDown) < 256 * 1024; i++)
        {
            await client.GetByteArrayAsync(servers.Url("data"));
            await Task.Delay(300);
        }
        Assert.True(seen.Sum(s => s.ProxyDown + s.DirectDown) >= 256 * 1024);
    }

    [Fact]
    public async Task AutomaticRoutingFollowsTheDetectedCountryOnce()
    {
        using var geo = new AppLoopback();
        geo.Routes["/geo"] = ("""{"cc":"IR"}""", null);
        var (oldProviders, oldAuto, oldCountry) = (DalbedexAutoRouting.Providers, Config.UiItem.DalbedexAutoRouting, Config.UiItem.DalbedexRoutingCountry);
        await ConfigHandler.InitRouting(Config);
        var old = await ConfigHandler.GetDefaultRouting(Config);
        try
        {
            // The first provider path has no route, so detection has to fall through to the
            // second, which answers cc IR.
            DalbedexAutoRouting.Providers = [(geo.Url("/missing"), "cc"), (geo.Url("/geo"), "cc")];
            Config.UiItem.DalbedexRoutingCountry = null;
            Config.UiItem.DalbedexAutoRouting = false;
            // With automatic routing off, the check changes nothing and returns false.
            Assert.False(await DalbedexAutoRouting.CheckAsync(Config));

            Config.UiItem.DalbedexAutoRouting = true;
            Assert.True(await DalbedexAutoRouting.CheckAsync(Config));
            Assert.EndsWith("Iran direct (Dalbedex)", (await ConfigHandler.GetDefaultRouting(Config))!.Remarks);
            // The country is stored in lower case, and a second check with it already set returns
            // false, so the routing switch happens only once.
            Assert.Equal("ir", Config.UiItem.DalbedexRoutingCountry);
            Assert.Equal("Iran", DalbedexAutoRouting.CountryName(Config));
            Assert.False(await DalbedexAutoRouting.CheckAsync(Config));
        }
        finally
        {
            (DalbedexAutoRouting.Providers, Config.UiItem.DalbedexAutoRouting, Config.UiItem.DalbedexRoutingCountry) = (oldProviders, oldAuto, oldCountry);
            await ConfigHandler.SetDefaultRouting(Config, old!);
        }
    }

    [Fact]
    public async Task PickingAServerMakesItTheDefaultAndRestartsTheCore()
    {
        var item = await AddServer("pick-me");
        var vm = new ProfilesViewModel(View);
        // The reload is watched on the shared StatusBarViewModel.Instance, where setting the
        // default server is expected to request it.
        var reload = Reloads(StatusBarViewModel.Instance);
        await vm.SetDefaultServer(item.IndexId);
        await reload.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(item.IndexId, Config.IndexId);
    }

    [Fact]
    public async Task RowMenuEditsSharesAndDeletesThroughTheHost()
    {
        var link = await AddServer("link");
        var custom = await AddServer("custom", EConfigType.Custom);
        var vm = new ProfilesViewModel(View);

        foreach (var item in new[] { link, custom })
        {
            vm.SelectedProfile = new ProfileItemModel { IndexId = item.IndexId };
            await vm.EditServerAsync();
        }
        // The Custom server opens AddServer2Window and the SOCKS server opens AddServerWindow, in
        // that order.
        Assert.Equal([EViewAction.AddServerWindow, EViewAction.AddServer2Window], _viewCalls.Select(c => c.Action));

        vm.SelectedProfile = new ProfileItemModel { IndexId = link.IndexId };
        await vm.ShareServerAsync();
        Assert.StartsWith("socks://", (string)_viewCalls.Last(c => c.Action == EViewAction.ShareServer).Arg!);

        // With _answer false the host declines the confirmation and the server stays; with true it
        // is removed.
        _answer = false;
        await vm.RemoveServerAsync();
        Assert.NotNull(await AppManager.Instance.GetProfileItem(link.IndexId));
        _answer = true;
        await vm.RemoveServerAsync();
        Assert.Null(await AppManager.Instance.GetProfileItem(link.IndexId));
    }

    [Fact]
    public async Task MovingAServerToAGroupMakesItTheUsersOwn()
    {
        var item = await AddServer("move");
        item.IsSub = true;
        var group = Guid.NewGuid().ToString();
        try
        {
            item.IsSub = false;
            await ConfigHandler.MoveToGroup(Config, [item], group);
            var moved = await AppManager.Instance.GetProfileItem(item.IndexId);
            Assert.Equal((group, false), (moved!.Subid, moved.IsSub));
        }
        finally
        {
            // The group has its own id, so the moved server is removed here rather than by
            // Dispose.
            await ConfigHandler.RemoveServersViaSubid(group, false);
        }
    }

    [Fact]
    public async Task UpdatingASubscriptionImportsItsServersAndItsQuota()
    {
        using var web = new AppLoopback();
        // Two SOCKS links with base64 credentials are joined by a newline, and the whole body is
        // base64-encoded again as the subscription content.
        var links = "socks://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("u:p")) + "@127.0.0.1:1081#s1\nsocks://"
            + Convert.ToBase64String(Encoding.UTF8.GetBytes("u:p")) + "@127.0.0.1:1082#s2";
        // The subscription-userinfo header carries the quota, and its total is expected to show up
        // in the SubItem's Memo.
        web.Routes["/sub"] = (Convert.ToBase64String(Encoding.UTF8.GetBytes(links)), new() { ["subscription-userinfo"] = "upload=1; download=2; total=30; expire=4102444800" });
        var sub = new SubItem { Id = _subId, Remarks = "app-sub", Url = web.Url("/sub") };
        Assert.Equal(0, await ConfigHandler.AddSubItem(Config, sub));
        await AddServer("keep-default");
        Config.IndexId = (await AppManager.Instance.ProfileItems(_subId))![0].IndexId;
        try
        {
            using var vm = new MainWindowViewModel(null);
            await vm.UpdateSubscriptionProcess(_subId, false);
            var names = (await AppManager.Instance.ProfileItems(_subId))!.Select(t => t.Remarks).ToList();
            Assert.Contains("s1", names);
            Assert.Contains("s2", names);
            Assert.Contains("total=30", (await AppManager.Instance.GetSubItem(_subId))!.Memo);
        }
        finally
        {
            // The subscription entry is deleted here; Dispose still removes any servers left with
            // this id.
            await ConfigHandler.DeleteSubItem(Config, _subId);
        }
    }

    [Fact]
    public async Task SubscriptionEditorNeedsRemarksAndStoresANewSubscription()
    {
        var vm = new SubEditViewModel(new SubItem { Enabled = true, Url = "http://127.0.0.1:9/sub" });
        // Saving without remarks is refused, and once remarks are set the new subscription is
        // stored with the given URL.
        Assert.False(await vm.SaveSubAsync());
        vm.SelectedSource.Remarks = "edited";
        Assert.True(await vm.SaveSubAsync());
        try
        {
            Assert.Equal("http://127.0.0.1:9/sub", (await AppManager.Instance.GetSubItem(vm.SelectedSource.Id))!.Url);
        }
        finally
        {
            await ConfigHandler.DeleteSubItem(Config, vm.SelectedSource.Id);
        }
    }

    [Fact]
    public async Task CustomConfigPageCopiesTheChosenFileAndSavesTheServer()
    {
        var file = Path.Combine(Path.GetTempPath(), $"my-config-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(file, """{"outbounds":[{"protocol":"freedom"}]}""");
        var vm = new AddServer2ViewModel(new ProfileItem { ConfigType = EConfigType.Custom, Subid = _subId }, View);
        // The file picker is answered with the temp file, so BrowseServerAsync copies it into the
        // config folder and names the server after it.
        vm.BrowseConfigFileInteraction.RegisterHandler(ctx => ctx.SetOutput(file));
        await vm.BrowseServerAsync();
        var copy = Utils.GetConfigPath(vm.SelectedSource.Address);
        try
        {
            Assert.Equal(await File.ReadAllTextAsync(file), await File.ReadAllTextAsync(copy));
            Assert.StartsWith("my-config-", vm.SelectedSource.Remarks);

            vm.CoreType = nameof(ECoreType.sing_box);
            await vm.SaveServerAsync();
            var saved = await AppManager.Instance.GetProfileItem(vm.SelectedSource.IndexId);
            Assert.Equal((vm.SelectedSource.Address, ECoreType.sing_box), (saved!.Address, saved.CoreType));
            // Exactly one host call is made in this test, the window close after a successful
            // save.
            Assert.Equal(EViewAction.CloseWindow, _viewCalls.Single().Action);
        }
        finally
        {
            File.Delete(copy);
            File.Delete(file);
        }
    }

    [Fact]
    public async Task CheckOnlyReportsTheNewestReleaseWithoutInstalling()
    {
        using var web = new AppLoopback();
        // The list holds a prerelease and a release, and the Xray row is expected to report the
        // non-prerelease v99.0.0.
        web.Routes["/releases"] = ("""[{"tag_name":"v99.1.0-beta","prerelease":true},{"tag_name":"v99.0.0","prerelease":false}]""", null);
        var info = CoreInfoManager.Instance.GetCoreInfo(ECoreType.Xray)!;
        var (oldUrl, oldProxy) = (info.ReleaseApiUrl, Config.CheckUpdateItem.UpdateViaProxy);
        try
        {
            info.ReleaseApiUrl = web.Url("/releases");
            var vm = new CheckUpdateViewModel(View) { EnableUpdateViaProxy = false };
            foreach (var m in vm.CheckUpdateModels)
            {
                m.IsSelected = m.CoreType == ECoreType.Xray;
            }
            await vm.CheckOnlyCmd.Execute().ToTask();
            var xray = vm.CheckUpdateModels.Single(m => m.CoreType == ECoreType.Xray);
            Assert.EndsWith("-> v99.0.0", xray.Remarks);
            // The geo-file row was not selected, so it gets no remark.
            Assert.Null(vm.CheckUpdateModels.Single(m => m.IsGeoFile).Remarks);
        }
        finally
        {
            (info.ReleaseApiUrl, Config.CheckUpdateItem.UpdateViaProxy) = (oldUrl, oldProxy);
        }
    }

    [Fact]
    public async Task AppRowReportsTheNewerReleaseDownloadsItAndNamesAMissingList()
    {
        using var web = new AppLoopback();
        var file = $"Dalbedex-{Guid.NewGuid():N}.zip";
        web.Routes["/releases"] = ($$"""[{"tag_name":"v99.1.0-beta","prerelease":true},{"tag_name":"v99.0.0","prerelease":false,"assets":[{"browser_download_url":"{{web.Url("/" + file)}}"}]}]""", null);
        web.Routes["/" + file] = ("package", null);
        Config.CheckUpdateItem.AppReleaseApiUrl = web.Url("/releases");
        var vm = new CheckUpdateViewModel(View) { EnableUpdateViaProxy = false };
        var app = vm.CheckUpdateModels.Single(m => m.CoreType == ECoreType.Dalbedex);
        foreach (var m in vm.CheckUpdateModels)
        {
            m.IsSelected = m == app;
        }
        // The part before the first + is the version the remark shows as the current one.
        var version = Utils.GetVersionInfo().Split('+')[0];
        try
        {
            // With pre-releases allowed the newest tag, v99.1.0-beta, is reported; without them
            // CheckUpdateCmd takes v99.0.0 and downloads its asset into the temp folder.
            app.IsCheckPreRelease = true;
            await vm.CheckOnlyCmd.Execute().ToTask();
            Assert.Equal($"Dalbedex: {version} -> v99.1.0-beta", app.Remarks);

            app.IsCheckPreRelease = false;
            await vm.CheckUpdateCmd.Execute().ToTask();
            Assert.Equal($"Dalbedex: {string.Format(ResUI.dalbedex_update_downloaded, Utils.GetTempPath(file))}", app.Remarks);
            Assert.Equal("package", await File.ReadAllTextAsync(Utils.GetTempPath(file)));

            // An empty release URL leads to the no-source remark.
            Config.CheckUpdateItem.AppReleaseApiUrl = "";
            await vm.CheckOnlyCmd.Execute().ToTask();
            Assert.Equal($"Dalbedex: {ResUI.dalbedex_update_no_source}", app.Remarks);
        }
        finally
        {
            File.Delete(Utils.GetTempPath(file));
        }
    }

    [Fact]
    public async Task BackupAndRestoreBringBackTheSettingsAndTheServers()
    {
        var item = await AddServer("backed-up");
        var zip = Path.Combine(Path.GetTempPath(), $"backup-{Guid.NewGuid():N}.zip");
        var old = Config.UiItem.DalbedexAccent;
        var vm = new BackupAndRestoreViewModel(null);
        try
        {
            // The accent is changed between backup and restore and the server is removed, so
            // restoring has to bring both back from the zip.
            Config.UiItem.DalbedexAccent = "#010203";
            await vm.LocalBackup(zip);
            Assert.Equal(ResUI.OperationSuccess, vm.OperationMsg);

            Config.UiItem.DalbedexAccent = "#FFFFFF";
            await ConfigHandler.RemoveServers(Config, [item]);
            await vm.LocalRestore(zip);
            Assert.Equal(ResUI.OperationSuccess, vm.OperationMsg);
            Assert.Equal("#010203", Config.UiItem.DalbedexAccent);
            // LoadConfig reads the file on disk, so this shows the restored accent was also saved.
            Assert.Equal("#010203", ConfigHandler.LoadConfig().UiItem.DalbedexAccent);
            Assert.Equal("backed-up", (await AppManager.Instance.GetProfileItem(item.IndexId))!.Remarks);

            // Restoring from a path that does not exist gives a message that starts with
            // OperationFailed.
            await vm.LocalRestore(Path.Combine(Path.GetTempPath(), "no-such-backup.zip"));
            Assert.StartsWith(ResUI.OperationFailed, vm.OperationMsg);
        }
        finally
        {
            Config.UiItem.DalbedexAccent = old;
            File.Delete(zip);
        }
    }
}
