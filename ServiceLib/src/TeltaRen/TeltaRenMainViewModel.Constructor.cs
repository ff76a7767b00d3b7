/*
 * Builds the main TeltaRen view model. It first gives every paging counter, item collection and
 * display string a starting value, then creates the service from the app config and restores the
 * saved route mode. Next it binds each UI command to a handler method of the class. Reactive
 * subscriptions then keep derived values in step with their sources, such as the connect button,
 * the agree icon, the buy action and the balance suffix. Cached state and default questions are
 * bound last, after every subscription is already listening.
 */
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Resx;

namespace ServiceLib.TeltaRen;

/// <summary>
/// TeltaRen 主界面视图模型。
/// </summary>
public sealed partial class TeltaRenMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Order matters here. WhenAnyValue emits the current value as soon as it is subscribed, so
    /// each subscription below runs once right away against the defaults set above it. Because of
    /// that, the defaults and the storage-loaded RouteMode must be assigned before the
    /// subscriptions are attached.
    /// </summary>
    public TeltaRenMainViewModel()
    {
        // Starts as an empty set, so no coupon key counts as already shown when the view model is
        // created.
        _shownClaimableCouponKeys = new HashSet<string>();
        // Each paged list (orders, balance, team, coupons, coupon selection) starts on page 1 with
        // its has-more flag set to true. The first load-more request is therefore never blocked,
        // and it asks for page 1.
        _ordersPage = 1;
        _ordersHasMore = true;
        _balancePage = 1;
        _balanceHasMore = true;
        _teamPage = 1;
        _teamHasMore = true;
        _couponPage = 1;
        _couponHasMore = true;
        _couponSelectPage = 1;
        _couponSelectHasMore = true;
        _homeBannerSources = new List<string>();
        // Every collection is created before any command or subscription exists, so handlers that
        // run during construction never see a null list.
        Nodes = new ObservableCollectionExtended<TeltaRenNodeItem>();
        DisplayNodes = new ObservableCollectionExtended<TeltaRenNodeItem>();
        Plans = new ObservableCollectionExtended<TeltaRenPlanItem>();
        DisplayPlans = new ObservableCollectionExtended<TeltaRenPlanCard>();
        Coupons = new ObservableCollectionExtended<TeltaRenCouponItem>();
        CouponPageItems = new ObservableCollectionExtended<TeltaRenCouponItem>();
        HotSites = new ObservableCollectionExtended<TeltaRenHotSiteItem>();
        Questions = new ObservableCollectionExtended<TeltaRenQuestionItem>();
        SignItems = new ObservableCollectionExtended<TeltaRenSignItem>();
        SignTopItems = new ObservableCollectionExtended<TeltaRenSignItem>();
        SignBottomItems = new ObservableCollectionExtended<TeltaRenSignItem>();
        Orders = new ObservableCollectionExtended<TeltaRenOrderItem>();
        BalanceItems = new ObservableCollectionExtended<TeltaRenBalanceItem>();
        TeamItems = new ObservableCollectionExtended<TeltaRenTeamItem>();
        DeviceItems = new ObservableCollectionExtended<TeltaRenDeviceItem>();
        ActivationItems = new ObservableCollectionExtended<TeltaRenActivationItem>();
        QuestionItems = new ObservableCollectionExtended<TeltaRenQuestionItem>();
        PaymentItems = new ObservableCollectionExtended<TeltaRenPaymentItem>();
        WechatPayments = new ObservableCollectionExtended<TeltaRenPaymentItem>();
        AlipayPayments = new ObservableCollectionExtended<TeltaRenPaymentItem>();
        CryptoPayments = new ObservableCollectionExtended<TeltaRenPaymentItem>();
        SelectableCoupons = new ObservableCollectionExtended<TeltaRenCouponItem>();
        UnavailableCoupons = new ObservableCollectionExtended<TeltaRenCouponItem>();
        WithdrawRules = new ObservableCollectionExtended<TeltaRenWithdrawRule>();
        // A level of 2 selects the SVIP side. SwitchSvipCmd passes 2 and SwitchVipCmd passes 1,
        // and SvipTabImage, VipTabImage and SvipIndicatorOpacity below start in the matching
        // SVIP-active state.
        BuyLevel = 2;
        SelectedNodeName = "美国- [userlocked]";
        SelectedNodeFlagSource = "/Resources/TeltaRen/flag_default.png";
        // This is the same text the IsConnected subscription writes when not connected, so its
        // first emission leaves it unchanged.
        SelectedNodeDelayText = "未连接";
        HomeBannerSource = "/Resources/TeltaRen/home_tehui.png";
        // These purchase fields are only the first values shown. The SelectedPlan/BuyDeviceCount
        // subscription calls UpdateBuyAction as soon as it is attached and recomputes them.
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
        // These match the values the IsConnected subscription picks for false, so the button looks
        // the same before and after that first emission.
        ConnectButtonText = "一键连接";
        ConnectButtonImage = "/Resources/TeltaRen/home_connect.png";
        SmartRouteIcon = "/Resources/TeltaRen/route_selected.png";
        GlobalRouteIcon = "/Resources/TeltaRen/route_unselected.png";
        SmartRouteIconColor = "#00B989";
        GlobalRouteIconColor = "#333333";
        SmartRouteColor = "#029D72";
        GlobalRouteColor = "#333333";
        ConnectionTcpText = "检测中...";
        ConnectionRealText = "检测中...";
        UserEmail = "游客账号";
        VipText = "未开通会员";
        HomeVipTitle = "普通会员";
        HomeVipRemainLabel = "剩余时间：";
        HomeVipRemainText = "体验时间已过期";
        HomeVipExpireDateText = "--/--/--";
        BalanceText = "0.00";
        CouponText = "0";
        CouponActivationCode = string.Empty;
        // Status 1 pairs with the unused tab being highlighted (CouponUnusedTabBg/Color).
        // SwitchCouponStatusCmd also falls back to 1 when its argument does not parse.
        CouponStatus = 1;
        CouponUnusedTabBg = "#BFECE4";
        CouponUsedTabBg = "Transparent";
        CouponExpiredTabBg = "Transparent";
        CouponUnusedTabColor = "#1E6959";
        CouponUsedTabColor = "#707070";
        CouponExpiredTabColor = "#707070";
        CouponReward = new TeltaRenCouponReward();
        WebsiteText = "APP.EXAMPLE";
        CustomerUrl = string.Empty;
        // The version text is read once, at construction.
        AppVersionText = Utils.GetVersion(false);
        UpdateStatusText = "已是最新版本";
        UpdateStatusColor = "#767676";
        UpdateNoticeText = string.Empty;
        NoticeText = string.Empty;
        SvipTabImage = "/Resources/TeltaRen/svip_act.png";
        VipTabImage = "/Resources/TeltaRen/vip_inact.png";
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
        GuideTipWidth = 274d;
        GuideArrowVisible = true;
        GuideArrowHeadData = string.Empty;
        MeLoadingText = "退出中";
        SubPageKey = string.Empty;
        SubPageTitle = string.Empty;
        // Order type 1 pairs with the member tab being highlighted. SwitchMemberOrdersCmd loads
        // type 1 and SwitchBalanceOrdersCmd loads type 2.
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
        // With AuthAgree true, the AuthAgree subscription maps to login_checked.png, which is the
        // same AgreeIcon value set just below.
        AuthAgree = true;
        AuthMessage = string.Empty;
        AuthLoadingText = "正在登录中";
        RichTextContent = "内容加载中..";
        AgreeIcon = "/Resources/TeltaRen/login_checked.png";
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
        // The node list level follows the same convention as BuyLevel. SwitchNodeSvipCmd passes 2
        // and SwitchNodeVipCmd passes 1.
        NodeLevel = 2;
        NodeSvipTabImage = "/Resources/TeltaRen/svip_act.png";
        NodeVipTabImage = "/Resources/TeltaRen/vip_inact.png";
        NodeSvipIndicatorOpacity = 1d;
        SelectedPaymentGroup = "balance";
        SplashVisible = true;
        _activeGuide = string.Empty;

        // The config and service are created after the display defaults. RouteMode is read from
        // TeltaRenStorage.State before its subscription exists, so that subscription's first
        // emission writes the same value back.
        _appConfig = AppManager.Instance.Config;
        _service = new TeltaRenService(_appConfig);
        RouteMode = TeltaRenStorage.State.RouteMode;

        // This registers on a static event of TeltaRenApiClient. OnUnauthorizedReceived is
        // therefore called for unauthorized responses raised through that client, not just for
        // calls made by this instance.
        TeltaRenApiClient.UnauthorizedReceived += OnUnauthorizedReceived;
        // CreateFromTask wraps each async handler in a command. ReactiveUI reports a command as
        // unable to execute while it is already running, so repeated clicks do not start
        // overlapping runs of the same handler.
        InitializeCmd = ReactiveCommand.CreateFromTask(InitializeAsync);
        RefreshCmd = ReactiveCommand.CreateFromTask(RefreshDataAsync);
        ToggleConnectionCmd = ReactiveCommand.CreateFromTask(ToggleConnectionAsync);
        DisconnectCmd = ReactiveCommand.CreateFromTask(DisconnectAsync);
        SelectPlanCmd = ReactiveCommand.Create<TeltaRenPlanCard>(SelectPlan);
        IncreaseDeviceCmd = ReactiveCommand.Create(IncreaseDevice);
        DecreaseDeviceCmd = ReactiveCommand.Create(DecreaseDevice);
        BuyNowCmd = ReactiveCommand.CreateFromTask(BuyNowAsync);
        ContinueVipUpgradePayCmd = ReactiveCommand.CreateFromTask(ContinueVipUpgradePayAsync);
        // Commands that only flip a visibility flag are written inline, because the property
        // setter does all the work.
        CloseVipSvipNoticeCmd = ReactiveCommand.Create(() => VipSvipNoticeVisible = false);
        SwitchSvipCmd = ReactiveCommand.Create(() => SwitchBuyLevel(2));
        SwitchVipCmd = ReactiveCommand.Create(() => SwitchBuyLevel(1));
        SignInCmd = ReactiveCommand.CreateFromTask(SignInAsync);
        CloseSignDialogCmd = ReactiveCommand.Create(() => SignDialogVisible = false);
        OpenHotSiteCmd = ReactiveCommand.Create<TeltaRenHotSiteItem>(OpenHotSite);
        CopyHotSiteCmd = ReactiveCommand.Create<TeltaRenHotSiteItem>(CopyHotSite);
        OpenExternalCmd = ReactiveCommand.Create<string>(OpenExternal);
        // These three commands call OpenCustomer with no argument, with an empty string, and with
        // a fixed title string. Whatever differs between them is handled inside OpenCustomer.
        OpenCustomerCmd = ReactiveCommand.Create(() => OpenCustomer());
        OpenCustomerSilentCmd = ReactiveCommand.Create(() => OpenCustomer(string.Empty));
        PasswordCustomerCmd = ReactiveCommand.Create(() => OpenCustomer("在线客服"));
        LogoutCmd = ReactiveCommand.CreateFromTask(LogoutAsync);
        // Setting SelectedTabIndex to 1 fires the tab subscription. That closes open dialogs and
        // calls ApplyDefaultBuyLevelIfNeeded, so this command does not need to do either itself.
        GoBuyCmd = ReactiveCommand.Create(() => SelectedTabIndex = 1);
        OpenPageCmd = ReactiveCommand.CreateFromTask<string>(OpenPageAsync);
        // Order detail polling is stopped on every back navigation, whichever sub page is open.
        // When leaving couponSelect with coupons loaded but none selectable (for example
        // Coupons.Count 3, SelectableCoupons.Count 0), the matched coupon and the coupon list are
        // cleared and UpdateBuyAction recomputes the price. This keeps an unusable coupon out of
        // the buy action.
        BackPageCmd = ReactiveCommand.Create(() =>
        {
            StopOrderDetailPolling();
            if (SubPageKey == "couponSelect" && Coupons.Count > 0 && SelectableCoupons.Count == 0)
            {
                MatchedCoupon = null;
                Coupons.Clear();
                UpdateBuyAction();
            }
            // Clearing SubPageKey also fires the FormAmount/SelectedWithdrawRule/SubPageKey
            // subscription, which recomputes the balance amount suffix.
            SubPageVisible = false;
            SubPageKey = string.Empty;
        });
        LoadMoreSubPageCmd = ReactiveCommand.CreateFromTask(LoadMoreCurrentSubPageAsync);
        // Both order tabs share LoadOrdersAsync and differ only in the order type passed in, 1 or
        // 2.
        SwitchMemberOrdersCmd = ReactiveCommand.CreateFromTask(async () => await LoadOrdersAsync(1));
        SwitchBalanceOrdersCmd = ReactiveCommand.CreateFromTask(async () => await LoadOrdersAsync(2));
        CancelOrderCmd = ReactiveCommand.CreateFromTask<TeltaRenOrderItem>(CancelOrderAsync);
        // The detail page is opened by order id, so only the item's OrderId is passed on.
        OpenOrderDetailCmd = ReactiveCommand.CreateFromTask<TeltaRenOrderItem>(async item => await OpenOrderDetailAsync(item.OrderId));
        SubmitLoginCmd = ReactiveCommand.CreateFromTask(SubmitLoginAsync);
        SubmitRegisterCmd = ReactiveCommand.CreateFromTask(SubmitRegisterAsync);
        SubmitActivationLoginCmd = ReactiveCommand.CreateFromTask(SubmitActivationLoginAsync);
        // The string argument is parsed into a coupon status. For example "2" loads status 2,
        // while "abc" or null falls back to 1.
        SwitchCouponStatusCmd = ReactiveCommand.CreateFromTask<string>(async value => await LoadCouponPageAsync(int.TryParse(value, out var status) ? status : 1));
        SubmitCouponCodeCmd = ReactiveCommand.CreateFromTask(SubmitCouponCodeAsync);
        UseCouponFromPageCmd = ReactiveCommand.CreateFromTask<TeltaRenCouponItem>(UseCouponFromPageAsync);
        CloseCouponRewardCmd = ReactiveCommand.CreateFromTask(CloseCouponRewardAsync);
        DismissCouponRewardCmd = ReactiveCommand.CreateFromTask(DismissCouponRewardAsync);
        CloseSystemNoticeCmd = ReactiveCommand.CreateFromTask(CloseSystemNoticeAsync);
        // Routing dialog state is refreshed before the dialog becomes visible, so it opens showing
        // the current RouteMode.
        OpenRoutingModeDialogCmd = ReactiveCommand.Create(() =>
        {
            UpdateRoutingDialogState();
            RoutingModeDialogVisible = true;
        });
        CloseRoutingModeDialogCmd = ReactiveCommand.Create(() => RoutingModeDialogVisible = false);
        SelectRoutingModeCmd = ReactiveCommand.CreateFromTask<string>(SelectRoutingModeAsync);
        OpenConnectionTestCmd = ReactiveCommand.CreateFromTask(OpenConnectionTestAsync);
        CloseConnectionTestCmd = ReactiveCommand.Create(() => ConnectionTestVisible = false);
        CloseUpdateNoticeCmd = ReactiveCommand.CreateFromTask(CloseUpdateNoticeAsync);
        UpdateNowCmd = ReactiveCommand.Create(UpdateNow);
        RestartGuideCmd = ReactiveCommand.CreateFromTask(RestartGuideAsync);
        NextGuideCmd = ReactiveCommand.CreateFromTask(NextGuideAsync);
        SkipGuideCmd = ReactiveCommand.CreateFromTask(SkipGuideAsync);
        OpenUpdateCmd = ReactiveCommand.Create(OpenUpdate);
        ToggleAgreeCmd = ReactiveCommand.Create(() => AuthAgree = !AuthAgree);
        OpenRichTextCmd = ReactiveCommand.CreateFromTask<string>(OpenRichTextAsync);
        SubmitPasswordCmd = ReactiveCommand.CreateFromTask(SubmitPasswordAsync);
        CreateActivationCmd = ReactiveCommand.CreateFromTask(CreateActivationAsync);
        // A null item turns into id 0. The second argument tells the two kinds apart: 1 for a
        // device and 2 for an activation. This command only shows the confirmation; the deletion
        // itself runs in ConfirmDeleteCmd.
        DeleteDeviceCmd = ReactiveCommand.Create<TeltaRenDeviceItem>(x => ShowDeleteConfirm(x?.Id ?? 0, 1));
        DeleteActivationCmd = ReactiveCommand.Create<TeltaRenActivationItem>(x => ShowDeleteConfirm(x?.Id ?? 0, 2));
        CloseDeleteConfirmCmd = ReactiveCommand.Create(() => DeleteConfirmVisible = false);
        ConfirmDeleteCmd = ReactiveCommand.CreateFromTask(ConfirmDeleteAsync);
        SelectNodeFromListCmd = ReactiveCommand.CreateFromTask<TeltaRenNodeItem>(async x => await SelectNodeFromListAsync(x));
        SwitchNodeSvipCmd = ReactiveCommand.Create(() => SwitchNodeLevel(2));
        SwitchNodeVipCmd = ReactiveCommand.Create(() => SwitchNodeLevel(1));
        ToggleQuestionCmd = ReactiveCommand.Create<TeltaRenQuestionItem>(ToggleQuestion);
        SelectCouponCmd = ReactiveCommand.Create<TeltaRenCouponItem>(SelectCoupon);
        SelectPaymentCmd = ReactiveCommand.Create<TeltaRenPaymentItem>(SelectPayment);
        SelectPaymentGroupCmd = ReactiveCommand.Create<string>(SelectPaymentGroup);
        SelectBalancePaymentCmd = ReactiveCommand.Create(SelectBalancePayment);
        ConfirmPayCmd = ReactiveCommand.CreateFromTask(ConfirmPayAsync);
        SubmitBalanceRechargeCmd = ReactiveCommand.CreateFromTask(SubmitBalanceRechargeAsync);
        SubmitWithdrawCmd = ReactiveCommand.CreateFromTask(SubmitWithdrawAsync);
        SelectWithdrawRuleCmd = ReactiveCommand.Create<TeltaRenWithdrawRule>(SelectWithdrawRule);
        OpenOrderPayActionCmd = ReactiveCommand.Create(OpenOrderPayAction);
        OpenQuestionAtCmd = ReactiveCommand.CreateFromTask<int>(OpenQuestionAtAsync);

        // Keeps the connect button text, the button image and the delay text in step with
        // IsConnected, including the emission for the initial value.
        this.WhenAnyValue(x => x.IsConnected)
            .Subscribe(connected =>
            {
                ConnectButtonText = connected ? "断开连接" : "一键连接";
                ConnectButtonImage = connected ? "/Resources/TeltaRen/home_disconnect.png" : "/Resources/TeltaRen/home_connect.png";
                SelectedNodeDelayText = connected
                    ? "连接检测"
                    : "未连接";
            });
        this.WhenAnyValue(x => x.SelectedNode)
            .Subscribe(OnSelectedNodeChanged);
        // Empty modes are filtered out, so only a non-empty RouteMode is written to
        // TeltaRenStorage and saved before the dialog state refreshes. The async lambda is not
        // awaited by Subscribe, so the save finishes after the property change has already
        // returned.
        this.WhenAnyValue(x => x.RouteMode)
            .Where(x => x.IsNotEmpty())
            .Subscribe(async mode =>
            {
                TeltaRenStorage.State.RouteMode = mode;
                await TeltaRenStorage.SaveAsync();
                UpdateRoutingDialogState();
            });
        // Changing either the plan or the device count recomputes the buy action.
        // forceDefaultCoupon is set on every such change, including the first emission at
        // construction.
        this.WhenAnyValue(x => x.SelectedPlan, x => x.BuyDeviceCount)
            .Subscribe(_ => UpdateBuyAction(forceDefaultCoupon: true));
        this.WhenAnyValue(x => x.AuthAgree)
            .Subscribe(agree => AgreeIcon = agree ? "/Resources/TeltaRen/login_checked.png" : "/Resources/TeltaRen/login_check.png");
        // The balance amount suffix depends on the typed amount, the chosen withdraw rule and the
        // open sub page, so a change to any of the three recomputes it.
        this.WhenAnyValue(x => x.FormAmount, x => x.SelectedWithdrawRule, x => x.SubPageKey)
            .Subscribe(_ => UpdateBalanceAmountSuffix());
        // Every tab change closes the sign-in, coupon reward, routing, connection test and
        // VIP/SVIP notice dialogs. Only tab 1 applies the default buy level, and every change,
        // including the initial value, then checks whether a guide should show.
        this.WhenAnyValue(x => x.SelectedTabIndex)
            .Subscribe(index =>
            {
                SignDialogVisible = false;
                CouponRewardVisible = false;
                RoutingModeDialogVisible = false;
                ConnectionTestVisible = false;
                VipSvipNoticeVisible = false;
                if (index == 1)
                {
                    ApplyDefaultBuyLevelIfNeeded();
                }
                MaybeShowGuideForCurrentTab();
            });
        // Skip(1) drops the initial emission, so construction does not refresh user info. After
        // that, only switching to tab 0 or tab 3 starts a refresh, and it runs without being
        // awaited.
        this.WhenAnyValue(x => x.SelectedTabIndex)
            .Skip(1)
            .Where(index => index == 0 || index == 3)
            .Subscribe(index => _ = RefreshUserInfoForTabAsync(index));
        // These run after all subscriptions are attached, so any property they set passes through
        // the handlers above.
        BindCachedState();
        BindDefaultQuestions();
    }

    /// <summary>
    /// Created once in the constructor from _appConfig and never reassigned.
    /// </summary>
    private readonly TeltaRenService _service;
    private readonly Config _appConfig;
    /// <summary>
    /// Each command is get-only and assigned exactly once in the constructor, so views can bind to
    /// these instances for the lifetime of the view model.
    /// </summary>
    public ReactiveCommand<Unit, Unit> InitializeCmd { get; }
    public ReactiveCommand<Unit, Unit> RefreshCmd { get; }
    public ReactiveCommand<Unit, Unit> ToggleConnectionCmd { get; }
    public ReactiveCommand<Unit, Unit> DisconnectCmd { get; }
    public ReactiveCommand<TeltaRenPlanCard, Unit> SelectPlanCmd { get; }
    public ReactiveCommand<Unit, Unit> IncreaseDeviceCmd { get; }
    public ReactiveCommand<Unit, Unit> DecreaseDeviceCmd { get; }
    public ReactiveCommand<Unit, Unit> BuyNowCmd { get; }
    public ReactiveCommand<Unit, Unit> ContinueVipUpgradePayCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseVipSvipNoticeCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchSvipCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchVipCmd { get; }
    public ReactiveCommand<Unit, Unit> SignInCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseSignDialogCmd { get; }
    public ReactiveCommand<TeltaRenHotSiteItem, Unit> OpenHotSiteCmd { get; }
    public ReactiveCommand<TeltaRenHotSiteItem, Unit> CopyHotSiteCmd { get; }
    public ReactiveCommand<string, Unit> OpenExternalCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenCustomerCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenCustomerSilentCmd { get; }
    public ReactiveCommand<Unit, Unit> PasswordCustomerCmd { get; }
    public ReactiveCommand<Unit, Unit> LogoutCmd { get; }
    public ReactiveCommand<Unit, Unit> GoBuyCmd { get; }
    public ReactiveCommand<string, Unit> OpenPageCmd { get; }
    public ReactiveCommand<Unit, Unit> BackPageCmd { get; }
    public ReactiveCommand<Unit, Unit> LoadMoreSubPageCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchMemberOrdersCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchBalanceOrdersCmd { get; }
    public ReactiveCommand<TeltaRenOrderItem, Unit> CancelOrderCmd { get; }
    public ReactiveCommand<TeltaRenOrderItem, Unit> OpenOrderDetailCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitLoginCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitRegisterCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitActivationLoginCmd { get; }
    public ReactiveCommand<string, Unit> SwitchCouponStatusCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitCouponCodeCmd { get; }
    public ReactiveCommand<TeltaRenCouponItem, Unit> UseCouponFromPageCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseCouponRewardCmd { get; }
    public ReactiveCommand<Unit, Unit> DismissCouponRewardCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseSystemNoticeCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenRoutingModeDialogCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseRoutingModeDialogCmd { get; }
    public ReactiveCommand<string, Unit> SelectRoutingModeCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenConnectionTestCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseConnectionTestCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseUpdateNoticeCmd { get; }
    public ReactiveCommand<Unit, Unit> UpdateNowCmd { get; }
    public ReactiveCommand<Unit, Unit> RestartGuideCmd { get; }
    public ReactiveCommand<Unit, Unit> NextGuideCmd { get; }
    public ReactiveCommand<Unit, Unit> SkipGuideCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenUpdateCmd { get; }
    public ReactiveCommand<Unit, Unit> ToggleAgreeCmd { get; }
    public ReactiveCommand<string, Unit> OpenRichTextCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitPasswordCmd { get; }
    public ReactiveCommand<Unit, Unit> CreateActivationCmd { get; }
    public ReactiveCommand<TeltaRenDeviceItem, Unit> DeleteDeviceCmd { get; }
    public ReactiveCommand<TeltaRenActivationItem, Unit> DeleteActivationCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseDeleteConfirmCmd { get; }
    public ReactiveCommand<Unit, Unit> ConfirmDeleteCmd { get; }
    public ReactiveCommand<TeltaRenNodeItem, Unit> SelectNodeFromListCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchNodeSvipCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchNodeVipCmd { get; }
    public ReactiveCommand<TeltaRenQuestionItem, Unit> ToggleQuestionCmd { get; }
    public ReactiveCommand<TeltaRenCouponItem, Unit> SelectCouponCmd { get; }
    public ReactiveCommand<TeltaRenPaymentItem, Unit> SelectPaymentCmd { get; }
    public ReactiveCommand<string, Unit> SelectPaymentGroupCmd { get; }
    public ReactiveCommand<Unit, Unit> SelectBalancePaymentCmd { get; }
    public ReactiveCommand<Unit, Unit> ConfirmPayCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitBalanceRechargeCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitWithdrawCmd { get; }
    public ReactiveCommand<TeltaRenWithdrawRule, Unit> SelectWithdrawRuleCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenOrderPayActionCmd { get; }
    public ReactiveCommand<int, Unit> OpenQuestionAtCmd { get; }
}
