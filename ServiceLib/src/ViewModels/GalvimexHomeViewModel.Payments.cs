/*
 * Drives the home screen's payment sheet and its problem-report dialog. Opening the sheet loads
 * plans and methods. Starting a payment issues an invoice, opens its page and polls the status
 * until an outcome arrives. Every payment transition goes through SetPayStage, so exactly one
 * stage flag is true at a time. The loaded plans, the selected plan and method ids, the waiting
 * flag and its cancellation source are shared by the commands and the async methods. The report
 * part builds its commands, keeps one stage through SetReportStage, and rebuilds the tag chips and
 * the preview when the text, the attach toggle or the chip choice changes.
 */
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;

using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    // ============================ оплата ============================

    #region Оплата и продление

    public ReactiveCommand<RxVoid, RxVoid> PayRetryCmd { get; private set; } = null!;
    /// <summary>
    /// Cancels the token of the running wait; PayStartAsync then clears the waiting state in its
    /// finally block.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> PayCancelWaitCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> PayOfferCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> PayBotCmd { get; private set; } = null!;
    public ReactiveCommand<string, RxVoid> PayPickPlanCmd { get; private set; } = null!;
    public ReactiveCommand<string, RxVoid> PayPickMethodCmd { get; private set; } = null!;

    /// <summary>
    /// Creates all payment commands and empties the two text properties; the command properties
    /// stay null until this runs, so it must come before the view binds to them.
    /// </summary>
    private void InitPayments()
    {
        PayProblemText = string.Empty;
        PayWaitText = string.Empty;
        // Network work is passed through Bg, while toggles and selections finish synchronously and
        // return a completed task.
        PayOpenCmd = ReactiveCommand.CreateFromTask(() => Bg(PayOpenAsync));
        PayRetryCmd = ReactiveCommand.CreateFromTask(() => Bg(PayLoadPlansAsync));
        PayCloseCmd = ReactiveCommand.CreateFromTask(() =>
        {
            ShowPay = false;
            return Task.CompletedTask;
        });
        PayStartCmd = ReactiveCommand.CreateFromTask(() => Bg(PayStartAsync));
        PayCancelWaitCmd = ReactiveCommand.CreateFromTask(() =>
        {
            // _payCts is null when nothing is waiting, and the source may already have been
            // disposed by PayStartAsync's finally, which is why that exception is swallowed.
            try { _payCts?.Cancel(); } catch (ObjectDisposedException) { }
            return Task.CompletedTask;
        });
        PayOfferCmd = ReactiveCommand.CreateFromTask(() =>
        {
            // An offer link exists only after plans have loaded with an OfferUrl; otherwise the
            // tap does nothing.
            var offer = _payPlans?.OfferUrl;
            if (offer is not null)
            {
                GalvimexHttp.OpenUrl(offer);
            }
            return Task.CompletedTask;
        });
        PayBotCmd = ReactiveCommand.CreateFromTask(() =>
        {
            GalvimexHttp.OpenUrl(BotUrl);
            return Task.CompletedTask;
        });
        PayPickPlanCmd = ReactiveCommand.CreateFromTask((string id) =>
        {
            // Picking only stores the id and redraws the rows to move the selection mark; nothing
            // is sent until PayStartCmd runs.
            _payPlanId = id;
            RebuildPayRows();
            return Task.CompletedTask;
        });
        PayPickMethodCmd = ReactiveCommand.CreateFromTask((string id) =>
        {
            _payMethodId = id;
            RebuildPayRows();
            return Task.CompletedTask;
        });
    }

    /// <summary>Поставить единственное состояние вилки «оплаты».</summary>
    private void SetPayStage(PayStage stage, string? problem = null, string? wait = null)
    {
        // Every flag is derived from the one stage, so they cannot contradict each other. Starting
        // keeps PayReady true, so the form stays visible, but leaves PayCanStart false, so a
        // second tap cannot launch another invoice. Texts that are not passed reset to empty.
        PayLoading = stage is PayStage.Loading;
        PayBot = stage is PayStage.Bot;
        PayOffline = stage is PayStage.Offline;
        PayError = stage is PayStage.Error;
        PayReady = stage is PayStage.Ready or PayStage.Starting;
        PayWaiting = stage is PayStage.Waiting;
        PayDone = stage is PayStage.Paid;
        PayProblem = stage is PayStage.Failed or PayStage.Expired or PayStage.TimedOut;
        PayCanStart = stage is PayStage.Ready;
        PayProblemText = problem ?? string.Empty;
        PayWaitText = wait ?? string.Empty;
    }

    /// <summary>Нижний лист «Оплата и продление» открыт.</summary>
    private async Task PayOpenAsync()
    {
        // The sheet is shown first, and while a payment is being awaited the plans are not
        // reloaded, so the waiting stage stays on screen.
        OnUi(() => ShowPay = true);
        if (_payWaiting)
        {
            return;
        }
        await PayLoadPlansAsync();
    }

    /// <summary>Тарифы и способы оплаты у провайдера; при неудаче — тап ведёт в бота.</summary>
    private async Task PayLoadPlansAsync()
    {
        OnUi(() => SetPayStage(PayStage.Loading));
        // Without a current subscription there is nothing to bill, so the sheet falls back to the
        // bot stage.
        var sub = await CurrentSubAsync();
        if (sub is null)
        {
            OnUi(() => SetPayStage(PayStage.Bot));
            return;
        }
        // When connected, the request is given the local socks inbound port; when disconnected it
        // gets null.
        int? port = _connected
            ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks)
            : null;
        var res = await GalvimexPayments.GetPlansAsync(sub, port, CancellationToken.None);
        switch (res.Kind)
        {
            case GalvimexPaymentsKind.Ok when res.Plans is not null:
                _payPlans = res.Plans;
                // The first plan and the first method become the default selection, replacing any
                // earlier choice.
                _payPlanId = res.Plans.Plans[0].Id;
                _payMethodId = res.Plans.Methods[0].Id;
                OnUi(() =>
                {
                    PayHasOffer = res.Plans.OfferUrl is not null;
                    RebuildPayRows();
                    SetPayStage(PayStage.Ready);
                });
                break;
            case GalvimexPaymentsKind.Offline:
                OnUi(() => SetPayStage(PayStage.Offline));
                break;
            case GalvimexPaymentsKind.Error:
                OnUi(() => SetPayStage(PayStage.Error));
                break;
            // Every other result, including Ok without plans, ends in the bot stage.
            default:
                OnUi(() => SetPayStage(PayStage.Bot));
                break;
        }
    }

    /// <summary>
    /// Builds display rows from _payPlans and the current selection, marking as selected only the
    /// row whose id matches. For example, a plan with Days 30 shows its formatted price, then " · "
    /// and Loc.PayDays(30); a plan with Days 0 shows only the price. Does nothing before plans have
    /// loaded.
    /// </summary>
    private void RebuildPayRows()
    {
        var plans = _payPlans;
        if (plans is null)
        {
            return;
        }
        var planRows = plans.Plans.Select(x => new GalvimexPayRow(
            x.Id, x.Title,
            GalvimexPayments.FormatPrice(x.PriceRub)
            + (x.Days > 0 ? " · " + Loc.PayDays(x.Days) : string.Empty),
            x.Id == _payPlanId)).ToList();
        var methodRows = plans.Methods
            .Select(x => new GalvimexPayRow(x.Id, x.Title, string.Empty, x.Id == _payMethodId)).ToList();
        OnUi(() =>
        {
            // Both bound collections are brought in line with the new lists through SyncReplace,
            // with each row serving as its own key.
            GalvimexCollections.SyncReplace(PayPlans, planRows, r => r);
            GalvimexCollections.SyncReplace(PayMethods, methodRows, r => r);
        });
    }

    /// <summary>Выписать счёт, открыть страницу оплаты и ждать факт оплаты.</summary>
    private async Task PayStartAsync()
    {
        // Returns silently when nothing is loaded or selected, or a wait is already running; the
        // waiting check keeps a double tap from issuing two invoices.
        if (_payPlans is null || _payPlanId is null || _payMethodId is null || _payWaiting)
        {
            return;
        }
        var sub = await CurrentSubAsync();
        if (sub is null)
        {
            return;
        }
        OnUi(() => SetPayStage(PayStage.Starting));
        int? port = _connected
            ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks)
            : null;
        var start = await GalvimexPayments.StartAsync(sub, _payPlanId, _payMethodId, port, CancellationToken.None);
        switch (start.Kind)
        {
            case GalvimexPaymentsKind.Offline:
                OnUi(() => SetPayStage(PayStage.Offline));
                return;
            case GalvimexPaymentsKind.Unavailable:
                OnUi(() => SetPayStage(PayStage.Bot));
                return;
            default:
                // Only Ok continues past the switch; any kind other than Offline, Unavailable and
                // Ok shows the error stage.
                if (start.Kind != GalvimexPaymentsKind.Ok)
                {
                    OnUi(() => SetPayStage(PayStage.Error));
                    return;
                }
                break;
        }
        // The page URL is stored and opened before the wait starts.
        _payPageUrl = start.PayUrl;
        GalvimexHttp.OpenUrl(start.PayUrl!);

        // The flag is raised before polling so that PayOpenAsync and a repeated PayStartAsync
        // leave the running wait alone.
        _payWaiting = true;
        var cts = new CancellationTokenSource();
        _payCts = cts;
        OnUi(() => SetPayStage(PayStage.Waiting, wait: Loc.PayWaiting));
        try
        {
            string paymentId = start.PaymentId!;
            // WaitAsync receives the status query, the poll interval, the upper bound on waiting,
            // Task.Delay as its delay function and the cancellation token.
            var outcome = await GalvimexPayments.WaitAsync(
                async ct =>
                {
                    // The connection state is read on every poll, so connecting or disconnecting
                    // during the wait changes the port used by later requests.
                    int? p = _connected
                        ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks)
                        : null;
                    return await GalvimexPayments.GetStatusAsync(sub, paymentId, p, ct);
                },
                GalvimexPayments.PollInterval,
                GalvimexPayments.MaxWait,
                Task.Delay,
                cts.Token);
            Logging.SaveLog($"{_tag}: payment finished: {outcome}");
            switch (outcome)
            {
                case GalvimexWaitOutcome.Paid:
                    OnUi(() => SetPayStage(PayStage.Paid));
                    NoticeManager.Instance.Enqueue(Loc.PayPaidToast);
                    // After payment the success toast is queued and the account data is refreshed.
                    await RefreshAccountAsync(true, true);
                    break;
                case GalvimexWaitOutcome.Failed:
                    OnUi(() => SetPayStage(PayStage.Failed, problem: Loc.PayFailed));
                    break;
                case GalvimexWaitOutcome.Expired:
                    OnUi(() => SetPayStage(PayStage.Expired, problem: Loc.PayExpired));
                    break;
                case GalvimexWaitOutcome.TimedOut:
                    // Счёт может стать «оплачен» позже — обновляем данные.
                    OnUi(() => SetPayStage(PayStage.TimedOut, problem: Loc.PayTimedOut));
                    await RefreshAccountAsync(true, true);
                    break;
                // Any other outcome returns the form to Ready, so the user can start again.
                default:
                    OnUi(() => SetPayStage(PayStage.Ready));
                    break;
            }
        }
        finally
        {
            // Runs on every exit, exceptions included, so the waiting flag is cleared and the
            // source disposed; after this, PayCancelWaitCmd finds _payCts null.
            _payWaiting = false;
            _payCts = null;
            cts.Dispose();
        }
    }

    #endregion

    // ============================ отчёт ============================

    #region Отчёт о проблеме

    #region Свойства окна

    [Reactive] public partial bool ShowReport { get; set; }
    /// <summary>
    /// These stage flags are set only through SetReportStage, one per ReportStage value.
    /// </summary>
    [Reactive] public partial bool ReportEditing { get; set; }
    [Reactive] public partial bool ReportSending { get; set; }
    [Reactive] public partial bool ReportSent { get; set; }
    [Reactive] public partial bool ReportOffline { get; set; }
    [Reactive] public partial bool ReportBot { get; set; }
    [Reactive] public partial string ReportText { get; set; }
    [Reactive] public partial bool ReportAttach { get; set; }
    [Reactive] public partial string ReportPreview { get; set; }
    [Reactive] public partial string ReportError { get; set; }
    [Reactive] public partial bool HasReportError { get; set; }
    [Reactive] public partial bool ReportCanSend { get; set; }
    [Reactive] public partial bool ReportHasCheck { get; set; }
    [Reactive] public partial bool ReportCheckMissing { get; set; }
    [Reactive] public partial bool ReportCheckRunning { get; set; }
    [Reactive] public partial bool ReportIsCrash { get; set; }

    #endregion

    #region Команды

    public ReactiveCommand<RxVoid, RxVoid> ReportOpenCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> ReportConnectCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> ReportCloseCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> ReportSendCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> ReportRunCheckCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> ReportCopyCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> ReportToChatCmd { get; private set; } = null!;
    public ReactiveCommand<string, RxVoid> ReportPickChipCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> CheckReportCmd { get; private set; } = null!;

    #endregion

    /// <summary>Подготовка команд и свойств окна отчёта.</summary>
    private void InitReport()
    {
        // The dialog starts empty, in the editing stage, with the check attached by default.
        ReportText = string.Empty;
        ReportPreview = string.Empty;
        ReportError = string.Empty;
        ReportAttach = true;
        SetReportStage(ReportStage.Editing);
        ReportOpenCmd = ReactiveCommand.CreateFromTask(() => Bg(() => OpenReportAsync(null)));
        ReportConnectCmd = ReactiveCommand.CreateFromTask(() => Bg(() => OpenReportAsync("connect")));
        // Both properties refer to the same command object, so either one opens the report with
        // the "connect" tag.
        CheckReportCmd = ReportConnectCmd;
        ReportCloseCmd = ReactiveCommand.CreateFromTask(() =>
        {
            CloseReport();
            return Task.CompletedTask;
        });
        ReportSendCmd = ReactiveCommand.CreateFromTask(() => Bg(SendReportAsync));
        ReportRunCheckCmd = ReactiveCommand.CreateFromTask(() => Bg(async () =>
        {
            // The running flag is cleared in finally even if the check throws, but the preview is
            // refreshed only after a check that completes without an exception.
            OnUi(() => ReportCheckRunning = true);
            try
            {
                await RunCheckAsync();
            }
            finally
            {
                OnUi(() => ReportCheckRunning = false);
            }
            RefreshReportPreview();
        }));
        ReportCopyCmd = ReactiveCommand.CreateFromTask(() =>
        {
            // Only publishes the preview text; whatever subscribes to ReportCopyRequested does the
            // copying.
            ReportCopyRequested.Publish(ReportPreview);
            return Task.CompletedTask;
        });
        ReportToChatCmd = ReactiveCommand.CreateFromTask(async () =>
        {
            // The dialog is closed before navigating to the support page.
            CloseReport();
            await NavigateAsync("support");
        });
        ReportPickChipCmd = ReactiveCommand.CreateFromTask((string id) =>
        {
            // Tapping the selected chip again clears it, and tapping another one replaces it, so
            // at most one chip is chosen. For example, with "x" selected, tapping "x" sets null.
            _reportChip = _reportChip == id ? null : id;
            RebuildReportChips();
            RefreshReportPreview();
            return Task.CompletedTask;
        });
        // Skip(1) drops the value that WhenAnyValue emits on subscription, so the preview is not
        // rebuilt during init; each later change to the text or the attach toggle rebuilds it.
        this.WhenAnyValue(x => x.ReportText, x => x.ReportAttach)
            .Skip(1)
            .Subscribe(_ => RefreshReportPreview());
    }

    /// <summary>Поставить единственное состояние области отчёта.</summary>
    private void SetReportStage(ReportStage s)
    {
        // Only the flag matching the given stage ends up true, so the dialog shows one area at a
        // time.
        ReportEditing = s is ReportStage.Editing;
        ReportSending = s is ReportStage.Sending;
        ReportSent = s is ReportStage.Sent;
        ReportOffline = s is ReportStage.Offline;
        ReportBot = s is ReportStage.Bot;
    }

    /// <summary>Пересобрать чипы-теги из текущих подписей и выбора.</summary>
    private void RebuildReportChips()
    {
        // Chips come from the fixed ChipIds, with titles from the current Loc and a selected mark
        // on the chosen id; clearing and re-adding replaces the bound collection fully each time.
        var chips = GalvimexReport.ChipIds
            .Select(id => new GalvimexReportChip(id, GalvimexReport.ChipTitle(id, Loc), id == _reportChip))
            .ToList();
        OnUi(() =>
        {
            ReportChips.Clear();
            foreach (var c in chips)
            {
                ReportChips.Add(c);
            }
        });
    }

    #endregion
}
