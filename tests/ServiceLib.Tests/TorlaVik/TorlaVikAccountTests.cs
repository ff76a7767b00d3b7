/*
 * Drives TorlaVikMainViewModel through its commands against the fake API of the shared
 * TorlaVikFixture. Each test checks both view-model text and server-side state such as f.Me and
 * f.Api.Orders. Each test starts a view model with f.StartAsync, and xUnit calls Dispose
 * afterward, which hands cleanup to f.CloseStarted. Tests that change fixture data, such as coupon
 * campaigns or BaseConfig entries, put it back in finally so later tests in the TorlaVik
 * collection see the defaults. TorlaVikStorage.State.Token shows which account is signed in across
 * view models.
 */
using ReactiveUI.Primitives.Signals;
using ServiceLib.TorlaVik;

namespace ServiceLib.Tests.TorlaVik;

/// <summary>Plans, payments, coupons, orders, balance, devices and the account flows, through the view model's commands.</summary>
[Collection("TorlaVik")]
public sealed class TorlaVikAccountTests(TorlaVikFixture f) : IDisposable
{
    public void Dispose() => f.CloseStarted();

    /// <summary>
    /// Shared purchase path: open tab 1, pick plan 2, add one device and press Buy, which lands on
    /// the payConfirm page.
    /// </summary>
    private static async Task OpenPayConfirmForVipQuarterAsync(TorlaVikMainViewModel vm)
    {
        vm.SelectedTabIndex = 1;
        await vm.SelectPlanCmd.Execute(vm.DisplayPlans.Single(x => x.Plan.Id == 2));
        await vm.IncreaseDeviceCmd.Execute();
        await vm.BuyNowCmd.Execute();
    }

    [Fact]
    public async Task PlanPurchaseCreatesAnUnpaidOrder()
    {
        var vm = await f.StartAsync();
        await OpenPayConfirmForVipQuarterAsync(vm);

        Assert.Equal(["VIP 月付", "VIP 季付"], vm.DisplayPlans.Select(x => x.Name));
        // The expected prices come from the fixture's plan data after the extra device.
        Assert.Equal("100", vm.BuyActionPrice);
        Assert.Equal("payConfirm", vm.SubPageKey);
        Assert.Equal("100", vm.PayConfirmAmount);
        Assert.Equal("wxpay", vm.SelectedPayment!.PayType);

        // Confirming creates an order but pays nothing, so f.Me.Vip stays 0.
        await vm.ConfirmPayCmd.Execute();

        Assert.Equal("orderDetail", vm.SubPageKey);
        Assert.Equal("待支付", vm.CurrentOrderDetail!.StatusText);
        Assert.Equal("￥100", vm.CurrentOrderDetail.AmountText);
        Assert.Equal(0, f.Me.Vip);
        await vm.BackPageCmd.Execute();
        Assert.False(vm.SubPageVisible);
    }

    [Fact]
    public async Task BalancePaymentWithoutFundsIsRefusedByTheServer()
    {
        var vm = await f.StartAsync();
        await OpenPayConfirmForVipQuarterAsync(vm);
        // The order count is taken before paying to prove the refused payment adds no order.
        var orders = f.Api.Orders.Count;

        await vm.SelectBalancePaymentCmd.Execute();
        await vm.ConfirmPayCmd.Execute();

        Assert.Equal("余额不足", vm.StatusText);
        Assert.Equal("payConfirm", vm.SubPageKey);
        // After the refusal the view stays on payConfirm, showing the server's message.
        Assert.Equal(orders, f.Api.Orders.Count);
    }

