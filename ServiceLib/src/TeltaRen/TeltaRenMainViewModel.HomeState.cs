/*
 * Holds the bindable screen state for the main view model: the connect button, routing mode
 * choice, connection test results, account and VIP details, coupons, update and notice banners,
 * tab selection, sign-in dialog and a guided overlay. Each property reads and writes a private
 * backing field through ReactiveUI's RaiseAndSetIfChanged, which stores the value and raises a
 * change notification only when the new value differs by default equality. Nothing here computes
 * or checks a value; whatever assigns these properties decides their contents, and bound views see
 * each change as soon as its setter runs.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;

namespace ServiceLib.TeltaRen;

public sealed partial class TeltaRenMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Text and image of the main connect button are separate properties, so each raises its own
    /// notification and a view may briefly show a new caption with the old image between the two
    /// assignments.
    /// </summary>
    [Reactive]
    public string ConnectButtonText { get => _connectButtonText; set => this.RaiseAndSetIfChanged(ref _connectButtonText, value); }

    [Reactive]
    public string ConnectButtonImage { get => _connectButtonImage; set => this.RaiseAndSetIfChanged(ref _connectButtonImage, value); }

    /// <summary>
    /// Setting this to the value it already holds raises no notification, so a bound progress
    /// indicator will not restart on a repeated true.
    /// </summary>
    [Reactive]
    public bool ConnectionStartingVisible { get => _connectionStartingVisible; set => this.RaiseAndSetIfChanged(ref _connectionStartingVisible, value); }

    /// <summary>
    /// The routing mode is kept as a plain string, so any string can be stored; no value is checked
    /// against a fixed set of modes here.
    /// </summary>
    [Reactive]
    public string RouteMode { get => _routeMode; set => this.RaiseAndSetIfChanged(ref _routeMode, value); }

    [Reactive]
    public bool RoutingModeDialogVisible { get => _routingModeDialogVisible; set => this.RaiseAndSetIfChanged(ref _routingModeDialogVisible, value); }

    /// <summary>
    /// Icon, icon colour and background colour are held per route option as six independent
    /// strings; showing a selection means setting each of them, since none is derived from
    /// RouteMode.
    /// </summary>
    [Reactive]
    public string SmartRouteIcon { get => _smartRouteIcon; set => this.RaiseAndSetIfChanged(ref _smartRouteIcon, value); }

    [Reactive]
    public string GlobalRouteIcon { get => _globalRouteIcon; set => this.RaiseAndSetIfChanged(ref _globalRouteIcon, value); }

    [Reactive]
    public string SmartRouteIconColor { get => _smartRouteIconColor; set => this.RaiseAndSetIfChanged(ref _smartRouteIconColor, value); }

    [Reactive]
    public string GlobalRouteIconColor { get => _globalRouteIconColor; set => this.RaiseAndSetIfChanged(ref _globalRouteIconColor, value); }

    [Reactive]
    public string SmartRouteColor { get => _smartRouteColor; set => this.RaiseAndSetIfChanged(ref _smartRouteColor, value); }

    [Reactive]
    public string GlobalRouteColor { get => _globalRouteColor; set => this.RaiseAndSetIfChanged(ref _globalRouteColor, value); }

    /// <summary>
    /// Each connection check has its own loading flag and result text, so the TCP and real checks
    /// can show progress and results independently.
    /// </summary>
    [Reactive]
    public bool ConnectionTestVisible { get => _connectionTestVisible; set => this.RaiseAndSetIfChanged(ref _connectionTestVisible, value); }

    [Reactive]
    public bool ConnectionTcpLoading { get => _connectionTcpLoading; set => this.RaiseAndSetIfChanged(ref _connectionTcpLoading, value); }

    [Reactive]
    public bool ConnectionRealLoading { get => _connectionRealLoading; set => this.RaiseAndSetIfChanged(ref _connectionRealLoading, value); }

    [Reactive]
    public string ConnectionTcpText { get => _connectionTcpText; set => this.RaiseAndSetIfChanged(ref _connectionTcpText, value); }

    [Reactive]
    public string ConnectionRealText { get => _connectionRealText; set => this.RaiseAndSetIfChanged(ref _connectionRealText, value); }

    /// <summary>
    /// Account fields are plain strings with no formatting or parsing here; a balance or expiry
    /// date is shown exactly as assigned.
    /// </summary>
    [Reactive]
    public string UserEmail { get => _userEmail; set => this.RaiseAndSetIfChanged(ref _userEmail, value); }

    [Reactive]
    public string VipText { get => _vipText; set => this.RaiseAndSetIfChanged(ref _vipText, value); }

    /// <summary>
    /// The home VIP card has its own title, remaining label, remaining text and expiry text,
    /// separate from the Me page fields further down, so both screens must be updated to stay in
    /// step.
    /// </summary>
    [Reactive]
    public string HomeVipTitle { get => _homeVipTitle; set => this.RaiseAndSetIfChanged(ref _homeVipTitle, value); }

    [Reactive]
    public string HomeVipRemainLabel { get => _homeVipRemainLabel; set => this.RaiseAndSetIfChanged(ref _homeVipRemainLabel, value); }

    [Reactive]
    public string HomeVipRemainText { get => _homeVipRemainText; set => this.RaiseAndSetIfChanged(ref _homeVipRemainText, value); }

    [Reactive]
    public string HomeVipExpireDateText { get => _homeVipExpireDateText; set => this.RaiseAndSetIfChanged(ref _homeVipExpireDateText, value); }

    [Reactive]
    public string BalanceText { get => _balanceText; set => this.RaiseAndSetIfChanged(ref _balanceText, value); }

    [Reactive]
    public string CouponText { get => _couponText; set => this.RaiseAndSetIfChanged(ref _couponText, value); }

    [Reactive]
    public string CouponActivationCode { get => _couponActivationCode; set => this.RaiseAndSetIfChanged(ref _couponActivationCode, value); }

    /// <summary>
    /// CouponStatus is an int whose values carry no meaning in these members; nothing here ties it
    /// to the tab background and text colours below, which must be set on their own.
    /// </summary>
    [Reactive]
    public int CouponStatus { get => _couponStatus; set => this.RaiseAndSetIfChanged(ref _couponStatus, value); }

    [Reactive]
    public string CouponUnusedTabBg { get => _couponUnusedTabBg; set => this.RaiseAndSetIfChanged(ref _couponUnusedTabBg, value); }

    [Reactive]
    public string CouponUsedTabBg { get => _couponUsedTabBg; set => this.RaiseAndSetIfChanged(ref _couponUsedTabBg, value); }

    [Reactive]
    public string CouponExpiredTabBg { get => _couponExpiredTabBg; set => this.RaiseAndSetIfChanged(ref _couponExpiredTabBg, value); }

    [Reactive]
    public string CouponUnusedTabColor { get => _couponUnusedTabColor; set => this.RaiseAndSetIfChanged(ref _couponUnusedTabColor, value); }

    [Reactive]
    public string CouponUsedTabColor { get => _couponUsedTabColor; set => this.RaiseAndSetIfChanged(ref _couponUsedTabColor, value); }

    [Reactive]
    public string CouponExpiredTabColor { get => _couponExpiredTabColor; set => this.RaiseAndSetIfChanged(ref _couponExpiredTabColor, value); }

    /// <summary>
    /// Flag for the empty-list state of the coupon page; it is stored as given and not derived from
    /// any coupon data.
    /// </summary>
    [Reactive]
    public bool CouponPageEmpty { get => _couponPageEmpty; set => this.RaiseAndSetIfChanged(ref _couponPageEmpty, value); }

    [Reactive]
    public bool CouponRewardVisible { get => _couponRewardVisible; set => this.RaiseAndSetIfChanged(ref _couponRewardVisible, value); }

    /// <summary>
    /// For this reference-typed value the default equality comparer applies, so unless the type
    /// overrides Equals, changing fields on the same instance and assigning it again raises no
    /// notification; a new instance is needed to refresh bindings.
    /// </summary>
    [Reactive]
    public TeltaRenCouponReward CouponReward { get => _couponReward; set => this.RaiseAndSetIfChanged(ref _couponReward, value); }

    [Reactive]
    public string WebsiteText { get => _websiteText; set => this.RaiseAndSetIfChanged(ref _websiteText, value); }

    [Reactive]
    public string CustomerUrl { get => _customerUrl; set => this.RaiseAndSetIfChanged(ref _customerUrl, value); }

    [Reactive]
    public string AppVersionText { get => _appVersionText; set => this.RaiseAndSetIfChanged(ref _appVersionText, value); }

    /// <summary>
    /// Update status text and its colour are separate strings, so each assignment raises its own
    /// notification.
    /// </summary>
    [Reactive]
    public string UpdateStatusText { get => _updateStatusText; set => this.RaiseAndSetIfChanged(ref _updateStatusText, value); }

    [Reactive]
    public string UpdateStatusColor { get => _updateStatusColor; set => this.RaiseAndSetIfChanged(ref _updateStatusColor, value); }

    [Reactive]
    public bool UpdateNoticeVisible { get => _updateNoticeVisible; set => this.RaiseAndSetIfChanged(ref _updateNoticeVisible, value); }

    [Reactive]
    public string UpdateNoticeText { get => _updateNoticeText; set => this.RaiseAndSetIfChanged(ref _updateNoticeText, value); }

    [Reactive]
    public string NoticeText { get => _noticeText; set => this.RaiseAndSetIfChanged(ref _noticeText, value); }

    /// <summary>
    /// Visibility of the system notice is independent of NoticeText; clearing the text does not
    /// hide the notice.
    /// </summary>
    [Reactive]
    public bool SystemNoticeVisible { get => _systemNoticeVisible; set => this.RaiseAndSetIfChanged(ref _systemNoticeVisible, value); }

    [Reactive]
    public string SvipTabImage { get => _svipTabImage; set => this.RaiseAndSetIfChanged(ref _svipTabImage, value); }

    [Reactive]
    public string VipTabImage { get => _vipTabImage; set => this.RaiseAndSetIfChanged(ref _vipTabImage, value); }

    /// <summary>
    /// Opacities are doubles stored without clamping, so values outside the usual zero to one range
    /// are passed to the view unchanged.
    /// </summary>
    [Reactive]
    public double SvipIndicatorOpacity { get => _svipIndicatorOpacity; set => this.RaiseAndSetIfChanged(ref _svipIndicatorOpacity, value); }

    [Reactive]
    public double VipIndicatorOpacity { get => _vipIndicatorOpacity; set => this.RaiseAndSetIfChanged(ref _vipIndicatorOpacity, value); }

    [Reactive]
    public string SignTipText { get => _signTipText; set => this.RaiseAndSetIfChanged(ref _signTipText, value); }

    [Reactive]
    public string ShareTipText { get => _shareTipText; set => this.RaiseAndSetIfChanged(ref _shareTipText, value); }

    [Reactive]
    public string MeLoginTitle { get => _meLoginTitle; set => this.RaiseAndSetIfChanged(ref _meLoginTitle, value); }

    [Reactive]
    public string MeLoginSubtitle { get => _meLoginSubtitle; set => this.RaiseAndSetIfChanged(ref _meLoginSubtitle, value); }

    [Reactive]
    public string MeVipTitle { get => _meVipTitle; set => this.RaiseAndSetIfChanged(ref _meVipTitle, value); }

    [Reactive]
    public string MeVipRemainText { get => _meVipRemainText; set => this.RaiseAndSetIfChanged(ref _meVipRemainText, value); }

    [Reactive]
    public string MeBalanceText { get => _meBalanceText; set => this.RaiseAndSetIfChanged(ref _meBalanceText, value); }

    /// <summary>
    /// Stored as a plain bool; changing it does not update the login title, subtitle or sign button
    /// text, which are assigned separately.
    /// </summary>
    [Reactive]
    public bool IsRegistered { get => _isRegistered; set => this.RaiseAndSetIfChanged(ref _isRegistered, value); }

    [Reactive]
    public string SignButtonText { get => _signButtonText; set => this.RaiseAndSetIfChanged(ref _signButtonText, value); }

    [Reactive]
    public string SignDialogDesc { get => _signDialogDesc; set => this.RaiseAndSetIfChanged(ref _signDialogDesc, value); }

    /// <summary>
    /// Dialog visibility flags like this one only notify on an actual change, so setting true while
    /// already shown does nothing.
    /// </summary>
    [Reactive]
    public bool SignDialogVisible { get => _signDialogVisible; set => this.RaiseAndSetIfChanged(ref _signDialogVisible, value); }

    /// <summary>
    /// Overlay visibility, message, skip flag and button text are independent, so a step change has
    /// to assign each one that differs.
    /// </summary>
    [Reactive]
    public bool GuideOverlayVisible { get => _guideOverlayVisible; set => this.RaiseAndSetIfChanged(ref _guideOverlayVisible, value); }

    [Reactive]
    public string GuideMessage { get => _guideMessage; set => this.RaiseAndSetIfChanged(ref _guideMessage, value); }

    [Reactive]
    public bool GuideSkipVisible { get => _guideSkipVisible; set => this.RaiseAndSetIfChanged(ref _guideSkipVisible, value); }

    [Reactive]
    public string GuideButtonText { get => _guideButtonText; set => this.RaiseAndSetIfChanged(ref _guideButtonText, value); }

    /// <summary>
    /// The highlight box is four separate doubles; assigning them one by one raises four
    /// notifications, and a view may draw the box with a mix of old and new coordinates in between.
    /// </summary>
    [Reactive]
    public double GuideHighlightLeft { get => _guideHighlightLeft; set => this.RaiseAndSetIfChanged(ref _guideHighlightLeft, value); }

    [Reactive]
    public double GuideHighlightTop { get => _guideHighlightTop; set => this.RaiseAndSetIfChanged(ref _guideHighlightTop, value); }

    [Reactive]
    public double GuideHighlightWidth { get => _guideHighlightWidth; set => this.RaiseAndSetIfChanged(ref _guideHighlightWidth, value); }

    [Reactive]
    public double GuideHighlightHeight { get => _guideHighlightHeight; set => this.RaiseAndSetIfChanged(ref _guideHighlightHeight, value); }

    /// <summary>
    /// Held as a separate value rather than computed from the highlight position, so it is assigned
    /// on its own and can differ from where the highlight currently sits.
    /// </summary>
    [Reactive]
    public double GuideDimTopHeight { get => _guideDimTopHeight; set => this.RaiseAndSetIfChanged(ref _guideDimTopHeight, value); }
}
