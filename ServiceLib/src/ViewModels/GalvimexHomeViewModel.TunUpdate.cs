/*
 * Runs the home screen's all-traffic (TUN) consent flow and its app update checks. EnsureTunAsync
 * turns the inputs from GalvimexTunPlan.Decide into one step: authorize on macOS, enable directly
 * when already elevated, or show the consent card and restart as administrator on Windows. Each
 * path reports back as a TunResult. The pending answer is shared through _tunAskWait, and the
 * carry-over connect through GalvimexSettings.ConnectAfterElevation, which TunStartupAsync
 * consumes on the next launch. The update side starts in InitUpdate, which builds the commands and
 * a timer that calls CheckForUpdateAsync. Results flow into the banner, the sheet and the stage
 * flags that SetUpdateStage keeps in step.
 */
using System.Globalization;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>
/// Home screen: the all-traffic (TUN) consent flow and the app update checks.
/// </summary>
public partial class GalvimexHomeViewModel : MyReactiveObject
{
    /// <summary>
    /// Turn TUN on and start (or restart) the core with it.
    /// Must be called on the UI thread.  Returns false when the user declined.
    /// </summary>
    private async Task<TunResult> EnsureTunAsync(bool reloadNow = false)
    {
        // Decide gets the user's all-traffic wish, the platform, whether TUN is already on,
        // elevation and the session's browsers-only choice. Any step not listed below falls to the
        // default branch, which asks for a Windows restart.
        switch (GalvimexTunPlan.Decide(
                    GalvimexSettings.AllTraffic,
                    GalvimexTestHooks.IsTestInstance,
                    Utils.IsMacOS(),
                    Utils.IsWindows(),
                    _config.TunModeItem?.EnableTun ?? false,
                    Utils.IsWindows() && Utils.IsAdministrator(),
                    _tunBrowsersOnlyThisSession))
        {
            case GalvimexTunPlan.Step.NotWanted:
            case GalvimexTunPlan.Step.AlreadyOn:
                return TunResult.Ready;
            case GalvimexTunPlan.Step.BrowsersOnly:
                return TunResult.Skipped;
            case GalvimexTunPlan.Step.MacAuthorize:
                // The status text is set before SetTunOnAsync, so the user sees why a system
                // authorization may appear.
                OnUi(() => SubStatusText = Loc.TunAsking);
                await SetTunOnAsync();
                if (reloadNow)
                {
                    // The reload starts the core with TUN on, which is when the macOS
                    // authorization can be cancelled. Only then does the fallback check have
                    // something to undo.
                    await _main.Reload();
                    return await TunFallbackIfCancelledAsync()
                        ? TunResult.Skipped : TunResult.Ready;
                }

                return TunResult.Ready;
            case GalvimexTunPlan.Step.WinEnableAsAdmin:
                // Unlike the macOS branch, no cancellation check follows here, and the reload
                // happens only when the caller asks for it.
                await SetTunOnAsync();
                if (reloadNow)
                {
                    await _main.Reload();
                }

                return TunResult.Ready;
            default:
                return await AskWindowsRestartAsync();
        }
    }

    /// <summary>
    /// Enable TUN and persist it: takes effect the next time the core starts
    /// (by EnsureTunAsync's own reload, or the next Connect).
    /// </summary>
    private async Task SetTunOnAsync()
    {
        // The flag is saved before any reload, so the core started next reads TUN as on. The
        // status bar is updated afterwards on the UI thread.
        _config.TunModeItem.EnableTun = true;
        await ConfigHandler.SaveConfig(_config);
        OnUi(() => _main.StatusBarViewModel.EnableTun = true);
    }

