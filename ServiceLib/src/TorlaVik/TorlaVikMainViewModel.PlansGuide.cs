/*
 * Drives the connection-test and diagnostic panels, the question list, plan pricing with coupons
 * and the VIP-to-SVIP upgrade estimate, daily sign-in, link opening, the onboarding guide overlay
 * and the update prompt. Async handlers call `_service` and write the outcome into bound
 * properties, with `finally` blocks clearing loading or busy flags. Pricing runs one way:
 * `SelectPlan` sets the device count, then `UpdateBuyAction` builds a subtotal with
 * `CalculateSubtotal`, picks a coupon through `IsCouponUsable` and `FindBestCoupon`, and applies
 * `CalculateDiscount`. The guide shares `_activeGuide` and `_guideStepIndex` across `StartGuide`,
 * `UpdateGuideStep`, `UpdateGuideLayout` and `NextGuideAsync`, and `CompleteGuideAsync` persists
 * the shown flags in `TorlaVikStorage.State`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unit = ReactiveUI.Primitives.RxVoid;
using Disposable = ReactiveUI.Primitives.Disposables.Scope;
using System.Threading.Tasks;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;

namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    /// <summary>
    /// While disconnected this hands off to the pre-connection diagnostic instead. Otherwise it
    /// runs the TCP and real-ping probes in parallel and awaits both.
    /// `RunPreConnectionDiagnosticAsync` redirects back here when connected, so each method routes
    /// to the other on the opposite `IsConnected` value.
    /// </summary>
    private async Task OpenConnectionTestAsync()
    {
        if (!IsConnected)
        {
            PreConnectionDiagnosticVisible = true;
            await RunPreConnectionDiagnosticAsync();
            return;
        }

        // Both readouts are reset to the loading text before the panel is shown, so results from
        // an earlier run never appear.
        ConnectionTcpText = "检测中...";
        ConnectionRealText = "检测中...";
        ConnectionDiagnosticText = string.Empty;
        ConnectionTcpLoading = true;
        ConnectionRealLoading = true;
        ConnectionTestVisible = true;

        // The probe runs on the thread pool, and its bound properties are set through
        // `MainThreadScheduler`. Each probe catches its own exceptions, so the `WhenAll` below
        // does not fault because of them.
        var tcpTask = Task.Run(async () =>
        {
            try
            {
                var latency = await _service.TestCurrentNodeTcpAsync();
                RxSchedulers.MainThreadScheduler.Schedule(latency, (_, value) =>
                {
                    ConnectionTcpLoading = false;
                    // A null latency means the node data is incomplete and a negative value means
                    // failure. Zero counts as success and shows "0ms".
                    ConnectionTcpText = value is null ? "节点信息不完整" : value >= 0 ? $"{value}ms" : "失败";
                    return Disposable.Empty;
                });
            }
            catch (Exception ex)
            {
                Logging.SaveLog("TorlaVikMainViewModel.ConnectionTcp", ex);
                RxSchedulers.MainThreadScheduler.Schedule(Unit.Default, (_, _) =>
                {
                    ConnectionTcpLoading = false;
                    ConnectionTcpText = "失败";
                    return Disposable.Empty;
                });
            }
        });

        var realTask = Task.Run(async () =>
        {
            try
            {
                var latency = await _service.TestCurrentNodeRealPingAsync();
                RxSchedulers.MainThreadScheduler.Schedule(latency, (_, value) =>
                {
                    ConnectionRealLoading = false;
                    // Unlike the TCP probe, a real-ping result of zero is shown as failure; only
                    // positive values count.
                    ConnectionRealText = value > 0 ? $"{value}ms" : "失败";
                    return Disposable.Empty;
                });
            }
            catch (Exception ex)
            {
                Logging.SaveLog("TorlaVikMainViewModel.ConnectionReal", ex);
                RxSchedulers.MainThreadScheduler.Schedule(Unit.Default, (_, _) =>
                {
                    ConnectionRealLoading = false;
                    ConnectionRealText = "失败";
                    return Disposable.Empty;
                });
            }
        });

        await Task.WhenAll(tcpTask, realTask);
    }

    private async Task RunNetworkDiagnosticAsync()
    {
        // The result text reports whether an issue was found and whether its report was sent or
        // saved for later. The loading flag is cleared in `finally`, so it also drops after a
        // failure.
        ConnectionDiagnosticLoading = true;
        ConnectionDiagnosticText = "正在分析网络问题...";
        try
        {
            var result = await _service.DiagnoseCurrentConnectionAsync();
            ConnectionDiagnosticText = result.HasIssue
                ? $"发现问题：{result.PrimaryMessage}（{(result.ReportSucceeded ? "已上报" : "已保存，等待补报")}）"
                : "未发现影响联网的异常。";
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikMainViewModel.NetworkDiagnostic", ex);
            ConnectionDiagnosticText = "问题检测未完成，请稍后重试。";
        }
        finally
        {
            ConnectionDiagnosticLoading = false;
        }
    }

    private async Task RunPreConnectionDiagnosticAsync()
    {
        // The loading flag doubles as a re-entry guard, so a second trigger during a running check
        // is ignored.
        if (PreConnectionDiagnosticLoading)
            return;

        if (IsConnected)
        {
            PreConnectionDiagnosticVisible = false;
            await OpenConnectionTestAsync();
            return;
        }

        PreConnectionDiagnosticVisible = true;
        PreConnectionDiagnosticLoading = true;
        PreConnectionDiagnosticStageText = "正在准备连接前检测...";
        PreConnectionDiagnosticResultText = string.Empty;

        try
        {
            // The core is initialised before the diagnose-and-repair call. Each progress message
            // from the service is written straight to the stage text, and the callback returns a
            // completed task so it never delays the service.
            await EnsureCoreInitializedAsync();
            var result = await _service.DiagnoseAndRepairPreConnectionAsync(message =>
            {
                PreConnectionDiagnosticStageText = message;
                return Task.CompletedTask;
            });

            PreConnectionDiagnosticResultText = FormatPreConnectionDiagnosticResult(result);
            // There are three outcomes: no issue, issues that were all resolved, or issues that
            // remain.
            PreConnectionDiagnosticStageText = result.HasIssue
                ? result.AllResolved ? "检测完成，发现的问题已处理" : "检测完成，仍有问题需要处理"
                : "检测完成";
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikMainViewModel.PreConnectionDiagnostic", ex);
            PreConnectionDiagnosticStageText = "检测未完成";
            PreConnectionDiagnosticResultText = "问题检测未完成：" + ex.Message + "\n\n请稍后重新检测。";
        }
        finally
        {
            PreConnectionDiagnosticLoading = false;
            // Connection state is re-read from the core because the repair step may have changed
            // it. The node label is then chosen from the refreshed `IsConnected`.
            SyncConnectionStateFromCore();
            SelectedNodeDelayText = IsConnected ? "连接检测" : "问题检测";
        }
    }

    /// <summary>
    /// Each evidence item gets a numbered line. Next comes its repair result if that is non-empty,
    /// or else a "check your settings" line, but only when no repair was attempted; an attempted
    /// repair with an empty result adds nothing. Blank lines separate items but do not follow the
    /// last one, and the report and resolution lines close the text. For example, two items give
    /// "问题 1", a blank line, "问题 2", a blank line, then the two closing lines.
    /// </summary>
    private static string FormatPreConnectionDiagnosticResult(TorlaVikPreConnectionDiagnosticResult result)
    {
        if (!result.HasIssue)
            return "未发现连接前异常，可以重新点击“一键连接”。";

        var lines = new List<string>();
        for (var i = 0; i < result.Evidence.Count; i++)
        {
            var item = result.Evidence[i];
            lines.Add($"问题 {i + 1}：{item.Message}");
            if (item.RepairResult.IsNotEmpty())
            {
                lines.Add("处理结果：" + item.RepairResult);
            }
            else if (!item.RepairAttempted)
            {
                lines.Add("处理结果：此问题需要用户检查网络或系统设置。");
            }

            if (i < result.Evidence.Count - 1)
                lines.Add(string.Empty);
        }

        lines.Add(string.Empty);
        lines.Add(result.ReportSucceeded ? "检测与处理结果已上报。" : "当前无法上报，结果已保存，将在网络恢复后自动补报。");
        lines.Add(result.AllResolved ? "相关问题已解决，请重新点击“一键连接”。" : "仍有未解决的问题，请按上面的处理结果操作后重新检测。");

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// This is accordion behaviour: only the clicked item can end up open. Clicking an open item
    /// sets `opening` false, so every item closes.
    /// </summary>
    private void ToggleQuestion(TorlaVikQuestionItem item)
    {
        var opening = !item.IsExpanded;
        foreach (var question in QuestionItems)
            question.IsExpanded = ReferenceEquals(question, item) && opening;
    }

    /// <summary>
    /// The list is cleared before the fetch so stale entries are not shown while it awaits. Remote
    /// questions are used when any arrive, and otherwise the local `Questions` list is used. Only
    /// the entry at `index` is expanded, and an out-of-range index expands none.
    /// </summary>
    private async Task OpenQuestionAtAsync(int index)
    {
        SubPageKey = "questions";
        SubPageTitle = "常见问题";
        SubPageVisible = true;
        QuestionItems.Clear();
        var remoteQuestions = await _service.GetQuestionsAsync();
        var questionSource = remoteQuestions.Count > 0 ? remoteQuestions : Questions.ToList();
        for (var i = 0; i < questionSource.Count; i++)
            questionSource[i].IsExpanded = i == index;
        QuestionItems.AddRange(questionSource);
    }

    private void RenderDisplayPlans()
    {
        DisplayPlans.Clear();
        // Shows at most three plans of the current `BuyLevel`. When that level has none, it falls
        // back to the first three plans of any level.
        var current = Plans.Where(x => x.Level == BuyLevel).Take(3).ToList();
        if (current.Count == 0)
            current = Plans.Take(3).ToList();

        DisplayPlans.AddRange(current.Select(x => new TorlaVikPlanCard { Plan = x }));
        var selected = DisplayPlans.FirstOrDefault();
        if (selected is not null)
        {
            // The first card is selected automatically. With no plans at all the selection is
            // cleared and `UpdateBuyAction` shows its default text.
            SelectPlan(selected);
        }
        else
        {
            SelectedPlan = null;
            UpdateBuyAction();
        }
    }

    private void SelectPlan(TorlaVikPlanCard card)
    {
        // The manual-coupon flag and the coupon are cleared so that `UpdateBuyAction` picks the
        // best coupon for the new plan.
        _couponSelectedManually = false;
        MatchedCoupon = null;
        foreach (var item in DisplayPlans)
            item.IsSelected = ReferenceEquals(item, card);
        SelectedPlan = card.Plan;
        // The device count starts at the plan's `DeviceNum`, with a minimum of 1.
        // `CalculateSubtotal` counts included devices from `PlanDeviceNum` instead.
        BuyDeviceCount = Math.Max(1, card.Plan.DeviceNum);
        UpdateBuyAction();
    }

    private void IncreaseDevice()
    {
        // With no plan, or a non-positive `MaxDeviceNum`, the ceiling is 10.
        var max = SelectedPlan?.MaxDeviceNum > 0 ? SelectedPlan.MaxDeviceNum : 10;
        BuyDeviceCount = Math.Min(max, BuyDeviceCount + 1);
    }

    private void DecreaseDevice()
    {
        // The floor is the plan's `DeviceNum`, or 1 when there is no plan or the value is not
        // positive.
        var floor = SelectedPlan?.DeviceNum > 0 ? SelectedPlan.DeviceNum : 1;
        BuyDeviceCount = Math.Max(floor, BuyDeviceCount - 1);
    }

    private async Task BuyNowAsync()
    {
        var plan = SelectedPlan;
        if (plan is null)
        {
            StatusText = "请选择套餐";
            return;
        }

        // `IsBusy` blocks double purchases. The `finally` resets it even on the early return for
        // the upgrade notice.
        if (IsBusy)
            return;
            
        IsBusy = true;
        try
        {
            // A paid VIP buying SVIP sees the upgrade-price notice instead of going to the pay
            // confirmation.
            if (ShouldShowVipUpgradeNotice())
            {
                BindVipSvipNotice(plan);
                VipSvipNoticeVisible = true;
                return;
            }

            await OpenPayConfirmAsync(false, null);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikMainViewModel.BuyNow", ex);
            StatusText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// When `autoMatchCoupon` is true, a manually chosen coupon is kept only while it stays usable;
    /// otherwise the best coupon replaces it. When it is false, no new coupon is picked, and an
    /// unusable one is just dropped.
    /// </summary>
    private void UpdateBuyAction(bool autoMatchCoupon = true)
    {
        var plan = SelectedPlan;
        if (plan is null)
        {
            BuyActionName = "季付套餐";
            BuyActionPrice = "198";
            BuyCouponName = "暂无可用优惠券";
            BuyCouponDeductText = string.Empty;
            BuyCouponAmountOpacity = 0;
            BuyDeviceTitle = BuyLevel == 2 ? "设备数量 (SVIP默认2台)" : "设备数量";
            BuyDeviceDesc = "新增每台设备20元，可以多设备使用";
            return;
        }

        BuyActionName = plan.Name.IsNotEmpty() ? plan.Name : "季付套餐";
        // The title shows `PlanDeviceNum`, treated as at least 1, matching the devices included in
        // `CalculateSubtotal`.
        BuyDeviceTitle = $"设备数量 (默认{Math.Max(1, plan.PlanDeviceNum)}台)";
        BuyDeviceDesc = $"新增每台设备{plan.DevicePrice:0.##}元，可以多设备使用";

        var subtotal = CalculateSubtotal(plan);
        if (autoMatchCoupon)
        {
            if (!_couponSelectedManually || MatchedCoupon is null || !IsCouponUsable(MatchedCoupon, plan, subtotal))
            {
                _couponSelectedManually = false;
                MatchedCoupon = FindBestCoupon(plan, subtotal);
            }
        }
        else if (MatchedCoupon is not null && !IsCouponUsable(MatchedCoupon, plan, subtotal))
        {
            _couponSelectedManually = false;
            MatchedCoupon = null;
        }
        var coupon = MatchedCoupon;
        var discount = CalculateDiscount(plan, subtotal, coupon);
        var finalPrice = Math.Max(0, subtotal - discount);

        // A matched coupon that yields no discount is displayed as "no coupon", but
        // `MatchedCoupon` itself stays set.
        if (coupon is null || discount <= 0)
        {
            BuyCouponName = "暂无可用优惠券";
            BuyCouponDeductText = string.Empty;
            BuyCouponAmountOpacity = 0;
        }
        else
        {
            BuyCouponName = coupon.Name;
            BuyCouponDeductText = $"-{discount:0.##}";
            BuyCouponAmountOpacity = 1;
        }

        BuyActionPrice = finalPrice.ToString("0.##");
    }

    private double CalculateSubtotal(TorlaVikPlanItem plan)
    {
        // Example: a price of 198, `PlanDeviceNum` 2, a device count of 4 and `DevicePrice` 20
        // give 2 extra devices and a subtotal of 238. A `PlanDeviceNum` of 0 counts as 1.
        var packageDevices = Math.Max(1, plan.PlanDeviceNum);
        var extraDevices = Math.Max(0, BuyDeviceCount - packageDevices);
        return plan.Price + (extraDevices * plan.DevicePrice);
    }

    /// <summary>
    /// `OrderByDescending` is stable, so tied discounts keep the earlier coupon in `Coupons`. The
    /// result is null when no coupon is usable.
    /// </summary>
    private TorlaVikCouponItem? FindBestCoupon(TorlaVikPlanItem plan, double subtotal)
    {
        return Coupons
            .Where(coupon => IsCouponUsable(coupon, plan, subtotal))
            .OrderByDescending(coupon => CalculateDiscount(plan, subtotal, coupon))
            .FirstOrDefault();
    }

    private bool IsCouponUsable(TorlaVikCouponItem coupon, TorlaVikPlanItem plan, double subtotal)
    {
        if (coupon.Status != 1 || !coupon.IsUsable)
            return false;

        // During a VIP-to-SVIP upgrade, only coupons with `UseType` 1 are accepted.
        if (ShouldShowVipUpgradeNotice() && coupon.UseType != 1)
            return false;

        // An empty `PlanIds` list means the coupon applies to any plan.
        if (coupon.PlanIds.Count > 0 && !coupon.PlanIds.Contains(plan.Id))
            return false;

        return subtotal >= coupon.RuleValue;
    }

    /// <summary>
    /// These are the same status and plan checks without the upgrade rule. The threshold is
    /// compared with the plan's base `Price`, not a subtotal that includes extra devices.
    /// </summary>
    private static bool IsCouponUsableForPlan(TorlaVikCouponItem coupon, TorlaVikPlanItem plan)
    {
        if (coupon.Status != 1 || !coupon.IsUsable)
            return false;

        if (coupon.PlanIds.Count > 0 && !coupon.PlanIds.Contains(plan.Id))
            return false;

        return plan.Price >= coupon.RuleValue;
    }

    private bool ShouldShowVipUpgradeNotice()
    {
        return TorlaVikStorage.State.UserPaidVipLevel == 1 && BuyLevel == 2;
    }

    /// <summary>
    /// Example: 10 remaining days, a VIP daily rate of 0.50 and an SVIP rate of 1.00 give a
    /// difference of 5.00. Adding a 198 plan with no extra devices makes 203, and a `UseType` 1
    /// coupon worth 10 gives 193. Coupons of other types add no discount here.
    /// </summary>
    private void BindVipSvipNotice(TorlaVikPlanItem plan)
    {
        var remainingDays = CalculateVipRemainingDays();
        var vipDailyPrice = LowestPackageDailyPrice(Plans.Where(x => x.Level == 1));
        var svipDailyPrice = LowestPackageDailyPrice(Plans.Where(x => x.Level == 2));
        var diffPrice = RoundMoney(Math.Max(0, svipDailyPrice - vipDailyPrice) * remainingDays);
        var planPrice = RoundMoney(plan.Price);
        var extraDevicePrice = RoundMoney(Math.Max(0, BuyDeviceCount - Math.Max(1, plan.PlanDeviceNum)) * plan.DevicePrice);
        var subtotal = RoundMoney(diffPrice + planPrice + extraDevicePrice);
        var discount = RoundMoney(MatchedCoupon?.UseType == 1 ? CalculateDiscount(plan, subtotal, MatchedCoupon) : 0);

        VipSvipExpectedPrice = RoundMoney(Math.Max(0, subtotal - discount));
        VipSvipDiffPriceText = $"VIP 剩余时长升级差价：¥{diffPrice:0.##}";
        VipSvipPlanPriceText = extraDevicePrice > 0
            ? $"新购 SVIP 套餐：¥{planPrice:0.##} + ¥{extraDevicePrice:0.##}"
            : $"新购 SVIP 套餐：¥{planPrice:0.##}";
        var discountText = discount > 0 ? $"（优惠券 -{discount:0.##}元）" : string.Empty;
        VipSvipExpectedPriceText = $"预估支付：¥{VipSvipExpectedPrice:0.##}{discountText}";
    }

    private int CalculateVipRemainingDays()
    {
        var paidExpiredAt = TorlaVikStorage.State.UserPaidExpiredAt;
        if (paidExpiredAt <= 0)
            return 0;

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var remainingSeconds = paidExpiredAt - now;
        if (remainingSeconds <= 0)
            return 0;

        // Whole days plus one, so 3.5 days left gives 4 and exactly 2 days gives 3.
        var paidRemainingDays = (int)(remainingSeconds / 86400) + 1;
        var trialExpiredAt = TorlaVikStorage.State.UserTrialExpiredAt;
        // Only an SVIP trial (level 2) with an expiry set is subtracted. The result never goes
        // below zero.
        if (TorlaVikStorage.State.UserTrialVipLevel != 2 || trialExpiredAt <= 0)
            return paidRemainingDays;

        var trialRemainingSeconds = trialExpiredAt - now;
        var trialRemainingDays = trialRemainingSeconds > 0 ? (int)(trialRemainingSeconds / 86400) + 1 : 0;
        return Math.Max(0, paidRemainingDays - trialRemainingDays);
    }

    /// <summary>
    /// Picks the plan with the lowest total price, not the lowest daily rate. For example, 30 days
    /// at 30 and 90 days at 60 yield 1.00. Returns 0 when no plan has positive days and price.
    /// </summary>
    private static double LowestPackageDailyPrice(IEnumerable<TorlaVikPlanItem> plans)
    {
        return plans
            .Where(x => x.Days > 0 && x.Price > 0)
            .OrderBy(x => x.Price)
            .Select(x => RoundMoney(x.Price / x.Days))
            .FirstOrDefault();
    }

    private static double RoundMoney(double value)
    {
        // Midpoints round away from zero, so 0.125 becomes 0.13.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    private static double CalculateDiscount(TorlaVikPlanItem plan, double subtotal, TorlaVikCouponItem? coupon)
    {
        if (coupon is null)
            return 0;

        // For `UseType` 2, `Value` is read as tenths of the price paid: `Value` 8 on a subtotal of
        // 100 gives a discount of 20. Other types subtract `Value` as a fixed amount. The result
        // is clamped to the range from 0 to the subtotal.
        var discount = coupon.UseType == 2
            ? subtotal * (10 - coupon.Value) / 10
            : coupon.Value;

        return Math.Max(0, Math.Min(subtotal, discount));
    }

    /// <summary>
    /// The first call only opens the dialog and refreshes. Later calls close it when the button
    /// already shows the signed state, and otherwise sign in and refresh.
    /// </summary>
    private async Task SignInAsync()
    {
        if (!SignDialogVisible)
        {
            SignDialogVisible = true;
            await RefreshRewardAndMeAsync();
            return;
        }

        if (SignButtonText == "已签到")
        {
            SignDialogVisible = false;
            return;
        }

        var ok = await _service.SignInAsync();
        StatusText = ok ? "签到成功" : "签到失败";
        await RefreshRewardAndMeAsync();
    }

    private void OpenHotSite(TorlaVikHotSiteItem item)
    {
        if (item.Link.IsNullOrEmpty())
        {
            StatusText = "链接为空";
            return;
        }

        OpenExternal(item.Link);
    }

    private void CopyHotSite(TorlaVikHotSiteItem item)
    {
        if (item.Link.IsNullOrEmpty())
        {
            StatusText = "链接为空";
            return;
        }

        StatusText = "复制成功";
    }

    private void OpenExternal(string rawUrl)
    {
        if (rawUrl.IsNullOrEmpty())
            return;

        var url = rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? rawUrl
            : "http://" + rawUrl;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikMainViewModel.OpenExternal", ex);
            StatusText = "无法打开链接";
        }
    }

    private void OpenCustomer()
    {
        OpenCustomer("在线客服");
    }

    /// <summary>
    /// An empty label suppresses the status message when no customer URL is set.
    /// </summary>
    private void OpenCustomer(string label)
    {
        if (CustomerUrl.IsNullOrEmpty())
        {
            if (label.IsNotEmpty())
                StatusText = label + " 功能待接入";
            return;
        }

        OpenExternal(CustomerUrl);
    }

    /// <summary>
    /// Resets all three shown flags and persists them, then returns to the first tab with the
    /// overlay hidden. No guide is started here.
    /// </summary>
    private async Task RestartGuideAsync()
    {
        TorlaVikStorage.State.HomeGuideShown = false;
        TorlaVikStorage.State.RewardGuideShown = false;
        TorlaVikStorage.State.BuyGuideShown = false;
        await TorlaVikStorage.SaveAsync();
        SubPageVisible = false;
        SubPageKey = string.Empty;
        SelectedTabIndex = 0;
        GuideOverlayVisible = false;
    }

    /// <summary>
    /// Never shows a guide; it always hides the overlay and reports false.
    /// </summary>
    private Task<bool> MaybeShowInitialHomeGuideAsync()
    {
        GuideOverlayVisible = false;
        return Task.FromResult(false);
    }

    private void MaybeShowGuideForCurrentTab()
    {
        GuideOverlayVisible = false;
    }

    private void StartGuide(string guide)
    {
        // The guide and step are set before `UpdateGuideStep` so the message and layout are
        // computed for step 0 before the overlay appears.
        _activeGuide = guide;
        _guideStepIndex = 0;
        UpdateGuideStep();
        GuideOverlayVisible = true;
    }

    private void UpdateGuideStep()
    {
        // An unknown or empty guide name has no steps and hides the overlay.
        var steps = GetGuideSteps(_activeGuide);
        if (steps.Length == 0)
        {
            GuideOverlayVisible = false;
            return;
        }

        _guideStepIndex = Math.Clamp(_guideStepIndex, 0, steps.Length - 1);
        GuideMessage = steps[_guideStepIndex];
        GuideSkipVisible = _activeGuide == "home";
        // On the last step, guides other than "home" show the finish text, while "home" keeps the
        // next-step text.
        GuideButtonText = _guideStepIndex >= steps.Length - 1 ? (_activeGuide == "home" ? "下一步" : "完成") : "下一步";
        UpdateGuideLayout();
    }

    /// <summary>
    /// "home" has four steps, "reward" one, "buy" two, and any other name none.
    /// </summary>
    private static string[] GetGuideSteps(string guide)
    {
        return guide switch
        {
            "home" =>
            [
                "点击这里开启连接",
                "点击这里可以切换节点",
                "这里可以购买会员，解锁更多功能",
                "有问题可以联系客服寻求帮助",
            ],
            "reward" =>
            [
                "每日签到可以领取时长奖励",
            ],
            "buy" =>
            [
                "这里可以切换要购买的会员类型",
                "这里可以查看两种会员的权益",
            ],
            _ => [],
        };
    }

    private void UpdateGuideLayout()
    {
        // Each guide and step pair maps to a highlight rectangle in a fixed 430 by 740 layout,
        // plus the tip's top position and whether an arrow is shown. Unmatched pairs use a centred
        // default.
        var (left, top, width, height, tipTop, showArrow) = (_activeGuide, _guideStepIndex) switch
        {
            ("home", 0) => (112d, 170d, 206d, 206d, 418d, true),
            ("home", 1) => (18d, 380d, 394d, 128d, 550d, true),
            ("home", 2) => (18d, 510d, 394d, 108d, 354d, true),
            ("home", 3) => (354d, 7d, 62d, 58d, 108d, true),
            ("reward", 0) => (16d, 132d, 398d, 116d, 290d, true),
            ("buy", 0) => (80d, 86d, 270d, 64d, 192d, true),
            ("buy", 1) => (22d, 350d, 386d, 334d, 196d, false),
            _ => (98d, 260d, 234d, 90d, 390d, true),
        };

        GuideHighlightLeft = left;
        GuideHighlightTop = top;
        GuideHighlightWidth = width;
        GuideHighlightHeight = height;
        // Dim panels cover the area around the highlight. For `("home", 0)` the bottom panel
        // starts at 376 and is 364 tall, and the right panel starts at 318 and is 112 wide.
        GuideDimTopHeight = top;
        GuideDimBottomTop = top + height;
        GuideDimBottomHeight = Math.Max(0, 740 - GuideDimBottomTop);
        GuideDimRightLeft = left + width;
        GuideDimRightWidth = Math.Max(0, 430 - GuideDimRightLeft);
        GuideArrowVisible = showArrow;
        // The arrow sits at the highlight's centre, clamped to the range 20–410; for `("home", 0)`
        // that is 215.
        GuideArrowX = Math.Min(410, Math.Max(20, left + width / 2));
        GuideTipWidth = EstimateGuideTipWidth(GuideMessage);
        // Centres the tip on the arrow and keeps it inside 20–410. It relies on `GuideMessage`
        // already being set, which `UpdateGuideStep` does before calling this method.
        GuideTipLeft = Math.Min(410 - GuideTipWidth, Math.Max(20, GuideArrowX - GuideTipWidth / 2));
        GuideTipTop = tipTop;
        // When the tip starts at least 8 below the highlight, the arrow runs from the highlight's
        // bottom + 8 to `tipTop` − 8. Otherwise it runs from `tipTop` + 56 to the highlight's top
        // − 8. For `("buy", 1)`, 692 exceeds 196, so the arrow spans 252 to 342.
        var placeTipAbove = top + height + 8 <= tipTop;
        GuideArrowY1 = placeTipAbove ? top + height + 8 : tipTop + 56;
        GuideArrowY2 = placeTipAbove ? tipTop - 8 : top - 8;
        var tipY = placeTipAbove ? GuideArrowY1 : GuideArrowY2;
        // The head always points toward the highlight. Invariant formatting keeps "." as the
        // decimal separator in the path data under any culture.
        GuideArrowHeadData = placeTipAbove
            ? FormattableString.Invariant($"M {GuideArrowX} {tipY} L {GuideArrowX - 7} {tipY + 9} L {GuideArrowX + 7} {tipY + 9} Z")
            : FormattableString.Invariant($"M {GuideArrowX} {tipY} L {GuideArrowX - 7} {tipY - 9} L {GuideArrowX + 7} {tipY - 9} Z");
    }

    /// <summary>
    /// Allows 16 per character, capped at 382, plus 36 padding; an 8-character message gives 164.
    /// </summary>
    private static double EstimateGuideTipWidth(string message)
    {
        return Math.Min(382, Math.Max(0, message.Length * 16)) + 36;
    }

    private async Task NextGuideAsync()
    {
        var steps = GetGuideSteps(_activeGuide);
        // Advances until the last step; the next click completes the guide.
        if (_guideStepIndex < steps.Length - 1)
        {
            _guideStepIndex++;
            UpdateGuideStep();
            return;
        }

        await CompleteGuideAsync(false);
    }

    private async Task SkipGuideAsync()
    {
        await CompleteGuideAsync(skipped: true);
    }

    private async Task CompleteGuideAsync(bool skipped)
    {
        // Guide state is cleared before the saves are awaited, so a click during completion finds
        // no active guide to advance.
        var guide = _activeGuide;
        GuideOverlayVisible = false;
        _activeGuide = string.Empty;
        _guideStepIndex = 0;

        switch (guide)
        {
            case "home":
                TorlaVikStorage.State.HomeGuideShown = true;
                await TorlaVikStorage.SaveAsync();
                await ReportGuideRecordAsync(1);
                // A finished, unskipped home guide chains into the reward guide on tab 2. The
                // reward flag is set first so that guide is offered only once.
                if (!skipped && TorlaVikStorage.State.RewardGuideShown is false)
                {
                    TorlaVikStorage.State.RewardGuideShown = true;
                    await TorlaVikStorage.SaveAsync();
                    SelectedTabIndex = 2;
                    StartGuide("reward");
                }
                break;
            case "reward":
                TorlaVikStorage.State.RewardGuideShown = true;
                await TorlaVikStorage.SaveAsync();
                await ReportGuideRecordAsync(2);
                break;
            case "buy":
                TorlaVikStorage.State.BuyGuideShown = true;
                await TorlaVikStorage.SaveAsync();
                await ReportGuideRecordAsync(3);
                break;
        }
    }

    /// <summary>
    /// Report failures are only logged, so completing a guide never fails because of the report.
    /// </summary>
    private async Task ReportGuideRecordAsync(int logType)
    {
        try
        {
            await _service.ReportGuideRecordAsync(logType);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikMainViewModel.ReportGuideRecord", ex);
        }
    }

    private void OpenUpdate()
    {
        var state = TorlaVikStorage.State;
        if (!HasNewVersion())
        {
            StatusText = "已是最新版本";
            return;
        }

        if (state.UpdateUrl.IsNullOrEmpty())
        {
            StatusText = "更新地址未配置";
            return;
        }

        OpenExternal(state.UpdateUrl);
    }

    private void UpdateNow()
    {
        // The notice is marked closed for this session before the update link is opened.
        _updateNoticeClosedThisSession = true;
        UpdateNoticeVisible = false;
        OpenUpdate();
    }
}
