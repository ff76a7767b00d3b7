using System.Reactive;
using System.Reactive.Concurrency;
using System.Net.NetworkInformation;
using System.Net.Http;
using DynamicData;
using DynamicData.Binding;
using System.Text.Json;
using System.Text.Json.Serialization;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.ViewModels.TorlaVik;
using ProfileItem = ServiceLib.Models.ProfileItem;
using ProfileExItem = ServiceLib.Models.ProfileExItem;

namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    #region Observable

    /// <summary>
    /// Each [Reactive] auto-property has its setter woven by ReactiveUI.Fody to raise change
    /// notification, so bound views only update when the value is assigned through the property.
    /// </summary>
    [Reactive] public bool IsBusy { get; set; }

    [Reactive] public bool IsConnected { get; set; }

    [Reactive] public string StatusText { get; set; } = string.Empty;

    [Reactive] public string ConnectButtonText { get; set; } = string.Empty;

    [Reactive] public string ConnectButtonImage { get; set; } = AssetConst.ContectOff;

    [Reactive] public bool ConnectionStartingVisible { get; set; }

    /// <summary>
    /// Starts in smart routing; the route icon and color properties below are the visual state for
    /// this mode and need to be reassigned whenever it changes.
    /// </summary>
    [Reactive] public string RouteMode { get; set; } = ETorlaVikRouteMode.Smart;

    [Reactive] public bool RoutingModeDialogVisible { get; set; }

    [Reactive] public string SmartRouteIcon { get; set; } = AssetConst.Check;

    [Reactive] public string GlobalRouteIcon { get; set; } = AssetConst.RadioSelected;

    [Reactive] public string SmartRouteIconColor { get; set; } = TorlaVikConsts.RadioSelectedColor;

    [Reactive] public string GlobalRouteIconColor { get; set; } = TorlaVikConsts.RadioSelectedColor;

    [Reactive] public string SmartRouteColor { get; set; } = TorlaVikConsts.RouteModeTextColor;

    [Reactive] public string GlobalRouteColor { get; set; } = TorlaVikConsts.RouteModeTextColor;

    /// <summary>
    /// Visible from the start, with both result texts showing "--" until a test writes a value.
    /// </summary>
    [Reactive] public bool ConnectionTestVisible { get; set; } = true;

    [Reactive] public bool ConnectionTcpLoading { get; set; }

    [Reactive] public bool ConnectionRealLoading { get; set; }

    /// <summary>
    /// "--" is the placeholder shown before any TCP result exists.
    /// </summary>
    [Reactive] public string ConnectionTcpText { get; set; } = "--";

    [Reactive] public string ConnectionRealText { get; set; } = "--";

    [Reactive] public bool ConnectionDiagnosticLoading { get; set; }

    [Reactive] public string ConnectionDiagnosticText { get; set; } = string.Empty;

    [Reactive] public bool PreConnectionDiagnosticVisible { get; set; }

    [Reactive] public bool PreConnectionDiagnosticLoading { get; set; }

    [Reactive] public string PreConnectionDiagnosticStageText { get; set; } = "检测账号状态";

    [Reactive] public string PreConnectionDiagnosticResultText { get; set; } = string.Empty;

    [Reactive] public string UserEmail { get; set; } = string.Empty;

    [Reactive] public string VipText { get; set; } = string.Empty;

    [Reactive] public string HomeVipTitle { get; set; } = "永久VIP";

    [Reactive] public string HomeVipRemainLabel { get; set; } = "永久VIP";

    [Reactive] public string HomeVipRemainText { get; set; } = "剩余 --";

    [Reactive] public string HomeVipExpireDateText { get; set; } = "有效期至 --";

    [Reactive] public string BalanceText { get; set; } = string.Empty;

    [Reactive] public string CouponText { get; set; } = string.Empty;

    [Reactive] public string CouponActivationCode { get; set; } = string.Empty;

    /// <summary>
    /// The tab defaults below match this initial Unused status: the Unused tab gets the active
    /// background with white text, and the other two get the inactive look. Changing the status
    /// alone does not restyle the tabs.
    /// </summary>
    [Reactive] public int CouponStatus { get; set; } = ECouponPageStatus.Unused;

    [Reactive] public string CouponUnusedTabBg { get; set; } = TorlaVikConsts.CouponTabActiveBg;

    [Reactive] public string CouponUsedTabBg { get; set; } = TorlaVikConsts.CouponTabInactiveBg;

    [Reactive] public string CouponExpiredTabBg { get; set; } = TorlaVikConsts.CouponTabInactiveBg;

    [Reactive] public string CouponUnusedTabColor { get; set; } = TorlaVikConsts.White;

    [Reactive] public string CouponUsedTabColor { get; set; } = TorlaVikConsts.UserEmailColor;

    [Reactive] public string CouponExpiredTabColor { get; set; } = TorlaVikConsts.UserEmailColor;

    [Reactive] public bool CouponPageEmpty { get; set; }

    [Reactive] public bool CouponRewardVisible { get; set; }

    /// <summary>
    /// Starts as an empty instance rather than null, so reward bindings have an object to read
    /// before any reward is loaded.
    /// </summary>
    [Reactive] public TorlaVikCouponReward CouponReward { get; set; } = new();

    /// <summary>
    /// Defaults to the official site address until something else is assigned.
    /// </summary>
    [Reactive] public string WebsiteText { get; set; } = TorlaVikConsts.OfficialSiteUrl;

    [Reactive] public string CustomerUrl { get; set; } = string.Empty;

    [Reactive] public string AppVersionText { get; set; } = string.Empty;

    /// <summary>
    /// Together with the muted color below, this is the update line shown before any update check
    /// sets it.
    /// </summary>
    [Reactive] public string UpdateStatusText { get; set; } = "暂不支持升级";

    [Reactive] public string UpdateStatusColor { get; set; } = TorlaVikConsts.MutedColor;

    [Reactive] public bool UpdateNoticeVisible { get; set; }

    [Reactive] public string UpdateNoticeText { get; set; } = TorlaVikConsts.NoUpdateNotice;

    [Reactive] public string NoticeText { get; set; } = "正在获取公告...";

    [Reactive] public bool SystemNoticeVisible { get; set; }

    [Reactive] public string SvipTabImage { get; set; } = TorlaVikConsts.SvipIcon;

    [Reactive] public string VipTabImage { get; set; } = TorlaVikConsts.VipActiveIcon;

    /// <summary>
    /// Zero here and 1 on the VIP indicator mean the VIP tab is shown as selected at first, which
    /// matches the active VIP tab image. Keep the two opacities and the two tab images in step when
    /// switching tabs.
    /// </summary>
    [Reactive] public double SvipIndicatorOpacity { get; set; }

    [Reactive] public double VipIndicatorOpacity { get; set; } = 1;

    [Reactive] public string SignTipText { get; set; } = string.Empty;

    [Reactive] public string ShareTipText { get; set; } = string.Empty;

    [Reactive] public string MeLoginTitle { get; set; } = string.Empty;

    [Reactive] public string MeLoginSubtitle { get; set; } = string.Empty;

    [Reactive] public string MeVipTitle { get; set; } = "永久VIP";

    [Reactive] public string MeVipRemainText { get; set; } = "剩余 --";

    [Reactive] public string MeBalanceText { get; set; } = string.Empty;

    /// <summary>
    /// Starts false, so the screen is in the not-registered state until the account is loaded.
    /// </summary>
    [Reactive] public bool IsRegistered { get; set; }

    [Reactive] public string SignButtonText { get; set; } = string.Empty;

    [Reactive] public string SignDialogDesc { get; set; } = string.Empty;

    [Reactive] public bool SignDialogVisible { get; set; }

    #endregion Observable
}