    [Fact]
    public async Task CouponsAreListedRedeemedOnceAndClaimed()
    {
        var vm = await f.StartAsync();
        // Registers the code on the fake API; the reward amount shown is 10.
        f.Api.CouponCodes["TV-REDEEM"] = (10, 1);
        vm.CouponActivationCode = "TV-REDEEM";
        await vm.SubmitCouponCodeCmd.Execute();

        Assert.True(vm.CouponRewardVisible);
        Assert.Equal("10", vm.CouponReward.Amount);
        Assert.Single(vm.CouponPageItems);
        // The same code submitted again is refused with the server's invalid-or-used message.
        vm.CouponActivationCode = "TV-REDEEM";
        await vm.SubmitCouponCodeCmd.Execute();
        Assert.Equal("兑换码无效或已使用", vm.StatusText);

        // With a campaign waiting, dismissing the first reward shows campaign 77's reward, and
        // closing it claims a second coupon.
        f.Api.Campaigns.Add((77, 3));
        try
        {
            await vm.DismissCouponRewardCmd.Execute();
            Assert.Equal(77, vm.CouponReward.CampaignId);
            await vm.CloseCouponRewardCmd.Execute();
            Assert.Equal("领取成功", vm.StatusText);
            Assert.False(vm.CouponRewardVisible);
            Assert.Equal(2, f.Me.Coupons.Count);
        }
        finally
        {
            // The campaign list is cleared so other tests start without it.
            f.Api.Campaigns.Clear();
        }

        // Status 2 is expected to show an empty list.
        await vm.SwitchCouponStatusCmd.Execute("2");
        Assert.Equal(2, vm.CouponStatus);
        Assert.True(vm.CouponPageEmpty);
    }

    [Fact]
    public async Task CouponFromCouponPageLowersThePlanPrice()
    {
        var vm = await f.StartAsync();
        f.Api.CouponCodes["TV-USE"] = (15, 1);
        vm.CouponActivationCode = "TV-USE";
        await vm.SubmitCouponCodeCmd.Execute();

        // Using the coupon from its page switches to the purchase tab with plan 1, and the 15
        // coupon shows in both the price and the deduction text.
        await vm.UseCouponFromPageCmd.Execute(vm.CouponPageItems.Single());

        Assert.Equal(1, vm.SelectedTabIndex);
        Assert.Equal(1, vm.SelectedPlan!.Id);
        Assert.Equal("15", vm.BuyActionPrice);
        Assert.Equal("-15", vm.BuyCouponDeductText);
    }

    [Fact]
    public async Task OrdersAreListedCancelledAndShownInDetail()
    {
        var vm = await f.StartAsync();
        await OpenPayConfirmForVipQuarterAsync(vm);
        // Creates one unpaid order and leaves the sub page, so the orders page can open it.
        await vm.ConfirmPayCmd.Execute();
        await vm.BackPageCmd.Execute();

        await vm.OpenPageCmd.Execute("orders");
        var order = Assert.Single(vm.Orders);
        Assert.True(order.IsPending);
        await vm.CancelOrderCmd.Execute(order);
        Assert.Equal("已取消该订单", vm.StatusText);
        // A cancelled order has status 4, and its detail offers no pay action.
        Assert.Equal(4, order.Status);

        await vm.OpenOrderDetailCmd.Execute(order);
        Assert.Equal("已取消", vm.CurrentOrderDetail!.StatusText);
        Assert.False(vm.CurrentOrderDetail.ShowPayAction);
    }

    [Fact]
    public async Task BalanceRechargeStaysUnpaidAndWithdrawIsChecked()
    {
        var vm = await f.StartAsync();
        await vm.OpenPageCmd.Execute("balanceRecharge");
        vm.FormAmount = "5";
        await vm.SubmitBalanceRechargeCmd.Execute();
        // An amount of 5 is below the minimum and is refused.
        Assert.Equal("最低充值金额10元", vm.StatusText);

        vm.FormAmount = "50";
        await vm.SubmitBalanceRechargeCmd.Execute();
        // A recharge limits payment choices to usdt and trx.
        Assert.True(vm.PayConfirmIsBalanceRecharge);
        Assert.Equal(["usdt", "trx"], vm.PaymentItems.Select(x => x.PayType));
        await vm.ConfirmPayCmd.Execute();
        // The recharge order has status 1 and type 2, and the balance stays 0 until payment.
        Assert.Equal(1, vm.CurrentOrderDetail!.Status);
        Assert.Equal(2, vm.CurrentOrderDetail.OrderType);
        Assert.Equal(0, f.Me.Balance);

        await vm.OpenPageCmd.Execute("balanceWithdraw");
        vm.FormAmount = "60";
        vm.FormAccount = "TAddr";
        await vm.SubmitWithdrawCmd.Execute();
        // A withdrawal of 60 is larger than the balance and is refused.
        Assert.Equal("提现金额不能超过当前余额", vm.StatusText);
        Assert.Equal("8.40usdt", vm.BalanceAmountSuffix);
    }

