/*
 * Holds the bindable state for payment, balance recharge and withdrawal, order tracking, invites,
 * node-tier tabs and the splash screen; each [Reactive] partial property raises change
 * notifications so bound views update, and this part holds no logic.
 */
namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    [Reactive] public partial string BalanceAmountSuffix { get; set; } = "";
    [Reactive] public partial string BalanceAccountPlaceholder { get; set; } = "";
    [Reactive] public partial string BalanceNamePlaceholder { get; set; } = "";
    [Reactive] public partial bool HasMultipleWithdrawRules { get; set; }
    [Reactive] public partial bool ShowAlipayNameInput { get; set; }
    /// <summary>
    /// The recharge minimum starts at 10 until other code assigns a value.
    /// </summary>
    [Reactive] public partial int BalanceRechargeMin { get; set; } = 10;
    /// <summary>
    /// Null means no withdraw rule or payment item is chosen.
    /// </summary>
    [Reactive] public partial TorlaVikWithdrawRule? SelectedWithdrawRule { get; set; }
    [Reactive] public partial TorlaVikPaymentItem? SelectedPayment { get; set; }
    [Reactive] public partial bool IsBalancePaymentSelected { get; set; }
    [Reactive] public partial string PayBalanceText { get; set; } = "";
    [Reactive] public partial string PayConfirmAmount { get; set; } = "";
    [Reactive] public partial string PayConfirmSummary { get; set; } = "";
    [Reactive] public partial bool PayConfirmIsBalanceRecharge { get; set; }
    [Reactive] public partial bool PayLoading { get; set; }
    /// <summary>
    /// Null means no order is in progress.
    /// </summary>
    [Reactive] public partial string? CurrentOrderId { get; set; }
    [Reactive] public partial TorlaVikOrderDetail? CurrentOrderDetail { get; set; }
    [Reactive] public partial string InviteLinkText { get; set; } = "";
    [Reactive] public partial string InviteCodeText { get; set; } = "";
    [Reactive] public partial int NodeLevel { get; set; }
    /// <summary>
    /// These tab images have no initializer, so they stay null until assigned.
    /// </summary>
    [Reactive] public partial string NodeSvipTabImage { get; set; }
    [Reactive] public partial string NodeVipTabImage { get; set; }
    /// <summary>
    /// The SVIP indicator starts fully visible and the VIP one hidden.
    /// </summary>
    [Reactive] public partial double NodeSvipIndicatorOpacity { get; set; } = 1.0;
    [Reactive] public partial double NodeVipIndicatorOpacity { get; set; } = 0.0;
    /// <summary>
    /// WeChat starts as the present and shown group, which matches the "weixin" default of
    /// SelectedPaymentGroup below.
    /// </summary>
    [Reactive] public partial bool HasWechatPayments { get; set; } = true;
    [Reactive] public partial bool HasAlipayPayments { get; set; }
    [Reactive] public partial bool HasCryptoPayments { get; set; }
    [Reactive] public partial bool ShowWechatPayments { get; set; } = true;
    [Reactive] public partial bool ShowAlipayPayments { get; set; }
    [Reactive] public partial bool ShowCryptoPayments { get; set; }
    [Reactive] public partial string SelectedPaymentGroup { get; set; } = "weixin";
    /// <summary>
    /// The splash screen starts visible.
    /// </summary>
    [Reactive] public partial bool SplashVisible { get; set; } = true;
}
