/*
 * View-facing models for the plan, coupon, payment, order, team, balance, device, activation-code
 * and withdrawal pages, plus one timestamp formatter. Types that derive from a reactive base
 * expose runtime state such as selection, expansion or dividers as [Reactive] partial properties.
 * Nearly every display string, colour and visibility flag is computed on each read from init-only
 * data. MarkCanceled is the one place that raises change notifications for derived properties by
 * hand. TorlaVikFormat is shared by the team and balance rows, so both convert timestamps the same
 * way.
 */
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Models;

namespace ServiceLib.TorlaVik;

/// <summary>
/// 线路购买页展示的套餐项。
/// 面向页面绑定暴露价格、描述和推荐标识。
/// </summary>
public sealed partial class TorlaVikPlanCard : MyReactiveObject
{
    /// <summary>
    /// BackgroundImage, TextColor and SubTextColor all read this flag.
    /// </summary>
    [Reactive]
    public partial bool IsSelected { get; set; }

    public TorlaVikPlanItem Plan { get; init; } = new();
    public string Name => Plan.Name;
    public string PriceText => Plan.PriceText;
    /// <summary>
    /// Shown only for a positive original price; a price of 0 gives an empty string, and
    /// OriginalPriceOpacity below is 0 as well.
    /// </summary>
    public string OriginalPriceText => Plan.OriginalPrice > 0 ? "原价:￥" + Plan.OriginalPriceText : string.Empty;
    public string DescText => Plan.Content;
    /// <summary>
    /// Each opacity is either 1 or 0, following whether the matching content exists or the plan is
    /// flagged as recommended.
    /// </summary>
    public double OriginalPriceOpacity => Plan.OriginalPrice > 0 ? 1 : 0;
    public double DescOpacity => Plan.Content.IsNotEmpty() ? 1 : 0;
    public double RecommendOpacity => Plan.Recommend ? 1 : 0;

    /// <summary>卡片背景资源名。选中用背景 1，未选中用背景 2。</summary>
    public string BackgroundImage => IsSelected ? "/Resources/TorlaVik/buy_card_1.png" : "/Resources/TorlaVik/buy_card_2.png";

    /// <summary>主文字颜色。选中白色，未选中 #333333。</summary>
    public string TextColor => IsSelected ? "#FFFFFF" : "#333333";

    /// <summary>副文字颜色（原价/描述）。选中 #E9FFF7，未选中 #696969。</summary>
    public string SubTextColor => IsSelected ? "#E9FFF7" : "#696969";
}

/// <summary>
/// 优惠券列表展示项。
/// </summary>
public sealed class TorlaVikCouponItem
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public List<int> PlanIds { get; init; } = [];
    public double Value { get; init; }
    public double RuleValue { get; init; }
    public string ExpireText { get; init; } = string.Empty;
    public int UseType { get; init; }
    public string RuleContent { get; init; } = string.Empty;
    public bool IsUsable { get; init; } = true;
    public int Status { get; init; } = 1; // 1=可用 2=已用
    public string UsedAtText { get; init; } = string.Empty;

    /// <summary>
    /// The "0.##" format drops trailing zeros, so a value of 5 shows as "5" and 8.5 as "8.5".
    /// </summary>
    public string AmountValueText => $"{Value:0.##}";
    /// <summary>
    /// UseType 2 is treated as a discount coupon; every other value is treated as a fixed amount in
    /// yuan.
    /// </summary>
    public string AmountUnitText => UseType == 2 ? "折" : "元";
    public string CouponTypeText => UseType == 2 ? "折扣券" : "优惠券";
    public string AmountText => UseType == 2 ? $"{Value:0.##}折" : $"¥{Value:0.##}";
    /// <summary>
    /// Keeps the first ten characters, which for a year-month-day timestamp string is the date
    /// part; shorter text is returned whole.
    /// </summary>
    public string ExpireDateText => ExpireText.Length >= 10 ? ExpireText.Substring(0, 10) : ExpireText;
    /// <summary>
    /// Status 2 shows the used time and every other status shows the expiry; a missing value is
    /// replaced by "--".
    /// </summary>
    public string TimeText => Status == 2 ? ("使用于:" + (UsedAtText.IsNotEmpty() ? UsedAtText : "--")) : ("有效期至:" + (ExpireText.IsNotEmpty() ? ExpireText : "--"));
    /// <summary>
    /// ShowUseButton and ShowUnavailableOverlay are exact complements, so exactly one of them is
    /// true for any coupon.
    /// </summary>
    public bool ShowUseButton => Status == 1 && IsUsable;
    public bool ShowUnavailableOverlay => Status != 1 || !IsUsable;
    public string RuleText
    {
        get
        {
            if (RuleContent.IsNotEmpty())
            {
                // Both the full-width and ASCII colon forms of the prefix are accepted, so a rule
                // text that already carries the prefix is not prefixed twice.
                return RuleContent.StartsWith("使用规则：", StringComparison.Ordinal) || RuleContent.StartsWith("使用规则:", StringComparison.Ordinal)
                    ? RuleContent
                    : "使用规则：" + RuleContent;
            }
            // Without rule text, the threshold is used instead. For example, RuleValue 100 yields
            // a "min 100 yuan" rule, while 0 or a negative value yields "--".
            return RuleValue > 0 ? $"使用规则：满{RuleValue:0.##}元可用" : "使用规则：--";
        }
    }
}