    [Fact]
    public async Task DevicesAndActivationCodesAreCreatedAndDeleted()
    {
        var vm = await f.StartAsync();
        await vm.OpenPageCmd.Execute("device");
        // A fresh account starts with only the current device.
        Assert.True(Assert.Single(vm.DeviceItems).IsCurrent);

        await vm.CreateActivationCmd.Execute();
        var code = Assert.Single(vm.ActivationItems);
        // The first code used the only free device slot, so the second is refused.
        await vm.CreateActivationCmd.Execute();
        Assert.Equal("可用设备数不足", vm.StatusText);

        // Delete only opens a confirmation; ConfirmDeleteCmd performs it.
        await vm.DeleteActivationCmd.Execute(code);
        Assert.True(vm.DeleteConfirmVisible);
        await vm.ConfirmDeleteCmd.Execute();
        Assert.Equal("删除成功", vm.StatusText);
        Assert.Empty(vm.ActivationItems);
    }

    [Fact]
    public async Task RegisterLogoutAndLoginWithEmail()
    {
        var vm = await f.StartAsync();
        // Takes the first 12 characters, tv plus ten hex digits, so each run registers a new
        // email.
        var email = $"tv{Guid.NewGuid():N}"[..12] + "@mail.test";
        await vm.OpenPageCmd.Execute("register");
        vm.AuthEmail = email;
        vm.AuthPassword = "secret-123";
        vm.RegisterConfirmPassword = "secret-124";
        await vm.SubmitRegisterCmd.Execute();
        Assert.Equal("两次密码不一致", vm.AuthMessage);

        vm.RegisterConfirmPassword = "secret-123";
        await vm.SubmitRegisterCmd.Execute();
        Assert.Equal("注册成功", vm.AuthMessage);
        Assert.True(vm.IsRegistered);
        var account = TorlaVikStorage.State.Token;

        // Logout falls back to a guest sign-in with a new token.
        await vm.LogoutCmd.Execute();
        Assert.Equal("游客登录成功", vm.StatusText);
        Assert.Equal("游客账号", vm.UserEmail);
        Assert.NotEqual(account, TorlaVikStorage.State.Token);

        await vm.OpenPageCmd.Execute("login");
        vm.AuthEmail = email;
        vm.AuthPassword = "wrong-pass";
        await vm.SubmitLoginCmd.Execute();
        Assert.Equal("账号或密码错误", vm.AuthMessage);
        vm.AuthPassword = "secret-123";
        await vm.SubmitLoginCmd.Execute();
        // Email login restores the registered account's token.
        Assert.Equal(account, TorlaVikStorage.State.Token);
        Assert.Equal(email, vm.UserEmail);
    }

