/*
 * Turns connection-probe results into per-server state, builds ordered location rows from that
 * state, and turns subscription data into the account properties the home screen binds to.
 * ApplyProbeResultAsync discards stale or mismatched results, then writes outcomes into
 * _probeOutcomes and delays into _delays. BuildRowsAsync reads both of those to sort and caption
 * the locations. Values are computed on the calling thread, and only the final assignments to
 * bound properties and collections are handed to OnUi or the main-thread scheduler.
 */
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services;
using ServiceLib.ViewModels;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    #region data

    /// <summary>
    /// Applies one speed-test result, but only while the probe run that produced it is still
    /// current and the measured profile still matches ProbePolicy.
    /// </summary>
    private async Task ApplyProbeResultAsync(SpeedTestResult result, ProfileItem measured, int probeEpoch,
        IReadOnlyDictionary<string, ProfileItem> measuredProfiles)
    {
        // Volatile.Read makes sure the epoch compared here is the latest value written by any
        // thread, so a result from an older run stops here.
        if (probeEpoch != Volatile.Read(in _probeEpoch) || !measured.MatchesPolicy(ProbePolicy))
        {
            return;
        }

        // A result whose IndexId is missing from measuredProfiles, or whose profile no longer
        // belongs to this probe, is dropped. A result with an empty IndexId passes this check, but
        // every step below also needs a non-empty IndexId, so it changes nothing.
        if (result.IndexId.IsNotEmpty()
            && (!measuredProfiles.TryGetValue(result.IndexId, out var profile)
                || !await ProbeProfileStillOwnsAsync(profile, measured)))
        {
            return;
        }

        if (result.IndexId.IsNotEmpty() && result.ProbeOutcome is { } outcome)
        {
            _probeOutcomes.Record(result.IndexId, outcome);
        }

        // Delay arrives as text: "120" stores 120, while text that does not parse leaves any
        // earlier delay for that server in place.
        if (result.IndexId.IsNotEmpty() && int.TryParse(result.Delay, out var ms))
        {
            _delays[result.IndexId] = ms;
        }

        if (result.IndexId.IsNotEmpty())
        {
            // The epoch and ownership checks are repeated inside the posted action because a new
            // probe run can start between posting and running it on the main thread.
            await GalvimexProbeOutcomes.PostIfCurrentAsync(
                () => probeEpoch == Volatile.Read(in _probeEpoch),
                async () =>
                {
                    if (measuredProfiles.TryGetValue(result.IndexId, out var profile)
                        && await ProbeProfileStillOwnsAsync(profile, measured)
                        && probeEpoch == Volatile.Read(in _probeEpoch))
                    {
                        await _main.ProfilesViewModel.SetSpeedTestResult(result);
                    }
                },
                action => RxSchedulers.MainThreadScheduler.Schedule(action));
        }

        await Task.CompletedTask;
    }

    #endregion data

    #region locations

    /// Recompute the location rows, then sync them into Locations on the UI thread.
    private async Task BuildRowsAsync()
    {
        // The using scope spans the whole method, so the measurement ends when BuildRowsAsync
        // returns.
        using var timing = GalvimexPerf.Measure("build-rows");

        // The grouping is built once and then reused, so profiles added later are not shown until
        // _locations is emptied. Custom configs are left out, and a null profile list becomes an
        // empty one.
        if (_locations.Count == 0)
        {
            var all = await AppManager.Instance.ProfileItems("") ?? new();
            _locations = GalvimexLocations.Group(all.Where(p => p.ConfigType is not EConfigType.Custom).Select(p => (p.IndexId, p.Remarks)));
        }

        // Until a delay is stored or probing has started, rows keep their grouping order and show
        // no latency text.
        var tested = !_delays.IsEmpty || _probeOutcomes.Started;
        // Once tested, there are three buckets: responding non-Russia locations sorted by fastest
        // delay, then responding Russia locations, then locations with no delay above zero, the
        // last two in grouping order. For example, A 80 ms, B 40 ms, Russia C 30 ms and D with
        // none give B, A, C, D.
        var rows = _locations
            .Select((l, i) => (loc: l, idx: i, best: GalvimexLocations.BestDelay(l, _delays)))
            .OrderBy(x => !tested ? 0 : x.best is <= 0 ? 2 : x.loc.IsRussia ? 1 : 0)
            .ThenBy(x => tested && x.best > 0 && !x.loc.IsRussia ? x.best : x.idx)
            .Select(x => new GalvimexLocationRowData(x.loc.Key,
                GalvimexLocations.DisplayParts(x.loc.Title).flag, GalvimexLocations.DisplayParts(x.loc.Title).name,
                !tested ? (x.loc.IsRussia ? Loc.RussiaCaption : string.Empty)
                    : x.best is <= 0 ? (_probeOutcomes.Location(x.loc.IndexIds) == GalvimexProbeOutcome.NoResponse ? Loc.NotResponding : Loc.ProbeUnknown)
                    : x.loc.IsRussia ? Loc.RussiaCaption : string.Empty,
                !tested ? string.Empty : x.best is > 0 ? Loc.Ms(x.best) : "—",
                tested ? x.best : 0,
                x.loc.Key == _choice))
            .ToList();
        // Sync matches rows by Key, so existing row objects are updated in place and only new keys
        // get new rows. An empty _choice means the automatic choice.
        OnUi(() =>
        {
            GalvimexCollections.Sync(Locations, rows, r => r.Key, d => d.Key,
                d => new GalvimexLocationRow(d), (r, d) => r.Update(d));
            FilterServerRows();
            AutoCaption = ResolveAutoCaption();
            IsAutoChoice = _choice == "";
        });
    }

    #endregion locations

    #region account + guest trial

    /// The current subscription and the local socks port (null while disconnected).
    private async Task<(SubItem? sub, int? port)> RuntimeContextAsync()
    {
        var sub = await CurrentSubAsync();
        // The port is null whenever _connected is false, and ApplyAccountDisplay treats a null
        // port as the status still being checked.
        var port = _connected ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks) : (int?)null;
        return (sub, port);
    }

    /// <summary>
    /// Picks the status st in this order: a preview while disconnected with no localStatus, an
    /// empty status with no subscription, otherwise KnownStatus. When offline it falls back to the
    /// last known status saved under the profiles directory for sub.Id, and then to a preview.
    /// localStatus supplies only the detail text and enables the traffic lines.
    /// </summary>
    private void ApplyAccountDisplay(SubItem? sub, bool savedShown, bool offline, int? port = null,
        GalvimexAccountStatus? localStatus = null)
    {
        var hasSub = sub != null;
        var telegram = GalvimexContact.Username(sub?.SubscriptionUrl);
        var title = !hasSub ? Loc.NotSignedIn
            : port is null ? Loc.CheckingStatus
            : savedShown ? Loc.SavedStatus
            : offline ? Loc.OfflineStatus
            : Loc.SubscriptionActive;
        var detail = localStatus?.Detail ?? string.Empty;
        var st = sub is not null && port is null && localStatus is null
            ? GalvimexAccount.PreviewStatus(sub, _sublink, GalvimexCandidateStatus.Unknown)
            : sub == null ? new GalvimexAccountStatus()
            : GalvimexAccount.KnownStatus(sub) ?? (offline
                ? GalvimexAccount.LastKnownStatus(sub, _sublink,$"{Cache.ProfilesDirectory.Value}/{sub.Id}")
                    ?? GalvimexAccount.PreviewStatus(sub, _sublink, GalvimexCandidateStatus.Unknown)
                : GalvimexAccount.PreviewStatus(sub, _sublink, GalvimexCandidateStatus.Unknown));

        var traffic = "";
        var devices = "";
        var balance = "";
        var devicesList = st.Devices;

        // Traffic, device and balance lines are filled only when connected or when a localStatus
        // was given. Otherwise they stay empty and their Has flags are false.
        if (sub is not null && (port is not null || localStatus is not null))
        {
            traffic = GalvimexAccount.TrafficLine(st, Loc.Traffic, Loc.TrafficUnlimited);
            if (st.DeviceCurrent is { } cur)
            {
                // The UnlimitedDevices value shows localized text; a limit of 3 with 2 in use
                // gives DevicesLine(2, "3").
                var dl = st.DeviceLimit == GalvimexAccount.UnlimitedDevices ? Loc.DevicesUnlimited : $"{st.DeviceLimit}";
                devices = Loc.DevicesLine(cur, dl);
            }

            if (st.UserId is { } uid)
            {
                balance = Loc.BalanceLine($"🪙{Loc.Points(GalvimexAccount.PointsBalance(uid))}", $"🟡{Loc.Coins(CoinCache.CachedBalance(uid))}");
            }
        }

        // A relative age is shown only when saved data is on screen and carries a refresh time.
        // Otherwise an Unchecked state reads as not synced and any other state as just synced.
        var updated = savedShown && st.RefreshedAt is { } ts
            ? Loc.SyncAgo(GalvimexAccount.RelativeAge(_account, ts))
            : st.State == GalvimexAccountState.Unchecked
                ? Loc.NotSyncedYet
                : Loc.JustSynced;

        // For a paid plan with a future expiry that is not Expired, the chip shows the day count,
        // for example DaysShort(5). This relies on DaysUntil returning a value for a non-null
        // ExpiryAt.
        var chip = !hasSub ? Loc.NotSignedIn
            : port is null && localStatus is null ? Loc.CheckingStatus
            : st.State == GalvimexAccountState.Unchecked ? Loc.NotSyncedYet
            : sub!.IsTrial ? st.State == GalvimexAccountState.Expired ? Loc.TrialEnded : Loc.Trial
            : st.ExpiryAt is null ? Loc.Subscribed
            : st.State == GalvimexAccountState.Expired ? Loc.Expired
            : Loc.DaysShort(GalvimexAccount.DaysUntil(st.ExpiryAt)!.Value);

        // Passes the value stored under ReminderAckKey, or empty if none, along with the message
        // texts. The banner is shown only when signed in and the returned text is not empty.
        var banner = GalvimexAccount.ReminderBanner(st.ExpiryAt, sub?.IsTrial == true, _account,
            _account.Get(GalvimexAccount.ReminderAckKey, ""),
            Loc.SubEndsIn, Loc.SubEndsToday, Loc.SubEnded, Loc.TrialEndsIn, Loc.TrialEndsToday, Loc.TrialEnded);

        // Everything is computed before this point, so the UI thread only assigns values.
        // SubChipExpired copies AccountBad, so it must be set after AccountBad.
        void publish()
        {
            AccountSignedIn = hasSub;
            AccountOffline = offline;
            AccountShowingSaved = savedShown;
            AccountTelegram = telegram ?? string.Empty;
            HasTelegram = telegram != null;
            AccountStatusTitle = title;
            AccountStatusDetail = detail;
            AccountOk = st.State == GalvimexAccountState.Active;
            AccountWarn = st.State == GalvimexAccountState.Expiring;
            AccountBad = st.State is GalvimexAccountState.Expired or GalvimexAccountState.Deleted;
            AccountTraffic = traffic;
            HasAccountTraffic = traffic.Length > 0;
            AccountPlan = st.Plan ?? string.Empty;
            HasAccountPlan = st.Plan != null;
            AccountDevices = devices;
            HasAccountDevices = devices.Length > 0;
            GalvimexCollections.SyncReplace(AccountDeviceList, devicesList, d => d);
            HasDeviceList = devicesList.Count > 0;
            AccountBalance = balance;
            HasBalance = balance.Length > 0;
            HasTopup = st.TopupUrl != null;
            AccountUpdated = updated;
            SubChipText = chip;
            SubChipWarn = st.State == GalvimexAccountState.Expiring;
            SubChipExpired = AccountBad;
            ShowExpiryBanner = hasSub && banner.Length > 0;
            ExpiryBannerText = banner;
        }

        OnUi(publish);
    }

    private void ApplyTrialDisplay()
    {
        // The line is rebuilt from the clock's current UTC time on every call, so it changes only
        // as often as this method is called.
        var line = Loc.GuestTrialLine(_trial.Remaining(), _clock.GetUtcNow(), _trial.Mode(), _trial.Site(), _realConnect);
        OnUi(() => TrialLineText = line);
    }

    #endregion account + guest trial
}
