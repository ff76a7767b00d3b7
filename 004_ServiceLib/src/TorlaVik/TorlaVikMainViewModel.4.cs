namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Each [Reactive] property raises change notifications through ReactiveUI.Fody weaving, so
    /// bound views update without hand-written setters.
    /// </summary>
    [Reactive] public string BalanceAmountSuffix { get; set; } = "";
    [Reactive] public string BalanceAccountPlaceholder { get; set; } = "";
    [Reactive] public string BalanceNamePlaceholder { get; set; } = "";
    [Reactive] public bool HasMultipleWithdrawRules { get; set; }
    [Reactive] public bool ShowAlipayNameInput { get; set; }
    [Reactive] public int BalanceRechargeMin { get; set; } = 10;
    [Reactive] public TorlaVikWithdrawRule? SelectedWithdrawRule { get; set; }
    [Reactive] public TorlaVikPaymentItem? SelectedPayment { get; set; }
    [Reactive] public bool IsBalancePaymentSelected { get; set; }
    [Reactive] public string PayBalanceText { get; set; } = "";
    [Reactive] public string PayConfirmAmount { get; set; } = "";
    [Reactive] public string PayConfirmSummary { get; set; } = "";
    [Reactive] public bool PayConfirmIsBalanceRecharge { get; set; }
    [Reactive] public bool PayLoading { get; set; }
    [Reactive] public string? CurrentOrderId { get; set; }
    [Reactive] public TorlaVikOrderDetail? CurrentOrderDetail { get; set; }
    [Reactive] public string InviteLinkText { get; set; } = "";
    [Reactive] public string InviteCodeText { get; set; } = "";
    [Reactive] public int NodeLevel { get; set; }
    /// <summary>
    /// The Svip tab starts selected: its indicator is fully opaque while the Vip indicator starts
    /// hidden, and the two opacities are expected to be swapped together.
    /// </summary>
    [Reactive] public string NodeSvipTabImage { get; set; } = AssetImageManager.TorlaVikMineImageNodeSvipTab;
    [Reactive] public string NodeVipTabImage { get; set; } = AssetImageManager.TorlaVikMineImageNodeVipTab;
    [Reactive] public double NodeSvipIndicatorOpacity { get; set; } = 1.0;
    [Reactive] public double NodeVipIndicatorOpacity { get; set; } = 0.0;
    /// <summary>
    /// WeChat is the default payment group, so its Has and Show flags start true to match
    /// SelectedPaymentGroup being "weixin".
    /// </summary>
    [Reactive] public bool HasWechatPayments { get; set; } = true;
    [Reactive] public bool HasAlipayPayments { get; set; }
    [Reactive] public bool HasCryptoPayments { get; set; }
    [Reactive] public bool ShowWechatPayments { get; set; } = true;
    [Reactive] public bool ShowAlipayPayments { get; set; }
    [Reactive] public bool ShowCryptoPayments { get; set; }
    [Reactive] public string SelectedPaymentGroup { get; set; } = "weixin";
    /// <summary>
    /// Starts true so the splash screen shows before any other state is loaded.
    /// </summary>
    [Reactive] public bool SplashVisible { get; set; } = true;
}
