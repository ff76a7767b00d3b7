/*
 * Signs the user out, refreshes the connection state shown on the home screen and polls the
 * support chat, all on one partial view model whose fields are shared with other parts of the
 * class. Logout stops the tunnel and clears a forced proxy, then deletes every subscription and
 * wipes the cached account, support and location data before calling RefreshStateAsync.
 * RefreshStateAsync copies the connection fields into locals and pushes them to bound properties
 * through OnUi. SupportPollAsync fetches messages for the current subscription and merges them
 * into the shared chat list under _chatLock.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    /// <summary>Page-side logout. MUST await <see cref="GalvimexAccount.ClearCacheAsync"/>.</summary>
    public async Task LogoutAsync()
    {
        // Returns at once if another logout, a server refresh, busy work, a trial bind, a pending
        // login or an import is running, so teardown never overlaps them.
        if (_loggingOut || IsServerRefreshing || _busy || TrialBindBusy || _loginCts != null || IsLoginImporting)
        {
            return;
        }

        _loggingOut = true;
        try
        {
            try
            {
                // The catch covers a token source that is already disposed, so cancelling an
                // ending login cannot abort the logout.
                _loginCts?.Cancel();
            }
            catch (ObjectDisposedException) { }
            GalvimexHandoverStore.Clear();

            // Reset guard BEFORE CoreStop: if we begin disconnected, CoreStop's
            // AfterCoreMaybeClearSysProxyAsync clears proxies directly instead of
            // forcing a degraded publish that would leave us stuck in degraded.
            ResetGuard();
            _connected = false;
            StopSessionTimer();
            // Only a proxy in ForcedChange mode is published as ForcedClear before the core stops.
            if (_config.SystemProxyItem?.SysProxyType == ESysProxyType.ForcedChange)
            {
                PublishSysProxy(ESysProxyType.ForcedClear);
            }
            await CoreManager.Instance.CoreStop();

            // A null result becomes an empty list, so both the loop and the count in the log line
            // work.
            var subs = await AppManager.Instance.SubItems() ?? new();
            foreach (var s in subs)
            {
                await ConfigHandler.DeleteSubItem(_config, s.Id);
            }

            // IndexId is cleared only when its profile no longer exists, for example after it was
            // deleted with its subscription, and this happens before the config is saved.
            if (_config.IndexId.IsNotEmpty()
                && await AppManager.Instance.GetProfileItem(_config.IndexId) == null)
            {
                _config.IndexId = string.Empty;
            }
            await ConfigHandler.SaveConfig(_config);
            await GalvimexAccount.ClearCacheAsync();

            GalvimexSupport.ClearState();
            _supportRequestIdentity.Clear();
            GalvimexLocations.ClearChoice();
            _choice = "";
            // Interlocked keeps this increment atomic against other threads that touch
            // _probeEpoch.
            Interlocked.Increment(ref _probeEpoch);
            _delays.Clear();
            _locations = new();
            // Uses the same lock as the Merge in SupportPollAsync, so a poll never writes into the
            // list being replaced.
            lock (_chatLock)
            {
                _chat = new();
            }
            _supportState = null;
            _supportAvail = GalvimexSupportAvailability.Unknown;
            _supportFullLoaded = false;
            _supportOffline = false;
            _accountOffline = false;
            _loginUnavailable = false;
            _renewUrl = null;
            _topupUrl = null;
            Acct2Reset();
            ClearTrialState();
            Logging.SaveLog($"{_tag}: logged out ({subs.Count} subscription(s) removed)");
            SetFirstRunMode(false, false);
            OnUi(() => PublishSupport(), nameof(LogoutAsync));
            OnUi(() => _ = RenderAccountAsync(), nameof(LogoutAsync));

            PublishSupport();
            await RefreshStateAsync();
            // The relogin flag is consumed only on success, and the finally block clears it again
            // so a failed logout never starts a login.
            if (_reloginAfterLogout)
            {
                _reloginAfterLogout = false;
                Bg(LoginWithTelegramAsync);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and some cached state may already be cleared at
            // this point.
            Logging.SaveLog($"GalvimexHome: logout failed ({ex.GetType().Name})");
            NoticeManager.Instance.Enqueue(Loc.LogoutFailed);
        }
        finally
        {
            _reloginAfterLogout = false;
            _loggingOut = false;
        }
    }

    public async Task RefreshStateAsync()
    {
        // Fields are copied into locals before OnUi so the UI closure applies one consistent
        // snapshot.
        using var scope = GalvimexPerf.Measure("refresh-state");
        var hasProfiles = await HasProfilesAsync();
        // Rows are built only when profiles exist and no locations are loaded yet.
        if (hasProfiles && Locations.Count == 0)
        {
            await BuildRowsAsync();
        }

        ProfileItem? server = hasProfiles
            ? await ConfigHandler.GetDefaultServer(_config)
            : null;
        var connected = _connected;
        var engineAlive = CoreManager.Instance.GalvimexCoreAlive() == true;
        var busy = _busy || _recovering;
        var interrupted = _interrupted;
        var noConnection = _noConn;
        var guardTitle = _guardTitle;
        var guardHint = _guardHint;

        OnUi(() =>
        {
            // With no profiles the screen always shows disconnected and NoServer.
            var shown = hasProfiles && connected;
            // Leaving the connected state drops the session line; a guard hint takes its place.
            if ((IsConnected && !shown) || guardHint != null)
            {
                SubStatusText = guardHint ?? string.Empty;
            }
            IsConnected = shown;
            UpdateLocation(hasProfiles ? server : null);
            IsBusy = busy;
            // Once no operation is in flight, the status line shows the guard title (no connection,
            // kill switch, dropped) or the real connected / disconnected state.
            if (!busy)
            {
                IsConnecting = false;
                StatusText = guardTitle ?? (shown ? Loc.Connected : Loc.TapToConnect);
            }
            StatusWarn = guardTitle != null;
        });
        await RenderAccountAsync();
        UpdateLiveForState(connected && engineAlive && !interrupted);
        // The session timer runs only while connected, with the engine alive, no interruption and
        // no guard title.
        if (connected && engineAlive && !interrupted && guardTitle == null)
        {
            StartSessionTimer();
        }
        else
        {
            StopSessionTimer();
        }
        OnUi(() => UpdateFuturePresentation());
    }

    /// <summary>
    /// A full poll passes null as the last known id, and a normal poll passes state.LastKnownId.
    /// </summary>
    private async Task SupportPollAsync(bool full = false)
    {
        using var scope = GalvimexPerf.Measure(full ? "support-poll-full" : "support-poll");
        _supportLastPoll = DateTime.UtcNow;
        var sub = await SupportSubAsync();
        var state = _supportState;
        if (sub == null || state == null)
        {
            _supportAvail = GalvimexSupportAvailability.Unknown;
            PublishSupport();
            return;
        }
        // While connected, the fetch goes through the local socks inbound port.
        int? proxyPort = _connected
            ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks)
            : null;
        var fetchResult = await GalvimexSupport.FetchAsync(
            sub, full ? null : state.LastKnownId, proxyPort);
        // After the await, the result is dropped if a logout started, _supportState was replaced,
        // or the subscription changed. For example, a logout during the fetch sets _supportState
        // to null.
        if (_loggingOut || !ReferenceEquals(state, _supportState)
            || !GalvimexSupport.SameSubscription(sub, await CurrentSubAsync()))
        {
            return;
        }
        if (fetchResult.Availability is
                GalvimexSupportAvailability.Unknown
                or GalvimexSupportAvailability.Offline)
        {
            // Unknown or Offline sets only the offline flag and keeps the previous _supportAvail.
            _supportOffline = true;
            PublishSupport();
            return;
        }
        _supportOffline = false;
        _supportAvail = fetchResult.Availability;
        var seen = fetchResult.Messages;
        if (seen != null)
        {
            lock (_chatLock)
            {
                _chat = GalvimexSupport.Merge(_chat, seen);
            }
            if (full)
            {
                _supportFullLoaded = true;
            }
            // MaxId means the watermarks only advance, and state is saved only when one of them
            // changed.
            var newKnown = GalvimexSupport.MaxId(
                state.LastKnownId, GalvimexSupport.LastServerId(seen));
            var newOpSeen = GalvimexSupport.MaxId(
                state.LastOperatorIdSeenInFetch, GalvimexSupport.LastOperatorId(seen));
            if (newKnown != state.LastKnownId || newOpSeen != state.LastOperatorIdSeenInFetch)
            {
                state.LastKnownId = newKnown;
                state.LastOperatorIdSeenInFetch = newOpSeen;
                GalvimexSupport.SaveState(state);
            }
        }
        // Messages are marked seen only while the support panel is shown and the UI is active.
        if (ShowSupport && UiActive)
        {
            MarkSupportSeen();
        }
        PublishSupport();
    }
}
