/*
 * Handles sub-page navigation and the password, device, coupon, notice and payment actions of the
 * main view model. OpenPageAsync is the entry point: it sets the sub-page key, title and
 * visibility, then loads that page's data through _service into the bound collections. The coupon
 * loaders share paging fields and busy flags so that overlapping loads return early. The selected
 * plan, MatchedCoupon and _couponSelectedManually link a coupon choice to the buy flow through
 * UpdateBuyAction. Notices are chained: closing the update notice may show the system notice, and
 * closing either one then checks for a claimable coupon reward.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DynamicData;
using QRCoder;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Models;

namespace ServiceLib.TeltaRen;

public sealed partial class TeltaRenMainViewModel : MyReactiveObject
{
    private async Task OpenPageAsync(string key)
    {
        // Order-detail polling stops only when leaving that page; reopening orderDetail keeps it
        // running.
        if (SubPageKey == "orderDetail" && key != "orderDetail")
        {
            StopOrderDetailPolling();
        }

        SignDialogVisible = false;
        GuideOverlayVisible = false;
        // Split into at most three parts so the title may itself contain colons: "rich:abc:A:B"
        // gives id "abc" and title "A:B". A missing part falls back to an empty id or the default
        // title. This branch returns before SubPageKey is set, so the key keeps its previous
        // value.
        if (key.StartsWith("rich:", StringComparison.Ordinal))
        {
            var parts = key.Split(':', 3);
            await OpenRichTextAsync(parts.Length > 1 ? parts[1] : string.Empty, parts.Length > 2 ? parts[2] : "关于我们");
            return;
        }

        SubPageKey = key;
        SubPageTitle = key switch
        {
            "balance" => "余额详情",
            "orders" => "购买记录",
            "team" => "我的推广",
            "about" => ("关于我们"),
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
            "login" => string.Empty,
            "register" => string.Empty,
            "activation" => string.Empty,
            _ => string.Empty
        };
        // Any key mapped to an empty title, including unknown keys, leaves the sub-page hidden
        // here.
        SubPageVisible = SubPageTitle.IsNotEmpty();

        // Password is excluded from the reset, so its fields are cleared only after a successful
        // change.
        if (key is "login" or "register" or "activation")
        {
            ResetAuthInputs();
        }

        // Auth and password pages have empty titles but must still be shown, so visibility is
        // forced on after the title check.
        if (key is "login" or "register" or "activation" or "password")
        {
            SubPageVisible = true;
            AuthMessage = string.Empty;
        }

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
                // The list is cleared before the await so stale questions are not shown during the
                // fetch, and the first question is expanded by default.
                QuestionItems.Clear();
                var questions = await _service.GetQuestionsAsync();
                if (questions.Count > 0)
                {
                    questions[0].IsExpanded = true;
                }
                QuestionItems.AddRange(questions);
                break;
            case "nodes":
                // Only VIP level 2 opens the level-2 node list; every other level, including 0,
                // gets level 1.
                SwitchNodeLevel(TeltaRenStorage.State.UserVipLevel == 2 ? 2 : 1);
                var nodes = await _service.GetNodeListAsync();
                // An empty fetch result keeps the nodes already loaded. The list is replaced only
                // when new nodes arrive or when there were none before.
                if (nodes.Count > 0 || Nodes.Count == 0)
                {
                    Nodes.Clear();
                    Nodes.AddRange(nodes);
                }
                RenderDisplayNodes();
                break;
            case "invite":
                await _service.RefreshUserInfoAsync();
                // "--" is the placeholder shown when the user has no invite code.
                InviteCodeText = TeltaRenStorage.State.UserInviteCode.IsNotEmpty() ? TeltaRenStorage.State.UserInviteCode : "--";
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
    /// Replaces the device and activation lists as a whole. It is also called after a create or
    /// delete so the page reflects the server state.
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
    /// Checks run in order and stop at the first failure, all on trimmed values. For example, "
    /// abc1234 " trims to 7 characters and is rejected by the 8-character minimum.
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
            var message = await _service.EditPasswordAsync(OldPassword.Trim(), NewPassword.Trim());
            StatusText = message.IsNotEmpty() ? message : "密码修改成功";
            // On success all three fields are cleared and the sub-page is closed. On failure the
            // inputs are kept for another try.
            OldPassword = NewPassword = ConfirmPassword = string.Empty;
            SubPageVisible = false;
            SubPageKey = string.Empty;
        }
        catch (Exception e)
        {
            StatusText = e.Message.IsNotEmpty() ? e.Message : "密码修改失败";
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

    private async Task CreateActivationAsync()
    {
        try
        {
            await _service.CreateActivationCodeAsync();
            StatusText = "创建成功";
            await LoadDeviceStateAsync();
        }
        catch (Exception e)
        {
            StatusText = e.Message.IsNotEmpty() ? e.Message : "创建失败";
        }
    }

    /// <summary>
    /// The id and status are held in fields until the dialog is confirmed. Status 2 selects the
    /// activation-code message; any other status selects the device message.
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
        DeleteConfirmMessage = status == 2
            ? "确定要删除该激活码吗？"
            : "确定要删除该设备吗？";
        DeleteConfirmVisible = true;
    }

    /// <summary>
    /// The pending values are reset to 0 after the delete. A repeated confirm with nothing pending
    /// therefore hits the missing-ID check instead of deleting again.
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
        catch (Exception e)
        {
            StatusText = e.Message.IsNotEmpty() ? e.Message : "删除失败";
        }
    }

    /// <summary>
    /// Without a selected plan every loaded coupon counts as selectable. With a plan, coupons are
    /// split by IsCouponUsable against the plan subtotal, and both groups are sorted by their
    /// discount, largest first.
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
        var usable = Coupons.Where(x => IsCouponUsable(x, plan, subtotal)).OrderByDescending(x => CalculateDiscount(plan, subtotal, x)).ToList();
        var unavailable = Coupons.Where(x => !IsCouponUsable(x, plan, subtotal)).OrderByDescending(x => CalculateDiscount(plan, subtotal, x)).ToList();
        SelectableCoupons.AddRange(usable);
        UnavailableCoupons.AddRange(unavailable);
        HasSelectableCoupons = SelectableCoupons.Count > 0;
        HasUnavailableCoupons = UnavailableCoupons.Count > 0;
        HasCouponRows = HasSelectableCoupons || HasUnavailableCoupons;
    }

    /// <summary>
    /// With a plan selected, unusable coupons are ignored. With no plan, any coupon is accepted. A
    /// chosen coupon is marked as manual and the sub-page closes.
    /// </summary>
    private void SelectCoupon(TeltaRenCouponItem coupon)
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
    /// Reset clears the lists before the busy check, so a reset during a running load still empties
    /// them but fetches nothing. Only status-1 coupons are requested.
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
            // Items whose Id is already in Coupons are skipped, so a repeated page cannot add
            // duplicates.
            foreach (var item in items.Where(item => Coupons.All(x => x.Id != item.Id)))
            {
                Coupons.Add(item);
            }

            if (items.Count > 0)
            {
                _couponSelectPage++;
            }
            // A full page of 20 means more may follow. For example, 20 items advance the page and
            // keep paging on, while 7 items end paging.
            _couponSelectHasMore = items.Count >= 20;
            LoadSelectableCoupons();
            CouponSelectEmpty = !HasCouponRows;
        }
        finally
        {
            _couponSelectLoading = false;
        }
    }

    /// <summary>
    /// Unlike the selection loader, the busy check comes before the reset, so a reset requested
    /// during a load is dropped entirely.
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
        // Status 1, 2 and 3 highlight the matching tab; the other two tabs get a transparent
        // background and grey text.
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

    /// <summary>
    /// After a redeem, the reward dialog opens, the coupon page reloads on tab 1, Coupons is
    /// refilled from the first page of status-1 coupons, and the shared data is refreshed. Any
    /// failure is logged and its message shown.
    /// </summary>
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
            CouponReward = await _service.RedeemCouponCodeAsync(code);
            CouponActivationCode = string.Empty;
            StatusText = "领取成功";
            CouponRewardVisible = true;
            await LoadCouponPageAsync(1, true);
            Coupons.Clear();
            Coupons.AddRange(await _service.GetCouponsAsync(1, 1));
            await RefreshDataCoreAsync();
        }
        catch (Exception e)
        {
            Logging.SaveLog(nameof(TeltaRenMainViewModel) + ".SubmitCouponCode", e);
            StatusText = e.Message;
        }
    }

    /// <summary>
    /// For a claimable reward, the dialog closes only after the claim succeeds, so on failure it
    /// stays open for a retry. _claimingCoupon blocks repeat claims and also blocks dismissing or
    /// loading another reward while a claim runs.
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
            }
            catch (Exception e)
            {
                Logging.SaveLog(nameof(TeltaRenMainViewModel) + ".ClaimCoupon", e);
                StatusText = e.Message;
            }
            finally
            {
                _claimingCoupon = false;
            }
            return;
        }

        CouponRewardVisible = false;
        await LoadCouponPageAsync(1, true);
    }

    /// <summary>
    /// Dismissing a reward moves on to the next claimable coupon that has not yet been shown.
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
    /// The flag keeps the update notice hidden for the rest of the session. The chain then goes to
    /// the system notice, or straight to claimable coupons if no system notice is shown.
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
    /// Returns true only when the notice was shown. Update notes that are empty or exactly "0" fall
    /// back to the generic new-version text.
    /// </summary>
    private bool ShowUpdateNoticeIfNeeded()
    {
        if (_updateNoticeClosedThisSession || !HasNewVersion())
        {
            return false;
        }

        var notes = TeltaRenStorage.State.UpdateNote?.Trim() ?? string.Empty;
        UpdateNoticeText = notes.IsNotEmpty() && notes != "0"
            ? notes
            : "发现新版本，请更新后使用。";
        UpdateNoticeVisible = true;
        return true;
    }

    /// <summary>
    /// The notice is identified by the Base64 SHA-256 of its trimmed text, so any edit to the text
    /// resets the count. Each distinct text is shown at most 3 times, and the count is saved before
    /// the notice appears.
    /// </summary>
    private async Task<bool> ShowSystemNoticeIfNeededAsync()
    {
        var notice = NoticeText.Trim();
        if (notice.IsNullOrEmpty())
        {
            return false;
        }

        var noticeKey = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(notice)));
        var state = TeltaRenStorage.State;
        var shownCount = state.SystemNoticeShownKey == noticeKey ? state.SystemNoticeShownCount : 0;
        if (shownCount >= 3)
        {
            return false;
        }

        state.SystemNoticeShownKey = noticeKey;
        state.SystemNoticeShownCount = shownCount + 1;
        await TeltaRenStorage.SaveAsync();

        NoticeText = NormalizeNoticeText(notice);
        SystemNoticeVisible = true;
        return true;
    }

    private static string NormalizeNoticeText(string raw)
    {
        return raw.Trim();
    }

    /// <summary>
    /// Picks the first reward whose key is non-empty and not in _shownClaimableCouponKeys. Each
    /// reward is therefore offered once per session, and rewards without a target or campaign id
    /// are never offered.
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
    /// A target id takes precedence over a campaign id. For example, TargetId 5 with CampaignId 9
    /// gives "target:5", and both at 0 give an empty key.
    /// </summary>
    private static string BuildClaimableCouponKey(TeltaRenCouponReward reward)
    {
        return reward.TargetId > 0 ? $"target:{reward.TargetId}" : reward.CampaignId > 0 ? $"campaign:{reward.CampaignId}" : string.Empty;
    }

    /// <summary>
    /// Only status-1 coupons can be used from the coupon page. Plans are fetched if none are
    /// loaded, and the cheapest plan the coupon applies to is chosen.
    /// </summary>
    private async Task UseCouponFromPageAsync(TeltaRenCouponItem coupon)
    {
        if (coupon == null || coupon.Status != 1)
        {
            return;
        }

        if (Plans.Count == 0)
        {
            Plans.AddRange(await _service.GetPlansAsync());
        }

        var plan = Plans.Where(x => IsCouponUsableForPlan(coupon, x)).OrderBy(x => x.Price).FirstOrDefault();
        if (plan == null)
        {
            StatusText = "暂无可用套餐";
            return;
        }

        // The display list is switched to the plan's level or re-rendered, so the plan can be
        // found in DisplayPlans.
        if (BuyLevel != plan.Level)
        {
            SwitchBuyLevel(plan.Level);
        }
        else
        {
            RenderDisplayPlans();
        }

        var displayPlan = DisplayPlans.FirstOrDefault(x => x.Plan.Id == plan.Id);
        if (displayPlan != null)
        {
            SelectPlan(displayPlan);
        }
        else
        {
            // Fallback when the plan is not in the display list. A DeviceNum of 0 or less becomes
            // a device count of 1.
            SelectedPlan = plan;
            BuyDeviceCount = Math.Max(1, plan.DeviceNum);
        }

        // The coupon is assigned after the plan is selected and marked as manual. The view then
        // jumps to tab 1 with the sub-page closed.
        MatchedCoupon = coupon;
        _couponSelectedManually = true;
        UpdateBuyAction(false);
        _buyDefaultLevelApplied = true;
        SelectedTabIndex = 1;
        SubPageVisible = false;
        SubPageKey = string.Empty;
    }

    /// <summary>
    /// The expected VIP upgrade price replaces the computed plan total on the confirm page.
    /// </summary>
    private async Task ContinueVipUpgradePayAsync()
    {
        VipSvipNoticeVisible = false;
        await OpenPayConfirmAsync(false, VipSvipExpectedPrice);
    }

    /// <summary>
    /// A balance recharge offers only usdt and trx methods. The balance is formatted with up to two
    /// decimals, so 12.5 shows as "¥12.5" and 3 as "¥3".
    /// </summary>
    private async Task OpenPayConfirmAsync(bool balanceRecharge, double? overridePlanAmount = null)
    {
        PayConfirmIsBalanceRecharge = balanceRecharge;
        var paymentConfig = await _service.GetPaymentConfigAsync();
        PaymentItems.Clear();
        // The recharge flag is set at the start because RebuildPaymentGroups reads it to hide the
        // WeChat and Alipay groups.
        var paymentSource = balanceRecharge
            ? paymentConfig.Items.Where(x => x.PayType.Equals("usdt", StringComparison.OrdinalIgnoreCase)
                || x.PayType.Equals("trx", StringComparison.OrdinalIgnoreCase))
            : paymentConfig.Items;
        PaymentItems.AddRange(paymentSource);
        PayBalanceText = $"¥{paymentConfig.Balance:0.##}";
        RebuildPaymentGroups();
        IsBalancePaymentSelected = false;

        // The default choice is the first crypto method for a recharge. Otherwise it is WeChat,
        // then Alipay, then crypto. If no method exists and this is not a recharge, balance
        // payment is selected.
        SelectedPayment = balanceRecharge
            ? CryptoPayments.FirstOrDefault()
            : WechatPayments.FirstOrDefault() ?? AlipayPayments.FirstOrDefault() ?? CryptoPayments.FirstOrDefault();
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
            // An amount that cannot be parsed becomes 0. If this is neither a recharge nor a plan
            // purchase, the amount and summary keep their earlier values.
            var amount = double.TryParse(FormAmount.Trim(), out var parsedAmount) ? parsedAmount : 0;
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
    /// Pay types match without regard to case. A type other than wxpay, alipay, usdt or trx falls
    /// into no group and is not shown in any of them.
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
    /// Only the first item in each group has no divider; for example, three items get false, true,
    /// true.
    /// </summary>
    private static void UpdatePaymentDividers(IEnumerable<TeltaRenPaymentItem> items)
    {
        var list = items.ToList();
        for (var i = 0; i < list.Count; i++)
        {
            list[i].ShowDivider = i > 0;
        }
    }

    /// <summary>
    /// The current payment is kept if it belongs to the group, matched by Id. Otherwise the group's
    /// first item is chosen. An empty or unknown group changes nothing.
    /// </summary>
    private void SelectPaymentGroup(string group)
    {
        var items = group switch
        {
            "wechat" => WechatPayments.ToList(),
            "alipay" => AlipayPayments.ToList(),
            "crypto" => CryptoPayments.ToList(),
            _ => new List<TeltaRenPaymentItem>()
        };
        var selected = SelectedPayment != null && items.Any(x => x.Id == SelectedPayment.Id)
            ? items.First(x => x.Id == SelectedPayment.Id)
            : items.FirstOrDefault();
        if (selected != null)
        {
            SelectPayment(selected);
        }
    }

    /// <summary>
    /// Any pay type other than wxpay or alipay is put in the crypto group. Selection marks are set
    /// by reference, so only this exact item instance is shown as selected.
    /// </summary>
    private void SelectPayment(TeltaRenPaymentItem item)
    {
        IsBalancePaymentSelected = false;
        SelectedPayment = item;
        SelectedPaymentGroup = item.PayType.Equals("wxpay", StringComparison.OrdinalIgnoreCase)
            ? "wechat"
            : item.PayType.Equals("alipay", StringComparison.OrdinalIgnoreCase)
                ? "alipay"
                : "crypto";
        foreach (var payment in PaymentItems)
        {
            payment.IsSelected = ReferenceEquals(payment, item);
            payment.SelectedIcon = payment.IsSelected ? "/Resources/TeltaRen/pay_click.png" : "/Resources/TeltaRen/pay_no_click.png";
        }
        UpdatePaymentGroupState();
    }
}
