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
    private async Task ApplyProbeResultAsync(SpeedTestResult result, GalvimexProbeSnapshot measured, int probeEpoch,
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
                GalvimexLocations.DisplayParts(x.loc.Title).flag, GalvimexLocations.DisplayParts(x.loc.Title).node,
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

    #endregion account + guest trial
}
