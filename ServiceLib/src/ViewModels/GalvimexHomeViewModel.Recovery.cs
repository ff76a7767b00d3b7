/*
 * Drives automatic recovery of a dropped connection and its end states. RecoverAsync first checks
 * for missing core files, then shows a reconnecting status and may pick another server. It then
 * reloads the core and probes the tunnel. Success clears any interruption and may announce a
 * server switch. GiveUpAsync either keeps traffic blocked behind the system proxy or clears the
 * proxy and stops the core. The fields _recovering, _interrupted, _guardTitle, _guardHint, _noConn
 * and _coreBlockedFiles carry this state between the methods and RefreshStateAsync, which most
 * paths end with. A manual reconnect resets the guard and reruns RecoverAsync with a forced
 * repick.
 */
using System.Net.Sockets;

namespace ServiceLib.ViewModels;

partial class GalvimexHomeViewModel
{
    /// <summary>
    /// When stillCurrent is given, it is checked before each step that changes state, and the
    /// method stops quietly once it returns false, leaving the work to a newer decision. When it is
    /// null, as on the manual path, every step runs.
    /// </summary>
    private async Task RecoverAsync(GalvimexGuardDecision d, Func<bool>? stillCurrent = null)
    {
        if (stillCurrent?.Invoke() == false)
        {
            return;
        }
        // Missing core files make a restart pointless, so the attempt becomes a CoreDied give-up
        // with the full attempt count.
        var missing = GalvimexCoreFiles.MissingOnWindows(_config.TunModeItem?.EnableTun == true);
        if (missing is { Count: > 0 })
        {
            if (stillCurrent?.Invoke() == false)
            {
                return;
            }
            // _coreBlockedFiles is set only for the span of GiveUpAsync, so that call raises the
            // blocked-files error instead of the generic dropped error.
            _coreBlockedFiles = missing;
            await GiveUpAsync(new GalvimexGuardDecision(GalvimexGuardAction.GiveUp, GalvimexTrigger.CoreDied, _policy.Attempts, false));
            _coreBlockedFiles = null;
            return;
        }
        if (stillCurrent?.Invoke() == false)
        {
            return;
        }
        // _recovering stays true until the finally block, which also runs on every early return
        // inside the try.
        _recovering = true;
        Logging.SaveLog($"{_tag}: guard {d.Trigger} attempt {d.Attempt} repick={d.Repick}");
        // This text goes only to the error log; the localized phrase below replaces it for the
        // subtitle.
        var reason = d.Trigger switch
        {
            GalvimexTrigger.NetworkChanged => "сеть сменилась, переподключаемся",
            GalvimexTrigger.TunnelDead => d.Repick ? "туннель не отвечает, ищем другой сервер" : "туннель не отвечает, перезапускаем ядро",
            _ => "ядро остановилось, переподключаемся"
        };
        GalvimexErrorLog.Add(reason);
        // One phrase only: the status line and the subtitle must never repeat each other.
        reason = d.Trigger switch
        {
            GalvimexTrigger.NetworkChanged => Loc.ReasonNetwork,
            GalvimexTrigger.TunnelDead => d.Repick ? Loc.ReasonTunnel : Loc.ReasonTunnelRestart,
            _ => Loc.ReasonCoreDied
        };
        OnUi(() =>
        {
            IsConnecting = true;
            StatusWarn = false;
            StatusText = Loc.Reconnecting;
            SubStatusText = reason;
        });
        // The timer and the previous server id are taken before any change, so the log can report
        // duration and the success path can tell whether the server changed.
        var watch = Stopwatch.StartNew();
        var before = _config.IndexId;
        try
        {
            if (d.Repick)
            {
                // The current node looks dead for this specific reason: look for another and trust it.
                await TestAllAsync();
                if (stillCurrent?.Invoke() == false)
                {
                    return;
                }
                var next = await ApplyChoiceAsync(stillCurrent);
                if (stillCurrent?.Invoke() == false)
                {
                    return;
                }
                // A null or unchanged result means ApplyChoiceAsync kept the current node.
                // haveGoodDelay holds only for a measured positive delay. Example: the current
                // node at 120 ms on attempt 1 is kept; on attempt 3 it is replaced anyway; with no
                // delay recorded it is replaced on any attempt.
                var sameAsBefore = next is null || next.IndexId == before;
                var haveGoodDelay = before.IsNotEmpty() && _delays.TryGetValue(before, out var dly) && dly > 0;
                // ApplyChoice declines to replace a node with a worse delay. That guard
                // must not spare a node whose tunnel confirmably died, or the app cycles
                // the same dead node until the guard gives up.
                if (sameAsBefore && (!haveGoodDelay || d.Attempt >= 3))
                {
                    // PickAnotherServer returns null when no other server is listed, and the
                    // current one is then reloaded as is.
                    var other = PickAnotherServer(before);
                    if (other is not null)
                    {
                        if (stillCurrent?.Invoke() == false)
                        {
                            return;
                        }
                        await ConfigHandler.SetDefaultServerIndex(_config, other);
                    }
                }
            }
            if (stillCurrent?.Invoke() == false)
            {
                return;
            }
            // Reload restarts the core with whichever server is now the default.
            await _main.Reload();
            // If the decision was superseded after the reload, a core that is not connected is
            // stopped so it is not left running for nothing; a connected one is left to the newer
            // decision.
            if (stillCurrent?.Invoke() == false)
            {
                if (!_connected)
                {
                    await CoreManager.Instance.CoreStop();
                }
                return;
            }
            // The half-second pause runs between the reload and the _connected check.
            await Task.Delay(500);
            if (!_connected || stillCurrent?.Invoke() == false)
            {
                if (!_connected)
                {
                    await CoreManager.Instance.CoreStop();
                }
                return;
            }
            // A running core may still sit behind a dead tunnel: unless the core itself
            // died, the tunnel is probed as well before the reconnect counts as healthy.
            var ok = CoreManager.Instance.GalvimexCoreAlive() == true;
            if (ok && d.Trigger != GalvimexTrigger.CoreDied)
            {
                // The manual path uses the two-try ProbeTunnelAsync. On the automatic path only a
                // successful probe is reported to the policy.
                ok = stillCurrent is null ? await ProbeTunnelAsync() : await ProbeAutoRecoveryAsync();
                if (stillCurrent?.Invoke() == false)
                {
                    return;
                }
                if (stillCurrent is null || ok)
                {
                    _policy.ReportProbe(ok);
                }
            }
            Logging.SaveLog($"{_tag}: guard attempt {d.Attempt} -> {(ok ? "ok" : "failed")} in {watch.ElapsedMilliseconds} ms");
            if (ok)
            {
                // Outside TUN mode with the forced system proxy, the proxy is published again once
                // the connection works.
                if (_config.TunModeItem?.EnableTun != true && _config.SystemProxyItem?.SysProxyType == ESysProxyType.ForcedChange)
                {
                    PublishSysProxy(ESysProxyType.ForcedChange);
                }
                if (_interrupted || _guardTitle is not null)
                {
                    await OnRestoredAsync();
                }
                if (_config.IndexId != before && d.Trigger != GalvimexTrigger.CoreDied)
                {
                    await AnnounceSwitchAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the finally block still clears _recovering and redraws.
            Logging.SaveLog(_tag, ex);
        }
        finally
        {
            _recovering = false;
            OnUi(() => IsConnecting = false);
            // Whatever happened above, the screen must not stay on "reconnecting".
            await RefreshStateAsync();
        }
    }

    /// <summary>
    /// Verifies the tunnel after a wake or network change without restarting anything, and always
    /// reports the probe result to the policy. A failure is only logged, leaving the next step to
    /// the policy. A success restores the forced proxy and clears a shown interruption the same way
    /// RecoverAsync's success path does.
    /// </summary>
    private async Task CheckHealthAsync(GalvimexGuardDecision d)
    {
        var watch = Stopwatch.StartNew();
        var ok = await ProbeTunnelAsync();
        Logging.SaveLog($"{_tag}: guard {d.Trigger} probe -> {(ok ? "ok" : "failed")} in {watch.ElapsedMilliseconds} ms");
        _policy.ReportProbe(ok);
        if (!ok)
        {
            GalvimexErrorLog.Add(d.Trigger == GalvimexTrigger.Woke ? "после сна туннель не отвечает" : "после смены сети туннель не отвечает");
            return;
        }
        if (_config.TunModeItem?.EnableTun != true && _config.SystemProxyItem?.SysProxyType == ESysProxyType.ForcedChange)
        {
            PublishSysProxy(ESysProxyType.ForcedChange);
        }
        if (_interrupted || _guardTitle is not null)
        {
            await OnRestoredAsync();
        }
    }

    private async Task<bool> ProbeTunnelAsync()
    {
        // The gate serializes probes, so concurrent callers queue instead of overlapping.
        await _tunnelProbeGate.WaitAsync();
        try
        {
            var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
            // Probes through the local SOCKS inbound to the configured ping URL, falling back to
            // the first global one. There are at most two tries, each with a 5-second timeout and
            // a 1.5-second pause after the first.
            var url = _config.SpeedTestItem?.SpeedPingTestUrl ?? Global.SpeedPingTestUrls.First();
            for (var i = 0; i < 2; i++)
            {
                if (await GalvimexNetwork.ProbeThroughCoreAsync(port, url, TimeSpan.FromSeconds(5)))
                {
                    return true;
                }
                if (i == 0)
                {
                    await Task.Delay(1500);
                }
            }
            return false;
        }
        finally
        {
            _tunnelProbeGate.Release();
        }
    }

    /// <summary>
    /// Prefer another member of the location the current server belongs to, on the preferred transport.
    /// </summary>
    private string? PickAnotherServer(string current)
    {
        // Flattens locations into (location, id) pairs. curLoc is null when current is not listed.
        // Candidates are ordered by same location first, then by a location offering the preferred
        // transport, then by lowest positive delay, with unmeasured ones at 99999. Example: with
        // current A1, A2 without a delay beats B1 at 50 ms, because location outranks delay.
        var flat = _locations.SelectMany(l => l.IndexIds.Select(id => (Loc: l, Id: id))).ToList();
        var curLoc = flat.FirstOrDefault(x => x.Id == current).Loc;
        var preferred = PreferredTransport();
        return flat
            .Where(x => x.Id != current)
            .OrderBy(x => x.Loc.Key == curLoc?.Key ? 0 : 1)
            .ThenBy(x => preferred is not null && x.Loc.Has(preferred) ? 0 : 1)
            .ThenBy(x => _delays.TryGetValue(x.Id, out var dl) && dl > 0 ? dl : 99999)
            .Select(x => x.Id)
            .FirstOrDefault();
    }

    private async Task AnnounceSwitchAsync()
    {
        var now = _config.IndexId;
        // Names the location that now holds the default server; if none does, nothing is
        // announced.
        var loc = _locations.FirstOrDefault(l => l.IndexIds.Contains(now));
        if (loc is null)
        {
            return;
        }
        var text = Loc.SwitchedAfterNetwork(GalvimexLocations.DisplayParts(loc.Key).node);
        Logging.SaveLog($"GalvimexHome: guard switched server after a network change");
        NoticeManager.Instance.Enqueue(text);
        OnUi(() => SubStatusText = text);
        // After 10 seconds the subtitle is cleared only if it still shows this text, so a newer
        // message is not wiped.
        _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => OnUi(() =>
        {
            if (SubStatusText == text)
            {
                SubStatusText = string.Empty;
            }
        }));
        await Task.CompletedTask;
    }

    private async Task NoConnectionAsync()
    {
        Logging.SaveLog($"{_tag}: guard: no connection after {3} automatic fixes; waiting for the user");
        GalvimexErrorLog.Add("нет соединения после трёх автоматических попыток");
        await ShowNoConnectionAsync();
    }

    /// <summary>Terminal: no more automatic work until the user asks for it.</summary>
    private async Task ShowNoConnectionAsync()
    {
        SetNoConnectionState();
        NoticeManager.Instance.Enqueue(Loc.NoConnectionClick);
        await RefreshStateAsync();
    }

    private void SetNoConnectionState()
    {
        // These flags and texts stay set until OnRestoredAsync clears them.
        _noConn = true;
        _guardTitle = Loc.NoConnectionClick;
        _guardHint = Loc.NoConnectionClickHint;
    }

    /// <summary>What the user asked for by hand. Budget exhaustion is a prompt, never a verdict.</summary>
    private async Task ManualReconnectAsync()
    {
        Logging.SaveLog("GalvimexHome: manual reconnect from the no-connection state");
        ResetGuard();
        // Built by hand as attempt 1 with a repick and no stillCurrent, so every step runs and the
        // full probe is used.
        await RecoverAsync(new GalvimexGuardDecision(GalvimexGuardAction.Recover, GalvimexTrigger.TunnelDead, 1, Repick: true));
    }

    private async Task OnRestoredAsync()
    {
        _noConn = false;
        OnUi(() => ShowConnError = false);
        // Read before the flags are cleared, so the Restored notice appears only when an
        // interruption was actually shown.
        var wasInterrupted = _interrupted || _guardTitle is not null;
        _interrupted = false;
        _guardTitle = null;
        _guardHint = null;
        if (wasInterrupted)
        {
            NoticeManager.Instance.Enqueue(Loc.Restored);
        }
        await RefreshStateAsync();
    }

    private async Task GiveUpAsync(GalvimexGuardDecision d)
    {
        Logging.SaveLog($"{_tag}: guard gave up after {d.Attempt} attempts ({d.Trigger}), killSwitch={GalvimexSettings.KillSwitch}");
        if (GalvimexSettings.KillSwitch)
        {
            // Keep the system proxy in place so traffic stays blocked instead of
            // going out over the device's direct connection.
            _interrupted = true;
            _guardTitle = Loc.KillSwitchBlocked;
            _guardHint = Loc.KillSwitchBlockedHint;
            // The proxy is published only if it is not already forced.
            if (_config.SystemProxyItem?.SysProxyType != ESysProxyType.ForcedChange)
            {
                PublishSysProxy(ESysProxyType.ForcedChange);
            }
        }
        else
        {
            // Without the kill switch the proxy is cleared before the core is stopped, and
            // _connected and _interrupted are reset.
            PublishSysProxy(ESysProxyType.ForcedClear);
            await CoreManager.Instance.CoreStop();
            _connected = false;
            _interrupted = false;
            _guardTitle = Loc.DroppedUnprotected;
            _guardHint = Loc.DroppedUnprotectedHint;
        }
        // _guardTitle is set in both branches, so the notice always carries one of the two titles.
        NoticeManager.Instance.Enqueue(_guardTitle);
        _main.StatusBarViewModel.ShowHideWindowRequested.Publish(true);
        // Blocked core files, set only by RecoverAsync, raise their own error; otherwise the
        // generic dropped error reports the attempt count.
        var missing = _coreBlockedFiles;
        if (missing is { Count: > 0 })
        {
            await RaiseCoreBlockedAsync(missing);
        }
        else
        {
            await RaiseConnErrorAsync(GalvimexSettings.KillSwitch ? Loc.ErrTitleDroppedBlocked : Loc.ErrTitleDropped,
                $"переподключение не удалось ({d.Attempt} попыток)");
        }
        await RefreshStateAsync();
    }

    // ---- auth / add / refresh ----
    private async Task ImportSubscriptionAsync()
    {
        // Nothing happens while _busy is set.
        if (_busy)
        {
            return;
        }
        var value = SubscriptionInput?.Trim() ?? string.Empty;
        // Empty or unparsable input only shows a failure notice and never reaches ImportUrlAsync.
        if (value.IsNullOrEmpty() || Utils.TryUri(value) is null)
        {
            NoticeManager.Instance.Enqueue(Loc.ImportFailed);
            return;
        }
        await ImportUrlAsync(value);
    }
}
