using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Services;
using ServiceLib.Services.Statistics;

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

            // Direct traffic through the mixed port shows up in the per-second statistics.
            var speeds = new List<ServerSpeedItem>();
            var stats = new StatisticsVeloService(item => { lock (speeds) speeds.Add(item); return Task.CompletedTask; });
            using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{config.Inbound[0].LocalPort}") });
            for (var i = 0; i < 30 && !speeds.ToArray().Any(s => s.DirectDown > 0); i++)
            {
                Assert.Equal(64 * 1024, (await http.GetByteArrayAsync(server.Url("/data"))).Length);
                await Task.Delay(300);
            }
            stats.Close();
            Assert.Contains(speeds.ToArray(), s => s.DirectDown > 0);
        }
        finally
        {
            await CoreManager.Instance.CoreStop();
            await ConfigHandler.SaveConfig(AppManager.Instance.Config);
        }
        Assert.Null(CoreManager.Instance.VeloControl);
        Assert.False(CoreManager.Instance.IsCoreRunning);
    }
}
