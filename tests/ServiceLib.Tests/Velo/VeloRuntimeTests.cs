using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Services;

namespace ServiceLib.Tests.Velo;

/// <summary>velocore (the stand-in) started by CoreManager and driven over its control pipe.</summary>
[Collection("CoreManager")]
public class VeloRuntimeTests
{
    public VeloRuntimeTests() => VeloKit.InstallCore();

    private static async Task<(Config Config, string File)> StartAsync(LoopbackServer server, ProfileItem node)
    {
        var config = VeloKit.NewConfig(server.Url("/generate_204"));
        await CoreManager.Instance.LoadCore(VeloKit.Context(config, node), null);
        Assert.True(CoreManager.Instance.VeloControl?.IsConnected, "velocore control pipe");
        return (config, CoreManager.Instance.VeloSettings!.MainConfigPath!);
    }

    [Fact]
    public async Task RunningCoreIsSelectedReloadedAndCounted()
    {
        using var server = new LoopbackServer();
        server.Bodies["/data"] = new byte[64 * 1024];
        var node = VeloKit.Node(EConfigType.Trojan, server.Port);
        var (config, file) = await StartAsync(server, node);
        var states = new List<VeloRuntimeState>();
        using var watch = AppEvents.VeloRuntimeStateChanged.AsObservable().Subscribe(states.Add);
        try
        {
            var settings = CoreManager.Instance.VeloSettings!;
            Assert.Equal(ECoreType.velocore, AppManager.Instance.RunningCoreType);
            Assert.Equal(CoreManager.Instance.VeloCatalog!.Tags[node.IndexId], (await settings.Control.RequestAsync("proxies.list"))["groups"]!
                .AsArray().First(g => (string?)g!["name"] == "proxy")!["now"]!.GetValue<string>());

            var state = await settings.SetModeAsync(ERuleMode.Global);
            Assert.Equal(ERuleMode.Global, state.Mode);
            Assert.Equal(ERuleMode.Global, config.ClashUIItem.RuleMode);
            await settings.SelectProxyAsync("GLOBAL", "DIRECT");
            await Assert.ThrowsAsync<IOException>(() => settings.SelectProxyAsync("GLOBAL", "no-such-member"));
            await settings.SetModeAsync(ERuleMode.Rule);
            Assert.Contains(states, s => s.Mode == ERuleMode.Global);

            // A reload of the config as written keeps every rule; one the core cannot take is refused.
            Assert.Empty((await settings.ReloadAsync(file))["needRestart"]!.AsArray());
            var broken = Path.Combine(Path.GetDirectoryName(file)!, $"velo-broken-{Guid.NewGuid():N}.conf");
            await File.WriteAllTextAsync(broken, (await File.ReadAllTextAsync(file)).Replace("FINAL,proxy", "FINAL,nowhere"));
            await Assert.ThrowsAsync<IOException>(() => settings.ReloadAsync(broken));
            File.Delete(broken);

            // Direct traffic through the mixed port shows up in the app's per-second statistics
            // (to the callback and as the statistics event).
            var speeds = new List<ServerSpeedItem>();
            var published = new List<ServerSpeedItem>();
            using var seen = AppEvents.DispatcherStatisticsRequested.AsObservable().Subscribe(s => { lock (published) published.Add(s); });
            config.GuiItem.EnableStatistics = true;
            await StatisticsManager.Instance.Init(config, item => { lock (speeds) speeds.Add(item); return Task.CompletedTask; });
            using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{config.Inbound[0].LocalPort}") });
            for (var i = 0; i < 30 && !speeds.ToArray().Any(s => s.DirectDown > 0); i++)
            {
                Assert.Equal(64 * 1024, (await http.GetByteArrayAsync(server.Url("/data"))).Length);
                await Task.Delay(300);
            }
            StatisticsManager.Instance.Close();
            Assert.Contains(speeds.ToArray(), s => s.DirectDown > 0);
            Assert.Contains(published.ToArray(), s => s.DirectDown > 0);
        }
        finally
        {
            await CoreManager.Instance.CoreStop();
            await ConfigHandler.SaveConfig(AppManager.Instance.Config);
        }
        Assert.Null(CoreManager.Instance.VeloControl);
        Assert.False(CoreManager.Instance.IsCoreRunning);
    }

    [Fact]
    public async Task BatchDelaysUseTheRunningCatalogThenATemporaryGroup()
    {
        using var server = new LoopbackServer();
        var current = VeloKit.Node(EConfigType.Trojan, server.Port);
        var extra = VeloKit.Node(EConfigType.Anytls, server.Port);
        var dead = VeloKit.Node(EConfigType.Trojan, VeloKit.FreePort());
        await StartAsync(server, current);
        try
        {
            // The current node is in the running catalog; the others are not.
            await using (var catalog = VeloCatalogBatchSession.TryCreate([current, extra, dead], out var uncovered)!)
            {
                Assert.Equal([extra, dead], uncovered);
                var delays = await catalog.MeasureBatchDelaysAsync(null, CancellationToken.None);
                Assert.True(delays[catalog.GetOutboundName(current.IndexId)]!.GetValue<int>() > 0);
            }

            var progress = new List<(string, int)>();
            var main = await VeloMainBatchSession.TryStartAsync(AppManager.Instance.Config, [extra, dead], CancellationToken.None);
            Assert.NotNull(main);
            var results = await main!.MeasureBatchDelaysAsync((name, ms) => { lock (progress) progress.Add((name, ms)); }, CancellationToken.None);
            Assert.True(results[main.GetOutboundName(extra.IndexId)]!.GetValue<int>() > 0);
            Assert.Equal(0, results[main.GetOutboundName(dead.IndexId)]!.GetValue<int>());
            Assert.Equal(2, progress.Count);
            await main.DisposeAsync();
            await main.Cleanup;
            var list = await CoreManager.Instance.VeloControl!.RequestAsync("proxies.list");
            Assert.False(VeloCtlClient.ContainsOutbound(list, VeloMainBatchSession.GroupName));
        }
        finally
        {
            await CoreManager.Instance.CoreStop();
        }
    }

