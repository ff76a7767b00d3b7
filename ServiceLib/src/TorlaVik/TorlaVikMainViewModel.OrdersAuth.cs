/*
 * Partial view-model logic behind the payment picker, order detail, balance recharge and withdraw
 * forms, sign-in flows, paged lists, proxy core start-up and home screen state. All remote work
 * goes through `_service`. `SubPageKey` and `SubPageVisible` decide which sub page is open, and
 * load-more requests are routed by the current key. Each paged list keeps its own page number,
 * has-more flag and loading flag, so overlapping loads of the same list are dropped. Work on pool
 * threads (order polling, core messages) reaches bound properties only through
 * `RxSchedulers.MainThreadScheduler`.
 */
using System.Net;
using Disposable = ReactiveUI.Primitives.Disposables.Scope;
using Observable = ReactiveUI.Primitives.Signals.Signal;
using ReactiveUI.Primitives.Concurrency;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Maps the group name to a snapshot of that group's payments; an unknown name yields an empty
    /// list. The current payment is kept when the chosen group holds one with the same Id;
    /// otherwise the group's first entry is used. For example, switching to "alipay" while a WeChat
    /// item is selected picks the first Alipay item.
    /// </summary>
    private void SelectPaymentGroup(string group)
    {
        var payments = group switch
        {
            "wechat" => WechatPayments.ToList(),
            "alipay" => AlipayPayments.ToList(),
            "crypto" => CryptoPayments.ToList(),
            _ => []
        };
        var next = SelectedPayment is not null && payments.Any(it => it.Id == SelectedPayment.Id)
            ? payments.First(it => it.Id == SelectedPayment.Id)
            : payments.FirstOrDefault();
        // An empty group leaves the selection and the group visibility flags untouched.
        if (next is not null)
        {
            SelectPayment(next);
        }
    }

    /// <summary>
    /// Balance payment and a listed payment are exclusive, so the balance flag is cleared first.
    /// The group comes from PayType, ignoring case: "wxpay" maps to wechat, "alipay" to alipay, and
    /// any other value to crypto.
    /// </summary>
    private void SelectPayment(TorlaVikPaymentItem item)
    {
        IsBalancePaymentSelected = false;
        SelectedPayment = item;
        SelectedPaymentGroup = item.PayType.Equals("wxpay", StringComparison.OrdinalIgnoreCase) ? "wechat"
            : item.PayType.Equals("alipay", StringComparison.OrdinalIgnoreCase) ? "alipay"
            : "crypto";
        // Entries are compared with ==, so only the passed instance gets the clicked icon and
        // every other entry in PaymentItems is reset.
        foreach (var candidate in PaymentItems)
        {
            candidate.IsSelected = candidate == item;
            candidate.SelectedIcon = candidate.IsSelected
                ? "/Resources/TorlaVik/pay_click.png"
                : "/Resources/TorlaVik/pay_no_click.png";
        }

        UpdatePaymentGroupState();
    }

    /// <summary>
    /// Returns without change while the pay confirmation is a balance recharge. Otherwise it clears
    /// the listed selection and every highlight; group "balance" then hides all three payment lists
    /// in UpdatePaymentGroupState.
    /// </summary>
    private void SelectBalancePayment()
    {
        if (PayConfirmIsBalanceRecharge)
        {
            return;
        }

        SelectedPayment = null;
        IsBalancePaymentSelected = true;
        SelectedPaymentGroup = "balance";
        foreach (var candidate in PaymentItems)
        {
            candidate.IsSelected = false;
            candidate.SelectedIcon = "/Resources/TorlaVik/pay_no_click.png";
        }

        UpdatePaymentGroupState();
    }

    /// <summary>
    /// A list is shown only when it has entries and its group is selected, so "balance" or any
    /// other value hides all three.
    /// </summary>
    private void UpdatePaymentGroupState()
    {
        ShowWechatPayments = HasWechatPayments && SelectedPaymentGroup == "wechat";
        ShowAlipayPayments = HasAlipayPayments && SelectedPaymentGroup == "alipay";
        ShowCryptoPayments = HasCryptoPayments && SelectedPaymentGroup == "crypto";
    }

    /// <summary>
    /// CurrentOrderId is stored before the fetch and stays set even when the fetch fails. The sub
    /// page opens and polling starts only after a non-null detail arrives; exceptions are logged
    /// and their message, or a fallback, goes to StatusText.
    /// </summary>
    private async Task OpenOrderDetailAsync(string orderId)
    {
        if (orderId.IsNullOrEmpty())
        {
            StatusText = "订单号为空";
            return;
        }

        CurrentOrderId = orderId;
        try
        {
            CurrentOrderDetail = await _service.GetOrderDetailAsync(orderId);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikMainViewModel.OpenOrderDetail", ex);
            StatusText = ex.Message.IsNotEmpty() ? ex.Message : "订单详情获取失败";
            return;
        }

        if (CurrentOrderDetail == null)
        {
            StatusText = "订单详情获取失败";
            return;
        }

        SubPageKey = "orderDetail";
        SubPageTitle = "订单详情";
        SubPageVisible = true;
        StartOrderDetailPolling(orderId);
    }

    /// <summary>
    /// The previous poller is always stopped first, so at most one loop runs per view model.
    /// Polling starts only while the detail's Status is 1. Every 5 seconds it refetches; null
    /// results are skipped, and fetch exceptions are logged while the loop continues.
    /// </summary>
    private void StartOrderDetailPolling(string orderId)
    {
        StopOrderDetailPolling();
        if (CurrentOrderDetail?.Status != 1)
        {
            return;
        }

        // The source is kept in a field so StopOrderDetailPolling, or the next start, can cancel
        // this loop.
        _orderDetailPollingCts = new CancellationTokenSource();
        var token = _orderDetailPollingCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), token);
                // Re-checked after the delay so a cancel that lands right as the delay ends still
                // stops the loop before another request.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    var detail = await _service.GetOrderDetailAsync(orderId);
                    if (detail == null)
                    {
                        continue;
                    }

                    // The loop runs on a pool thread, so the bound property and the refresh
                    // (which changes bound collections) go through the main thread scheduler.
                    RxSchedulers.MainThreadScheduler.Schedule(detail, (_, item) =>
                    {
                        CurrentOrderDetail = item;
                        return Disposable.Empty;
                    });
                    // Only status 2 ends the loop; it then schedules a full data refresh on the
                    // main thread. An order that stays at status 1 is polled until cancelled.
                    if (detail.Status == 2)
                    {
                        Logging.SaveLog("TorlaVikMainViewModel.OrderDetailPolling.Success");
                        RxSchedulers.MainThreadScheduler.Schedule(() => _ = RefreshDataCoreAsync());
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logging.SaveLog("TorlaVikMainViewModel.OrderDetailPolling.Error", ex);
                }
            }
        }, token);
    }

    /// <summary>
    /// Cancel comes before Dispose so the running loop sees the request. Clearing the field makes
    /// repeated calls do nothing.
    /// </summary>
    private void StopOrderDetailPolling()
    {
        _orderDetailPollingCts?.Cancel();
        _orderDetailPollingCts?.Dispose();
        _orderDetailPollingCts = null;
    }

    /// <summary>
    /// Only open orders (status 1) with an id can be closed. After the server call succeeds, the
    /// item is marked locally so the list updates without a reload; on failure the item is left as
    /// it was.
    /// </summary>
    private async Task CancelOrderAsync(TorlaVikOrderItem item)
    {
        if (item.Status != 1 || item.OrderId.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            await _service.CloseOrderAsync(item.OrderId);
            item.MarkCanceled();
            StatusText = "已取消该订单";
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikMainViewModel.CancelOrder", ex);
            StatusText = ex.Message;
        }
    }

    /// <summary>
    /// Works on CurrentOrderDetail. QR-code orders (OpenType 1) and token payments get a hint to
    /// pay in the QR area instead of a browser. An empty PayUrl gets a message, and only a
    /// non-empty URL is opened externally.
    /// </summary>
    private void OpenOrderPayAction()
    {
        var payTarget = CurrentOrderDetail;
        if (payTarget == null)
        {
            return;
        }

        if (payTarget.OpenType == 1 || payTarget.IsTokenPay)
        {
            StatusText = "请在二维码区域完成支付";
            return;
        }

        if (payTarget.PayUrl.IsNullOrEmpty())
        {
            StatusText = "支付链接为空";
            return;
        }

        OpenExternal(payTarget.PayUrl);
    }

    /// <summary>
    /// Both balance texts get the server balance with two decimals. The placeholder text is set
    /// only when the minimum is above 0. Withdraw-only fields (suffix, address tip, name input,
    /// rule picker) and the amount are cleared, so nothing from the withdraw form remains.
    /// </summary>
    private async Task LoadBalanceRechargeAsync()
    {
        var config = await _service.GetBalanceRechargeConfigAsync();
        BalanceText = config.Balance.ToString("0.00");
        MeBalanceText = config.Balance.ToString("0.00");
        BalanceRechargeMin = config.BalanceMin;
        BalanceAmountPlaceholder = config.BalanceMin > 0 ? $"最低充值{config.BalanceMin}元" : string.Empty;
        BalanceMinHint = string.Empty;
        BalanceAmountSuffix = string.Empty;
        BalanceActionTip = config.Tip;
        BalanceAddressTip = string.Empty;
        ShowAlipayNameInput = false;
        HasMultipleWithdrawRules = false;
        FormAmount = string.Empty;
    }

    /// <summary>
    /// Replaces the rules with the server list; the rule picker is shown only when more than one
    /// rule exists. The first rule is selected, or null for an empty list, which clears the rule
    /// texts. BalanceRechargeMin is set to 0 and the amount, account and name fields are emptied.
    /// </summary>
    private async Task LoadBalanceWithdrawAsync()
    {
        var config = await _service.GetWithdrawConfigAsync();
        BalanceText = config.Balance.ToString("0.00");
        MeBalanceText = config.Balance.ToString("0.00");
        BalanceRechargeMin = 0;
        WithdrawRules.Clear();
        WithdrawRules.AddRange(config.Rules);
        HasMultipleWithdrawRules = WithdrawRules.Count > 1;
        SelectWithdrawRule(WithdrawRules.FirstOrDefault());
        FormAmount = FormAccount = FormAlipayName = string.Empty;
    }

    /// <summary>
    /// Marks only the given rule as selected and builds the texts from it. With WithdrawMin 100,
    /// WithdrawRate 5 and Ratio 7, the placeholder shows "100", the tip shows "5%" and "1:7". The
    /// alipay type asks for an account and shows the name input. Other types ask for an address
    /// named by the rule's Label, or "USDT" when there is no rule.
    /// </summary>
    private void SelectWithdrawRule(TorlaVikWithdrawRule? rule)
    {
        foreach (var item in WithdrawRules)
        {
            item.IsSelected = item == rule;
        }

        SelectedWithdrawRule = rule;
        BalanceAmountPlaceholder = rule is not null ? $"满{FormatBalanceRuleNumber(rule.WithdrawMin)}元方可提现" : string.Empty;
        BalanceMinHint = string.Empty;
        BalanceActionTip = rule is not null
            ? $"提现手续费：{FormatBalanceRuleNumber(rule.WithdrawRate)}%，比例1:{FormatBalanceRuleNumber(rule.Ratio)}"
            : string.Empty;
        BalanceAddressTip = rule?.WithdrawTip ?? string.Empty;
        BalanceAccountPlaceholder = rule?.WithdrawType == "alipay"
            ? "请输入支付宝账号"
            : $"请输入{rule?.Label ?? "USDT"}提现地址";
        BalanceNamePlaceholder = "请输入支付宝姓名";
        ShowAlipayNameInput = rule?.WithdrawType == "alipay";
        UpdateBalanceAmountSuffix();
    }

    /// <summary>
    /// The suffix appears only on the balanceWithdraw sub page with a rule selected; unparseable
    /// input counts as 0. The formula is amount*(100-rate)/100/ratio. For amount 100, rate 5 and
    /// ratio 7: 100*95/100/7 = 13.571…, shown as "13.57" followed by Unit. A non-positive amount or
    /// ratio shows "0.00" followed by Unit.
    /// </summary>
    private void UpdateBalanceAmountSuffix()
    {
        if (SubPageKey != "balanceWithdraw" || SelectedWithdrawRule is null)
        {
            BalanceAmountSuffix = string.Empty;
            return;
        }

        var amount = double.TryParse(FormAmount.Trim(), out var parsed) ? parsed : 0;
        var converted = amount <= 0 || SelectedWithdrawRule.Ratio <= 0
            ? 0
            : amount * (100 - SelectedWithdrawRule.WithdrawRate) / 100 / SelectedWithdrawRule.Ratio;
        BalanceAmountSuffix = $"{converted:0.00}{SelectedWithdrawRule.Unit}";
    }

    /// <summary>
    /// Values within 0.000001 above their floor print with no decimals, others with two: 100.0
    /// gives "100" and 2.5 gives "2.50".
    /// </summary>
    private static string FormatBalanceRuleNumber(double value)
    {
        return Math.Abs(value - Math.Floor(value)) < 0.000001 ? value.ToString("0") : value.ToString("0.00");
    }

    /// <summary>
    /// The amount must parse and be positive. The minimum is enforced only when it is above 0
    /// (minimum 10, amount 5 is rejected). The payment confirmation is then opened in recharge
    /// mode.
    /// </summary>
    private async Task SubmitBalanceRechargeAsync()
    {
        if (!double.TryParse(FormAmount.Trim(), out var amount) || amount <= 0)
        {
            StatusText = "请输入充值金额";
            return;
        }

        if (BalanceRechargeMin > 0 && amount < BalanceRechargeMin)
        {
            StatusText = $"最低充值金额{BalanceRechargeMin}元";
            return;
        }

        await OpenPayConfirmAsync(true);
    }

    /// <summary>
    /// Checks run in order: rule and amount, rule minimum, balance, account, then Alipay name for
    /// the alipay type. Only the first failing check sets its message. On success the sub page
    /// closes and all data is reloaded; a failure shows the exception message or a fallback.
    /// </summary>
    private async Task SubmitWithdrawAsync()
    {
        if (SelectedWithdrawRule is null || !double.TryParse(FormAmount.Trim(), out var amount) || amount <= 0)
        {
            StatusText = "请输入提现金额";
            return;
        }

        if (SelectedWithdrawRule.WithdrawMin > 0 && amount < SelectedWithdrawRule.WithdrawMin)
        {
            StatusText = $"满{FormatBalanceRuleNumber(SelectedWithdrawRule.WithdrawMin)}元方可提现";
            return;
        }

        // The balance is read back from BalanceText, which holds the two-decimal formatted value;
        // if it does not parse, this check is skipped.
        if (double.TryParse(BalanceText, out var currentBalance) && amount > currentBalance)
        {
            StatusText = "提现金额不能超过当前余额";
            return;
        }

        if (FormAccount.Trim().IsNullOrEmpty())
        {
            StatusText = "请输入提现账号";
            return;
        }

        if (SelectedWithdrawRule.WithdrawType == "alipay" && FormAlipayName.Trim().IsNullOrEmpty())
        {
            StatusText = "请输入支付宝姓名";
            return;
        }

        try
        {
            await _service.SubmitWithdrawAsync(amount, SelectedWithdrawRule.WithdrawType, FormAccount.Trim(), FormAlipayName.Trim());
            StatusText = "提交成功";
            SubPageVisible = false;
            SubPageKey = string.Empty;
            await RefreshDataCoreAsync();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message.IsNotEmpty() ? ex.Message : "提交失败";
        }
    }

    /// <summary>
    /// Joins the stored invite base URL and the user's invite code; a missing part adds nothing, so
    /// both missing gives an empty string.
    /// </summary>
    private string BuildInviteLink()
    {
        var baseUrl = TorlaVikStorage.State.InviteUrl.IsNotEmpty() ? TorlaVikStorage.State.InviteUrl : string.Empty;
        var code = TorlaVikStorage.State.UserInviteCode.IsNotEmpty() ? TorlaVikStorage.State.UserInviteCode : string.Empty;
        return baseUrl + code;
    }

    /// <summary>
    /// Unknown keys get the same title as "aboutUs"; the key itself is still passed through
    /// unchanged for loading.
    /// </summary>
    private async Task OpenRichTextAsync(string key)
    {
        var title = key switch
        {
            "privacyPolicy" => "隐私政策",
            "userAgreement" => "用户协议",
            "aboutUs" => "关于我们",
            _ => "关于我们"
        };
        await OpenRichTextAsync(key, title);
    }

    /// <summary>
    /// The sub page opens with loading text before the fetch, so it shows while waiting. An empty
    /// result leaves that loading text in place.
    /// </summary>
    private async Task OpenRichTextAsync(string key, string title)
    {
        SubPageKey = "richText";
        SubPageTitle = title;
        SubPageVisible = true;
        RichTextContent = "内容加载中..";

        var content = await _service.GetRichTextAsync(key);
        RichTextContent = content.IsNotEmpty() ? content : "内容加载中..";
    }

    /// <summary>
    /// Each validator writes its own AuthMessage when it fails. Email and password are trimmed
    /// before sending. On success the data is refreshed, the first tab is selected and any sub page
    /// is closed.
    /// </summary>
    private async Task SubmitLoginAsync()
    {
        if (!ValidateAgree() || !ValidateEmailPassword(AuthEmail, AuthPassword, register: false))
        {
            return;
        }

        AuthLoadingText = "正在登录中";
        await RunAuthAsync(async () =>
        {
            await _service.EmailLoginAsync(AuthEmail.Trim(), AuthPassword.Trim());
            AuthMessage = "登录成功";
            await RefreshDataCoreAsync();
            SelectedTabIndex = 0;
            SubPageVisible = false;
            SubPageKey = string.Empty;
        });
    }

    /// <summary>
    /// Validation order: agreement, email, matching confirmation (compared after trimming), then
    /// password length. The trimmed invite code is sent even when empty.
    /// </summary>
    private async Task SubmitRegisterAsync()
    {
        if (!ValidateAgree() || !ValidateEmail(AuthEmail, register: true))
        {
            return;
        }

        if (AuthPassword.Trim() != RegisterConfirmPassword.Trim())
        {
            AuthMessage = "两次密码不一致";
            return;
        }

        if (!ValidatePassword(AuthPassword, register: true))
        {
            return;
        }

        AuthLoadingText = "正在注册中";
        await RunAuthAsync(async () =>
        {
            await _service.RegisterAsync(AuthEmail.Trim(), AuthPassword.Trim(), InviteCode.Trim());
            AuthMessage = "注册成功";
            await RefreshDataCoreAsync();
            SelectedTabIndex = 0;
            SubPageVisible = false;
            SubPageKey = string.Empty;
        });
    }

    /// <summary>
    /// A non-empty message returned by the server replaces the default success text.
    /// </summary>
    private async Task SubmitActivationLoginAsync()
    {
        if (ActivationCode.Trim().IsNullOrEmpty())
        {
            AuthMessage = "请输入激活码";
            return;
        }

        AuthLoadingText = "正在登录中";
        await RunAuthAsync(async () =>
        {
            var message = await _service.ActivationLoginAsync(ActivationCode.Trim());
            AuthMessage = message.IsNotEmpty() ? message : "登录成功";
            await RefreshDataCoreAsync();
            SelectedTabIndex = 0;
            SubPageVisible = false;
            SubPageKey = string.Empty;
        });
    }

    /// <summary>
    /// AuthLoading serves as a re-entrancy guard, so a second submit while one is running is
    /// ignored. Any exception, including one from the refresh inside the action, ends up in
    /// AuthMessage, and the finally block always clears the flag.
    /// </summary>
    private async Task RunAuthAsync(Func<Task> action)
    {
        if (AuthLoading) return;
        try
        {
            AuthLoading = true;
            AuthMessage = string.Empty;
            await action();
        }
        catch (Exception ex)
        {
            AuthMessage = ex.Message.IsNotEmpty() ? ex.Message : "操作失败";
        }
        finally
        {
            AuthLoading = false;
        }
    }

    private bool ValidateAgree()
    {
        if (AuthAgree)
        {
            return true;
        }

        AuthMessage = "请先同意用户协议与隐私政策";
        return false;
    }

    /// <summary>
    /// Short-circuits, so a bad email stops before the password check and only one message is set.
    /// </summary>
    private bool ValidateEmailPassword(string email, string password, bool register)
    {
        return ValidateEmail(email, register) && ValidatePassword(password, register);
    }

    private bool ValidateEmail(string email, bool register)
    {
        var value = email.Trim();
        if ((register && value.Length < 6) || (!register && (value.Length < 6 || !System.Text.RegularExpressions.Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))))
        {
            AuthMessage = "邮箱格式不正确";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The trimmed length must be at least 8; the message differs between registration and login.
    /// </summary>
    private bool ValidatePassword(string password, bool register)
    {
        if (password.Trim().Length < 8)
        {
            AuthMessage = register ? "密码不能小于8位" : "密码不正确";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Empty input returns placeholder text. Line breaks become newlines, closing paragraphs become
    /// blank lines, and the remaining tags are removed non-greedily.
    /// "&lt;p&gt;Hi&lt;br/&gt;there&lt;/p&gt;" becomes "Hi\nthere\n\n", then "Hi\nthere" after
    /// trimming.
    /// </summary>
    private static string HtmlToText(string html)
    {
        if (html.IsNullOrEmpty())
        {
            return "暂无内容";
        }

        var withoutBreaks = System.Text.RegularExpressions.Regex.Replace(html, @"<br\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var withoutParagraphs = System.Text.RegularExpressions.Regex.Replace(withoutBreaks, @"</p\s*>", "\n\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Entities are decoded only after tags are removed. That way, text such as &lt;b&gt;
        // survives as literal "<b>" instead of being stripped as a tag.
        return WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(withoutParagraphs, "<.*?>", string.Empty)).Trim();
    }

    /// <summary>
    /// Switching type or requesting a reset restarts at page 1 with an empty list; otherwise the
    /// call stops once no more pages remain. The page advances only when items came back, and more
    /// pages are assumed only after a full page of 10. So 10 items lead to page 2, while 7 items
    /// end paging. Fetch exceptions reach the caller after the loading flag is cleared.
    /// </summary>
    private async Task LoadOrdersAsync(int orderType, bool reset)
    {
        if (_ordersLoading)
        {
            return;
        }

        // OrderType still holds the previous tab here; it is updated only afterwards.
        if (reset || OrderType != orderType)
        {
            _ordersPage = 1;
            _ordersHasMore = true;
            Orders.Clear();
            OrderEmpty = false;
        }
        else if (!_ordersHasMore)
        {
            return;
        }

        _ordersLoading = true;
        OrderType = orderType;
        OrderMemberTabBg = orderType == 1 ? "#BFECE4" : "Transparent";
        OrderBalanceTabBg = orderType == 2 ? "#BFECE4" : "Transparent";
        OrderMemberTabColor = orderType == 1 ? "#1E6959" : "#707070";
        OrderBalanceTabColor = orderType == 2 ? "#1E6959" : "#707070";

        try
        {
            var items = await _service.GetOrdersAsync(orderType, _ordersPage);
            Orders.AddRange(items);
            if (items.Count > 0)
            {
                _ordersPage++;
            }

            _ordersHasMore = items.Count >= 10;
            OrderEmpty = Orders.Count == 0;
        }
        finally
        {
            _ordersLoading = false;
        }
    }

    /// <summary>
    /// Same paging pattern as orders, with full pages of 20. Dividers are recalculated after each
    /// append because the former last row now needs one.
    /// </summary>
    private async Task LoadBalanceItemsAsync(bool reset)
    {
        if (_balanceLoading)
        {
            return;
        }

        if (reset)
        {
            _balancePage = 1;
            _balanceHasMore = true;
            BalanceItems.Clear();
            BalanceEmpty = false;
        }
        else if (!_balanceHasMore)
        {
            return;
        }

        _balanceLoading = true;
        try
        {
            var items = await _service.GetBalanceItemsAsync(_balancePage);
            BalanceItems.AddRange(items);
            if (items.Count > 0)
            {
                _balancePage++;
            }

            _balanceHasMore = items.Count >= 20;
            UpdateBalanceDividers();
            BalanceEmpty = BalanceItems.Count == 0;
        }
        finally
        {
            _balanceLoading = false;
        }
    }

    /// <summary>
    /// Same paging pattern, with full pages of 10.
    /// </summary>
    private async Task LoadTeamItemsAsync(bool reset)
    {
        if (_teamLoading)
        {
            return;
        }

        if (reset)
        {
            _teamPage = 1;
            _teamHasMore = true;
            TeamItems.Clear();
            TeamEmpty = false;
        }
        else if (!_teamHasMore)
        {
            return;
        }

        _teamLoading = true;
        try
        {
            var items = await _service.GetTeamItemsAsync(_teamPage);
            TeamItems.AddRange(items);
            if (items.Count > 0)
            {
                _teamPage++;
            }

            _teamHasMore = items.Count >= 10;
            UpdateTeamDividers();
            TeamEmpty = TeamItems.Count == 0;
        }
        finally
        {
            _teamLoading = false;
        }
    }

    /// <summary>
    /// Routes a load-more request by the open sub page; any other key does nothing. Every branch
    /// continues from the stored page rather than resetting.
    /// </summary>
    public async Task LoadMoreCurrentSubPageAsync()
    {
        switch (SubPageKey)
        {
            case "orders":
                await LoadOrdersAsync(OrderType, reset: false);
                break;
            case "balance":
                await LoadBalanceItemsAsync(reset: false);
                break;
            case "team":
                await LoadTeamItemsAsync(reset: false);
                break;
            case "coupons":
                await LoadCouponPageAsync(CouponStatus, reset: false);
                break;
            case "couponSelect":
                await LoadSelectableCouponsAsync(reset: false);
                break;
        }
    }

    /// <summary>
    /// Every row except the last shows a divider; an empty list needs no change.
    /// </summary>
    private void UpdateTeamDividers()
    {
        for (var i = 0; i < TeamItems.Count; i++)
        {
            TeamItems[i].ShowDivider = i < TeamItems.Count - 1;
        }
    }

    private void UpdateBalanceDividers()
    {
        for (var i = 0; i < BalanceItems.Count; i++)
        {
            BalanceItems[i].ShowDivider = i < BalanceItems.Count - 1;
        }
    }

    private void UpdateDeviceDividers()
    {
        for (var i = 0; i < DeviceItems.Count; i++)
        {
            DeviceItems[i].ShowDivider = i < DeviceItems.Count - 1;
        }
    }

    /// <summary>
    /// Runs its steps in order: DNS, config template, profiles, then the core, which reports
    /// through UpdateCoreMessageAsync. Statistics start only when either option is on, with a
    /// callback that does nothing. The flag is set only after every step succeeds, so a failure
    /// lets a later call start over.
    /// </summary>
    private async Task EnsureCoreInitializedAsync()
    {
        if (_coreInitialized)
        {
            return;
        }

        await ConfigHandler.InitBuiltinDNS(_appConfig);
        await ConfigHandler.InitBuiltinFullConfigTemplate(_appConfig);
        await ProfileExManager.Instance.Init();
        await CoreManager.Instance.Init(_appConfig, UpdateCoreMessageAsync);
        if (_appConfig.GuiItem.EnableStatistics || _appConfig.GuiItem.DisplayRealTimeSpeed)
        {
            await StatisticsManager.Instance.Init(_appConfig, _ => Task.CompletedTask);
        }

        _coreInitialized = true;
    }

    /// <summary>
    /// Ignores empty messages and drops node summary lines entirely. Lines that look like start or
    /// config errors are logged. StatusText changes only when notify is set, and then through the
    /// main thread because the core may call from another thread.
    /// </summary>
    private Task UpdateCoreMessageAsync(bool notify, string message)
    {
        if (message.IsNullOrEmpty())
        {
            return Task.CompletedTask;
        }

        var trimmedMessage = message.Trim();
        if (IsCoreNodeSummary(trimmedMessage))
        {
            return Task.CompletedTask;
        }

        if (IsCoreDiagnosticMessage(trimmedMessage))
        {
            Logging.SaveLog($"TorlaVikCore: {trimmedMessage}");
        }

        if (notify)
        {
            RxSchedulers.MainThreadScheduler.Schedule(trimmedMessage, (_, msg) =>
            {
                StatusText = msg;
                return Disposable.Empty;
            });
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Substring matches that ignore case, so the phrase may appear anywhere in the line.
    /// </summary>
    private static bool IsCoreDiagnosticMessage(string message)
    {
        return message.Contains("Failed to start", StringComparison.OrdinalIgnoreCase)
            || message.Contains("failed to load config", StringComparison.OrdinalIgnoreCase)
            || message.Contains("failed to build", StringComparison.OrdinalIgnoreCase)
            || message.Contains("The feature", StringComparison.OrdinalIgnoreCase)
            || message.Contains("address already in use", StringComparison.OrdinalIgnoreCase)
            || message.Contains("unable to listen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefix matches that ignore case on the protocol tag that starts a line.
    /// </summary>
    private static bool IsCoreNodeSummary(string message)
    {
        return message.StartsWith("[VLESS]", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("[VMess]", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("[Trojan]", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("[Shadowsocks]", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("[Socks]", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("[HTTP]", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fills bound properties from the stored state, with defaults for missing values, so the UI
    /// shows content before any network call. The website is shown with its http or https scheme
    /// removed. Login counts as registered only when identity is 2 and an email exists.
    /// </summary>
    private void BindCachedState()
    {
        var state = TorlaVikStorage.State;
        UserEmail = state.UserEmail.IsNotEmpty() ? state.UserEmail : "游客账号";
        BalanceText = state.UserBalance.ToString("0.00");
        MeBalanceText = state.UserBalance.ToString("0.00");
        CouponText = state.UserCouponCount.ToString();
        VipText = BuildVipText(state.UserVipLevel, state.UserExpiredAt);
        BindHomeVipInfo(state.UserVipLevel, state.UserExpiredAt, state.UserSourceType);
        WebsiteText = state.Website.IsNotEmpty()
            ? state.Website.Replace("https://", "", StringComparison.OrdinalIgnoreCase).Replace("http://", "", StringComparison.OrdinalIgnoreCase)
            : "SITE.EXAMPLE";
        CustomerUrl = state.Customer ?? string.Empty;
        NoticeText = state.SystemNotice ?? string.Empty;
        AppVersionText = Utils.GetVersion(false);
        UpdateStatusText = HasNewVersion() ? "有新版本" : "已是最新版本";
        UpdateStatusColor = HasNewVersion() ? "#12BA96" : "#767676";
        RouteMode = state.RouteMode.IsNotEmpty() ? state.RouteMode : "smart";
        SignTipText = state.SignTip.IsNotEmpty() ? state.SignTip : "VIP签到可获得双倍奖励哦!";
        ShareTipText = state.ShareTip.IsNotEmpty() ? state.ShareTip : "分享可获得现金和时长";
        BuyRechargeTip = state.RechargeTip.IsNotEmpty()
            ? state.RechargeTip
            : "购买后未显示套餐请等待1分钟，若没有到账请联系客服";
        ApplyHomeBanners(state.Banners);
        IsRegistered = state.UserIdentity == 2 && state.UserEmail.IsNotEmpty();
        MeLoginTitle = state.UserIdentity == 2 && state.UserEmail.IsNotEmpty() ? state.UserEmail : "登录/注册";
        MeLoginSubtitle = "邀请码：" + (state.UserInviteCode.IsNotEmpty() ? state.UserInviteCode : "--");
        // Level 1 and 2 have their own titles; any other level, including 0, falls back to the
        // ordinary member title.
        MeVipTitle = state.UserVipLevel switch
        {
            1 => "VIP 高级会员",
            2 => "SVIP 超级会员",
            _ => "普通会员"
        };
        MeVipRemainText = FormatMeVipRemainingTime(state.UserExpiredAt);
    }

    /// <summary>
    /// The old rotation is disposed before the sources are replaced, so only one timer runs. No
    /// sources shows the built-in image, a single source stays static, and two or more rotate every
    /// 4 seconds on the main thread.
    /// </summary>
    private void ApplyHomeBanners(string raw)
    {
        var sources = ParseBannerUrls(raw);
        _bannerRotationSubscription?.Dispose();
        _bannerRotationSubscription = null;

        _homeBannerSources = sources;
        _homeBannerIndex = 0;
        if (_homeBannerSources.Count == 0)
        {
            HomeBannerSource = "/Resources/TorlaVik/home_tehui.png";
            return;
        }

        HomeBannerSource = _homeBannerSources[0];
        if (_homeBannerSources.Count <= 1)
        {
            return;
        }

        _bannerRotationSubscription = Observable.Interval(TimeSpan.FromSeconds(4), RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => AdvanceHomeBanner());
        Logging.SaveLog($"TorlaVikMainViewModel.BannerRotation.Started: count={_homeBannerSources.Count}");
    }

    /// <summary>
    /// The index wraps with modulo; with 3 sources it goes 0, 1, 2, 0.
    /// </summary>
    private void AdvanceHomeBanner()
    {
        if (_homeBannerSources.Count <= 1)
        {
            return;
        }

        _homeBannerIndex = (_homeBannerIndex + 1) % _homeBannerSources.Count;
        HomeBannerSource = _homeBannerSources[_homeBannerIndex];
    }
}