    /// <summary>
    /// The macOS authorization dialog was closed without an answer: turn TUN
    /// off again, fall back to the system proxy only and reload.  Returns
    /// false when there was nothing to fall back from.
    /// </summary>
    private async Task<bool> TunFallbackIfCancelledAsync()
    {
        // When GalvimexMacCore reports no cancelled dialog, nothing is changed, and the caller
        // counts TUN as ready.
        if (!GalvimexMacCore.ConsumeCancelled())
        {
            return false;
        }

        Logging.SaveLog(
            "GalvimexHome: all-traffic mode skipped (authorization dialog closed) -- system proxy only");
        GalvimexErrorLog.Add("разрешение не дано — защищены только браузеры");
        _config.TunModeItem.EnableTun = false;
        await ConfigHandler.SaveConfig(_config);
        OnUi(() => _main.StatusBarViewModel.EnableTun = false);
        // The system proxy is forced back on before the reload, so browsers stay covered once the
        // core restarts without TUN.
        PublishSysProxy(ESysProxyType.ForcedChange);
        await _main.Reload();
        return true;
    }

    /// <summary>
    /// Windows without administrator: ask inside the app, then let the
    /// process restart elevated.  The restart happens only on an explicit
    /// answer (silence counts as a no); a cancelled UAC prompt, a refused
    /// restart or a timed-out card all come back as a skip.
    /// </summary>
    private async Task<TunResult> AskWindowsRestartAsync()
    {
        // RunContinuationsAsynchronously keeps the rest of this method from running inline inside
        // whatever code completes the card's answer.
        var wait = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The consent card's answer completes this source through _tunAskWait. Only one pending
        // answer is held at a time.
        _tunAskWait = wait;
        OnUi(() => ShowTunAsk = true);

        // If TunAskTimeout ends first, answered is the delay task, so approved is false: silence
        // counts as a no.
        var answered = await Task.WhenAny(wait.Task, Task.Delay(TunAskTimeout));
        // Reading Result does not block, because it is read only when wait.Task is the task that
        // finished.
        var approved = answered == wait.Task && wait.Task.Result;
        // The field is cleared before the card is hidden, so a late answer no longer reaches this
        // flow.
        _tunAskWait = null;
        OnUi(() => ShowTunAsk = false);

        var restarted = false;
        if (approved)
        {
            // A connect that was queued behind this prompt carries over, and
            // the next launch connects on its own once it is elevated.
            GalvimexSettings.ConnectAfterElevation = true;
            // RebootAsAdmin reports whether the elevated restart was launched. A cancelled UAC
            // prompt leaves restarted false.
            restarted = ProcUtils.RebootAsAdmin(true);
        }

        // AfterAsk maps the pair of answers. For example, approved true with restarted false gives
        // an outcome other than Restarting, and the carry-over flag set above is handled there.
        switch (GalvimexTunPlan.AfterAsk(approved, restarted))
        {
            case GalvimexTunPlan.AskOutcome.Restarting:
                Logging.SaveLog("GalvimexHome: restarting as administrator for all-traffic mode");
                // This process exits so the elevated instance can take over. The caller must stop
                // its connect when it sees Exiting.
                await AppManager.Instance.AppExitAsync(true);
                return TunResult.Exiting;
            case GalvimexTunPlan.AskOutcome.Declined:
                // Nothing restarted, so nothing consumes the carry-over flag:
                // left alone it would sit until the next unrelated launch.
                GalvimexSettings.ConnectAfterElevation = false;
                Logging.SaveLog("GalvimexHome: administrator restart declined -- system proxy only");
                GalvimexErrorLog.Add("Windows не дал разрешение — защищены только браузеры");
                return TunResult.Skipped;
            default:
                // The flag feeds Decide on every later call in this session, so the card is not
                // shown again until the app restarts.
                _tunBrowsersOnlyThisSession = true;
                Logging.SaveLog("GalvimexHome: all-traffic mode skipped (browsers only) -- system proxy only");
                return TunResult.Skipped;
        }
    }

    /// <summary>
    /// What happened after the all-traffic step:
    /// Ready = carry on connecting, Skipped = carry on with the system proxy
    /// only, Exiting = the app is going away now (elevated restart).
    /// </summary>
    private enum TunResult
    {
        Ready,
        Skipped,
        Exiting,
    }

