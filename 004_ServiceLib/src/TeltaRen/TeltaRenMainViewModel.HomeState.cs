using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;

namespace ServiceLib.TeltaRen;

public sealed partial class TeltaRenMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Each setter raises PropertyChanged only when the new value differs from the stored one under
    /// default equality. Assigning the same value again does not notify bindings, so the view does
    /// not re-render.
    /// </summary>
    [Reactive]
    public string ConnectButtonText { get => dpd; set => this.RaiseAndSetIfChanged(ref dpd, value); }

    [Reactive]
    public string ConnectButtonImage { get => dpe; set => this.RaiseAndSetIfChanged(ref dpe, value); }

    [Reactive]
    public bool ConnectionStartingVisible { get => dpf; set => this.RaiseAndSetIfChanged(ref dpf, value); }

    [Reactive]
    public string RouteMode { get => dpg; set => this.RaiseAndSetIfChanged(ref dpg, value); }

    [Reactive]
    public bool RoutingModeDialogVisible { get => dph; set => this.RaiseAndSetIfChanged(ref dph, value); }

    [Reactive]
    public string SmartRouteIcon { get => dpi; set => this.RaiseAndSetIfChanged(ref dpi, value); }

    [Reactive]
    public string GlobalRouteIcon { get => dpj; set => this.RaiseAndSetIfChanged(ref dpj, value); }

    [Reactive]
    public string SmartRouteIconColor { get => dpk; set => this.RaiseAndSetIfChanged(ref dpk, value); }

    [Reactive]
    public string GlobalRouteIconColor { get => dpl; set => this.RaiseAndSetIfChanged(ref dpl, value); }

    /// <summary>
    /// Route colors and icons are plain strings handed to the view. This class does not check their
    /// format, and it does not tie them to RouteMode.
    /// </summary>
    [Reactive]
    public string SmartRouteColor { get => dpm; set => this.RaiseAndSetIfChanged(ref dpm, value); }

    [Reactive]
    public string GlobalRouteColor { get => dpn; set => this.RaiseAndSetIfChanged(ref dpn, value); }

    [Reactive]
    public bool ConnectionTestVisible { get => dpo; set => this.RaiseAndSetIfChanged(ref dpo, value); }

    /// <summary>
    /// The TCP and real test flags are separate, so both tests can show as loading at once. Each
    /// flag must be cleared by whatever finishes its own test.
    /// </summary>
    [Reactive]
    public bool ConnectionTcpLoading { get => dpp; set => this.RaiseAndSetIfChanged(ref dpp, value); }

    [Reactive]
    public bool ConnectionRealLoading { get => dpq; set => this.RaiseAndSetIfChanged(ref dpq, value); }

    [Reactive]
    public string ConnectionTcpText { get => dpr; set => this.RaiseAndSetIfChanged(ref dpr, value); }

    [Reactive]
    public string ConnectionRealText { get => dps; set => this.RaiseAndSetIfChanged(ref dps, value); }

    [Reactive]
    public string UserEmail { get => dpt; set => this.RaiseAndSetIfChanged(ref dpt, value); }

    [Reactive]
    public string VipText { get => dpu; set => this.RaiseAndSetIfChanged(ref dpu, value); }

    [Reactive]
    public string HomeVipTitle { get => dpv; set => this.RaiseAndSetIfChanged(ref dpv, value); }

    [Reactive]
    public string HomeVipRemainLabel { get => dpw; set => this.RaiseAndSetIfChanged(ref dpw, value); }

    [Reactive]
    public string HomeVipRemainText { get => dpx; set => this.RaiseAndSetIfChanged(ref dpx, value); }

    [Reactive]
    public string HomeVipExpireDateText { get => dpy; set => this.RaiseAndSetIfChanged(ref dpy, value); }

    [Reactive]
    public string BalanceText { get => dpz; set => this.RaiseAndSetIfChanged(ref dpz, value); }

    [Reactive]
    public string CouponText { get => dqa; set => this.RaiseAndSetIfChanged(ref dqa, value); }

    [Reactive]
    public string CouponActivationCode { get => dqb; set => this.RaiseAndSetIfChanged(ref dqb, value); }

    /// <summary>
    /// This class does not derive the coupon tab backgrounds and colors from CouponStatus. Whatever
    /// changes the status must also set the six tab properties below, or the highlighted tab will
    /// not match the status.
    /// </summary>
    [Reactive]
    public int CouponStatus { get => dqc; set => this.RaiseAndSetIfChanged(ref dqc, value); }

    [Reactive]
    public string CouponUnusedTabBg { get => dqd; set => this.RaiseAndSetIfChanged(ref dqd, value); }

    [Reactive]
    public string CouponUsedTabBg { get => dqe; set => this.RaiseAndSetIfChanged(ref dqe, value); }

    [Reactive]
    public string CouponExpiredTabBg { get => dqf; set => this.RaiseAndSetIfChanged(ref dqf, value); }

    [Reactive]
    public string CouponUnusedTabColor { get => dqg; set => this.RaiseAndSetIfChanged(ref dqg, value); }

    [Reactive]
    public string CouponUsedTabColor { get => dqh; set => this.RaiseAndSetIfChanged(ref dqh, value); }

    [Reactive]
    public string CouponExpiredTabColor { get => dqi; set => this.RaiseAndSetIfChanged(ref dqi, value); }

    /// <summary>
    /// CouponPageEmpty is stored separately and is not computed from any coupon list in this class.
    /// It must be updated together with the list it describes.
    /// </summary>
    [Reactive]
    public bool CouponPageEmpty { get => dqj; set => this.RaiseAndSetIfChanged(ref dqj, value); }

    [Reactive]
    public bool CouponRewardVisible { get => dqk; set => this.RaiseAndSetIfChanged(ref dqk, value); }

    /// <summary>
    /// CouponReward holds a reference, so the change check compares references. Changing fields on
    /// the same instance raises nothing. Assign a new instance to refresh bindings.
    /// </summary>
    [Reactive]
    public TeltaRenCouponReward CouponReward { get => dql; set => this.RaiseAndSetIfChanged(ref dql, value); }

    [Reactive]
    public string WebsiteText { get => dqm; set => this.RaiseAndSetIfChanged(ref dqm, value); }

    [Reactive]
    public string CustomerUrl { get => dqn; set => this.RaiseAndSetIfChanged(ref dqn, value); }

    [Reactive]
    public string AppVersionText { get => dqo; set => this.RaiseAndSetIfChanged(ref dqo, value); }

    [Reactive]
    public string UpdateStatusText { get => dqp; set => this.RaiseAndSetIfChanged(ref dqp, value); }

    [Reactive]
    public string UpdateStatusColor { get => dqq; set => this.RaiseAndSetIfChanged(ref dqq, value); }

    [Reactive]
    public bool UpdateNoticeVisible { get => dqr; set => this.RaiseAndSetIfChanged(ref dqr, value); }

    [Reactive]
    public string UpdateNoticeText { get => dqs; set => this.RaiseAndSetIfChanged(ref dqs, value); }

    [Reactive]
    public string NoticeText { get => dqt; set => this.RaiseAndSetIfChanged(ref dqt, value); }

    [Reactive]
    public bool SystemNoticeVisible { get => dqu; set => this.RaiseAndSetIfChanged(ref dqu, value); }

    /// <summary>
    /// The SVIP and VIP tab images are independent strings. Selecting one tab means setting both
    /// images and both indicator opacities.
    /// </summary>
    [Reactive]
    public string SvipTabImage { get => dqv; set => this.RaiseAndSetIfChanged(ref dqv, value); }

    [Reactive]
    public string VipTabImage { get => dqw; set => this.RaiseAndSetIfChanged(ref dqw, value); }

    /// <summary>
    /// Opacity bindings expect values from 0 to 1. Nothing here clamps the value, and nothing keeps
    /// this in step with VipIndicatorOpacity, so callers must switch both together.
    /// </summary>
    [Reactive]
    public double SvipIndicatorOpacity { get => dqx; set => this.RaiseAndSetIfChanged(ref dqx, value); }

    [Reactive]
    public double VipIndicatorOpacity { get => dqy; set => this.RaiseAndSetIfChanged(ref dqy, value); }

    [Reactive]
    public string SignTipText { get => dqz; set => this.RaiseAndSetIfChanged(ref dqz, value); }

    [Reactive]
    public string ShareTipText { get => dra; set => this.RaiseAndSetIfChanged(ref dra, value); }

    [Reactive]
    public string MeLoginTitle { get => drb; set => this.RaiseAndSetIfChanged(ref drb, value); }

    [Reactive]
    public string MeLoginSubtitle { get => drc; set => this.RaiseAndSetIfChanged(ref drc, value); }

    [Reactive]
    public string MeVipTitle { get => drd; set => this.RaiseAndSetIfChanged(ref drd, value); }

    [Reactive]
    public string MeVipRemainText { get => dre; set => this.RaiseAndSetIfChanged(ref dre, value); }

    [Reactive]
    public string MeBalanceText { get => drf; set => this.RaiseAndSetIfChanged(ref drf, value); }

    [Reactive]
    public bool IsRegistered { get => drg; set => this.RaiseAndSetIfChanged(ref drg, value); }

    [Reactive]
    public string SignButtonText { get => drh; set => this.RaiseAndSetIfChanged(ref drh, value); }

    [Reactive]
    public string SignDialogDesc { get => dri; set => this.RaiseAndSetIfChanged(ref dri, value); }

    [Reactive]
    public bool SignDialogVisible { get => drj; set => this.RaiseAndSetIfChanged(ref drj, value); }

    [Reactive]
    public bool GuideOverlayVisible { get => drk; set => this.RaiseAndSetIfChanged(ref drk, value); }

    [Reactive]
    public string GuideMessage { get => drl; set => this.RaiseAndSetIfChanged(ref drl, value); }

    [Reactive]
    public bool GuideSkipVisible { get => drm; set => this.RaiseAndSetIfChanged(ref drm, value); }

    [Reactive]
    public string GuideButtonText { get => drn; set => this.RaiseAndSetIfChanged(ref drn, value); }

    /// <summary>
    /// The four highlight values describe one rectangle but notify one at a time. Bindings may
    /// briefly see a mix of old and new values while a guide step moves the highlight.
    /// </summary>
    [Reactive]
    public double GuideHighlightLeft { get => dro; set => this.RaiseAndSetIfChanged(ref dro, value); }

    [Reactive]
    public double GuideHighlightTop { get => drp; set => this.RaiseAndSetIfChanged(ref drp, value); }

    [Reactive]
    public double GuideHighlightWidth { get => drq; set => this.RaiseAndSetIfChanged(ref drq, value); }

    [Reactive]
    public double GuideHighlightHeight { get => drr; set => this.RaiseAndSetIfChanged(ref drr, value); }

    /// <summary>
    /// This height is stored on its own and is not derived from GuideHighlightTop. Keep the two in
    /// step when the highlight moves.
    /// </summary>
    [Reactive]
    public double GuideDimTopHeight { get => drs; set => this.RaiseAndSetIfChanged(ref drs, value); }
}
