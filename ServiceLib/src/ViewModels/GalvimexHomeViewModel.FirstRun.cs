/*
 * Runs the first-run sign-in screen. SetFirstRunMode chooses which of the login choice, link paste
 * and waiting panels shows. LoginWithTelegramAsync starts a login session, opens the bot URL, runs
 * a once-a-second countdown and waits for confirmation. A confirmed subscription link goes through
 * the same ImportUrlAsync as a pasted one; any other outcome returns to the choice panel with a
 * message. _loginCts marks a login in progress and is cleared, along with the countdown timer and
 * _loginBotUrl, in the finally block.
 */
namespace ServiceLib.ViewModels;

partial class GalvimexHomeViewModel
{
    private void SetFirstRunMode(bool link, bool waiting = false)
    {
        // Once login is marked unavailable the bot option stays hidden and the paste panel is
        // forced. Example: link false, not waiting, login available → only the choice panel;
        // unavailable → only the paste panel.
        var tg = !_loginUnavailable;
        OnUi(() =>
        {
            CanUseTelegramLogin = tg;
            ShowLoginWaiting = waiting;
            ShowLinkPaste = !waiting && (link || !tg);
            ShowLoginChoice = !waiting && !link && tg;
        });
    }

    /// <summary>
    /// Sign in without pasting anything: the device meets the bot on its own
    /// address, the client opens it in the default browser (TG → Desktop →
    /// browser), and the finished subscription link is imported the same way
    /// the copy/paste path imports it.
    /// </summary>
    private async Task LoginWithTelegramAsync()
    {
        // _loginCts doubles as the in-progress flag, so a second start while waiting returns at
        // once.
        if (_busy || _loginCts is not null)
        {
            return;
        }
        // The field is cleared in the finally block before this source is disposed at the end of
        // the method.
        using var cts = new CancellationTokenSource();
        _loginCts = cts;
        OnUi(() =>
        {
            IsLoginStarting = true;
            FirstRunStatus = string.Empty;
        });
        // Starts as Failed, so an exception before the wait ends on the generic failure message.
        var outcome = new GalvimexPollOutcome(GalvimexPollKind.Failed);
        try
        {
            var start = await GalvimexLogin.StartAsync(cts.Token);
            OnUi(() => IsLoginStarting = false);
            // Unavailable is remembered in _loginUnavailable and switches to the paste panel;
            // Offline only shows a message and leaves the panels as they were.
            if (start.Kind == GalvimexLoginStartKind.Unavailable)
            {
                _loginUnavailable = true;
                SetFirstRunMode(link: true);
                OnUi(() => FirstRunStatus = Loc.LoginUnavailable);
                return;
            }
            if (start.Kind == GalvimexLoginStartKind.Offline || start.Session is not { } session)
            {
                OnUi(() => FirstRunStatus = Loc.LoginOffline);
                return;
            }
            _loginBotUrl = session.BotUrl;
            // A real http(s) URL: Windows raises its browser chooser, macOS/Linux the default browser.
            // This is what gets the user from the TG Desktop WebView into a real browser.
            GalvimexHttp.OpenUrl(session.BotUrl);
            OnUi(() =>
            {
                LoginWaitingTitle = Loc.LoginWaiting;
                IsLoginImporting = false;
            });
            SetFirstRunMode(link: false, waiting: true);
            StartLoginCountdown(session);
            // The poll, delay and clock are passed in as functions; cancelling _loginCts ends the
            // wait with OperationCanceledException.
            outcome = await GalvimexLogin.WaitForConfirmationAsync(
                session, ct => GalvimexLogin.PollAsync(session, ct), Task.Delay, () => DateTimeOffset.UtcNow, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // The catch-all below would turn a deliberate "Cancel" into the "login
            // failed" screen; a cancellation is never an error.
            outcome = new GalvimexPollOutcome(GalvimexPollKind.Failed);
            StopLoginCountdown();
            SetFirstRunMode(link: false);
            OnUi(() =>
            {
                IsLoginStarting = false;
                FirstRunStatus = string.Empty;
            });
            return;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            Logging.SaveLog($"GalvimexHome: login failed ({ex.GetType().Name})");
            outcome = new GalvimexPollOutcome(GalvimexPollKind.Failed);
        }
        finally
        {
            StopLoginCountdown();
            _loginCts = null;
            _loginBotUrl = null;
            OnUi(() => IsLoginStarting = false);
        }

        // Only Ok with a non-null link imports; Ok without a link falls through to the generic
        // failure message.
        if (outcome.Kind == GalvimexPollKind.Ok && outcome.SubscriptionUrl is { } subUrl)
        {
            _main.StatusBarViewModel.ShowHideWindowRequested.Publish(true);
            OnUi(() =>
            {
                LoginWaitingTitle = Loc.Importing;
                LoginCountdown = string.Empty;
                IsLoginImporting = true;
            });
            var imported = await ImportUrlAsync(subUrl, fromLogin: true);
            OnUi(() => IsLoginImporting = false);
            // On success ImportUrlAsync tears the whole screen down; only a failed
            // import falls through to a state the user can act on.
            if (!imported)
            {
                SetFirstRunMode(link: false);
            }
            return;
        }
        var message = outcome.Kind switch
        {
            GalvimexPollKind.Expired => Loc.LoginExpired,
            GalvimexPollKind.Declined => Loc.LoginDeclined,
            // Only 24-hour rate-limit windows are real usage limits. A guard
            // or session-setup failure can still return "used"; do not turn
            // that into a misleading "pay first" message.
            GalvimexPollKind.Used => Loc.LoginUsed,
            _ => Loc.LoginFailed
        };
        SetFirstRunMode(link: false);
        OnUi(() => FirstRunStatus = message);
    }

    private void StartLoginCountdown(GalvimexLoginSession session)
    {
        // Any previous timer is stopped first so only one countdown runs.
        StopLoginCountdown();
        // The timer fires at once and then every second on a pool thread; the text is built there
        // and posted to the UI.
        _loginCountdown = new Timer(_ =>
        {
            var text = Loc.LoginTimeLeft(GalvimexLogin.FormatCountdown(session.SecondsLeft(DateTimeOffset.UtcNow)));
            OnUi(() => LoginCountdown = text);
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    private void StopLoginCountdown()
    {
        _loginCountdown?.Dispose();
        _loginCountdown = null;
    }
}
