/*
 * Runs a support-report window and a free-trial panel from one view-model. A report opens from a
 * saved draft or from a pending crash. RefreshReportPreview rebuilds the text to be sent, and a
 * single guarded send path saves the draft with its request id before posting exactly that
 * preview. Closing the window then saves, keeps or deletes the draft depending on the stage.
 * ReportStage moves the window between editing, sending, sent, offline and bot views. Trial
 * commands are wired in InitTrial, which restores the stored code from settings; a bind answer can
 * clear it.
 */
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    /// <summary>
    /// Phase inside the report window. Each state shows its own copy.
    /// </summary>
    private enum ReportStage { Editing, Sending, Sent, Offline, Bot }

    /// <summary>Set when a send of a crash report has written its draft.</summary>
    private bool _reportCrashDraftSaved;

    /// <summary>
    /// A chip passed in always wins over the draft's chip.
    /// </summary>
    public async Task OpenReportAsync(string? chip)
    {
        var draft = GalvimexReportDraft.Load();
        // Restoring the saved identity lets a resend of a queued draft carry the same request id
        // as the earlier attempt.
        _reportRequestIdentity.Restore(draft?.RequestId, draft?.RequestFingerprint);
        // A draft's chip is reused only if it is a known chip id and the draft has text; a draft
        // with an unknown chip, or with empty text, opens with no chip.
        _reportChip = chip ?? (draft is { } d2 && GalvimexReport.ChipIds.Contains(d2.Chip) && d2.Text.Length > 0 ? d2.Chip : null);
        string text = draft?.Text ?? string.Empty;
        // With no draft, diagnostics are attached by default.
        bool attach = draft?.Attach ?? true;
        bool pending = draft?.Pending ?? false;
        // The subscription is looked up before switching to the UI thread, so the stage can be
        // chosen in one step there.
        var sub = await CurrentSubAsync();
        OnUi(() =>
        {
            ReportIsCrash = false;
            ReportText = text;
            ReportAttach = attach;
            HasReportError = false;
            ReportError = string.Empty;
            RebuildReportChips();
            // No subscription -> the bot; a queued draft -> "waiting to be sent";
            // otherwise the normal form.
            SetReportStage(sub is null ? ReportStage.Bot : pending ? ReportStage.Offline : ReportStage.Editing);
            ShowReport = true;
            // This must come after ShowReport is set, because RefreshReportPreview returns early
            // while the window is hidden.
            RefreshReportPreview();
        });
    }

    /// <summary>Opens the report window prefilled with a pending crash report. Closing the
    /// window deletes the crash, so it is never asked about again.</summary>
    public async Task AskAboutCrashAsync()
    {
        // A null result means there is no crash to ask about.
        var crash = GalvimexCrash.Pending();
        if (crash is null)
        {
            return;
        }
        if (await CurrentSubAsync() is null)
        {
            GalvimexCrash.Delete();        // no profile left to attach to; never ask
            return;
        }
        // A crash always goes under the "other" chip, which also makes ReportCanSend true even if
        // the crash text were blank.
        _reportChip = "other";
        _reportCrashDraftSaved = false;
        OnUi(() =>
        {
            ReportText = crash;
            ReportAttach = false;          // the traceback is the diagnostics, don't attach a second copy
            HasReportError = false;
            ReportError = string.Empty;
            ReportIsCrash = true;
            RebuildReportChips();
            SetReportStage(ReportStage.Editing);
            ShowReport = true;
            // As in OpenReportAsync, the preview is refreshed only after the window is shown.
            RefreshReportPreview();
        });
    }

    private void CloseReport()
    {
        if (ReportSending)
        {
            return;                       // a send is in progress
        }
        // The crash is deleted on every close. An unsent crash that is not queued offline is
        // dropped entirely rather than kept as a draft.
        if (ReportIsCrash)
        {
            GalvimexCrash.Delete();       // asked once; never nag on later launches
            ReportIsCrash = false;
            if (!ReportSent && !ReportOffline)
            {
                if (_reportCrashDraftSaved)
                {
                    GalvimexReportDraft.Delete();   // the draft written when the send began
                }
                _reportCrashDraftSaved = false;
                ReportText = string.Empty;          // a crash report is not kept as a draft
                _reportChip = null;
                ShowReport = false;
                return;
            }
        }
        // A draft is saved whenever the report is unsent and has non-blank text. In the offline
        // stage, Pending stays true so the report remains queued; in the editing stage it is saved
        // as a plain draft.
        if (!ReportSent && ReportText.Trim().Length > 0)
        {
            new GalvimexReportDraft
            {
                Chip = _reportChip ?? "other", Text = ReportText, Attach = ReportAttach, Pending = ReportOffline,
                RequestId = _reportRequestIdentity.RequestId, RequestFingerprint = _reportRequestIdentity.Fingerprint,
            }.Save();
        }
        else if (!ReportOffline)
        {
            GalvimexReportDraft.Delete();
        }
        // An offline draft stays queued.
        ShowReport = false;
        // After a successful send, the window is reset so the next open starts empty in the
        // editing stage.
        if (ReportSent)
        {
            // The message was sent -> the window does not reopen with it.
            ReportText = string.Empty;
            _reportChip = null;
            SetReportStage(ReportStage.Editing);
        }
    }

    private void RefreshReportPreview()
    {
        if (!ShowReport)
        {
            return;                        // window closed: nothing to recompute
        }
        // A connection check counts as recent only if it ran less than CheckFreshFor ago and
        // produced at least one probe.
        bool recent = _lastProbeAt is { } at && DateTime.Now - at < CheckFreshFor && _lastProbes.Count > 0;
        string chip = _reportChip is null ? Loc.ChipNone : GalvimexReport.ChipTitle(_reportChip, Loc);
        bool attach = ReportAttach;
        string text = ReportText;
        // Diagnostics are built only when attaching; Compose also receives the attach flag itself.
        string? diag = attach ? GalvimexReport.BuildDiagnostics(CollectDiagInputNow(recent)) : null;
        string full = GalvimexReport.Compose(chip, text, diag, attach);
        // Sending needs a chip or non-blank text. For example, no chip and "  " gives false.
        bool canSend = _reportChip is not null || text.Trim().Length > 0;
        OnUi(() =>
        {
            ReportPreview = full;
            ReportCanSend = canSend;
            ReportHasCheck = recent;
            ReportCheckMissing = !recent;
        });
    }

    /// <summary>
    /// Collects the current state into the diagnostics input without touching the UI.
    /// </summary>
    private GalvimexDiagInput CollectDiagInputNow(bool recent)
    {
        var cfg = _config;
        string client;
        {
            var t = _guardTitle;
            // The guard title takes priority, then connecting or recovering, then connected, with
            // disconnected as the fallback.
            client = t is not null ? "защита прервана" :
                     IsConnecting || _recovering ? "подключается" :
                     _connected ? "подключено" : "отключено";
        }
        return new GalvimexDiagInput(
            AppVersion: "TER " + Utils.GetVersionInfo(),
            Os: GalvimexSystemInfo.Describe(),
            Mode: (cfg.TunModeItem?.EnableTun ?? false) ? "TUN (весь трафик)" : "системный прокси",
            Server: _serverDesc,
            State: client,
            Route: RouteChipText ?? string.Empty,
            ProtocolPref: ProtocolChipText ?? string.Empty,
            Errors: GalvimexErrorLog.Last(5),
            CheckLines: recent ? GalvimexConnCheck.ReportLines(_lastProbes!) : null,
            CheckAtLocal: recent ? _lastProbeAt : null,
            CheckNote: "не запускалась");
    }

    /// <summary>The single send path; only one send runs at a time.</summary>
    private async Task SendReportAsync()
    {
        // The flag is swapped from 0 to 1 atomically, so a second concurrent call sees 1 and
        // returns at once.
        if (Interlocked.CompareExchange(ref _reportSendBusy, 1, 0) != 0)
        {
            return;                       // a send is already running
        }
        try
        {
            await SendReportCoreAsync();
        }
        finally
        {
            // The flag is reset in finally, so a failed send does not block later sends.
            Volatile.Write(ref _reportSendBusy, 0);
        }
    }

    private async Task SendReportCoreAsync()
    {
        // ReportCanSend and ReportSending are checked again here, since the command can fire after
        // the UI state has changed.
        if (_loggingOut || ReportSending || !ReportCanSend)
        {
            return;
        }
        // Later edits in the window do not change what this send posts.
        string message = ReportPreview;    // exactly what will be sent
        var sub = await CurrentSubAsync();
        if (sub is null)
        {
            OnUi(() => SetReportStage(ReportStage.Bot));   // account went away: no id bump
            return;
        }
        // The request id is persisted with the draft BEFORE the POST so a later retry
        // carries the same identity.
        string? requestId = _reportRequestIdentity.For(sub.Url, message);
        // Pending is stored as true before the send, so the draft is already queued if the send
        // never returns a result.
        new GalvimexReportDraft
        {
            Chip = _reportChip ?? "other", Text = ReportText, Attach = ReportAttach, Pending = true,
            RequestId = requestId, RequestFingerprint = _reportRequestIdentity.Fingerprint,
        }.Save();
        _reportCrashDraftSaved = ReportIsCrash;
        OnUi(() =>
        {
            SetReportStage(ReportStage.Sending);
            HasReportError = false;
        });
        // Socks port of the running client; null while disconnected.
        int? socks = _connected ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks) : null;
        // The default result is Offline, so an exception below lands in the offline stage.
        GalvimexSendResult res = new(GalvimexSendKind.Offline, null, null);
        try
        {
            res = await GalvimexSupport.SendAsync(sub, message, socks, CancellationToken.None, requestId);
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"GalvimexHome: report send failed ({ex.GetType().Name})");
        }
        // The subscription is checked again after the await; if it changed or logging out began,
        // the result is discarded and the window closes.
        if (_loggingOut || !GalvimexSupport.SameSubscription(sub, await CurrentSubAsync()))
        {
            OnUi(() =>
            {
                ShowReport = false;                 // subscription removed/replaced mid-request
                ReportSending = false;
            });
            return;
        }
        Logging.SaveLog($"{_tag}: report -> {res.Kind}");
        switch (res.Kind)
        {
            case GalvimexSendKind.Ok:
                _reportRequestIdentity.Clear();
                GalvimexReportDraft.Delete();
                GalvimexCrash.Delete();             // asked once
                OnUi(() => SetReportStage(ReportStage.Sent));
                // After a successful send, support messages are polled in the background; a full
                // load is requested only if one has not happened yet.
                Bg(() => SupportPollAsync(!_supportFullLoaded));
                break;
            case GalvimexSendKind.Guest:
            case GalvimexSendKind.Unavailable:
                OnUi(() => SetReportStage(ReportStage.Bot));
                break;
            case GalvimexSendKind.RateLimited:      // stay in the window
                // The wait is rounded up to whole seconds and defaults to 30. For example, 12.3 s
                // shows as 13.
                ShowReportError(Loc.ChatRateLimited((int)Math.Ceiling(res.RetryAfter?.TotalSeconds ?? 30)));
                break;
            case GalvimexSendKind.Invalid:
                ShowReportError(Loc.ReportTooLong);
                break;
            // Any unrecognised result is treated like offline, which keeps the draft queued.
            case GalvimexSendKind.Offline:
            case GalvimexSendKind.Failed:
            default:
                OnUi(() => SetReportStage(ReportStage.Offline));
                break;
        }
    }

    /// <summary>
    /// Returns the window to editing with the error shown; the text and draft are kept so the user
    /// can retry.
    /// </summary>
    private void ShowReportError(string text)
    {
        OnUi(() =>
        {
            ReportError = text;
            HasReportError = true;
            SetReportStage(ReportStage.Editing);   // keep the text for a retry
        });
    }

    [Reactive] public partial bool TrialAvailable { get; set; }
    [Reactive] public partial bool TrialConsent { get; set; }
    [Reactive] public partial bool IsTrialStarting { get; set; }
    /// <summary>
    /// Derived in InitTrial from consent and the two starting flags; it is not set directly
    /// elsewhere in this class.
    /// </summary>
    [Reactive] public partial bool CanStartTrial { get; set; }
    [Reactive] public partial bool TrialRefused { get; set; }
    [Reactive] public partial string TrialRefusalText { get; set; }
    [Reactive] public partial bool HasTrial { get; set; }
    [Reactive] public partial string TrialLineText { get; set; }
    [Reactive] public partial string TrialCode { get; set; }
    [Reactive] public partial bool TrialBindBusy { get; set; }
    [Reactive] public partial string TrialBindStatus { get; set; }
    [Reactive] public partial bool ShowInviteRow { get; set; }

    public ReactiveCommand<RxVoid, RxVoid> TrialStartCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> TrialBotCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> TrialBindCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> TrialBindCancelCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> TrialCopyCodeCmd { get; private set; }
    public ReactiveCommand<string, RxVoid> LegalOpenCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> InviteOpenCmd { get; private set; }

    /// <summary>
    /// Assigns all trial commands and must run before any of them is bound. The strings are
    /// initialised first so none of them starts null.
    /// </summary>
    private void InitTrial()
    {
        TrialRefusalText = TrialLineText =
            TrialCode = TrialBindStatus = string.Empty;
        // The trial is offered only when TrialPlatform returns a value.
        TrialAvailable = GalvimexTrial.TrialPlatform() is not null;
        TrialStartCmd = ReactiveCommand.CreateFromTask(() => Bg(StartTrialAsync));
        TrialBotCmd = ReactiveCommand.CreateFromTask(() =>
        {
            GalvimexHttp.OpenUrl(GalvimexTrial.BotUrl);
            return Task.CompletedTask;
        });
        TrialBindCmd = ReactiveCommand.CreateFromTask(() => Bg(BindTrialAsync));
        TrialBindCancelCmd = ReactiveCommand.CreateFromTask(() =>
        {
            try { _loginCts?.Cancel(); } catch (ObjectDisposedException) { }   // BindTrialAsync cleared in between
            return Task.CompletedTask;
        });
        TrialCopyCodeCmd = ReactiveCommand.CreateFromTask(() =>
        {
            CopyToClipboard(TrialCode);
            return Task.CompletedTask;
        });
        // The page kind comes from the command parameter, and the locale flag picks the language.
        LegalOpenCmd = ReactiveCommand.CreateFromTask<string>((string kind) =>
        {
            GalvimexHttp.OpenUrl(GalvimexTrial.LegalUrl(kind, Loc.En));
            return Task.CompletedTask;
        });
        InviteOpenCmd = ReactiveCommand.CreateFromTask(() => Bg(InviteOpenAsync));

        // Start is enabled only while consent is given and neither a trial nor a login is
        // starting. For example, consent true with a login running gives false.
        this.WhenAnyValue(x => x.TrialConsent, x => x.IsTrialStarting, x => x.IsLoginStarting,
                (c, s, l) => c && !s && !l)
            .Subscribe(v => CanStartTrial = v);

        // Shows a previously stored trial code on startup.
        LoadTrialState();
    }

    private void LoadTrialState()
    {
        var code = GalvimexSettings.TrialCode;
        var info = GalvimexTrial.DecodeInfo(GalvimexSettings.TrialInfo);
        // Both a stored code and decodable info are needed; if either is missing, the trial row is
        // hidden.
        if (code.IsNullOrEmpty() || info is null)
        {
            HasTrial = false;
            TrialCode = TrialLineText = string.Empty;
            return;
        }
        TrialCode = code;
        // The line is computed against the time of loading, so it is not updated until the state
        // is loaded again.
        TrialLineText = GalvimexTrial.TrialLine(info.Value.Days, info.Value.Until,
            DateTimeOffset.UtcNow, Loc.En);
        HasTrial = true;
    }

    private void ClearTrialState()    // a stale code must not come back
    {
        // Settings are cleared immediately on the calling thread, while the visible flags change
        // on the UI thread.
        GalvimexSettings.TrialCode = string.Empty;
        GalvimexSettings.TrialInfo = string.Empty;
        OnUi(() =>
        {
            HasTrial = false;
            TrialCode = TrialLineText = string.Empty;
            TrialRefused = false;
            TrialConsent = false;
            ShowInviteRow = false;
        });
    }

    /// <summary>Whether a bind answer means the stored trial code must be dropped:
    /// it was attached, or the note is "code_unavailable" or "cooldown".</summary>
    public static bool ShouldClearTrial(bool attached, string? note) =>
        attached || note is "code_unavailable" or "cooldown";

    /// <summary>
    /// Picks the status text after a bind: "done" if attached; otherwise "logged in" when there is
    /// no note, or the note's own text.
    /// </summary>
    public static string BindResultLine(GalvimexLocale loc, bool attached, string? note)
    {
        if (attached)
        {
            return loc.TrialBindDone;
        }
        return note is null ? loc.TrialBindLoggedIn : loc.TrialBindNote(note);
    }
}
