/*
 * Drives the Aether server editor view-model the way its window does: it fills the fields, picks a
 * final-mask preset and saves twice. The first save names an exit node no profile carries, so it
 * must post a notice and leave the window open. The second save must ask once about missing keys,
 * close, and store the profile. Each test opens its own notice subscription and disposes it, and
 * key files are cleared before and after so the missing-keys question is always raised.
 */
using ServiceLib.Aether;
using ServiceLib.Resx;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Aether;

[Collection("AetherCore")]
public class AetherEditorTests : IDisposable
{
    private readonly List<string> _notices = [];
    private readonly IDisposable _listening;

    public AetherEditorTests()
    {
        // With no key files present, saving has to raise the keys question that the handler below
        // answers.
        AetherStandIn.ClearKeys();
        _listening = NoticeManager.Instance.Notices.AsObservable().Subscribe(new Notices(_notices));
    }

    public void Dispose()
    {
        _listening.Dispose();
        AetherStandIn.ClearKeys();
    }

    [Fact]
    public async Task EditorSavesFieldsPresetAndExitNodeAfterAskingAboutMissingKeys()
    {
        var item = new ProfileItem();
        var vm = new AddServerAetherViewModel(item);
        await vm.Initialized;
        var closed = false;
        vm.RequestClose += (_, _) => closed = true;
        var asked = new List<AetherKeysQuestion>();
        // Answering Anyway lets the save continue without keys; the single question recorded here
        // is checked after the save that succeeds.
        vm.KeysMissingInteraction.RegisterHandler(ctx => { asked.Add(ctx.Input); ctx.SetOutput(EAetherKeysChoice.Anyway); });

        vm.Remarks = "editor-" + Guid.NewGuid().ToString("N")[..8];
        vm.ProtocolIndex = 1;
        // The padded address is expected to be stored trimmed, as 192.0.2.1.
        vm.Address = " 192.0.2.1 ";
        vm.Port = "2408";
        vm.ExitLoc = "us";
        Assert.Contains("--protocol wg", vm.BuiltCommand);
        Assert.False(vm.ShowTransport);
        await vm.FinalMask.ChooseAtAsync(1);
        Assert.Equal(Global.FinalMaskPresets[0].Item2, vm.FinalMask.Text);

        // A named exit node no profile carries is refused, and nothing is stored.
        var missing = "node-" + Guid.NewGuid().ToString("N")[..8];
        vm.ExitNode.Name = missing;
        await vm.SaveAsync();
        Assert.False(closed);
        // Notices may be added from another thread, so reading them takes the same lock that
        // OnNext holds while adding.
        lock (_notices) Assert.Contains(string.Format(ResUI.MsgAetherExitNodeNotFound, missing), _notices);

        vm.ExitNode.Name = string.Empty;
        await vm.SaveAsync();

        Assert.True(closed);
        Assert.Equal([new AetherKeysQuestion(false, true)], asked);
        var stored = await AppManager.Instance.GetProfileItem(item.IndexId);
        Assert.NotNull(stored);
        Assert.Equal((EConfigType.Aether, "192.0.2.1", 2408, vm.Remarks), (stored.ConfigType, stored.Address, stored.Port, stored.Remarks));
        Assert.Equal(("wg", "US"), (stored.GetProtocolExtra().AetherProtocol, stored.GetProtocolExtra().AetherExitLoc));
        Assert.Equal(Global.FinalMaskPresets[0].Item2, stored.Finalmask);
    }

    private sealed class Notices(List<string> into) : IObserver<string>
    {
        public void OnNext(string value) { lock (into) into.Add(value); }
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}
