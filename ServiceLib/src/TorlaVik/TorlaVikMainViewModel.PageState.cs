/*
 * Declares the bindable page state of the main view model: a guided-tour overlay, a loading
 * indicator, a sub-page host, order tabs, sign-in and registration forms, password changes, device
 * and coupon flags, and a balance form. Every member is a partial property marked [Reactive], so
 * generated code supplies the bodies and raises change notifications that bound views react to. No
 * logic lives here, so other parts of the class must set these values in the order the view
 * expects. String properties start as empty strings rather than null, so bindings have a value
 * before any code runs.
 */
using ServiceLib.Base;
using ServiceLib.TorlaVik;
using System.Net.Http;
using System.Security.Cryptography;

namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
    {
        /// <summary>
        /// The guide overlay is described entirely by numbers and text set from outside, with
        /// nothing computed here.
        /// </summary>
        [Reactive] public partial bool GuideOverlayVisible { get; set; }
        [Reactive] public partial string GuideMessage { get; set; } = "";
        [Reactive] public partial bool GuideSkipVisible { get; set; }
        [Reactive] public partial string GuideButtonText { get; set; } = "";
        [Reactive] public partial double GuideHighlightLeft { get; set; }
        [Reactive] public partial double GuideHighlightTop { get; set; }
        [Reactive] public partial double GuideHighlightWidth { get; set; }
        [Reactive] public partial double GuideHighlightHeight { get; set; }
        /// <summary>
        /// These dim sizes and offsets are separate from the highlight rectangle, so callers must
        /// keep the two consistent when the highlight moves.
        /// </summary>
        [Reactive] public partial double GuideDimTopHeight { get; set; }
        [Reactive] public partial double GuideDimBottomTop { get; set; }
        [Reactive] public partial double GuideDimBottomHeight { get; set; }
        [Reactive] public partial double GuideDimRightLeft { get; set; }
        [Reactive] public partial double GuideDimRightWidth { get; set; }
        [Reactive] public partial double GuideTipLeft { get; set; }
        [Reactive] public partial double GuideTipTop { get; set; }
        [Reactive] public partial double GuideTipWidth { get; set; }
        /// <summary>
        /// The arrow uses one X with two Y values, so its shaft is vertical; the head is held as
        /// string data rather than as coordinates.
        /// </summary>
        [Reactive] public partial bool GuideArrowVisible { get; set; }
        [Reactive] public partial double GuideArrowX { get; set; }
        [Reactive] public partial double GuideArrowY1 { get; set; }
        [Reactive] public partial double GuideArrowY2 { get; set; }
        [Reactive] public partial string GuideArrowHeadData { get; set; } = "";
        /// <summary>
        /// This item starts with Day set to 7 and is exposed as its own property rather than as a
        /// list entry.
        /// </summary>
        [Reactive] public partial TorlaVikSignItem SignDay7 { get; set; } = new() { Day = 7 };

        /// <summary>
        /// Holds the loading flag together with its own text, so a caller can show progress without
        /// touching other state.
        /// </summary>
        [Reactive] public partial bool MeLoadingVisible { get; set; }

        [Reactive] public partial string MeLoadingText { get; set; } = "";

        /// <summary>
        /// The key and the title are stored separately from the visibility flag, so the host can
        /// change content while it stays open.
        /// </summary>
        [Reactive] public partial bool SubPageVisible { get; set; }

        [Reactive] public partial string SubPageKey { get; set; } = "";

        [Reactive] public partial string SubPageTitle { get; set; } = "";

        /// <summary>
        /// OrderType is a plain int, and each tab keeps its own background and colour strings,
        /// which must be updated together when the type changes.
        /// </summary>
        [Reactive] public partial int OrderType { get; set; }

        [Reactive] public partial string OrderMemberTabBg { get; set; } = "";

        [Reactive] public partial string OrderBalanceTabBg { get; set; } = "";

        [Reactive] public partial string OrderMemberTabColor { get; set; } = "";

        [Reactive] public partial string OrderBalanceTabColor { get; set; } = "";

        [Reactive] public partial bool OrderEmpty { get; set; }

        /// <summary>
        /// The sign-in and registration forms share these fields, including the agreement flag and
        /// the message and loading text.
        /// </summary>
        [Reactive] public partial string AuthEmail { get; set; } = "";

        [Reactive] public partial string AuthPassword { get; set; } = "";

        [Reactive] public partial string RegisterConfirmPassword { get; set; } = "";

        [Reactive] public partial string InviteCode { get; set; } = "";

        [Reactive] public partial string ActivationCode { get; set; } = "";

        [Reactive] public partial bool AuthAgree { get; set; }

        [Reactive] public partial string AuthMessage { get; set; } = "";

        [Reactive] public partial bool AuthLoading { get; set; }

        [Reactive] public partial string AuthLoadingText { get; set; } = "";

        [Reactive] public partial string RichTextContent { get; set; } = "";

        [Reactive] public partial string AgreeIcon { get; set; } = "";

        [Reactive] public partial string OldPassword { get; set; } = "";
        [Reactive] public partial string NewPassword { get; set; } = "";
        [Reactive] public partial string ConfirmPassword { get; set; } = "";
        /// <summary>
        /// Each flag stands alone and pairs with one password field by name.
        /// </summary>
        [Reactive] public partial bool ShowRegisterPassword { get; set; }
        [Reactive] public partial bool ShowRegisterConfirmPassword { get; set; }
        [Reactive] public partial bool ShowOldPassword { get; set; }
        [Reactive] public partial bool ShowNewPassword { get; set; }
        [Reactive] public partial bool ShowConfirmPassword { get; set; }

        [Reactive] public partial string DeviceSummaryText { get; set; } = "";
        [Reactive] public partial string DeviceRuleText { get; set; } = "";

        /// <summary>
        /// These are precomputed flags, so views bind to them instead of inspecting the collections
        /// directly.
        /// </summary>
        [Reactive] public partial bool HasActivationItems { get; set; }
        [Reactive] public partial bool HasSelectableCoupons { get; set; }
        [Reactive] public partial bool HasUnavailableCoupons { get; set; }
        [Reactive] public partial bool HasCouponRows { get; set; }
        [Reactive] public partial bool CouponSelectEmpty { get; set; }
        [Reactive] public partial bool BalanceEmpty { get; set; }
        [Reactive] public partial bool TeamEmpty { get; set; }

        /// <summary>
        /// The form inputs are strings, so any parsing of the amount happens elsewhere.
        /// </summary>
        [Reactive] public partial string FormAmount { get; set; } = "";
        [Reactive] public partial string FormAccount { get; set; } = "";
        [Reactive] public partial string FormAlipayName { get; set; } = "";
        [Reactive] public partial string BalanceActionTip { get; set; } = "";
        [Reactive] public partial string BalanceAddressTip { get; set; } = "";
        [Reactive] public partial string BalanceMinHint { get; set; } = "";
        [Reactive] public partial string BalanceAmountPlaceholder { get; set; } = "";
        }