/// <summary>
/// 优惠券领取弹窗的展示载荷。
/// </summary>
public sealed class TorlaVikCouponReward
{
    public string BadgeText { get; init; } = "限定优惠福利";
    public string Title { get; init; } = "恭喜获得1张优惠券";
    public string Amount { get; init; } = "0";
    public string Unit { get; init; } = "元";
    public string TypeLabel { get; init; } = "优惠券";
    public string Name { get; init; } = "优惠券";
    public string RuleContent { get; init; } = "使用规则：购买时使用";
    public string ButtonText { get; init; } = "立即领取";
    public int TargetId { get; init; }
    public int CampaignId { get; init; }
    /// <summary>
    /// Claimable when either identifier is positive; both at 0 (the default) disables claiming.
    /// </summary>
    public bool CanClaim => TargetId > 0 || CampaignId > 0;
}

/// <summary>
/// 支付方式列表项。选中态为运行时状态，供网格和文字颜色切换绑定。
/// </summary>
public sealed partial class TorlaVikPaymentItem : MyReactiveObject
{
    public int Id { get; init; }
    public string Name { get; init; }
    public string PayType { get; init; }

    [Reactive]
    public partial bool IsSelected { get; set; }

    [Reactive]
    public partial bool ShowDivider { get; set; }

    [Reactive]
    public partial string SelectedIcon { get; set; }
}

/// <summary>
/// 支付配置：支付方式列表、余额和支付域名。
/// </summary>
public sealed class TorlaVikPaymentConfig
{
    public List<TorlaVikPaymentItem> Items { get; init; } = [];
    public double Balance { get; init; }
    public string PayDomain { get; init; } = string.Empty;
}

/// <summary>
/// 资源站常用网站列表项。
/// </summary>
public sealed class TorlaVikHotSiteItem
{
    public string Name { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string Link { get; init; } = string.Empty;
}

/// <summary>
/// 常见问题展开卡片。
/// </summary>
public sealed partial class TorlaVikQuestionItem : MyReactiveObject
{
    public string Title { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;

    [Reactive]
    public partial bool IsExpanded { get; set; }

    public string ArrowImage => "/Resources/TorlaVik/question_right.png";
}

/// <summary>
/// 签到列表中的单项数据。
/// </summary>
public sealed class TorlaVikSignItem
{
    public int Id { get; init; }
    public int Day { get; init; }
    public int Type { get; init; }
    public int Value { get; init; }
    public bool IsSigned { get; set; }

    public string ValueText => IsSigned ? "已签" : "+" + Value;
    public string Icon => Type == 2 ? "/Resources/TorlaVik/sign_gold.png" : "/Resources/TorlaVik/sign_speed.png";
}

/// <summary>
/// 签到状态：今日是否签到、已签天数和签到列表。
/// </summary>
public sealed class TorlaVikSignState
{
    public bool TodaySign { get; init; }
    public int SignedDay { get; init; }
    public int RewardValue { get; init; }
    public List<TorlaVikSignItem> List { get; init; } = [];
}

/// <summary>
/// 订单记录列表展示项。
/// </summary>
public sealed partial class TorlaVikOrderItem : MyReactiveObject
{
    public string OrderId { get; init; } = string.Empty;
    public string RechargeName { get; init; } = string.Empty;
    public string PayType { get; init; } = string.Empty;

    [Reactive]
    public partial int Status { get; set; }

