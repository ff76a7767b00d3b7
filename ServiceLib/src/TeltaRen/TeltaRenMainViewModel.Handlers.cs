/*
 * Turns account, order and connection state into display text and reacts to user actions for the
 * main view model. The VIP formatters accept an expiry as Unix seconds or milliseconds and render
 * it as a date or a remaining span. The one-line handlers mostly flip visibility flags or forward
 * to shared helpers such as SwitchBuyLevel, OpenCustomer and ShowDeleteConfirm. ConfirmPayAsync
 * submits a balance recharge or a plan order and opens the resulting order detail.
 * StartOrderDetailPolling then refreshes that detail on a background loop, marshalling each result
 * to the main thread, until the order leaves status 1 or the user leaves the page.
 */
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using DynamicData;
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.ViewModels;

namespace ServiceLib.TeltaRen;

public sealed partial class TeltaRenMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Fills the home VIP card. Level 2 with source type 2 is labelled as trial time; other
    /// combinations get the plain remaining-time label.
    /// </summary>
    private void BindHomeVipInfo(int vipLevel, long expiredAt, int sourceType)
    {
        var currentVip = vipLevel switch
        {
            1 => "VIP 高级会员",
            2 => "SVIP 超级会员",
            _ => "普通会员"
        };

        HomeVipTitle = currentVip;
        HomeVipRemainLabel = vipLevel == 2 && sourceType == 2 ? "剩余体验时间：" : "剩余时间：";
        HomeVipRemainText = FormatVipRemainingTime(expiredAt);
        HomeVipExpireDateText = FormatVipDate(expiredAt);
    }

    /// <summary>
    /// Clears Questions before adding, so repeated calls leave exactly these four entries.
    /// </summary>
    private void BindDefaultQuestions()
    {
        Questions.Clear();
        Questions.AddRange(new[]
        {
            new TeltaRenQuestionItem { Title = "充值不了怎么处理？" },
            new TeltaRenQuestionItem { Title = "节点连接没网络怎么办？" },
            new TeltaRenQuestionItem { Title = "充值没到账怎么办？" },
            new TeltaRenQuestionItem { Title = "节点速度慢怎么办？" }
        });
    }

    /// <summary>
    /// Levels other than 1 and 2 fall to the not-subscribed text. A date suffix is added only when
    /// both the level and expiredAt are positive, and expiredAt is read as Unix seconds here.
    /// </summary>
    private static string BuildVipText(int vipLevel, long expiredAt)
    {
        var vipText = vipLevel switch
        {
            1 => "VIP",
            2 => "SVIP",
            _ => "未开通会员"
        };
        if (vipLevel <= 0 || expiredAt <= 0)
        {
            return vipText;
        }

        var dateTime = DateTimeOffset.FromUnixTimeSeconds(expiredAt).LocalDateTime;
        return $"{vipText} 到期 {dateTime:yyyy/MM/dd}";
    }

    /// <summary>
    /// Type 2 describes a cash red packet in yuan; every other type describes membership minutes,
    /// e.g. prefix "签到", type 1, value 30 gives "签到30分钟会员时长".
    /// </summary>
    private static string BuildSignRewardDesc(string prefix, int type, int value)
    {
        return type == 2 ? $"{prefix}{value}元红包" : $"{prefix}{value}分钟会员时长";
    }

    private static string FormatVipRemainingTime(long expiredAt)
    {
        if (expiredAt <= 0)
        {
            return "体验时间已过期";
        }

        // Values of 10^12 and above are treated as milliseconds, smaller ones as seconds;
        // 1_700_000_000 and 1_700_000_000_000 resolve to the same instant.
        var expireTime = expiredAt >= 1_000_000_000_000L
            ? DateTimeOffset.FromUnixTimeMilliseconds(expiredAt)
            : DateTimeOffset.FromUnixTimeSeconds(expiredAt);
        var remain = expireTime - DateTimeOffset.Now;
        if (remain <= TimeSpan.Zero)
        {
            return "体验时间已过期";
        }

        if (remain.TotalMinutes < 1)
        {
            return "即将过期";
        }

        // Days are truncated from TotalDays while hours and minutes are the remainder components,
        // e.g. 1 day 2 h 30 min 40 s gives "1天2小时30分". A span under an hour but at least a minute
        // shows minutes only.
        var days = (long)remain.TotalDays;
        var hours = remain.Hours;
        var minutes = remain.Minutes;
        return days > 0 ? $"{days}天{hours}小时{minutes}分" : hours > 0 ? $"{hours}小时{minutes}分" : $"{minutes}分";
    }

    /// <summary>
    /// Shows only the largest non-zero unit. Anything under an hour is rounded up to at least one
    /// minute, so 30 seconds left gives "1分", and a missing or past expiry gives "--".
    /// </summary>
    private static string FormatMeVipRemainingTime(long expiredAt)
    {
        if (expiredAt <= 0)
        {
            return "--";
        }

        var expireTime = expiredAt >= 1_000_000_000_000L
            ? DateTimeOffset.FromUnixTimeMilliseconds(expiredAt)
            : DateTimeOffset.FromUnixTimeSeconds(expiredAt);
        var remain = expireTime - DateTimeOffset.Now;
        if (remain <= TimeSpan.Zero)
        {
            return "--";
        }

        var days = (long)remain.TotalDays;
        if (days > 0)
        {
            return $"{days}天";
        }

        return remain.Hours > 0 ? $"{remain.Hours}小时" : $"{Math.Max(1, remain.Minutes)}分";
    }

    private static string FormatVipDate(long expiredAt)
    {
        if (expiredAt <= 0)
        {
            return "--/--/--";
        }

        var expireTime = expiredAt >= 1_000_000_000_000L
            ? DateTimeOffset.FromUnixTimeMilliseconds(expiredAt)
            : DateTimeOffset.FromUnixTimeSeconds(expiredAt);
        // The date is shown in local time, so the same timestamp can fall on a different day in
        // another time zone.
        return expireTime.LocalDateTime.ToString("yyyy/MM/dd");
    }

    private static bool HasNewVersion()
    {
        return TeltaRenStorage.State.LatestVersion > CurrentWindowsVersionCode;
    }

    /// <summary>
    /// Strips every non-digit and parses the rest, e.g. "v1.2.3" becomes 123. Null, digit-free
    /// input or a number too large for int yields 0.
    /// </summary>
    private static int ParseVersionCode(string? version)
    {
        return int.TryParse(Regex.Replace(version ?? string.Empty, @"\D", string.Empty), out var code) ? code : 0;
    }

    private void CloseVipSvipNotice() => VipSvipNoticeVisible = false;
    private void SelectSvipBuyLevel() => SwitchBuyLevel(2);
    private void SelectVipBuyLevel() => SwitchBuyLevel(1);
    private void CloseSignDialog() => SignDialogVisible = false;
    private void OpenCustomerService() => OpenCustomer(string.Empty);
    private void OpenOnlineCustomerService() => OpenCustomer("在线客服");
    private void GoToBuyTab() => SelectedTabIndex = 1;

    /// <summary>
    /// Polling is stopped before the page is hidden so the loop does not keep fetching a detail
    /// nobody sees.
    /// </summary>
    private void CloseSubPage()
    {
        StopOrderDetailPolling();
        // Leaving the coupon picker when coupons were loaded but none is selectable drops the
        // matched coupon and the list, then refreshes the buy action with false.
        if (SubPageKey == "couponSelect"
            && Coupons.Count > 0
            && SelectableCoupons.Count == 0)
        {
            MatchedCoupon = null;
            Coupons.Clear();
            UpdateBuyAction(false);
        }

        SubPageVisible = false;
        SubPageKey = string.Empty;
    }

    private async Task LoadOrdersFirstTabAsync() => await LoadOrdersAsync(1, true);
    private async Task LoadOrdersSecondTabAsync() => await LoadOrdersAsync(2, true);
    private async Task OpenOrderItemAsync(TeltaRenOrderItem item) => await OpenOrderDetailAsync(item.OrderId);
    /// <summary>
    /// Non-numeric page text falls back to page 1.
    /// </summary>
    private async Task LoadCouponPageFromTextAsync(string value) => await LoadCouponPageAsync(int.TryParse(value, out var page) ? page : 1, true);
    private void OpenRoutingModeDialog()
    {
        UpdateRoutingDialogState();
        RoutingModeDialogVisible = true;
    }

    private void CloseRoutingModeDialog() => RoutingModeDialogVisible = false;
    private void CloseConnectionTest() => ConnectionTestVisible = false;
    private void ToggleAuthAgree() => AuthAgree = !AuthAgree;
    /// <summary>
    /// A null item maps to id 0; the second argument is 1 for devices and 2 for activations.
    /// </summary>
    private void ConfirmDeleteDevice(TeltaRenDeviceItem x) => ShowDeleteConfirm(x?.Id ?? 0, 1);
    private void ConfirmDeleteActivation(TeltaRenActivationItem x) => ShowDeleteConfirm(x?.Id ?? 0, 2);
    private void CloseDeleteConfirm() => DeleteConfirmVisible = false;
    private void SelectSvipNodeLevel() => SwitchNodeLevel(2);
    private void SelectVipNodeLevel() => SwitchNodeLevel(1);

    private void OnConnectedChanged(bool connected)
    {
        ConnectButtonText = connected ? "断开连接" : "一键连接";
        ConnectButtonImage = connected ? "/Resources/TeltaRen/home_disconnect.png" : "/Resources/TeltaRen/home_connect.png";
        SelectedNodeDelayText = connected ? "连接检测" : "未连接";
    }

    private void OnSelectedNodeChanged(TeltaRenNodeItem? node)
    {
        // Falls back to default text and the default flag when the node is null or its field is
        // empty.
        SelectedNodeName = node?.Name.IsNotEmpty() == true ? node.Name : "美国- [userlocked]";
        SelectedNodeFlagSource = node?.FlagSource.IsNotEmpty() == true ? node.FlagSource : "/Resources/TeltaRen/flag_default.png";
        SelectedNodeDelayText = IsConnected ? "连接检测" : "未连接";
    }

    private async void OnRouteModeChanged(string mode)
    {
        // The mode is persisted before the dialog state is refreshed.
        TeltaRenStorage.State.RouteMode = mode;
        await TeltaRenStorage.SaveAsync();
        UpdateRoutingDialogState();
    }

    private void OnBuySelectionChanged((TeltaRenPlanItem plan, int deviceCount) _) => UpdateBuyAction(true);
    private void OnAuthAgreeChanged(bool agree) => AgreeIcon = agree ? "/Resources/TeltaRen/login_checked.png" : "/Resources/TeltaRen/login_check.png";
    private void OnBalanceWithdrawChanged((string balanceAmount, TeltaRenWithdrawRule rule, string sourceKey) _) => UpdateBalanceAmountSuffix();

    /// <summary>
    /// Any tab switch closes all five overlays. Index 1, the index GoToBuyTab selects, also applies
    /// the default buy level before the guide check.
    /// </summary>
    private void OnSelectedTabChanged(int index)
    {
        SignDialogVisible = false;
        CouponRewardVisible = false;
        RoutingModeDialogVisible = false;
        ConnectionTestVisible = false;
        VipSvipNoticeVisible = false;
        if (index == 1)
        {
            ApplyDefaultBuyLevelIfNeeded();
        }
        MaybeShowGuideForCurrentTab();
    }

    private void OnSelectedTabRefresh(int index) => RefreshUserInfoForTabAsync(index);

    private async Task ConfirmPayAsync()
    {
        // PayLoading blocks a second submission while one is in flight; the finally block always
        // clears it, including after early returns.
        if (PayLoading)
        {
            return;
        }

        PayLoading = true;
        try
        {
            if (PayConfirmIsBalanceRecharge)
            {
                // The amount must parse as a positive double after trimming, e.g. " 50 " is
                // accepted and "0" is rejected.
                if (!double.TryParse(FormAmount.Trim(), out var rechargeAmount) || rechargeAmount <= 0)
                {
                    StatusText = "充值金额不正确";
                    return;
                }
                if (SelectedPayment == null)
                {
                    StatusText = "请选择支付方式";
                    return;
                }

                var rechargeUrl = await _service.SubmitBalanceRechargeAsync(rechargeAmount, SelectedPayment);
                // An empty result from the recharge call ends with a success message instead of
                // opening a detail page.
                if (rechargeUrl.IsNullOrEmpty())
                {
                    StatusText = "提交成功";
                    return;
                }

                await OpenOrderDetailAsync(rechargeUrl);
            }
            else
            {
                if (SelectedPlan == null)
                {
                    StatusText = "请选择套餐";
                    return;
                }

                // Balance payment uses a synthetic item with Id 0 and PayType "balance" instead of
                // the user's selected method.
                var payment = IsBalancePaymentSelected
                    ? new TeltaRenPaymentItem { Id = 0, Name = "余额支付", PayType = "balance" }
                    : SelectedPayment;
                if (payment == null)
                {
                    StatusText = "请选择支付方式";
                    return;
                }

                var orderNo = await _service.SubmitPlanOrderAsync(SelectedPlan, BuyDeviceCount, MatchedCoupon, payment);
                await OpenOrderDetailAsync(orderNo);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(TeltaRenMainViewModel) + "." + nameof(ConfirmPayAsync), ex);
            StatusText = ex.Message.IsNotEmpty() ? ex.Message : "支付失败";
        }
        finally
        {
            PayLoading = false;
        }
    }

    private void StartOrderDetailPolling(string orderId)
    {
        // A new loop starts only while _orderDetailPollingCts is null, so at most one poll runs
        // through this path.
        if (_orderDetailPollingCts != null)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _orderDetailPollingCts = cts;
        var token = cts.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Waits 5 seconds per round; cancelling the token interrupts the wait with
                    // OperationCanceledException, which ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                    // The loop also exits on its own once the detail page is closed or a different
                    // order is shown.
                    if (token.IsCancellationRequested
                        || SubPageKey != "orderDetail"
                        || CurrentOrderId != orderId)
                    {
                        break;
                    }

                    var orderDetail = await _service.GetOrderDetailAsync(orderId);
                    if (orderDetail != null)
                    {
                        // The property update runs on the main thread scheduler. Any status other
                        // than 1 stops further polling.
                        _ = RxSchedulers.MainThreadScheduler.Schedule(orderDetail, (_, item) =>
                        {
                            CurrentOrderDetail = item;
                            if (item.Status != 1)
                            {
                                StopOrderDetailPolling();
                            }
                            return Disposable.Empty;
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Logging.SaveLog(nameof(TeltaRenMainViewModel) + ".OrderDetailPolling", ex);
                }
            }
        }, token);
    }
}