    [Fact]
    public async Task RealPingsOfVelocoreProfilesRunInBatches()
    {
        using var server = new LoopbackServer();
        var current = VeloKit.Node(EConfigType.Trojan, server.Port);
        var extra = VeloKit.Node(EConfigType.Anytls, server.Port);
        var dead = VeloKit.Node(EConfigType.Trojan, VeloKit.FreePort());
        var vmess = VeloKit.Node(EConfigType.VMess, server.Port);
        var (config, _) = await StartAsync(server, current);
        var results = new ConcurrentDictionary<string, int>();
        var service = new SpeedtestService(config, r => { results[r.IndexId] = int.Parse(r.Delay); return Task.CompletedTask; });
        try
        {
            // The running catalog measures the current node, a temporary group the others; a node
            // velocore rejects is left to the per-profile test, which has no velocore config.
            await service.RunLoop(ESpeedActionType.Realping, [current, extra, dead, vmess]);
            Assert.True(service.RunSucceeded);
            Assert.True(results[current.IndexId] > 0 && results[extra.IndexId] > 0);
            Assert.Equal((-1, -1), (results[dead.IndexId], results[vmess.IndexId]));
        }
        finally
        {
            await CoreManager.Instance.CoreStop();
        }
        // With no core running, a private velocore process measures them.
        results.Clear();
        await service.RunLoop(ESpeedActionType.Realping, [extra]);
        Assert.True(results[extra.IndexId] > 0);
        Assert.Empty(Directory.GetFiles(Utils.GetBinConfigPath(), "velo-test-*.conf"));
    }

    [Fact]
    public async Task NodeDiagnosticsRunInAPrivateCoreWhenNoneRuns()
    {
        await CoreManager.Instance.CoreStop();
        using var server = new LoopbackServer();
        var config = VeloKit.NewConfig(server.Url("/generate_204"));
        var node = VeloKit.Node(EConfigType.Trojan, server.Port);
        var log = new List<NodeDiagnosticService.LogLine>();

        var tcp = await NodeDiagnosticService.RunAsync(config, node, NodeDiagnosticService.TestTcp, l => { lock (log) log.Add(l); }, _ => { }, CancellationToken.None);
        Assert.True(tcp.Ok, tcp.Summary);
        Assert.StartsWith("建连 ", tcp.Summary);
        Assert.Contains(log, l => l.Text == "Test runs in: private test process");
        Assert.Contains(log, l => l.Text.StartsWith("tcp via "));

        var latency = await NodeDiagnosticService.RunAsync(config, node, NodeDiagnosticService.TestLatency, _ => { }, _ => { }, CancellationToken.None);
        Assert.True(latency.Ok);
        Assert.EndsWith(" ms", latency.Summary);

        // A test the core cannot run comes back as a failed result, not an exception.
        var udp = await NodeDiagnosticService.RunAsync(config, node, NodeDiagnosticService.TestUdp, _ => { }, _ => { }, CancellationToken.None);
        Assert.False(udp.Ok);
        Assert.Empty(Directory.GetFiles(Utils.GetBinConfigPath(), "velo-test-*.conf"));
    }

    [Fact]
    public async Task ProfilesVelocoreCannotCarryFallBackToAnotherCoreWithTheVeloRules()
    {
        var config = VeloKit.NewConfig();
        config.CoreBasicItem.VeloRoutingRules = "DOMAIN-SUFFIX,example.test,REJECT\nRULE-SET,LAN,DIRECT\nFINAL,proxy";
        var vmess = VeloKit.Node(EConfigType.VMess, 443);
        var context = await CoreManager.Instance.PrepareVeloAsync(VeloKit.Context(config, vmess), null);
        Assert.Equal(ECoreType.Xray, context!.RunCoreType);
        var rules = JsonUtils.Deserialize<List<RulesItem>>(context.RoutingItem!.RuleSet)!;
        Assert.Equal(["block", "direct", "direct", "proxy"], rules.Select(r => r.OutboundTag));
        Assert.Equal(["domain:example.test"], rules[0].Domain);
        Assert.Contains("192.168.0.0/16", rules[2].Ip!);
        Assert.Equal("0-65535", rules[3].Port);

        // A supported node stays on velocore; Mieru over UDP has no other core to go to.
        Assert.Equal(ECoreType.velocore, (await CoreManager.Instance.PrepareVeloAsync(VeloKit.Context(config, VeloKit.Node(EConfigType.Trojan, 443)), null))!.RunCoreType);
        var mieru = VeloKit.Node(EConfigType.Mieru, 443);
        mieru.SetProtocolExtra(new() { MieruTransport = "UDP" });
        Assert.Null(await CoreManager.Instance.PrepareVeloAsync(VeloKit.Context(config, mieru), null));
    }
}
