/*
 * Item types that the TeltaRen screens bind to for nodes, profile, plans, plan cards, coupons and
 * coupon rewards. Each exposes raw data through init-only properties and computes display strings,
 * colors and image paths on read. Only the IsSelected flags on nodes and plan cards are settable,
 * and they drive the icon, color and background choices. TeltaRenPlanCard wraps a TeltaRenPlanItem
 * and reuses its formatted prices.
 */
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.ViewModels;

namespace ServiceLib.TeltaRen;

public sealed class TeltaRenNodeItem : MyReactiveObject
{
    [Reactive]
    public bool IsSelected { get; set; }

    public int Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public int DelayMs { get; init; }

    public bool Free { get; init; }

    public string FlagUrl { get; init; }

    public int Level { get; init; }

    /// <summary>
    /// Appends a "m/s" suffix to DelayMs without conversion, e.g. 120 gives "120m/s".
    /// </summary>
    public string DelayText => $"{DelayMs}m/s";

    public string FlagSource => FlagUrl.IsNotEmpty() ? FlagUrl : "/Resources/TeltaRen/flag_default.png";

    /// <summary>
    /// Level 1 gets one tag color; every other level shares the second.
    /// </summary>
    public string FreeTagBg => Level == 1 ? "#50DEC6" : "#D8B25A";

    public string SelectIcon => IsSelected ? "/Resources/TeltaRen/node_list_click.png" : string.Empty;

    public string DelayColor => IsSelected ? "#24B694" : "#1A1C32";
}

public sealed class TeltaRenUserProfile
{
    public string Email { get; init; } = string.Empty;

    public double Balance { get; init; }

    public int TotalTeam { get; init; }

    public int CouponCount { get; init; }

    public string InviteCode { get; init; } = string.Empty;

    public int VipLevel { get; init; }

    public long ExpiredAt { get; init; }
}

public sealed class TeltaRenPlanItem
{
    public int Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public double OriginalPrice { get; init; }

    public double Price { get; init; }

    public int Days { get; init; }
    
    public string Content { get; init; } = string.Empty;
    
    public bool Recommend { get; init; }

    public int DeviceNum { get; init; }

    public int PlanDeviceNum { get; init; }

    public int MaxDeviceNum { get; init; }

    public double DevicePrice { get; init; }

    public int Level { get; init; }
    
    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros, e.g. 19.9 gives "19.9", 20 gives
    /// "20" and 19.999 rounds to "20". A non-positive price shows "0".
    /// </summary>
    public string PriceText => Price > 0 ? Price.ToString("0.##") : "0";
    public string OriginalPriceText => OriginalPrice > 0 ? OriginalPrice.ToString("0.##") : string.Empty;

    public string DeviceText => PlanDeviceNum > 0 ? $"{PlanDeviceNum}台设备" : string.Empty;

    public string GiftText => Days > 0 ? $"{Days}天" : string.Empty;

    /// <summary>
    /// Falls back to a fixed slogan when Content is empty.
    /// </summary>
    public string DescText => Content.IsNotEmpty() ? Content : "畅享高速网络";
    
}

public sealed class TeltaRenPlanCard : MyReactiveObject
{
    [Reactive]
    public bool IsSelected { get; set; }

    public string Name => Plan.Name;
    public string PriceText => Plan.PriceText;
    /// <summary>
    /// Adds the original-price prefix only for a positive original price; otherwise the text is
    /// empty and OriginalPriceOpacity is 0.
    /// </summary>
    public string OriginalPriceText => Plan.OriginalPrice > 0 ? "原价:￥" + Plan.OriginalPriceText : string.Empty;
    /// <summary>
    /// Reads raw Content rather than Plan.DescText, so empty content stays empty and DescOpacity
    /// hides it.
    /// </summary>
    public string DescText => Plan.Content;
    public double OriginalPriceOpacity => Plan.OriginalPrice > 0 ? 1 : 0;
    public double DescOpacity => Plan.Content.IsNotEmpty() ? 1 : 0;