    public int VipLevel { get; init; }
    public double UsedBalance { get; init; }
    public double ActualPayment { get; init; }
    public int OrderType { get; init; }
    public string CreatedAt { get; init; } = string.Empty;

    /// <summary>
    /// Status 1 (pending) falls into the unknown text here, but ShowStatus is false for it, so that
    /// text is not meant to be shown.
    /// </summary>
    public string StatusText => Status switch { 2 => "支付成功", 3 => "已退款", 4 => "已取消", _ => "未知状态" };
    public string StatusColor => Status switch { 2 => "#00A510", 3 => "#C85B5D", _ => "#8B8B8B" };
    public bool IsPending => Status == 1;
    public bool ShowStatus => Status != 1;
    /// <summary>
    /// Whole amounts drop decimals and others keep two. For example, 30.0 becomes "￥30" and 29.9
    /// becomes "￥29.90".
    /// </summary>
    public string PriceText => "￥" + FormatOrderListPrice(ActualPayment);
    /// <summary>
    /// OrderType 2 is a balance recharge with a fallback label. Any other type is shown as a VIP or
    /// SVIP purchase by VipLevel; for example, level 2 with name "Year" gives "SVIP-Year 购买".
    /// </summary>
    public string PlanText => OrderType == 2
        ? (RechargeName.IsNotEmpty() ? RechargeName : "余额充值")
        : ((VipLevel == 2 ? "SVIP" : "VIP") + "-" + RechargeName + " 购买");
    public string PayInfoText => "支付方式：" + PayTypeName;
    public string TimeText => "支付时间：" + CreatedAt;
    /// <summary>
    /// Compared in lower case, so "WXPAY" and "wxpay" match alike; unrecognised types show "-".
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
    /// 本地将订单标记为已取消，并刷新相关展示属性。
    /// </summary>
    public void MarkCanceled()
    {
        // Setting Status notifies only Status itself, so every property derived from it must be
        // raised here. A new Status-based property has to be added to this list too.
        Status = 4;
        this.RaisePropertyChanged(nameof(StatusText));
        this.RaisePropertyChanged(nameof(StatusColor));
        this.RaisePropertyChanged(nameof(IsPending));
        this.RaisePropertyChanged(nameof(ShowStatus));
    }

    private static string FormatOrderListPrice(double value)
    {
        // A tolerance of 0.000001 treats near-whole values as whole, so 12.0000001 prints as "12".
        return Math.Abs(value - Math.Floor(value)) < 0.000001
            ? value.ToString("0")
            : value.ToString("0.00");
    }
}

/// <summary>
/// 我的团队列表展示项。
/// </summary>
public sealed partial class TorlaVikTeamItem : MyReactiveObject
{
    public string Email { get; init; }
    public long RegisterTime { get; init; }
    public int VipLevel { get; init; }

    [Reactive]
    public partial bool ShowDivider { get; set; }

    public string RegisterTimeText => "注册时间：" + TorlaVikFormat.FormatTimestamp(RegisterTime);
}

/// <summary>
/// 余额记录列表展示项。
/// </summary>
public sealed partial class TorlaVikBalanceItem : MyReactiveObject
{
    public string Name { get; init; }
    public int Type { get; init; }
    public string Content { get; init; }
    public string ChangeType { get; init; }
    public double Price { get; init; }
    public long CreatedAt { get; init; }

    [Reactive]
    public partial bool ShowDivider { get; set; }

    /// <summary>
    /// Content text is shown only for Type 4 entries that actually have content.
    /// </summary>
    public bool ShowContent => Type == 4 && Content.IsNotEmpty();
    /// <summary>
    /// Only the exact string "decrease" gives a minus sign; anything else, including null, shows
    /// plus. A decrease of 3 renders "- 3.00".
    /// </summary>
    public string AmountText => (ChangeType == "decrease" ? "-" : "+") + " " + Price.ToString("0.00");
    public string TimeText => TorlaVikFormat.FormatTimestamp(CreatedAt);
}

/// <summary>
/// 我的设备列表项，本机设备不可移除。
/// </summary>
public sealed partial class TorlaVikDeviceItem : ReactiveObject
{
    public int Id { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string UpdatedAt { get; init; } = string.Empty;
    public bool IsCurrent { get; init; }
    /// <summary>
    /// The attribute only takes effect on ReactiveObject types, so this class derives from one and
    /// divider changes made after the rows are added are announced.
    /// </summary>
    [Reactive]
    public partial bool ShowDivider { get; set; } = true;

    public string CurrentText => IsCurrent ? "本机" : "其他设备";
    /// <summary>
    /// Only rows for devices other than the current one can be removed.
    /// </summary>
    public bool CanDelete => !IsCurrent && CurrentText != "本机";
}

/// <summary>
/// 我的激活码列表项。
/// </summary>
public sealed class TorlaVikActivationItem
{
    public int Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string CreatedAt { get; init; } = string.Empty;
    public string ActivatedAt { get; init; } = string.Empty;
    public int Status { get; init; }
    public string UsedBy { get; init; } = string.Empty;