    [Fact]
    public async Task ActivationCodeLogsInToTheSharingAccountOnce()
    {
        var vm = await f.StartAsync();
        await vm.CreateActivationCmd.Execute();
        var owner = TorlaVikStorage.State.Token;
        var code = (string)f.Me.Codes.Single()["code"]!;

        // A second start signs in as a new guest, so the token differs from the owner's.
        var other = await f.StartAsync();
        Assert.NotEqual(owner, TorlaVikStorage.State.Token);
        await other.OpenPageCmd.Execute("activation");
        other.ActivationCode = code;
        await other.SubmitActivationLoginCmd.Execute();
        Assert.Equal("激活成功", other.AuthMessage);
        // Activation signs the new view model into the owner's account.
        Assert.Equal(owner, TorlaVikStorage.State.Token);

        await other.LogoutCmd.Execute();
        other.ActivationCode = code;
        // After logout the same code is refused, so a code works once.
        await other.SubmitActivationLoginCmd.Execute();
        Assert.Equal("激活码无效", other.AuthMessage);
    }

    [Fact]
    public async Task DailySignInHappensOnce()
    {
        var vm = await f.StartAsync();
        // The first press opens the dialog, the second signs in, and the third closes the dialog.
        await vm.SignInCmd.Execute();
        Assert.True(vm.SignDialogVisible);
        Assert.Equal("立即签到", vm.SignButtonText);

        await vm.SignInCmd.Execute();
        Assert.Equal("签到成功", vm.StatusText);
        Assert.Equal("已签到", vm.SignButtonText);
        Assert.True(vm.SignItems[0].IsSigned);
        // After signing, the description names tomorrow's reward, starting with 20.
        Assert.StartsWith("明日签到领取：20", vm.SignDialogDesc);

        await vm.SignInCmd.Execute();
        Assert.False(vm.SignDialogVisible);
    }

    [Fact]
    public async Task SystemNoticeIsShownAtMostThreeTimes()
    {
        // The GUID makes this notice new to the run; each of the three starts shows it and the
        // fourth does not.
        f.Api.BaseConfig["systemNotice"] = "维护通知 " + Guid.NewGuid();
        try
        {
            for (var i = 0; i < 3; i++)
            {
                var vm = await f.StartAsync();
                // The notice appears after start, so Until waits for the flag.
                await TorlaVikFixture.Until(() => vm.SystemNoticeVisible);
                await vm.CloseSystemNoticeCmd.Execute();
                Assert.False(vm.SystemNoticeVisible);
            }
            Assert.False((await f.StartAsync()).SystemNoticeVisible);
        }
        finally
        {
            f.Api.BaseConfig["systemNotice"] = "";
        }
    }

    [Fact]
    public async Task NewerServerVersionShowsTheUpdateNotice()
    {
        // A server version of 130 reads as newer; the restored 120 reads as current, as the last
        // check shows.
        f.Api.BaseConfig["windows_version"] = 130;
        f.Api.BaseConfig["windows_note"] = "修复连接问题";
        try
        {
            var vm = await f.StartAsync();
            Assert.Equal("有新版本", vm.UpdateStatusText);
            await TorlaVikFixture.Until(() => vm.UpdateNoticeVisible);
            Assert.Equal("修复连接问题", vm.UpdateNoticeText);
            await vm.CloseUpdateNoticeCmd.Execute();
            Assert.False(vm.UpdateNoticeVisible);
        }
        finally
        {
            f.Api.BaseConfig["windows_version"] = 120;
            f.Api.BaseConfig.Remove("windows_note");
        }
        Assert.Equal("已是最新版本", (await f.StartAsync()).UpdateStatusText);
    }

    [Fact]
    public async Task RevokedLoginRestartsAsGuest()
    {
        var vm = await f.StartAsync();
        // A token the server rejects; refresh gets a 401 and restarts as a guest.
        TorlaVikStorage.State.Token = "revoked";

        await vm.RefreshCmd.Execute();
        // A guest token longer than 10 characters tells the new token apart from the 7-character
        // revoked one.
        await TorlaVikFixture.Until(() => TorlaVikStorage.State.Token is { Length: > 10 } && !vm.SplashVisible);

        Assert.NotNull(f.Me);
        Assert.Equal("游客账号", vm.UserEmail);
        // Every view model of this run restarts on the 401 event; let them finish.
        await f.Api.QuietAsync();
    }
}
