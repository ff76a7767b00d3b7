/*
 * Keeps the home screen's check, error and server-switching logic in step with shared state. The
 * idle pass snapshots config, flags and network, then checks them again after every await, so any
 * change turns its answer into Stale. The check builds one probe per subscription server from the
 * delays in _delays, then fills the rows and advice on the UI thread. The error panel and the
 * switch to another server reuse the same probes, and both store them in _lastProbes with the time
 * they were taken.
 */
using System.Diagnostics.CodeAnalysis;
using ReactiveUI.SourceGenerators;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services;
using LocationItem = ServiceLib.Services.GalvimexLocations.Location;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    /// <summary>
    /// Returns null when this pass does not apply, and Stale when the state changed during an
    /// await. It returns a Selection of the current server with ConfigChanged false when nothing
    /// needs to move, and a Selection of the chosen server after the saved choice was moved.
    /// </summary>
    private async Task<GalvimexAutoPressure.Selection?> ApplyIdleAutoPressureAsync()
    {
        // Runs only when fully idle: no pinned choice, no connection and no core running.
        if (_choice != "" || _connected || _recovering || _loggingOut
                || IsServerRefreshing || IsLoginImporting || TrialBindBusy
                || CoreManager.Instance.GalvimexCoreAlive() == true)
        {
            return null;
        }

        // Busy and testing are captured as they are, not required to be false, so Current only
        // asks that they have not changed since here.
        var epoch = Interlocked.Read(ref _autoHealthEpoch);
        var selected = _config.IndexId;
        var group = _config.SubIndexId;
        var busy = _busy;
        var testing = IsTesting;
        var network = GalvimexNetwork.Current();
        var profiles = await AppManager.Instance.ProfileItems("") ?? [];
        // Checks live state against the snapshot; a changed network, selection or group, or a new
        // epoch, makes every later step give up.
        bool Current() => epoch == Interlocked.Read(ref _autoHealthEpoch)
            && selected == _config.IndexId
            && group == _config.SubIndexId
            && _choice == ""
            && _busy == busy
            && IsTesting == testing
            && _connected == false
            && _recovering == false
            && _loggingOut == false
            && IsServerRefreshing == false
            && IsLoginImporting == false
            && TrialBindBusy == false
            && network.Equals(GalvimexNetwork.Current());
        if (!Current())
        {
            return GalvimexAutoPressure.Selection.Stale;
        }

        var subscriptions = await AppManager.Instance.SubItems();
        var feeds = (subscriptions ?? [])
            .Where(s => s.Enabled)
            .Select(s => new GalvimexAutoPressure.Feed(s.Id, s.Url))
            .ToList();
        if (!Current())
        {
            return GalvimexAutoPressure.Selection.Stale;
        }

        // These profile identities are the baseline; after the fetch the profiles are read again
        // and must match them exactly.
        var identities = profiles.Select(p => new GalvimexAutoPressure.Profile(
            p.IndexId, p.Subid, GalvimexAutoPressure.ProfileKey(p))).ToList();
        var expectedIdentities = identities;
        var expectedFeeds = feeds;
        // FetchAsync gets Current so it can stop early. A failed request gives a null body instead
        // of an exception.
        var penalties = await GalvimexAutoPressure.FetchAsync(
            expectedIdentities,
            expectedFeeds,
            Current,
            async (url, cancellationToken) =>
            {
                var fetched = await GalvimexHttp.GetOriginBoundAsync(
                    url, GalvimexAutoPressure.Budget, cancellationToken);
                return fetched.IsSuccess ? fetched.Body : null;
            },
            null);
        if (!Current())
        {
            return GalvimexAutoPressure.Selection.Stale;
        }

        // The profiles and feeds are read again after the network wait, because an import or
        // refresh may have replaced them while the fetch was running.
        profiles = await AppManager.Instance.ProfileItems("");
        var after = (profiles ?? []).Select(p => new GalvimexAutoPressure.Profile(
            p.IndexId, p.Subid, GalvimexAutoPressure.ProfileKey(p))).ToList();
        if (!Current())
        {
            return GalvimexAutoPressure.Selection.Stale;
        }

        feeds = (await AppManager.Instance.SubItems() ?? [])
            .Where(s => s.Enabled)
            .Select(s => new GalvimexAutoPressure.Feed(s.Id, s.Url))
            .ToList();
        if (!Current())
        {
            return GalvimexAutoPressure.Selection.Stale;
        }

        // Both sides are sorted before comparing, so only content counts. One added, removed or
        // changed profile or enabled feed makes the penalties untrusted.
        if (!after.OrderBy(p => p.IndexId).SequenceEqual(identities.OrderBy(p => p.IndexId))
                || !feeds.OrderBy(f => f.Group).SequenceEqual(expectedFeeds.OrderBy(f => f.Group)))
        {
            return GalvimexAutoPressure.Selection.Stale;
        }

        // No reported pressure means the current server stays as it is.
        if (penalties.Count == 0)
        {
            return new GalvimexAutoPressure.Selection(selected, Current);
        }

        // _choice is always empty here, so Pick chooses freely. The result must still be among the
        // profiles read after the fetch.
        var best = GalvimexLocations.Pick(_choice, _locations, _delays, PreferredTransport(), penalties);
        if (best == null || !after.Any(p => p.IndexId == best))
        {
            return new GalvimexAutoPressure.Selection(selected, Current);
        }

        // SelectAsync re-checks Current before saving through SetDefaultServerIndex. A false
        // result is reported as Stale, not as no change.
        return await GalvimexAutoPressure.SelectAsync(
            selected,
            best,
            _ => Current(),
            id => ConfigHandler.SetDefaultServerIndex(_config, id)) ? new(best, Current) : GalvimexAutoPressure.Selection.Stale;
    }

    [Reactive] public partial bool ShowCheck { get; set; }
    [Reactive] public partial bool CheckRunning { get; set; }
    [Reactive] public partial bool CheckHasResults { get; set; }

    /// <summary>
    /// Список пуст — это НЕ «пингуем вслепую»: фильтр настроек мог срезать все
    /// серверы, и в проверке иначе голые страны дальше считались бы годными.
    /// Пустой результат показываем причиной, не строками всех групп.
    /// </summary>
    [Reactive] public partial bool CheckNoServers { get; set; }

    /// <summary>
    /// InitCheck assigns an empty string to each of these non-null strings.
    /// </summary>
    [Reactive] public partial string CheckStamp { get; set; }
    public ReactiveCommand<RxVoid, RxVoid> CheckRunCmd { get; private set; }
    public ReactiveCommand<string, RxVoid> CheckAdviceCmd { get; private set; }

    [Reactive] public partial bool ShowConnError { get; set; }
    [Reactive] public partial string ConnErrTitle { get; set; }
    [Reactive] public partial string ConnErrFailed { get; set; }
    [Reactive] public partial string ConnErrWorks { get; set; }
    public ReactiveCommand<RxVoid, RxVoid> ConnErrTryOtherCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> ConnErrDismissCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> ConnErrCheckCmd { get; private set; }

    /// <summary>
    /// Every long command runs through Bg. Dismiss only hides the error panel; the check command
    /// also hides it, then opens the "check" page.
    /// </summary>
    private void InitCheck()
    {
        CheckStamp = string.Empty;
        ConnErrTitle = string.Empty;
        ConnErrFailed = string.Empty;
        ConnErrWorks = string.Empty;
        CheckRunCmd = ReactiveCommand.CreateFromTask(() => Bg(RunCheckAsync));
        CheckAdviceCmd = ReactiveCommand.CreateFromTask<string>(id => Bg(() => DoAdviceAsync(id)));
        ConnErrTryOtherCmd = ReactiveCommand.CreateFromTask(() => Bg(TryAnotherServerAsync));
        ConnErrDismissCmd = ReactiveCommand.CreateFromTask(() =>
        {
            ShowConnError = false;
            return Task.CompletedTask;
        });
        ConnErrCheckCmd = ReactiveCommand.CreateFromTask(async () =>
        {
            ShowConnError = false;
            await NavigateAsync("check");
        });
    }

    /// <summary>
    /// Profiles of type Custom, and those with no location key or no IndexId, are skipped. A
    /// probe's delay is -1 when _delays has no entry for that server. Pins from the probe spec
    /// apply only in a test instance and replace that delay.
    /// </summary>
    private async Task<List<GalvimexProbe>> BuildProbesAsync()
    {
        var profiles = await AppManager.Instance.ProfileItems("") ?? [];
        var pins = GalvimexTestHooks.IsTestInstance
            ? GalvimexConnCheck.ParseSpec(GalvimexTestHooks.ProbeSpec)
            : [];
        var probes = new List<GalvimexProbe>();
        // Пороги считаются только по подпискам: сервер, вписанный вручную, по
        // группам не равняется — и дал бы ложное «нет резерва».
        foreach (var p in profiles.Where(p => p.ConfigType != EConfigType.Custom))
        {
            var key = GalvimexLocations.KeyOf(p.Remarks);
            if (key.Length == 0 || p.IndexId.IsNullOrEmpty())
            {
                continue;
            }

            var kind = p.ConfigType == EConfigType.Hysteria2 ? GalvimexProbeKind.Udp : GalvimexProbeKind.Tcp;
            // Examples: a Hysteria2 profile becomes "HYSTERIA2"; a VMess profile on network "ws"
            // becomes "VMESS/ws"; with "tcp" or no network it has no suffix.
            var transport = p.ConfigType.ToString().ToUpperInvariant()
                + (p.Network.IsNullOrEmpty() || p.Network == "tcp" ? "" : "/" + p.Network);
            var delay = _delays.TryGetValue(p.IndexId, out var d) ? d : -1;
            probes.Add(new GalvimexProbe(p.IndexId, key, GalvimexLocations.IsRussia(key), kind, transport,
                pins.Count > 0 ? GalvimexConnCheck.ApplySpec(pins, key, kind, delay) : delay));
        }
        return probes;
    }

    /// <summary>
    /// Returns at once while a check, connect or server test is running, so one check never
    /// overlaps another test.
    /// </summary>
    private async Task RunCheckAsync()
    {
        if (CheckRunning || _busy || IsTesting)
        {
            return;
        }

        OnUi(() => { CheckRunning = true; CheckNoServers = false; });
        try
        {
            // With no profiles at all, the panel shows the no-servers reason instead of an empty
            // table.
            if (!await HasProfilesAsync())
            {
                OnUi(() => { CheckNoServers = true; CheckHasResults = false; });
                return;
            }

            await TestAllAsync();
            await PublishCheckAsync();
        }
        finally
        {
            // Clears the running flag even when testing or publishing throws.
            OnUi(() => CheckRunning = false);
        }
    }

    /// <summary>
    /// Rows and advice are computed before the UI call, and the UI step only swaps the collection
    /// contents. The advice id is the action's enum name, which DoAdviceAsync switches on.
    /// </summary>
    private async Task PublishCheckAsync()
    {
        var probes = await BuildProbesAsync();
        _lastProbes = probes;
        _lastProbeAt = DateTime.Now;
        var rows = GalvimexConnCheck.Rows(probes, Loc);
        // A row gets an active button only when its action is not None.
        var advice = GalvimexConnCheck.Analyze(probes, Loc)
            .Select(a => new GalvimexAdviceRow(a.Text, a.Action.ToString(),
                AdviceButton(a.Action), a.Action != GalvimexAdviceAction.None))
            .ToList();
        var stamp = Loc.CheckStampText(DateTime.Now);
        OnUi(() =>
        {
            CheckRows.Clear();
            foreach (var r in rows)
            {
                CheckRows.Add(r);
            }

            CheckAdvice.Clear();
            foreach (var a in advice)
            {
                CheckAdvice.Add(a);
            }

            CheckHasResults = rows.Count > 0;
            CheckStamp = stamp;
        });
        RefreshReportPreview();
    }

    /// <summary>
    /// None and any other unlisted action get an empty label.
    /// </summary>
    private string AdviceButton(GalvimexAdviceAction a)
    {
        return a switch
        {
            GalvimexAdviceAction.UseTcp => Loc.CheckBtnUseTcp,
            GalvimexAdviceAction.UseUdp => Loc.CheckBtnUseUdp,
            GalvimexAdviceAction.OtherServer => Loc.CheckBtnOtherServer,
            GalvimexAdviceAction.Report => Loc.ReportOpen,
            _ => string.Empty
        };
    }

    /// <summary>
    /// The id is the action name set in PublishCheckAsync. Unknown names, including None, do
    /// nothing.
    /// </summary>
    private async Task DoAdviceAsync(string id)
    {
        switch (id)
        {
            case nameof(GalvimexAdviceAction.UseTcp):
                await SetProtocolAsync("tcp");
                NoticeManager.Instance.Enqueue(Loc.CheckProtocolSet);
                break;
            case nameof(GalvimexAdviceAction.UseUdp):
                await SetProtocolAsync("udp");
                NoticeManager.Instance.Enqueue(Loc.CheckProtocolSet);
                break;
            case nameof(GalvimexAdviceAction.OtherServer):
                await TryAnotherServerAsync();
                break;
            case nameof(GalvimexAdviceAction.Report):
                await OpenReportAsync(chip: "connect");
                break;
        }
    }

    /// <summary>
    /// Shows fixed texts with no probes, because the core cannot start while files are missing.
    /// Nothing here awaits, so it returns a completed task.
    /// </summary>
    private Task RaiseCoreBlockedAsync(IReadOnlyList<string> names)
    {
        GalvimexErrorLog.Add("файл ядра удалён антивирусом: " + string.Join(", ", names));
        Logging.SaveLog("GalvimexHome: core file(s) missing: " + string.Join(", ", names));
        OnUi(() =>
        {
            ConnErrTitle = Loc.ErrTitleCoreBlocked;
            ConnErrFailed = Loc.CoreBlockedFailed(names);
            ConnErrWorks = Loc.CoreBlockedWhat;
            ShowConnError = true;
            ShowOtherVpn = false;
        });
        RefreshReportPreview();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Probes are rebuilt only when at least one delay was measured. Otherwise FailedAndWorks gets
    /// an empty list, and the last stored snapshot is left in place.
    /// </summary>
    private async Task RaiseConnErrorAsync(string title, string logText)
    {
        GalvimexErrorLog.Add(logText);
        var tested = !_delays.IsEmpty;
        var probes = tested ? await BuildProbesAsync() : [];
        if (tested)
        {
            _lastProbes = probes;
            _lastProbeAt = DateTime.Now;
        }

        var (failed, works) = GalvimexConnCheck.FailedAndWorks(probes, Loc);
        OnUi(() =>
        {
            ConnErrTitle = title;
            ConnErrFailed = failed;
            ConnErrWorks = works;
            ShowConnError = true;
            ShowOtherVpn = false;
        });
        RefreshReportPreview();
    }

    /// <summary>
    /// Existing delays are tried first. A full test runs only when none exist or none of them gives
    /// a pick, and then the pick is tried again.
    /// </summary>
    private async Task TryAnotherServerAsync()
    {
        if (_busy)
        {
            return;
        }

        OnUi(() => ConnErrTestingAlt = true);
        var current = _config.IndexId;
        var pick = _delays.IsEmpty ? null : PickFastAlternative(current);
        if (pick == null)
        {
            OnUi(() => ConnErrSubmessage = Loc.ConnErrSubmessageTestingAlt);
            await TestAllAsync();
            pick = PickFastAlternative(current);
        }

        if (pick == null)
        {
            await RaiseConnErrorAsync(Loc.ErrTitleNoServer, "нет другого сервера, который отвечает");
            await RefreshStateAsync();
            return;
        }

        Logging.SaveLog("GalvimexHome: trying another server");
        // The choice is saved before reconnecting, so both Reload and ConnectAsync use the new
        // server.
        await ConfigHandler.SetDefaultServerIndex(_config, pick);
        if (_connected)
        {
            // Busy covers only the reload, and the finally clears it even when Reload throws.
            SetBusy(true);
            try
            {
                ResetGuard();
                await _main.Reload();
            }
            finally
            {
                SetBusy(false);
            }

            await RefreshStateAsync();
        }
        else
        {
            await ConnectAsync();
        }
    }

    /// <summary>
    /// Read again on each access, so texts follow the current language.
    /// </summary>
    public GalvimexLocale Loc => GalvimexLocale.Current;
    [Reactive] public partial bool HasSubscription { get; set; }
    [Reactive] public partial bool ShowFirstRun { get; set; }
    [Reactive] public partial bool IsConnected { get; set; }
    [Reactive] public partial bool IsConnecting { get; set; }
    [Reactive] public partial bool IsBusy { get; set; }
    [Reactive] public partial bool IsDisconnecting { get; set; }
    [Reactive] public partial bool FutureOn { get; set; }
}