    /// <summary>
    /// Startup: after an elevated restart, finish the connect that was asked for.
    /// </summary>
    private async Task TunStartupAsync()
    {
        // Every failure is caught and logged, so a startup problem here never escapes to the
        // caller.
        try
        {
            if (Utils.IsMacOS())
            {
                // Log a stale helper now rather than at the first connect.
                GalvimexMacCore.LogStaleOnStartup();
            }

            // OnStartup decides from the carry-over flag, current elevation and platform. None
            // means nothing is left to finish.
            var step = GalvimexTunPlan.OnStartup(
                GalvimexSettings.ConnectAfterElevation,
                Utils.IsAdministrator(),
                Utils.IsWindows());
            if (step == GalvimexTunPlan.StartupStep.Nothing)
            {
                return;
            }

            // The flag is cleared before connecting, so the carry-over is used once, even if the
            // connect that follows fails.
            GalvimexSettings.ConnectAfterElevation = false;
            // A connect that is already up, or the lack of any profile, still consumes the flag
            // without connecting.
            if (step == GalvimexTunPlan.StartupStep.ConnectAfterRestart
                && !_connected
                && await HasProfilesAsync())
            {
                // Let the UI and the core catalogue finish coming up first.
                await Task.Delay(1500);
                Logging.SaveLog("GalvimexHome: connecting after the administrator restart");
                await ToggleConnectAsync();
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
    }

    /// <summary>
    /// Test-instance only: open the consent card so it can be seen and driven
    /// without going through the real flow.  Answering the card hides it again.
    /// </summary>
    public void TestOpenTunAsk()
    {
        // Outside a test instance the call does nothing, and the real flow keeps sole use of
        // _tunAskWait.
        if (!GalvimexTestHooks.IsTestInstance)
        {
            return;
        }

        var card = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _tunAskWait = card;
        // Completing the card's source, whatever the answer, hides the card again on the UI
        // thread.
        _ = card.Task.ContinueWith(_ =>
            OnUi(() => ShowTunAsk = false));
        ShowTunAsk = true;
    }

    // ---- Update ---------------------------------------------------------

    [Reactive]
    public partial bool ShowUpdateBanner { get; set; }

    [Reactive]
    public partial string UpdateBannerText { get; set; }

    [Reactive]
    public partial bool ShowUpdateSheet { get; set; }

    [Reactive]
    public partial string UpdateTitle { get; set; }

    [Reactive]
    public partial string UpdateNotes { get; set; }

    /// <summary>
    /// The four stage flags are written only through SetUpdateStage, so the view binds each panel
    /// to one bool.
    /// </summary>
    [Reactive]
    public partial bool UpdateAvailableStage { get; set; }

    [Reactive]
    public partial bool UpdateBusyStage { get; set; }

    [Reactive]
    public partial bool UpdateManualStage { get; set; }

    [Reactive]
    public partial bool UpdateFailedStage { get; set; }

    [Reactive]
    public partial string UpdateStatusText { get; set; }

    [Reactive]
    public partial double UpdateProgress { get; set; }

    [Reactive]
    public partial bool UpdateProgressKnown { get; set; }

    /// <summary>
    /// Changes after the first value are written back to GalvimexSettings by the subscription in
    /// InitUpdate.
    /// </summary>
    [Reactive]
    public partial bool AutoUpdate { get; set; }

    /// <summary>
    /// It holds text only for manual checks. Timed checks clear it.
    /// </summary>
    [Reactive]
    public partial string UpdateCheckResult { get; set; }

    [Reactive]
    public partial bool IsCheckingUpdate { get; set; }

    public ReactiveCommand<RxVoid, RxVoid> UpdateCheckCmd { get; private set; }

    public ReactiveCommand<RxVoid, RxVoid> UpdateOpenCmd { get; private set; }

    public ReactiveCommand<RxVoid, RxVoid> UpdateNowCmd { get; private set; }

    public ReactiveCommand<RxVoid, RxVoid> UpdateLaterCmd { get; private set; }

    public ReactiveCommand<RxVoid, RxVoid> UpdateCloseCmd { get; private set; }

    public ReactiveCommand<RxVoid, RxVoid> UpdateRevealCmd { get; private set; }

    public ReactiveCommand<RxVoid, RxVoid> OpenSourceCmd { get; private set; }

    public ReactiveCommand<RxVoid, RxVoid> OpenLicensesCmd { get; private set; }

    /// <summary>Where the update sheet currently stands.</summary>
    private enum UpdateStage
    {
        /// <summary>
        /// None sets every stage flag to false. Downloading and Installing both show as
        /// UpdateBusyStage.
        /// </summary>
        None,
        Available,
        Downloading,
        Installing,
        Manual,
        Failed,
    }

    private void InitUpdate()
    {
        // The strings start empty rather than null, so bindings have a value before the first
        // check.
        UpdateBannerText = string.Empty;
        UpdateTitle = string.Empty;
        UpdateNotes = string.Empty;
        UpdateStatusText = string.Empty;
        UpdateCheckResult = string.Empty;
        AutoUpdate = GalvimexSettings.AutoUpdate;

        // Leftovers from earlier updates are cleaned up once, before any check can start a new
        // download.
        GalvimexUpdater.CleanOld();
        GalvimexWinUpdate.AfterStartHousekeeping();

        // A manual check goes through Bg and passes true, so it runs even with auto-update off and
        // reports its result.
        UpdateCheckCmd = ReactiveCommand.CreateFromTask(() => Bg(() => CheckForUpdateAsync(true)));
        UpdateOpenCmd = ReactiveCommand.CreateFromTask(() =>
        {
            // The sheet opens only once a check has stored an update. Otherwise the command leaves
            // it closed.
            ShowUpdateSheet = _update != null;
            return Task.CompletedTask;
        });
        UpdateLaterCmd = ReactiveCommand.CreateFromTask(() =>
        {
            if (_update != null)
            {
                // The snooze is stored as "version|unix seconds". For example, version "1.4" at
                // second 1000 gives "1.4|1000", which IsSnoozed later splits apart.
                GalvimexSettings.UpdateSnooze = $"{_update.Version}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            }

            ShowUpdateBanner = false;
            ShowUpdateSheet = false;
            return Task.CompletedTask;
        });
        UpdateCloseCmd = ReactiveCommand.CreateFromTask(() =>
        {
            // The sheet stays up while a download or install is running.
            if (!UpdateBusyStage)
            {
                // A close request during a busy stage is ignored rather than queued.
                ShowUpdateSheet = false;
            }

            return Task.CompletedTask;
        });
        UpdateNowCmd = ReactiveCommand.CreateFromTask(() => Bg(DownloadAndInstallAsync));
        UpdateRevealCmd = ReactiveCommand.CreateFromTask(() =>
        {
            // There is nothing to reveal until a staged disk image path has been set.
            if (_stagedDmg != null)
            {
                GalvimexUpdateOpen.Reveal(_stagedDmg);
            }

            return Task.CompletedTask;
        });
        OpenSourceCmd = ReactiveCommand.CreateFromTask(() =>
        {
            GalvimexHttp.OpenUrl(GalvimexAbout.SourceUrl());
            return Task.CompletedTask;
        });
        OpenLicensesCmd = ReactiveCommand.CreateFromTask(() =>
        {
            var licenses = GalvimexAbout.LicensesPath();
            if (licenses != null)
            {
                GalvimexUpdateOpen.Reveal(licenses);
            }
            else
            {
                // Without a local licenses file, the source page is opened instead.
                GalvimexHttp.OpenUrl(GalvimexAbout.SourceUrl());
            }

            return Task.CompletedTask;
        });

        // Skip(1) drops the value read from settings above, so startup does not write it straight
        // back.
        this.WhenAnyValue(x => x.AutoUpdate)
            .Skip(1)
            .Subscribe(v => GalvimexSettings.AutoUpdate = v);

        // The first timed check runs 25 seconds after start, then every
        // GalvimexUpdater.CheckEvery. The task is discarded, since CheckForUpdateAsync catches its
        // own errors.
        _updateTimer = new Timer(
            state => _ = CheckForUpdateAsync(false),
            null,
            TimeSpan.FromSeconds(25),
            GalvimexUpdater.CheckEvery);
    }

    private void SetUpdateStage(UpdateStage stage)
    {
        // Exactly one flag is true for Available, Manual or Failed. Downloading or Installing sets
        // only UpdateBusyStage.
        UpdateAvailableStage = stage == UpdateStage.Available;
        UpdateBusyStage = stage is UpdateStage.Downloading or UpdateStage.Installing;
        UpdateManualStage = stage == UpdateStage.Manual;
        UpdateFailedStage = stage == UpdateStage.Failed;
    }

    /// <summary>
    /// Ask the update server for a newer build.  The timed check runs only
    /// while auto-update is on; a manual one always runs and reports back.
    /// </summary>
    private async Task CheckForUpdateAsync(bool manual)
    {
        // Timed checks respect the AutoUpdate setting. Manual checks skip this test.
        if (!manual && !GalvimexSettings.AutoUpdate)
        {
            return;
        }

        // No check starts during a download or install. The exchange lets only one check run at a
        // time, so a second caller sees 1 and returns.
        if (UpdateBusyStage || Interlocked.Exchange(ref _updateCheckRunning, 1) == 1)
        {
            return;
        }

        try
        {
            if (manual)
            {
                OnUi(() =>
                {
                    IsCheckingUpdate = true;
                    UpdateCheckResult = Loc.UpdateChecking;
                });
            }

            // While connected, the check goes through the local socks inbound.
            int? proxyPort = _connected
                ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks)
                : null;
            // While disconnected, proxyPort is null and the request goes out directly.
            var check = await GalvimexUpdater.CheckAsync(proxyPort, CancellationToken.None);

            switch (check.Status)
            {
                // Available without Info does not match here. It falls to the message switch and
                // reports a server error.
                case GalvimexUpdateStatus.Available when check.Info != null:
                {
                    var info = check.Info;
                    _update = info;
                    // The snooze applies only to timed checks. A manual check shows the banner
                    // even for a snoozed version.
                    var snoozed = !manual && IsSnoozed(info.Version);
                    OnUi(() =>
                    {
                        UpdateTitle = Loc.UpdateTitle(info.Version);
                        UpdateBannerText = Loc.UpdateBanner(info.Version);
                        UpdateNotes = info.NotesRu;
                        SetUpdateStage(UpdateStage.Available);
                        UpdateStatusText = string.Empty;
                        ShowUpdateBanner = !snoozed;
                        if (manual)
                        {
                            UpdateCheckResult = Loc.UpdateFound(info.Version);
                            ShowUpdateSheet = true;
                        }
                    });
                    return;
                }
                // Being up to date hides any banner from an earlier check, but the stored _update
                // is left as it was.
                case GalvimexUpdateStatus.UpToDate:
                    OnUi(() =>
                    {
                        ShowUpdateBanner = false;
                        UpdateCheckResult = manual ? Loc.UpdateUpToDate : string.Empty;
                    });
                    return;
            }

            var message = check.Status switch
            {
                GalvimexUpdateStatus.NoKey => Loc.UpdateNoKey,
                GalvimexUpdateStatus.Invalid => Loc.UpdateInvalid,
                GalvimexUpdateStatus.Offline => Loc.UpdateOffline,
                _ => Loc.UpdateServerError,
            };
            // Failed timed checks stay silent and clear any earlier result text.
            OnUi(() => UpdateCheckResult = manual ? message : string.Empty);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message.
            Logging.SaveLog("GalvimexHome: update check failed (" + ex.GetType().Name + ")");
            if (manual)
            {
                OnUi(() => UpdateCheckResult = Loc.UpdateServerError);
            }
        }
        finally
        {
            OnUi(() => IsCheckingUpdate = false);
            // The guard is released only after IsCheckingUpdate is reset, pairing with the
            // Interlocked.Exchange above.
            Volatile.Write(ref _updateCheckRunning, 0);
        }
    }

    /// <summary>"Later" was chosen for this version and the snooze has not run out yet.</summary>
    private static bool IsSnoozed(string version)
    {
        // An empty or malformed setting gives a part count other than two, so nothing counts as
        // snoozed. For "1.4|1000" and version "1.4", the snooze holds while less than UpdateSnooze
        // has passed since second 1000. NumberStyles.None rejects signs and whitespace.
        var parts = GalvimexSettings.UpdateSnooze.Split('|');
        return parts.Length == 2
               && parts[0] == version
               && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var since)
               && DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(since) < UpdateSnooze;
    }
}
