using ReactiveUI.Primitives.Signals;
using ServiceLib.TorlaVik;

namespace ServiceLib.Tests.TorlaVik;

[CollectionDefinition("TorlaVik")]
public sealed class TorlaVikCollection : ICollectionFixture<TorlaVikFixture>;

/// <summary>One stand-in server for the run: the client keeps its verified base URL for the whole process.</summary>
public sealed class TorlaVikFixture : IDisposable
{
    public TorlaVikApiStandIn Api { get; } = new();

    public TorlaVikFixture()
    {
        var state = TorlaVikStorage.State;
        state.BaseUrl = Api.Url;
        state.ApiBaseUrls = [Api.Url];
        state.Token = null;
        state.NodeListCache = state.RechargeListCache = state.AppListCache = state.QuestionListCache = null;
        state.SystemNoticeShownKey = null;
        state.PayDomain = null;
    }

    /// <summary>A view model initialised on a new guest account (the way the app starts).</summary>
    public async Task<TorlaVikMainViewModel> StartAsync()
    {
        Api.ForgetDevices();
        TorlaVikStorage.State.Token = null;
        TorlaVikStorage.State.NodeId = 0;
        var vm = new TorlaVikMainViewModel();
        Status = () => vm.StatusText;
        await vm.InitializeCmd.Execute();
        await Until(() => vm.Plans.Count == 4 && vm.SignItems.Count == 7);
        await Task.Delay(150);
        return vm;
    }

    public static Func<string>? Status;

    public static async Task Until(Func<bool> condition, int ms = 8000)
    {
        for (var waited = 0; !condition(); waited += 25)
        {
            Assert.True(waited < ms, "condition not reached in time " + Status?.Invoke());
            await Task.Delay(25);
        }
    }

    public TorlaVikApiStandIn.User Me => Api.ByToken(TorlaVikStorage.State.Token)!;

    public void Dispose() => Api.Dispose();
}

[Collection("TorlaVik")]
public sealed class TorlaVikClientTests(TorlaVikFixture f)
{
    [Fact]
    public async Task InitializeRegistersGuestAndLoadsProfileNodesAndDefaultNode()
    {
        var vm = await f.StartAsync();

        Assert.False(vm.SplashVisible);
        Assert.NotNull(f.Me);
        Assert.Equal("游客账号", vm.UserEmail);
        Assert.Equal([11, 12, 21], vm.Nodes.Select(x => x.Id));
        Assert.Equal(11, vm.SelectedNode!.Id);
        Assert.Equal("香港 01", TorlaVikStorage.State.NodeName);
        Assert.Equal("未连接", vm.StatusText);
    }
}
