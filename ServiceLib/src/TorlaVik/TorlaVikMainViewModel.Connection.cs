/*
 * Runs the main view model's startup, data refreshes, connect and disconnect, node selection and
 * routing-mode changes. Network and core work goes to _service, and the chosen node and route are
 * saved through TorlaVikStorage. Startup has two phases. The user profile, node list and default
 * node are awaited before the splash is hidden. Plans, coupons, reward data and dialogs load
 * afterwards in a task that is not awaited. IsBusy is the shared re-entrancy guard, and
 * IsConnected is re-read from the core with SyncConnectionStateFromCore around each operation
 * instead of being trusted. An unauthorized signal is moved to the main thread, clears the UI and
 * re-runs the account flow.
 */
using System.Diagnostics;
using ReactiveUI.Primitives.Concurrency;
using Disposable = ReactiveUI.Primitives.Disposables.Scope;
using ReactiveUI;

namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    public async Task InitializeAsync()
    {
        // IsBusy is also set by ConnectAsync, DisconnectAsync, RefreshDataAsync and
        // SelectRoutingModeAsync, so a call made while any of them runs returns without doing
        // anything.
        if (IsBusy)
        {
            return;
        }

        var startupTimer = Stopwatch.StartNew();
        IsBusy = true;
        try
        {
            // The core is initialized first because SyncConnectionStateFromCore reads whether it
            // is running.
            await EnsureCoreInitializedAsync();
            LogStartupStep(startupTimer, "CoreInitialized");
            SyncConnectionStateFromCore();
            StatusText = "正在同步账号";
            await _service.InitializeAccountAsync();
            LogStartupStep(startupTimer, "AccountInitialized");
            BindCachedState();
            await RefreshStartupEssentialDataAsync(startupTimer);
            // Connection state is read again because the core may have started or stopped during
            // the awaits above.
            SyncConnectionStateFromCore();
            StatusText = IsConnected ? $"已连接：{TorlaVikStorage.State.NodeName}" : "未连接";
            // The deferred phase is not awaited, so the splash hides as soon as the essential data
            // is bound. It catches its own exceptions, and it may still be running after IsBusy is
            // cleared below, so the busy guard does not cover it.
            _ = RefreshStartupDeferredDataAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(TorlaVikMainViewModel) + ".Initialize", ex);
            StatusText = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the splash never stays up after an error.
            IsBusy = false;
            SplashVisible = false;
            LogStartupStep(startupTimer, "SplashHidden");
        }
    }

    private void OnUnauthorizedReceived(string message)
    {
        // The restart is scheduled on the main-thread scheduler so that it and the property
        // changes it makes run there. There is nothing to cancel, so an empty disposable is
        // returned, and the restart task is not awaited.
        RxSchedulers.MainThreadScheduler.Schedule(message, (scheduler, msg) =>
        {
            _ = RestartFromUnauthorizedAsync(msg);
            return Disposable.Empty;
        });
    }

    private async Task RestartFromUnauthorizedAsync(string message)
    {
        // Repeated unauthorized signals are dropped while a restart is in progress. The check and
        // the set both run before the first await, so two scheduled calls cannot both pass.
        if (_handlingUnauthorized)
        {
            return;
        }

        _handlingUnauthorized = true;
        try
        {
            StopOrderDetailPolling();
            ResetTransientDialogs();
            SubPageVisible = false;
            SubPageKey = string.Empty;
            SelectedTabIndex = 0;
            StatusText = Extension.IsNotEmpty(message) ? message : "登录已失效，请重新登录";
            SplashVisible = true;
            // Keeps the splash and the message up for half a second before the account flow starts
            // again.
            await Task.Delay(500);
            // Unlike InitializeAsync, this path neither checks nor sets IsBusy.
            await RestartAccountFlowAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(TorlaVikMainViewModel) + ".RestartFromUnauthorized", ex);
            StatusText = ex.Message;
        }
        finally
        {
            SplashVisible = false;
            _handlingUnauthorized = false;
        }
    }

    /// <summary>
    /// Follows the same order as InitializeAsync, but loads all data in one awaited pass and logs
    /// no timings.
    /// </summary>
    private async Task RestartAccountFlowAsync()
    {
        await EnsureCoreInitializedAsync();
        SyncConnectionStateFromCore();
        StatusText = "正在同步账号";
        await _service.InitializeAccountAsync();
        BindCachedState();
        await RefreshDataCoreAsync();
        SyncConnectionStateFromCore();
        StatusText = IsConnected ? $"已连接：{TorlaVikStorage.State.NodeName}" : "未连接";
    }

    /// <summary>
    /// Hides every modal flag so that no dialog from the previous session stays over the splash.
    /// </summary>
    private void ResetTransientDialogs()
    {
        SignDialogVisible = false;
        CouponRewardVisible = false;
        RoutingModeDialogVisible = false;
        ConnectionTestVisible = false;
        PreConnectionDiagnosticVisible = false;
        VipSvipNoticeVisible = false;
        UpdateNoticeVisible = false;
        SystemNoticeVisible = false;
        GuideOverlayVisible = false;
        DeleteConfirmVisible = false;
    }

    /// <summary>
    /// Adds the busy guard and error reporting around RefreshDataCoreAsync, which itself lets
    /// exceptions escape.
    /// </summary>
    public async Task RefreshDataAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await RefreshDataCoreAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(TorlaVikMainViewModel) + ".RefreshData", ex);
            StatusText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// All seven requests start before any await, so they run concurrently. Their results are then
    /// bound in a fixed order. A faulted task throws at its own await and skips every later step,
    /// while the remaining requests keep running unobserved.
    /// </summary>
    private async Task RefreshDataCoreAsync()
    {
        SyncConnectionStateFromCore();
        var userTask = _service.RefreshUserInfoAsync();
        var nodesTask = _service.GetNodeListAsync();
        var plansTask = _service.GetPlansAsync();
        var couponsTask = _service.GetCouponsAsync(1, 1);
        var hotSitesTask = _service.GetHotSitesAsync();
        var questionsTask = _service.GetQuestionsAsync();
        var signStateTask = _service.GetSignStateAsync();

        var profile = await userTask;
        // A null profile leaves the user fields from the previous refresh as they were.
        if (profile is not null)
        {
            UserEmail = profile.Email.IsNotEmpty() ? profile.Email : "游客账号";
            BalanceText = profile.Balance.ToString("0.00");
            MeBalanceText = profile.Balance.ToString("0.00");
            CouponText = profile.CouponCount.ToString();
            VipText = BuildVipText(profile.VipLevel, profile.ExpiredAt);
            BindHomeVipInfo(profile.VipLevel, profile.ExpiredAt, TorlaVikStorage.State.UserSourceType);
        }

        var nodes = await nodesTask;
        Nodes.Clear();
        Nodes.AddRange(nodes);
        var defaultNode = await _service.RefreshDefaultNodeAsync(Nodes.ToList());
        // The selection falls back in order: the service's default node, then the node matching
        // the stored NodeId, then the first node, then null if the list is empty. For example, if
        // the service returns null and the stored NodeId is 5, the node with Id 5 is selected.
        SelectedNode = defaultNode ?? Nodes.FirstOrDefault(x => x.Id == TorlaVikStorage.State.NodeId) ?? Nodes.FirstOrDefault();
        RenderDisplayNodes();

        var plans = await plansTask;
        Plans.Clear();
        Plans.AddRange(plans);

        var coupons = await couponsTask;
        Coupons.Clear();
        Coupons.AddRange(coupons);

        // Plans are rendered only after coupons have been loaded as well.
        RenderDisplayPlans();
        BindCachedState();

        var hotSites = await hotSitesTask;
        var questions = await questionsTask;
        var signState = await signStateTask;
        await RefreshRewardAndMeAsync(hotSites, questions, signState);

        // At most one of the guide, the update notice and the system notice is shown per refresh.
        // The claimable coupon loads only when none of the three appeared.
        if (await MaybeShowInitialHomeGuideAsync())
        {
            return;
        }

        if (ShowUpdateNoticeIfNeeded())
        {
            return;
        }

        if (!await ShowSystemNoticeIfNeededAsync())
        {
            await LoadClaimableCouponAsync();
        }
    }

    /// <summary>
    /// Loads only the profile and the node list. Each log entry records the time since
    /// InitializeAsync started.
    /// </summary>
    private async Task RefreshStartupEssentialDataAsync(Stopwatch startupTimer)
    {
        SyncConnectionStateFromCore();
        var userTask = _service.RefreshUserInfoAsync();
        var nodesTask = _service.GetNodeListAsync();

        var profile = await userTask;
        LogStartupStep(startupTimer, "UserInfoLoaded");
        if (profile is not null)
        {
            UserEmail = profile.Email.IsNotEmpty() ? profile.Email : "游客账号";
            BalanceText = profile.Balance.ToString("0.00");
            MeBalanceText = profile.Balance.ToString("0.00");
            CouponText = profile.CouponCount.ToString();
            VipText = BuildVipText(profile.VipLevel, profile.ExpiredAt);
            BindHomeVipInfo(profile.VipLevel, profile.ExpiredAt, TorlaVikStorage.State.UserSourceType);
        }

        var nodes = await nodesTask;
        LogStartupStep(startupTimer, "NodesLoaded");
        Nodes.Clear();
        Nodes.AddRange(nodes);
        var defaultNode = await _service.RefreshDefaultNodeAsync(Nodes.ToList());
        LogStartupStep(startupTimer, "DefaultNodeLoaded");
        SelectedNode = defaultNode ?? Nodes.FirstOrDefault(x => x.Id == TorlaVikStorage.State.NodeId) ?? Nodes.FirstOrDefault();
        RenderDisplayNodes();
        BindCachedState();
    }

    /// <summary>
    /// Fetches the same data as the rest of RefreshDataCoreAsync, with its own timer that starts at
    /// zero here. Errors are only logged, and StatusText is left untouched.
    /// </summary>
    private async Task RefreshStartupDeferredDataAsync()
    {
        var timer = Stopwatch.StartNew();
        try
        {
            var plansTask = _service.GetPlansAsync();
            var couponsTask = _service.GetCouponsAsync(1, 1);
            var hotSitesTask = _service.GetHotSitesAsync();
            var questionsTask = _service.GetQuestionsAsync();
            var signStateTask = _service.GetSignStateAsync();

            var plans = await plansTask;
            Plans.Clear();
            Plans.AddRange(plans);
            LogStartupStep(timer, "DeferredPlansLoaded");

            var coupons = await couponsTask;
            Coupons.Clear();
            Coupons.AddRange(coupons);
            LogStartupStep(timer, "DeferredCouponsLoaded");

            RenderDisplayPlans();

            var hotSites = await hotSitesTask;
            var questions = await questionsTask;
            var signState = await signStateTask;
            await RefreshRewardAndMeAsync(hotSites, questions, signState);
            LogStartupStep(timer, "DeferredRewardMeLoaded");

            if (await MaybeShowInitialHomeGuideAsync())
            {
                return;
            }

            if (ShowUpdateNoticeIfNeeded())
            {
                return;
            }

            if (!await ShowSystemNoticeIfNeededAsync())
            {
                await LoadClaimableCouponAsync();
            }

            // Not reached when the guide or the update notice returns early, so this entry is
            // missing in those runs.
            LogStartupStep(timer, "DeferredDialogsLoaded");
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(TorlaVikMainViewModel) + ".RefreshStartupDeferredData", ex);
        }
    }

    private static void LogStartupStep(Stopwatch timer, string step)
    {
        // Logs the cumulative time since the timer started, not the time of this step alone. An
        // example entry is "TorlaVikStartup.NodesLoaded: 850ms".
        Logging.SaveLog($"TorlaVikStartup.{step}: {timer.ElapsedMilliseconds}ms");
    }

    private void SyncConnectionStateFromCore()
    {
        // IsConnected reflects only whether the core is running now, not any remembered state.
        IsConnected = _service.IsCoreRunning();
    }

    private async Task RefreshUserInfoForTabAsync(int tabIndex)
    {
        // Overlapping refreshes are dropped, and so are refreshes for a tab that is no longer
        // selected.
        if (_tabUserInfoRefreshing || tabIndex != SelectedTabIndex)
        {
            return;
        }

        _tabUserInfoRefreshing = true;
        try
        {
            var profile = await _service.RefreshUserInfoAsync();
            // The tab is checked again after the await, so a result that arrives after the user
            // has switched tabs is discarded.
            if (profile is null || tabIndex != SelectedTabIndex)
            {
                return;
            }

            // Only BindCachedState runs here; the profile text fields set by the full refresh are
            // not reassigned.
            BindCachedState();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(TorlaVikMainViewModel) + ".RefreshUserInfoForTab", ex);
        }
        finally
        {
            _tabUserInfoRefreshing = false;
        }
    }

    /// <summary>
    /// Starts the three reward and profile-page requests concurrently, then passes their results to
    /// the binding overload.
    /// </summary>
    private async Task RefreshRewardAndMeAsync()
    {
        var hotSitesTask = _service.GetHotSitesAsync();
        var questionsTask = _service.GetQuestionsAsync();
        var signStateTask = _service.GetSignStateAsync();
        var hotSites = await hotSitesTask;
        var questions = await questionsTask;
        var signState = await signStateTask;
        await RefreshRewardAndMeAsync(hotSites, questions, signState);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task.
    /// </summary>
    private Task RefreshRewardAndMeAsync(
        List<TorlaVikHotSiteItem> hotSites,
        List<TorlaVikQuestionItem> questions,
        TorlaVikSignState? signState)
    {
        HotSites.Clear();
        HotSites.AddRange(hotSites);

        Questions.Clear();
        // At most four questions are shown. An empty list falls back to the default set.
        if (questions.Count > 0)
        {
            Questions.AddRange(questions.Take(4));
        }
        else
        {
            BindDefaultQuestions();
        }

        // By this point HotSites and Questions have been replaced, but with a null sign state the
        // sign collections and texts keep their previous contents.
        if (signState is null)
        {
            return Task.CompletedTask;
        }

        foreach (var item in signState.List)
        {
            // For example, with SignedDay 3, days 1 to 3 are marked signed and the rest are not.
            item.IsSigned = item.Day <= signState.SignedDay;
        }

        // The list is split into the first four items on top, items five and six at the bottom,
        // and the seventh as SignDay7, which is null if there are fewer than seven items.
        SignItems.Clear();
        SignItems.AddRange(signState.List);
        SignTopItems.Clear();
        SignTopItems.AddRange(signState.List.Take(4));
        SignBottomItems.Clear();
        SignBottomItems.AddRange(signState.List.Skip(4).Take(2));
        SignDay7 = signState.List.Skip(6).FirstOrDefault();
        SignButtonText = signState.TodaySign ? "已签到" : "立即签到";
        // The next reward day is SignedDay modulo the list length, plus one. With seven items,
        // SignedDay 3 gives day 4 and SignedDay 7 wraps to day 1. Math.Max stops division by zero
        // on an empty list; then no item matches, and the type defaults to 1 with the value from
        // signState.RewardValue.
        var nextReward = signState.List.FirstOrDefault(x => x.Day == (signState.SignedDay % Math.Max(1, signState.List.Count)) + 1);
        var rewardType = nextReward?.Type ?? 1;
        var rewardValue = nextReward?.Value ?? signState.RewardValue;
        // The same next-reward item is used in both branches; only the prefix changes depending on
        // whether today is already signed.
        SignDialogDesc = signState.TodaySign
            ? BuildSignRewardDesc("明日签到领取：", rewardType, rewardValue)
            : BuildSignRewardDesc("今日签到赠送：", rewardType, rewardValue);
        return Task.CompletedTask;
    }

    private async Task ToggleConnectionAsync()
    {
        // The toggle acts on the core's real state, not on a property that may be stale.
        SyncConnectionStateFromCore();
        if (IsConnected)
        {
            await DisconnectAsync();
        }
        else
        {
            await ConnectAsync();
        }
    }

    public async Task StartProxyFromTrayAsync()
    {
        SyncConnectionStateFromCore();
        if (!IsConnected)
        {
            await ConnectAsync();
        }
    }

    public async Task ClearProxyFromTrayAsync()
    {
        SyncConnectionStateFromCore();
        if (IsConnected)
        {
            await DisconnectAsync();
            return;
        }

        // When no connection exists, only the system proxy is cleared and the core is not touched.
        try
        {
            await _service.ClearSystemProxyOnlyAsync();
            SyncConnectionStateFromCore();
            // Set to false even after the sync, so the UI shows a disconnected state after the
            // proxy is cleared.
            IsConnected = false;
            StatusText = "未连接";
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(TorlaVikMainViewModel) + ".ClearProxyFromTray", ex);
            StatusText = Extension.IsNotEmpty(ex.Message) ? ex.Message : "清除系统代理失败";
        }
    }

    /// <summary>
    /// The result tells SelectNodeFromListAsync whether to roll back. A call rejected by the busy
    /// guard also returns false, so callers treat it as a failed connect.
    /// </summary>
    private async Task<bool> ConnectAsync()
    {
        if (IsBusy)
        {
            return false;
        }

        var node = SelectedNode;
        if (node is null)
        {
            StatusText = "请选择节点";
            return false;
        }

        IsBusy = true;
        ConnectionStartingVisible = true;
        ConnectButtonText = "正在启动";
        try
        {
            await EnsureCoreInitializedAsync();
            StatusText = "正在启动";
            // UpdateCoreMessageAsync is passed as the callback for core messages while the
            // connection starts.
            await _service.ConnectNodeAsync(node, RouteMode, UpdateCoreMessageAsync);
            SyncConnectionStateFromCore();
            // A connect call that completes is not trusted on its own. If the core is not running,
            // the exception sends the flow into the shared failure handling.
            if (!IsConnected)
            {
                throw new InvalidOperationException("连接失败，请检查节点后重试");
            }
            StatusText = $"已连接：{node.Name}";
            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(TorlaVikMainViewModel) + ".Connect", ex);
            SyncConnectionStateFromCore();
            // The connect button visuals are reset only when the core is not running. If it is
            // still up, the connected visuals stay.
            if (!IsConnected)
            {
                ConnectButtonText = "一键连接";
                ConnectButtonImage = "/Resources/TorlaVik/home_connect.png";
                SelectedNodeDelayText = "问题检测";
            }
            StatusText = Extension.IsNotEmpty(ex.Message) ? ex.Message : "连接失败";
            return false;
        }
        finally
        {
            ConnectionStartingVisible = false;
            IsBusy = false;
        }
    }

    private async Task DisconnectAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            StatusText = "正在断开";
            await _service.DisconnectAsync();
            SyncConnectionStateFromCore();
            // After a successful disconnect call, the property is forced to false whatever the
            // sync read.
            IsConnected = false;
            StatusText = "未连接";
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(TorlaVikMainViewModel) + ".Disconnect", ex);
            // If the disconnect call failed but the core stopped anyway, the result is shown as
            // disconnected and the error text is not shown.
            SyncConnectionStateFromCore();
            if (!IsConnected)
            {
                StatusText = "未连接";
                return;
            }
            StatusText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void SwitchBuyLevel(int level)
    {
        // Tapping the current level does nothing, so a manually chosen coupon survives. Any real
        // switch clears the coupon match.
        if (BuyLevel == level)
        {
            return;
        }

        _couponSelectedManually = false;
        MatchedCoupon = null;
        BuyLevel = level;
        // Level 2 lights the SVIP tab and level 1 lights the VIP tab. Any other value leaves both
        // inactive.
        SvipTabImage = level == 2 ? "/Resources/TorlaVik/svip_act.png" : "/Resources/TorlaVik/svip_inact.png";
        VipTabImage = level == 1 ? "/Resources/TorlaVik/vip_act.png" : "/Resources/TorlaVik/vip_inact.png";
        SvipIndicatorOpacity = level == 2 ? 1 : 0;
        VipIndicatorOpacity = level == 1 ? 1 : 0;
        RenderDisplayPlans();
    }

    private void ApplyDefaultBuyLevelIfNeeded()
    {
        // Runs once per view model. RechargeCurrent equal to 1 selects level 2; any other value
        // selects level 1.
        if (_buyDefaultLevelApplied)
        {
            return;
        }

        _buyDefaultLevelApplied = true;
        var defaultLevel = TorlaVikStorage.State.RechargeCurrent == 1 ? 2 : 1;
        if (BuyLevel != defaultLevel)
        {
            SwitchBuyLevel(defaultLevel);
            return;
        }

        // When the level already matches, plans are rendered only if they have loaded but nothing
        // is displayed yet.
        if (DisplayPlans.Count == 0 && Plans.Count > 0)
        {
            RenderDisplayPlans();
        }
    }

    /// <summary>
    /// Unlike SwitchBuyLevel, there is no equality check, so the node list is always re-rendered.
    /// </summary>
    private void SwitchNodeLevel(int level)
    {
        NodeLevel = level;
        NodeSvipTabImage = level == 2 ? "/Resources/TorlaVik/svip_act.png" : "/Resources/TorlaVik/svip_inact.png";
        NodeVipTabImage = level == 1 ? "/Resources/TorlaVik/vip_act.png" : "/Resources/TorlaVik/vip_inact.png";
        NodeSvipIndicatorOpacity = level == 2 ? 1 : 0;
        NodeVipIndicatorOpacity = level == 1 ? 1 : 0;
        RenderDisplayNodes();
    }

    private async Task SelectNodeFromListAsync(TorlaVikNodeItem node)
    {
        if (IsBusy)
        {
            return;
        }

        SyncConnectionStateFromCore();
        // Counts as already connected only when the core is running on this same node. Picking
        // that node just closes the sub page.
        var wasConnected = IsConnected && TorlaVikStorage.State.NodeId == node.Id;
        // The previous selection and the stored node fields are captured so they can be restored
        // and saved if connecting fails.
        var previousNode = SelectedNode;
        var previousNodeId = TorlaVikStorage.State.NodeId;
        var previousNodeName = TorlaVikStorage.State.NodeName;
        var previousNodeDelay = TorlaVikStorage.State.NodeDelay;
        var previousNodeFree = TorlaVikStorage.State.NodeFree;
        var previousNodeFlagUrl = TorlaVikStorage.State.NodeFlagUrl;

        foreach (var item in Nodes)
        {
            item.IsSelected = item.Id == node.Id;
        }

        SelectedNode = node;
        if (wasConnected)
        {
            SubPageVisible = false;
            SubPageKey = string.Empty;
            return;
        }

        PayLoading = true;
        try
        {
            // Exceptions inside ConnectAsync are caught there and come back as false, so the
            // rollback below handles them. A failure in SaveAsync during the rollback still
            // propagates after PayLoading is cleared.
            var connected = await ConnectAsync();
            if (connected)
            {
                SubPageVisible = false;
                SubPageKey = string.Empty;
                return;
            }

            TorlaVikStorage.State.NodeId = previousNodeId;
            TorlaVikStorage.State.NodeName = previousNodeName;
            TorlaVikStorage.State.NodeDelay = previousNodeDelay;
            TorlaVikStorage.State.NodeFree = previousNodeFree;
            TorlaVikStorage.State.NodeFlagUrl = previousNodeFlagUrl;
            await TorlaVikStorage.SaveAsync();
            SelectedNode = previousNode;
            foreach (var item in Nodes)
            {
                item.IsSelected = previousNode is not null && item.Id == previousNode.Id;
            }
            RenderDisplayNodes();
        }
        finally
        {
            PayLoading = false;
        }
    }

    private void RenderDisplayNodes()
    {
        DisplayNodes.Clear();
        // Shows the nodes of the current NodeLevel. If none match, the whole list is shown.
        // Selection marks are updated only on the nodes that are displayed.
        var selected = Nodes.Where(x => x.Level == NodeLevel).ToList();
        if (selected.Count == 0)
        {
            selected = Nodes.ToList();
        }

        foreach (var node in selected)
        {
            node.IsSelected = SelectedNode is not null && node.Id == SelectedNode.Id;
        }

        DisplayNodes.AddRange(selected);
    }

    private async Task SelectRoutingModeAsync(string mode)
    {
        if (IsBusy)
        {
            return;
        }

        SyncConnectionStateFromCore();
        // Any value other than exactly "global" becomes "smart", so "Global" maps to "smart". The
        // comparison below ignores case.
        var normalized = mode == "global" ? "global" : "smart";
        if (RouteMode.Equals(normalized, StringComparison.OrdinalIgnoreCase))
        {
            UpdateRoutingDialogState();
            RoutingModeDialogVisible = false;
            return;
        }

        // An empty current mode is recorded as "smart" for the rollback.
        var previousMode = RouteMode.IsNotEmpty() ? RouteMode : "smart";
        IsBusy = true;
        try
        {
            RouteMode = normalized;
            TorlaVikStorage.State.RouteMode = RouteMode;
            await TorlaVikStorage.SaveAsync();
            // A running core gets the full route apply with progress messages. Otherwise only the
            // preset is applied.
            if (IsConnected)
            {
                await _service.ApplyRouteModeAsync(RouteMode, UpdateCoreMessageAsync);
            }
            else
            {
                await _service.ApplyRoutePresetOnlyAsync(RouteMode);
            }
            UpdateRoutingDialogState();
            RoutingModeDialogVisible = false;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(TorlaVikMainViewModel) + ".SelectRoutingMode", ex);
            SyncConnectionStateFromCore();
            // The previous mode is restored only while connected. When disconnected, the new mode
            // stays saved even if applying the preset failed. In both cases the dialog stays open.
            if (IsConnected)
            {
                RouteMode = previousMode;
                TorlaVikStorage.State.RouteMode = previousMode;
                await TorlaVikStorage.SaveAsync();
                UpdateRoutingDialogState();
            }
            StatusText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void UpdateRoutingDialogState()
    {
        // Any mode other than "global", in any case, counts as smart, which agrees with the
        // normalization in SelectRoutingModeAsync.
        var smart = !RouteMode.Equals("global", StringComparison.OrdinalIgnoreCase);
        SmartRouteIcon = smart ? "/Resources/TorlaVik/route_selected.png" : "/Resources/TorlaVik/route_unselected.png";
        GlobalRouteIcon = smart ? "/Resources/TorlaVik/route_unselected.png" : "/Resources/TorlaVik/route_selected.png";
        SmartRouteIconColor = smart ? "#00B989" : "#333333";
        GlobalRouteIconColor = smart ? "#333333" : "#00B989";
        SmartRouteColor = smart ? "#029D72" : "#333333";
        GlobalRouteColor = smart ? "#333333" : "#029D72";
    }
}
