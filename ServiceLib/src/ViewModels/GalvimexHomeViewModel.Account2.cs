/*
 * Loads and shows the account panel: the user's devices with a per-device menu, confirmation
 * sheets for rename and remove, the invite link, referral stats, payment history and re-login.
 * InitAccount2 creates every command, so bindings see null commands until it has run. Opening a
 * menu or a sheet is a synchronous state change, while server work goes through Bg. Acct2LoadAsync
 * fetches devices first, then referrals and payments together, and keeps the results in
 * _acctDevices and _acctPayments before rebuilding the bound collections. The shared fields
 * _acctMenuId, _acctTargetId and _acctSheet tie the open menu and the open sheet to a single
 * device.
 */
using System.Runtime.CompilerServices;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

// Account2 · «Мои устройства», the invite link, referrals and payments.
public partial class GalvimexHomeViewModel
{
    // ───── account2 state ─────
    [Reactive]
    public partial bool Acct2PaymentsExpanded { get; set; }

    /// <summary>
    /// Whether the bottom sheet is visible; Acct2Reset hides it and sets _acctSheet back to None in
    /// the same UI step, so the two stay in agreement.
    /// </summary>
    [Reactive]
    public partial bool AcctShowSheet { get; set; }

    [Reactive]
    public partial bool AcctSheetRename { get; set; }

    [Reactive]
    public partial bool AcctSheetRemove { get; set; }

    [Reactive]
    public partial bool AcctSheetInvitePay { get; set; }

    [Reactive]
    public partial bool AcctSheetNoFunds { get; set; }

    [Reactive]
    public partial bool AcctSheetQr { get; set; }

    [Reactive]
    public partial bool AcctSheetRotate { get; set; }

    [Reactive]
    public partial bool AcctSheetRotateDone { get; set; }

    [Reactive]
    public partial bool AcctSheetFriend { get; set; }

    [Reactive]
    public partial bool AcctSheetCloseOnly { get; set; }

    [Reactive]
    public partial bool AcctSheetBusy { get; set; }

    [Reactive]
    public partial string AcctSheetTitle { get; set; }

    [Reactive]
    public partial string AcctSheetBody { get; set; }

    [Reactive]
    public partial string AcctSheetError { get; set; }

    [Reactive]
    public partial bool AcctSheetHasError { get; set; }

    [Reactive]
    public partial bool AcctSheetNoteVisible { get; set; }

    [Reactive]
    public partial string AcctRenameText { get; set; }

    [Reactive]
    public partial bool AcctRenameCanSave { get; set; }

    /// <summary>
    /// Image bytes for the QR sheet; Acct2Reset sets this to null along with the invite link.
    /// </summary>
    [Reactive]
    public partial byte[]? AcctQrPng { get; set; }

    [Reactive]
    public partial string AcctInviteLink { get; set; }

    /// <summary>
    /// The int parameter of these device commands is a device Id, matched against the cached
    /// _acctDevices.
    /// </summary>
    public ReactiveCommand<int, RxVoid> AcctMenuCmd { get; private set; }
    public ReactiveCommand<int, RxVoid> AcctRenameAskCmd { get; private set; }
    public ReactiveCommand<int, RxVoid> AcctManageCmd { get; private set; }
    public ReactiveCommand<int, RxVoid> AcctRemoveAskCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> AcctSheetOkCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> AcctSheetCloseCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> AcctInviteCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> AcctInviteCopyCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> AcctTopupCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> RefCopyCmd { get; private set; }
    public ReactiveCommand<string, RxVoid> RefRewardCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> AcctPaymentsToggleCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> AcctRotateAskCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> AcctRotateCopyCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> AcctReloginCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> Acct2RetryCmd { get; private set; }

