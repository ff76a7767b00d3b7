/*
 * Holds the payment, order, invite, node tier, payment method and splash state of the main view
 * model as bindable properties; the Fody weaver turns each [Reactive] auto-property into one that
 * raises change notification, so bound views refresh when a value is assigned.
 */
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;

namespace ServiceLib.TeltaRen;

public sealed partial class TeltaRenMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Amounts are kept as preformatted strings with two decimals, starting at "0.00" rather than
    /// as numbers.
    /// </summary>
    [Reactive] public string PayBalanceText { get; set; } = "0.00";
    [Reactive] public string PayConfirmAmount { get; set; } = "0.00";
    [Reactive] public string PayConfirmSummary { get; set; } = string.Empty;
    [Reactive] public bool PayConfirmIsBalanceRecharge { get; set; }
    [Reactive] public bool PayLoading { get; set; }

    [Reactive] public string CurrentOrderId { get; set; } = string.Empty;
    /// <summary>
    /// Has no initializer, so it is null until an order detail is assigned.
    /// </summary>
    [Reactive] public TeltaRenOrderDetail CurrentOrderDetail { get; set; }

    [Reactive] public string InviteLinkText { get; set; } = string.Empty;
    [Reactive] public string InviteCodeText { get; set; } = string.Empty;

    [Reactive] public int NodeLevel { get; set; }
    [Reactive] public string NodeSvipTabImage { get; set; } = string.Empty;
    [Reactive] public string NodeVipTabImage { get; set; } = string.Empty;
    [Reactive] public double NodeSvipIndicatorOpacity { get; set; }
    [Reactive] public double NodeVipIndicatorOpacity { get; set; }

    /// <summary>
    /// The Has and Show flags are separate properties that are set independently.
    /// </summary>
    [Reactive] public bool HasWechatPayments { get; set; }
    [Reactive] public bool HasAlipayPayments { get; set; }
    [Reactive] public bool HasCryptoPayments { get; set; }

    [Reactive] public bool ShowWechatPayments { get; set; }
    [Reactive] public bool ShowAlipayPayments { get; set; }
    [Reactive] public bool ShowCryptoPayments { get; set; }

    [Reactive] public string SelectedPaymentGroup { get; set; } = string.Empty;

    [Reactive] public bool SplashVisible { get; set; }
}
