/*
 * Runs the client view model against the fake account server, one test at a time. A shared fixture
 * points the client's stored state at the server once for the whole run. Each test then starts a
 * fresh view model on a new guest account through StartAsync. The test class disposes those view
 * models after each test, so a leftover view model cannot re-register when a later test revokes
 * its login.
 */
using ReactiveUI.Primitives.Signals;
using System.Text.Json.Nodes;
using ServiceLib.TorlaVik;

namespace ServiceLib.Tests.TorlaVik;

/// <summary>Run alone: the client changes process-wide state (routing, local port, system proxy).</summary>
[CollectionDefinition("TorlaVik", DisableParallelization = true)]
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
        // Clearing the device ids on the server and the stored token makes initialisation register
        // a brand-new guest, not reuse the previous test's account.
        Api.ForgetDevices();
        TorlaVikStorage.State.Token = null;
        // NodeId 0 lets the server's default_node pick node 11.
        TorlaVikStorage.State.NodeId = 0;
        var vm = new TorlaVikMainViewModel();
        _started.Add(vm);
        Status = () => vm.StatusText;
        await vm.InitializeCmd.Execute();
        // Initialisation is complete when the four plans from recharge_list and the seven days
        // from sign_list are loaded.
        await Until(() => vm.Plans.Count == 4 && vm.SignItems.Count == 7);
        await Task.Delay(150);
        return vm;
    }

    /// <summary>
    /// Static so that Until, which is also static, can add the current status text to its failure
    /// message.
    /// </summary>
    public static Func<string>? Status;

    /// <summary>
    /// Checks the condition every 25 ms and fails the test once about ms milliseconds have passed
    /// without it becoming true.
    /// </summary>
    public static async Task Until(Func<bool> condition, int ms = 8000)
    {
        for (var waited = 0; !condition(); waited += 25)
        {
            Assert.True(waited < ms, "condition not reached in time " + Status?.Invoke());
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// The server-side account behind the client's current token. It is null if the client holds a
    /// token the server does not know.
    /// </summary>
    public TorlaVikApiStandIn.User Me => Api.ByToken(TorlaVikStorage.State.Token)!;

    private readonly List<TorlaVikMainViewModel> _started = [];

    /// <summary>Closes the view models a test started: a live one restarts its account flow on any later expired login.</summary>
    public void CloseStarted()
    {
        _started.ForEach(vm => vm.Dispose());
        _started.Clear();
    }

    public void Dispose()
    {
        CloseStarted();
        Api.Dispose();
    }
}

[Collection("TorlaVik")]
public sealed class TorlaVikClientTests(TorlaVikFixture f) : IDisposable
{
    public void Dispose() => f.CloseStarted();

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

    [Fact]
    public async Task RefreshReloadsAccountFromServer()
    {
        var vm = await f.StartAsync();
        // Changed directly on the server, so only a refresh can show the new balance in the view
        // model.
        f.Me.Balance = 12.5;
        // A code worth 5 with use type 1; redeeming it gives the account exactly one usable
        // coupon.
        f.Api.CouponCodes["REFRESH-1"] = (5, 1);
        vm.CouponActivationCode = "REFRESH-1";
        await vm.SubmitCouponCodeCmd.Execute();

        await vm.RefreshCmd.Execute();

        Assert.Equal("12.50", vm.BalanceText);
        Assert.Equal("1", vm.CouponText);
        Assert.Single(vm.Coupons);
    }

    [Fact]
    public async Task NodeSwitchRefusedByServerRollsBackAndDisconnectStaysClean()
    {
        var vm = await f.StartAsync();
        var svip = vm.Nodes.Single(x => x.Id == 21);

        // Node 21 needs VIP level 2 and a new guest has 0, so the server refuses it and the view
        // model must return to node 11.
        await vm.SelectNodeFromListCmd.Execute(svip);

        Assert.Equal("当前节点需要开通会员", vm.StatusText);
        Assert.False(vm.IsConnected);
        Assert.Equal(11, vm.SelectedNode!.Id);
        Assert.Equal(11, TorlaVikStorage.State.NodeId);
        Assert.True(vm.Nodes.Single(x => x.Id == 11).IsSelected);

        await vm.ToggleConnectionCmd.Execute();
        Assert.Equal("当前节点需要开通会员", vm.StatusText);
        await vm.DisconnectCmd.Execute();
        Assert.Equal("未连接", vm.StatusText);
        Assert.DoesNotContain(f.Api.Events, e => e.Name == "Windows连接");
    }

    [Fact]
    public async Task ACancelledModeSwitchCleansUpAndRestoresTheOldMode()
    {
        var steps = new List<string>();
        // The apply step throws cancellation. Cleanup and then rollback must both run in that
        // order, and the exception must still reach the caller.
        await Assert.ThrowsAsync<OperationCanceledException>(() => TorlaVikConnectionTransition.ApplyAsync(
            () => throw new OperationCanceledException(),
            () => { steps.Add("cleanup"); return Task.FromResult(""); },
            () => { steps.Add("rollback"); return Task.CompletedTask; }));
        Assert.Equal(["cleanup", "rollback"], steps);
    }

    [Fact]
    public async Task RoutingModeIsPresetWhileDisconnected()
    {
        var config = AppManager.Instance.Config;
        var before = config.RoutingBasicItem.RoutingIndexId;
        var vm = await f.StartAsync();
        try
        {
            await vm.OpenRoutingModeDialogCmd.Execute();
            await vm.SelectRoutingModeCmd.Execute("global");

            Assert.Equal("global", vm.RouteMode);
            Assert.Equal("global", TorlaVikStorage.State.RouteMode);
            Assert.False(vm.RoutingModeDialogVisible);
            Assert.Equal("/Resources/TorlaVik/route_selected.png", vm.GlobalRouteIcon);
            Assert.Contains("Global", (await ConfigHandler.GetDefaultRouting(config))!.Remarks);
        }
        finally
        {
            // Puts the mode and the default routing back, because routing settings are shared
            // across the process.
            await vm.SelectRoutingModeCmd.Execute("smart");
            if (await AppManager.Instance.GetRoutingItem(before) is { } old)
            {
                await ConfigHandler.SetDefaultRouting(config, old);
            }
        }
    }

    [Fact]
    public async Task ConnectionTestWhileDisconnectedRunsPreConnectionCheckAndRepairsRejectedLogin()
    {
        var config = AppManager.Instance.Config;
        var port = config.Inbound[0].LocalPort;
        var vm = await f.StartAsync();
        try
        {
            // This token is not in the server's Users, so every authenticated call returns 401 and
            // the check has to register a new guest.
            TorlaVikStorage.State.Token = "revoked-token";

            await vm.OpenConnectionTestCmd.Execute();

            Assert.True(vm.PreConnectionDiagnosticVisible);
            Assert.False(vm.PreConnectionDiagnosticLoading);
            Assert.Contains("问题 1：登录已失效", vm.PreConnectionDiagnosticResultText);
            Assert.Contains("处理结果：已重新登录游客账号，复测通过", vm.PreConnectionDiagnosticResultText);
            Assert.Contains("检测与处理结果已上报。", vm.PreConnectionDiagnosticResultText);
            Assert.NotNull(f.Me);
            var conclusion = f.Api.Events.Select(e => JsonNode.Parse(e.Content)!).Last(e => (string)e["section"]! == "conclusion");
            // The conclusion's report id must also appear in an uploaded windows_diagnostic event.
            Assert.Contains(f.Api.Events, e => e.Name == "windows_diagnostic" && e.Content.Contains((string)conclusion["report_id"]!));
        }
        finally
        {
            // The check may change the local port; the saved config is restored so later tests use
            // the original port.
            if (config.Inbound[0].LocalPort != port)
            {
                config.Inbound[0].LocalPort = port;
                await ConfigHandler.SaveConfig(config);
            }
        }
    }

    [Fact]
    public async Task NetworkDiagnosticReportsWhyTrafficFailsAndUploadsTheReport()
    {
        var vm = await f.StartAsync();
        var before = f.Api.Events.Count;

        await vm.RunNetworkDiagnosticCmd.Execute();

        Assert.False(vm.ConnectionDiagnosticLoading);
        Assert.StartsWith("发现问题：", vm.ConnectionDiagnosticText);
        Assert.EndsWith("（已上报）", vm.ConnectionDiagnosticText);
        // No core is running in the tests, so the uploaded report must name CORE_NOT_RUNNING.
        Assert.Contains(f.Api.Events.Skip(before), e => e.Content.Contains("CORE_NOT_RUNNING"));
    }
}
