using DynamicData;
using DynamicData.Aggregation;
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;
using ServiceLib.TorlaVik;
using System.Net.Http;
using System.Security.Cryptography;

namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
    {
        /// <summary>
        /// Fody weaves change notification into each [Reactive] auto-property, so a plain
        /// assignment is enough to update the bound view.
        /// </summary>
        [Reactive] public bool GuideOverlayVisible { get; set; }
        /// <summary>
        /// Text properties start as "" rather than null, so bindings and string checks see an empty
        /// value before the first load.
        /// </summary>
        [Reactive] public string GuideMessage { get; set; } = "";
        [Reactive] public bool GuideSkipVisible { get; set; }
        [Reactive] public string GuideButtonText { get; set; } = "";
        /// <summary>
        /// The highlight rectangle and the dim and tip values below are separate bindable numbers,
        /// so each must be set on its own whenever the guide moves.
        /// </summary>
        [Reactive] public double GuideHighlightLeft { get; set; }
        [Reactive] public double GuideHighlightTop { get; set; }
        [Reactive] public double GuideHighlightWidth { get; set; }
        [Reactive] public double GuideHighlightHeight { get; set; }
        /// <summary>
        /// The dim values frame the highlight rectangle and should be recomputed together with the
        /// highlight, or the overlay shows gaps or overlaps.
        /// </summary>
        [Reactive] public double GuideDimTopHeight { get; set; }
        [Reactive] public double GuideDimBottomTop { get; set; }
        [Reactive] public double GuideDimBottomHeight { get; set; }
        [Reactive] public double GuideDimRightLeft { get; set; }
        [Reactive] public double GuideDimRightWidth { get; set; }
        [Reactive] public double GuideTipLeft { get; set; }
        [Reactive] public double GuideTipTop { get; set; }
        [Reactive] public double GuideTipWidth { get; set; }
        [Reactive] public bool GuideArrowVisible { get; set; }
        [Reactive] public double GuideArrowX { get; set; }
        /// <summary>
        /// The arrow is a vertical line from Y1 to Y2 at ArrowX.
        /// </summary>
        [Reactive] public double GuideArrowY1 { get; set; }
        [Reactive] public double GuideArrowY2 { get; set; }
        /// <summary>
        /// Path geometry data for the arrow head, kept as a string so the view can bind it
        /// directly.
        /// </summary>
        [Reactive] public string GuideArrowHeadData { get; set; } = "";
        /// <summary>
        /// Created up front with Day "7" so the seventh sign-in slot has a non-null item to bind
        /// before any reward data arrives.
        /// </summary>
        [Reactive] public TorlaVikSignItem SignDay7 { get; set; } = new() { Day = "7" };

        [Reactive] public bool MeLoadingVisible { get; set; }

        [Reactive] public string MeLoadingText { get; set; } = "";

        [Reactive] public bool SubPageVisible { get; set; }

        [Reactive] public string SubPageKey { get; set; } = "";

        [Reactive] public string SubPageTitle { get; set; } = "";

        /// <summary>
        /// The tab background and colour strings below are set alongside this value, so changing
        /// OrderType alone does not restyle the tabs.
        /// </summary>
        [Reactive] public int OrderType { get; set; }

        [Reactive] public string OrderMemberTabBg { get; set; } = "";

        [Reactive] public string OrderBalanceTabBg { get; set; } = "";

        [Reactive] public string OrderMemberTabColor { get; set; } = "";

        [Reactive] public string OrderBalanceTabColor { get; set; } = "";

        [Reactive] public bool OrderEmpty { get; set; }

        [Reactive] public string AuthEmail { get; set; } = "";

        [Reactive] public string AuthPassword { get; set; } = "";

        [Reactive] public string RegisterConfirmPassword { get; set; } = "";

        [Reactive] public string InviteCode { get; set; } = "";

        [Reactive] public string ActivationCode { get; set; } = "";

        [Reactive] public bool AuthAgree { get; set; }

        [Reactive] public string AuthMessage { get; set; } = "";

        [Reactive] public bool AuthLoading { get; set; }

        [Reactive] public string AuthLoadingText { get; set; } = "";

        [Reactive] public string RichTextContent { get; set; } = "";

        [Reactive] public string AgreeIcon { get; set; } = "";

        [Reactive] public string OldPassword { get; set; } = "";
        [Reactive] public string NewPassword { get; set; } = "";
        [Reactive] public string ConfirmPassword { get; set; } = "";
        /// <summary>
        /// Each Show flag belongs to one password field only and does not affect the others.
        /// </summary>
        [Reactive] public bool ShowRegisterPassword { get; set; }
        [Reactive] public bool ShowRegisterConfirmPassword { get; set; }
        [Reactive] public bool ShowOldPassword { get; set; }
        [Reactive] public bool ShowNewPassword { get; set; }
        [Reactive] public bool ShowConfirmPassword { get; set; }

        [Reactive] public string DeviceSummaryText { get; set; } = "";
        [Reactive] public string DeviceRuleText { get; set; } = "";

        [Reactive] public bool HasActivationItems { get; set; }
        [Reactive] public bool HasSelectableCoupons { get; set; }
        [Reactive] public bool HasUnavailableCoupons { get; set; }
        [Reactive] public bool HasCouponRows { get; set; }
        [Reactive] public bool CouponSelectEmpty { get; set; }
        [Reactive] public bool BalanceEmpty { get; set; }
        [Reactive] public bool TeamEmpty { get; set; }

        [Reactive] public string FormAmount { get; set; } = "";
        [Reactive] public string FormAccount { get; set; } = "";
        [Reactive] public string FormAlipayName { get; set; } = "";
        [Reactive] public string BalanceActionTip { get; set; } = "";
        [Reactive] public string BalanceAddressTip { get; set; } = "";
        [Reactive] public string BalanceMinHint { get; set; } = "";
        [Reactive] public string BalanceAmountPlaceholder { get; set; } = "";
        }
