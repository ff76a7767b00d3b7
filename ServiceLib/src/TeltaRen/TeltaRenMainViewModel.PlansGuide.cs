/*
 * Drives several parts of the main screen: the connection test, the FAQ list, plan selection with
 * coupon-based pricing and the VIP-to-SVIP upgrade estimate, daily sign-in, external links, the
 * first-run guide overlays, update and logout. Pricing flows from RenderDisplayPlans to SelectPlan
 * to UpdateBuyAction. UpdateBuyAction uses CalculateSubtotal, FindBestCoupon and
 * CalculateDiscount, sharing SelectedPlan, BuyDeviceCount, MatchedCoupon and
 * _couponSelectedManually. BuyNowAsync then either binds the upgrade notice or opens payment
 * confirmation. Guides hold their position in _activeGuide and _guideStepIndex: StartGuide sets
 * both, UpdateGuideStep picks the text and layout, and NextGuideAsync or SkipGuideAsync end in
 * CompleteGuideAsync, which saves the shown flags through TeltaRenStorage and reports them to the
 * service.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Reactive;
using DynamicData;
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Models;

namespace ServiceLib.TeltaRen;

public sealed partial class TeltaRenMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Runs the TCP probe and the real-ping probe at the same time on the thread pool and returns
    /// once both have finished. It stops early with a status message when not connected.
    /// </summary>
    private async Task OpenConnectionTestAsync()
    {
        if (!IsConnected)
        {
            StatusText = "请先连接后再检测";
            return;
        }

        // Both probes start in the loading state, and each task clears only its own flag, so a
        // slow probe never holds up the other's result.
        ConnectionTcpText = "检测中...";
        ConnectionRealText = "检测中...";
        ConnectionTcpLoading = true;
        ConnectionRealLoading = true;
        ConnectionTestVisible = true;

        var tcpTask = Task.Run(async () =>
        {
            try
            {
                var tcp = await _service.TestCurrentNodeTcpAsync();
                // The property updates are posted to the main-thread scheduler because the code
                // after the await inside Task.Run runs off the UI thread.
                RxSchedulers.MainThreadScheduler.Schedule(tcp, (_, value) =>
                {
                    ConnectionTcpLoading = false;
                    // A null result means the node info is incomplete, a negative one means
                    // failure, and anything else is shown in milliseconds, e.g. 85 becomes "85ms"
                    // and 0 becomes "0ms".
                    ConnectionTcpText = value.HasValue ? (value.Value >= 0 ? $"{value}ms" : "失败") : "节点信息不完整";
                    return System.Reactive.Disposables.Disposable.Empty;
                });
            }
            catch (Exception ex)
            {
                // The exception is logged and turned into failure text, so the loading flag is
                // still cleared.
                Logging.SaveLog("TeltaRenMainViewModel.ConnectionTcp", ex);
                RxSchedulers.MainThreadScheduler.Schedule(Unit.Default, (_, _) =>
                {
                    ConnectionTcpLoading = false;
                    ConnectionTcpText = "失败";
                    return System.Reactive.Disposables.Disposable.Empty;
                });
            }
        });

        var realTask = Task.Run(async () =>
        {
            try
            {
                var real = await _service.TestCurrentNodeRealPingAsync();
                RxSchedulers.MainThreadScheduler.Schedule(real, (_, value) =>
                {
                    ConnectionRealLoading = false;
                    // Here only values above zero count as success, so a result of 0 shows
                    // failure, unlike the TCP branch.
                    ConnectionRealText = value > 0 ? $"{value}ms" : "失败";
                    return System.Reactive.Disposables.Disposable.Empty;
                });
            }
            catch (Exception ex)
            {
                Logging.SaveLog("TeltaRenMainViewModel.ConnectionReal", ex);
                RxSchedulers.MainThreadScheduler.Schedule(Unit.Default, (_, _) =>
                {
                    ConnectionRealLoading = false;
                    ConnectionRealText = "失败";
                    return System.Reactive.Disposables.Disposable.Empty;
                });
            }
        });

        // Neither task can fault, because each catches its own exceptions, so this await only
        // waits for completion.
        await Task.WhenAll(tcpTask, realTask);
    }

    private void ToggleQuestion(TeltaRenQuestionItem item)
    {
        // Works as an accordion: clicking an expanded item collapses every item, and clicking
        // another item expands only that one. Reference equality keeps items with equal values
        // apart.
        var target = !item.IsExpanded;
        foreach (var question in QuestionItems)
        {
            question.IsExpanded = ReferenceEquals(question, item) && target;
        }
    }

    /// <summary>
    /// Opens the FAQ sub-page with the item at index expanded. An index outside the list leaves
    /// every item collapsed.
    /// </summary>
    private async Task OpenQuestionAtAsync(int index)
    {
        SubPageKey = "questions";
        SubPageTitle = "常见问题";
        SubPageVisible = true;
        // The list is cleared before the await, so stale rows are not shown while loading.
        QuestionItems.Clear();
        var rows = await _service.GetQuestionsAsync();
        if (rows.Count == 0)
        {
            // When the service returns no rows, the locally held Questions are used instead.
            rows = Questions.ToList();
        }
        for (var i = 0; i < rows.Count; i++)
        {
            rows[i].IsExpanded = i == index;
        }
        QuestionItems.AddRange(rows);
    }

    /// <summary>
    /// Shows up to three plans of the current BuyLevel. If none match, it falls back to the first
    /// three plans of any level. The first card is then selected, which triggers pricing. With no
    /// plans at all, the selection is cleared and UpdateBuyAction shows its defaults.
    /// </summary>
    private void RenderDisplayPlans()
    {
        DisplayPlans.Clear();
        var selected = Plans
            .Where(x => x.Level == BuyLevel)
            .Take(3)
            .ToList();
        if (selected.Count == 0)
        {
            selected = Plans.Take(3).ToList();
        }
        DisplayPlans.AddRange(selected.Select(x => new TeltaRenPlanCard { Plan = x }));
        var first = DisplayPlans.FirstOrDefault();
        if (first is not null)
        {
            SelectPlan(first);
        }
        else
        {
            SelectedPlan = null;
            UpdateBuyAction();
        }
    }

    private void SelectPlan(TeltaRenPlanCard card)
    {
        // A new plan puts coupon choice back into automatic mode, so UpdateBuyAction picks the
        // best coupon for it.
        _couponSelectedManually = false;
        MatchedCoupon = null;
        foreach (var item in DisplayPlans)
        {
            item.IsSelected = ReferenceEquals(item, card);
        }
        SelectedPlan = card.Plan;
        // The device count restarts at the plan's DeviceNum and is never below 1.
        BuyDeviceCount = Math.Max(1, card.Plan.DeviceNum);
        UpdateBuyAction();
    }

    private void IncreaseDevice()
    {
        // The upper bound is MaxDeviceNum when positive, otherwise 10, including when no plan is
        // selected. Example: count 3 with max 5 gives 4, and count 5 stays 5.
        var max = SelectedPlan?.MaxDeviceNum > 0 ? SelectedPlan.MaxDeviceNum : 10;
        BuyDeviceCount = Math.Min(max, BuyDeviceCount + 1);
    }

    private void DecreaseDevice()
    {
        // The lower bound is DeviceNum when positive, otherwise 1, so the count never drops below
        // one.
        var min = SelectedPlan?.DeviceNum > 0 ? SelectedPlan.DeviceNum : 1;
        BuyDeviceCount = Math.Max(min, BuyDeviceCount - 1);
    }

    /// <summary>
    /// IsBusy blocks re-entry. The finally block clears it even when the upgrade notice returns
    /// early.
    /// </summary>
    private async Task BuyNowAsync()
    {
        var plan = SelectedPlan;
        if (plan is null)
        {
            StatusText = "请选择套餐";
            return;
        }
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // A user who paid for level 1 and is buying level 2 sees the upgrade estimate first
            // instead of going straight to payment.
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
            Logging.SaveLog("TeltaRenMainViewModel.BuyNow", ex);
            StatusText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Recomputes every buy label and the final price. With autoMatchCoupon, a manually chosen
    /// coupon is kept only while it stays usable, otherwise the best one is matched automatically.
    /// Without it, an unusable coupon is dropped and no other coupon is picked.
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
            // With no plan selected, the device title only depends on BuyLevel.
            BuyDeviceTitle = BuyLevel == 2 ? "设备数量 (SVIP默认2台)" : "设备数量";
            BuyDeviceDesc = "新增每台设备20元，可以多设备使用";
            return;
        }

        BuyActionName = plan.Name.IsNotEmpty() ? plan.Name : "季付套餐";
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
        var discount = CalculateDiscount(plan, subtotal, MatchedCoupon);
        // The total never goes negative. Example: subtotal 198 with a 20 coupon gives 178, shown
        // as "178" because the 0.## format drops trailing zeros.
        var total = Math.Max(0, subtotal - discount);
        // A matched coupon whose discount works out to zero is shown as no coupon.
        if (MatchedCoupon is null || discount <= 0)
        {
            BuyCouponName = "暂无可用优惠券";
            BuyCouponDeductText = string.Empty;
            BuyCouponAmountOpacity = 0;
        }
        else
        {
            BuyCouponName = MatchedCoupon.Name;
            BuyCouponDeductText = $"-{discount:0.##}";
            BuyCouponAmountOpacity = 1;
        }
        BuyActionPrice = total.ToString("0.##");
    }

    /// <summary>
    /// The plan price covers PlanDeviceNum devices (at least 1), and each device beyond that costs
    /// DevicePrice. Example: price 198, two included devices, count 4 and price 20 per device give
    /// 198 + 2 × 20 = 238. Counts at or below the base add nothing.
    /// </summary>
    private double CalculateSubtotal(TeltaRenPlanItem plan)
    {
        var baseDevice = Math.Max(1, plan.PlanDeviceNum);
        var extraDevice = Math.Max(0, BuyDeviceCount - baseDevice);
        return plan.Price + extraDevice * plan.DevicePrice;
    }

    /// <summary>
    /// Returns the usable coupon with the largest discount. OrderByDescending is stable, so ties
    /// keep the earliest coupon in Coupons. Returns null when none qualifies.
    /// </summary>
    private TeltaRenCouponItem? FindBestCoupon(TeltaRenPlanItem plan, double subtotal) =>
        Coupons
           .Where(coupon => IsCouponUsable(coupon, plan, subtotal))
           .OrderByDescending(coupon => CalculateDiscount(plan, subtotal, coupon))
           .FirstOrDefault();

    /// <summary>
    /// A coupon must have Status 1 and be usable. During a VIP-to-SVIP upgrade only UseType 1
    /// coupons are allowed. An empty PlanIds list matches every plan. The subtotal, extra devices
    /// included, must reach RuleValue.
    /// </summary>
    private bool IsCouponUsable(TeltaRenCouponItem coupon, TeltaRenPlanItem plan, double subtotal)
    {
        if (coupon.Status != 1 || !coupon.IsUsable)
        {
            return false;
        }
        if (ShouldShowVipUpgradeNotice() && coupon.UseType != 1)
        {
            return false;
        }
        if (coupon.PlanIds.Count > 0 && !coupon.PlanIds.Contains(plan.Id))
        {
            return false;
        }
        return subtotal >= coupon.RuleValue;
    }

    /// <summary>
    /// Applies the same checks minus the upgrade rule, and tests the plan's base price against
    /// RuleValue instead of a subtotal.
    /// </summary>
    private static bool IsCouponUsableForPlan(TeltaRenCouponItem coupon, TeltaRenPlanItem plan)
    {
        if (coupon.Status != 1 || !coupon.IsUsable)
        {
            return false;
        }
        if (coupon.PlanIds.Count > 0 && !coupon.PlanIds.Contains(plan.Id))
        {
            return false;
        }
        return plan.Price >= coupon.RuleValue;
    }

    private bool ShouldShowVipUpgradeNotice() =>
        TeltaRenStorage.State.UserPaidVipLevel == 1 && BuyLevel == 2;

    /// <summary>
    /// Estimate = remaining paid days × (SVIP daily rate − VIP daily rate), plus the plan price,
    /// plus extra devices, minus a UseType 1 coupon, with each part rounded to cents. Example: 30
    /// days with rates 1.10 and 1.65 gives 16.5, plus 198 gives 214.5, and a 20 coupon leaves
    /// 194.5.
    /// </summary>
    private void BindVipSvipNotice(TeltaRenPlanItem plan)
    {
        var remainDays = CalculateVipRemainingDays();
        var vipDaily = LowestPackageDailyPrice(Plans.Where(x => x.Level == 1));
        var svipDaily = LowestPackageDailyPrice(Plans.Where(x => x.Level == 2));
        var diff = RoundMoney(Math.Max(0, svipDaily - vipDaily) * remainDays);
        var planPrice = RoundMoney(plan.Price);
        var extraDevice = RoundMoney(Math.Max(0, BuyDeviceCount - Math.Max(1, plan.PlanDeviceNum)) * plan.DevicePrice);
        var subtotal = RoundMoney(diff + planPrice + extraDevice);
        // Coupons of any other UseType count as zero discount here.
        var discount = RoundMoney(MatchedCoupon?.UseType == 1 ? CalculateDiscount(plan, subtotal, MatchedCoupon) : 0);

        VipSvipExpectedPrice = RoundMoney(Math.Max(0, subtotal - discount));
        VipSvipDiffPriceText = $"VIP 剩余时长升级差价：¥{diff:0.##}";
        VipSvipPlanPriceText = extraDevice > 0
            ? $"新购 SVIP 套餐：¥{planPrice:0.##} + ¥{extraDevice:0.##}"
            : $"新购 SVIP 套餐：¥{planPrice:0.##}";
        var discountText = discount > 0 ? $"（优惠券 -{discount:0.##}元）" : string.Empty;
        VipSvipExpectedPriceText = $"预估支付：¥{VipSvipExpectedPrice:0.##}{discountText}";
    }

    /// <summary>
    /// Counts the whole days left on the paid membership, rounding a partial day up, e.g. 1.5 days
    /// left gives 2. When a level-2 trial is still running, its days are subtracted, with a floor
    /// of zero. An unset or past expiry gives 0.
    /// </summary>
    private int CalculateVipRemainingDays()
    {
        var expiredAt = TeltaRenStorage.State.UserPaidExpiredAt;
        if (expiredAt <= 0)
        {
            return 0;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var left = expiredAt - now;
        if (left <= 0)
        {
            return 0;
        }
        var total = (int)(left / 86400) + 1;
        var trialExpiredAt = TeltaRenStorage.State.UserTrialExpiredAt;
        if (TeltaRenStorage.State.UserTrialVipLevel != 2 || trialExpiredAt <= 0)
        {
            return total;
        }
        var trialLeft = trialExpiredAt - now;
        var trial = trialLeft > 0 ? (int)(trialLeft / 86400) + 1 : 0;
        return Math.Max(0, total - trial);
    }

    /// <summary>
    /// Picks the plan with the lowest total price among those with positive days and price, and
    /// returns its per-day price rounded to cents. It sorts by total price, not daily rate.
    /// Example: 30 days for 30 and 90 days for 81 gives 1.00. With no such plan it gives 0.
    /// </summary>
    private static double LowestPackageDailyPrice(IEnumerable<TeltaRenPlanItem> plans) =>
        plans.Where(x => x.Days > 0 && x.Price > 0)
            .OrderBy(x => x.Price)
            .Select(x => RoundMoney(x.Price / x.Days))
            .FirstOrDefault();

    /// <summary>
    /// Rounds to cents with midpoints going away from zero, e.g. 0.125 becomes 0.13.
    /// </summary>
    private static double RoundMoney(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// UseType 2 treats Value as tenths of the price paid, so Value 8 on a subtotal of 200 gives a
    /// discount of 40. Other types subtract Value directly. The result is clamped to between 0 and
    /// the subtotal.
    /// </summary>
    private static double CalculateDiscount(TeltaRenPlanItem plan, double subtotal, TeltaRenCouponItem? coupon)
    {
        if (coupon is null)
        {
            return 0;
        }
        var discount = coupon.UseType == 2
            ? subtotal * (10 - coupon.Value) / 10
            : coupon.Value;
        return Math.Max(0, Math.Min(subtotal, discount));
    }

    /// <summary>
    /// Works in three states. The first call opens the dialog and refreshes. Once the button shows
    /// the signed-in text, a call closes the dialog. Otherwise it signs in and refreshes whether or
    /// not that succeeded.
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

    private void OpenHotSite(TeltaRenHotSiteItem item)
    {
        // An empty link only sets a status message, with nothing opened.
        if (item.Link.IsNullOrEmpty())
        {
            StatusText = "链接为空";
            return;
        }
        OpenExternal(item.Link);
    }

    private void CopyHotSite(TeltaRenHotSiteItem item)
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
        {
            return;
        }
        var url = rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                  || rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? rawUrl
            : $"http://{rawUrl}";
        try
        {
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenMainViewModel.OpenExternal", ex);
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
            {
                StatusText = label + " 功能待接入";
            }
            return;
        }
        OpenExternal(CustomerUrl);
    }

    /// <summary>
    /// Clears all three guide-shown flags, saves them, goes back to the first tab and closes any
    /// sub-page and overlay. No guide is started here.
    /// </summary>
    private async Task RestartGuideAsync()
    {
        TeltaRenStorage.State.HomeGuideShown = false;
        TeltaRenStorage.State.RewardGuideShown = false;
        TeltaRenStorage.State.BuyGuideShown = false;
        await TeltaRenStorage.SaveAsync();
        SubPageVisible = false;
        SubPageKey = string.Empty;
        SelectedTabIndex = 0;
        GuideOverlayVisible = false;
    }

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
        // The guide and index must be set before UpdateGuideStep, because it reads both. The
        // overlay is shown after the layout is computed.
        _activeGuide = guide;
        _guideStepIndex = 0;
        UpdateGuideStep();
        GuideOverlayVisible = true;
    }

    private void UpdateGuideStep()
    {
        var steps = GetGuideSteps(_activeGuide);
        if (steps.Length == 0)
        {
            GuideOverlayVisible = false;
            return;
        }
        // Clamping keeps a stale index inside the current guide's steps.
        _guideStepIndex = Math.Clamp(_guideStepIndex, 0, steps.Length - 1);
        GuideMessage = steps[_guideStepIndex];
        GuideSkipVisible = _activeGuide == "home";
        // The last home step still reads as a next step, because completing it can chain into the
        // reward guide.
        GuideButtonText = _guideStepIndex >= steps.Length - 1 ? (_activeGuide == "home" ? "下一步" : "完成") : "下一步";
        UpdateGuideLayout();
    }

    private static string[] GetGuideSteps(string guide) =>
        guide switch
        {
            "home" =>
            [
                "点击这里开启连接",
                "点击这里可以切换节点",
                "这里可以购买会员，解锁更多功能",
                "有问题可以联系客服寻求帮助"
            ],
            "reward" =>
            [
                "每日签到可以领取时长奖励"
            ],
            "buy" =>
            [
                "这里可以切换要购买的会员类型",
                "这里可以查看两种会员的权益"
            ],
            _ => Array.Empty<string>()
        };

    private void UpdateGuideLayout()
    {
        // Each step maps to a highlight rectangle and tip top in a 430×740 design space. Unknown
        // pairs use the final default tuple.
        var (left, top, width, height, tipTop, showArrow) = (_activeGuide, _guideStepIndex) switch
        {
            ("home", 0) => (112d, 170d, 206d, 206d, 418d, true),
            ("home", 1) => (18d, 380d, 394d, 128d, 550d, true),
            ("home", 2) => (18d, 510d, 394d, 108d, 354d, true),
            ("home", 3) => (354d, 7d, 62d, 58d, 108d, true),
            ("reward", 0) => (16d, 132d, 398d, 116d, 290d, true),
            ("buy", 0) => (80d, 86d, 270d, 64d, 192d, true),
            ("buy", 1) => (22d, 350d, 386d, 334d, 196d, false),
            _ => (98d, 260d, 234d, 90d, 390d, true)
        };

        const double designWidth = 430d;
        const double designHeight = 740d;

        GuideHighlightLeft = left;
        GuideHighlightTop = top;
        GuideHighlightWidth = width;
        GuideHighlightHeight = height;
        // The dim strip above ends at the highlight. The strip below and the strip to the right
        // fill what remains of the design area, never with a negative size.
        GuideDimTopHeight = top;
        GuideDimBottomTop = top + height;
        GuideDimBottomHeight = Math.Max(0, designHeight - GuideDimBottomTop);
        GuideDimRightLeft = left + width;
        GuideDimRightWidth = Math.Max(0, designWidth - GuideDimRightLeft);

        GuideArrowVisible = showArrow;
        // The arrow sits at the highlight's horizontal center, clamped to between 20 and 410.
        // Example: home step 0 gives 112 + 103 = 215.
        GuideArrowX = Math.Min(designWidth - 20, Math.Max(20, left + width / 2));
        GuideTipWidth = EstimateGuideTipWidth(GuideMessage);
        // The tip is centered on the arrow but kept 20 units from each edge.
        GuideTipLeft = Math.Min(designWidth - 20 - GuideTipWidth, Math.Max(20, GuideArrowX - GuideTipWidth / 2));
        GuideTipTop = tipTop;

        // The arrow points down when the tip lies at least 8 below the highlight. Example: home
        // step 0 has 384 ≤ 418, so it runs from 384 to 410. Home step 2 has 626 > 354, so it runs
        // from 410 up to 502.
        var pointsDown = top + height + 8 <= tipTop;
        GuideArrowY1 = pointsDown ? top + height + 8 : tipTop + 56;
        GuideArrowY2 = pointsDown ? tipTop - 8 : top - 8;
        var headY = pointsDown ? GuideArrowY1 : GuideArrowY2;
        // Invariant formatting keeps the path numbers dot-decimal whatever the culture. The
        // triangle's apex sits at headY, the arrow end next to the highlight.
        GuideArrowHeadData = pointsDown
            ? FormattableString.Invariant($"M {GuideArrowX} {headY} L {GuideArrowX - 7} {headY + 9} L {GuideArrowX + 7} {headY + 9} Z")
            : FormattableString.Invariant($"M {GuideArrowX} {headY} L {GuideArrowX - 7} {headY - 9} L {GuideArrowX + 7} {headY - 9} Z");
    }

    /// <summary>
    /// Allows 16 units per character, capped at 382, plus 36 of padding, e.g. 8 characters give
    /// 164.
    /// </summary>
    private static double EstimateGuideTipWidth(string message)
    {
        var textWidth = Math.Min(382, Math.Max(0, message.Length * 16));
        return textWidth + 36;
    }

    private async Task NextGuideAsync()
    {
        // Steps forward while steps remain, and completes the guide on the last step.
        var steps = GetGuideSteps(_activeGuide);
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
        await CompleteGuideAsync(true);
    }

    private async Task CompleteGuideAsync(bool skipped)
    {
        // The guide name is captured before the state is reset, so the overlay hides at once and
        // later awaits see no active guide.
        var guide = _activeGuide;
        GuideOverlayVisible = false;
        _activeGuide = string.Empty;
        _guideStepIndex = 0;

        switch (guide)
        {
            case "home":
                TeltaRenStorage.State.HomeGuideShown = true;
                await TeltaRenStorage.SaveAsync();
                await ReportGuideRecordAsync(1);
                // Finishing the home guide, without skipping, chains into the reward guide on tab
                // 2. Its flag is set first, so it runs only once.
                if (!skipped && !TeltaRenStorage.State.RewardGuideShown)
                {
                    TeltaRenStorage.State.RewardGuideShown = true;
                    await TeltaRenStorage.SaveAsync();
                    SelectedTabIndex = 2;
                    StartGuide("reward");
                }
                break;
            case "reward":
                TeltaRenStorage.State.RewardGuideShown = true;
                await TeltaRenStorage.SaveAsync();
                await ReportGuideRecordAsync(2);
                break;
            case "buy":
                TeltaRenStorage.State.BuyGuideShown = true;
                await TeltaRenStorage.SaveAsync();
                await ReportGuideRecordAsync(3);
                break;
        }
    }

    /// <summary>
    /// Report failures are logged and swallowed, so guide completion carries on.
    /// </summary>
    private async Task ReportGuideRecordAsync(int logType)
    {
        try
        {
            await _service.ReportGuideRecordAsync(logType);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenMainViewModel.ReportGuideRecord", ex);
        }
    }

    private void OpenUpdate()
    {
        // Does nothing but report status when there is no new version or no update URL.
        var state = TeltaRenStorage.State;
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
        // Marks the notice as closed for this session before opening the update link.
        _updateNoticeClosedThisSession = true;
        UpdateNoticeVisible = false;
        OpenUpdate();
    }

    private async Task LogoutAsync()
    {
        // The loading overlay is hidden in finally. An exception still reaches the caller, after
        // the token has already been cleared and saved.
        MeLoadingVisible = true;
        MeLoadingText = "退出中";
        try
        {
            TeltaRenStorage.State.Token = null;
            await TeltaRenStorage.SaveAsync();
            // After the token is cleared, the account is initialized again and all data is
            // refreshed before returning to the first tab.
            await _service.InitializeAccountAsync(true);
            await RefreshDataCoreAsync();
            SelectedTabIndex = 0;
            StatusText = "游客登录成功";
        }
        finally
        {
            MeLoadingVisible = false;
        }
    }
}
