/*
 * Runs the home screen's trial flows and the referral invite. StartTrialAsync asks for a trial,
 * saves its code and imports its subscription. BindTrialAsync logs in with the stored trial code
 * and saves a pending handover after each phase it reaches. It then imports and latency-tests the
 * new servers, switches only after probing the tunnel, and passes to
 * CompleteApprovedHandoverAsync. ResumeApprovedHandoverAfterConnectAsync re-enters that last step
 * when the stored state still matches. These methods check _busy, _loginCts and TrialBindBusy so
 * they don't overlap, and InviteLoadAsync and InviteOpenAsync turn the referral link into a QR
 * image for the account sheet.
 */
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    [Reactive]
    public partial bool ShowTunAsk { get; set; }
    /// <summary>
    /// Both commands complete _tunAskWait, with true for OK and false for skip. The
    /// null-conditional call makes a tap do nothing when no ask is waiting, and TrySetResult
    /// ignores any tap after the first.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> TunAskOkCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> TunAskSkipCmd { get; private set; }

    /// <summary>
    /// Creates the TUN ask commands, which stay null until this runs, so it has to run before
    /// anything binds or executes them.
    /// </summary>
    private void InitTun()
    {
        TunAskOkCmd = ReactiveCommand.CreateFromTask(() =>
        {
            _tunAskWait?.TrySetResult(true);
            return Task.CompletedTask;
        });
        TunAskSkipCmd = ReactiveCommand.CreateFromTask(() =>
        {
            _tunAskWait?.TrySetResult(false);
            return Task.CompletedTask;
        });
    }

    /// Binds the stored trial code through the bot login and switches to the
    /// subscription it yields. Progress is shown on the line under the input card.
    private async Task BindTrialAsync()
    {
        var code = GalvimexSettings.TrialCode;
        // A missing trial code, another busy operation, a login holding _loginCts or a bind
        // already showing busy makes this return, so a second tap does nothing while a bind is in
        // flight.
        if (code.IsNullOrEmpty() || _busy || _loginCts != null || TrialBindBusy)
        {
            return;
        }

        // The token source is owned by this call. Publishing it in _loginCts is what the other
        // guards see, and the finally block nulls the field before the using statement disposes
        // the source at method exit.
        using var cts = new CancellationTokenSource();
        _loginCts = cts;
        OnUi(() =>
        {
            TrialBindBusy = true;
            TrialBindStatus = Loc.TrialBindStarting;
        });

        GalvimexLoginSession? session = null;
        try
        {
            var pending = GalvimexHandoverStore.Load();
            // A stored handover is kept only if it was made for the same trial code, compared
            // through Identity. Otherwise it is dropped, so a changed code starts a fresh login
            // rather than resuming the wrong one.
            if (pending != null && pending.TrialIdentity != GalvimexHandoverStore.Identity(code))
            {
                GalvimexHandoverStore.Clear();
                pending = null;
            }

            // Only a fresh start logs in and saves a new state. A resumed state skips ahead to
            // whatever phase it had reached.
            if (pending == null)
            {
                // The subscription being replaced. Without it there is nothing
                // to swap and nothing to roll back to, so we must not start.
                var original = await CurrentSubAsync();
                if (original == null)
                {
                    return;
                }

                var start = await GalvimexLogin.StartAsync(cts.Token, code, trialHandover: true);
                session = start.Session;
                // The login must return a session flagged as a trial handover. If it doesn't, an
                // Offline start kind shows LoginOffline and any other kind shows LoginUnavailable,
                // and nothing is stored.
                if (session is not { TrialHandover: true })
                {
                    OnUi(() => TrialBindStatus =
                        start.Kind == GalvimexLoginStartKind.Offline ? Loc.LoginOffline : Loc.LoginUnavailable);
                    return;
                }

                // Persisted IMMEDIATELY: the window may be closed before the
                // user returns from the bot.
                pending = new GalvimexPendingHandover(
                    session.Code,
                    session.BotUrl,
                    session.Deadline,
                    session.PollInterval,
                    session.PollVerifier,
                    original.Id,
                    _config.IndexId,
                    null,
                    null,
                    false,
                    null,
                    GalvimexHandoverStore.Identity(code));
                GalvimexHandoverStore.Save(pending);
            }

            // The original subscription must still exist.
            var subsBefore = await AppManager.Instance.SubItems();
            // This check runs for fresh and resumed states alike. If the original subscription was
            // removed, the bind stops with LoginFailed and the stored state is left in place.
            if (!subsBefore.Any(s => s.Id == pending.OriginalSubId))
            {
                OnUi(() => TrialBindStatus = Loc.LoginFailed);
                return;
            }

            // Resume from whichever phase was reached. A pending state that
            // already holds the subscription URL needs no new login.
            if (pending.SubscriptionUrl == null)
            {
                // An expired session gets a single poll, because the server may have confirmed it
                // while the app was closed. A live session reopens the bot link and waits through
                // WaitForConfirmationAsync, which is given the poll call, the real delay and the
                // clock.
                var localExpired = pending.Session.IsExpired(DateTimeOffset.UtcNow);
                GalvimexPollOutcome outcome;
                if (localExpired)
                {
                    outcome = await GalvimexLogin.PollAsync(pending.Session, cts.Token);
                }
                else
                {
                    GalvimexHttp.OpenUrl(pending.BotUrl);
                    OnUi(() => TrialBindStatus = Loc.TrialBindWaiting);
                    outcome = await GalvimexLogin.WaitForConfirmationAsync(
                        pending.Session,
                        ct => GalvimexLogin.PollAsync(pending.Session, ct),
                        Task.Delay,
                        () => DateTimeOffset.UtcNow,
                        cts.Token);
                }

                // NotFound, Expired or Invalid clear the stored state only after an expired
                // session's single poll, when no later confirmation can come. The same results
                // after a live wait keep the state.
                if (
                    localExpired &&
                    outcome.Kind is
                        GalvimexPollKind.Expired)
                {
                    GalvimexHandoverStore.Clear();
                }

                // Success needs Ok and a URL. If the trial was attached, the handover state must
                // also be "pending" or "completed", so a missing handover, whose State is then
                // null, also ends in LoginFailed.
                if (
                    outcome.Kind != GalvimexPollKind.Ok ||
                    outcome.SubscriptionUrl == null ||
                    (outcome.TrialAttached &&
                    outcome.TrialHandover?.State is not ("pending" or "completed")))
                {
                    OnUi(() => TrialBindStatus = Loc.LoginFailed);
                    return;
                }

                // Persisted before any import work, so a later start can resume.
                cts.Token.ThrowIfCancellationRequested();
                // The with-expression keeps the session and rollback fields and adds the poll
                // results. Once saved, this URL-bearing state is the point both this method and
                // the after-connect resume continue from.
                pending = pending with
                {
                    SubscriptionUrl = outcome.SubscriptionUrl,
                    Handover = outcome.TrialHandover,
                    TrialAttached = outcome.TrialAttached,
                    TrialNote = outcome.TrialNote,
                };
                GalvimexHandoverStore.Save(pending);
            }

            // Import the new subscription and pick its fastest responding server.
            _main.StatusBarViewModel.ShowHideWindowRequested.Publish(true);
            OnUi(() => TrialBindStatus = Loc.Importing);
            // SetBusy(false) in the outer finally undoes this on every exit, including the early
            // returns below.
            SetBusy(true);
            // StageAsync gets the URL, the connection state, a retry count for an empty
            // subscription and a delay bound to the token, so cancelling also ends its retry
            // waits. A Count of 0 means no servers were staged.
            var target = await GalvimexTargetImport.StageAsync(
                _config,
                pending.SubscriptionUrl,
                _connected,
                GalvimexLogin.EmptySubscriptionRetries,
                wait => Task.Delay(wait, cts.Token));
            cts.Token.ThrowIfCancellationRequested();
            if (target.Count == 0)
            {
                OnUi(() => TrialBindStatus = Loc.ImportNoServers);
                return;
            }

            await TestAllAsync();
            cts.Token.ThrowIfCancellationRequested();
            // TestAllAsync fills _delays, and the staged profile with the lowest positive delay
            // wins. A missing or non-positive entry counts as unreachable: delays 120, -1 and 80
            // pick the 80 one, and all -1 gives NoServerResponds.
            var chosen = target
                .Where(p => _delays.TryGetValue(p.IndexId, out var d) && d > 0)
                .OrderBy(p => _delays[p.IndexId])
                .FirstOrDefault();
            if (chosen == null)
            {
                OnUi(() => TrialBindStatus = Loc.NoServerResponds);
                return;
            }

            // Remember where we were so a failed switch puts the VPN back
            // exactly as it was (preserved even when we were not connected).
            var oldIndex = pending.OriginalIndexId.IsNotEmpty() &&
                await AppManager.Instance.GetProfileItem(pending.OriginalIndexId) != null
                ? pending.OriginalIndexId
                : _config.IndexId;
            // This snapshot decides the path. When not connected, the new server is only selected
            // and the stored state stays, so the handover is finished later by the after-connect
            // resume.
            var wasConnected = _connected;
            try
            {
                await ConfigHandler.SetDefaultServerIndex(_config, chosen.IndexId);
                if (!wasConnected)
                {
                    // Not connected: leave the new server selected for the
                    // user to connect.
                    OnUi(() => TrialBindStatus = Loc.TapToConnect);
                    return;
                }

                // Reload restarts with the new selection, and the short pause lets the core start
                // before its run is read.
                await _main.Reload();
                await Task.Delay(500, cts.Token);

                // The chosen server must be running and carry traffic.
                var core = CoreManager.Instance;
                var replacementId = chosen.IndexId;
                // The run is captured before the probe and compared again after it, since the
                // probe is a network round trip during which a reconnect or reselect can happen.
                // The ! in the second test is reached only when the run has a value, because
                // unavailable already covers the null case.
                var replacementRun = core.GalvimexCoreRunFor(replacementId);
                var unavailable = !_connected ||
                    _config.IndexId != replacementId ||
                    !replacementRun.HasValue ||
                    !await ProbeTunnelAsync();
                if (unavailable ||
                    !_connected ||
                    _config.IndexId != replacementId ||
                    !core.GalvimexCoreRunMatches(replacementId, replacementRun!.Value))
                {
                    throw new InvalidOperationException("Replacement tunnel unavailable");
                }
            }
            catch
            {
                // Every failure in the switch lands here, including cancellation of the pause. The
                // old selection is restored and reloaded while still connected, otherwise the VPN
                // is disconnected, and the exception is rethrown so the outer handlers set the
                // status.
                await ConfigHandler.SetDefaultServerIndex(_config, oldIndex);
                if (wasConnected && _connected)
                {
                    await _main.Reload();
                }
                else
                {
                    await DisconnectAsync();
                }
                throw;
            }

            // Acknowledgement happens only after the replacement tunnel has been proven.
            await CompleteApprovedHandoverAsync(pending, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled. The pending state is already persisted, so a later
            // start can resume it.
            OnUi(() => TrialBindStatus = string.Empty);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            Logging.SaveLog("GalvimexHome: trial handover failed (" + ex.GetType().Name + ")");
            OnUi(() => TrialBindStatus = Loc.LoginFailed);
        }
        finally
        {
            // _loginCts is cleared first, so RefreshStateAsync and the next tap both see the bind
            // as finished.
            _loginCts = null;
            SetBusy(false);
            OnUi(() => TrialBindBusy = false);
            await RefreshStateAsync();
        }
    }

    /// Recovery after connecting. A previous run may have ended after the
    /// subscription URL was received but before the handover was acknowledged.
    /// Continue only if the pending state, the owning subscription and the
    /// selected profile still match, and the tunnel is proven.
    private async Task ResumeApprovedHandoverAfterConnectAsync()
    {
        // Returns while a bind or another resume holds _loginCts, or a bind is showing busy, so
        // this never runs alongside BindTrialAsync.
        if (_loginCts != null || TrialBindBusy)
        {
            return;
        }

        var pending = GalvimexHandoverStore.Load();
        // Cheap checks come first: a stored URL, an accepted handover state when the trial is
        // attached, and the same trial code identity that BindTrialAsync uses.
        if (
            pending?.SubscriptionUrl == null ||
            (pending.TrialAttached &&
            pending.Handover?.State is not ("pending" or "completed")) ||
            GalvimexSettings.TrialCode.IsNullOrEmpty() ||
            pending.TrialIdentity != GalvimexHandoverStore.Identity(GalvimexSettings.TrialCode))
        {
            return;
        }

        var subsBefore = await AppManager.Instance.SubItems();
        if (!subsBefore.Any(s => s.Id == pending.OriginalSubId))
        {
            return;
        }
        // Eligible gets the facts it judges: whether the original subscription still exists, the
        // subscription whose URL equals the stored one, and the subscription id of the selected
        // profile.
        var target = subsBefore.FirstOrDefault(s => s.Url == pending.SubscriptionUrl);
        var selected = await AppManager.Instance.GetProfileItem(_config.IndexId);
        if (
            !GalvimexHandoverResume.Eligible(
                pending,
                GalvimexSettings.TrialCode,
                subsBefore.Any(s => s.Id == pending.OriginalSubId),
                target?.Id,
                target?.Url,
                selected?.Subid))
        {
            return;
        }

        // Only continue while the selected profile's core is running.
        var core = CoreManager.Instance;
        var selectedId = selected.IndexId;
        // This run value is the one the probe must prove. Comparing it again later detects a core
        // restart in between.
        var selectedRun = core.GalvimexCoreRunFor(selectedId);
        if (!_connected || !selectedRun.HasValue)
        {
            return;
        }

        using var cts = new CancellationTokenSource();
        try
        {
            // Publishing the local token source in _loginCts makes BindTrialAsync's guard reject a
            // start while this resume runs.
            _loginCts = cts;
            SetBusy(true);
            OnUi(() => TrialBindBusy = true);

            // Proof before acknowledgement.
            if (!await ProbeTunnelAsync())
            {
                return;
            }
            // The proof is a real network round trip; recheck that the same
            // core run is still the selected one.
            if (
                !_connected ||
                _config.IndexId != selectedId ||
                !core.GalvimexCoreRunMatches(selectedId, selectedRun!.Value))
            {
                return;
            }

            // After the probe, the store, the profile and the subscriptions are read again.
            // current != pending uses record value equality, so any later save or clear stops the
            // acknowledgement.
            var current = GalvimexHandoverStore.Load();
            var currentSelected = await AppManager.Instance.GetProfileItem(selectedId);
            var subs = await AppManager.Instance.SubItems();
            var owner = subs.FirstOrDefault(s => s.Id == target!.Id);

            if (
                current != pending ||
                !GalvimexHandoverResume.Eligible(
                    current,
                    GalvimexSettings.TrialCode,
                    (await AppManager.Instance.SubItems()).Any(s => s.Id == pending.OriginalSubId),
                    owner?.Id,
                    owner?.Url,
                    currentSelected?.Subid) ||
                !_connected ||
                _config.IndexId != selectedId ||
                !core.GalvimexCoreRunMatches(selectedId, selectedRun!.Value))
            {
                return;
            }

            // Completion captures the core run again and checks it once more around the
            // acknowledgement.
            await CompleteApprovedHandoverAsync(pending, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // The pending state stays stored for a later attempt.
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GalvimexHome: pending handover resume failed (" + ex.GetType().Name + ")");
            // A failure shows LoginOffline and leaves the stored state for a later attempt.
            OnUi(() => TrialBindStatus = Loc.LoginOffline);
        }
        finally
        {
            _loginCts = null;
            SetBusy(false);
            OnUi(() => TrialBindBusy = false);
        }
    }

    private async Task CompleteApprovedHandoverAsync(GalvimexPendingHandover pending, CancellationToken token)
    {
        var selectedId = _config.IndexId;
        var core = CoreManager.Instance;
        // The core run is captured on entry, and a missing run makes the check below fail.
        var generation = core.GalvimexCoreRunFor(selectedId);

        // Acknowledge only while the pending state, the owning subscription,
        // the selected profile and the running core all still match.
        var acknowledgement = await GalvimexHandoverResume.AcknowledgeCurrentAsync(
            () => pending.TrialAttached
                ? GalvimexLogin.AcknowledgeAsync(pending.Session, token)
                : Task.FromResult(GalvimexHandoverAck.Completed),
            async () =>
            {
                var subs = await AppManager.Instance.SubItems();
                var owner = subs.FirstOrDefault(s => s.Url == pending.SubscriptionUrl);
                var selected = await AppManager.Instance.GetProfileItem(selectedId);
                // The check needs the stored state to equal pending, eligibility to pass, the VPN
                // to be connected, the same profile to be selected and the same core run as on
                // entry.
                return GalvimexHandoverStore.Load() == pending &&
                    GalvimexHandoverResume.Eligible(
                        pending,
                        GalvimexSettings.TrialCode,
                        subs.Any(s => s.Id == pending.OriginalSubId),
                        owner?.Id,
                        owner?.Url,
                        selected?.Subid) &&
                    _connected &&
                    _config.IndexId == selectedId &&
                    generation.HasValue &&
                    core.GalvimexCoreRunMatches(selectedId, generation.Value);
            });
        if (acknowledgement == null)
        {
            // State went stale: keep the pending state untouched so the next
            // eligible attempt validates it again.
            return;
        }
        if (acknowledgement is GalvimexHandoverAck.Retry)
        {
            // Acknowledgement was temporarily unavailable; keep the pending
            // state for a later attempt.
            OnUi(() => TrialBindStatus = Loc.LoginOffline);
            return;
        }

        // The store is cleared first, so a failure in the steps below can't resume an already
        // acknowledged handover. ShouldClearTrial decides from the attach flag and the note
        // whether the local trial state goes too.
        GalvimexHandoverStore.Clear();
        if (ShouldClearTrial(pending.TrialAttached, pending.TrialNote))
        {
            ClearTrialState();
        }
        // The account cache, the second account view and the renew and top-up links are reset so
        // they reload for the new subscription. RefreshAccountAsync is started without an await.
        await GalvimexAccount.ClearCacheAsync();
        Acct2Reset();
        _renewUrl = _topupUrl = null;

        await RefreshStateAsync();
        RefreshAccountAsync(false);
        // Aborted shows LoginExpired. Completed queues one result line and clears the status.
        if (acknowledgement == GalvimexHandoverAck.Aborted)
        {
            OnUi(() => TrialBindStatus = Loc.LoginExpired);
        }
        else
        {
            NoticeManager.Instance.Enqueue(BindResultLine(Loc, pending.TrialAttached, pending.TrialNote));
            OnUi(() => TrialBindStatus = string.Empty);
        }
    }

    /// Ask the control API for a trial and install the config it hands back.
    private async Task StartTrialAsync()
    {
        // Like the bind, this checks _busy and _loginCts, and IsTrialStarting stops a double tap.
        if (_busy || _loginCts != null || IsTrialStarting)
        {
            return;
        }
        if (!TrialConsent)
        {
            // Tapping disabled controls would otherwise look silent.
            OnUi(() => FirstRunStatus = Loc.TrialNeedConsent);
            return;
        }
        OnUi(() =>
        {
            IsTrialStarting = true;
            TrialRefused = false;
            FirstRunStatus = string.Empty;
        });
        GalvimexTrialOutcome outcome;
        try
        {
            // No cancellation of our own here.
            outcome = await GalvimexTrial.StartAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GalvimexHome: trial failed (" + ex.GetType().Name + ")");
            outcome = new GalvimexTrialOutcome(GalvimexTrialKind.Offline);
        }
        finally
        {
            OnUi(() => IsTrialStarting = false);
        }
        switch (outcome.Kind)
        {
            // Ok is taken only with both a URL and a code. An Ok that lacks either falls through
            // to default and shows TrialFailed.
            case GalvimexTrialKind.Ok when outcome.SubscriptionUrl != null && outcome.Code != null:
                {
                    // Without an expiry from the server, count the days from now.
                    var start = DateTimeOffset.UtcNow;
                    // For example, with no ExpiresAt and Days 3, until is the start time plus 3
                    // days. The code and encoded info are saved before the import, so a failed
                    // import still leaves the trial recorded.
                    var until = outcome.ExpiresAt ?? start.AddDays(outcome.Days);
                    GalvimexSettings.TrialCode = outcome.Code;
                    GalvimexSettings.TrialInfo = GalvimexTrial.EncodeInfo(outcome.Days, until);
                    OnUi(LoadTrialState);
                    SetFirstRunMode(false);
                    OnUi(() =>
                    {
                        LoginWaitingTitle = Loc.Importing;
                        LoginCountdown = string.Empty;
                        IsLoginImporting = true;
                    });
                    // A failed import keeps first-run mode off but collapses the card.
                    var imported = await ImportUrlAsync(outcome.SubscriptionUrl, fromLogin: true);
                    OnUi(() => IsLoginImporting = false);
                    if (!imported)
                    {
                        // Import failed; leave the card so the user can retry.
                        SetFirstRunMode(false, waiting: false);
                        break;
                    }
                    // Exactly one transient line; the URL itself is never shown.
                    var line = GalvimexTrial.TrialLine(outcome.Days, until, start, Loc.En);
                    NoticeManager.Instance.Enqueue(line);
                    break;
                }
            case GalvimexTrialKind.Refused:
                // Stays on screen until the next attempt.
                {
                    // A refusal with no reason is shown as the "ip" reason.
                    var reason = Loc.TrialRefusalText(outcome.Reason ?? "ip", outcome.Detail);
                    OnUi(() =>
                    {
                        TrialRefusalText = reason;
                        TrialRefused = true;
                    });
                }
                break;
            case GalvimexTrialKind.Offline:
                OnUi(() => FirstRunStatus = Loc.TrialOffline);
                break;
            case GalvimexTrialKind.NoConsent:
                OnUi(() => FirstRunStatus = Loc.TrialNeedConsent);
                break;
            case GalvimexTrialKind.NotConfigured:
                OnUi(() => FirstRunStatus = Loc.TrialNotConfigured);
                break;
            default:
                OnUi(() => FirstRunStatus = Loc.TrialFailed);
                break;
        }
    }

    // ---------- REFERRAL ----------
    // Loads the referral link for the current subscription, through the local
    // SOCKS port while connected.
    private async Task InviteLoadAsync()
    {
        // Interlocked.Exchange makes a load that starts during another one return at once instead
        // of waiting. Volatile.Write in the finally block opens the gate again.
        if (Interlocked.Exchange(ref _inviteLoading, 1) == 1)
        {
            return;
        }
        try
        {
            var sub = await CurrentSubAsync();
            if (sub == null)
            {
                // No subscription: hide the invite row.
                OnUi(() => { ShowInviteRow = false; });
                return;
            }
            var socksPort = _connected ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks) : (int?)null;
            // A non-Success result or a failed parse gives null, which leaves the earlier referral
            // state as it was.
            var refs = (await GalvimexAccountApi.GetReferralsAsync(sub, socksPort, CancellationToken.None)) is { Kind: GalvimexAcctKind.Ok } result
                ? GalvimexAccountApi.ParseReferrals(result.Body)
                : null;
            if (refs != null)
            {
                ApplyReferrals(refs);
            }
            // The row shows only when this load parsed and a link is present.
            OnUi(() => { ShowInviteRow = refs != null && RefHasLink; });
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GalvimexHome: invite load failed (" + ex.GetType().Name + ")");
        }
        finally
        {
            Volatile.Write(ref _inviteLoading, 0);
        }
    }

    /// Tap the invite row: make sure the link is loaded, then present it as a QR
    /// code in the Account sheet.
    private async Task InviteOpenAsync()
    {
        if (!RefHasLink)
        {
            // If another load is running, InviteLoadAsync returns at once, so this second check
            // can still fail and show InviteNoLink.
            await InviteLoadAsync();
        }
        if (!RefHasLink)
        {
            NoticeManager.Instance.Enqueue(Loc.InviteNoLink);
            return;
        }
        byte[]? png = null;
        try
        {
            // A QR failure is only logged, and the sheet then opens with a null image.
            png = QRCodeUtils.GenQRCode(RefLink);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GalvimexHome: friend QR failed (" + ex.GetType().Name + ")");
        }
        OnUi(() =>
        {
            // The sheet is opened before the image is set, inside the same UI callback.
            OpenAcctSheet(Acct2Sheet.Friend, Loc.InviteSheetTitle, Loc.InviteSheetScan, null);
            AcctQrPng = png;
        });
    }

    /// <summary>
    /// Builds a one-line snapshot of the trial and invite state. The trial code is reduced to yes
    /// or no and the QR image to its byte length.
    /// </summary>
    public string DebugTrialState()
        => $"available={TrialAvailable} consent={TrialConsent} starting={IsTrialStarting} " +
           $"canStart={CanStartTrial} refused={TrialRefused} refusal='{TrialRefusalText}' " +
           $"bind={TrialBindBusy}/'{TrialBindStatus}' hasTrial={HasTrial} line='{TrialLineText}' " +
           $"code={(TrialCode.Length > 0 ? "yes" : "no")} inviteRow={ShowInviteRow} friendSheet={AcctSheetFriend} " +
           $"qr={AcctQrPng?.Length ?? 0}b rule='{RefRule}' status='{FirstRunStatus}'";
}