    private void InitAccount2()
    {
        // Strings start empty rather than null; the rename validator below calls Trim on
        // AcctRenameText as soon as it subscribes and would throw on null.
        RefLink = RefInvited = RefEarned = RefRule = string.Empty;
        AcctRenameText = AcctInviteLink = AcctSheetError = AcctSheetBody = AcctSheetTitle = string.Empty;

        AcctMenuCmd = ReactiveCommand.CreateFromTask<int>(id =>
        {
            // A toggle: tapping the open device's menu again closes it (id 7 then 7 gives null),
            // while tapping another device moves the menu there (7 then 9 gives 9).
            _acctMenuId = _acctMenuId == id ? null : id;
            RebuildAcctDevices();
            return Task.CompletedTask;
        });

        AcctRenameAskCmd = ReactiveCommand.CreateFromTask<int>(id =>
        {
            // Looks the device up in the last loaded list; an id that has since disappeared does
            // nothing and opens no sheet.
            var dev = _acctDevices.FirstOrDefault(x => x.Id == id);
            if (dev is not null)
            {
                // Remembered for the confirm step, because AcctSheetOkAsync takes no parameter and
                // needs to know which device the sheet is about.
                _acctTargetId = id;
                OpenAcctSheet(Acct2Sheet.Rename, Loc.AcctRenameTitle, string.Empty, dev.Name, false);
            }

            return Task.CompletedTask;
        });

        AcctRemoveAskCmd = ReactiveCommand.CreateFromTask<int>(id =>
        {
            var dev = _acctDevices.FirstOrDefault(x => x.Id == id);
            if (dev is not null)
            {
                _acctTargetId = id;
                OpenAcctSheet(Acct2Sheet.Remove, Loc.AcctRemoveTitle(dev.Name), Loc.AcctRemoveBody,
                    null, dev.IsThis);
            }

            return Task.CompletedTask;
        });

        // Manage and the sheet confirm call async account work through Bg, while the menu and the
        // ask commands finish synchronously.
        AcctManageCmd = ReactiveCommand.CreateFromTask<int>(id => Bg(() => AcctToggleManageAsync(id)));

        AcctSheetOkCmd = ReactiveCommand.CreateFromTask(() => Bg(AcctSheetOkAsync));
        AcctSheetCloseCmd = ReactiveCommand.CreateFromTask(() => { CloseAcctSheet(); return Task.CompletedTask; });
        AcctInviteCmd = ReactiveCommand.CreateFromTask(() => Bg(() => AcctInviteAsync(false)));
        AcctInviteCopyCmd = ReactiveCommand.CreateFromTask(() => { CopyToClipboard(AcctInviteLink); return Task.CompletedTask; });
        AcctTopupCmd = ReactiveCommand.CreateFromTask(() =>
        {
            // Any open sheet, for example the no-funds one, is closed first. The browser opens
            // only when a top-up URL is known; otherwise the tap just closes the sheet.
            CloseAcctSheet();
            var url = _topupUrl;
            if (url is not null)
            {
                GalvimexHttp.OpenUrl(url);
            }

            return Task.CompletedTask;
        });
        RefCopyCmd = ReactiveCommand.CreateFromTask(() => { CopyToClipboard(RefLink); return Task.CompletedTask; });
        RefRewardCmd = ReactiveCommand.CreateFromTask<string>(r => Bg(() => AcctSetRewardAsync(r)));
        AcctPaymentsToggleCmd = ReactiveCommand.CreateFromTask(() =>
        {
            Acct2PaymentsExpanded = !Acct2PaymentsExpanded;
            RebuildAcctPayments();
            return Task.CompletedTask;
        });
        AcctRotateAskCmd = ReactiveCommand.CreateFromTask(() =>
        {
            OpenAcctSheet(Acct2Sheet.Rotate, Loc.AcctRotateTitle, Loc.AcctRotateBody, null, false);
            return Task.CompletedTask;
        });
        AcctRotateCopyCmd = ReactiveCommand.CreateFromTask(() =>
        {
            // This does nothing until a rotation has produced a link; Acct2Reset sets the link
            // back to null.
            var link = _acctRotatedLink;
            if (link is not null)
            {
                CopyToClipboard(link);
            }

            return Task.CompletedTask;
        });
        // The branch depends only on whether a trial code is stored, not on the current sheet or
        // load state.
        AcctReloginCmd = ReactiveCommand.CreateFromTask(() => Bg(async () =>
        {
            // A trial client re-binds its trial code; a registered one logs in via Telegram.
            if (GalvimexSettings.TrialCode.IsNotEmpty())
            {
                await BindTrialAsync();
            }
            else
            {
                await LoginWithTelegramAsync();
            }
        }));
        Acct2RetryCmd = ReactiveCommand.CreateFromTask(() => Bg(() => Acct2LoadAsync(true)));

        // A rename is valid at 1–100 characters.
        this.WhenAnyValue(x => x.AcctRenameText).Subscribe(t => AcctRenameCanSave =
            _acctSheet == Acct2Sheet.Rename && t.Trim().Length > 0 && t.Trim().Length <= 100);
    }

    /// <summary>
    /// Null or empty text is a no-op with no notice. Otherwise the text is published on
    /// AcctCopyRequested for the view to copy, and the same AcctInviteCopied notice is shown for
    /// both the invite link and the referral link.
    /// </summary>
    private void CopyToClipboard(string? text)
    {
        if (text.IsNullOrEmpty())
        {
            return;
        }

        AcctCopyRequested.Publish(text);
        NoticeManager.Instance.Enqueue(Loc.AcctInviteCopied);
    }