    /// <summary>
    /// For status 0 or 1, a code counts as used only if a user or an activation time is recorded;
    /// any other status always counts as used.
    /// </summary>
    public bool IsUsed => Status is 0 or 1 ? UsedBy.IsNotEmpty() || ActivatedAt.IsNotEmpty() : true;
    /// <summary>
    /// When there is no code, the activation state is shown in its place.
    /// </summary>
    public string CodeText => "激活码：" + (Code.IsNotEmpty() ? Code : (IsUsed ? "已激活" : "暂未激活"));
    public string TimeText => IsUsed ? ("激活于：" + (ActivatedAt.IsNotEmpty() ? ActivatedAt : "--")) : ("创建于：" + (CreatedAt.IsNotEmpty() ? CreatedAt : "--"));
    public string UsedText => UsedBy.IsNotEmpty() ? ("已被用户" + UsedBy + "激活") : (IsUsed ? "已激活" : "暂未激活");
    public bool CanCopy => Code.IsNotEmpty();
}

/// <summary>
/// 我的设备 + 激活码页的聚合状态。
/// </summary>
public sealed class TorlaVikDeviceState
{
    /// <summary>
    /// Defaults to zero purchased and zero used devices until the server supplies a summary.
    /// </summary>
    public string SummaryText { get; init; } = "已购买设备数 0 / 已用设备数 0";
    public string RuleText { get; init; } = string.Empty;
    public List<TorlaVikDeviceItem> Devices { get; init; } = [];
    public List<TorlaVikActivationItem> Activations { get; init; } = [];
}

/// <summary>
/// 提现币种规则：币种与比例、费率、最低金额成组保存。
/// </summary>
public sealed partial class TorlaVikWithdrawRule : MyReactiveObject
{
    public string WithdrawType { get; init; } = "usdt";
    public double Ratio { get; init; }
    public double WithdrawRate { get; init; }
    public double WithdrawMin { get; init; }
    public string WithdrawTip { get; init; } = string.Empty;
    [Reactive]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Unknown withdrawal types fall back to the USDT label and unit, matching the "usdt" default
    /// of WithdrawType.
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

/// <summary>
/// 余额充值配置。
/// </summary>
public sealed class TorlaVikBalanceRechargeConfig
{
    public double Balance { get; init; }
    public int BalanceMin { get; init; }
    public string Tip { get; init; } = string.Empty;
}

/// <summary>
/// 提现配置：顶部余额和可选币种。
/// </summary>
public sealed class TorlaVikWithdrawConfig
{
    public double Balance { get; init; }
    public List<TorlaVikWithdrawRule> Rules { get; init; } = [];
}

/// <summary>
/// 订单详情载荷，包含套餐和支付详情。
/// </summary>
public sealed class TorlaVikOrderDetail
{
    public string OrderId { get; init; } = string.Empty;
    public int Status { get; init; }
    public string Name { get; init; } = "套餐名称";
    public string PayType { get; init; } = string.Empty;
    public int OpenType { get; init; }
    public string PayUrl { get; init; } = string.Empty;
    public string CreatedAt { get; init; } = string.Empty;
    public int Days { get; init; }
    public int OrderType { get; init; }
    public double ActualPayment { get; init; }
    public double OrderPrice { get; init; }
    public double TokenAmount { get; init; }
    public string Trc20Address { get; init; } = string.Empty;
    public string PayTip { get; init; } = string.Empty;
    public double CouponAmount { get; init; }
    public double DifferencePrice { get; init; }
    public double DevicePrice { get; init; }
    public int ExtraDeviceNum { get; init; }
    public double DeviceUnitPrice { get; init; }

