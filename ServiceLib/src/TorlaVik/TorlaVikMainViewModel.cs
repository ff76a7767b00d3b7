/*
 * Holds the bindable state of a ReactiveUI view model: observable collections for the lists a view
 * shows, commands for user actions, and generated reactive properties for single values such as
 * the selected node, the selected plan and the purchase summary text. The Unit alias maps RxVoid,
 * so ReactiveCommand<Unit, Unit> marks a command with no input and no meaningful result. Private
 * fields keep per-list paging state, guide progress, and handles for a polling token source and a
 * banner subscription. Every command property is get-only without an initializer, so it must be
 * assigned during construction.
 */
using Unit = ReactiveUI.Primitives.RxVoid;
using System.Collections.ObjectModel;
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Models;
using CoreConfig = ServiceLib.Models.Configs.Config;
using ServiceLib.Resx;
using ServiceLib.Services;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Fixed version code for this client, declared as a compile-time constant so its value is
    /// inlined wherever it is used.
    /// </summary>
    private const int CurrentWindowsVersionCode = 120;
    /// <summary>
    /// The two tier levels are distinct integer constants, 1 and 2, so code can name a tier instead
    /// of writing the bare number.
    /// </summary>
    private const int VipLevel = 1;
    private const int SvipLevel = 2;
    /// <summary>
    /// Shares the value 1 with VipLevel, so the two constants are not interchangeable even though
    /// they compare equal.
    /// </summary>
    private const int DirectCouponType = 1;

    /// <summary>
    /// Both are readonly, so they can only be set in an initializer or a constructor and keep the
    /// same instance for the object's life.
    /// </summary>
    private readonly CoreConfig _appConfig;
    private readonly TorlaVikService _service;
    /// <summary>
    /// A set, so recording the same coupon key twice leaves a single entry, and checking whether a
    /// key was recorded is a constant-time lookup.
    /// </summary>
    private readonly HashSet<string> _shownClaimableCouponKeys = new();
    /// <summary>
    /// Null whenever no token source is held, so any cancel or dispose has to check for null first.
    /// </summary>
    private CancellationTokenSource? _orderDetailPollingCts;
    private bool _coreInitialized;
    private bool _claimingCoupon;
    private bool _updateNoticeClosedThisSession;
    /// <summary>
    /// Each paged list has its own page number, more-available flag and loading flag. Orders,
    /// balance entries, team members, coupons and the coupon picker therefore page independently.
    /// All start at page 0 with both flags false.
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
    /// Disposing this handle ends the banner subscription. It is nullable, so null stands for no
    /// subscription being held.
    /// </summary>
    private IDisposable? _bannerRotationSubscription;
    /// <summary>
    /// The list is null until assigned, while the index starts at 0. Code that reads the list by
    /// this index must handle both a null list and an index past its end.
    /// </summary>
    private List<string>? _homeBannerSources;
    private int _homeBannerIndex;
    /// <summary>
    /// Both start at zero as int fields, so zero is the value held when nothing has been stored.
    /// </summary>
    private int _pendingDeleteId;
    private int _pendingDeleteStatus;
    /// <summary>
    /// A nullable string paired with a separate int step counter that starts at 0.
    /// </summary>
    private string? _activeGuide;
    private int _guideStepIndex;

    /// <summary>
    /// Every collection is get-only and created once, so views bind to one instance for the
    /// object's life. Updates must edit the contents because the property cannot be reassigned.
    /// ObservableCollection raises a change event for each add, remove or clear.
    /// </summary>
    public ObservableCollection<TorlaVikNodeItem> Nodes { get; } = new ObservableCollection<TorlaVikNodeItem>();
    /// <summary>
    /// Nodes and DisplayNodes are separate instances of the same item type, so filling one does not
    /// change the other.
    /// </summary>
    public ObservableCollection<TorlaVikNodeItem> DisplayNodes { get; } = new ObservableCollection<TorlaVikNodeItem>();
    /// <summary>
    /// Plans holds plan items, while DisplayPlans holds a different type, TorlaVikPlanCard, which
    /// is also the input type of SelectPlanCmd.
    /// </summary>
    public ObservableCollection<TorlaVikPlanItem> Plans { get; } = new ObservableCollection<TorlaVikPlanItem>();
    public ObservableCollection<TorlaVikPlanCard> DisplayPlans { get; } = new ObservableCollection<TorlaVikPlanCard>();
    public ObservableCollection<TorlaVikCouponItem> Coupons { get; } = new ObservableCollection<TorlaVikCouponItem>();
    public ObservableCollection<TorlaVikCouponItem> CouponPageItems { get; } = new ObservableCollection<TorlaVikCouponItem>();
    public ObservableCollection<TorlaVikHotSiteItem> HotSites { get; } = new ObservableCollection<TorlaVikHotSiteItem>();
    public ObservableCollection<TorlaVikQuestionItem> Questions { get; } = new ObservableCollection<TorlaVikQuestionItem>();
    public ObservableCollection<TorlaVikSignItem> SignItems { get; } = new ObservableCollection<TorlaVikSignItem>();
    public ObservableCollection<TorlaVikSignItem> SignTopItems { get; } = new ObservableCollection<TorlaVikSignItem>();
    public ObservableCollection<TorlaVikSignItem> SignBottomItems { get; } = new ObservableCollection<TorlaVikSignItem>();
    public ObservableCollection<TorlaVikOrderItem> Orders { get; } = new ObservableCollection<TorlaVikOrderItem>();
    public ObservableCollection<TorlaVikBalanceItem> BalanceItems { get; } = new ObservableCollection<TorlaVikBalanceItem>();
    public ObservableCollection<TorlaVikTeamItem> TeamItems { get; } = new ObservableCollection<TorlaVikTeamItem>();
    public ObservableCollection<TorlaVikDeviceItem> DeviceItems { get; } = new ObservableCollection<TorlaVikDeviceItem>();
    public ObservableCollection<TorlaVikActivationItem> ActivationItems { get; } = new ObservableCollection<TorlaVikActivationItem>();
    public ObservableCollection<TorlaVikQuestionItem> QuestionItems { get; } = new ObservableCollection<TorlaVikQuestionItem>();
    /// <summary>
    /// The full payment list and the three grouped lists are four separate instances, so an item
    /// added to one does not appear in the others.
    /// </summary>
    public ObservableCollection<TorlaVikPaymentItem> PaymentItems { get; } = new ObservableCollection<TorlaVikPaymentItem>();
    public ObservableCollection<TorlaVikPaymentItem> WechatPayments { get; } = new ObservableCollection<TorlaVikPaymentItem>();
    public ObservableCollection<TorlaVikPaymentItem> AlipayPayments { get; } = new ObservableCollection<TorlaVikPaymentItem>();
    public ObservableCollection<TorlaVikPaymentItem> CryptoPayments { get; } = new ObservableCollection<TorlaVikPaymentItem>();
    public ObservableCollection<TorlaVikCouponItem> SelectableCoupons { get; } = new ObservableCollection<TorlaVikCouponItem>();
    public ObservableCollection<TorlaVikCouponItem> UnavailableCoupons { get; } = new ObservableCollection<TorlaVikCouponItem>();
    public ObservableCollection<TorlaVikWithdrawRule> WithdrawRules { get; } = new ObservableCollection<TorlaVikWithdrawRule>();

    /// <summary>
    /// The first type argument is the command's input and the second its output. With Unit in both
    /// places, the command runs without a parameter.
    /// </summary>
    public ReactiveCommand<Unit, Unit> InitializeCmd { get; }
    public ReactiveCommand<Unit, Unit> RefreshCmd { get; }
    public ReactiveCommand<Unit, Unit> ToggleConnectionCmd { get; }
    public ReactiveCommand<Unit, Unit> DisconnectCmd { get; }
    /// <summary>
    /// Item-typed commands receive the bound item itself, here a plan card, so the handler works on
    /// the exact instance the view displayed.
    /// </summary>
    public ReactiveCommand<TorlaVikPlanCard, Unit> SelectPlanCmd { get; }
    public ReactiveCommand<Unit, Unit> IncreaseDeviceCmd { get; }
    public ReactiveCommand<Unit, Unit> DecreaseDeviceCmd { get; }
    public ReactiveCommand<Unit, Unit> BuyNowCmd { get; }
    public ReactiveCommand<Unit, Unit> ContinueVipUpgradePayCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseVipSvipNoticeCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchSvipCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchVipCmd { get; }
    public ReactiveCommand<Unit, Unit> SignInCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseSignDialogCmd { get; }
    public ReactiveCommand<TorlaVikHotSiteItem, Unit> OpenHotSiteCmd { get; }
    public ReactiveCommand<TorlaVikHotSiteItem, Unit> CopyHotSiteCmd { get; }
    /// <summary>
    /// String-typed commands, such as this one, OpenPageCmd and OpenRichTextCmd, take their
    /// parameter as a string passed from the view.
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
    public ReactiveCommand<TorlaVikOrderItem, Unit> CancelOrderCmd { get; }
    public ReactiveCommand<TorlaVikOrderItem, Unit> OpenOrderDetailCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitLoginCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitRegisterCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitActivationLoginCmd { get; }
    public ReactiveCommand<string, Unit> SwitchCouponStatusCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitCouponCodeCmd { get; }
    public ReactiveCommand<TorlaVikCouponItem, Unit> UseCouponFromPageCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseCouponRewardCmd { get; }
    public ReactiveCommand<Unit, Unit> DismissCouponRewardCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseSystemNoticeCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenRoutingModeDialogCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseRoutingModeDialogCmd { get; }
    public ReactiveCommand<string, Unit> SelectRoutingModeCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenConnectionTestCmd { get; }
    public ReactiveCommand<Unit, Unit> RunNetworkDiagnosticCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseConnectionTestCmd { get; }
    public ReactiveCommand<Unit, Unit> RunPreConnectionDiagnosticCmd { get; }
    public ReactiveCommand<Unit, Unit> ClosePreConnectionDiagnosticCmd { get; }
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
    public ReactiveCommand<TorlaVikDeviceItem, Unit> DeleteDeviceCmd { get; }
    public ReactiveCommand<TorlaVikActivationItem, Unit> DeleteActivationCmd { get; }
    public ReactiveCommand<Unit, Unit> CloseDeleteConfirmCmd { get; }
    public ReactiveCommand<Unit, Unit> ConfirmDeleteCmd { get; }
    public ReactiveCommand<TorlaVikNodeItem, Unit> SelectNodeFromListCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchNodeSvipCmd { get; }
    public ReactiveCommand<Unit, Unit> SwitchNodeVipCmd { get; }
    public ReactiveCommand<TorlaVikQuestionItem, Unit> ToggleQuestionCmd { get; }
    public ReactiveCommand<TorlaVikCouponItem, Unit> SelectCouponCmd { get; }
    public ReactiveCommand<TorlaVikPaymentItem, Unit> SelectPaymentCmd { get; }
    public ReactiveCommand<string, Unit> SelectPaymentGroupCmd { get; }
    public ReactiveCommand<Unit, Unit> SelectBalancePaymentCmd { get; }
    public ReactiveCommand<Unit, Unit> ConfirmPayCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitBalanceRechargeCmd { get; }
    public ReactiveCommand<Unit, Unit> SubmitWithdrawCmd { get; }
    public ReactiveCommand<TorlaVikWithdrawRule, Unit> SelectWithdrawRuleCmd { get; }
    public ReactiveCommand<Unit, Unit> OpenOrderPayActionCmd { get; }
    /// <summary>
    /// This is the only command whose input is an int rather than Unit, a string or an item type.
    /// </summary>
    public ReactiveCommand<int, Unit> OpenQuestionAtCmd { get; }

    /// <summary>
    /// Each [Reactive] partial property gets a generated body that raises property-changed
    /// notifications, so a bound view refreshes whenever the property is set.
    /// </summary>
    [Reactive] public partial int SelectedTabIndex { get; set; }
    /// <summary>
    /// Nullable, so null means nothing is selected, and bindings must tolerate it.
    /// </summary>
    [Reactive] public partial TorlaVikNodeItem? SelectedNode { get; set; }
    [Reactive] public partial TorlaVikPlanItem? SelectedPlan { get; set; }
    [Reactive] public partial TorlaVikCouponItem? MatchedCoupon { get; set; }
    [Reactive] public partial int BuyLevel { get; set; }
    [Reactive] public partial string SelectedNodeName { get; set; }
    [Reactive] public partial string SelectedNodeFlagSource { get; set; }
    [Reactive] public partial string SelectedNodeDelayText { get; set; }
    [Reactive] public partial string HomeBannerSource { get; set; }
    [Reactive] public partial int BuyDeviceCount { get; set; }
    [Reactive] public partial string BuyActionName { get; set; }
    [Reactive] public partial string BuyActionPrice { get; set; }
    [Reactive] public partial string BuyCouponName { get; set; }
    [Reactive] public partial string BuyCouponDeductText { get; set; }
    /// <summary>
    /// Starts at 1, which is fully opaque, instead of the double default of 0, which would leave
    /// the bound element invisible until something set it.
    /// </summary>
    [Reactive] public partial double BuyCouponAmountOpacity { get; set; } = 1d;
    [Reactive] public partial string BuyDeviceTitle { get; set; }
    [Reactive] public partial string BuyDeviceDesc { get; set; }
    [Reactive] public partial string BuyRechargeTip { get; set; }
    [Reactive] public partial bool DeleteConfirmVisible { get; set; }
    [Reactive] public partial string DeleteConfirmTitle { get; set; }
    [Reactive] public partial string DeleteConfirmMessage { get; set; }
    [Reactive] public partial bool VipSvipNoticeVisible { get; set; }
    [Reactive] public partial string VipSvipDiffPriceText { get; set; }
    [Reactive] public partial string VipSvipPlanPriceText { get; set; }
    [Reactive] public partial string VipSvipExpectedPriceText { get; set; }
    /// <summary>
    /// The expected price is kept as a number here and as display text in VipSvipExpectedPriceText.
    /// These are separate properties, so setting one does not update the other.
    /// </summary>
    [Reactive] public partial double VipSvipExpectedPrice { get; set; }
}
