/*
 * Backs the order, balance, sign-in and home-screen parts of the main view model, and each step
 * calls the injected `_service` and writes the results into bindable properties. `SubPageKey`,
 * `SubPageTitle` and `SubPageVisible` choose which sub-page shows, and the paged loaders and
 * `LoadMoreCurrentSubPageAsync` dispatch on `SubPageKey`. Paging keeps a page number, a has-more
 * flag and a loading guard for each list. One cancellation source drives order-detail polling and
 * one subscription drives banner rotation; each is torn down before it is replaced. Core start-up
 * runs once, and core messages are filtered before they reach the log or `StatusText`.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.IO.Compression;
using System.Net;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using NLog.Targets.Wrappers;
using DynamicData;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Models.Dto;
using ServiceLib.Manager;

namespace ServiceLib.TeltaRen;

public sealed partial class TeltaRenMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Does nothing while the confirm dialog is for a balance recharge, so a recharge can never
    /// pick balance as its own payment method. Otherwise it clears the selected payment item and
    /// marks balance as the chosen group.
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
        // Resets every listed payment item so that no item looks selected alongside the balance
        // option.
        foreach (var item in PaymentItems)
        {
            item.IsSelected = false;
            item.SelectedIcon = "/Resources/TeltaRen/pay_no_click.png";
        }
        UpdatePaymentGroupState();
    }

    /// <summary>
    /// A group's list shows only when it has items and is the selected group. With the group set to
    /// "balance", all three lists are hidden.
    /// </summary>
    private void UpdatePaymentGroupState()
    {
        ShowWechatPayments = HasWechatPayments && SelectedPaymentGroup == "wechat";
        ShowAlipayPayments = HasAlipayPayments && SelectedPaymentGroup == "alipay";
        ShowCryptoPayments = HasCryptoPayments && SelectedPaymentGroup == "crypto";
    }

    /// <summary>
    /// `CurrentOrderId` is set before the fetch, so it holds the requested id even when loading
    /// fails. On an exception or a null result, only `StatusText` changes and the sub-page stays
    /// closed. On success the detail page opens and polling starts.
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
            Logging.SaveLog("TeltaRenMainViewModel.OpenOrderDetail", ex);
            StatusText = ex.Message.IsNotEmpty() ? ex.Message : "订单详情获取失败";
            return;
        }
        if (CurrentOrderDetail is null)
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
    /// Stops any earlier poll first, so at most one poll is running at a time. Polling runs only
    /// when the loaded detail has status 1. It makes up to 45 checks 2000 ms apart, about 90
    /// seconds in all. A check that returns null is skipped and does not count as a change.
    /// </summary>
    private void StartOrderDetailPolling(string orderId)
    {
        StopOrderDetailPolling();
        if (CurrentOrderDetail?.Status != 1)
        {
            return;
        }
        _orderDetailPollingCts = new CancellationTokenSource();
        var token = _orderDetailPollingCts.Token;
        var poll = async () =>
        {
            for (var i = 0; i < 45 && !token.IsCancellationRequested; i++)
            {
                // When the token is cancelled, the delay throws. That ends the lambda as a
                // cancelled task, not a faulted one, so the `OnlyOnFaulted` continuation does not
                // log a normal stop.
                await Task.Delay(2000, token);
                var detail = await _service.GetOrderDetailAsync(orderId, true);
                if (detail is null)
                {
                    continue;
                }
                CurrentOrderDetail = detail;
                // Once the status leaves 1, the first page of the current order type is reloaded
                // so the list matches the detail, and polling ends.
                if (detail.Status != 1)
                {
                    await LoadOrdersAsync(OrderType, true);
                    break;
                }
            }
        };
        // The poll is not awaited. Only a faulted run reaches the logger, and there `t.Exception`
        // is always set.
        _ = poll().ContinueWith(t => Logging.SaveLog("TeltaRenMainViewModel.OrderDetailPolling", t.Exception!), TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Cancels before disposing so that a running delay wakes up. The field is then nulled, so
    /// calling this again is a harmless no-op.
    /// </summary>
    private void StopOrderDetailPolling()
    {
        _orderDetailPollingCts?.Cancel();
        _orderDetailPollingCts?.Dispose();
        _orderDetailPollingCts = null;
    }

    /// <summary>
    /// Only orders with status 1 and a non-empty id can be cancelled. `MarkCanceled` runs only
    /// after the server call returns; on an exception the item stays unchanged and the exception
    /// message is shown.
    /// </summary>
    private async Task CancelOrderAsync(TeltaRenOrderItem item)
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
            Logging.SaveLog("TeltaRenMainViewModel.CancelOrder", ex);
            StatusText = ex.Message;
        }
    }

    /// <summary>
    /// When `OpenType` is 1 or the order is a token payment, the user pays through the QR area and
    /// no browser opens. Otherwise `PayUrl` must be non-empty before it is opened externally.
    /// </summary>
    private void OpenOrderPayAction()
    {
        var detail = CurrentOrderDetail;
        if (detail is null)
        {
            return;
        }
        if (detail.OpenType == 1 || detail.IsTokenPay)
        {
            StatusText = "请在二维码区域完成支付";
            return;
        }
        if (detail.PayUrl.IsNullOrEmpty())
        {
            StatusText = "支付链接为空";
            return;
        }
        OpenExternal(detail.PayUrl);
    }

    #region balance

    /// <summary>
    /// Fills the recharge form. The placeholder names the minimum only when it is above 0, and the
    /// fields used only by withdrawal are cleared so that nothing is left from that form.
    /// </summary>
    private async Task LoadBalanceRechargeAsync()
    {
        var config = await _service.GetBalanceRechargeConfigAsync();
        // "0.00" always shows two decimals: 12.5 becomes "12.50". Current-culture formatting is
        // used, which `SubmitWithdrawAsync` relies on when it parses `BalanceText` back.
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
    /// Sets `BalanceRechargeMin` to 0, which switches off the recharge minimum check. The rule list
    /// is then replaced and the first rule is selected; with no rules that is null, which blanks
    /// every rule-driven text.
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
    /// Selection uses reference identity, so only the exact instance passed in is marked, and null
    /// unmarks everything. For example, `WithdrawMin` 50, rate 0.5 and ratio 7 give a placeholder
    /// containing "50" and a tip of "0.50%" with "1:7". With no rule or no label, the account
    /// placeholder falls back to "USDT".
    /// </summary>
    private void SelectWithdrawRule(TeltaRenWithdrawRule rule)
    {
        foreach (var item in WithdrawRules)
        {
            item.IsSelected = ReferenceEquals(item, rule);
        }
        SelectedWithdrawRule = rule;
        BalanceAmountPlaceholder = rule is null ? string.Empty : "满" + FormatBalanceRuleNumber(rule.WithdrawMin) + "元方可提现";
        BalanceMinHint = string.Empty;
        BalanceActionTip = rule is null
            ? string.Empty
            : "提现手续费：" + FormatBalanceRuleNumber(rule.WithdrawRate) + "%，比例1:" + FormatBalanceRuleNumber(rule.Ratio);
        BalanceAddressTip = rule?.WithdrawTip ?? string.Empty;
        BalanceAccountPlaceholder = rule?.WithdrawType == "alipay" ? "请输入支付宝账号" : "请输入" + (rule?.Label ?? "USDT") + "提现地址";
        BalanceNamePlaceholder = "请输入支付宝姓名";
        ShowAlipayNameInput = rule?.WithdrawType == "alipay";
        UpdateBalanceAmountSuffix();
    }

    /// <summary>
    /// Shows what the user receives, only on the withdraw sub-page with a rule chosen. For example,
    /// amount 100, rate 2 and ratio 7 give 100×98/100/7 = 14.00 followed by `Unit`. An amount that
    /// does not parse, or a ratio of 0 or less, gives "0.00", which also avoids dividing by zero.
    /// </summary>
    private void UpdateBalanceAmountSuffix()
    {
        if (SubPageKey != "balanceWithdraw" || SelectedWithdrawRule is null)
        {
            BalanceAmountSuffix = string.Empty;
            return;
        }
        _ = double.TryParse(FormAmount.Trim(), out var amount);
        var afterFee = amount <= 0 || SelectedWithdrawRule.Ratio <= 0
            ? 0
            : amount * (100 - SelectedWithdrawRule.WithdrawRate) / 100 / SelectedWithdrawRule.Ratio;
        BalanceAmountSuffix = $"{afterFee:0.00}{SelectedWithdrawRule.Unit}";
    }

    /// <summary>
    /// Whole numbers, within a tolerance of 1e-6, print with no decimals; other values print with
    /// two. So 50 becomes "50" and 0.5 becomes "0.50".
    /// </summary>
    private static string FormatBalanceRuleNumber(double value)
    {
        return Math.Abs(value - Math.Floor(value)) < 0.000001
            ? value.ToString("0")
            : value.ToString("0.00");
    }

    /// <summary>
    /// Only checks the amount and the minimum, which applies only when it is above 0. No server
    /// call happens here; payment continues in `OpenPayConfirmAsync`.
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
    /// Checks run in this order: amount, rule minimum, balance, account, then the Alipay name for
    /// the "alipay" type only. Each failure stops at the first message.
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
            StatusText = "满" + FormatBalanceRuleNumber(SelectedWithdrawRule.WithdrawMin) + "元方可提现";
            return;
        }
        // The balance is parsed back from the displayed text. If that text does not parse, the
        // over-balance check is skipped and the server decides.
        if (double.TryParse(BalanceText, out var balance) && amount > balance)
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
            // The trimmed Alipay name is sent for every withdraw type, even when it is empty. On
            // success the sub-page closes and all data is refreshed; on failure the form stays
            // open with the message.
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

    #endregion balance

    /// <summary>
    /// Joins the root and the code directly with no separator. If either is missing it counts as
    /// empty, so a missing root yields just the code.
    /// </summary>
    private string BuildInviteLink()
    {
        var root = TeltaRenStorage.State.InviteUrl.IsNotEmpty() ? TeltaRenStorage.State.InviteUrl : string.Empty;
        var code = TeltaRenStorage.State.UserInviteCode.IsNotEmpty() ? TeltaRenStorage.State.UserInviteCode : string.Empty;
        return root + code;
    }

    /// <summary>
    /// An unknown key falls back to the about-us title but is still passed through unchanged for
    /// the content fetch.
    /// </summary>
    private async Task OpenRichTextAsync(string key)
    {
        var title = key switch
        {
            "privacyPolicy" => "隐私政策",
            "userAgreement" => "用户协议",
            "aboutUs" => "关于我们",
            _ => "关于我们",
        };
        await OpenRichTextAsync(key, title);
    }

    /// <summary>
    /// The page opens with a loading text before the await, so it shows at once. An empty result
    /// keeps the loading text, and exceptions from the fetch go to the caller.
    /// </summary>
    private async Task OpenRichTextAsync(string key, string title)
    {
        SubPageKey = "richText";
        SubPageTitle = title;
        SubPageVisible = true;
        RichTextContent = "内容加载中..";
        var html = await _service.GetRichTextAsync(key);
        RichTextContent = html.IsNotEmpty() ? html : "内容加载中..";
    }

    /// <summary>
    /// Login validates email and password in non-register mode, which includes the address pattern.
    /// After success it refreshes the data, returns to the first tab and closes any sub-page.
    /// </summary>
    private async Task SubmitLoginAsync()
    {
        if (!ValidateAgree() || !ValidateEmailPassword(AuthEmail, AuthPassword, false))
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
    /// Checks run in this order: agreement, email in register mode (length only), matching trimmed
    /// passwords, then password length. The trimmed invite code is sent even when it is empty.
    /// </summary>
    private async Task SubmitRegisterAsync()
    {
        if (!ValidateAgree() || !ValidateEmail(AuthEmail, true))
        {
            return;
        }
        if (AuthPassword.Trim() != RegisterConfirmPassword.Trim())
        {
            AuthMessage = "两次密码不一致";
            return;
        }
        if (!ValidatePassword(AuthPassword, true))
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
    /// A non-empty message from the server replaces the default success text.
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
    /// `AuthLoading` blocks a second submission while one is still running. The message is cleared
    /// only when the action is about to run, so validation messages set earlier stay visible. Any
    /// exception becomes `AuthMessage`, and the flag is always reset.
    /// </summary>
    private async Task RunAuthAsync(Func<Task> action)
    {
        if (AuthLoading)
        {
            return;
        }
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

    private bool ValidateEmailPassword(string email, string password, bool register)
    {
        return ValidateEmail(email, register) && ValidatePassword(password, register);
    }

    private bool ValidateEmail(string email, bool register)
    {
        var value = email.Trim();
        if (register ? value.Length < 6 : value.Length < 6 || !Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            AuthMessage = register ? "邮箱格式不正确" : "邮箱格式不正确";
            return false;
        }
        return true;
    }

    /// <summary>
    /// The trimmed password must have at least 8 characters. Register mode reports the length rule;
    /// login reports a generic wrong-password text.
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
    /// Turns `&lt;br&gt;` into a newline and `&lt;/p&gt;` into a blank line, then strips the
    /// remaining tags. Entities are decoded only after stripping, so "&amp;lt;b&amp;gt;" survives
    /// as literal "&lt;b&gt;". For example, "a&lt;br/&gt;b&lt;/p&gt;" becomes "a\nb". Empty input
    /// returns a placeholder.
    /// </summary>
    private static string HtmlToText(string html)
    {
        if (html.IsNullOrEmpty())
        {
            return "暂无内容";
        }
        var text = Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</p\s*>", "\n\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<.*?>", string.Empty);
        return WebUtility.HtmlDecode(text).Trim();
    }

    /// <summary>
    /// The loading flag drops overlapping calls. A reset or a change of type restarts at page 1 and
    /// clears the list; otherwise the call stops once `_ordersHasMore` is false.
    /// </summary>
    private async Task LoadOrdersAsync(int orderType, bool reset)
    {
        if (_ordersLoading)
        {
            return;
        }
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
        // `OrderType` is assigned only after the comparison above, so switching tabs is what
        // triggers the reset.
        OrderType = orderType;
        OrderMemberTabBg = orderType == 1 ? "#BFECE4" : "Transparent";
        OrderBalanceTabBg = orderType == 2 ? "#BFECE4" : "Transparent";
        OrderMemberTabColor = orderType == 1 ? "#1E6959" : "#707070";
        OrderBalanceTabColor = orderType == 2 ? "#1E6959" : "#707070";
        try
        {
            // The page advances only when items come back. A full page of 10 means more may
            // follow: 10 items move to page 2 and keep more true, while 7 items set it false.
            // Exceptions go to the caller, but `finally` always clears the loading flag.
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
    /// Works like order paging with a page size of 20. `BalanceEmpty` is set to false during a
    /// reset so the empty state does not flash while loading.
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
            // Dividers are recomputed after each append because the previous last row now needs a
            // divider.
            UpdateBalanceDividers();
            BalanceEmpty = BalanceItems.Count == 0;
        }
        finally
        {
            _balanceLoading = false;
        }
    }

    /// <summary>
    /// Works like balance paging with a page size of 10.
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
    /// Loads the next page of whichever paged list the open sub-page shows. Any other key,
    /// including the empty one, does nothing.
    /// </summary>
    public async Task LoadMoreCurrentSubPageAsync()
    {
        switch (SubPageKey)
        {
            case "orders":
                await LoadOrdersAsync(OrderType, false);
                break;
            case "balance":
                await LoadBalanceItemsAsync(false);
                break;
            case "team":
                await LoadTeamItemsAsync(false);
                break;
            case "coupons":
                await LoadCouponPageAsync(CouponStatus, false);
                break;
            case "couponSelect":
                await LoadSelectableCouponsAsync(false);
                break;
        }
    }

    /// <summary>
    /// Every row except the last shows a divider; an empty list changes nothing.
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
    /// Start-up order matters: DNS and the config template first, then profiles, then the core with
    /// its message callback. Statistics start only when either option is on, and get a callback
    /// that does nothing. The flag is set only after every step succeeds, so a failure is retried
    /// on the next call.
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
    /// Empty messages and node summaries are dropped completely, so they are neither logged nor
    /// shown. Diagnostic messages are logged. A notify message is also posted to the main-thread
    /// scheduler before it is written to `StatusText`.
    /// </summary>
    private Task UpdateCoreMessageAsync(bool notify, string message)
    {
        if (message.IsNullOrEmpty())
        {
            return Task.CompletedTask;
        }

        var value = message.Trim();
        if (IsCoreNodeSummary(value))
        {
            return Task.CompletedTask;
        }

        if (IsCoreDiagnosticMessage(value))
        {
            Logging.SaveLog("TeltaRenCore: " + value);
        }

        if (notify)
        {
            // The trimmed text is passed in as scheduler state. `Disposable.Empty` is returned
            // because there is nothing to cancel.
            RxSchedulers.MainThreadScheduler.Schedule(value, (_, msg) =>
            {
                StatusText = msg;
                return System.Reactive.Disposables.Disposable.Empty;
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Matches case-insensitive substrings anywhere in the message, for example "Address already in
    /// use" inside a longer line.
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
    /// Matches case-insensitive prefixes only, so "[vmess] node-1" is dropped but "node [VMess]" is
    /// not.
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

    private void BindCachedState()
    {
        var state = TeltaRenStorage.State;
        UserEmail = state.UserEmail.IsNotEmpty() ? state.UserEmail : "游客账号";
        BalanceText = state.UserBalance.ToString("0.00");
        MeBalanceText = state.UserBalance.ToString("0.00");
        CouponText = state.UserCouponCount.ToString();
        VipText = BuildVipText(state.UserVipLevel, state.UserExpiredAt);
        BindHomeVipInfo(state.UserVipLevel, state.UserExpiredAt, state.UserSourceType);
        WebsiteText = state.Website.IsNotEmpty() ? state.Website.Replace("https://", "", StringComparison.OrdinalIgnoreCase).Replace("http://", "", StringComparison.OrdinalIgnoreCase) : "SERVICE.EXAMPLE";
        CustomerUrl = state.Customer ?? string.Empty;
        NoticeText = state.SystemNotice ?? string.Empty;
        AppVersionText = Utils.GetVersion(false);
        UpdateStatusText = HasNewVersion() ? "有新版本" : "已是最新版本";
        UpdateStatusColor = HasNewVersion() ? "#12BA96" : "#767676";
        RouteMode = state.RouteMode.IsNotEmpty() ? state.RouteMode : "smart";
        SignTipText = state.SignTip.IsNotEmpty() ? state.SignTip : "VIP签到可获得双倍奖励哦!";
        ShareTipText = state.ShareTip.IsNotEmpty() ? state.ShareTip : "分享可获得现金和时长";
        BuyRechargeTip = state.RechargeTip.IsNotEmpty() ? state.RechargeTip : "购买后未显示套餐请等待1分钟，若没有到账请联系客服";
        ApplyHomeBanners(state.Banners);
        IsRegistered = state.UserIdentity == 2 && state.UserEmail.IsNotEmpty();
        MeLoginTitle = state.UserIdentity == 2 && state.UserEmail.IsNotEmpty() ? state.UserEmail : "登录/注册";
        MeLoginSubtitle = "邀请码：" + (state.UserInviteCode.IsNotEmpty() ? state.UserInviteCode : "--");
        MeVipTitle = state.UserVipLevel switch
        {
            2 => "SVIP 超级会员",
            1 => "VIP 高级会员",
            _ => "普通会员",
        };
        MeVipRemainText = FormatMeVipRemainingTime(state.UserExpiredAt);
    }

    /// <summary>
    /// Disposes the old timer before swapping the list, so it cannot advance an index into the new
    /// sources. With no URLs a bundled image is used; with one URL the banner stays still; with
    /// more it advances every 4 s on the main-thread scheduler.
    /// </summary>
    private void ApplyHomeBanners(string raw)
    {
        var urls = ParseBannerUrls(raw);
        _bannerRotationSubscription?.Dispose();
        _bannerRotationSubscription = null;
        _homeBannerSources = urls;
        _homeBannerIndex = 0;

        if (_homeBannerSources.Count == 0)
        {
            HomeBannerSource = "/Resources/TeltaRen/home_tehui.png";
            return;
        }

        HomeBannerSource = _homeBannerSources[0];
        if (_homeBannerSources.Count <= 1)
        {
            return;
        }

        _bannerRotationSubscription = Observable.Interval(TimeSpan.FromSeconds(4), RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => AdvanceHomeBanner());
        Logging.SaveLog($"TeltaRenMainViewModel.BannerRotation.Started: count={_homeBannerSources.Count}");
    }

    /// <summary>
    /// The index wraps around: with 3 sources, index 2 goes to 0.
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

    /// <summary>
    /// Accepts a JSON array, an object with a "banners" array, or either of these encoded again
    /// inside a JSON string. Blank entries are skipped, and duplicates are removed ignoring case
    /// while keeping the first occurrence's order. Any parse error is logged and yields an empty
    /// list.
    /// </summary>
    private static List<string> ParseBannerUrls(string raw)
    {
        if (raw.IsNullOrEmpty())
        {
            return [];
        }

        try
        {
            var node = JsonNode.Parse(raw);
            // A JSON string is unwrapped one level. For example, "\"[\\\"a\\\"]\"" first parses to
            // the text ["a"] and then to an array.
            if (node is JsonValue { } value && value.TryGetValue<string>(out var nested) && nested.IsNotEmpty())
            {
                node = JsonNode.Parse(nested);
            }

            var items = node switch
            {
                JsonArray array => array,
                JsonObject root when root["banners"] is JsonArray nestedArray => nestedArray,
                _ => null,
            };
            if (items is null)
            {
                Logging.SaveLog("TeltaRenMainViewModel.ParseBannerUrls.InvalidPayload");
                return [];
            }

            var urls = new List<string>();
            foreach (var item in items)
            {
                var url = ReadBannerUrl(item);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    urls.Add(url);
                }
            }
            var distinct = urls.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Logging.SaveLog($"TeltaRenMainViewModel.ParseBannerUrls: count={distinct.Count}");
            return distinct;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenMainViewModel.ParseBannerUrls", ex);
        }
        return [];
    }

    /// <summary>
    /// A string value is returned trimmed. For an object, the first non-blank value among the
    /// listed keys wins, checked in that order.
    /// </summary>
    private static string? ReadBannerUrl(JsonNode? item)
    {
        if (item is null)
        {
            return null;
        }
        if (item is JsonValue)
        {
            return item.GetValue<string>()?.Trim();
        }
        if (item is not JsonObject obj)
        {
            return null;
        }
        foreach (var key in new[] { "url", "image", "image_url", "img", "pic", "picture", "banner", "cover", "path" })
        {
            var value = obj[key]?.GetValue<string>()?.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return null;
    }

}
