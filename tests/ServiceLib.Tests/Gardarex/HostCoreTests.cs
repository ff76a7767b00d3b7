/*
 * Runs the real core against loopback servers from the LoopbackServers fixture. Each test imports
 * vmess servers pointing at the fixture, under a fresh subscription id. The config is set to proxy
 * mode on a free inbound port with TUN off, and uses a routing without rules. Commands go through
 * a hosted control service or the connection service directly. The tests check live traffic
 * through the local proxy, availability checks after each change and failover to the working
 * server. Dispose reattaches the connection service to a fresh status bar, puts back the recheck
 * delay and proxy selection, and removes the routing and the imported servers.
 */
using System.Text;
using System.Text.Json.Nodes;
using GardarexHost;
using ServiceLib.Handler.Data;
using ServiceLib.Tests.Base;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Gardarex;

/// <summary>
/// GardarexHost's part played in-process: the app's main view model runs the real core (v2ray) for the
/// control commands, checks the server after each reload and fails over from a failed check.
/// </summary>
[Collection("Gardarex control")]
public sealed class HostCoreTests : IClassFixture<LoopbackServers>, IDisposable
{
    private static Config Config => AppManager.Instance.Config;
    private readonly LoopbackServers _servers;
    private readonly string _subId = Guid.NewGuid().ToString();
    private readonly RoutingItem _routing = new() { Id = "gx-host-" + Guid.NewGuid().ToString("N")[..8], Remarks = "gx host: all through the proxy" };
    private readonly StatusBarViewModel _status = StatusBarViewModel.Instance;
    /// <summary>
    /// The status bar's proxy selection is saved so Dispose can restore it after the constructor
    /// forces ForcedClear.
    /// </summary>
    private readonly int _selected = StatusBarViewModel.Instance.SystemProxySelected;
    private readonly HostControlUi _ui;
    private readonly MainWindowViewModel _main;

    public HostCoreTests(LoopbackServers servers)
    {
        _servers = servers;
        // This routing has no rules and is made active in ImportAsync.
        ConfigDbHandler.SaveRoutingItem(_routing).Wait();
        // as GardarexHost starts
        _status.SystemProxySelected = (int)ESysProxyType.ForcedClear;
        _ui = new HostControlUi(Config, _status, TextWriter.Null);
        _main = new MainWindowViewModel(null);
        GardarexConnectionService.Instance.Attach(Config, _status, _ui);
    }

    public void Dispose()
    {
        _main.Dispose();
        // the app's status bar goes back to no Gardarex connection, so other families' reloads run the core again
        GardarexConnectionService.Instance.Attach(Config, new StatusBarViewModel(null), _ui);
        // The failover test sets RecheckDelay to zero; it goes back to GardarexAutoSwitch.Confirm
        // here.
        GardarexConnectionService.Instance.RecheckDelay = GardarexAutoSwitch.Confirm;
        _status.SystemProxySelected = _selected;
        ConfigDbHandler.RemoveRoutingItem(_routing).Wait();
        ConfigHandler.RemoveServersViaSubid(_subId, false).Wait();
    }

