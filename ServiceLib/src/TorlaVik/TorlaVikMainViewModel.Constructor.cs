/*
 * Sets up the main view model's starting state and wiring. The constructor fills every collection,
 * paging cursor and display string with defaults, then reads the app config, builds the service
 * and restores the route mode from storage. It binds each command to its handler and adds reactive
 * subscriptions that keep button text, icons, the buy summary and storage in step with property
 * changes. Because a WhenAnyValue subscription emits the current value as soon as it is attached,
 * defaults must be in place before the subscriptions, and cached state is bound only after them.
 * Dispose undoes the static event subscription and stops the timer and polling.
 */
using System.Net.Http;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using ReactiveUI;
using ServiceLib.Base;

namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject, IDisposable
{
    public TorlaVikMainViewModel()
    {
        // The collections are created first because the subscriptions further down fire during
        // construction and call methods such as UpdateBuyAction, which work on these collections.
        Nodes = new();
        DisplayNodes = new();
        Plans = new();
        DisplayPlans = new();
        Coupons = new();
        CouponPageItems = new();
        HotSites = new();
        Questions = new();
        SignItems = new();
        SignTopItems = new();
        SignBottomItems = new();
        Orders = new();
        BalanceItems = new();
        TeamItems = new();
        DeviceItems = new();
        ActivationItems = new();
        QuestionItems = new();
        PaymentItems = new();
        WechatPayments = new();
        AlipayPayments = new();
        CryptoPayments = new();
        SelectableCoupons = new();
        UnavailableCoupons = new();
        // The set of claimable coupon keys already shown starts empty for each new instance.
        _shownClaimableCouponKeys = [];
        WithdrawRules = new();
        // Each paged list starts on page 1 and assumes more pages exist, so the first load asks
        // for page 1 and a load-more is allowed until a response says otherwise.
        _ordersPage = 1;
        _ordersHasMore = true;
        _balancePage = 1;
        _balanceHasMore = true;
        _teamPage = 1;
        _teamHasMore = true;
        _couponPage = 1;
        _couponHasMore = true;
        _couponSelectPage = 2;
        _couponSelectHasMore = true;
        _homeBannerSources = [];

        // Level 2 is SVIP and level 1 is VIP, as SwitchSvipCmd and SwitchVipCmd pass below. So the
        // buy tab opens on SVIP, which matches the active SVIP tab image and the indicator opacity
        // of 1.
        BuyLevel = 2;
        SelectedNodeName = "美国- [userlocked]";
        SelectedNodeFlagSource = "/Resources/TorlaVik/flag_default.png";
        SelectedNodeDelayText = "问题检测";
        HomeBannerSource = "/Resources/TorlaVik/home_tehui.png";
        BuyDeviceCount = 2;
        BuyActionName = "季付套餐";
        BuyActionPrice = "198";
        BuyCouponName = "暂无可用优惠券";
        BuyCouponDeductText = string.Empty;
        BuyDeviceTitle = "设备数量 (SVIP默认2台)";
        BuyDeviceDesc = "新增每台设备20元，可以多设备使用";
        BuyRechargeTip = "购买后未显示套餐请等待1分钟，若没有到账请联系客服";
        DeleteConfirmTitle = "确认删除";
        DeleteConfirmMessage = "确定要删除该设备吗？";
        VipSvipDiffPriceText = "VIP 剩余时长升级差价：¥";
        VipSvipPlanPriceText = "新购 SVIP 套餐：¥";
        VipSvipExpectedPriceText = "预估支付：¥";
        StatusText = "正在初始化";
        ConnectButtonText = "一键连接";
        ConnectButtonImage = "/Resources/TorlaVik/home_connect.png";
        SmartRouteIcon = "/Resources/TorlaVik/route_selected.png";
        GlobalRouteIcon = "/Resources/TorlaVik/route_unselected.png";
        SmartRouteIconColor = "#00B989";
        GlobalRouteIconColor = "#333333";
        SmartRouteColor = "#029D72";
        GlobalRouteColor = "#333333";
        ConnectionTcpText = "检测中...";
        ConnectionRealText = "检测中...";
        ConnectionDiagnosticText = string.Empty;
        PreConnectionDiagnosticStageText = string.Empty;
        PreConnectionDiagnosticResultText = string.Empty;
        UserEmail = "游客账号";
        VipText = "未开通会员";
        HomeVipTitle = "普通会员";
        HomeVipRemainLabel = "剩余时间：";
        HomeVipRemainText = "体验时间已过期";
        HomeVipExpireDateText = "--/--/--";
        BalanceText = "0.00";
        CouponText = "0";
        CouponActivationCode = string.Empty;
        // Status 1 is also the fallback in SwitchCouponStatusCmd, and the first tab's highlight
        // colours are set to match it.
        CouponStatus = 1;
        CouponUnusedTabBg = "#BFECE4";
        CouponUsedTabBg = "Transparent";
        CouponExpiredTabBg = "Transparent";
        CouponUnusedTabColor = "#1E6959";
        CouponUsedTabColor = "#707070";
        CouponExpiredTabColor = "#707070";
        CouponReward = new TorlaVikCouponReward();
        WebsiteText = "WEBSITE.EXAMPLE";
        CustomerUrl = string.Empty;
        AppVersionText = Utils.GetVersion(false);
        UpdateStatusText = "已是最新版本";
        UpdateStatusColor = "#767676";
        UpdateNoticeText = string.Empty;
        NoticeText = string.Empty;
        SvipTabImage = "/Resources/TorlaVik/svip_act.png";
        VipTabImage = "/Resources/TorlaVik/vip_inact.png";
        SvipIndicatorOpacity = 1d;
        SignTipText = "VIP签到可获得双倍奖励哦!";
        ShareTipText = "分享可获得现金和时长";
        MeLoginTitle = "登录/注册";
        MeLoginSubtitle = "邀请码：-";
        MeVipTitle = "普通会员";
        MeVipRemainText = "--";
        MeBalanceText = "0.00";
        SignButtonText = "立即签到";
        SignDialogDesc = "今日签到赠送：0分钟会员时长";
        GuideMessage = string.Empty;
        GuideButtonText = "下一步";
        GuideTipWidth = 274;
        GuideArrowVisible = true;
        GuideArrowHeadData = string.Empty;
        MeLoadingText = "退出中";
        SubPageKey = string.Empty;
        SubPageTitle = string.Empty;
        // Type 1 matches SwitchMemberOrdersCmd, so the member orders tab starts highlighted and
        // the balance tab starts transparent.
        OrderType = 1;
        OrderMemberTabBg = "#BFECE4";
        OrderBalanceTabBg = "Transparent";
        OrderMemberTabColor = "#1E6959";
        OrderBalanceTabColor = "#707070";
        AuthEmail = string.Empty;
        AuthPassword = string.Empty;
        RegisterConfirmPassword = string.Empty;
        InviteCode = string.Empty;
        ActivationCode = string.Empty;
        AuthAgree = true;
        AuthMessage = string.Empty;
        AuthLoadingText = "正在登录中";
        RichTextContent = "内容加载中..";
        AgreeIcon = "/Resources/TorlaVik/login_checked.png";
        OldPassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        DeviceSummaryText = "已购买设备数 0 / 已用设备数 0";
        DeviceRuleText = string.Empty;
        FormAmount = string.Empty;
        FormAccount = string.Empty;
        FormAlipayName = string.Empty;
        BalanceActionTip = string.Empty;
        BalanceAddressTip = string.Empty;
        BalanceMinHint = string.Empty;
        BalanceAmountPlaceholder = string.Empty;
        BalanceAmountSuffix = string.Empty;
        BalanceAccountPlaceholder = "请输入提现账号";
        BalanceNamePlaceholder = "请输入支付宝姓名";
        PayBalanceText = "¥0";
        PayConfirmAmount = "0";
        PayConfirmSummary = "请选择支付方式";
        CurrentOrderId = string.Empty;
        InviteLinkText = string.Empty;
        InviteCodeText = "--";

        // The node list uses the same level numbering as the buy page (2 for SVIP, 1 for VIP) and
        // also starts on SVIP.
        NodeLevel = 2;
        NodeSvipTabImage = "/Resources/TorlaVik/svip_act.png";
        NodeVipTabImage = "/Resources/TorlaVik/vip_inact.png";
        NodeSvipIndicatorOpacity = 1d;
        SelectedPaymentGroup = "balance";
        SplashVisible = true;
        _activeGuide = string.Empty;

        // The config has to be read before the service is built, because the service is
        // constructed from it.
        _appConfig = AppManager.Instance.Config;
        _service = new(_appConfig);
        // The stored route mode is assigned before the RouteMode subscription is attached. That
        // subscription's first emission then sees this value and writes it straight back to
        // storage.
        RouteMode = TorlaVikStorage.State.RouteMode;
        // The handler is attached to a static event; it stays attached for as long as nothing
        // removes it, which keeps this instance reachable from TorlaVikApiClient.
        TorlaVikApiClient.UnauthorizedReceived += OnUnauthorizedReceived;

        // Commands built with CreateFromTask cannot run again while a previous run is still in
        // progress, so repeated clicks on actions such as buying or logging in are ignored until
        // the task finishes.
        InitializeCmd = ReactiveCommand.CreateFromTask(InitializeAsync);
        RefreshCmd = ReactiveCommand.CreateFromTask(RefreshDataAsync);
        ToggleConnectionCmd = ReactiveCommand.CreateFromTask(ToggleConnectionAsync);
        DisconnectCmd = ReactiveCommand.CreateFromTask(DisconnectAsync);
        SelectPlanCmd = ReactiveCommand.Create<TorlaVikPlanCard>(SelectPlan);
        IncreaseDeviceCmd = ReactiveCommand.Create(IncreaseDevice);
        DecreaseDeviceCmd = ReactiveCommand.Create(DecreaseDevice);
        BuyNowCmd = ReactiveCommand.CreateFromTask(BuyNowAsync);
        ContinueVipUpgradePayCmd = ReactiveCommand.CreateFromTask(ContinueVipUpgradePayAsync);
        CloseVipSvipNoticeCmd = ReactiveCommand.Create(() => { VipSvipNoticeVisible = false; });
        SwitchSvipCmd = ReactiveCommand.Create(() => SwitchBuyLevel(2));
        SwitchVipCmd = ReactiveCommand.Create(() => SwitchBuyLevel(1));
        SignInCmd = ReactiveCommand.CreateFromTask(SignInAsync);
        CloseSignDialogCmd = ReactiveCommand.Create(() => { SignDialogVisible = false; });
        OpenHotSiteCmd = ReactiveCommand.Create<TorlaVikHotSiteItem>(OpenHotSite);
        CopyHotSiteCmd = ReactiveCommand.Create<TorlaVikHotSiteItem>(CopyHotSite);
        OpenExternalCmd = ReactiveCommand.Create<string>(OpenExternal);
        OpenCustomerCmd = ReactiveCommand.Create(OpenCustomer);
        OpenCustomerSilentCmd = ReactiveCommand.Create(() => OpenCustomer(string.Empty));
        PasswordCustomerCmd = ReactiveCommand.Create(() => OpenCustomer("在线客服"));
        LogoutCmd = ReactiveCommand.CreateFromTask(LogoutAsync);
        GoBuyCmd = ReactiveCommand.Create(() => { SelectedTabIndex = 1; });
        OpenPageCmd = ReactiveCommand.CreateFromTask<string>(OpenPageAsync);
        // Leaving any sub-page goes through this command. It stops order-detail polling first, so
        // leaving the order detail page also ends its polling.
        BackPageCmd = ReactiveCommand.Create(() =>
        {
            StopOrderDetailPolling();
            // When the user leaves coupon selection and coupons were loaded but none can be
            // selected, the matched coupon and the list are cleared. The buy summary is then
            // recalculated, so it no longer points to a coupon that cannot be used.
            if (SubPageKey == "couponSelect" && Coupons.Count > 0 && SelectableCoupons.Count == 0)
            {
                MatchedCoupon = null;
                Coupons.Clear();
                UpdateBuyAction(false);
            }

            SubPageVisible = false;
            // Clearing the key also re-runs the balance-amount suffix subscription, which depends
            // on SubPageKey.
            SubPageKey = string.Empty;
        });
        LoadMoreSubPageCmd = ReactiveCommand.CreateFromTask(LoadMoreCurrentSubPageAsync);
        SwitchMemberOrdersCmd = ReactiveCommand.CreateFromTask(async () => await LoadOrdersAsync(1, true));
        SwitchBalanceOrdersCmd = ReactiveCommand.CreateFromTask(async () => await LoadOrdersAsync(2, true));
        CancelOrderCmd = ReactiveCommand.CreateFromTask<TorlaVikOrderItem>(CancelOrderAsync);
        // Only the order id is passed on, so OpenOrderDetailAsync loads the detail from the id and
        // does not reuse the list row.
        OpenOrderDetailCmd = ReactiveCommand.CreateFromTask<TorlaVikOrderItem>(async item => await OpenOrderDetailAsync(item.OrderId));
        SubmitLoginCmd = ReactiveCommand.CreateFromTask(SubmitLoginAsync);
        SubmitRegisterCmd = ReactiveCommand.CreateFromTask(SubmitRegisterAsync);
        SubmitActivationLoginCmd = ReactiveCommand.CreateFromTask(SubmitActivationLoginAsync);
        // The tab sends its status as a string. A numeric value such as "2" is used as is, and
        // anything that does not parse, such as "abc" or null, falls back to status 1.
        SwitchCouponStatusCmd = ReactiveCommand.CreateFromTask<string>(async value => await LoadCouponPageAsync(int.TryParse(value, out var status) ? status : 1, true));
        SubmitCouponCodeCmd = ReactiveCommand.CreateFromTask(SubmitCouponCodeAsync);
        UseCouponFromPageCmd = ReactiveCommand.CreateFromTask<TorlaVikCouponItem>(UseCouponFromPageAsync);
        CloseCouponRewardCmd = ReactiveCommand.CreateFromTask(CloseCouponRewardAsync);
        DismissCouponRewardCmd = ReactiveCommand.CreateFromTask(DismissCouponRewardAsync);
        CloseSystemNoticeCmd = ReactiveCommand.CreateFromTask(CloseSystemNoticeAsync);
        OpenRoutingModeDialogCmd = ReactiveCommand.Create(() =>
        {
            UpdateRoutingDialogState();
            RoutingModeDialogVisible = true;
        });
        CloseRoutingModeDialogCmd = ReactiveCommand.Create(() => { RoutingModeDialogVisible = false; });
        SelectRoutingModeCmd = ReactiveCommand.CreateFromTask<string>(SelectRoutingModeAsync);
        OpenConnectionTestCmd = ReactiveCommand.CreateFromTask(OpenConnectionTestAsync);
        RunNetworkDiagnosticCmd = ReactiveCommand.CreateFromTask(RunNetworkDiagnosticAsync);
        CloseConnectionTestCmd = ReactiveCommand.Create(() => { ConnectionTestVisible = false; });
        RunPreConnectionDiagnosticCmd = ReactiveCommand.CreateFromTask(RunPreConnectionDiagnosticAsync);
        // A close request is ignored while the diagnostic is still loading, so the dialog stays
        // open until the run ends.
        ClosePreConnectionDiagnosticCmd = ReactiveCommand.Create(() =>
        {
            if (!PreConnectionDiagnosticLoading)
            {
                PreConnectionDiagnosticVisible = false;
            }
        });
        CloseUpdateNoticeCmd = ReactiveCommand.CreateFromTask(CloseUpdateNoticeAsync);
        UpdateNowCmd = ReactiveCommand.Create(UpdateNow);
        RestartGuideCmd = ReactiveCommand.CreateFromTask(RestartGuideAsync);
        NextGuideCmd = ReactiveCommand.CreateFromTask(NextGuideAsync);
        SkipGuideCmd = ReactiveCommand.CreateFromTask(SkipGuideAsync);
        OpenUpdateCmd = ReactiveCommand.Create(OpenUpdate);
        ToggleAgreeCmd = ReactiveCommand.Create(() => { AuthAgree = !AuthAgree; });
        OpenRichTextCmd = ReactiveCommand.CreateFromTask<string>(OpenRichTextAsync);
        SubmitPasswordCmd = ReactiveCommand.CreateFromTask(SubmitPasswordAsync);
        CreateActivationCmd = ReactiveCommand.CreateFromTask(CreateActivationAsync);
        // A null item becomes id 0. The second argument tells ShowDeleteConfirm whether a device
        // (1) or an activation (2) is being deleted.
        DeleteDeviceCmd = ReactiveCommand.Create<TorlaVikDeviceItem>(x => ShowDeleteConfirm(x?.Id ?? 0, 1));
        DeleteActivationCmd = ReactiveCommand.Create<TorlaVikActivationItem>(x => ShowDeleteConfirm(x?.Id ?? 0, 2));
        CloseDeleteConfirmCmd = ReactiveCommand.Create(() => { DeleteConfirmVisible = false; });
        ConfirmDeleteCmd = ReactiveCommand.CreateFromTask(ConfirmDeleteAsync);
        SelectNodeFromListCmd = ReactiveCommand.CreateFromTask<TorlaVikNodeItem>(SelectNodeFromListAsync);
        SwitchNodeSvipCmd = ReactiveCommand.Create(() => SwitchNodeLevel(2));
        SwitchNodeVipCmd = ReactiveCommand.Create(() => SwitchNodeLevel(1));
        ToggleQuestionCmd = ReactiveCommand.Create<TorlaVikQuestionItem>(ToggleQuestion);
        SelectCouponCmd = ReactiveCommand.Create<TorlaVikCouponItem>(SelectCoupon);
        SelectPaymentCmd = ReactiveCommand.Create<TorlaVikPaymentItem>(SelectPayment);
        SelectPaymentGroupCmd = ReactiveCommand.Create<string>(SelectPaymentGroup);
        SelectBalancePaymentCmd = ReactiveCommand.Create(SelectBalancePayment);
        ConfirmPayCmd = ReactiveCommand.CreateFromTask(ConfirmPayAsync);
        SubmitBalanceRechargeCmd = ReactiveCommand.CreateFromTask(SubmitBalanceRechargeAsync);
        SubmitWithdrawCmd = ReactiveCommand.CreateFromTask(SubmitWithdrawAsync);
        SelectWithdrawRuleCmd = ReactiveCommand.Create<TorlaVikWithdrawRule>(SelectWithdrawRule);
        OpenOrderPayActionCmd = ReactiveCommand.Create(OpenOrderPayAction);
        OpenQuestionAtCmd = ReactiveCommand.CreateFromTask<int>(OpenQuestionAtAsync);

        // This fires at once with the current connection state. When disconnected it writes the
        // same text and image as the defaults above, and later changes flip the button between
        // connect and disconnect.
        this.WhenAnyValue(x => x.IsConnected)
            .Subscribe(connected =>
            {
                ConnectButtonText = connected ? "断开连接" : "一键连接";
                ConnectButtonImage = connected ? "/Resources/TorlaVik/home_disconnect.png" : "/Resources/TorlaVik/home_connect.png";
                SelectedNodeDelayText = connected ? "连接检测" : "问题检测";
            });
        this.WhenAnyValue(x => x.SelectedNode)
            .Subscribe(node =>
            {
                // If SelectedNode is still null when this subscribes, the first emission replaces
                // the default node name set above with the fallback text.
                SelectedNodeName = node?.Name ?? "未选择节点";
            });
        // Empty modes are filtered out so an empty value is never saved. Each non-empty change is
        // written to storage, saved, and then reflected in the routing dialog state.
        this.WhenAnyValue(x => x.RouteMode)
            .Where(x => x.IsNotEmpty())
            .Subscribe(async mode =>
            {
                TorlaVikStorage.State.RouteMode = mode;
                await TorlaVikStorage.SaveAsync();
                UpdateRoutingDialogState();
            });
        // A change to either the plan or the device count recalculates the buy summary. It also
        // runs once during construction with the initial values.
        this.WhenAnyValue(x => x.SelectedPlan, x => x.BuyDeviceCount)
            .Subscribe(_ => UpdateBuyAction(true));
        this.WhenAnyValue(x => x.AuthAgree)
            .Subscribe(agree => AgreeIcon = agree ? "/Resources/TorlaVik/login_checked.png" : "/Resources/TorlaVik/login_check.png");
        // The withdraw or recharge amount suffix depends on the typed amount, the chosen withdraw
        // rule and the open sub-page. A change to any of the three recomputes it.
        this.WhenAnyValue(x => x.FormAmount, x => x.SelectedWithdrawRule, x => x.SubPageKey)
            .Subscribe(_ => UpdateBalanceAmountSuffix());
        // Every tab switch, including the initial emission, closes all six popups so that none
        // carries over to another tab. Index 1 is the buy tab, which GoBuyCmd also selects, so the
        // default buy level is applied only there. A guide for the new tab may then be shown.
        this.WhenAnyValue(x => x.SelectedTabIndex)
            .Subscribe(index =>
            {
                SignDialogVisible = false;
                CouponRewardVisible = false;
                RoutingModeDialogVisible = false;
                ConnectionTestVisible = false;
                PreConnectionDiagnosticVisible = false;
                VipSvipNoticeVisible = false;
                if (index == 1)
                {
                    ApplyDefaultBuyLevelIfNeeded();
                }
                MaybeShowGuideForCurrentTab();
            });
        // Skip(1) drops the emission made while subscribing, so building the view model does not
        // fetch user info. Only later switches to tab 0 or 3 trigger a refresh, and the returned
        // task is not awaited.
        this.WhenAnyValue(x => x.SelectedTabIndex)
            .Skip(1)
            .Where(index => index is 0 or 3)
            .Subscribe(index => RefreshUserInfoForTabAsync(index));

        // Cached state and default questions are bound after all subscriptions are attached, so
        // the values they assign flow through the handlers above, such as button text and the buy
        // summary.
        BindCachedState();
        BindDefaultQuestions();
    }

    /// <summary>
    /// A closed window leaves the static unauthorized event and stops its banner timer and order
    /// polling, so it no longer restarts the account flow on another window's expired login.
    /// </summary>
    public void Dispose()
    {
        TorlaVikApiClient.UnauthorizedReceived -= OnUnauthorizedReceived;
        // The null check covers the case where banner rotation was never started.
        _bannerRotationSubscription?.Dispose();
        StopOrderDetailPolling();
    }
}