    private async Task Acct2LoadAsync(bool force = false)
    {
        // Reentrancy guard: Exchange sets the flag to 1 and returns its old value, so a call made
        // while a load is running returns at once instead of waiting; the finally block sets it
        // back.
        if (Interlocked.Exchange(ref _acct2Running, 1) == 1)
        {
            return;
        }

        try
        {
            // With no subscription, all account state is cleared rather than shown as an error.
            var sub = await CurrentSubAsync();
            if (sub is null)
            {
                Acct2Reset();
                return;
            }

            // When connected, the local socks inbound port is passed to every account API call;
            // otherwise null is passed.
            var port = _connected
                ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks)
                : (int?)null;
            // The loading state is shown only before the first successful load, so refreshing an
            // existing device list does not replace it with a spinner; the finally block always
            // clears it.
            if (!Acct2Manager)
            {
                OnUi(() => Acct2Loading = true);
            }

            // A non-manager gets the guest state instead of an error.
            var dev = await GalvimexAccountApi.GetDevicesAsync(sub, port, CancellationToken.None);
            if (dev.Kind == GalvimexAcctKind.NotManager)
            {
                OnUi(() =>
                {
                    Acct2Guest = true;
                    Acct2Manager = false;
                    Acct2Offline = Acct2LoadError = false;
                });
                return;
            }

            // devices is null both when the request did not return Ok and when an Ok body fails to
            // parse. A parse failure therefore counts as a load error, not as offline.
            var devices = dev.Kind == GalvimexAcctKind.Ok ? GalvimexAccountApi.ParseDevices(dev.Body) : null;
            if (devices is null)
            {
                var offline = dev.Kind == GalvimexAcctKind.Offline;
                OnUi(() =>
                {
                    Acct2Guest = false;
                    // The section's offline state is suppressed when the wider AccountOffline
                    // state already covers it.
                    Acct2Offline = offline && !AccountOffline;
                    Acct2LoadError = !offline;
                });
                return;
            }
            // Both requests start together, and only after the device list succeeded. If either
            // task faults, WhenAll rethrows into the catch and the whole section shows a load
            // error. Otherwise reading Result does not block, because both tasks have finished.
            var refTask = GalvimexAccountApi.GetReferralsAsync(sub, port, CancellationToken.None);
            var payTask = GalvimexAccountApi.GetPaymentsAsync(sub, port, CancellationToken.None);
            await Task.WhenAll(refTask, payTask);
            var referrals = refTask.Result.Kind == GalvimexAcctKind.Ok
                ? GalvimexAccountApi.ParseReferrals(refTask.Result.Body)
                : null;
            var payments = payTask.Result.Kind == GalvimexAcctKind.Ok
                ? GalvimexAccountApi.ParsePayments(payTask.Result.Body)
                : null;

            // The cache is updated before RebuildAcctDevices, which builds the list from
            // _acctDevices and _acctMenuId.
            _acctDevices = devices;
            if (_acctMenuId is { } mid && devices.All(d => d.Id != mid))
            {
                _acctMenuId = null; // device vanished; drop a stale menu
            }

            // A failed payments fetch keeps the previous list in the cache, but Acct2HasPayments
            // is set to false below, so that list is hidden.
            if (payments is not null)
            {
                _acctPayments = payments;
            }

            OnUi(() =>
            {
                Acct2Guest = false;
                Acct2Offline = Acct2LoadError = false;
                Acct2Manager = true;
            });
            RebuildAcctDevices();
            if (referrals is not null)
            {
                ApplyReferrals(referrals);
            }
            else
            {
                OnUi(() => Acct2HasRef = false);
            }

            if (payments is not null)
            {
                RebuildAcctPayments();
            }
            else
            {
                OnUi(() => Acct2HasPayments = false);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            Logging.SaveLog($"GalvimexHome: account2 load failed ({ex.GetType().Name})");
            OnUi(() => Acct2LoadError = true);
        }
        finally
        {
            // This also runs on the early returns (no subscription, guest, offline or error), so
            // the guard is always released.
            Volatile.Write(ref _acct2Running, 0);
            OnUi(() => Acct2Loading = false);
        }
    }

    /// <summary>
    /// The cached fields are cleared on the calling thread straight away, while the bound
    /// collections and flags are cleared later through OnUi.
    /// </summary>
    private void Acct2Reset()
    {
        _acctDevices = [];
        _acctPayments = [];
        _acctMenuId = null;
        _acctRotatedLink = null;
        OnUi(() =>
        {
            Acct2Manager = Acct2Guest = Acct2Offline = Acct2LoadError = false;
            Acct2HasRef = Acct2HasPayments = false;
            ShowInviteRow = false;
            AcctDevices.Clear();
            AcctPayments.Clear();
            AcctQrPng = null;
            AcctInviteLink = string.Empty;
            AcctShowSheet = false;
            _acctSheet = Acct2Sheet.None;
        });
    }
}