    /// <summary>The servers, imported; the config (put back after the test) on loopback, switched off.</summary>
    private async Task<List<ProfileItem>> ImportAsync(params (string Name, int Port)[] servers)
    {
        // The inbound gets a free port searched from 41000, so the core's listener does not clash
        // with anything already running.
        Config.Inbound[0].LocalPort = Utils.GetFreePort(41000);
        Config.SpeedTestItem.SpeedPingTestUrl = _servers.Url("ping");
        Config.SpeedTestItem.SpeedTestTimeout = 3;
        (Config.SystemProxyItem.SysProxyType, Config.TunModeItem.EnableTun, Config.UiItem.GardarexPreferTun) = (ESysProxyType.ForcedClear, false, false);
        Config.UiItem.GardarexControl = EV2pnControlLevel.Control;
        // no rules: the loopback targets go through the server, whatever routing other tests left
        Config.RoutingBasicItem.RoutingIndexId = _routing.Id;
        // Each server is a vmess link whose base64 JSON names the fixture's id and the given port
        // on 127.0.0.1.
        var links = servers.Select(s => "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $$"""{"v":"2","ps":"{{s.Name}}","add":"127.0.0.1","port":"{{s.Port}}","id":"{{_servers.VmessId}}","aid":"0","net":"tcp","type":"none","tls":""}""")));
        Assert.Equal(servers.Length, await ConfigHandler.AddBatchServers(Config, string.Join("\n", links), _subId, false));
        // Imported profiles are put back in argument order by matching their remarks to names, so
        // the names must be unique.
        return (await AppManager.Instance.ProfileItems(_subId))!.OrderBy(p => servers.ToList().FindIndex(s => s.Name == p.Remarks)).ToList();
    }

    private async Task<int> PageBytesAsync()
    {
        // The client goes through the app's local proxy, so a successful download proves traffic
        // passed through the core.
        using var client = new HttpClient(new SocketsHttpHandler { Proxy = AppManager.Instance.GetLocalWebProxy() }) { Timeout = TimeSpan.FromSeconds(5) };
        return (await client.GetByteArrayAsync(_servers.Url("data"))).Length;
    }

    [Fact]
    public async Task ConnectUseAndDisconnectRunTheCoreAndEachAnswerSettlesOnTheCheck()
    {
        var names = ("gx-host-a-" + _subId[..6], "gx-host-b-" + _subId[..6]);
        var servers = await ImportAsync((names.Item1, _servers.VmessPort), (names.Item2, _servers.VmessPort));
        Config.IndexId = servers[0].IndexId;
        var folder = Path.Combine(Path.GetTempPath(), "gx-host-" + Guid.NewGuid().ToString("N"));
        using var service = GardarexControlService.Start(new GardarexControlApp(Config, _status, GardarexConnectionService.Instance, _ui), folder)!;
        var link = new GardarexControlLink(GardarexControlEndpoint.For(folder), () => false) { Folder = folder };

        var connect = await link.CallAsync("connect", new(), "cli");
        Assert.True(connect.Ok, connect.ErrorMessage);
        Assert.Equal(("proxy-connected", "Available"), (GardarexControlJson.String(connect.Data!["status"]!["verdict"]), GardarexControlJson.String(connect.Data!["status"]!["check"]!["state"])));
        // 256 KiB arriving through the proxy shows the connection carries data, not just that the
        // check passed.
        Assert.Equal(256 * 1024, await PageBytesAsync());
        var checkedAt = _status.AvailabilityCheckedAt;

        var use = await link.CallAsync("use", new JsonObject { ["server"] = names.Item2 }, "cli");
        Assert.True(use.Ok, use.ErrorMessage);
        Assert.Equal("proxy-connected", GardarexControlJson.String(use.Data!["status"]!["verdict"]));
        // Switching servers ran a fresh availability check, so the check time moved forward.
        Assert.True(_status.AvailabilityCheckedAt > checkedAt);
        Assert.Equal(servers[1].IndexId, Config.IndexId);
        Assert.Equal(256 * 1024, await PageBytesAsync());

        Assert.True((await link.CallAsync("disconnect", new(), "cli")).Ok);
        // Waits up to 5 s, in 50 polls of 100 ms, for the reload to finish before checking that
        // the core stopped.
        for (var i = 0; i < 50 && !_main.BlReloadEnabled; i++)
        {
            await Task.Delay(100);
        }
        Assert.False(CoreManager.Instance.IsCoreRunning);
    }

    [Fact]
    public async Task AFailedCheckThatFailsAgainMovesTheConnectionToTheFastestServer()
    {
        // The first server points at a free port where no fixture server was started, so its check
        // fails.
        var servers = await ImportAsync(("gx-host-dead", Utils.GetFreePort(46000)), ("gx-host-live", _servers.VmessPort));
        Config.IndexId = servers[0].IndexId;
        // With no recheck delay the failed check is retried at once, which leads to failover.
        GardarexConnectionService.Instance.RecheckDelay = TimeSpan.Zero;

        Assert.True(await GardarexConnectionService.Instance.ConnectAsync());
        // Polls for up to 60 s until the live server is active and available.
        for (var i = 0; i < 600 && !(Config.IndexId == servers[1].IndexId && _status.CurrentAvailability.IsAvailable); i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(servers[1].IndexId, Config.IndexId);
        Assert.True(_status.CurrentAvailability.IsAvailable);
        // Failover picked the live server by a measured delay, recorded as greater than zero.
        Assert.True(ProfileExManager.Instance.GetTestDelay(servers[1].IndexId) > 0);
    }
}
