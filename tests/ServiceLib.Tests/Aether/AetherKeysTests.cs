/*
 * Exercises the keys window view-model through an AetherKeysSource whose save callback only counts
 * calls. Picking WireGuard and an API host must write both into the config and save. Renewing must
 * log success and leave the WireGuard key file in the work folder, and renewing while a session
 * runs on those keys must be refused. The config's AetherItem is set aside as null for the test
 * and restored on dispose, after all cores are stopped.
 */
using ServiceLib.Aether;
using ServiceLib.Resx;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Aether;

[Collection("AetherCore")]
public class AetherKeysTests : IDisposable
{
    private readonly Config _config = AppManager.Instance.Config;
    private readonly AetherItem? _kept;

    public AetherKeysTests()
    {
        AetherStandIn.Ensure();
        AetherStandIn.ClearKeys();
        _kept = _config.AetherItem;
        _config.AetherItem = null;
    }

    public void Dispose()
    {
        AetherCoreManager.Instance.StopAllAsync().GetAwaiter().GetResult();
        _config.AetherItem = _kept;
        AetherStandIn.ClearKeys();
    }

    [Fact]
    public async Task KeysWindowSavesItsSettingsRenewsThroughTheExitAndRefusesKeysInUse()
    {
        var saves = 0;
        // The count uses Interlocked because the callback may run off the test thread; at least
        // two saves are expected, one for each changed setting.
        var vm = new AetherKeysViewModel(new AetherKeysSource(_config, _ => { Interlocked.Increment(ref saves); return Task.FromResult(0); }));
        await vm.Initialized;
        // With the key files cleared, opening the window logs that WireGuard keys are missing.
        Assert.Contains(vm.Log.Entries, entry => entry.Text == ResUI.MsgAetherKeyWireguardMissing);

        vm.KindOptions.Single(option => option.Kind == AetherKeyKind.WireGuard).IsChecked = true;
        vm.ApiHost = AetherKeys.FallbackApiHost;
        Assert.Equal(("wg", AetherKeys.FallbackApiHost), (_config.AetherItem!.KeysKind, _config.AetherItem.KeysApiHost));
        Assert.StartsWith("aether --register wg --api-host api.cloudflareclient.com --tls-ciphers ", vm.BuiltCommand);
        Assert.True(saves >= 2);

        await vm.GetKeysAsync();

        Assert.Contains(vm.Log.Entries, entry => entry.Text == ResUI.MsgAetherKeyRenewed);
        Assert.Contains(vm.Log.Entries, entry => entry.Text.StartsWith(ResUI.MsgAetherKeyWireguardReady[..15]));
        Assert.Contains(vm.Log.Entries, entry => entry.IsOutput && entry.Text.Contains("registered aether-wg.toml"));
        Assert.True(File.Exists(Path.Combine(AetherPaths.WorkDir, AetherPaths.WireGuardFile)));

        // While a session runs on these keys, renewing them is refused.
        Assert.Null(await AetherCoreManager.Instance.StartSessionAsync(AetherCore.Of(AetherStandIn.Profile("wg"), AetherPorts.PickLoopbackPort())));
        Assert.True(vm.Blocked);
        await vm.GetKeysAsync();
        Assert.Equal(ResUI.MsgAetherRenewBlocked, vm.Log.Entries.Last().Text);
        vm.OnClosed();
    }
}
