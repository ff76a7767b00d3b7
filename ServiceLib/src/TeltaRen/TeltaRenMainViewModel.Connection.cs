/*
 * Drives the main screen's account loading, data refresh, proxy connection, node selection and
 * routing mode. Startup first awaits the essential data (user info and nodes) before hiding the
 * splash, then loads plans, coupons, rewards and dialogs in a task that is not awaited. `IsBusy`
 * is the shared guard: the public entry points, connect, disconnect and the selection handlers
 * return early while it is set. `IsConnected` is re-read from `_service.IsCoreRunning()` before
 * and after each operation instead of being trusted from earlier. Unauthorized messages are moved
 * onto the main thread and restart the account flow, with `_handlingUnauthorized` blocking
 * re-entry.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Disposables;
using DynamicData;
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;

namespace ServiceLib.TeltaRen;

public sealed partial class TeltaRenMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Returns at once if busy. Otherwise it runs core init, account sync and essential data in
    /// order, logging elapsed milliseconds after each step, and always hides the splash in the
    /// finally block, even on failure.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (IsBusy)
        {
            return;
        }

        var timer = Stopwatch.StartNew();
        IsBusy = true;
        try
        {
            await EnsureCoreInitializedAsync();
            LogStartupStep(timer, "CoreInitialized");
            // Read right after core init so the UI has a connection state before the account sync.
            SyncConnectionStateFromCore();
            StatusText = "正在同步账号";
            await _service.InitializeAccountAsync();
            LogStartupStep(timer, "AccountInitialized");
            BindCachedState();
            await RefreshStartupEssentialDataAsync(timer);
            // Read again because the status text below depends on the current core state.
            SyncConnectionStateFromCore();
            StatusText = IsConnected ? $"已连接：{TeltaRenStorage.State.NodeName}" : "未连接";
            // Not awaited, so the splash hides without waiting for plans, rewards or dialogs. That
            // method catches and logs its own exceptions and does not hold `IsBusy`.
            _ = RefreshStartupDeferredDataAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenMainViewModel.Initialize", ex);
            StatusText = ex.Message;
        }
        finally
        {
            IsBusy = false;
            SplashVisible = false;
            LogStartupStep(timer, "SplashHidden");
        }
    }

    private void OnUnauthorizedReceived(string message)
    {
        // The message is passed as scheduler state. `Disposable.Empty` is returned because there
        // is nothing to cancel, and the restart task is discarded.
        RxSchedulers.MainThreadScheduler.Schedule(message, (scheduler, msg) =>
        {
            _ = RestartFromUnauthorizedAsync(msg);
            return Disposable.Empty;
        });
    }

    /// <summary>
    /// `_handlingUnauthorized` drops any second unauthorized signal that arrives while a restart is
    /// still awaiting. The flow closes polling and dialogs, returns to tab 0, shows the splash for
    /// at least 500 ms, then reloads the account. The splash is hidden and the flag cleared in the
    /// finally block, whatever the outcome.
    /// </summary>
    private async Task RestartFromUnauthorizedAsync(string message)
    {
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
            // An empty server message falls back to a default text.
            StatusText = message.IsNotEmpty() ? message : "登录已失效，请重新登录";
            SplashVisible = true;
            await Task.Delay(500);
            await RestartAccountFlowAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenMainViewModel.RestartFromUnauthorized", ex);
            StatusText = ex.Message;
        }
        finally
        {
            SplashVisible = false;
            _handlingUnauthorized = false;
        }
    }

    /// <summary>
    /// Repeats the startup sequence but loads everything in one pass through `RefreshDataCoreAsync`
    /// and logs no timings. It does not touch `IsBusy`, and exceptions propagate to the caller's
    /// catch.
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
        StatusText = IsConnected ? $"已连接：{TeltaRenStorage.State.NodeName}" : "未连接";
    }

    private void ResetTransientDialogs()
    {
        SignDialogVisible = false;
        CouponRewardVisible = false;
        RoutingModeDialogVisible = false;
        ConnectionTestVisible = false;
        VipSvipNoticeVisible = false;
        UpdateNoticeVisible = false;
        SystemNoticeVisible = false;
        GuideOverlayVisible = false;
        DeleteConfirmVisible = false;
    }

    /// <summary>
    /// Public refresh entry point. It is ignored while another busy operation runs, and errors end
    /// up in the status text.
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
            Logging.SaveLog("TeltaRenMainViewModel.RefreshData", ex);
            StatusText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Starts all seven service calls before awaiting any of them, so the requests overlap. They
    /// are then awaited in the order their results are bound. After binding, at most one prompt is
    /// raised: guide, then update notice, then system notice, then claimable coupon. The chain
    /// stops at the first one that reports it was shown.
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

        var userInfo = await userTask;
        // A null user leaves the previous user fields in place.
        if (userInfo is not null)
        {
            // An empty email shows the guest label.
            UserEmail = userInfo.Email.IsNotEmpty() ? userInfo.Email : "游客账号";
            BalanceText = userInfo.Balance.ToString("0.00");
            MeBalanceText = userInfo.Balance.ToString("0.00");
            CouponText = userInfo.CouponCount.ToString();
            VipText = BuildVipText(userInfo.VipLevel, userInfo.ExpiredAt);
            BindHomeVipInfo(userInfo.VipLevel, userInfo.ExpiredAt, TeltaRenStorage.State.UserSourceType);
        }

        var nodes = await nodesTask;
        Nodes.Clear();
        Nodes.AddRange(nodes);
        var defaultNode = await _service.RefreshDefaultNodeAsync(Nodes.ToList());
        // Falls back from the service's default node, to the node matching the stored `NodeId`, to
        // the first node. It is null only when the list is empty.
        SelectedNode = defaultNode ?? Nodes.FirstOrDefault(x => x.Id == TeltaRenStorage.State.NodeId) ?? Nodes.FirstOrDefault();
        RenderDisplayNodes();

        var plans = await plansTask;
        Plans.Clear();
        Plans.AddRange(plans);
        var coupons = await couponsTask;
        Coupons.Clear();
        Coupons.AddRange(coupons);
        RenderDisplayPlans();
        BindCachedState();

        var hotSites = await hotSitesTask;
        var questions = await questionsTask;
        var signState = await signStateTask;
        await RefreshRewardAndMeAsync(hotSites, questions, signState);
        if (await MaybeShowInitialHomeGuideAsync())
        {
            return;
        }

        if (ShowUpdateNoticeIfNeeded())
        {
            return;
        }

        if (await ShowSystemNoticeIfNeededAsync())
        {
            return;
        }

        await LoadClaimableCouponAsync();
    }

    /// <summary>
    /// Startup subset of `RefreshDataCoreAsync`: it does only the user and node part, with timing
    /// logs between steps. Exceptions propagate to `InitializeAsync`.
    /// </summary>
    private async Task RefreshStartupEssentialDataAsync(Stopwatch timer)
    {
        SyncConnectionStateFromCore();
        var userTask = _service.RefreshUserInfoAsync();
        var nodesTask = _service.GetNodeListAsync();

        var userInfo = await userTask;
        LogStartupStep(timer, "UserInfoLoaded");
        if (userInfo is not null)
        {
            UserEmail = userInfo.Email.IsNotEmpty() ? userInfo.Email : "游客账号";
            BalanceText = userInfo.Balance.ToString("0.00");
            MeBalanceText = userInfo.Balance.ToString("0.00");
            CouponText = userInfo.CouponCount.ToString();
            VipText = BuildVipText(userInfo.VipLevel, userInfo.ExpiredAt);
            BindHomeVipInfo(userInfo.VipLevel, userInfo.ExpiredAt, TeltaRenStorage.State.UserSourceType);
        }

        var nodes = await nodesTask;
        LogStartupStep(timer, "NodesLoaded");
        Nodes.Clear();
        Nodes.AddRange(nodes);
        var defaultNode = await _service.RefreshDefaultNodeAsync(Nodes.ToList());
        LogStartupStep(timer, "DefaultNodeLoaded");
        SelectedNode = defaultNode ?? Nodes.FirstOrDefault(x => x.Id == TeltaRenStorage.State.NodeId) ?? Nodes.FirstOrDefault();
        RenderDisplayNodes();
        BindCachedState();
    }

    /// <summary>
    /// Uses its own stopwatch, so these timings count from when the deferred load started, not from
    /// app start. Failures are only logged, and the status text is left alone.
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

            // Same prompt chain as the full refresh, but "DeferredDialogsLoaded" is logged only
            // when neither the guide nor the update notice returned early.
            if (!await ShowSystemNoticeIfNeededAsync())
            {
                await LoadClaimableCouponAsync();
            }

            LogStartupStep(timer, "DeferredDialogsLoaded");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenMainViewModel.RefreshStartupDeferredData", ex);
        }
    }

    /// <summary>
    /// Writes entries such as "TeltaRenStartup.NodesLoaded: 120ms".
    /// </summary>
    private static void LogStartupStep(Stopwatch timer, string step)
    {
        Logging.SaveLog($"TeltaRenStartup.{step}: {timer.ElapsedMilliseconds}ms");
    }

    private void SyncConnectionStateFromCore()
    {
        // `IsConnected` is overwritten on every call and mirrors only what `IsCoreRunning()`
        // reports.
        IsConnected = _service.IsCoreRunning();
    }

    /// <summary>
    /// Drops overlapping calls through `_tabUserInfoRefreshing`. `tabIndex` is checked both before
    /// and after the await, so a result that arrives after the user has left the tab is not bound.
    /// Errors are logged only.
    /// </summary>
    private async Task RefreshUserInfoForTabAsync(int tabIndex)
    {
        if (_tabUserInfoRefreshing
            || tabIndex != SelectedTabIndex)
        {
            return;
        }

        _tabUserInfoRefreshing = true;
        try
        {
            var userInfo = await _service.RefreshUserInfoAsync();
            if (userInfo is null
                || tabIndex != SelectedTabIndex)
            {
                return;
            }

            BindCachedState();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenMainViewModel.RefreshUserInfoForTab", ex);
        }
        finally
        {
            _tabUserInfoRefreshing = false;
        }
    }

    /// <summary>
    /// Fetches the three reward and profile sources concurrently, then hands them to the binding
    /// overload.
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
    /// Fully synchronous despite returning a `Task`. Hot sites are always replaced, and questions
    /// are capped at four or fall back to the defaults when the list is empty. When `signState` is
    /// null, the sign-in fields keep their previous values.
    /// </summary>
    private Task RefreshRewardAndMeAsync(List<TeltaRenHotSiteItem> hotSites, List<TeltaRenQuestionItem> questions, TeltaRenSignState signState)
    {
        HotSites.Clear();
        HotSites.AddRange(hotSites);

        Questions.Clear();
        if (questions.Count > 0)
        {
            Questions.AddRange(questions.Take(4));
        }
        else
        {
            BindDefaultQuestions();
        }

        if (signState is null)
        {
            return Task.CompletedTask;
        }

        foreach (var item in signState.List)
        {
            // A day counts as signed when it is not after `SignedDay`. For example, with
            // `SignedDay` 3, days 1 to 3 are marked signed.
            item.IsSigned = item.Day <= signState.SignedDay;
        }

        SignItems.Clear();
        SignItems.AddRange(signState.List);

        SignTopItems.Clear();
        // The first four days form the top row, items five and six the bottom row, and the seventh
        // item the large tile. `SignDay7` is null when fewer than seven items exist.
        SignTopItems.AddRange(signState.List.Take(4));
        SignBottomItems.Clear();
        SignBottomItems.AddRange(signState.List.Skip(4).Take(2));
        SignDay7 = signState.List.Skip(6).FirstOrDefault();
        SignButtonText = signState.TodaySign ? "已签到" : "立即签到";
        // Next reward day = `SignedDay` mod item count + 1, which wraps around the cycle. With 7
        // items, `SignedDay` 3 gives day 4, and `SignedDay` 7 gives 7 % 7 + 1 = 1. `Math.Max`
        // avoids a division by zero on an empty list, and `checked` throws on overflow.
        var nextReward = signState.List.FirstOrDefault(x => x.Day == checked((signState.SignedDay % Math.Max(1, signState.List.Count)) + 1));
        // When no matching day exists, it falls back to `signState.RewardValue` and reward type 1.
        var currentRewardValue = nextReward?.Value ?? signState.RewardValue;
        // `TodaySign` only picks which of the two prefixes describes that same next reward.
        SignDialogDesc = signState.TodaySign
            ? BuildSignRewardDesc("明日签到领取：", nextReward?.Type ?? 1, currentRewardValue)
            : BuildSignRewardDesc("今日签到赠送：", nextReward?.Type ?? 1, currentRewardValue);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Decides from the live core state, not from the cached flag, so a core that stopped on its
    /// own is reconnected rather than disconnected.
    /// </summary>
    private async Task ToggleConnectionAsync()
    {
        SyncConnectionStateFromCore();
        if (IsConnected)
        {
            await DisconnectAsync();
            return;
        }

        await ConnectAsync();
    }

    /// <summary>
    /// Tray action that does nothing when already connected.
    /// </summary>
    public async Task StartProxyFromTrayAsync()
    {
        SyncConnectionStateFromCore();
        if (IsConnected)
        {
            return;
        }

        await ConnectAsync();
    }

    /// <summary>
    /// When connected, it disconnects fully. Otherwise it only clears the system proxy and forces
    /// the disconnected display, whatever the sync read.
    /// </summary>
    public async Task ClearProxyFromTrayAsync()
    {
        SyncConnectionStateFromCore();
        if (IsConnected)
        {
            await DisconnectAsync();
            return;
        }

        try
        {
            await _service.ClearSystemProxyOnlyAsync();
            SyncConnectionStateFromCore();
            IsConnected = false;
            StatusText = "未连接";
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenMainViewModel.ClearProxyFromTray", ex);
            StatusText = ex.Message.IsNotEmpty() ? ex.Message : "清除系统代理失败";
        }
    }

    /// <summary>
    /// Returns whether the core is running afterwards. `SelectNodeFromListAsync` uses this result
    /// to roll back. It returns false without changing the status when busy.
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
            await _service.ConnectNodeAsync(node, RouteMode, UpdateCoreMessageAsync);
            SyncConnectionStateFromCore();
            // Success is judged by re-reading the core state, not by `ConnectNodeAsync`
            // completing. A core that is not running is turned into an exception so the catch
            // block handles it the same way as other failures.
            if (!IsConnected)
            {
                throw new InvalidOperationException("连接失败，请检查节点后重试");
            }
            StatusText = $"已连接：{node.Name}";
            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenMainViewModel.Connect", ex);
            SyncConnectionStateFromCore();
            // The connect button is reset only when the core is really not running, so a failure
            // that left the core running keeps the connected look.
            if (!IsConnected)
            {
                ConnectButtonText = "一键连接";
                ConnectButtonImage = "/Resources/TeltaRen/home_connect.png";
                SelectedNodeDelayText = "未连接";
            }
            StatusText = ex.Message.IsNotEmpty() ? ex.Message : "连接失败";
            return false;
        }
        finally
        {
            ConnectionStartingVisible = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns immediately while busy. On success, it forces `IsConnected` to false after the sync.
    /// </summary>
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
            IsConnected = false;
            StatusText = "未连接";
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenMainViewModel.Disconnect", ex);
            SyncConnectionStateFromCore();
            // If the core stopped despite the error, the disconnect is treated as done and no
            // error is shown. The return still runs the finally block.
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

    /// <summary>
    /// Ignores a repeat of the current level. Switching clears the manually chosen coupon and the
    /// matched coupon so they can be recomputed for the new level's plans. Only 1 and 2 light a
    /// tab, and any other value leaves both inactive.
    /// </summary>
    private void SwitchBuyLevel(int level)
    {
        if (BuyLevel == level)
        {
            return;
        }

        _couponSelectedManually = false;
        MatchedCoupon = null;
        BuyLevel = level;
        SvipTabImage = level == 2 ? "/Resources/TeltaRen/svip_act.png" : "/Resources/TeltaRen/svip_inact.png";
        VipTabImage = level == 1 ? "/Resources/TeltaRen/vip_act.png" : "/Resources/TeltaRen/vip_inact.png";
        SvipIndicatorOpacity = level == 2 ? 1 : 0;
        VipIndicatorOpacity = level == 1 ? 1 : 0;
        RenderDisplayPlans();
    }

    /// <summary>
    /// Applies once per instance. A `RechargeCurrent` of 1 selects level 2, and anything else
    /// selects level 1. If the level already matches, plans are re-rendered only when the display
    /// list is empty while plans exist.
    /// </summary>
    private void ApplyDefaultBuyLevelIfNeeded()
    {
        if (_buyDefaultLevelApplied)
        {
            return;
        }

        _buyDefaultLevelApplied = true;
        var defaultLevel = TeltaRenStorage.State.RechargeCurrent == 1 ? 2 : 1;
        if (BuyLevel != defaultLevel)
        {
            SwitchBuyLevel(defaultLevel);
            return;
        }

        if (DisplayPlans.Count == 0 && Plans.Count > 0)
        {
            RenderDisplayPlans();
        }
    }

    /// <summary>
    /// Unlike the buy tabs, this always re-renders, even when the level is unchanged.
    /// </summary>
    private void SwitchNodeLevel(int level)
    {
        NodeLevel = level;
        NodeSvipTabImage = level == 2 ? "/Resources/TeltaRen/svip_act.png" : "/Resources/TeltaRen/svip_inact.png";
        NodeVipTabImage = level == 1 ? "/Resources/TeltaRen/vip_act.png" : "/Resources/TeltaRen/vip_inact.png";
        NodeSvipIndicatorOpacity = level == 2 ? 1 : 0;
        NodeVipIndicatorOpacity = level == 1 ? 1 : 0;
        RenderDisplayNodes();
    }

    /// <summary>
    /// Snapshots the selection and the stored node fields before trying the new node. Picking the
    /// stored node while connected only closes the sub page without reconnecting. Any other pick
    /// connects, and on failure restores and saves those fields and the previous selection marks.
    /// `PayLoading` stays on for the whole attempt.
    /// </summary>
    private async Task SelectNodeFromListAsync(TeltaRenNodeItem node)
    {
        if (IsBusy)
        {
            return;
        }

        SyncConnectionStateFromCore();
        var shouldToggleConnection = IsConnected && TeltaRenStorage.State.NodeId == node.Id;
        var previousNode = SelectedNode;
        var previousNodeId = TeltaRenStorage.State.NodeId;
        var previousNodeName = TeltaRenStorage.State.NodeName;
        var previousNodeDelay = TeltaRenStorage.State.NodeDelay;
        var previousNodeFree = TeltaRenStorage.State.NodeFree;
        var previousNodeFlagUrl = TeltaRenStorage.State.NodeFlagUrl;

        foreach (var item in Nodes)
        {
            item.IsSelected = item.Id == node.Id;
        }

        SelectedNode = node;
        if (shouldToggleConnection)
        {
            SubPageVisible = false;
            SubPageKey = string.Empty;
            return;
        }

        PayLoading = true;
        try
        {
            var switched = await ConnectAsync();
            if (switched)
            {
                SubPageVisible = false;
                SubPageKey = string.Empty;
                return;
            }

            TeltaRenStorage.State.NodeId = previousNodeId;
            TeltaRenStorage.State.NodeName = previousNodeName;
            TeltaRenStorage.State.NodeDelay = previousNodeDelay;
            TeltaRenStorage.State.NodeFree = previousNodeFree;
            TeltaRenStorage.State.NodeFlagUrl = previousNodeFlagUrl;
            await TeltaRenStorage.SaveAsync();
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

    /// <summary>
    /// Shows only the nodes of the current `NodeLevel`, or every node when none match. Selection
    /// marks are refreshed on the shown items only.
    /// </summary>
    private void RenderDisplayNodes()
    {
        DisplayNodes.Clear();
        var filtered = Nodes.Where(x => x.Level == NodeLevel).ToList();
        if (filtered.Count == 0)
        {
            filtered = Nodes.ToList();
        }

        foreach (var item in filtered)
        {
            item.IsSelected = SelectedNode is not null && item.Id == SelectedNode.Id;
        }

        DisplayNodes.AddRange(filtered);
    }

    /// <summary>
    /// Any mode other than "global" is treated as "smart". Choosing the current mode
    /// (case-insensitive) just closes the dialog. A new mode is saved before it is applied: to the
    /// running core when connected, otherwise as a preset only.
    /// </summary>
    private async Task SelectRoutingModeAsync(string mode)
    {
        if (IsBusy)
        {
            return;
        }

        SyncConnectionStateFromCore();
        var normalizedMode = mode == "global" ? "global" : "smart";
        if (RouteMode.Equals(normalizedMode, StringComparison.OrdinalIgnoreCase))
        {
            UpdateRoutingDialogState();
            RoutingModeDialogVisible = false;
            return;
        }

        // An empty current mode is remembered as "smart" for the rollback.
        var previousMode = RouteMode.IsNotEmpty() ? RouteMode : "smart";
        IsBusy = true;
        try
        {
            RouteMode = normalizedMode;
            TeltaRenStorage.State.RouteMode = RouteMode;
            await TeltaRenStorage.SaveAsync();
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
            Logging.SaveLog("TeltaRenMainViewModel.SelectRoutingMode", ex);
            SyncConnectionStateFromCore();
            // Rolls back only while the core is still running. When not connected, the new mode
            // stays saved even though applying the preset failed.
            if (IsConnected)
            {
                RouteMode = previousMode;
                TeltaRenStorage.State.RouteMode = previousMode;
                await TeltaRenStorage.SaveAsync();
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
        // Any value other than "global" gets the smart styling, which matches the normalization in
        // `SelectRoutingModeAsync`.
        var isSmart = !RouteMode.Equals("global", StringComparison.OrdinalIgnoreCase);
        SmartRouteIcon = isSmart ? "/Resources/TeltaRen/route_selected.png" : "/Resources/TeltaRen/route_unselected.png";
        GlobalRouteIcon = isSmart ? "/Resources/TeltaRen/route_unselected.png" : "/Resources/TeltaRen/route_selected.png";
        SmartRouteIconColor = isSmart ? "#00B989" : "#333333";
        GlobalRouteIconColor = isSmart ? "#333333" : "#00B989";
        SmartRouteColor = isSmart ? "#029D72" : "#333333";
        GlobalRouteColor = isSmart ? "#333333" : "#029D72";
    }

}
