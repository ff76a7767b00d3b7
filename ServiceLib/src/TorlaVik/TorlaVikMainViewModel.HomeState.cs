/*
 * Holds the main view model's home, connection, routing, account, coupon, update, notice and
 * sign-in state as ReactiveUI observable properties, with no logic of its own. Each [Reactive]
 * partial property gets a generated body that raises a property-change notification on every
 * assignment, so bound views refresh whenever a value is set. Initializers decide what views show
 * before the first assignment. String properties without an initializer start as null, and bool,
 * int and double ones start at false, 0 and 0.0.
 */
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models;
using ProfileItem = ServiceLib.Models.Entities.ProfileItem;
using ProfileExItem = ServiceLib.Models.Entities.ProfileExItem;

namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    #region Observable

    [Reactive] public partial bool IsBusy { get; set; }

    [Reactive] public partial bool IsConnected { get; set; }

    [Reactive] public partial string StatusText { get; set; } = string.Empty;

    [Reactive] public partial string ConnectButtonText { get; set; } = string.Empty;

    /// <summary>
    /// Like the other route and colour strings below that have no initializer, this starts as null,
    /// so a binding sees no image path until one is assigned.
    /// </summary>
    [Reactive] public partial string ConnectButtonImage { get; set; }

    [Reactive] public partial bool ConnectionStartingVisible { get; set; }

    [Reactive] public partial string RouteMode { get; set; }

    [Reactive] public partial bool RoutingModeDialogVisible { get; set; }

    [Reactive] public partial string SmartRouteIcon { get; set; }

    [Reactive] public partial string GlobalRouteIcon { get; set; }

    [Reactive] public partial string SmartRouteIconColor { get; set; }

    [Reactive] public partial string GlobalRouteIconColor { get; set; }

    [Reactive] public partial string SmartRouteColor { get; set; }

    [Reactive] public partial string GlobalRouteColor { get; set; }

    /// <summary>
    /// This is the only bool here that starts true, so the connection test area is visible from
    /// construction, while every other visibility and loading flag starts false.
    /// </summary>
    [Reactive] public partial bool ConnectionTestVisible { get; set; } = true;

    [Reactive] public partial bool ConnectionTcpLoading { get; set; }

    [Reactive] public partial bool ConnectionRealLoading { get; set; }

    /// <summary>
    /// Both test result texts start as "--", which stays on screen until a result string is
    /// written; the matching loading flags start false, so no spinner shows at first.
    /// </summary>
    [Reactive] public partial string ConnectionTcpText { get; set; } = "--";

    [Reactive] public partial string ConnectionRealText { get; set; } = "--";

    [Reactive] public partial bool ConnectionDiagnosticLoading { get; set; }

    [Reactive] public partial string ConnectionDiagnosticText { get; set; } = string.Empty;

    [Reactive] public partial bool PreConnectionDiagnosticVisible { get; set; }

    [Reactive] public partial bool PreConnectionDiagnosticLoading { get; set; }

    /// <summary>
    /// This starts with a fixed stage label, so the pre-connection panel already has stage text
    /// when it is first made visible, before any stage is reported.
    /// </summary>
    [Reactive] public partial string PreConnectionDiagnosticStageText { get; set; } = "检测账号状态";

    [Reactive] public partial string PreConnectionDiagnosticResultText { get; set; } = string.Empty;

    [Reactive] public partial string UserEmail { get; set; } = string.Empty;

    [Reactive] public partial string VipText { get; set; } = string.Empty;

    /// <summary>
    /// The home VIP title and remain label both start with the same label, as does the Me page VIP
    /// title, so all three match until updated.
    /// </summary>
    [Reactive] public partial string HomeVipTitle { get; set; } = "永久VIP";

    [Reactive] public partial string HomeVipRemainLabel { get; set; } = "永久VIP";

    [Reactive] public partial string HomeVipRemainText { get; set; } = "剩余 --";

    [Reactive] public partial string HomeVipExpireDateText { get; set; } = "有效期至 --";

    [Reactive] public partial string BalanceText { get; set; } = string.Empty;

    [Reactive] public partial string CouponText { get; set; } = string.Empty;

    [Reactive] public partial string CouponActivationCode { get; set; } = string.Empty;

    /// <summary>
    /// Without an initializer this starts at 0. The three tab background and colour pairs that
    /// follow are independent properties that start as null.
    /// </summary>
    [Reactive] public partial int CouponStatus { get; set; }

    [Reactive] public partial string CouponUnusedTabBg { get; set; }

    [Reactive] public partial string CouponUsedTabBg { get; set; }

    [Reactive] public partial string CouponExpiredTabBg { get; set; }

    [Reactive] public partial string CouponUnusedTabColor { get; set; }

    [Reactive] public partial string CouponUsedTabColor { get; set; }

    [Reactive] public partial string CouponExpiredTabColor { get; set; }

    [Reactive] public partial bool CouponPageEmpty { get; set; }

    [Reactive] public partial bool CouponRewardVisible { get; set; }

    /// <summary>
    /// This is created with new() at construction, so bindings to the reward's members reach a real
    /// object rather than null before any reward is assigned.
    /// </summary>
    [Reactive] public partial TorlaVikCouponReward CouponReward { get; set; } = new();

    [Reactive] public partial string WebsiteText { get; set; }

    [Reactive] public partial string CustomerUrl { get; set; } = string.Empty;

    [Reactive] public partial string AppVersionText { get; set; } = string.Empty;

    /// <summary>
    /// This starts with a fixed status text, while its colour has no initializer and starts as
    /// null.
    /// </summary>
    [Reactive] public partial string UpdateStatusText { get; set; } = "暂不支持升级";

    [Reactive] public partial string UpdateStatusColor { get; set; }

    [Reactive] public partial bool UpdateNoticeVisible { get; set; }

    [Reactive] public partial string UpdateNoticeText { get; set; }

    /// <summary>
    /// This starts with a loading message, but SystemNoticeVisible starts false, so the notice area
    /// is hidden until that flag is set.
    /// </summary>
    [Reactive] public partial string NoticeText { get; set; } = "正在获取公告...";

    [Reactive] public partial bool SystemNoticeVisible { get; set; }

    [Reactive] public partial string SvipTabImage { get; set; }

    [Reactive] public partial string VipTabImage { get; set; }

    /// <summary>
    /// This starts at 0 and VipIndicatorOpacity starts at 1, so at first only the VIP indicator is
    /// drawn; switching tabs means setting both values.
    /// </summary>
    [Reactive] public partial double SvipIndicatorOpacity { get; set; }

    [Reactive] public partial double VipIndicatorOpacity { get; set; } = 1;

    [Reactive] public partial string SignTipText { get; set; } = string.Empty;

    [Reactive] public partial string ShareTipText { get; set; } = string.Empty;

    [Reactive] public partial string MeLoginTitle { get; set; } = string.Empty;

    [Reactive] public partial string MeLoginSubtitle { get; set; } = string.Empty;

    [Reactive] public partial string MeVipTitle { get; set; } = "永久VIP";

    [Reactive] public partial string MeVipRemainText { get; set; } = "剩余 --";

    [Reactive] public partial string MeBalanceText { get; set; } = string.Empty;

    [Reactive] public partial bool IsRegistered { get; set; }

    [Reactive] public partial string SignButtonText { get; set; } = string.Empty;

    [Reactive] public partial string SignDialogDesc { get; set; } = string.Empty;

    [Reactive] public partial bool SignDialogVisible { get; set; }

    #endregion Observable
}
