/*
 * Supplies event handlers and helper methods for the main view model. Banner payloads in JSON are
 * parsed into URL lists with duplicates removed. VIP level and expiry timestamps are turned into
 * display text, and the timestamp helpers tell seconds from milliseconds by size. Changes to tab,
 * node, route, plan and dialogs mostly set visibility flags or call other members of the partial
 * class; a route change is written to TorlaVikStorage.State and saved before the dialog state is
 * refreshed. The node, profile and plan models give bindings their text, image paths and colors
 * through computed properties.
 */
using System.Linq.Expressions;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.ViewModels;

namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Accepts a JSON array, an object with a "banners" array, or either of these wrapped once as a
    /// JSON string. Any exception is logged and ends in an empty list, so callers never have to
    /// catch anything.
    /// </summary>
    private static List<string> ParseBannerUrls(string? raw)
    {
        if (raw.IsNullOrEmpty())
        {
            return [];
        }

        try
        {
            var value = JsonNode.Parse(raw);
            // A string value is treated as double-encoded JSON and parsed again, one level only. A
            // top-level string that is not valid JSON throws here and ends in the catch below.
            if (value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var nestedJson) && nestedJson.IsNotEmpty())
            {
                value = JsonNode.Parse(nestedJson);
            }

            var array = value switch
            {
                JsonArray jsonArray => jsonArray,
                JsonObject jsonObject when jsonObject["banners"] is JsonArray banners => banners,
                _ => null
            };

            if (array == null)
            {
                Logging.SaveLog("TorlaVikMainViewModel.ParseBannerUrls.InvalidPayload");
                return [];
            }

            var result = new List<string>();
            foreach (var item in array)
            {
                var url = ReadBannerUrl(item);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    result.Add(url);
                }
            }

            // Duplicates are compared ignoring case, so "A.png" and "a.png" count once.
            var distinctResult = result
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            Logging.SaveLog($"TorlaVikMainViewModel.ParseBannerUrls: count={distinctResult.Count}");
            return distinctResult;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikMainViewModel.ParseBannerUrls", ex);
        }

        return [];
    }

    /// <summary>
    /// A bare string value is trimmed and returned as is. For an object, the keys are tried in the
    /// listed order and the first non-blank string wins, so "url" takes precedence over "image". A
    /// non-string value under a tried key makes GetValue throw, and ParseBannerUrls then returns an
    /// empty list for the whole payload.
    /// </summary>
    private static string? ReadBannerUrl(JsonNode? item)
    {
        if (item == null)
        {
            return null;
        }

        if (item is JsonValue jsonValue)
        {
            return jsonValue.GetValue<string>()?.Trim();
        }

        if (item is not JsonObject jsonObject)
        {
            return null;
        }

        foreach (var key in new[] { "url", "image", "image_url", "img", "pic", "picture", "banner", "cover", "path" })
        {
            var value = jsonObject[key]?.GetValue<string>()?.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Levels 1 and 2 get their own titles and any other level gets the default title. The
    /// trial-time label is used only when the level and sourceType are both 2.
    /// </summary>
    private void BindHomeVipInfo(int vipLevel, long expiredAt, int sourceType)
    {
        HomeVipTitle = vipLevel switch
        {
            1 => "VIP 高级会员",
            2 => "SVIP 超级会员",
            _ => "普通会员"
        };
        HomeVipRemainLabel = vipLevel == 2 && sourceType == 2 ? "剩余体验时间：" : "剩余时间：";
        HomeVipRemainText = FormatVipRemainingTime(expiredAt);
        HomeVipExpireDateText = FormatVipDate(expiredAt);
    }

    private void BindDefaultQuestions()
    {
        Questions.Clear();
        Questions.AddRange(
        [
            new TorlaVikQuestionItem { Title = "充值不了怎么处理？" },
            new TorlaVikQuestionItem { Title = "节点连接没网络怎么办？" },
            new TorlaVikQuestionItem { Title = "充值没到账怎么办？" },
            new TorlaVikQuestionItem { Title = "节点速度慢怎么办？" }
        ]);
    }

    /// <summary>
    /// Unlike the Format helpers, expiredAt is read here only as seconds. With no level or no
    /// expiry the level text stands alone; otherwise the local date in yyyy/MM/dd form is appended.
    /// </summary>
    private static string BuildVipText(int vipLevel, long expiredAt)
    {
        var levelText = vipLevel switch
        {
            1 => "VIP",
            2 => "SVIP",
            _ => "未开通会员"
        };
        if (vipLevel <= 0 || expiredAt <= 0)
        {
            return levelText;
        }

        var time = DateTimeOffset.FromUnixTimeSeconds(expiredAt).LocalDateTime;
        return $"{levelText} 到期 {time:yyyy/MM/dd}";
    }

    private static string BuildSignRewardDesc(string prefix, int type, int value)
    {
        // Type 2 is shown as a red-packet amount, and any other type as minutes of membership.
        return type == 2 ? $"{prefix}{value}元红包" : $"{prefix}{value}分钟会员时长";
    }

    private static string FormatVipRemainingTime(long expiredAt)
    {
        if (expiredAt <= 0)
        {
            return "体验时间已过期";
        }

        // Values of 1e12 or more are read as milliseconds and smaller ones as seconds; 1e12
        // seconds lies over thirty thousand years ahead, so real times fall clearly on one side.
        var time = expiredAt >= 1000000000000
            ? DateTimeOffset.FromUnixTimeMilliseconds(expiredAt)
            : DateTimeOffset.FromUnixTimeSeconds(expiredAt);
        var remain = time - DateTimeOffset.Now;
        if (remain <= TimeSpan.Zero)
        {
            return "体验时间已过期";
        }

        // Less than a minute left shows the "about to expire" text instead of "0分".
        if (remain.TotalMinutes < 1)
        {
            return "即将过期";
        }

        // Days are whole days from TotalDays, and Hours and Minutes are the parts left over after
        // them. For example, 1 day 3 h 20 min left gives "1天3小时20分".
        var days = (long)remain.TotalDays;
        var hours = remain.Hours;
        var minutes = remain.Minutes;
        if (days > 0)
        {
            return $"{days}天{hours}小时{minutes}分";
        }

        if (hours > 0)
        {
            return $"{hours}小时{minutes}分";
        }

        return $"{minutes}分";
    }

    /// <summary>
    /// Shows only the largest unit (days, else hours, else minutes) and "--" when there is no
    /// expiry or it has passed.
    /// </summary>
    private static string FormatMeVipRemainingTime(long expiredAt)
    {
        if (expiredAt <= 0)
        {
            return "--";
        }

        var time = expiredAt >= 1000000000000
            ? DateTimeOffset.FromUnixTimeMilliseconds(expiredAt)
            : DateTimeOffset.FromUnixTimeSeconds(expiredAt);
        var remain = time - DateTimeOffset.Now;
        if (remain <= TimeSpan.Zero)
        {
            return "--";
        }

        var days = (long)remain.TotalDays;
        if (days > 0)
        {
            return $"{days}天";
        }

        if (remain.Hours <= 0)
        {
            // Math.Max keeps a remainder under one minute from showing zero; 40 seconds left
            // prints "1分".
            return $"{Math.Max(1, remain.Minutes)}分";
        }

        return $"{remain.Hours}小时";
    }

    private static string FormatVipDate(long expiredAt)
    {
        if (expiredAt <= 0)
        {
            return "--/--/--";
        }

        // The same seconds/milliseconds rule as FormatVipRemainingTime, converted to local time.
        var time = expiredAt >= 1000000000000
            ? DateTimeOffset.FromUnixTimeMilliseconds(expiredAt)
            : DateTimeOffset.FromUnixTimeSeconds(expiredAt);
        return time.LocalDateTime.ToString("yyyy/MM/dd");
    }

    private static bool HasNewVersion()
    {
        // Equal codes mean no update is available.
        return TorlaVikStorage.State.LatestVersion > CurrentWindowsVersionCode;
    }

    private static int ParseVersionCode(string version)
    {
        // Every non-digit is removed before parsing, so "1.2.3" becomes 123. Null input, input
        // with no digits, or a digit run too large for int gives 0.
        var digits = Regex.Replace(version ?? string.Empty, @"\D", string.Empty);
        return int.TryParse(digits, out var code) ? code : 0;
    }

    private void CloseVipSvipNotice()
    {
        VipSvipNoticeVisible = false;
    }

    private void BuySvip()
    {
        SwitchBuyLevel(2);
    }

    private void BuyVip()
    {
        SwitchBuyLevel(1);
    }

    private void CloseSign()
    {
        SignDialogVisible = false;
    }

    private void CustomerService()
    {
        OpenCustomer(string.Empty);
    }

    private void OnlineCustomer()
    {
        OpenCustomer("在线客服");
    }

    private void OpenServicePage()
    {
        SelectedTabIndex = 1;
    }

    private void CloseOrderSubPage()
    {
        // Order detail polling stops before the sub page closes.
        StopOrderDetailPolling();
        // If the coupon picker is left while coupons are loaded but none can be selected, the
        // matched coupon and list are cleared and the buy action is refreshed.
        if (SubPageKey == "couponSelect" && Coupons.Count > 0 && SelectableCoupons.Count == 0)
        {
            MatchedCoupon = null;
            Coupons.Clear();
            UpdateBuyAction(false);
        }

        SubPageVisible = false;
        SubPageKey = string.Empty;
    }

    private async Task OpenDeviceSubPageAsync()
    {
        await LoadOrdersAsync(1, true);
    }

    private async Task OpenActivationSubPageAsync()
    {
        await LoadOrdersAsync(2, true);
    }

    private async Task OpenOrderDetailAsync(TorlaVikOrderItem item)
    {
        await OpenOrderDetailAsync(item.OrderId);
    }

    private async Task LoadCouponPageAsync(string value)
    {
        // A page string that is not a number falls back to page 1.
        await LoadCouponPageAsync(int.TryParse(value, out var page) ? page : 1, true);
    }

    private void ChangeRoutingMode()
    {
        UpdateRoutingDialogState();
        RoutingModeDialogVisible = true;
    }

    private void CloseRoutingDialog()
    {
        RoutingModeDialogVisible = false;
    }

    private void CloseConnectionTest()
    {
        ConnectionTestVisible = false;
    }

    private void ClosePreConnectionDiagnostic()
    {
        // While the diagnostic is still loading, the dialog stays open.
        if (PreConnectionDiagnosticLoading)
        {
            return;
        }

        PreConnectionDiagnosticVisible = false;
    }

    private void ToggleAuthAgree()
    {
        AuthAgree = !AuthAgree;
    }

    private void RequestDeleteDevice(TorlaVikDeviceItem? x)
    {
        // A null item is passed on as id 0; the second argument is 1 for devices and 2 for
        // activations.
        ShowDeleteConfirm(x?.Id ?? 0, 1);
    }

    private void RequestDeleteActivation(TorlaVikActivationItem? x)
    {
        ShowDeleteConfirm(x?.Id ?? 0, 2);
    }

    private void CancelDeleteConfirm()
    {
        DeleteConfirmVisible = false;
    }

    private void BuySvipForNodeLimit()
    {
        SwitchNodeLevel(2);
    }

    private void BuyVipForNodeLimit()
    {
        SwitchNodeLevel(1);
    }

    private void BindToggleAction(bool connected)
    {
        ConnectButtonText = connected ? "断开连接" : "一键连接";
        ConnectButtonImage = connected
            ? "/Resources/TorlaVik/home_disconnect.png"
            : "/Resources/TorlaVik/home_connect.png";
        SelectedNodeDelayText = connected ? "连接检测" : "问题检测";
    }

    private void OnNodeSelected(TorlaVikNodeItem node)
    {
        // The name and the flag each fall back to a fixed default when the node is null or that
        // field is empty.
        SelectedNodeName = node != null && node.Name.IsNotEmpty() ? node.Name : "美国- [userlocked]";
        SelectedNodeFlagSource = node != null && node.FlagSource.IsNotEmpty()
            ? node.FlagSource
            : "/Resources/TorlaVik/flag_default.png";
        SelectedNodeDelayText = IsConnected ? "连接检测" : "问题检测";
    }

    /// <summary>
    /// The mode is saved before UpdateRoutingDialogState runs, so the refresh comes after
    /// persistence. Being async void, the caller gets control back at the await.
    /// </summary>
    private async void RouteChanged(string mode)
    {
        TorlaVikStorage.State.RouteMode = mode;
        await TorlaVikStorage.SaveAsync();
        UpdateRoutingDialogState();
    }

    private void PlanChanged((TorlaVikPlanItem Plan, int Level) args)
    {
        UpdateBuyAction(true);
    }

    private void AuthAgreeChanged(bool agree)
    {
        AgreeIcon = agree ? "/Resources/TorlaVik/login_checked.png" : "/Resources/TorlaVik/login_check.png";
    }

    private void BalanceSelectedPaymentChanged((string Amount, TorlaVikWithdrawRule Rule, string Icon) args)
    {
        UpdateBalanceAmountSuffix();
    }

    private void TabChanged(int index)
    {
        // Every overlay dialog is closed so none carries over to the new tab; tab 1 also applies
        // the default buy level.
        SignDialogVisible = false;
        CouponRewardVisible = false;
        RoutingModeDialogVisible = false;
        ConnectionTestVisible = false;
        PreConnectionDiagnosticVisible = false;
        VipSvipNoticeVisible = false;
        if (index == 1)
        {
            ApplyDefaultBuyLevelIfNeeded();
        }

        MaybeShowGuideForCurrentTab();
    }

    private void TabIndexChanged(int index)
    {
        // The refresh is called without awaiting, so this handler returns at once.
        RefreshUserInfoForTabAsync(index);
    }
}

public sealed partial class TorlaVikNodeItem : MyReactiveObject
{
    [Reactive] public partial bool IsSelected { get; set; }
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int DelayMs { get; init; }
    public bool Free { get; init; }
    public string FlagUrl { get; init; } = string.Empty;
    public int Level { get; init; }
    /// <summary>
    /// Shows the raw millisecond number followed by the literal suffix "m/s".
    /// </summary>
    public string DelayText => $"{DelayMs}m/s";
    public string FlagSource => FlagUrl.IsNotEmpty() ? FlagUrl : "/Resources/TorlaVik/flag_default.png";
    /// <summary>
    /// Level 1 gets one tag color and every other level gets the other.
    /// </summary>
    public string FreeTagBg => Level == 1 ? "#50DEC6" : "#D8B25A";
    public string SelectIcon => IsSelected ? "/Resources/TorlaVik/node_list_click.png" : string.Empty;
    public string DelayColor => IsSelected ? "#24B694" : "#1A1C32";
}

/// <summary>
/// Immutable snapshot of the user's account figures, set only at construction.
/// </summary>
public sealed class TorlaVikUserProfile
{
    public double Balance { get; init; }
    public int TotalTeam { get; init; }
    public int CouponCount { get; init; }
    public int VipLevel { get; init; }
    public string Email { get; init; } = string.Empty;
    public string InviteCode { get; init; } = string.Empty;
    public long ExpiredAt { get; init; }
}

public sealed class TorlaVikPlanItem
{
    public int Id { get; init; }
    /// <summary>
    /// The "0.##" format drops trailing zeros, so 12.50 shows "12.5" and 30 shows "30"; a
    /// non-positive price shows "0".
    /// </summary>
    public string PriceText => Price > 0 ? Price.ToString("0.##") : "0";
    /// <summary>
    /// Empty when OriginalPrice is not positive, so no struck-through price text appears.
    /// </summary>
    public string OriginalPriceText => OriginalPrice > 0 ? OriginalPrice.ToString("0.##") : string.Empty;
    public double OriginalPrice { get; init; }
    public double Price { get; init; }
    public int Days { get; init; }
    public bool Recommend { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public int DeviceNum { get; init; }
    public int PlanDeviceNum { get; init; }
    public int MaxDeviceNum { get; init; }
    /// <summary>
    /// Built from PlanDeviceNum, not DeviceNum or MaxDeviceNum; empty when that count is zero.
    /// </summary>
    public string DeviceText => PlanDeviceNum > 0 ? $"{PlanDeviceNum}台设备" : string.Empty;
    public string GiftText => Days > 0 ? $"{Days}天" : string.Empty;
    public string DescText => Content.IsNotEmpty() ? Content : "畅享高速网络";
    public double DevicePrice { get; init; }
    public int Level { get; init; }
}
