/*
 * Downloads a published update, checks it and installs it, then reports each stage to the UI
 * through OnUi with SetUpdateStage and the status text. DownloadAndInstallAsync streams the file,
 * through the local SOCKS inbound while connected, and on Windows passes it to
 * InstallWindowsAsync. On macOS it stages an app bundle from the dmg and starts a swap. Where the
 * app cannot be replaced in place, the file is left for the user. Both install paths start the
 * external step first, then run PreUpdateCleanupAsync, and only then publish
 * QuitForUpdateRequested, so a failure before the cleanup leaves the tunnel and core running.
 */
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Resx;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    private async Task DownloadAndInstallAsync()
    {
        // Reads _update into a local once, so the whole run uses one update object. A null update
        // or a stage that is already busy ends the call before any state changes, which keeps a
        // second click from starting a parallel download.
        var update = _update;
        if (update is null || UpdateBusyStage)
        {
            return;
        }
        // A fresh token source is made for every run, and its token is the one handed to the
        // download.
        _updateCts = new CancellationTokenSource();
        OnUi(() =>
        {
            SetUpdateStage(UpdateStage.Downloading);
            UpdateProgress = 0;
            UpdateProgressKnown = false;
            UpdateStatusText = Loc.UpdateDownloading;
            ShowUpdateSheet = true;
        });
        try
        {
            string dir = GalvimexUpdater.UpdatesDir();
            // Only the last segment of the URL path is kept, with a fixed prefix, so a path ending
            // in /files/app-2.1.dmg becomes TER-update-app-2.1.dmg inside the updates directory.
            string file = Path.Combine(dir, "TER-update-" + Path.GetFileName(new Uri(update.Url).AbsolutePath).Replace(' ', '_'));
            // Through the tunnel while connected; direct when the tunnel is off.
            int? proxyPort = _connected ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks) : null;
            // Starts at MinValue, so the first progress callback always passes the 200 ms check
            // below. Later callbacks inside that window are dropped to keep the UI from being
            // flooded.
            DateTime lastUi = DateTime.MinValue;
            var kind = await GalvimexUpdater.DownloadAsync(update, file, proxyPort, (done, total) =>
            {
                if (DateTime.UtcNow - lastUi < TimeSpan.FromMilliseconds(200))
                {
                    return;
                }
                lastUi = DateTime.UtcNow;
                OnUi(() =>
                {
                    // A null or zero total marks the progress as unknown and shows 0. For example,
                    // done 52,428,800 of total 104,857,600 gives 50 percent and 50 of 100 MB, and
                    // the percentage is capped at 100.
                    UpdateProgressKnown = total is > 0;
                    UpdateProgress = total is > 0 ? Math.Min(100.0, done * 100.0 / total.Value) : 0;
                    UpdateStatusText = Loc.UpdateDownloadingMb(done / 1_048_576, total is > 0 ? total.Value / 1_048_576 : null);
                });
            }, _updateCts.Token);
            // Any result other than Ok counts as a failure; only HashMismatch gets its own
            // message.
            if (kind != GalvimexUpdater.DownloadKind.Ok)
            {
                GalvimexErrorLog.Add("обновление не скачано: " + kind);
                OnUi(() =>
                {
                    SetUpdateStage(UpdateStage.Failed);
                    UpdateStatusText = kind == GalvimexUpdater.DownloadKind.HashMismatch ? Loc.UpdateHashBad : Loc.UpdateDownloadFailed;
                });
                return;
            }
            // The path is recorded before the platform branch, so it is set on every platform once
            // the download succeeds.
            _stagedDmg = file;
            if (OperatingSystem.IsWindows())
            {
                await InstallWindowsAsync(update, file);
                return;
            }
            // Platforms other than Windows and macOS get no install step; the status shows the
            // downloaded path instead.
            if (!OperatingSystem.IsMacOS())
            {
                OnUi(() =>
                {
                    SetUpdateStage(UpdateStage.Manual);
                    UpdateStatusText = Loc.UpdateManualWin(file);
                });
                return;
            }
            OnUi(() =>
            {
                SetUpdateStage(UpdateStage.Installing);
                UpdateProgressKnown = false;
                UpdateStatusText = Loc.UpdateInstalling;
            });
            // Self-swap needs an app bundle and a writable directory holding it.
            // No writable bundle -> hand the dmg to the user.
            string? target = GalvimexUpdater.CurrentBundle();
            // Both the bundle path and write access to its parent directory are required, because
            // the swap replaces the bundle inside that directory.
            bool canReplace = target is not null
                && GalvimexUpdater.IsWritableDir(Path.GetDirectoryName(target));
            GalvimexUpdater.StagedApp? staged = canReplace
                ? await GalvimexUpdater.StageFromDmgAsync(file, update.Version, "online.galvimex.desktop", update.Sha256)
                : null;
            // Here the app could be replaced but staging from the dmg failed, which is reported as
            // a failure rather than handed to the user.
            if (canReplace && staged is null)
            {
                OnUi(() =>
                {
                    SetUpdateStage(UpdateStage.Failed);
                    UpdateStatusText = Loc.UpdateStageFailed;
                });
                return;
            }
            if (staged is null)
            {
                // Nothing to swap - hand the file to the user and stop; nothing was touched.
                GalvimexUpdateOpen.Reveal(file);
                OnUi(() =>
                {
                    SetUpdateStage(UpdateStage.Manual);
                    UpdateStatusText = Loc.UpdateManualMac;
                });
                return;
            }
            // Relaunch is on, except for a test instance that has an UpdateTarget set.
            bool relaunch = !ServiceLib.Services.GalvimexTestHooks.IsTestInstance
                || ServiceLib.Common.Extension.IsNullOrEmpty(ServiceLib.Services.GalvimexTestHooks.UpdateTarget);
            // The swap is started while the tunnel is still up, so if it cannot start, nothing has
            // been disconnected yet.
            if (!GalvimexUpdater.StartSwap(staged.AppPath, target, relaunch, staged.TreeHash, update.Version))
            {
                OnUi(() =>
                {
                    SetUpdateStage(UpdateStage.Failed);
                    UpdateStatusText = Loc.UpdateStageFailed;
                });
                return;
            }
            // The cleanup runs only after the swap has started, and ArmSwap runs after the
            // cleanup. Once past this point the tunnel and core are already stopped, even if
            // arming fails.
            await PreUpdateCleanupAsync();
            if (!GalvimexUpdater.ArmSwap())
            {
                OnUi(() =>
                {
                    SetUpdateStage(UpdateStage.Failed);
                    UpdateStatusText = Loc.UpdateStageFailed;
                });
                return;
            }
            Logging.SaveLog("GalvimexHome: update " + update.Version + " staged, restarting");
            QuitForUpdateRequested.Publish();
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged. Any exception, at any stage, ends in Failed
            // with the download-failed text.
            Logging.SaveLog("GalvimexHome: update failed (" + ex.GetType().Name + ")");
            GalvimexErrorLog.Add("обновление: " + ex.GetType().Name);
            OnUi(() =>
            {
                SetUpdateStage(UpdateStage.Failed);
                UpdateStatusText = Loc.UpdateDownloadFailed;
            });
        }
    }

    /// <summary>
    /// Before an update the device is taken off the tunnel: disconnect, clear the system-proxy
    /// settings, and stop the core.
    /// </summary>
    private async Task PreUpdateCleanupAsync()
    {
        // The disconnect runs only when connected, but the proxy clear and core stop always run.
        if (_connected)
        {
            await DisconnectAsync();
        }
        PublishSysProxy(ESysProxyType.ForcedClear);
        await CoreManager.Instance.CoreStop();
        if (OperatingSystem.IsMacOS())
        {
            await GalvimexMacCore.ShutdownAsync();
        }
    }

    // Windows in-place update: stage the downloaded archive, start the apply helper, then clean up and quit.
    private async Task InstallWindowsAsync(GalvimexUpdateInfo info, string zipFile)
    {
        string? appDir = GalvimexWinUpdate.CurrentAppDir();
        // The directory that CONTAINS the app folder needs write access too, not just the app dir itself.
        string? parent = appDir is null ? null : Path.GetDirectoryName(appDir);
        // A missing app directory, a missing parent, or either one not writable leads to Manual
        // before anything is marked or staged.
        if (appDir is null || parent is null
            || !GalvimexUpdater.IsWritableDir(appDir) || !GalvimexUpdater.IsWritableDir(parent))
        {
            OnUi(() =>
            {
                SetUpdateStage(UpdateStage.Manual);
                UpdateStatusText = Loc.UpdateManualWinNoWrite;
            });
            return;
        }
        OnUi(() =>
        {
            SetUpdateStage(UpdateStage.Installing);
            UpdateProgressKnown = false;
            UpdateStatusText = Loc.UpdateInstalling;
        });
        // Take the marker BEFORE the swap starts, not after it succeeds.
        GalvimexWinUpdate.MarkUpdateStarted();
        // Extraction is kept off the UI thread.
        string? stagedDir = await Task.Run(() => GalvimexWinUpdate.StageFromZip(zipFile, info.Version, GalvimexWinUpdate.UpdateRoot(), info.Sha256));
        if (stagedDir is null)
        {
            // The started marker taken above is withdrawn on every failure that comes before the
            // helper is running.
            GalvimexWinUpdate.MarkUpdateAborted();
            GalvimexErrorLog.Add("обновление: не удалось распаковать");
            OnUi(() =>
            {
                SetUpdateStage(UpdateStage.Failed);
                UpdateStatusText = Loc.UpdateStageFailed;
            });
            return;
        }
        if (!GalvimexWinUpdate.StartApplyHelper(stagedDir, appDir))
        {
            GalvimexWinUpdate.MarkUpdateAborted();
            OnUi(() =>
            {
                SetUpdateStage(UpdateStage.Failed);
                UpdateStatusText = Loc.UpdateStageFailed;
            });
            return;
        }
        // As on macOS, the cleanup comes only after the helper has started, and the quit request
        // follows it.
        await PreUpdateCleanupAsync();
        Logging.SaveLog("GalvimexHome: update " + info.Version + " staged, restarting");
        QuitForUpdateRequested.Publish();
    }

    /// <summary>
    /// Fixed intervals shared as static readonly values, so every instance of the view model uses
    /// the same timings.
    /// </summary>
    private static readonly TimeSpan GuardInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AccountStaleAfter = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan AccountRefreshEvery = TimeSpan.FromHours(6);
    private static readonly TimeSpan SupportPageEvery = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SupportBackgroundEvery = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SupportMissingEvery = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan CheckFreshFor = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan TunAskTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan UpdateSnooze = TimeSpan.FromHours(24);
}
