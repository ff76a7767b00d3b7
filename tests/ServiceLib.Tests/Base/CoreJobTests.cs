/*
 * Each test imports share links under a subscription id of its own, so the constructor and Dispose
 * bracket every test. The constructor moves the first inbound to a free port, points the ping URL
 * at the loopback fixture and shortens the speed-test timeout. Dispose stops the statistics poll
 * and the core, restores those three values, saves the config and removes every server filed under
 * that subscription id. Tests that change the default server or create subscriptions undo those
 * changes in their own finally blocks.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using ServiceLib.Handler.Builder;
using ServiceLib.Services;

namespace ServiceLib.Tests.Base;

/// <summary>
/// The jobs of the base services against a real core (v2ray for the Xray core) and loopback
/// servers: import and pick a server, start the core, ping through it, read the speed, update a
/// subscription.
/// </summary>
[Collection(SharedStateCollection.Name)]
public class CoreJobTests : IClassFixture<LoopbackServers>, IDisposable
{
    private static Config Config => AppManager.Instance.Config;
    private readonly LoopbackServers _servers;
    /// <summary>
    /// These three hold the values the constructor overwrites; Dispose writes them back before
    /// saving the config.
    /// </summary>
    private readonly int _oldPort;
    private readonly string _oldPing;
    private readonly int _oldTimeout;
    /// <summary>
    /// xunit builds a new instance for each test, so each test gets a fresh Guid here and Dispose
    /// removes only that test's imports.
    /// </summary>
    private readonly string _subId = Guid.NewGuid().ToString();

    public CoreJobTests(LoopbackServers servers)
    {
        _servers = servers;
        _oldPort = Config.Inbound[0].LocalPort;
        _oldPing = Config.SpeedTestItem.SpeedPingTestUrl;
        var port = Utils.GetFreePort(40000);
        // A port is kept only if GetFreePort also hands back port + 1 unchanged. Otherwise the
        // search restarts two higher: with 40000 free but 40001 busy, the next candidate comes
        // from GetFreePort(40002).
        while (Utils.GetFreePort(port + 1) != port + 1)
        {
            port = Utils.GetFreePort(port + 2);
        }
        Config.Inbound[0].LocalPort = port;
        Config.SpeedTestItem.SpeedPingTestUrl = servers.Url("ping");
        _oldTimeout = Config.SpeedTestItem.SpeedTestTimeout;
        Config.SpeedTestItem.SpeedTestTimeout = 3;
    }

    public void Dispose()
    {
        StatisticsManager.Instance.Close();
        CoreManager.Instance.CoreStop().Wait();
        Config.Inbound[0].LocalPort = _oldPort;
        Config.SpeedTestItem.SpeedPingTestUrl = _oldPing;
        Config.SpeedTestItem.SpeedTestTimeout = _oldTimeout;
        ConfigHandler.SaveConfig(Config).Wait();
        ConfigHandler.RemoveServersViaSubid(_subId, false).Wait();
    }

    private string VmessLink(string remarks, int? port = null)
        => "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $$"""{"v":"2","ps":"{{remarks}}","add":"127.0.0.1","port":"{{port ?? _servers.VmessPort}}","id":"{{_servers.VmessId}}","aid":"0","net":"tcp","type":"none","tls":""}"""));

    /// <summary>
    /// The links are joined with CRLF into one batch, and AddBatchServers must report one added
    /// server per link. The rows listed for _subId are then read back.
    /// </summary>
    private async Task<List<ProfileItemModel>> Import(params string[] links)
    {
        Assert.Equal(links.Length, await ConfigHandler.AddBatchServers(Config, string.Join("\r\n", links), _subId, false));
        return await AppManager.Instance.ProfileModels(_subId, "");
    }

    [Fact]
    public async Task ThreeImportedLinksAreListedAndOneBecomesTheDefault()
    {
        var rows = await Import(VmessLink("vm"), "trojan://secret@127.0.0.1:8443?sni=example.org#tr",
            "ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-128-gcm:pw")) + "@127.0.0.1:8388#ss");
        // The rows come back in link order, each with the remark from its link's name part.
        Assert.Equal(["vm", "tr", "ss"], rows.Select(t => t.Remarks));
        Assert.Equal([EConfigType.VMess, EConfigType.Trojan, EConfigType.Shadowsocks], rows.Select(t => t.ConfigType));

        // Config.IndexId names the default server; Dispose does not restore it, so the finally
        // block does.
        var old = Config.IndexId;
        try
        {
            Assert.Equal(0, await ConfigHandler.SetDefaultServerIndex(Config, rows[1].IndexId));
            Assert.Equal("tr", (await ConfigHandler.GetDefaultServer(Config))!.Remarks);
        }
        finally
        {
            Config.IndexId = old;
        }
    }

    [Fact]
    public async Task CoreStartedForAServerProxiesTrafficAndStatisticsReportIt()
    {
        // One link is imported, and the full profile is loaded by the row's IndexId.
        var node = await AppManager.Instance.GetProfileItem((await Import(VmessLink("core"))).Single().IndexId);
        // A routing without rules, so the loopback target goes through the proxy outbound
        // whatever routing other tests left active.
        var built = await CoreConfigContextBuilder.BuildAll(Config, node!, new RoutingItem { Remarks = "all proxy" });
        // If the build fails, the assertion message lists the validator errors.
        Assert.True(built.Success, string.Join(";", built.CombinedValidatorResult?.Errors ?? []));

        var speeds = new ConcurrentQueue<ServerSpeedItem>();
        // The statistics poll starts before the core loads. Its reports are queued and summed
        // later.
        await StatisticsManager.Instance.Init(Config, s => { speeds.Enqueue(s); return Task.CompletedTask; });
        await CoreManager.Instance.LoadCore(built.MainResult.Context, built.PreSocksResult?.Context);
        Assert.True(CoreManager.Instance.IsReady);

        // The download starts only once the core's socks inbound accepts connections.
        LoopbackServers.WaitForPort(AppManager.Instance.GetLocalPort(EInboundProtocol.socks));
        using var client = new HttpClient(new SocketsHttpHandler { Proxy = AppManager.Instance.GetLocalWebProxy() });
        // The fixture's data route serves 256 KiB, so 262144 bytes must arrive through the proxy.
        Assert.Equal(256 * 1024, (await client.GetByteArrayAsync(_servers.Url("data"))).Length);

        // Statistics arrive after the download, so the loop polls at most 50 times at 100 ms each,
        // about 5 s, until ProxyDown adds up to the downloaded size.
        for (var i = 0; i < 50 && speeds.Sum(t => t.ProxyDown) < 256 * 1024; i++)
        {
            await Task.Delay(100);
        }
        Assert.True(speeds.Sum(t => t.ProxyDown) >= 256 * 1024);
    }

    [Fact]
    public async Task RealPingGoesThroughATemporaryCoreAndStoresTheDelay()
    {
        // The second link uses another free port instead of the fixture's vmess port, so its real
        // ping is expected to report -1.
        var rows = await Import(VmessLink("ping-ok"), VmessLink("ping-dead", Utils.GetFreePort(45000)));
        var nodes = await AppManager.Instance.GetProfileItemsOrderedByIndexIds(rows.Select(t => t.IndexId).ToList());
        var results = new ConcurrentDictionary<string, int>();
        // The callback parses each reported Delay string and keys the result by IndexId.
        var service = new SpeedtestService(Config, r => { results[r.IndexId] = int.Parse(r.Delay); return Task.CompletedTask; });

        await service.RunLoop(ESpeedActionType.Realping, nodes);

        Assert.True(service.RunSucceeded);
        Assert.True(results[rows[0].IndexId] > 0);
        Assert.Equal(-1, results[rows[1].IndexId]);
        // The positive delay must also be stored on the listed profile row, not only reported
        // through the callback.
        Assert.True((await AppManager.Instance.ProfileModels(_subId, "")).Single(t => t.IndexId == rows[0].IndexId).Delay > 0);
    }

    [Fact]
    public async Task EligibilityFilterAndCancellationLeaveTheRunUnsucceeded()
    {
        var nodes = await AppManager.Instance.GetProfileItemsOrderedByIndexIds((await Import(VmessLink("skip"))).Select(t => t.IndexId).ToList());
        var results = 0;
        // The last argument rejects every node, so the run tests nothing and does not succeed.
        var filtered = new SpeedtestService(Config, _ => { results++; return Task.CompletedTask; }, true, _ => Task.FromResult(false));
        await filtered.RunLoop(ESpeedActionType.Tcping, nodes);
        Assert.False(filtered.RunSucceeded);

        var cancelled = new SpeedtestService(Config, _ => { results++; return Task.CompletedTask; });
        // The token is already cancelled when the run starts.
        await cancelled.RunLoop(ESpeedActionType.Tcping, nodes, new CancellationToken(true));
        Assert.False(cancelled.RunSucceeded);
        // Both services share this counter, so zero means neither run reported a single result.
        Assert.Equal(0, results);
    }

    [Fact]
    public async Task SubscriptionUpdateImportsItsServersAndKeepsTheUserInfo()
    {
        // The subscription body holds two links, one per line.
        _servers.SubBody = VmessLink("sub-1") + "\n" + "trojan://secret@127.0.0.1:8443#sub-2";
        var sub = new SubItem { Remarks = "loopback-sub", Url = _servers.Url("sub"), UserAgent = "base-test-agent" };
        var missing = new SubItem { Remarks = "missing-sub", Url = _servers.Url("nothing-here") };
        Assert.Equal(0, await ConfigHandler.AddSubItem(Config, sub));
        Assert.Equal(0, await ConfigHandler.AddSubItem(Config, missing));
        try
        {
            var reports = new List<bool>();
            // The first update must send the subscription's own UserAgent.
            await SubscriptionHandler.UpdateProcess(Config, sub.Id, false, (ok, _) => { reports.Add(ok); return Task.CompletedTask; });
            Assert.Equal("base-test-agent", _servers.LastUserAgent);
            await SubscriptionHandler.UpdateProcess(Config, missing.Id, false, (ok, _) => { reports.Add(ok); return Task.CompletedTask; });

            // Each update reports once: success for the served subscription, failure for the
            // other.
            Assert.Equal([true, false], reports);
            Assert.Equal(["sub-1", "sub-2"], (await AppManager.Instance.ProfileItems(sub.Id))!.Select(t => t.Remarks).Order());
            Assert.Equal(LoopbackServers.UserInfo, (await AppManager.Instance.GetSubItem(sub.Id))!.Memo);
            // The last request came from the subscription that has no UserAgent, so the core's
            // default user agent was sent.
            Assert.Equal(Config.CoreBasicItem.DefUserAgent, _servers.LastUserAgent);
        }
        finally
        {
            await ConfigHandler.DeleteSubItem(Config, sub.Id);
            await ConfigHandler.DeleteSubItem(Config, missing.Id);
        }
    }
}
