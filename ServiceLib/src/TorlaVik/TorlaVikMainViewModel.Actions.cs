/*
 * Handles the user actions of the main view model: logout, sub-page navigation with per-page
 * loading, password change, deleting devices and activation codes, coupon listing, selection,
 * redemption and claiming, a chain of startup notices, and payment confirmation setup. Most
 * methods call `_service` and then rebuild the bound collections and flags. Persisted account
 * state lives in `TorlaVikStorage.State`. Deleting needs `ShowDeleteConfirm` to store the pending
 * id before `ConfirmDeleteAsync` uses it. Closing the update notice leads to the system notice, or
 * failing that to a claimable coupon popup. Paging fields and loading guards are shared between
 * the coupon loaders.
 */
using System.Text;
namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    /// <summary>
    /// The token is cleared and saved before the service reinitialises the account, so the rebuilt
    /// session no longer carries it. The finally block hides the loading overlay even when a step
    /// throws; the exception itself still propagates.
    /// </summary>
    private async Task LogoutAsync()
    {
        MeLoadingVisible = true;
        MeLoadingText = "退出中";
        try
        {
            TorlaVikStorage.State.Token = null;
            await TorlaVikStorage.SaveAsync();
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

    private async Task OpenPageAsync(string key)
    {
        // Order-detail polling is stopped only when moving away from that page; reopening the same
        // page keeps it running.
        if (SubPageKey == "orderDetail" && key != "orderDetail")
        {
            StopOrderDetailPolling();
        }
        SignDialogVisible = false;
        GuideOverlayVisible = false;
        // The key is split into at most three parts, so a title may itself contain colons. For
        // example, "rich:42:A:B" gives id "42" and title "A:B". A missing id becomes empty and a
        // missing title uses the default.
        if (key.StartsWith("rich:", StringComparison.Ordinal))
        {
            var parts = key.Split(':', 3);
            await OpenRichTextAsync(parts.Length > 1 ? parts[1] : string.Empty, parts.Length > 2 ? parts[2] : "关于我们");
            return;
        }
        SubPageKey = key;
        // Keys without an entry map to an empty title, and an empty title leaves the sub page
        // hidden.
        SubPageTitle = key switch
        {
            "balance" => "余额详情",
            "orders" => "购买记录",
            "team" => "我的推广",
            "about" => "关于我们",
            "coupons" => "优惠券",
            "device" => "设备管理",
            "password" => string.Empty,
            "balanceRecharge" => "充值",
            "balanceWithdraw" => "提现",
            "questions" => "常见问题",
            "nodes" => "选择节点",
            "invite" => "邀请",
            "couponSelect" => "优惠券",
            "payConfirm" => "支付确认",
            "orderDetail" => "订单详情",
            "login" or "register" or "activation" => string.Empty,
            _ => string.Empty
        };
        SubPageVisible = SubPageTitle.IsNotEmpty();
        if (key is "login" or "register" or "activation")
        {
            ResetAuthInputs();
        }
        // The auth and password pages have empty titles, so they must be forced visible here.
        // Their error message is also cleared.
        if (key is "login" or "register" or "activation" or "password")
        {
            SubPageVisible = true;
            AuthMessage = string.Empty;
        }
        // After the page state is set, only the pages listed here fetch their data; other keys
        // just show the page.
        switch (key)
        {
            case "balance":
                await LoadBalanceItemsAsync(true);
                break;
            case "orders":
                await LoadOrdersAsync(1, true);
                break;
            case "team":
                await LoadTeamItemsAsync(true);
                break;
            case "coupons":
                await LoadCouponPageAsync(1, true);
                break;
            case "device":
                await LoadDeviceStateAsync();
                break;
            case "questions":
                QuestionItems.Clear();
                var questions = await _service.GetQuestionsAsync();
                // The first question starts expanded; an empty result simply leaves the list
                // empty.
                if (questions.Count > 0)
                {
                    questions[0].IsExpanded = true;
                }
                QuestionItems.AddRange(questions);
                break;
            case "nodes":
                // VIP level 2 opens the level-2 node tab; every other level opens level 1.
                SwitchNodeLevel(TorlaVikStorage.State.UserVipLevel == 2 ? 2 : 1);
                var nodeList = await _service.GetNodeListAsync();
                // An empty fetch does not wipe a node list that is already loaded; it replaces the
                // list only when new nodes arrive or there were none.
                if (nodeList.Count > 0 || Nodes.Count == 0)
                {
                    Nodes.Clear();
                    Nodes.AddRange(nodeList);
                }
                RenderDisplayNodes();
                break;
            case "invite":
                await _service.RefreshUserInfoAsync();
                // "--" is shown when the stored invite code is empty.
                InviteCodeText = TorlaVikStorage.State.UserInviteCode.IsNotEmpty() ? TorlaVikStorage.State.UserInviteCode : "--";
                InviteLinkText = BuildInviteLink();
                break;
            case "couponSelect":
                await LoadSelectableCouponsAsync(true);
                break;
            case "balanceRecharge":
                await LoadBalanceRechargeAsync();
                break;
            case "balanceWithdraw":
                await LoadBalanceWithdrawAsync();
                break;
        }
    }

    /// <summary>
    /// Replaces both lists wholesale from one service call. Dividers are recomputed after the
    /// device list is filled because they depend on each item's position.
    /// </summary>
    private async Task LoadDeviceStateAsync()
    {
        var state = await _service.GetDeviceStateAsync();
        DeviceItems.Clear();
        DeviceItems.AddRange(state.Devices);
        UpdateDeviceDividers();
        ActivationItems.Clear();
        ActivationItems.AddRange(state.Activations);
        HasActivationItems = ActivationItems.Count > 0;
        DeviceSummaryText = state.SummaryText;
        DeviceRuleText = state.RuleText;
    }
    /// <summary>
    /// Checks run in order: current password present, new password at least 8 characters, then
    /// confirmation matches. All checks and the request use trimmed values, so "  abcdefg " counts
    /// as 7 characters and is rejected.
    /// </summary>
    private async Task SubmitPasswordAsync()
    {
        if (OldPassword.Trim().IsNullOrEmpty())
        {
            StatusText = "请输入当前密码";
            return;
        }
        if (NewPassword.Trim().Length < 8)
        {
            StatusText = "密码不能小于8位";
            return;
        }
        if (NewPassword.Trim() != ConfirmPassword.Trim())
        {
            StatusText = "两次密码不一致";
            return;
        }
        try
        {
            var msg = await _service.EditPasswordAsync(OldPassword.Trim(), NewPassword.Trim());
            StatusText = msg.IsNotEmpty() ? msg : "密码修改成功";
            // Inputs are cleared and the sub page closed only after the service call succeeds; on
            // failure they stay so the user can retry.
            OldPassword = NewPassword = ConfirmPassword = string.Empty;
            SubPageVisible = false;
            SubPageKey = string.Empty;
        }
        catch (Exception ex)
        {
            StatusText = ex.Message.IsNotEmpty() ? ex.Message : "密码修改失败";
        }
    }

    private void ResetAuthInputs()
    {
        AuthEmail = string.Empty;
        AuthPassword = string.Empty;
        RegisterConfirmPassword = string.Empty;
        ActivationCode = string.Empty;
        InviteCode = string.Empty;
        ShowRegisterPassword = false;
        ShowRegisterConfirmPassword = false;
    }

    /// <summary>
    /// After a successful create, the device state is reloaded so the new code appears in the
    /// activation list.
    /// </summary>
    private async Task CreateActivationAsync()
    {
        try
        {
            await _service.CreateActivationCodeAsync();
            StatusText = "创建成功";
            await LoadDeviceStateAsync();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message.IsNotEmpty() ? ex.Message : "创建失败";
        }
    }

    /// <summary>
    /// Stores the target for the later `ConfirmDeleteAsync`. Status 2 selects the activation-code
    /// wording and any other status the device wording; the status is passed on to the service
    /// unchanged.
    /// </summary>
    private void ShowDeleteConfirm(int id, int status)
    {
        if (id <= 0)
        {
            StatusText = "缺少ID";
            return;
        }
        _pendingDeleteId = id;
        _pendingDeleteStatus = status;
        DeleteConfirmTitle = "确认删除";
        DeleteConfirmMessage = status == 2 ? "确定要删除该激活码吗？" : "确定要删除该设备吗？";
        DeleteConfirmVisible = true;
    }

    /// <summary>
    /// The pending fields are reset to 0 afterwards, so a second confirm without a new
    /// `ShowDeleteConfirm` stops at the missing-ID guard.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        DeleteConfirmVisible = false;
        await DeleteDeviceOrActivationAsync(_pendingDeleteId, _pendingDeleteStatus);
        _pendingDeleteId = 0;
        _pendingDeleteStatus = 0;
    }

    private async Task DeleteDeviceOrActivationAsync(int id, int status)
    {
        if (id <= 0)
        {
            StatusText = "缺少ID";
            return;
        }
        try
        {
            await _service.DeleteDeviceOrCodeAsync(id, status);
            StatusText = "删除成功";
            await LoadDeviceStateAsync();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message.IsNotEmpty() ? ex.Message : "删除失败";
        }
    }

    /// <summary>
    /// Splits the cached `Coupons` into usable and unusable lists for the selected plan, each
    /// ordered by largest discount first. With no plan selected, every coupon is treated as
    /// selectable and the unavailable list stays empty.
    /// </summary>
    private void LoadSelectableCoupons()
    {
        SelectableCoupons.Clear();
        UnavailableCoupons.Clear();
        var plan = SelectedPlan;
        if (plan == null)
        {
            SelectableCoupons.AddRange(Coupons);
            HasSelectableCoupons = SelectableCoupons.Count > 0;
            HasUnavailableCoupons = false;
            HasCouponRows = HasSelectableCoupons;
            return;
        }
        var subtotal = CalculateSubtotal(plan);
        var usable = Coupons
            .Where(x => IsCouponUsable(x, plan, subtotal))
            .OrderByDescending(x => CalculateDiscount(plan, subtotal, x))
            .ToList();
        var unavailable = Coupons
            .Where(x => !IsCouponUsable(x, plan, subtotal))
            .OrderByDescending(x => CalculateDiscount(plan, subtotal, x))
            .ToList();
        SelectableCoupons.AddRange(usable);
        UnavailableCoupons.AddRange(unavailable);
        HasSelectableCoupons = SelectableCoupons.Count > 0;
        HasUnavailableCoupons = UnavailableCoupons.Count > 0;
        HasCouponRows = HasSelectableCoupons || HasUnavailableCoupons;
    }

    /// <summary>
    /// A coupon that is unusable for the current plan is ignored silently. With no plan, any coupon
    /// is accepted. The manual flag is set before `UpdateBuyAction` runs.
    /// </summary>
    private void SelectCoupon(TorlaVikCouponItem coupon)
    {
        var plan = SelectedPlan;
        if (plan != null && !IsCouponUsable(coupon, plan, CalculateSubtotal(plan)))
        {
            return;
        }
        MatchedCoupon = coupon;
        _couponSelectedManually = true;
        UpdateBuyAction(false);
        SubPageVisible = false;
        SubPageKey = string.Empty;
    }
    /// <summary>
    /// Pages unused coupons (status 1) into `Coupons`, skipping ids already present. The page
    /// number advances only when items arrive, and more pages are assumed only after a full page of
    /// 20. For example, 20 items move on to page 2 with more expected, while 7 items end paging. A
    /// reset clears state before the busy and finished guard, so a reset still empties the lists
    /// while a load is running.
    /// </summary>
    private async Task LoadSelectableCouponsAsync(bool reset)
    {
        if (reset)
        {
            _couponSelectPage = 1;
            _couponSelectHasMore = true;
            Coupons.Clear();
            SelectableCoupons.Clear();
            UnavailableCoupons.Clear();
            HasSelectableCoupons = false;
            HasUnavailableCoupons = false;
            HasCouponRows = false;
            CouponSelectEmpty = false;
        }
        if (_couponSelectLoading || !_couponSelectHasMore)
        {
            return;
        }
        _couponSelectLoading = true;
        try
        {
            var items = await _service.GetCouponsAsync(_couponSelectPage, 1);
            foreach (var item in items.Where(item => Coupons.All(x => x.Id != item.Id)))
            {
                Coupons.Add(item);
            }
            if (items.Count > 0)
            {
                _couponSelectPage++;
            }
            _couponSelectHasMore = items.Count >= 20;
            // The usable/unavailable split is recomputed from the whole accumulated list after
            // each page, not just the new items.
            LoadSelectableCoupons();
            CouponSelectEmpty = !HasCouponRows;
        }
        finally
        {
            _couponSelectLoading = false;
        }
    }

    /// <summary>
    /// Unlike the selector loader, the busy guard comes first here, so a reset requested during a
    /// load is dropped entirely. Without reset, this appends the next page of the given status
    /// until a page returns fewer than 20 items.
    /// </summary>
    private async Task LoadCouponPageAsync(int status, bool reset)
    {
        if (_couponLoading)
        {
            return;
        }
        if (reset)
        {
            _couponPage = 1;
            _couponHasMore = true;
            CouponPageItems.Clear();
            CouponPageEmpty = false;
        }
        else if (!_couponHasMore)
        {
            return;
        }
        _couponLoading = true;
        CouponStatus = status;
        // Tab styling follows the status: 1 is unused, 2 is used and 3 is expired. For example,
        // status 2 highlights only the used tab.
        CouponUnusedTabBg = status == 1 ? "#BFECE4" : "Transparent";
        CouponUsedTabBg = status == 2 ? "#BFECE4" : "Transparent";
        CouponExpiredTabBg = status == 3 ? "#BFECE4" : "Transparent";
        CouponUnusedTabColor = status == 1 ? "#1E6959" : "#707070";
        CouponUsedTabColor = status == 2 ? "#1E6959" : "#707070";
        CouponExpiredTabColor = status == 3 ? "#1E6959" : "#707070";
        try
        {
            var items = await _service.GetCouponsAsync(_couponPage, status);
            CouponPageItems.AddRange(items);
            if (items.Count > 0)
            {
                _couponPage++;
            }
            _couponHasMore = items.Count >= 20;
            CouponPageEmpty = CouponPageItems.Count == 0;
        }
        finally
        {
            _couponLoading = false;
        }
    }

    private async Task SubmitCouponCodeAsync()
    {
        var code = CouponActivationCode.Trim();
        if (code.IsNullOrEmpty())
        {
            StatusText = "请输入激活码";
            return;
        }
        try
        {
            // The reward is stored and shown before the lists reload; if a later reload throws,
            // the popup is still visible and the error replaces the status text.
            CouponReward = await _service.RedeemCouponCodeAsync(code);
            CouponActivationCode = string.Empty;
            StatusText = "领取成功";
            CouponRewardVisible = true;
            await LoadCouponPageAsync(1, true);
            // Refills the coupon cache with the first page of unused coupons, so the new coupon
            // can be offered in the selector.
            Coupons.Clear();
            Coupons.AddRange(await _service.GetCouponsAsync(1, 1));
            await RefreshDataCoreAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikMainViewModel.SubmitCouponCode", ex);
            StatusText = ex.Message;
        }
    }

    /// <summary>
    /// If the reward can be claimed, it is claimed, and the dialog closes only on success; after a
    /// failure the dialog stays open with the error. `_claimingCoupon` blocks repeat clicks while
    /// the claim runs. A reward that cannot be claimed just closes and reloads the unused-coupon
    /// tab.
    /// </summary>
    private async Task CloseCouponRewardAsync()
    {
        if (_claimingCoupon)
        {
            return;
        }
        if (CouponReward.CanClaim)
        {
            _claimingCoupon = true;
            try
            {
                await _service.ClaimCouponAsync(CouponReward);
                StatusText = "领取成功";
                CouponRewardVisible = false;
                await RefreshDataCoreAsync();
                return;
            }
            catch (Exception ex)
            {
                Logging.SaveLog("TorlaVikMainViewModel.ClaimCoupon", ex);
                StatusText = ex.Message;
                return;
            }
            finally
            {
                _claimingCoupon = false;
            }
        }
        CouponRewardVisible = false;
        await LoadCouponPageAsync(1, true);
    }

    /// <summary>
    /// Closes without claiming, then offers the next claimable coupon that has not been shown yet.
    /// This is ignored while a claim is in progress.
    /// </summary>
    private async Task DismissCouponRewardAsync()
    {
        if (_claimingCoupon)
        {
            return;
        }
        CouponRewardVisible = false;
        await LoadClaimableCouponAsync();
    }

    private async Task CloseSystemNoticeAsync()
    {
        SystemNoticeVisible = false;
        await LoadClaimableCouponAsync();
    }
    /// <summary>
    /// Closing the update notice suppresses it for the rest of the session. If the system notice is
    /// not shown next, a claimable coupon is offered instead.
    /// </summary>
    private async Task CloseUpdateNoticeAsync()
    {
        _updateNoticeClosedThisSession = true;
        UpdateNoticeVisible = false;
        if (!await ShowSystemNoticeIfNeededAsync())
        {
            await LoadClaimableCouponAsync();
        }
    }
    /// <summary>
    /// Returns whether the notice was shown. An empty stored note, or the value "0", is replaced by
    /// the default text.
    /// </summary>
    private bool ShowUpdateNoticeIfNeeded()
    {
        if (_updateNoticeClosedThisSession || !HasNewVersion())
        {
            return false;
        }
        var raw = TorlaVikStorage.State.UpdateNote?.Trim() ?? string.Empty;
        UpdateNoticeText = raw.IsNotEmpty() && raw != "0"
            ? raw
            : "发现新版本，请更新后使用。";
        UpdateNoticeVisible = true;
        return true;
    }
    /// <summary>
    /// The trimmed notice text is hashed with SHA-256 to identify it, and a per-text counter limits
    /// each notice to three showings. Different text resets the count to 0. For example, a stored
    /// count of 2 for the same text becomes 3 and the notice shows; the next call sees 3 and skips
    /// it. The count is saved before the notice is displayed.
    /// </summary>
    private async Task<bool> ShowSystemNoticeIfNeededAsync()
    {
        var notice = NoticeText.Trim();
        if (notice.IsNullOrEmpty())
        {
            return false;
        }
        var key = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(notice)));
        var state = TorlaVikStorage.State;
        var shown = state.SystemNoticeShownKey == key ? state.SystemNoticeShownCount : 0;
        if (shown >= 3)
        {
            return false;
        }
        state.SystemNoticeShownKey = key;
        state.SystemNoticeShownCount = shown + 1;
        await TorlaVikStorage.SaveAsync();
        NoticeText = NormalizeNoticeText(notice);
        SystemNoticeVisible = true;
        return true;
    }

    private static string NormalizeNoticeText(string raw)
    {
        return raw.Trim();
    }
    /// <summary>
    /// Does nothing while a reward popup is open or a claim is running. Otherwise it picks the
    /// first reward with a non-empty key that is not yet in `_shownClaimableCouponKeys`. The key is
    /// recorded so the same reward is not popped up twice from that set.
    /// </summary>
    private async Task LoadClaimableCouponAsync()
    {
        if (CouponRewardVisible || _claimingCoupon)
        {
            return;
        }
        var reward = (await _service.GetClaimableCouponsAsync())
            .FirstOrDefault(x =>
            {
                var key = BuildClaimableCouponKey(x);
                return key.IsNotEmpty() && !_shownClaimableCouponKeys.Contains(key);
            });
        if (reward == null)
        {
            return;
        }
        _shownClaimableCouponKeys.Add(BuildClaimableCouponKey(reward));
        CouponReward = reward;
        CouponRewardVisible = true;
    }

    /// <summary>
    /// A positive target id takes precedence. Otherwise the campaign id is used, so TargetId 0 with
    /// CampaignId 5 gives "campaign:5". With neither, the empty key excludes the reward from the
    /// popup.
    /// </summary>
    private static string BuildClaimableCouponKey(TorlaVikCouponReward reward)
    {
        if (reward.TargetId <= 0)
        {
            return reward.CampaignId > 0 ? $"campaign:{reward.CampaignId}" : string.Empty;
        }
        return $"target:{reward.TargetId}";
    }

    /// <summary>
    /// Only unused coupons (status 1) can be applied. Plans are fetched if not loaded yet, and the
    /// cheapest plan the coupon fits is chosen. The buy tab is switched to that plan's level, or
    /// simply re-rendered when the level already matches.
    /// </summary>
    private async Task UseCouponFromPageAsync(TorlaVikCouponItem coupon)
    {
        if (coupon == null || coupon.Status != 1)
        {
            return;
        }
        if (Plans.Count == 0)
        {
            Plans.AddRange(await _service.GetPlansAsync());
        }
        var plan = Plans
            .Where(x => IsCouponUsableForPlan(coupon, x))
            .OrderBy(x => x.Price)
            .FirstOrDefault();
        if (plan == null)
        {
            StatusText = "暂无可用套餐";
            return;
        }
        if (BuyLevel != plan.Level)
        {
            SwitchBuyLevel(plan.Level);
        }
        else
        {
            RenderDisplayPlans();
        }
        // When no display card matches, the plan is set directly with at least one device, because
        // `plan.DeviceNum` may be 0.
        var card = DisplayPlans.FirstOrDefault(x => x.Plan.Id == plan.Id);
        if (card != null)
        {
            SelectPlan(card);
        }
        else
        {
            SelectedPlan = plan;
            BuyDeviceCount = Math.Max(1, plan.DeviceNum);
        }
        // Set after the plan is selected so the coupon is the one in effect for the purchase. The
        // default buy level is marked as applied before switching to tab 1.
        MatchedCoupon = coupon;
        _couponSelectedManually = true;
        UpdateBuyAction(false);
        _buyDefaultLevelApplied = true;
        SelectedTabIndex = 1;
        SubPageVisible = false;
        SubPageKey = string.Empty;
    }

    /// <summary>
    /// The expected upgrade price replaces the computed plan total on the confirm page.
    /// </summary>
    private async Task ContinueVipUpgradePayAsync()
    {
        VipSvipNoticeVisible = false;
        await OpenPayConfirmAsync(false, VipSvipExpectedPrice);
    }

    /// <summary>
    /// The recharge flag is set first because `RebuildPaymentGroups` reads it. Recharge offers only
    /// usdt/trx methods and defaults to the first crypto option. Plan purchases default to WeChat,
    /// then Alipay, then crypto, and fall back to balance payment when there are no methods. An
    /// unparsable recharge amount shows as 0. A plan amount uses the override when given, or the
    /// service total with the current device count and coupon.
    /// </summary>
    private async Task OpenPayConfirmAsync(bool balanceRecharge, double? overridePlanAmount = null)
    {
        PayConfirmIsBalanceRecharge = balanceRecharge;
        var config = await _service.GetPaymentConfigAsync();
        PaymentItems.Clear();
        PaymentItems.AddRange(balanceRecharge ? config.Items.Where(x => x.PayType.Equals("usdt", StringComparison.OrdinalIgnoreCase)
            || x.PayType.Equals("trx", StringComparison.OrdinalIgnoreCase)) : config.Items);
        PayBalanceText = $"¥{config.Balance:0.##}";
        RebuildPaymentGroups();
        IsBalancePaymentSelected = false;
        SelectedPayment = balanceRecharge
            ? CryptoPayments.FirstOrDefault()
            : WechatPayments.FirstOrDefault()
                ?? AlipayPayments.FirstOrDefault()
                ?? CryptoPayments.FirstOrDefault();
        if (SelectedPayment != null)
        {
            SelectPayment(SelectedPayment);
        }
        else if (!balanceRecharge)
        {
            SelectBalancePayment();
        }
        if (balanceRecharge)
        {
            var amount = double.TryParse(FormAmount.Trim(), out var value) ? value : 0;
            PayConfirmAmount = amount.ToString("0.##");
            PayConfirmSummary = "余额充值";
        }
        else if (SelectedPlan != null)
        {
            var amount = overridePlanAmount ?? _service.CalculatePlanTotal(SelectedPlan, BuyDeviceCount, MatchedCoupon);
            PayConfirmAmount = amount.ToString("0.##");
            PayConfirmSummary = "请选择支付方式";
        }
        SubPageKey = "payConfirm";
        SubPageTitle = "支付确认";
        SubPageVisible = true;
    }

    /// <summary>
    /// Regroups `PaymentItems` by pay type; types other than the four listed appear in no group.
    /// The WeChat and Alipay groups are hidden in recharge mode even if their lists are non-empty.
    /// </summary>
    private void RebuildPaymentGroups()
    {
        WechatPayments.Clear();
        AlipayPayments.Clear();
        CryptoPayments.Clear();
        WechatPayments.AddRange(PaymentItems.Where(x => x.PayType.Equals("wxpay", StringComparison.OrdinalIgnoreCase)));
        AlipayPayments.AddRange(PaymentItems.Where(x => x.PayType.Equals("alipay", StringComparison.OrdinalIgnoreCase)));
        CryptoPayments.AddRange(PaymentItems.Where(x => x.PayType.Equals("usdt", StringComparison.OrdinalIgnoreCase)
            || x.PayType.Equals("trx", StringComparison.OrdinalIgnoreCase)));
        HasWechatPayments = WechatPayments.Count > 0 && !PayConfirmIsBalanceRecharge;
        HasAlipayPayments = AlipayPayments.Count > 0 && !PayConfirmIsBalanceRecharge;
        HasCryptoPayments = CryptoPayments.Count > 0;
        UpdatePaymentDividers(WechatPayments);
        UpdatePaymentDividers(AlipayPayments);
        UpdatePaymentDividers(CryptoPayments);
        UpdatePaymentGroupState();
    }

    /// <summary>
    /// Every row except the first gets a divider, so three items give false, true, true. The list
    /// is materialised first, so the flags are set on the items of the collection that was passed
    /// in.
    /// </summary>
    private static void UpdatePaymentDividers(IEnumerable<TorlaVikPaymentItem> items)
    {
        var list = items.ToList();
        for (var i = 0; i < list.Count; i++)
        {
            list[i].ShowDivider = i > 0;
        }
    }
}
