/*
 * Drives the home screen's connect flow. It checks for profiles and a competing VPN, measures
 * every non-custom profile with a real-ping speed test, and picks a server from the location
 * choice or a pending handover target. It then brings up TUN, the system proxy and the core, and
 * confirms the tunnel. Each measurement is stored as a probe snapshot stamped with an epoch, and
 * later steps re-check that the snapshot still matches the current profiles, subscriptions and
 * speed-test/core settings before trusting its delays. A guard tick, serialized by an interlocked
 * flag, watches network, wake and core liveness and hands the policy's decision to recovery,
 * health-check, no-connection or give-up handlers.
 */
using System.Text.Json;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    /// <summary>
    /// Runs the full connect sequence. After each awaited startup step it re-checks
    /// pressureSelection?.OwnsStartup() and stops once the pressure selection no longer owns the
    /// startup, so no later step runs after ownership is lost.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (!await HasProfilesAsync())
        {
            await RefreshStateAsync();
            return;
        }

        // The skip flag is one-shot: it is read and cleared together, so only the next connect
        // attempt bypasses the other-VPN check.
        var skipOtherVpn = _skipOtherVpnCheck;
        _skipOtherVpnCheck = false;
        if (!skipOtherVpn)
        {
            var others = await GalvimexOtherVpn.DetectAsync();
            // Any adapter found aborts the attempt before busy state or the guard are touched, and
            // the adapters are listed one per line in the sub-status.
            if (others.Count > 0)
            {
                Logging.SaveLog($"{_tag}: another VPN holds the default route ({others.Count} adapter(s))");
                GalvimexErrorLog.Add("включён другой VPN (занят маршрут по умолчанию)");
                OnUi(() =>
                {
                    IsConnecting = false;
                    StatusText = Loc.TapToConnect;
                    SubStatusText = string.Format(Loc.OtherVpnWarnBody, string.Join("\n", others));
                }, nameof(ConnectAsync), 703);
                return;
            }
        }

        OnUi(() =>
        {
            IsConnecting = true;
            StatusText = Loc.Connecting;
            SubStatusText = Loc.PickingServer;
        }, nameof(ConnectAsync), 711);
        SetBusy(true);
        ResetGuard();
        var connectEpoch = Interlocked.Read(ref _autoHealthEpoch);
        var connectChoice = _choice;
        OnUi(() => SubStatusText = Loc.TestingLocations, nameof(ConnectAsync), 719);

        var server = await ConfigHandler.GetDefaultServer(_config);
        // A pending handover counts as the target only when its subscription URL resolves to an
        // existing subscription, that subscription owns the current default server, and the
        // handover was stored for the current trial code identity. Example: the default server is
        // in subscription A, the pending URL maps to A and the identities match, so pendingTarget
        // is true.
        var pending = GalvimexHandoverStore.Load();
        var target = pending?.SubscriptionUrl == null ? null
            : (await AppManager.Instance.SubItems()).FirstOrDefault(s =>
                GalvimexAccessIdentity.SubscriptionUrl(s.Url) == pending.SubscriptionUrl);
        var pendingTarget = server != null && pending != null && target != null &&
                            target.Id == server.Subid &&
                            pending.TrialIdentity == GalvimexHandoverStore.Identity(GalvimexSettings.TrialCode);
        // The selected server counts as answered only with a positive delay whose snapshot still
        // matches current data; otherwise the freshness check may force a full re-test.
        var selectedAnswered = server != null && _delays.TryGetValue(
            server.IndexId,
            out var selectedDelay) && selectedDelay > 0;
        if (selectedAnswered && !await ProbeStillOwnsAsync(server!, _probeSnapshot))
        {
            selectedAnswered = false;
        }
        if (_autoProbeFreshness.NeedsRefresh(_choice == "", pendingTarget, selectedAnswered))
        {
            OnUi(() => SubStatusText = Loc.ProbingConfigMatrix, nameof(ConnectAsync), 740);
            await TestAllAsync();
            if (pendingTarget)
            {
                // For a handover, the server is the first non-custom profile of the target
                // subscription in policy order. The handover is validated again after the test
                // because it may have changed meanwhile: the stored handover, its identity and a
                // matching subscription must all still hold, or the server is dropped.
                var profiles = await AppManager.Instance.ProfileItems(target!.Id);
                server = profiles.Where(p => p.ConfigType != EConfigType.Custom)
                    .OrderBy(p => _policy.OrderOf(p.IndexId)).FirstOrDefault();
                if (GalvimexHandoverStore.Load() != pending ||
                    pending.TrialIdentity != GalvimexHandoverStore.Identity(GalvimexSettings.TrialCode) ||
                    !(await AppManager.Instance.SubItems()).Any(subscription =>
                        GalvimexSubscriptionIdentity.Matches(
                            subscription,
                            pending.SubscriptionUrl ?? "",
                            pending.SubscriptionRemarks)))
                {
                    server = null;
                }
                if (server != null)
                {
                    await ConfigHandler.SetDefaultServerIndex(_config, server.IndexId);
                }
            }
            else
            {
                // Picks the best location from the fresh delays; ApplyChoiceAsync also persists it
                // as the default server.
                server = await ApplyChoiceAsync(null);
            }
            if (server == null)
            {
                OnUi(() => { IsConnecting = false; StatusText = Loc.TapToConnect; SubStatusText = Loc.ErrNoConfigs; }, nameof(ConnectAsync), 758);
                SetBusy(false);
                await RaiseConnErrorAsync(Loc.ErrTitleNoServer, "ни один сервер не ответил на проверку");
                return;
            }
        }

        // Captured here so the later ownership checks compare against the measurement this connect
        // relied on. If another test replaces _probeSnapshot meanwhile, RequireMeasuredAsync fails
        // and shows the probe-unknown state.
        var measuredForConnect = _probeSnapshot;
        GalvimexAutoPressure.Selection? pressureSelection = pendingTarget
            ? null
            : await ApplyIdleAutoPressureAsync();
        if (pressureSelection != null)
        {
            server = await pressureSelection.ResolveAsync(AppManager.Instance.GetProfileItem);
            if (server == null) return;
        }
        // A null server fails here too, because RequireMeasuredAsync treats a missing profile as
        // not owned.
        if (!await RequireMeasuredAsync(server, measuredForConnect, () => true))
            return;

        var tunResult = await EnsureTunAsync(false);
        if (pressureSelection?.OwnsStartup() == false) return;
        if (tunResult == TunResult.Exiting) return;
        var tunSkipped = tunResult == TunResult.Skipped;
        // The system proxy is forced on whenever TUN is off, and also with TUN when the kill
        // switch is enabled.
        if (_config.TunModeItem?.EnableTun != true || GalvimexSettings.KillSwitch)
            PublishSysProxy(ESysProxyType.ForcedChange);

        // With required core files missing, the proxy that was just set is cleared again and the
        // attempt ends with a blocked-core error.
        var missing = GalvimexCoreFiles.MissingOnWindows(_config.TunModeItem?.EnableTun ?? false);
        if (missing != null && missing.Count > 0)
        {
            PublishSysProxy(ESysProxyType.ForcedClear);
            OnUi(() => SubStatusText = string.Format(Loc.ErrMissingComponents, string.Join(", ", missing)), nameof(ConnectAsync), 801);
            SetBusy(false);
            await RaiseCoreBlockedAsync(missing);
            return;
        }

        if (pressureSelection?.OwnsStartup() == false) return;
        // Re-verified just before the reload, because the TUN setup and the file check awaited and
        // a new test may have run in between.
        if (!await RequireMeasuredAsync(server, measuredForConnect, () => true))
            return;
        await _main.Reload();
        if (pressureSelection?.OwnsStartup() == false) return;

        // A true result means TUN was dropped after a cancellation; this is remembered so the
        // TunSkipped notice appears on success.
        if (await TunFallbackIfCancelledAsync())
        {
            tunSkipped = true;
        }
        if (pressureSelection?.OwnsStartup() == false) return;

        var startedId = server.IndexId;
        var core = CoreManager.Instance;
        // ConfirmAsync receives the core start time only while the core is alive, the tunnel
        // probe, and a predicate that an epoch still equals _autoHealthEpoch.
        var connected = await GalvimexConnectionStartup.ConfirmAsync(
            () => core.GalvimexCoreAlive() is true ? core.GalvimexProcessStartTime() : null,
            ProbeTunnelAsync,
            epoch => Interlocked.Read(ref _autoHealthEpoch) == epoch,
            connectEpoch);
        if (pressureSelection?.OwnsStartup() == false) return;
        if (!connected)
            SetNoConnectionState();
        // Set even when confirmation failed. GuardTickAsync acts only while _connected is true, so
        // the guard keeps watching after a no-connection result.
        _connected = true;
        _connectedAt = DateTime.Now;

        OnUi(() => SubStatusText = string.Empty, nameof(ConnectAsync), 831);
        SetBusy(false);
        if (!connected)
        {
            // A failed start is reported to the guard policy as a failed probe.
            _policy.ReportProbe(false);
            await ShowNoConnectionAsync();
        }
        else
        {
            await RefreshStateAsync();
            if (tunSkipped)
                OnUi(() => SubStatusText = Loc.TunSkipped, nameof(ConnectAsync), 844);
            await ResumeApprovedHandoverAfterConnectAsync();
        }
    }

    /// <summary>
    /// Clears the proxy before stopping the core. The finally block resets the UI flag and busy
    /// state and refreshes state even if CoreStop throws.
    /// </summary>
    private async Task DisconnectAsync()
    {
        SetBusy(true);
        OnUi(() => IsDisconnecting = true, nameof(DisconnectAsync), 852);
        try
        {
            ResetGuard();
            // Cleared first so that a guard tick during the awaited stop returns early instead of
            // treating the stopped core as a drop.
            _connected = false;
            PublishSysProxy(ESysProxyType.ForcedClear);
            await CoreManager.Instance.CoreStop();
            _connected = false;
        }
        finally
        {
            OnUi(() => IsDisconnecting = false, nameof(DisconnectAsync), 865);
            SetBusy(false);
            await RefreshStateAsync();
        }
    }

    /// <summary>
    /// Counts running tests with an interlocked counter and invalidates auto-health first.
    /// _delays.Clear is handed to the freshness tracker as the reset step for a new measurement.
    /// </summary>
    private async Task TestAllAsync()
    {
        Interlocked.Increment(ref _testAllRunning);
        _autoHealth.Invalidate();
        try
        {
            await _autoProbeFreshness.RefreshAsync(TestAllCoreAsync, _delays.Clear);
        }
        finally
        {
            Interlocked.Decrement(ref _testAllRunning);
        }
    }

    /// <summary>
    /// JSON of the speed-test and core-type settings. Any change to either makes snapshots built
    /// with the old value compare unequal.
    /// </summary>
    private string ProbePolicy => JsonSerializer.Serialize(new
    {
        _config.SpeedTestItem,
        _config.CoreTypeItem
    });

    /// <summary>
    /// Current() is re-evaluated after every await because a new test can replace the snapshot or
    /// bump the epoch meanwhile. The passed profile, its stored version and its subscription feed
    /// must all match the snapshot.
    /// </summary>
    private async Task<bool> ProbeProfileStillOwnsAsync(
        ProfileItem profile,
        GalvimexProbeSnapshot measured)
    {
        bool Current() => ReferenceEquals(measured, _probeSnapshot) &&
                          _probeSnapshotEpoch == Volatile.Read(ref _probeEpoch);

        if (!Current() || !measured.Contains(profile))
        {
            return false;
        }

        var current = await AppManager.Instance.GetProfileItem(profile.IndexId);
        if (!Current() || current == null || !measured.Contains(current))
        {
            return false;
        }

        var currentSubscription = current.Subid.IsNotEmpty()
            ? await AppManager.Instance.GetSubItem(current.Subid)
            : null;
        return Current() && measured.MatchesFeed(current.Subid, currentSubscription);
    }

    /// <summary>
    /// Adds a whole-set check: all non-custom profiles, the subscriptions and the current policy
    /// must equal what was measured.
    /// </summary>
    private async Task<bool> ProbeStillOwnsAsync(
        ProfileItem profile,
        GalvimexProbeSnapshot? measured)
    {
        if (!await ProbeProfileStillOwnsAsync(profile, measured!))
        {
            return false;
        }
        var allProfiles = await AppManager.Instance.ProfileItems("");
        var all = (allProfiles ?? []).Where(p => p.ConfigType != EConfigType.Custom);
        var subscriptions = await AppManager.Instance.SubItems();
        return ReferenceEquals(measured, _probeSnapshot) &&
               _probeSnapshotEpoch == Volatile.Read(ref _probeEpoch) &&
               measured!.Matches(new GalvimexProbeSnapshot(all, subscriptions, ProbePolicy));
    }

    /// <summary>
    /// Returns true only when the profile is still owned by the measurement. On failure, the
    /// reset-to-idle UI is posted through the main-thread scheduler only while current() still
    /// holds, so a superseded attempt leaves the UI alone.
    /// </summary>
    private async Task<bool> RequireMeasuredAsync(
        ProfileItem? profile,
        GalvimexProbeSnapshot? measured,
        Func<bool> current)
    {
        if (!current()) return false;
        var owned = profile != null && await ProbeStillOwnsAsync(profile, measured);
        if (!current()) return false;
        if (owned) return true;
        await GalvimexProbeOutcomes.PostIfCurrentAsync(current, () =>
        {
            IsConnecting = false;
            StatusText = Loc.TapToConnect;
            SubStatusText = Loc.ProbeUnknown;
            SetBusy(false);
            return Task.CompletedTask;
        }, action => RxSchedulers.MainThreadScheduler.Schedule(action));
        return false;
    }

    /// <summary>
    /// Increments the epoch first, then deep-copies the config and profiles so probing runs on
    /// frozen inputs. The snapshot is published before probing starts.
    /// </summary>
    private async Task<bool> TestAllCoreAsync()
    {
        var probeEpoch = Interlocked.Increment(ref _probeEpoch);
        var probeConfig = JsonUtils.DeepCopy(_config);
        var policy = JsonSerializer.Serialize(new
        {
            probeConfig.SpeedTestItem,
            probeConfig.CoreTypeItem
        });
        var profilesList = await AppManager.Instance.ProfileItems("");
        var profiles = (profilesList ?? [])
            .Where(p => p.ConfigType != EConfigType.Custom)
            .Select(p => JsonUtils.DeepCopy(p))
            .ToList();
        _locations = GalvimexLocations.Group(profiles.Select(p => (p.IndexId, p.Remarks)));
        NoteTransportKinds(profiles);
        var measured = new GalvimexProbeSnapshot(profiles, await AppManager.Instance.SubItems(), policy);
        _probeSnapshot = measured;
        _probeSnapshotEpoch = probeEpoch;
        _probeOutcomes.Begin(profiles.Select(p => p.IndexId));
        var measuredProfiles = profiles.ToDictionary(p => p.IndexId);
        // With no profiles, the empty snapshot and locations stay published and the result is
        // false.
        if (profiles.Count == 0)
        {
            return false;
        }

        // A test instance with a probe spec takes its delays from the spec, keyed by location and
        // by probe kind (Hysteria2 or Tcp), instead of running real pings.
        if (GalvimexTestHooks.IsTestInstance && !string.IsNullOrEmpty(GalvimexTestHooks.ProbeSpec))
        {
            var parsed = GalvimexConnCheck.ParseSpec(GalvimexTestHooks.ProbeSpec);
            foreach (var p in profiles)
            {
                var kind = p.ConfigType == EConfigType.Hysteria2
                    ? GalvimexProbeKind.Udp
                    : GalvimexProbeKind.Tcp;
                _delays[p.IndexId] = GalvimexConnCheck.ApplySpec(
                    parsed,
                    GalvimexLocations.KeyOf(p.Remarks),
                    kind,
                    120);
                _probeOutcomes.Record(
                    p.IndexId,
                    _delays[p.IndexId] > 0 ? GalvimexProbeOutcome.Answered : GalvimexProbeOutcome.NoResponse);
            }
            await Task.Delay(400);
            return await ProbeStillOwnsAsync(profiles[0], measured);
        }

        var service = new SpeedtestService(
            probeConfig,
            r =>
            {
                if (r.IndexId != null && r.Delay != null)
                {
                    // An unparsable delay is stored as -1 and d stays 0, so the outcome is Failed.
                    // A positive delay is Measured; a delay equal to the integer parsed from the
                    // Galvimex_Defer_Pending localization entry is PendingAuth.
                    _delays[r.IndexId] = int.TryParse(r.Delay, out var d) ? d : -1;
                    _probeOutcomes.Record(r.IndexId, d > 0
                        ? GalvimexProbeOutcome.Answered
                        : (int.TryParse(Localization.Get("Galvimex_Defer_Pending"), out var pendingCode) && d == pendingCode
                            ? GalvimexProbeOutcome.EngineError
                            : GalvimexProbeOutcome.NoResponse));
                }
                return Task.CompletedTask;
            },
            true,
            p =>
            {
                // Only profiles from the copied set are eligible, judged by the copy's custom
                // flag, subscription id and index id against the profile passed in.
                if (!measuredProfiles.TryGetValue(p.IndexId, out var current))
                {
                    return Task.FromResult(false);
                }
                return Task.FromResult(GalvimexProbeEligibility.CanMeasurePrivately(
                    current.ConfigType == EConfigType.Custom,
                    current.Subid,
                    p.Subid,
                    current.IndexId,
                    p.IndexId));
            });
        try
        {
            // Runs without cancellation; any exception is logged and the run counts as failed.
            await service.RunLoop(ESpeedActionType.Realping, profiles, CancellationToken.None);
        }
        catch (Exception e)
        {
            Logging.SaveLog(_tag, e);
            return false;
        }
        Logging.SaveLog($"{_tag}: real delay results {_delays.Count(kv => kv.Value > 0)}/{profiles.Count} ok");
        var currentProfiles = (await AppManager.Instance.ProfileItems(""))
            ?.Where(p => p.ConfigType != EConfigType.Custom);
        var subscriptions = await AppManager.Instance.SubItems();
        // Succeeds only if no newer test started, the service run succeeded, every profile got an
        // outcome, and the live profiles, subscriptions and policy still equal the snapshot.
        return probeEpoch == Volatile.Read(ref _probeEpoch) &&
               service.RunSucceeded &&
               _probeOutcomes.Complete &&
               measured.Matches(new GalvimexProbeSnapshot(
                   currentProfiles ?? [],
                   subscriptions,
                   ProbePolicy));
    }

    /// <summary>
    /// Groups locations lazily when none exist yet. stillCurrent is checked after that await, and
    /// the default server is written only when the best pick differs from it.
    /// </summary>
    private async Task<ProfileItem?> ApplyChoiceAsync(Func<bool>? stillCurrent = null)
    {
        if (_locations.Count == 0)
        {
            var list = await AppManager.Instance.ProfileItems("") ?? [];
            _locations = GalvimexLocations.Group(
                list.Where(p => p.ConfigType != EConfigType.Custom).Select(p => (p.IndexId, p.Remarks)));
            NoteTransportKinds(list);
        }
        if (stillCurrent?.Invoke() == false) return null;
        var best = GalvimexLocations.Pick(_choice, _locations, _delays, PreferredTransport());
        Logging.SaveLog($"{_tag}: choice='{_choice}' -> {best}");
        if (best.IsNullOrEmpty())
            return null;
        if (_config.IndexId != best)
            await ConfigHandler.SetDefaultServerIndex(_config, best);
        return await AppManager.Instance.GetProfileItem(best);
    }

    /// <summary>
    /// Clears auto-health, the policy's attempt state and the interruption, no-connection and guard
    /// message fields, so a new connect starts the guard from scratch.
    /// </summary>
    private void ResetGuard()
    {
        InvalidateAutoHealth();
        _policy.Reset();
        _interrupted = false;
        _noConn = false;
        _guardTitle = null;
        _guardHint = null;
    }

    /// <summary>
    /// Ignored while settings load or when the value is unchanged. Turning it on while connected
    /// over TUN forces the system proxy. Turning it off during an interruption gives up with a
    /// CoreDied trigger and the current attempt count.
    /// </summary>
    private async Task SetKillSwitchAsync(bool on)
    {
        if (_settingsLoading || GalvimexSettings.KillSwitch == on) return;
        GalvimexSettings.KillSwitch = on;
        Logging.SaveLog("GalvimexHome: kill switch " + (on ? "on" : "off"));

        if (on && _connected)
        {
            if (_config.TunModeItem?.EnableTun ?? false)
            {
                PublishSysProxy(ESysProxyType.ForcedChange);
            }
        }

        if (!on && _interrupted)
        {
            await GiveUpAsync(new GalvimexGuardDecision(
                GalvimexGuardAction.GiveUp, GalvimexTrigger.CoreDied, _policy.Attempts, false));
        }
    }

    /// <summary>
    /// The exchange lets only one tick run at a time. Network and wake are fed to the policy before
    /// the connection checks, so the policy sees them even while disconnected.
    /// </summary>
    private async Task GuardTickAsync()
    {
        if (Interlocked.Exchange(ref _guardTickRunning, 1) == 1) return;
        try
        {
            var now = DateTime.UtcNow;
            var fingerprint = GalvimexNetwork.Current();
            _policy.ObserveNetwork(fingerprint, now);
            if (Interlocked.Exchange(ref _wakeSeen, 0) == 1)
            {
                Logging.SaveLog($"{_tag}: guard: the Mac woke up (timer gap)");
                _policy.ObserveWake(now);
            }

            if (!_connected || _busy || _recovering) return;
            // While reload is disabled, the tick waits up to 60 seconds from the first such
            // observation. Example: first seen at t, so ticks return until t+60s, and then the
            // guard proceeds.
            if (!_main.BlReloadEnabled)
            {
                var busySince = _reloadBusySince ?? (_reloadBusySince = now);
                if (now - busySince < TimeSpan.FromSeconds(60)) return;
            }
            else
            {
                _reloadBusySince = null;
            }
            // With neither a forced proxy nor TUN active, the connection is treated as gone: the
            // state is marked disconnected and the guard is reset.
            if (_config.SystemProxyItem?.SysProxyType != ESysProxyType.ForcedChange
                && _config.TunModeItem?.EnableTun != true
                && !(GalvimexTestHooks.IsTestInstance && _testProxyOn))
            {
                _connected = false;
                ResetGuard();
                await RefreshStateAsync();
                return;
            }

            // A mismatch between the core and the shown state triggers a refresh unless
            // interrupted. A core that is alive again after an interruption is handled as
            // restored.
            var alive = CoreManager.Instance.GalvimexCoreAlive() == true;
            if (!_interrupted && IsConnected != alive) await RefreshStateAsync();
            if (alive && _interrupted)
            {
                await OnRestoredAsync();
            }

            var decision = _policy.Next(alive, GalvimexNetwork.IsUp(fingerprint), now);
            // Auto-health runs only when the policy has nothing to do and the core is alive.
            if (decision.Action == GalvimexGuardAction.None && alive)
            {
                await CheckAutoHealthAsync(fingerprint);
            }
            switch (decision.Action)
            {
                case GalvimexGuardAction.None:
                    return;
                case GalvimexGuardAction.Recover:
                    await RecoverAsync(decision, null);
                    return;
                case GalvimexGuardAction.CheckHealth:
                    await CheckHealthAsync(decision);
                    return;
                case GalvimexGuardAction.NoConnection:
                    await NoConnectionAsync();
                    return;
                case GalvimexGuardAction.GiveUp:
                    await GiveUpAsync(decision);
                    return;
            }
        }
        catch (Exception e)
        {
            Logging.SaveLog(_tag, e);
        }
        finally
        {
            // The flag is reset in finally, so an exception in one tick never blocks later ticks.
            Volatile.Write(ref _guardTickRunning, 0);
        }
    }
}
