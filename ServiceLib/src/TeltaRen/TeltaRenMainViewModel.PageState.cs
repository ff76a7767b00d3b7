/*
 * Holds the page state of the main view model as auto-properties marked [Reactive], which
 * ReactiveUI.Fody weaves at build time into setters that raise property-change notifications, so
 * bindings and subscribers see each new value. The class is partial and derives from
 * MyReactiveObject. This part declares state only and has no methods, so every value here is set
 * by code elsewhere in the class. Properties that are never assigned keep their defaults: null for
 * strings and objects, zero for numbers and false for flags.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Models;

namespace ServiceLib.TeltaRen
{
    public sealed partial class TeltaRenMainViewModel : MyReactiveObject
    {
        /// <summary>
        /// The woven setter raises a notification only when the new value differs from the old one,
        /// so assigning the same double twice raises no second change event.
        /// </summary>
        [Reactive]
        public double GuideDimBottomTop { get; set; }
        [Reactive]
        public double GuideDimBottomHeight { get; set; }
        [Reactive]
        public double GuideDimRightLeft { get; set; }
        [Reactive]
        public double GuideDimRightWidth { get; set; }
        [Reactive]
        public double GuideTipLeft { get; set; }
        [Reactive]
        public double GuideTipTop { get; set; }
        [Reactive]
        public double GuideTipWidth { get; set; }
        [Reactive]
        public bool GuideArrowVisible { get; set; }
        [Reactive]
        public double GuideArrowX { get; set; }
        [Reactive]
        public double GuideArrowY1 { get; set; }
        [Reactive]
        public double GuideArrowY2 { get; set; }
        [Reactive]
        public string GuideArrowHeadData { get; set; }
        /// <summary>
        /// A notification fires only when the whole object is replaced; changing members inside the
        /// same TeltaRenSignItem instance raises no change for SignDay7.
        /// </summary>
        [Reactive]
        public TeltaRenSignItem SignDay7 { get; set; }
        [Reactive]
        public bool MeLoadingVisible { get; set; }
        [Reactive]
        public string MeLoadingText { get; set; }
        [Reactive]
        public bool SubPageVisible { get; set; }
        [Reactive]
        public string SubPageKey { get; set; }
        [Reactive]
        public string SubPageTitle { get; set; }
        /// <summary>
        /// An int with no initializer, so it reads 0 until something assigns it.
        /// </summary>
        [Reactive]
        public int OrderType { get; set; }
        [Reactive]
        public string OrderMemberTabBg { get; set; }
        [Reactive]
        public string OrderBalanceTabBg { get; set; }
        [Reactive]
        public string OrderMemberTabColor { get; set; }
        [Reactive]
        public string OrderBalanceTabColor { get; set; }
        [Reactive]
        public bool OrderEmpty { get; set; }
        /// <summary>
        /// These text fields start null rather than holding text, so code that reads them before
        /// they are assigned must allow for null.
        /// </summary>
        [Reactive]
        public string AuthEmail { get; set; }
        [Reactive]
        public string AuthPassword { get; set; }
        [Reactive]
        public string RegisterConfirmPassword { get; set; }
        [Reactive]
        public string InviteCode { get; set; }
        [Reactive]
        public string ActivationCode { get; set; }
        [Reactive]
        public bool AuthAgree { get; set; }
        [Reactive]
        public string AuthMessage { get; set; }
        [Reactive]
        public bool AuthLoading { get; set; }
        [Reactive]
        public string AuthLoadingText { get; set; }
        [Reactive]
        public string RichTextContent { get; set; }
        [Reactive]
        public string AgreeIcon { get; set; }
        [Reactive]
        public string OldPassword { get; set; }
        [Reactive]
        public string NewPassword { get; set; }
        [Reactive]
        public string ConfirmPassword { get; set; }
        /// <summary>
        /// Each visibility flag stands alone, and setting one leaves the others unchanged. Any rule
        /// linking them must be kept by the code that sets them.
        /// </summary>
        [Reactive]
        public bool ShowRegisterPassword { get; set; }
        [Reactive]
        public bool ShowRegisterConfirmPassword { get; set; }
        [Reactive]
        public bool ShowOldPassword { get; set; }
        [Reactive]
        public bool ShowNewPassword { get; set; }
        [Reactive]
        public bool ShowConfirmPassword { get; set; }
        [Reactive]
        public string DeviceSummaryText { get; set; }
        [Reactive]
        public string DeviceRuleText { get; set; }
        [Reactive]
        public bool HasActivationItems { get; set; }
        [Reactive]
        public bool HasSelectableCoupons { get; set; }
        [Reactive]
        public bool HasUnavailableCoupons { get; set; }
        [Reactive]
        public bool HasCouponRows { get; set; }
        [Reactive]
        public bool CouponSelectEmpty { get; set; }
        [Reactive]
        public bool BalanceEmpty { get; set; }
        [Reactive]
        public bool TeamEmpty { get; set; }
        [Reactive]
        public string FormAmount { get; set; }
        [Reactive]
        public string FormAccount { get; set; }
        [Reactive]
        public string FormAlipayName { get; set; }
        [Reactive]
        public string BalanceActionTip { get; set; }
        [Reactive]
        public string BalanceAddressTip { get; set; }
        [Reactive]
        public string BalanceMinHint { get; set; }
        [Reactive]
        public string BalanceAmountPlaceholder { get; set; }
        [Reactive]
        public string BalanceAmountSuffix { get; set; }
        [Reactive]
        public string BalanceAccountPlaceholder { get; set; }
        [Reactive]
        public string BalanceNamePlaceholder { get; set; }
        [Reactive]
        public bool HasMultipleWithdrawRules { get; set; }
        [Reactive]
        public bool ShowAlipayNameInput { get; set; }
        /// <summary>
        /// This is an int stored apart from the hint and placeholder strings above, so changing it
        /// does not update their text.
        /// </summary>
        [Reactive]
        public int BalanceRechargeMin { get; set; }
        [Reactive]
        public TeltaRenWithdrawRule SelectedWithdrawRule { get; set; }
        /// <summary>
        /// SelectedPayment and IsBalancePaymentSelected are stored separately, and neither is
        /// computed from the other. They agree only when the code that sets one also sets the
        /// other, and SelectedPayment stays null until it is assigned.
        /// </summary>
        [Reactive]
        public TeltaRenPaymentItem SelectedPayment { get; set; }
        [Reactive]
        public bool IsBalancePaymentSelected { get; set; }
    }
}
