/*
 * Tests drive VeloSettingViewModel against the shared AppManager config. Each test snapshots the
 * fields it touches, then restores and re-saves them in finally, so the stored config is left as
 * it was found. The first test seeds a DNS item and loads it into the view model. It checks that
 * an invalid server is refused without writing, runs the reset, quick-split and save commands, and
 * then checks both the in-memory config and a fresh LoadConfig. The second test checks core choice
 * under PreferVelo and the replacement of an older default DNS list.
 */
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Resx;
using ServiceLib.Services;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Velo;

/// <summary>The built-in core settings screen: load, change, save (and refuse bad input).</summary>
[Collection("CoreManager")]
public class VeloSettingViewModelTests
{
    [Fact]
    public async Task SettingsLoadChangeAndSaveIntoTheConfig()
    {
        var config = AppManager.Instance.Config;
        // These three values are put back in finally, whatever the asserts do.
        var (dns, bind, prefer) = (config.VeloDNSItem, config.CoreBasicItem.BindInterface, config.CoreBasicItem.PreferVelo);
        // Fixed seed values make the loaded state predictable; an empty BindInterface surfaces as
        // a selected interface whose Name is "".
        config.VeloDNSItem = new() { Servers = "223.5.5.5", IncludeSystemDNS = false };
        config.CoreBasicItem.BindInterface = "";
        try
        {
            var actions = new List<EViewAction>();
            // The view callback records each action and answers true, so actions stays empty
            // unless a save gets far enough to close the window.
            var vm = new VeloSettingViewModel((action, _) => { actions.Add(action); return Task.FromResult(true); });
            Assert.Equal(("223.5.5.5", false, ""), (vm.Servers, vm.IncludeSystemDNS, vm.SelectedBindInterface.Name));
            Assert.Equal(ResUI.VeloSystemDnsDisabled, vm.SystemDnsServers);
            Assert.Contains("FINAL,foreign", vm.AutoDnsRules);

            // Bad input is refused and nothing is written.
            vm.Servers = "dns.invalid";
            await Run(vm.SaveCmd);
            Assert.Empty(actions);
            Assert.Equal("223.5.5.5", config.VeloDNSItem.Servers);

            await Run(vm.ResetDnsCmd);
            Assert.Equal(VeloDnsSettings.DefaultServers, vm.Servers);
            await Run(vm.QuickSplitDnsCmd);
            Assert.True(vm.SplitDnsEnabled);
            vm.Servers = "tcp://1.0.0.1,223.5.5.5";
            vm.CustomDnsRules = "DOMAIN,corp.test,domestic";
            vm.PreferVelo = !prefer;
            await Run(vm.SaveCmd);
            Assert.Equal([EViewAction.CloseWindow], actions);
            Assert.Equal("tcp://1.0.0.1, 223.5.5.5", config.VeloDNSItem.Servers);
            Assert.True(config.VeloDNSItem.SplitDnsEnabled);
            Assert.Equal("DOMAIN,corp.test,domestic", config.VeloDNSItem.SplitDnsCustomRules);
            Assert.Equal(!prefer, config.CoreBasicItem.PreferVelo);
            // LoadConfig reads the stored config again, so this proves the save was persisted and
            // not only applied in memory.
            Assert.Equal("tcp://1.0.0.1, 223.5.5.5", ConfigHandler.LoadConfig().VeloDNSItem.Servers);
        }
        finally
        {
            (config.VeloDNSItem, config.CoreBasicItem.BindInterface, config.CoreBasicItem.PreferVelo) = (dns, bind, prefer);
            // Re-saving the restored values keeps later loads from seeing this test's data.
            await ConfigHandler.SaveConfig(config);
        }
    }

    [Fact]
    public async Task PreferVeloAndOldDnsDefaultsAreReadByTheBase()
    {
        var config = AppManager.Instance.Config;
        var (dns, prefer) = (config.VeloDNSItem, config.CoreBasicItem.PreferVelo);
        try
        {
            // The core choice moves a profile velocore carries to it where velocore can run
            // (Windows x64 with velocore.exe); one it cannot carry keeps its own core.
            config.CoreBasicItem.PreferVelo = true;
            var trojan = VeloKit.Node(EConfigType.Trojan, 443);
            var vmess = VeloKit.Node(EConfigType.VMess, 443);
            trojan.CoreType = vmess.CoreType = ECoreType.sing_box;
            // The expectation follows VeloCoreSupport.IsAvailable, so the test holds on machines
            // without velocore.
            Assert.Equal(VeloCoreSupport.IsAvailable ? ECoreType.velocore : ECoreType.sing_box, AppManager.Instance.GetCoreType(trojan, trojan.ConfigType));
            // VMess keeps sing_box even with PreferVelo set.
            Assert.Equal(ECoreType.sing_box, AppManager.Instance.GetCoreType(vmess, vmess.ConfigType));

            // Loading the config replaces an older default DNS list.
            config.VeloDNSItem = new() { Servers = "223.5.5.5,119.29.29.29" };
            await ConfigHandler.SaveConfig(config);
            Assert.Equal(VeloDnsSettings.DefaultServers, ConfigHandler.LoadConfig().VeloDNSItem.Servers);
        }
        finally
        {
            (config.VeloDNSItem, config.CoreBasicItem.PreferVelo) = (dns, prefer);
            await ConfigHandler.SaveConfig(config);
        }
    }

    /// <summary>
    /// Turns a reactive command into an awaitable task: it completes when the execution observable
    /// completes and faults with its error; emitted values are ignored.
    /// </summary>
    private static Task Run(ReactiveCommand<RxVoid, RxVoid> command)
    {
        var done = new TaskCompletionSource();
        command.Execute().Subscribe(_ => { }, e => done.TrySetException(e), () => done.TrySetResult());
        return done.Task;
    }
}
