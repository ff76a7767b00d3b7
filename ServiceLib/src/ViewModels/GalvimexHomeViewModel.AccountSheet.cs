/*
 * Drives the signed-in account surface. It turns the cached device and payment lists into row
 * collections, applies referral data, and runs one modal sheet whose kind, held in _acctSheet,
 * decides which visibility flags are on and what the OK button does. Each account action follows
 * the same path: it gets node and index from AcctCtxAsync, calls GalvimexAccountApi, maps the
 * result through AcctFailText, then shows the error or closes the sheet and reloads through
 * Acct2LoadAsync. Bound properties are changed only inside OnUi. A second part checks the tunnel
 * through the core and, after a failed probe, lets _policy choose between recovery and the
 * no-connection state, rechecking after every await that nothing has changed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    #region account devices

    /// Rebuilds the device surface from the cached list.
    private void RebuildAcctDevices()
    {
        var en = Loc.En;
        var now = DateTimeOffset.UtcNow;
        // The meta line is the platform label, plus a relative last-seen time for every device
        // except this one. The boolean after the menu flag is true only for another device that is
        // active and not a router. An active phone gives true, while this device, a paused device
        // or a router gives false. The last argument offers AcctTakeManage when the device already
        // manages and AcctGiveManage otherwise.
        var rows = _acctDevices.Select(d =>
        {
            var paused = !d.IsActive;
            var router = d.Platform.Equals("router", StringComparison.OrdinalIgnoreCase);
            var meta = GalvimexAccountApi.PlatformLabel(d.Platform, en) + (d.IsThis ? "" : " · " + GalvimexAccountApi.RelativeTime(d.LastSeen, now, en));
            return new GalvimexAcctDeviceRow(d.Id, d.Name, meta, d.IsThis, d.CanManage, d.PaidSlot, paused, _acctMenuId == d.Id, !d.IsThis && !paused && !router,
                d.CanManage ? Loc.AcctTakeManage : Loc.AcctGiveManage);
        }).ToList();
        // Rows are built off the UI thread and then applied in one UI step; SyncReplace matches
        // old and new rows by device Id.
        OnUi(() =>
        {
            GalvimexCollections.SyncReplace(AcctDevices, rows, r => r.Id);
            Acct2HasDevices = rows.Count > 0;
        });
    }

    private void ApplyReferrals(GalvimexReferrals r)
    {
        var en = Loc.En;
        // The link falls back from Link to SiteLink and then to empty, and an empty link hides
        // both the invite row and the link.
        var link = r.Link ?? r.SiteLink ?? string.Empty;
        var earned = new List<string>();
        // Money is shown when BonusRub is above zero or when there are no bonus days. So 0 rub and
        // 0 days still shows a money figure, 0 rub and 3 days shows only the days, and 50 rub and
        // 3 days shows both joined with " + ".
        if (r.BonusRub > 0 || r.BonusDays == 0) earned.Add(GalvimexAccount.FormatMoney(r.BonusRub, en));
        // English picks "day" or "days" by count, while Russian picks one of three plural forms
        // through RuPlural.
        if (r.BonusDays > 0) earned.Add(en ? $"{r.BonusDays} {(r.BonusDays == 1 ? "day" : "days")}" : $"{r.BonusDays} {GalvimexAccount.RuPlural(r.BonusDays, "день", "дня", "дней")}");
        OnUi(() =>
        {
            Acct2HasRef = true;
            ShowInviteRow = link.Length > 0;
            RefLink = link;
            RefHasLink = link.Length > 0;
            // The invariant culture keeps the invited count free of locale digit grouping.
            RefInvited = r.Invited.ToString(System.Globalization.CultureInfo.InvariantCulture);
            RefEarned = string.Join(" + ", earned);
            RefRule = GalvimexAccountApi.ReferralRule(r.Percent, r.DaysPerPayment, en);
            RewardIsDays = r.RewardIsDays;
            RewardIsMoney = !r.RewardIsDays;
        });
    }

    private void RebuildAcctPayments()
    {
        var en = Loc.En;
        var now = DateTimeOffset.UtcNow;
        var all = _acctPayments;
        // Only the first PaymentsShown entries appear unless the list is expanded, and failed or
        // expired payments are flagged on their rows.
        var shown = (Acct2PaymentsExpanded ? all : all.Take(PaymentsShown))
            .Select(p => new GalvimexAcctPayRow(
                GalvimexAccountApi.PaymentWhat(p.Kind, p.PlanDays, p.Provider, en),
                GalvimexAccountApi.PaymentAmount(p.Amount, p.Currency, en),
                GalvimexAccountApi.PaymentCaption(p, now, en),
                p.Status is "failed" or "expired"))
            .ToList();
        OnUi(() =>
        {
            // Rows are matched by the row value itself, since payment rows carry no id.
            GalvimexCollections.SyncReplace(AcctPayments, shown, r => r);
            // The payments block stays visible even with no entries; emptiness is reported
            // separately, and "more" depends only on the full count, not on the expanded state.
            Acct2HasPayments = true;
            Acct2PaymentsEmpty = all.Count == 0;
            Acct2PaymentsMore = all.Count > PaymentsShown;
        });
    }

    #endregion

    #region account dialogs

    /// <summary>
    /// Opening a sheet clears any earlier error and busy state so a past failure does not carry
    /// over. The rename text is replaced only when a value is passed. Saving is enabled only for
    /// the Rename sheet with non-blank trimmed text.
    /// </summary>
    private void OpenAcctSheet(Acct2Sheet sheet, string title, string body, string rename = null, bool note = false)
    {
        _acctSheet = sheet;
        AcctSheetTitle = title;
        AcctSheetBody = body;
        AcctSheetError = string.Empty;
        AcctSheetHasError = false;
        AcctSheetBusy = false;
        AcctSheetNoteVisible = note;
        if (rename != null) AcctRenameText = rename;
        SyncSheetFlags();
        AcctShowSheet = true;
        AcctRenameCanSave = sheet == Acct2Sheet.Rename && AcctRenameText.Trim().Length > 0;
    }

    private void SyncSheetFlags()
    {
        // For any sheet kind at most one per-kind flag is true, and all are false for None.
        AcctSheetRename = _acctSheet == Acct2Sheet.Rename;
        AcctSheetRemove = _acctSheet == Acct2Sheet.Remove;
        AcctSheetInvitePay = _acctSheet == Acct2Sheet.InvitePay;
        AcctSheetNoFunds = _acctSheet == Acct2Sheet.NoFunds;
        AcctSheetQr = _acctSheet == Acct2Sheet.Qr;
        AcctSheetRotate = _acctSheet == Acct2Sheet.Rotate;
        AcctSheetRotateDone = _acctSheet == Acct2Sheet.RotateDone;
        AcctSheetFriend = _acctSheet == Acct2Sheet.Friend;
        // These three kinds show only a close button.
        AcctSheetCloseOnly = _acctSheet is Acct2Sheet.Qr or Acct2Sheet.RotateDone or Acct2Sheet.Friend;
    }

    private void CloseAcctSheet()
    {
        // Closing is refused while a request is in flight, so the sheet cannot vanish under a
        // pending call.
        if (AcctSheetBusy) return;
        AcctShowSheet = false;
        _acctSheet = Acct2Sheet.None;
        SyncSheetFlags();
        // The QR image, links and rename text are cleared so the next sheet starts empty.
        AcctQrPng = null;
        AcctInviteLink = string.Empty;
        _acctRotatedLink = null;
        AcctRenameText = string.Empty;
    }

    /// <summary>
    /// Clearing busy together with the error lets the user retry or close the sheet.
    /// </summary>
    private void SheetError(string text) => OnUi(() => { AcctSheetError = text; AcctSheetHasError = true; AcctSheetBusy = false; });
    private void SheetBusy() => OnUi(() => { AcctSheetBusy = true; AcctSheetHasError = false; });

    private async Task AcctSheetOkAsync()
    {
        // The OK action depends on the open sheet: InvitePay repeats the invite with payment
        // confirmed, and every other sheet without an action just closes.
        switch (_acctSheet)
        {
            case Acct2Sheet.Rename: await AcctRenameAsync(); break;
            case Acct2Sheet.Remove: await AcctRemoveAsync(); break;
            case Acct2Sheet.InvitePay: await AcctInviteAsync(true); break;
            case Acct2Sheet.Rotate: await AcctRotateAsync(); break;
            default: OnUi(CloseAcctSheet); break;
        }
    }

    /// <summary>
    /// Returns null on success and user-facing text otherwise.
    /// </summary>
    private string AcctFailText(GalvimexAcctResult r)
    {
        switch (r.Kind)
        {
            case GalvimexAcctKind.Ok: return null;
            case GalvimexAcctKind.Offline: return Loc.NoConnection;
            case GalvimexAcctKind.NotManager:
                // Losing manager rights switches the view to guest and hides the sheet directly,
                // without going through CloseAcctSheet and its busy check.
                OnUi(() =>
                {
                    Acct2Guest = true; Acct2Manager = false;
                    AcctShowSheet = false; _acctSheet = Acct2Sheet.None; SyncSheetFlags();
                });
                return Loc.AcctGuestTitle;
            case GalvimexAcctKind.TooMany: return Loc.AcctInviteTooMany;
            // A refusal shows the server's detail text when there is one.
            case GalvimexAcctKind.Refused: return r.Detail ?? Loc.AcctActionFailed;
            default: return Loc.AcctActionFailed;
        }
    }

    private async Task AcctRenameAsync()
    {
        // The name and target are read before the await, so later edits to the dialog do not
        // change this request.
        var name = AcctRenameText.Trim();
        var id = _acctTargetId;
        var (node, index) = await RuntimeContextAsync();
        // With no context, no target or a blank name the method returns without marking the sheet
        // busy.
        if (node is null || id is null || name.Length == 0) return;
        SheetBusy();
        var r = await GalvimexAccountApi.RenameAsync(node, id.Value, name, index, CancellationToken.None);
        var text = AcctFailText(r);
        if (text != null) { SheetError(text); return; }
        OnUi(() => { AcctSheetBusy = false; CloseAcctSheet(); });
        await Acct2LoadAsync(true);
    }

    private async Task AcctRemoveAsync()
    {
        var id = _acctTargetId;
        var (node, index) = await RuntimeContextAsync();
        if (node is null || id is null) return;
        // Whether the target is this device must be known before removal, because the reload would
        // drop it from the list.
        var wasThis = _acctDevices.FirstOrDefault(d => d.Id == id)?.IsThis == true;
        SheetBusy();
        var r = await GalvimexAccountApi.RemoveAsync(node, id.Value, index, CancellationToken.None);
        var text = AcctFailText(r);
        if (text != null) { SheetError(text); return; }
        // Busy is cleared in the same UI step, because CloseAcctSheet returns early while busy.
        OnUi(() => { AcctSheetBusy = false; CloseAcctSheet(); });
        // Removing this device signs out instead of reloading the list.
        if (wasThis) { await LogoutAsync(); return; }
        await Acct2LoadAsync(true);
    }

    private async Task AcctToggleManageAsync(int id)
    {
        var device = _acctDevices.FirstOrDefault(x => x.Id == id);
        var (node, index) = await RuntimeContextAsync();
        if (device is null || node is null) return;
        // The request asks for the opposite of the cached CanManage flag.
        var r = await GalvimexAccountApi.SetManageAsync(node, id, !device.CanManage, index, CancellationToken.None);
        var text = AcctFailText(r);
        // No sheet is open for this action, so failures go to the notice queue.
        if (text != null) { NoticeManager.Instance.Enqueue(text); return; }
        _acctMenuId = null;
        await Acct2LoadAsync(true);
    }

    private async Task AcctInviteAsync(bool confirmPay)
    {
        var (node, index) = await RuntimeContextAsync();
        if (node is null) return;
        // With confirmPay the call comes from the InvitePay sheet and reports through it.
        // Otherwise it is the direct button, guarded by Acct2Inviting so repeated taps are
        // ignored.
        if (confirmPay) SheetBusy();
        else { if (Acct2Inviting) return; OnUi(() => Acct2Inviting = true); }
        try
        {
            // Loc is captured once so every text in this call comes from the same localization.
            var loc = Loc;
            var r = await GalvimexAccountApi.InviteAsync(node, confirmPay, index, CancellationToken.None);
            var en = loc.En;
            if (r.Kind == GalvimexAcctKind.PaymentRequired)
            {
                // When the no-funds body cannot be parsed, a plain message without amounts is
                // shown.
                var nf = GalvimexAccountApi.ParseNoFunds(r.Body);
                var body = nf is not null ? loc.AcctNoFundsBody(nf.PriceRub, GalvimexAccount.FormatMoney(nf.BalanceRub, en)) : loc.AcctNoFundsBodyPlain;
                OnUi(() => OpenAcctSheet(Acct2Sheet.NoFunds, loc.AcctNoFundsTitle, body));
                return;
            }
            var text = AcctFailText(r);
            if (text != null)
            {
                if (confirmPay) SheetError(text);
                else if (r.Kind != GalvimexAcctKind.NotManager) NoticeManager.Instance.Enqueue(text);
                return;
            }
            var inv = GalvimexAccountApi.ParseInvite(r.Body);
            if (inv is null)
            {
                var failed = loc.AcctInviteFailed;
                if (confirmPay) SheetError(failed); else NoticeManager.Instance.Enqueue(failed);
                return;
            }
            // When the server wants payment, the InvitePay sheet opens, and its OK runs this
            // method again with confirmPay true.
            if (inv.NeedsPayment)
            {
                var body = loc.AcctInvitePayBody(inv.PriceRub, GalvimexAccount.FormatMoney(inv.BalanceRub, en));
                OnUi(() => OpenAcctSheet(Acct2Sheet.InvitePay, loc.AcctInvitePayTitle, body));
                return;
            }
            byte[] png = null;
            // A QR failure is logged by exception type only; the sheet still opens with the link
            // and no image.
            try { png = QRCodeUtils.GenQRCode(inv.JoinUrl); }
            catch (Exception ex) { Logging.SaveLog("GalvimexHome: invite QR failed (" + ex.GetType().Name + ")"); }
            var url = inv.JoinUrl;
            OnUi(() =>
            {
                OpenAcctSheet(Acct2Sheet.Qr, loc.AcctInviteTitle, loc.AcctInviteScan);
                AcctQrPng = png;
                AcctInviteLink = url;
            });
        }
        finally
        {
            // Runs on every exit path, so neither the button guard nor the sheet stays busy.
            OnUi(() => { Acct2Inviting = false; AcctSheetBusy = false; });
        }
    }

    private async Task AcctSetRewardAsync(string reward)
    {
        // Any value other than "days" means money.
        var want = reward == "days" ? "days" : "money";
        var (node, index) = await RuntimeContextAsync();
        if (node is null) return;
        var wasDays = RewardIsDays;
        // Nothing is sent when the wanted reward is already selected.
        if (wasDays == (want == "days")) return;
        // The toggle flips before the request and is restored on failure. Offline shows the
        // connection text, and any other failure shows the generic reward text.
        OnUi(() => { RewardIsDays = want == "days"; RewardIsMoney = want != "days"; });
        var r = await GalvimexAccountApi.SetRewardAsync(node, want, index, CancellationToken.None);
        var text = AcctFailText(r);
        if (text != null)
        {
            OnUi(() => { RewardIsDays = wasDays; RewardIsMoney = !wasDays; });
            NoticeManager.Instance.Enqueue(r.Kind == GalvimexAcctKind.Offline ? text : Loc.AcctRewardFailed);
        }
    }

    private async Task AcctRotateAsync()
    {
        var (node, index) = await RuntimeContextAsync();
        if (node is null) return;
        SheetBusy();
        var r = await GalvimexAccountApi.RotateLinkAsync(node, index, CancellationToken.None);
        var text = AcctFailText(r);
        // Failures other than offline show a rotate-specific message instead of the mapped text.
        if (text != null) { SheetError(r.Kind == GalvimexAcctKind.Offline ? text : Loc.AcctRotateFailed); return; }
        // The rotated link is kept for the RotateDone sheet, which CloseAcctSheet later clears.
        _acctRotatedLink = GalvimexAccountApi.ParseRotated(r.Body);
        OnUi(() =>
        {
            AcctSheetBusy = false;
            OpenAcctSheet(Acct2Sheet.RotateDone, Loc.AcctRotateDoneTitle, Loc.AcctRotateDoneBody);
        });
    }

    #endregion

    #region debug

    /// Text snapshot of the signed-in surface for verification pipelines.
    public string DebugAcct2State() =>
        $"manager={Acct2Manager} guest={Acct2Guest} offline={Acct2Offline} loadError={Acct2LoadError} loading={Acct2Loading} " +
        $"devices=[{string.Join(" | ", AcctDevices.Select(d => $"{d.Id}:{d.Name} ({d.Meta})" + (d.IsThis ? " THIS" : "") + (d.Manages ? " MGR" : "") + (d.PaidSlot ? " PAID" : "") + (d.Paused ? " PAUSED" : "")))}] " +
        $"friends: has={Acct2HasRef} link={(RefHasLink ? "yes" : "no")} invited={RefInvited} earned='{RefEarned}' reward={(RewardIsDays ? "days" : "money")} rule='{RefRule}' " +
        $"payments={AcctPayments.Count}{(Acct2PaymentsMore ? "+more" : "")} expanded={Acct2PaymentsExpanded} [{string.Join(" | ", AcctPayments.Select(p => $"{p.What} {p.Amount} {p.Caption}"))}] " +
        $"sheet={(AcctShowSheet ? _acctSheet.ToString() : "-")} title='{AcctSheetTitle}' body='{AcctSheetBody}' error='{AcctSheetError}' qr={AcctQrPng?.Length ?? 0}b " +
        $"inviteLink={(AcctInviteLink.Length > 0 ? "yes" : "no")} renameText='{AcctRenameText}'";

    /// Scripted screen walk for pipelines.
    public Task DebugAcct2Async(string step, string arg) => Bg(async () =>
    {
        // The context is read once; the list is reloaded at the end only if a context existed.
        var (node, index) = await RuntimeContextAsync();
        switch (step)
        {
            case "invite": await AcctInviteAsync(false); break;
            case "invitepay": await AcctInviteAsync(true); break;
            case "rename":
                // A given arg is parsed as a device id; without one, this device is the target.
                _acctTargetId = arg.Length > 0 ? int.Parse(arg) : _acctDevices.FirstOrDefault(d => d.IsThis)?.Id;
                // The rename text is set to the first label of the host name before the sheet
                // opens.
                OnUi(() => OpenAcctSheet(Acct2Sheet.Rename, Loc.AcctRenameTitle, Loc.AcctRenameBody, AcctRenameText = Dns.GetHostName().Split('.')[0]));
                if (_acctTargetId is { } rid) await AcctRenameAsync();
                break;
            case "remove":
                // Without an arg, the last device in the list is removed.
                _acctTargetId = arg.Length > 0 ? int.Parse(arg) : _acctDevices.LastOrDefault()?.Id;
                OnUi(() => OpenAcctSheet(Acct2Sheet.Remove, Loc.AcctRemoveTitle(_acctDevices.FirstOrDefault(d => d.Id == _acctTargetId)?.Name ?? string.Empty), Loc.AcctRemoveBody));
                if (_acctTargetId is { } id) await AcctRemoveAsync();
                else OnUi(CloseAcctSheet);
                break;
            case "manage":
                // Picks the first active device other than this one that cannot manage yet.
                if (_acctDevices.FirstOrDefault(d => !d.CanManage && d.IsActive && d.IsThis is false) is { } d2)
                    await AcctToggleManageAsync(d2.Id);
                break;
            case "reward": await AcctSetRewardAsync(arg.Length > 0 ? arg : "money"); break;
            case "rotate": await AcctRotateAsync(); break;
            default:
                // Any other step treats arg as a payment id, or else takes the latest payment by
                // IssuedAt. The sheet title is the refund text for a topup and the referral text
                // otherwise.
                _acctTargetId = arg.Length > 0 ? int.Parse(arg) : _acctPayments.OrderBy(p => p.Date).LastOrDefault()?.Id;
                if (_acctTargetId is not null)
                    OnUi(() => OpenAcctSheet(Acct2Sheet.Friend, _acctPayments.FirstOrDefault(p => p.Id == _acctTargetId)?.Kind == "topup" ? Loc.AcctPayRefund : Loc.AcctPayReferral, Loc.AcctPayFriendBody));
                break;
        }
        if (node is not null)
        {
            await Acct2LoadAsync(true);
        }
        // Every step logs the full state snapshot afterward.
        Logging.SaveLog($"GalvimexHome: acct2 step={step} → {DebugAcct2State()}");
    });
    #endregion

    #region automatic tunnel recovery

    private void InvalidateAutoHealth()
    {
        // Bumping the epoch changes the key of later checks and makes StillCurrent fail for any
        // check already in flight.
        Interlocked.Increment(ref _autoHealthEpoch);
        _autoHealth.Invalidate();
    }

    /// <summary>
    /// A check runs only when no choice is pending, the tunnel is connected and no other operation
    /// such as testing, refresh, import, logout or recovery is running.
    /// </summary>
    private bool AutoHealthEligible() =>
        _choice == ""
        && _connected
        && !_busy
        && !_recovering
        && !_loggingOut
        && !IsTesting
        && !IsServerRefreshing
        && !IsLoginImporting
        && !TrialBindBusy
        && Volatile.Read(ref _testAllRunning) == 0
        && _main.BlReloadEnabled
        && !_noConn
        && !_interrupted;

    private async Task CheckAutoHealthAsync(string network)
    {
        // A network of "?" is treated as unknown, and the check is dropped.
        if (!AutoHealthEligible() || !GalvimexNetwork.IsUp(network) || network == "?")
        {
            _autoHealth.Invalidate();
            return;
        }

        var core = CoreManager.Instance;
        var id = _config.IndexId;
        var generation = core.GalvimexCoreRunFor(id);
        if (generation is not { } exactGeneration)
        {
            _autoHealth.Invalidate();
            return;
        }
        var epoch = Interlocked.Read(ref _autoHealthEpoch);
        var group = _config.SubIndexId;
        // For example, epoch 3, generation 7, server "a", group "g" and network "wifi" give
        // "3:7:a:g:wifi". A change in any part gives a different key.
        var key = $"{epoch}:{exactGeneration}:{id}:{group}:{network}";

        // Re-reads everything captured above, so a result is acted on only if eligibility, epoch,
        // server, group and core run are all unchanged.
        bool StillCurrent() =>
            AutoHealthEligible()
            && Interlocked.Read(ref _autoHealthEpoch) == epoch
            && _config.IndexId == id
            && _config.SubIndexId == group
            && core.GalvimexCoreRunMatches(id, exactGeneration);

        if (!await _autoHealth.CheckAsync(key,
                      token => ProbeAutoRecoveryAsync(),
                      StillCurrent)
            || !StillCurrent())
        {
            return;
        }

        // The probe is reported as failed, and the policy then chooses the next action.
        _policy.ReportProbe(false);
        var first = _policy.Next(coreAlive: true, networkUp: true, DateTime.UtcNow);
        // If the state changed while the policy decided, its pending probe is cancelled and
        // nothing else is done.
        if (!StillCurrent())
        {
            _policy.CancelPendingProbe();
            return;
        }

        if (first.Action == GalvimexGuardAction.Recover)
        {
            await RecoverAsync(first, StillCurrent);
        }
        else if (first.Action == GalvimexGuardAction.NoConnection)
        {
            await NoConnectionAsync();
        }
        else
        {
            // Any other action cancels the pending probe.
            _policy.CancelPendingProbe();
        }
    }

    private async Task<bool> ProbeAutoRecoveryAsync()
    {
        // The gate lets only one tunnel probe run at a time and is released in finally even if the
        // probe throws.
        await _tunnelProbeGate.WaitAsync();
        try
        {
            var core = CoreManager.Instance;
            var id = _config.IndexId;
            var generation = core.GalvimexCoreRunFor(id);
            if (generation is not { } exactGeneration)
            {
                return false;
            }
            // Probes through the local SOCKS inbound. The result is true only if the probe
            // succeeds and the tunnel is still connected on the same server and core run.
            var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
            return await GalvimexNetwork.ProbeIndependentThroughCoreAsync(port, CancellationToken.None)
                && _connected
                && _config.IndexId == id
                && core.GalvimexCoreRunMatches(id, exactGeneration);
        }
        finally
        {
            _tunnelProbeGate.Release();
        }
    }

    #endregion
}
