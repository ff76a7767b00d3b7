/*
 * Runs an endpoint scan through the server editor and a delay test through SpeedtestService, both
 * against the aether core installed by AetherStandIn. The scan test writes the two WireGuard key
 * files and expects the found endpoints in the editor's fields and log. The delay test points the
 * ping URL at a loopback server, stores a Masque profile, and expects exactly one positive delay
 * that ProfileExManager also records. Cores are stopped and keys cleared after each test.
 */
using ServiceLib.Aether;
using ServiceLib.Resx;
using ServiceLib.Services;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Aether;

/// <summary>The endpoint scan and the delay test: the stand-in core behind Xray (v2ray), to a loopback server.</summary>
[Collection("AetherCore")]
public class AetherScanAndTestTests : IDisposable
{
    public AetherScanAndTestTests()
    {
        AetherStandIn.Ensure();
        AetherStandIn.ClearKeys();
    }

    public void Dispose()
    {
        AetherCoreManager.Instance.StopAllAsync().GetAwaiter().GetResult();
        AetherStandIn.ClearKeys();
    }

    [Fact]
    public async Task ScanFillsTheEndpointsTheCoreSelects()
    {
        AetherStandIn.WriteKeys(AetherPaths.WireGuardFile, AetherPaths.WireGuardInnerFile);
        var vm = new AddServerAetherViewModel(new ProfileItem());
        await vm.Initialized;
        // Index 1 selects wg, as the editor test's command check shows; index 2 below fills the
        // two hop fields instead of Address and Port.
        vm.ProtocolIndex = 1;
        vm.ExitLoc = "de";

        await vm.ScanAsync();

        Assert.Matches(@"^162\.159\.192\.\d+$", vm.Address);
        Assert.Equal("2408", vm.Port);
        Assert.Contains(vm.Log.Entries, entry => entry.IsOutput && entry.Text == "exit location DE accepted");
        Assert.Contains(vm.Log.Entries, entry => entry.Own && entry.Text == string.Format(ResUI.MsgAetherScanFound, $"{vm.Address}:2408"));

        vm.ProtocolIndex = 2;
        await vm.ScanAsync();
        Assert.Matches(@"^162\.159\.192\.\d+:2408$", vm.WiwOuter);
        Assert.Matches(@"^162\.159\.192\.\d+:2408$", vm.WiwInner);
        Assert.False(vm.IsScanning);
    }

    [Fact]
    public async Task DelayTestRunsTheProfileOnTheAetherCore()
    {
        AetherStandIn.WriteKeys(AetherPaths.MasqueFile);
        using var server = new Velo.LoopbackServer();
        var port = server.Port;
        var config = AppManager.Instance.Config;
        var url = config.SpeedTestItem.SpeedPingTestUrl;
        // The ping URL is part of the shared config, so it is pointed at the loopback server only
        // for this test and restored in finally.
        config.SpeedTestItem.SpeedPingTestUrl = $"http://127.0.0.1:{port}/generate_204";
        try
        {
            var profile = AetherStandIn.Profile("masque");
            profile.Address = "192.0.2.1";
            profile.Port = 443;
            // The profile is stored first so that the result's IndexId and the recorded delay can
            // be matched against it.
            Assert.Equal(0, await ConfigHandler.AddServer(config, profile));
            var results = new List<SpeedTestResult>();

            await new SpeedtestService(config, r => { results.Add(r); return Task.CompletedTask; }).RunLoop(ESpeedActionType.Realping, [profile]);

            var result = Assert.Single(results);
            Assert.Equal(profile.IndexId, result.IndexId);
            Assert.True(int.Parse(result.Delay) > 0, result.Delay);
            Assert.Equal(int.Parse(result.Delay), ProfileExManager.Instance.GetTestDelay(profile.IndexId));
        }
        finally
        {
            config.SpeedTestItem.SpeedPingTestUrl = url;
        }
    }
}
