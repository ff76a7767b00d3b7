/*
 * Defines the data and view-model types behind the home screens: payment methods, daily sign-in
 * rewards, order lists and details, team members, balance history, devices and activation codes,
 * withdrawal rules and node connection fields. Types derived from MyReactiveObject keep their
 * mutable flags in backing fields and raise change notifications through RaiseAndSetIfChanged, so
 * bound views refresh when selection, expansion, divider or status changes. Most other values are
 * set once at creation, and computed properties turn raw codes and numbers into display text,
 * colors and resource paths on each read. Because those computed values have no change events of
 * their own, a stored field that affects them needs explicit notifications, as MarkCanceled does.
 * TeltaRenFormat.FormatTimestamp renders the epoch values of team and balance items.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;
using ServiceLib.Common;

namespace ServiceLib.TeltaRen;

/// <summary>
/// Id, Name and PayType are fixed at creation, while selection, divider visibility and the selected
/// icon can change later and notify bound views.
/// </summary>
public sealed class TeltaRenPaymentItem : MyReactiveObject
{
    private bool _isSelected;
    private bool _showDivider;
    private string _selectedIcon = string.Empty;

    public int Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string PayType { get; init; } = string.Empty;

    [Reactive]
    public bool IsSelected
    {
        get => _isSelected;
        // RaiseAndSetIfChanged stores the value and raises a notification only when it differs
        // from the current one, so setting the same value again causes no refresh.
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    [Reactive]
    public bool ShowDivider
    {
        get => _showDivider;
        set => this.RaiseAndSetIfChanged(ref _showDivider, value);
    }

    [Reactive]
    public string SelectedIcon
    {
        get => _selectedIcon;
        set => this.RaiseAndSetIfChanged(ref _selectedIcon, value);
    }
}

public sealed class TeltaRenPaymentConfig
{
    public List<TeltaRenPaymentItem> Items { get; init; } = [];
    public double Balance { get; init; }
    public string PayDomain { get; init; } = string.Empty;
}

public sealed class TeltaRenHotSiteItem
{
    public string Name { get; init; } = string.Empty;

    public string Icon { get; init; } = string.Empty;

    public string Content { get; init; } = string.Empty;

    public string Link { get; init; } = string.Empty;
}

public sealed class TeltaRenQuestionItem : MyReactiveObject
{
    private bool _isExpanded;

    public string Title { get; init; } = string.Empty;

    public string Content { get; init; } = string.Empty;

    [Reactive]
    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    /// <summary>
    /// The arrow path is constant and does not depend on IsExpanded.
    /// </summary>
    public string ArrowImage => "/Resources/TeltaRen/question_right.png";
}

public sealed class TeltaRenSignItem
{
    public int Id { get; init; }

    public int Day { get; init; }

    public int Type { get; init; }

    public int Value { get; init; }

    /// <summary>
    /// IsSigned has a plain setter with no change notification, so ValueText is re-read only when
    /// the view binds again.
    /// </summary>
    public bool IsSigned { get; set; }

    /// <summary>
    /// An unsigned item with Value 5 shows "+5", and a signed item shows the fixed signed label
    /// instead of its value.
    /// </summary>
    public string ValueText => IsSigned ? "已签" : $"+{Value}";

    /// <summary>
    /// Only Type 2 selects the gold icon, and every other type falls back to the speed icon.
    /// </summary>
    public string Icon => Type == 2 ? "/Resources/TeltaRen/sign_gold.png" : "/Resources/TeltaRen/sign_speed.png";
}

public sealed class TeltaRenSignState
{
    public bool TodaySign { get; init; }

    public int SignedDay { get; init; }

    public int RewardValue { get; init; }

    public List<TeltaRenSignItem> List { get; init; } = [];
}

public sealed class TeltaRenOrderItem : MyReactiveObject
{
    private int _status;

    public string OrderId { get; init; } = string.Empty;

    public string RechargeName { get; init; } = string.Empty;

    public string PayType { get; init; } = string.Empty;

    public int VipLevel { get; init; }

    public double UsedBalance { get; init; }

    public double ActualPayment { get; init; }

    public int OrderType { get; init; }

    public string CreatedAt { get; init; } = string.Empty;

    [Reactive]
    public int Status
    {
        get => _status;
        set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    /// <summary>
    /// Status 1 (pending) falls into the unknown label here, but ShowStatus hides the status for
    /// that case.
    /// </summary>
    public string StatusText => Status switch
    {
        2 => "支付成功",
        3 => "已退款",
        4 => "已取消",
        _ => "未知状态"
    };

    public string StatusColor => Status switch
    {
        2 => "#00A510",
        3 => "#C85B5D",
        _ => "#8B8B8B"
    };

    /// <summary>
    /// IsPending and ShowStatus are exact opposites, both keyed on Status 1.
    /// </summary>
    public bool IsPending => Status == 1;

    public bool ShowStatus => Status != 1;

    public string PriceText => "￥" + FormatOrderListPrice(ActualPayment);

    public string PlanText
    {
        get
        {
            // OrderType 2 is treated as a balance recharge, which uses the recharge name or a
            // fixed fallback label. Any other type builds a plan label, so VipLevel 2 with
            // RechargeName "X" gives "SVIP-X 购买", and any other level gives "VIP-X 购买".
            if (OrderType == 2)
            {
                return RechargeName.IsNotEmpty() ? RechargeName : "余额充值";
            }

            return $"{(VipLevel == 2 ? "SVIP" : "VIP")}-{RechargeName} 购买";
        }
    }

    public string PayInfoText => $"支付方式：{PayTypeName}";

    public string TimeText => $"支付时间：{CreatedAt}";

    /// <summary>
    /// PayType is lower-cased before matching, so "WxPay" and "wxpay" map alike, and unknown or
    /// empty values show "-".
    /// </summary>
    public string PayTypeName => PayType.ToLowerInvariant() switch
    {
        "wxpay" => "微信",
        "alipay" => "支付宝",
        "usdt" => "USDT",
        "trx" => "TRX",
        "balance" => "余额",
        _ => "-"
    };

    /// <summary>
    /// The Status setter notifies only Status itself, so each property derived from it is raised by
    /// hand after the new value is stored. PriceText and PlanText do not depend on Status and are
    /// left alone.
    /// </summary>
    public void MarkCanceled()
    {
        Status = 4;
        this.RaisePropertyChanged(nameof(StatusText));
        this.RaisePropertyChanged(nameof(StatusColor));
        this.RaisePropertyChanged(nameof(IsPending));
        this.RaisePropertyChanged(nameof(ShowStatus));
    }

    /// <summary>
    /// A fractional part under one millionth prints as a whole number: 30.0 gives "30" and 29.9
    /// gives "29.90". A value like 29.9999999 has a fractional part near 1, so it prints as
    /// "30.00".
    /// </summary>
    private static string FormatOrderListPrice(double value)
    {
        return Math.Abs(value - Math.Floor(value)) < 0.000001
            ? value.ToString("0")
            : value.ToString("0.00");
    }
}

public sealed class TeltaRenTeamItem : MyReactiveObject
{
    private bool _showDivider;

    public string Email { get; init; } = string.Empty;

    public long RegisterTime { get; init; }

    public int VipLevel { get; init; }

    [Reactive]
    public bool ShowDivider
    {
        get => _showDivider;
        set => this.RaiseAndSetIfChanged(ref _showDivider, value);
    }

    public string RegisterTimeText => $"注册时间：{TeltaRenFormat.FormatTimestamp(RegisterTime)}";
}

public sealed class TeltaRenBalanceItem : MyReactiveObject
{
    private bool _showDivider;

    public string Name { get; init; } = string.Empty;

    public int Type { get; init; }

    public string Content { get; init; } = string.Empty;

    public string ChangeType { get; init; } = string.Empty;

    public double Price { get; init; }

    public long CreatedAt { get; init; }

    [Reactive]
    public bool ShowDivider
    {
        get => _showDivider;
        set => this.RaiseAndSetIfChanged(ref _showDivider, value);
    }

    /// <summary>
    /// Extra content is shown only for Type 4 entries that carry non-empty content.
    /// </summary>
    public bool ShowContent => Type == 4 && Content.IsNotEmpty();

    /// <summary>
    /// ChangeType "decrease" with Price 12.5 gives "- 12.50", and any other change type, including
    /// empty, gets a plus sign.
    /// </summary>
    public string AmountText => $"{(ChangeType == "decrease" ? "-" : "+")} {Price:0.00}";

    public string TimeText => TeltaRenFormat.FormatTimestamp(CreatedAt);
}

public sealed class TeltaRenDeviceItem
{
    public int Id { get; init; }

    public string DeviceName { get; init; } = string.Empty;

    public string DeviceId { get; init; } = string.Empty;

    public string UpdatedAt { get; init; } = string.Empty;

    public bool IsCurrent { get; init; }

    [Reactive]
    public bool ShowDivider { get; set; } = true;

    public string CurrentText => IsCurrent ? "本机" : "其他设备";

    /// <summary>
    /// CanDelete is false for the current device and true for every other device.
    /// </summary>
    public bool CanDelete => !IsCurrent && CurrentText != "本机";
}

public sealed class TeltaRenActivationItem
{
    public int Id { get; init; }

    public int Status { get; init; }

    public string Code { get; init; } = string.Empty;

    public string CreatedAt { get; init; } = string.Empty;

    public string ActivatedAt { get; init; } = string.Empty;

    public string UsedBy { get; init; } = string.Empty;

    /// <summary>
    /// An activation counts as used when its status is anything other than 0 or 1, or when a user
    /// or activation time is recorded. For example, Status 1 with empty UsedBy and ActivatedAt is
    /// unused.
    /// </summary>
    public bool IsUsed => Status is not (0 or 1) || UsedBy.IsNotEmpty() || ActivatedAt.IsNotEmpty();

    /// <summary>
    /// When the code itself is empty, the line shows the activation state in its place.
    /// </summary>
    public string CodeText => Code.IsNotEmpty() ? "激活码：" + Code : "激活码：" + (IsUsed ? "已激活" : "暂未激活");

    /// <summary>
    /// Used activations show their activation time and unused ones show their creation time, each
    /// falling back to "--" when empty.
    /// </summary>
    public string TimeText => IsUsed ? "激活于：" + (ActivatedAt.IsNotEmpty() ? ActivatedAt : "--") : "创建于：" + (CreatedAt.IsNotEmpty() ? CreatedAt : "--");

    public string UsedText => UsedBy.IsNotEmpty() ? "已被用户" + UsedBy + "激活" : IsUsed ? "已激活" : "暂未激活";

    public bool CanCopy => Code.IsNotEmpty();
}

public sealed class TeltaRenDeviceState
{
    public List<TeltaRenDeviceItem> Devices { get; init; } = [];

    public List<TeltaRenActivationItem> Activations { get; init; } = [];

    /// <summary>
    /// The default summary reports zero purchased and zero used devices until a loaded value
    /// replaces it.
    /// </summary>
    public string SummaryText { get; init; } = "已购买设备数 0 / 已用设备数 0";

    public string RuleText { get; init; } = string.Empty;
}

public sealed class TeltaRenWithdrawRule : MyReactiveObject
{
    private bool _isSelected;

    public string WithdrawType { get; init; } = "usdt";

    public double Ratio { get; init; }

    public double WithdrawRate { get; init; }

    public double WithdrawMin { get; init; }

    public string WithdrawTip { get; init; } = string.Empty;

    [Reactive]
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    /// <summary>
    /// Matching is case-sensitive here, and any type other than "trx" or "alipay", including
    /// "usdt", falls back to the USDT label and unit.
    /// </summary>
    public string Label => WithdrawType switch
    {
        "trx" => "TRX",
        "alipay" => "支付宝",
        _ => "USDT"
    };

    public string Unit => WithdrawType switch
    {
        "trx" => "trx",
        "alipay" => "元",
        _ => "usdt"
    };
}

public sealed class TeltaRenBalanceRechargeConfig
{
    public double Balance { get; init; }

    public int BalanceMin { get; init; }

    public string Tip { get; init; } = string.Empty;
}

public sealed class TeltaRenWithdrawConfig
{
    public double Balance { get; init; }

    public List<TeltaRenWithdrawRule> Rules { get; init; } = [];
}

public sealed class TeltaRenOrderDetail
{
    public string OrderId { get; init; } = string.Empty;

    public int Status { get; init; }

    public string PayType { get; init; } = string.Empty;

    public string PayUrl { get; init; } = string.Empty;

    public int OpenType { get; init; }

    public string Trc20Address { get; init; } = string.Empty;

    public string PayTip { get; init; } = string.Empty;

    public string Name { get; init; } = "套餐名称";

    public int Days { get; init; }

    public string CreatedAt { get; init; } = string.Empty;

    public int OrderType { get; init; }

    public double ActualPayment { get; init; }

    public double OrderPrice { get; init; }

    public double TokenAmount { get; init; }

    public double CouponAmount { get; init; }

    public double DifferencePrice { get; init; }

    public double DevicePrice { get; init; }

    public int ExtraDeviceNum { get; init; }

    public double DeviceUnitPrice { get; init; }

    /// <summary>
    /// Any status outside 1 to 3 is shown as cancelled.
    /// </summary>
    public string StatusText => Status switch
    {
        1 => "待支付",
        2 => "已支付成功",
        3 => "已退款",
        _ => "已取消"
    };

    public bool IsPending => Status == 1;

    public bool ShowStatusRow => !IsPending;

    /// <summary>
    /// Only Status 2 is green, and every other status, including refunded and cancelled, uses the
    /// red color.
    /// </summary>
    public string StatusColor => Status == 2 ? "#00A510" : "#C85B5D";

    public string AmountColor => IsPending ? "#029D72" : "#161222";

    /// <summary>
    /// Token payments show TokenAmount with up to three decimals, so 12.5 USDT shows as "12.5
    /// USDT". Other payments show ActualPayment with up to two decimals, so 30 shows as "￥30".
    /// </summary>
    public string AmountText => IsTokenPay ? $"{TokenAmount:0.###} {TokenUnit}" : $"￥{ActualPayment:0.##}";

    public string StateSubText => CreatedAt.IsNotEmpty() ? "创建时间：" + CreatedAt : "您的订单已生成，请尽快支付";

    /// <summary>
    /// Any pay type other than "trx" is labelled USDT.
    /// </summary>
    public string TokenUnit => PayType.Equals("trx", StringComparison.OrdinalIgnoreCase) ? "TRX" : "USDT";

    public bool IsTokenPay => PayType.Equals("usdt", StringComparison.OrdinalIgnoreCase)
                             || PayType.Equals("trx", StringComparison.OrdinalIgnoreCase);

    public string PayIcon => PayType.ToLowerInvariant() switch
    {
        "wxpay" => "/Resources/TeltaRen/wxpay.png",
        "alipay" => "/Resources/TeltaRen/alipay.png",
        "usdt" => "/Resources/TeltaRen/usdt.png",
        "trx" => "/Resources/TeltaRen/trx.png",
        "balance" => "/Resources/TeltaRen/pay_balance.png",
        _ => "/Resources/TeltaRen/order_record_icon.png"
    };

    public string PayTip2Text => PayType.ToLowerInvariant() switch
    {
        "wxpay" => "使用微信扫码支付",
        "alipay" => "使用支付宝扫码支付",
        "usdt" or "trx" => $"请使用 TRC20 支付 {TokenAmount:0.###} {TokenUnit}",
        "balance" => "使用余额支付",
        _ => "请完成支付"
    };

    public string PayActionText => string.Empty;

    /// <summary>
    /// A payment action is offered only for pending orders that are not paid from the balance.
    /// </summary>
    public bool ShowPayAction => Status == 1 && PayType.Equals("balance", StringComparison.OrdinalIgnoreCase) is false;

    public bool ShowPayButton => false;

    /// <summary>
    /// The QR image needs a pending non-balance order with a URL. The URL text additionally
    /// requires OpenType other than 1 and a non-token pay type.
    /// </summary>
    public bool ShowPayQrImage => ShowPayAction && PayUrl.IsNotEmpty();

    public bool ShowPayUrlText => ShowPayAction && PayUrl.IsNotEmpty() && OpenType != 1 && IsTokenPay is false;

    public bool ShowTokenAddress => IsTokenPay && Trc20Address.IsNotEmpty();

    public bool ShowPaymentTip => IsTokenPay && PayTip.IsNotEmpty();

    public bool ShowExtraDevice => OrderType != 2 && ExtraDeviceNum > 0;

    public bool ShowCreatedAt => CreatedAt.IsNotEmpty();

    public string DaysText => Days <= 0 ? string.Empty : $"套餐时长：{Days}天";

    /// <summary>
    /// The package share is the order price minus the difference and device parts: 100 - 20 - 30
    /// gives 50, and a negative result is clamped to 0.
    /// </summary>
    public double PackageAmount => Math.Max(0, OrderPrice - DifferencePrice - DevicePrice);

    /// <summary>
    /// TotalPaymentAmount falls back to OrderPrice only when ActualPayment is exactly zero.
    /// </summary>
    public double TotalPaymentAmount => ActualPayment != 0 ? ActualPayment : OrderPrice;

    public string ExtraDeviceText => $"加购设备：{ExtraDeviceNum}台";

    public string DeviceUnitText => $"设备单价：{DeviceUnitPrice:0.##}元 x {ExtraDeviceNum}";
}

/// <summary>
/// Every connection field is nullable with a public setter, so fields missing from the source stay
/// null rather than taking a default.
/// </summary>
public sealed class TeltaRenConnectNodeData
{
    public string? NodeType { get; set; }

    public string? Password { get; set; }

    public string? Ip { get; set; }

    public int? Port { get; set; }

    public string? Sni { get; set; }

    public string? PublicKey { get; set; }

    public string? ShortId { get; set; }

    public string? Fingerprint { get; set; }

    public string? Security { get; set; }

    public string? Flow { get; set; }

    public string? Encryption { get; set; }

    public bool? IsEnableIpv6 { get; set; }

    public bool? IsVerifyCert { get; set; }

    public string? ShareLink { get; set; }
}

public static class TeltaRenFormat
{
    public static string FormatTimestamp(long raw)
    {
        // Zero and negative timestamps render as "-".
        if (raw <= 0)
        {
            return "-";
        }

        // Values of at least 1e12 are read as milliseconds and smaller ones as seconds, so
        // 1_700_000_000 and 1_700_000_000_000 give the same instant. The result is converted to
        // local time before formatting.
        var value = raw >= 1_000_000_000_000
            ? DateTimeOffset.FromUnixTimeMilliseconds(raw)
            : DateTimeOffset.FromUnixTimeSeconds(raw);

        return value.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
    }
}