    /// <summary>
    /// Status 1 is pending, 2 paid and 3 refunded; every other value, unknown ones included, is
    /// shown as canceled.
    /// </summary>
    public string StatusText => Status switch { 1 => "待支付", 2 => "已支付成功", 3 => "已退款", _ => "已取消" };
    public bool IsPending => Status == 1;
    public bool ShowStatusRow => !IsPending;
    public string StatusColor => Status == 2 ? "#00A510" : "#C85B5D";
    public string AmountColor => IsPending ? "#029D72" : "#161222";
    /// <summary>
    /// Token payments show up to three decimals with the token unit; other payments show yuan with
    /// up to two decimals.
    /// </summary>
    public string AmountText => IsTokenPay ? $"{TokenAmount:0.###} {TokenUnit}" : $"￥{ActualPayment:0.##}";
    public string StateSubText => CreatedAt.IsNotEmpty() ? "创建时间：" + CreatedAt : "您的订单已生成，请尽快支付";
    public string TokenUnit => PayType.Equals("trx", StringComparison.OrdinalIgnoreCase) ? "TRX" : "USDT";
    /// <summary>
    /// usdt and trx are matched case-insensitively; TokenUnit uses the same comparison to pick TRX
    /// or default to USDT.
    /// </summary>
    public bool IsTokenPay => PayType.Equals("usdt", StringComparison.OrdinalIgnoreCase) || PayType.Equals("trx", StringComparison.OrdinalIgnoreCase);
    public string PayIcon => PayType.ToLowerInvariant() switch
    {
        "wxpay" => "/Resources/TorlaVik/wxpay.png",
        "alipay" => "/Resources/TorlaVik/alipay.png",
        "usdt" => "/Resources/TorlaVik/usdt.png",
        "trx" => "/Resources/TorlaVik/trx.png",
        "balance" => "/Resources/TorlaVik/pay_balance.png",
        _ => "/Resources/TorlaVik/order_record_icon.png"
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
    /// Payment prompts appear only for pending orders that are not paid from balance; the QR image
    /// and URL flags below build on this.
    /// </summary>
    public bool ShowPayAction => Status == 1 && !PayType.Equals("balance", StringComparison.OrdinalIgnoreCase);
    public bool ShowPayButton => false;
    public bool ShowPayQrImage => ShowPayAction && PayUrl.IsNotEmpty();
    /// <summary>
    /// The URL text is also hidden when OpenType is 1 or the order is paid in tokens, even if a URL
    /// exists.
    /// </summary>
    public bool ShowPayUrlText => ShowPayAction && PayUrl.IsNotEmpty() && OpenType != 1 && !IsTokenPay;
    public bool ShowTokenAddress => IsTokenPay && Trc20Address.IsNotEmpty();
    public bool ShowPaymentTip => IsTokenPay && PayTip.IsNotEmpty();
    public bool ShowExtraDevice => OrderType != 2 && ExtraDeviceNum > 0;
    public bool ShowCreatedAt => CreatedAt.IsNotEmpty();
    public string DaysText => Days > 0 ? $"套餐时长：{Days}天" : string.Empty;
    /// <summary>
    /// Subtracts the upgrade difference and the device add-on from the order price, floored at
    /// zero. For example, 100 − 10 − 20 = 70, and 10 − 30 gives 0.
    /// </summary>
    public double PackageAmount => Math.Max(0, OrderPrice - DifferencePrice - DevicePrice);
    /// <summary>
    /// A zero actual payment falls back to the order price.
    /// </summary>
    public double TotalPaymentAmount => ActualPayment != 0 ? ActualPayment : OrderPrice;
    public string ExtraDeviceText => $"加购设备：{ExtraDeviceNum}台";
    public string DeviceUnitText => $"设备单价：{DeviceUnitPrice:0.##}元 x {ExtraDeviceNum}";
}

/// <summary>
/// 展示用的时间格式化工具，兼容秒级和毫秒级时间戳。
/// </summary>
public static class TorlaVikFormat
{
    public static string FormatTimestamp(long raw)
    {
        if (raw <= 0) return "-";
        // Values of 10^12 or more are read as milliseconds and smaller ones as seconds. So
        // 1,700,000,000 and 1,700,000,000,000 map to the same instant, converted to the machine's
        // local time. Seconds values above what DateTimeOffset supports cause FromUnixTimeSeconds
        // to throw ArgumentOutOfRangeException.
        var local = (raw >= 1000000000000 ? DateTimeOffset.FromUnixTimeMilliseconds(raw) : DateTimeOffset.FromUnixTimeSeconds(raw)).LocalDateTime;
        return local.ToString("yyyy-MM-dd HH:mm:ss");
    }
}