    public double RecommendOpacity => Plan.Recommend ? 1 : 0;

    public string BackgroundImage => IsSelected
        ? "/Resources/TeltaRen/buy_card_1.png"
        : "/Resources/TeltaRen/buy_card_2.png";

    public string TextColor => IsSelected ? "#FFFFFF" : "#333333";

    public string SubTextColor => IsSelected ? "#E9FFF7" : "#696969";

    public TeltaRenPlanItem Plan { get; init; } = new();
}

public sealed class TeltaRenCouponItem
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public double Value { get; init; }
    public double RuleValue { get; init; }
    public int UseType { get; init; }
    public List<int> PlanIds { get; init; } = new();
    public string ExpireText { get; init; } = string.Empty;
    public string RuleContent { get; init; } = string.Empty;
    public bool IsUsable { get; init; } = true;
    public int Status { get; init; } = 1;
    public string UsedAtText { get; init; } = string.Empty;

    public string AmountValueText => $"{Value:0.##}";

    /// <summary>
    /// UseType 2 is a discount, shown in 折; any other value is a fixed amount in yuan.
    /// </summary>
    public string AmountUnitText => UseType == 2 ? "折" : "元";

    public string CouponTypeText => UseType == 2 ? "折扣券" : "优惠券";

    public string AmountText => UseType == 2 ? $"{Value:0.##}折" : $"¥{Value:0.##}";

    /// <summary>
    /// Keeps the first ten characters, enough for a year-month-day prefix; shorter text is returned
    /// whole.
    /// </summary>
    public string ExpireDateText => ExpireText.Length >= 10 ? ExpireText[..10] : ExpireText;

    /// <summary>
    /// Status 2 shows when the coupon was used; every other status shows the expiry, with "--" for
    /// empty text.
    /// </summary>
    public string TimeText => Status == 2
        ? "使用于:" + (UsedAtText.IsNotEmpty() ? UsedAtText : "--")
        : "有效期至:" + (ExpireText.IsNotEmpty() ? ExpireText : "--");

    /// <summary>
    /// Exactly the negation of ShowUnavailableOverlay, so a coupon shows either the use button or
    /// the overlay.
    /// </summary>
    public bool ShowUseButton => Status == 1 && IsUsable;

    public bool ShowUnavailableOverlay => Status != 1 || !IsUsable;

    /// <summary>
    /// Existing rule text is kept if it already starts with the label, written with a full-width or
    /// ASCII colon; otherwise the label is prepended. Without content, a positive RuleValue becomes
    /// a spend threshold, e.g. 100 gives "使用规则：满100元可用".
    /// </summary>
    public string RuleText =>
        RuleContent.IsNotEmpty()
            ? (RuleContent.StartsWith("使用规则：", StringComparison.Ordinal)
                || RuleContent.StartsWith("使用规则:", StringComparison.Ordinal)
                    ? RuleContent
                    : "使用规则：" + RuleContent)
            : (RuleValue > 0 ? $"使用规则：满{RuleValue:0.##}元可用" : "使用规则：--");
}

public sealed class TeltaRenCouponReward
{
    public int TargetId { get; init; }

    public int CampaignId { get; init; }

    /// <summary>
    /// Claimable when either id is positive.
    /// </summary>
    public bool CanClaim => TargetId > 0 || CampaignId > 0;

    public string BadgeText { get; init; } = "限定优惠福利";

    public string Title { get; init; } = "恭喜获得1张优惠券";

    public string Amount { get; init; } = "0";

    public string Unit { get; init; } = "元";

    public string TypeLabel { get; init; } = "优惠券";

    public string Name { get; init; } = "优惠券";

    public string RuleContent { get; init; } = "使用规则：购买时使用";

    public string ButtonText { get; init; } = "立即领取";
}
