namespace ServiceLib.TorlaVik;

public sealed partial class TorlaVikMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Submits the balance recharge or the plan order chosen on the
    /// pay confirmation page, then opens the order detail (which polls while the order is unpaid).
    /// </summary>
    private async Task ConfirmPayAsync()
    {
        // Guard against re-entry; PayLoading is reset in finally so every return path and
        // exception releases it.
        if (PayLoading)
        {
            return;
        }

        PayLoading = true;
        try
        {
            if (PayConfirmIsBalanceRecharge)
            {
                // Parsed with the current culture, so the accepted decimal separator follows the
                // user's locale.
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
                // An empty result from the recharge call is treated as done with nothing to open.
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

                // Balance payment is sent as a synthetic item with Id 0 and PayType "balance"
                // rather than taken from the payment list.
                var payment = IsBalancePaymentSelected
                    ? new TorlaVikPaymentItem { Id = 0, Name = "余额支付", PayType = "balance" }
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
            Logging.SaveLog(nameof(TorlaVikMainViewModel) + "." + nameof(ConfirmPayAsync), ex);
            StatusText = ex.Message.IsNotEmpty() ? ex.Message : "支付失败";
        }
        finally
        {
            PayLoading = false;
        }
    }
}
