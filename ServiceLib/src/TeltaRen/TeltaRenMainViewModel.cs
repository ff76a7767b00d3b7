/*
 * Holds the bindable state of a main-screen view model: observable collections, reactive
 * properties and command properties, plus private fields that track paging, loading, dialogs,
 * banners and guides. Each property marked [Reactive] gets a setter woven by ReactiveUI.Fody that
 * raises change notifications, so a bound view sees every assignment without hand-written backing
 * fields. Collections and commands are get-only, so a view binds to one instance for the object's
 * whole life, and only their contents change or their executions run.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;
using ServiceLib.Models.Configs;

namespace ServiceLib.TeltaRen;

public sealed partial class TeltaRenMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Private constants are substituted at compile time, so changing one changes every use inside
    /// this class and affects no other type.
    /// </summary>
    private const int CurrentWindowsVersionCode = 120;
    private const int VipLevel = 1;
    private const int SvipLevel = 2;
    private const int DirectCouponType = 1;

    /// <summary>
    /// Each collection is built once by its initializer and exposed get-only, so bindings never
    /// have to re-attach. ObservableCollectionExtended raises collection-change notifications
    /// whenever items are added, removed or replaced.
    /// </summary>
    public IObservableCollection<TeltaRenNodeItem> Nodes { get; } = new ObservableCollectionExtended<TeltaRenNodeItem>();
    /// <summary>
    /// DisplayNodes is a separate instance from Nodes, even though both hold the same item type.
    /// Adding or removing in one leaves the other untouched.
    /// </summary>
    public IObservableCollection<TeltaRenNodeItem> DisplayNodes { get; } = new ObservableCollectionExtended<TeltaRenNodeItem>();
    public IObservableCollection<TeltaRenPlanItem> Plans { get; } = new ObservableCollectionExtended<TeltaRenPlanItem>();
    /// <summary>
    /// DisplayPlans holds TeltaRenPlanCard rather than TeltaRenPlanItem, so its items are a
    /// different type from those in Plans. SelectPlanCmd takes a card, not a plan item.
    /// </summary>
    public IObservableCollection<TeltaRenPlanCard> DisplayPlans { get; } = new ObservableCollectionExtended<TeltaRenPlanCard>();
    public IObservableCollection<TeltaRenCouponItem> Coupons { get; } = new ObservableCollectionExtended<TeltaRenCouponItem>();
    public IObservableCollection<TeltaRenCouponItem> CouponPageItems { get; } = new ObservableCollectionExtended<TeltaRenCouponItem>();
    public IObservableCollection<TeltaRenHotSiteItem> HotSites { get; } = new ObservableCollectionExtended<TeltaRenHotSiteItem>();
    /// <summary>
    /// Questions and QuestionItems are two independent collections of the same item type.
    /// </summary>
    public IObservableCollection<TeltaRenQuestionItem> Questions { get; } = new ObservableCollectionExtended<TeltaRenQuestionItem>();
    public IObservableCollection<TeltaRenSignItem> SignItems { get; } = new ObservableCollectionExtended<TeltaRenSignItem>();
    public IObservableCollection<TeltaRenSignItem> SignTopItems { get; } = new ObservableCollectionExtended<TeltaRenSignItem>();
    public IObservableCollection<TeltaRenSignItem> SignBottomItems { get; } = new ObservableCollectionExtended<TeltaRenSignItem>();
    public IObservableCollection<TeltaRenOrderItem> Orders { get; } = new ObservableCollectionExtended<TeltaRenOrderItem>();
    public IObservableCollection<TeltaRenBalanceItem> BalanceItems { get; } = new ObservableCollectionExtended<TeltaRenBalanceItem>();
    public IObservableCollection<TeltaRenTeamItem> TeamItems { get; } = new ObservableCollectionExtended<TeltaRenTeamItem>();
    public IObservableCollection<TeltaRenDeviceItem> DeviceItems { get; } = new ObservableCollectionExtended<TeltaRenDeviceItem>();
    public IObservableCollection<TeltaRenActivationItem> ActivationItems { get; } = new ObservableCollectionExtended<TeltaRenActivationItem>();
    public IObservableCollection<TeltaRenQuestionItem> QuestionItems { get; } = new ObservableCollectionExtended<TeltaRenQuestionItem>();
    public IObservableCollection<TeltaRenPaymentItem> PaymentItems { get; } = new ObservableCollectionExtended<TeltaRenPaymentItem>();
    /// <summary>
    /// WechatPayments, AlipayPayments and CryptoPayments are separate instances from PaymentItems.
    /// An item appears in more than one of them only if it is added to each.
    /// </summary>
    public IObservableCollection<TeltaRenPaymentItem> WechatPayments { get; } = new ObservableCollectionExtended<TeltaRenPaymentItem>();
    public IObservableCollection<TeltaRenPaymentItem> AlipayPayments { get; } = new ObservableCollectionExtended<TeltaRenPaymentItem>();
    public IObservableCollection<TeltaRenPaymentItem> CryptoPayments { get; } = new ObservableCollectionExtended<TeltaRenPaymentItem>();
    /// <summary>
    /// SelectableCoupons and UnavailableCoupons are independent of Coupons and CouponPageItems,
    /// even though all four hold the same item type.
    /// </summary>
    public IObservableCollection<TeltaRenCouponItem> SelectableCoupons { get; } = new ObservableCollectionExtended<TeltaRenCouponItem>();
    public IObservableCollection<TeltaRenCouponItem> UnavailableCoupons { get; } = new ObservableCollectionExtended<TeltaRenCouponItem>();
    public IObservableCollection<TeltaRenWithdrawRule> WithdrawRules { get; } = new ObservableCollectionExtended<TeltaRenWithdrawRule>();

    private readonly Config _appConfig;
    private readonly TeltaRenService _service;
    /// <summary>
    /// The field is readonly, so its reference can only be assigned during construction, while the
    /// set itself stays mutable. HashSet.Add returns false for a key already present and leaves the
    /// set unchanged. Keys compare with the default string comparer, which is ordinal and
    /// case-sensitive.
    /// </summary>
    private readonly HashSet<string> _shownClaimableCouponKeys;
    /// <summary>
    /// Null means no source is held. Cancelling a held source signals every token that was taken
    /// from it.
    /// </summary>
    private CancellationTokenSource? _orderDetailPollingCts;
    /// <summary>
    /// These flags have no initializers, so each one starts as false.
    /// </summary>
    private bool _coreInitialized;
    private bool _claimingCoupon;
    private bool _updateNoticeClosedThisSession;
    /// <summary>
    /// The orders, balance, team, coupon and coupon-select lists each keep a page number, a
    /// has-more flag and a loading flag. With no initializers, every page starts at 0 and every
    /// flag starts as false.
    /// </summary>
    private int _ordersPage;
    private bool _ordersHasMore;
    private bool _ordersLoading;
    private int _balancePage;
    private bool _balanceHasMore;
    private bool _balanceLoading;
    private int _teamPage;
    private bool _teamHasMore;
    private bool _teamLoading;
    private int _couponPage;
    private bool _couponHasMore;
    private bool _couponLoading;
    private int _couponSelectPage;
    private bool _couponSelectHasMore;
    private bool _couponSelectLoading;
    private bool _buyDefaultLevelApplied;
    private bool _couponSelectedManually;
    private bool _tabUserInfoRefreshing;
    private bool _handlingUnauthorized;
    /// <summary>
    /// Null means no subscription is held. Disposing a held Rx subscription ends it.
    /// </summary>
    private IDisposable? _bannerRotationSubscription;
    /// <summary>
    /// The empty-list initializer means the field is never null at construction. _homeBannerIndex
    /// starts at 0.
    /// </summary>
    private List<string> _homeBannerSources = new();
    private int _homeBannerIndex;
    /// <summary>
    /// Both values start at 0 until something assigns them.
    /// </summary>
    private int _pendingDeleteId;
    private int _pendingDeleteStatus;
    /// <summary>
    /// Starts at TeltaRenGuideRules.None, so no guide is active until one is set.
    /// </summary>
    private string _activeGuide = TeltaRenGuideRules.None;
    /// <summary>
    /// Starts at 0 because the field has no initializer.
    /// </summary>
    private int _guideStepIndex;

    #region core property

    /// <summary>
    /// Fody weaves a notifying setter into each property marked [Reactive], so a plain assignment
    /// is enough to update bindings.
    /// </summary>
    [Reactive] public int SelectedTabIndex { get; set; }

    /// <summary>
    /// Null means no node is selected. The same holds for SelectedPlan and MatchedCoupon.
    /// </summary>
    [Reactive] public TeltaRenNodeItem? SelectedNode { get; set; }

    [Reactive] public TeltaRenPlanItem? SelectedPlan { get; set; }

    [Reactive] public TeltaRenCouponItem? MatchedCoupon { get; set; }

    [Reactive] public int BuyLevel { get; set; }

    /// <summary>
    /// Initializers that call helper methods run once per instance, at construction, before any
    /// constructor body.
    /// </summary>
    [Reactive] public string SelectedNodeName { get; set; } = TeltaRenUiText.EmptyText();

    [Reactive] public string SelectedNodeFlagSource { get; set; } = TeltaRenPanelTextCatalog.BestNodeFlagSource();

    /// <summary>
    /// MsText is called with -1 at construction, so the text shown before any delay is assigned
    /// comes from that call.
    /// </summary>
    [Reactive] public string SelectedNodeDelayText { get; set; } = TeltaRenUiText.MsText(-1);

    [Reactive] public string HomeBannerSource { get; set; } = TeltaRenPanelTextCatalog.DefaultHomeBannerSource;

    [Reactive] public int BuyDeviceCount { get; set; }

    [Reactive] public string BuyActionName { get; set; } = TeltaRenPanelTextCatalog.EmDash;

    [Reactive] public string BuyActionPrice { get; set; } = TeltaRenPanelTextCatalog.EmDash;

    [Reactive] public string BuyCouponName { get; set; } = ResUI.TeltaRenSelectCoupon;

    [Reactive] public string BuyCouponDeductText { get; set; } = string.Empty;

    /// <summary>
    /// An opacity of 1 means fully opaque, on the usual 0 to 1 scale of XAML-style UI frameworks.
    /// </summary>
    [Reactive] public double BuyCouponAmountOpacity { get; set; } = 1;

    /// <summary>
    /// The title and description are built with a device count of 1. BuyDeviceCount itself has no
    /// initializer and starts at 0.
    /// </summary>
    [Reactive] public string BuyDeviceTitle { get; set; } = TeltaRenUiText.UnlockDeviceTitle(1);

    [Reactive] public string BuyDeviceDesc { get; set; } = TeltaRenUiText.UnlockDeviceDesc(1);

    /// <summary>
    /// RechargeTip is called with 0 at construction.
    /// </summary>
    [Reactive] public string BuyRechargeTip { get; set; } = TeltaRenUiText.RechargeTip(0);

    [Reactive] public bool DeleteConfirmVisible { get; set; }

    [Reactive] public string DeleteConfirmTitle { get; set; } = string.Empty;

    [Reactive] public string DeleteConfirmMessage { get; set; } = string.Empty;

    [Reactive] public bool VipSvipNoticeVisible { get; set; }

    [Reactive] public string VipSvipDiffPriceText { get; set; } = string.Empty;

    [Reactive] public string VipSvipPlanPriceText { get; set; } = string.Empty;

    [Reactive] public string VipSvipExpectedPriceText { get; set; } = string.Empty;

    /// <summary>
    /// VipSvipExpectedPrice is a double with no initializer, so it starts at 0.
    /// VipSvipExpectedPriceText holds its text form separately, starting as an empty string.
    /// </summary>
    [Reactive] public double VipSvipExpectedPrice { get; set; }

    /// <summary>
    /// IsBusy and IsConnected start as false.
    /// </summary>
    [Reactive] public bool IsBusy { get; set; }

    [Reactive] public bool IsConnected { get; set; }

    /// <summary>
    /// StatusText is nullable and starts as null, while every other string property here starts
    /// with a non-null value.
    /// </summary>
    [Reactive] public string? StatusText { get; set; }
    #endregion core property

    #region app property

    /// <summary>
    /// The commands are get-only with no initializer, so they can be assigned only in a constructor
    /// and read null before that.
    /// </summary>
    public ReactiveCommand<Unit, Unit> InitializeCmd { get; }
    public ReactiveCommand<Unit, Unit> RefreshCmd { get; }
    public ReactiveCommand<Unit, Unit> ToggleConnectionCmd { get; }
    public ReactiveCommand<Unit, Unit> DisconnectCmd { get; }
    /// <summary>
    /// The first type argument is the parameter a view passes when it executes the command. Unit as
    /// the output means execution yields no value.
    /// </summary>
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
    /// <summary>
    /// Nullable parameter types let a view pass null, for example when no item is bound.
    /// </summary>
    public ReactiveCommand<TeltaRenHotSiteItem?, Unit> OpenHotSiteCmd { get; }
    public ReactiveCommand<TeltaRenHotSiteItem?, Unit> CopyHotSiteCmd { get; }
    /// <summary>
    /// OpenExternalCmd and OpenPageCmd declare a non-nullable string parameter, unlike the string?
    /// commands such as SwitchCouponStatusCmd.
    /// </summary>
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
    public ReactiveCommand<TeltaRenOrderItem?, Unit> CancelOrderCmd { get; }
    public ReactiveCommand<TeltaRenOrderItem?, Unit> OpenOrderDetailCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitLoginCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitRegisterCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitActivationLoginCmd { get; }
    public ReactiveCommand<string?, Unit> SwitchCouponStatusCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitCouponCodeCmd { get; }
    public ReactiveCommand<TeltaRenCouponItem?, Unit> UseCouponFromPageCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseCouponRewardCmd { get; }
    public ReactiveCommand<Unit, Unit> DismissCouponRewardCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseSystemNoticeCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenRoutingModeDialogCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseRoutingModeDialogCmd { get; }
    public ReactiveCommand<string?, Unit> SelectRoutingModeCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenConnectionTestCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseConnectionTestCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseUpdateNoticeCmd { get; }
    public ReactiveCommand<Unit, Unit> UpdateNowCmd { get; }
    public ReactiveCommand<Unit, Unit> RestartGuideCmd { get; }
    public ReactiveCommand<Unit, Unit> NextGuideCmd { get; }
    public ReactiveCommand<Unit, Unit> SkipGuideCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenUpdateCmd { get; }
    public ReactiveCommand<Unit, Unit> ToggleAgreeCmd { get; }
    public ReactiveCommand<string?, Unit> OpenRichTextCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitPasswordCmd { get; }
    public ReactiveCommand<Unit, Unit> CreateActivationCmd { get; }
    public ReactiveCommand<TeltaRenDeviceItem?, Unit> DeleteDeviceCmd { get; }
    public ReactiveCommand<TeltaRenActivationItem?, Unit> DeleteActivationCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseDeleteConfirmCmd { get; }
    public ReactiveCommand<Unit, Unit> ConfirmDeleteCmd { get; }
    /// <summary>
    /// SelectNodeFromListCmd receives a TeltaRenNodeItem?, the item type held by Nodes and
    /// DisplayNodes.
    /// </summary>
    public ReactiveCommand<TeltaRenNodeItem?, Unit> SelectNodeFromListCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchNodeSvipCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchNodeVipCmd { get; }
    public ReactiveCommand<TeltaRenQuestionItem?, Unit> ToggleQuestionCmd { get; }
    public ReactiveCommand<TeltaRenCouponItem?, Unit> SelectCouponCmd { get; }
    public ReactiveCommand<TeltaRenPaymentItem?, Unit> SelectPaymentCmd { get; }
    public ReactiveCommand<string?, Unit> SelectPaymentGroupCmd { get; }
    public ReactiveCommand<Unit, Unit> SelectBalancePaymentCmd { get; }
    public ReactiveCommand<Unit, Unit> ConfirmPayCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitBalanceRechargeCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitWithdrawCmd { get; }
    /// <summary>
    /// SelectWithdrawRuleCmd takes the same item type held by WithdrawRules.
    /// </summary>
    public ReactiveCommand<TeltaRenWithdrawRule?, Unit> SelectWithdrawRuleCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenOrderPayActionCmd { get; }
    /// <summary>
    /// OpenQuestionAtCmd takes an int parameter rather than an item, unlike ToggleQuestionCmd,
    /// which takes a TeltaRenQuestionItem?.
    /// </summary>
    public ReactiveCommand<int, Unit> OpenQuestionAtCmd { get; }
    #endregion app property
}
