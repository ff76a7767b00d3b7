/*
 * Drives the live part of the home screen. InitLive sets defaults and then subscribes, so chip
 * text, the connect caption and the popover status are always derived from the route and
 * connection flags. Speed samples from the app-wide statistics event go into a rolling buffer, and
 * a throttled step redraws the graph paths from it. A timer that exists only while connected
 * probes ping through the local socks port at most every 10 seconds; an interlocked flag and a
 * semaphore keep it to one probe at a time, and the result is dropped if the core run changed in
 * between. InitLive must run before SetThemeCmd is used, since that is where it is assigned.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    // ── Live ──

    [Reactive] public partial string GraphDownPath { get; set; } = GalvimexLive.FlatGraph;
    [Reactive] public partial string GraphUpPath { get; set; } = GalvimexLive.FlatGraph;
    [Reactive] public partial string RouteChipText { get; set; } = "";
    [Reactive] public partial string ProtocolChipText { get; set; } = "";
    /// <summary>
    /// Holds "auto", "tcp" or "udp"; ApplyProtocolFlags keeps the three booleans below and
    /// ProtocolChipText in step with it.
    /// </summary>
    [Reactive] public partial string Protocol { get; set; } = "auto";
    [Reactive] public partial bool ProtocolAuto { get; set; } = true;
    [Reactive] public partial bool ProtocolTcp { get; set; }
    [Reactive] public partial bool ProtocolUdp { get; set; }
    [Reactive] public partial string ConnectCaption { get; set; } = "";

    // ── Appearance: system / light / dark (Settings shell chips) ──
    [Reactive] public partial string ThemeChoice { get; set; } = "system";
    /// <summary>
    /// ApplyThemeFlags makes exactly one of these three true for a known value, and leaves all
    /// three false for any other string.
    /// </summary>
    [Reactive] public partial bool ThemeSystem { get; set; } = true;
    [Reactive] public partial bool ThemeLight { get; set; }
    [Reactive] public partial bool ThemeDark { get; set; }
    public ReactiveCommand<string, RxVoid> SetThemeCmd { get; private set; }

    [Reactive] public partial string PopStatus { get; set; } = "";
    [Reactive] public partial string PopSubline { get; set; } = "";

    private void InitLive()
    {
        // Appearance (shell chips)
        ThemeChoice = GalvimexSettings.Theme;
        ApplyThemeFlags(ThemeChoice);
        // The setting is read back after it is written, so the chips follow the stored value
        // rather than the raw command argument.
        SetThemeCmd = ReactiveCommand.CreateFromTask<string>(t =>
        {
            GalvimexSettings.Theme = t;
            ThemeChoice = GalvimexSettings.Theme;
            ApplyThemeFlags(ThemeChoice);
            return Task.CompletedTask;
        });

        // Zero-speed text and the empty ping dash match the reset in UpdateLiveForState, so a
        // fresh screen and a disconnected one look the same.
        LiveDownText = GalvimexLive.FormatSpeed(0);
        LiveUpText = GalvimexLive.FormatSpeed(0);
        LivePingText = "—";
        // Two 60-sample zero buffers produce the flat baseline paths; UpdateLiveForState uses the
        // same length when it resets.
        var (flatDown, flatUp) = GalvimexLive.GraphPaths(new long[60], new long[60]);
        GraphDownPath = flatDown;
        GraphUpPath = flatUp;

        // Protocol chip + route chip.
        Protocol = GalvimexSettings.Protocol;
        ApplyProtocolFlags(Protocol);
        // This and the caption below are placeholders; WhenAnyValue emits the current values as
        // soon as it is subscribed, so the subscriptions overwrite them at once.
        RouteChipText = Loc.RouteChipExceptRu;
        ConnectCaption = Loc.ConnectCaptionOff;

        this.WhenAnyValue(x => x.RouteExceptRu, x => x.RouteBlockedOnly, x => x.RouteAll)
            .Subscribe(t =>
            {
                // Blocked-only wins over route-all, and anything else shows the except-RU chip;
                // with both RouteBlockedOnly and RouteAll true, the blocked chip is shown.
                RouteChipText = t.Property2 ? Loc.RouteChipBlocked : t.Property3 ? Loc.RouteChipAll : Loc.RouteChipExceptRu;
            });
        // Put the connect button in a connection phase the moment the user
        // clicks it — IsConnecting is only true while the operation is in flight.
        this.WhenAnyValue(x => x.IsConnected, x => x.IsConnecting)
            .Subscribe(t =>
            {
                ConnectCaption = t.Property2 ? Loc.ConnectCaptionBusy : (t.Property1 ? Loc.ConnectCaptionOn : Loc.ConnectCaptionOff);
            });

        // Popover mirrors connection state
        PopStatus = Loc.PopOff;
        PopSubline = Loc.ConnectCaptionOff;
        this.WhenAnyValue(x => x.IsConnected, x => x.IsConnecting, x => x.StatusWarn)
            .Subscribe(t =>
            {
                // Precedence is busy, then warning, then on or off, so a warning never hides an
                // in-flight connect; the subline ignores StatusWarn entirely.
                PopStatus = t.Property2 ? Loc.PopBusy : t.Property3 ? Loc.PopWarn : (t.Property1 ? Loc.PopOn : Loc.PopOff);
                PopSubline = t.Property2 ? Loc.ConnectCaptionBusy : (t.Property1 ? Loc.ConnectCaptionOn : Loc.ConnectCaptionOff);
            });

        // Speed samples — same feed the legacy speedometer uses
        // (AppEvents.DispatcherStatisticsRequested).
        AppEvents.DispatcherStatisticsRequested.AsObservable()
            .Subscribe(item => OnSpeedSample(item.ProxyDown, item.ProxyUp));
    }

    private void ApplyThemeFlags(string t)
    {
        ThemeSystem = t == "system";
        ThemeLight = t == "light";
        ThemeDark = t == "dark";
    }

    private void ApplyProtocolFlags(string p)
    {
        ProtocolAuto = p == "auto";
        ProtocolTcp = p == "tcp";
        ProtocolUdp = p == "udp";
        // Any value other than "tcp" or "udp" falls through to the auto label, matching the
        // normalisation in SetProtocolAsync.
        ProtocolChipText = p switch
        {
            "tcp" => Loc.ProtocolTcpShort,
            "udp" => Loc.ProtocolUdpShort,
            _ => Loc.ProtocolAutoShort
        };
    }

    // Per-profile transport (Hysteria2 = UDP, all other trojan/vless variants ride TCP).
    private void NoteTransportKinds(IEnumerable<ProfileItem> profiles)
    {
        // The whole set is replaced on every call, so ids of profiles that are no longer listed
        // drop out.
        _udpIds = profiles.Where(p => p.ConfigType == EConfigType.Hysteria2).Select(p => p.IndexId).ToHashSet();
    }

    private Func<string, bool> PreferredTransport()
    {
        // The current set is captured so the returned predicate keeps its answers even if _udpIds
        // is reassigned later. Auto returns null, meaning no transport preference.
        var udpIds = _udpIds;
        return GalvimexSettings.Protocol switch
        {
            "udp" => (Func<string, bool>)(id => udpIds.Contains(id)),
            "tcp" => id => !udpIds.Contains(id),
            _ => null
        };
    }

    private async Task SetProtocolAsync(string p)
    {
        // Normalises input: anything that is not "tcp" or "udp", null included, becomes "auto".
        p = p is "tcp" or "udp" ? p : "auto";
        InvalidateAutoHealth();
        GalvimexSettings.Protocol = p;
        // The setting is stored before the dispatcher hop, so ApplyChoiceAsync below already sees
        // the new protocol.
        OnUi(() =>
        {
            Protocol = p;
            ApplyProtocolFlags(p);
        });
        // When not connected, already busy, recovering or without delay results, the choice is
        // only stored and shown, and no profile change is attempted.
        if (!_connected || _busy || _recovering || _delays.IsEmpty)
        {
            return;
        }
        SetBusy(true);
        try
        {
            // The core is reloaded only when ApplyChoiceAsync returns a non-null result.
            if (await ApplyChoiceAsync() is not null)
            {
                await _main.Reload();
            }
        }
        finally
        {
            // Runs even if the apply or the reload throws, so the busy flag never sticks and the
            // state is refreshed either way.
            SetBusy(false);
            await RefreshStateAsync();
        }
    }

    /// <summary>Speedometer ticks only run while connected.</summary>
    private void UpdateLiveForState(bool connected)
    {
        if (connected)
        {
            // ??= keeps a single timer across repeated calls; the first tick comes after 1.5 s,
            // then one every 2 s.
            _liveTimer ??= new Timer(_ => LiveTick(), null, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(2));
            return;
        }
        _liveTimer?.Dispose();
        _liveTimer = null;
        // Clearing the buffer and setting _lastPing to MinValue means the next connection starts
        // with an empty graph and probes ping on its first eligible tick.
        _speed.Clear();
        _lastPing = DateTime.MinValue;
        var (flatDown, flatUp) = GalvimexLive.GraphPaths(new long[60], new long[60]);
        OnUi(() =>
        {
            LiveDownText = GalvimexLive.FormatSpeed(0);
            LiveUpText = GalvimexLive.FormatSpeed(0);
            LivePingText = "—";
            // -1 stands for "no ping" here and sets the ping class from that value.
            SetPingClass(-1);
            GraphDownPath = flatDown;
            GraphUpPath = flatUp;
        });
    }

    private void SetPingClass(int ms)
    {
        var cls = GalvimexLive.PingClass(ms);
        LivePingGood = cls == "good";
        LivePingMid = cls == "mid";
        LivePingBad = cls == "bad";
    }

    // ── Real stats plumbing ──────────────────────────────────

    private void OnSpeedSample(long down, long up)
    {
        if (!_connected)
        {
            return;
        }
        // The sample is buffered before the visibility check, so history keeps building while
        // nothing is shown.
        _speed.Add(down, up);
        // Only refresh the UI when a home surface is visible or the popover is
        // open — the relay keeps sampling regardless so the speedometer shows
        // history the moment either appears.
        if (!UiActive && !PopoverActive)
        {
            return;
        }
        // Throttles redraws to one per 450 ms. With samples at 0, 300 and 600 ms, only the ones at
        // 0 and 600 repaint.
        if ((DateTime.UtcNow - _lastSpeedUi).TotalMilliseconds < 450)
        {
            return;
        }
        _lastSpeedUi = DateTime.UtcNow;
        var (d, u) = _speed.Snapshot();
        var (area, line) = GalvimexLive.GraphPaths(d, u);
        // The text shows the newest raw sample, while the graph is drawn from the whole buffered
        // snapshot.
        var dt = GalvimexLive.FormatSpeed(down);
        var ut = GalvimexLive.FormatSpeed(up);
        OnUi(() =>
        {
            LiveDownText = dt;
            LiveUpText = ut;
            GraphDownPath = area;
            GraphUpPath = line;
        });
    }

    private void LiveTick()
    {
        try
        {
            if (!_connected || _busy || _recovering || (!UiActive && !PopoverActive))
            {
                return;
            }
            // The timer fires every 2 s, but a probe starts at most once per 10 s, counted from
            // when the last one started (set below, before the probe runs).
            if ((DateTime.UtcNow - _lastPing).TotalSeconds < 10)
            {
                return;
            }
            // Exchange returns the previous value; 1 means a probe is still in flight, so this
            // tick is skipped without waiting.
            if (Interlocked.Exchange(ref _pingRunning, 1) == 1)
            {
                return;
            }
            _lastPing = DateTime.UtcNow;
            _ = Task.Run(async () =>
            {
                // WaitAsync(0) never blocks. If another tunnel probe holds the gate, the flag is
                // cleared and this round is skipped.
                if (!await _tunnelProbeGate.WaitAsync(0))
                {
                    Volatile.Write(ref _pingRunning, 0);
                    return;
                }

                // Pin the exact Core instance the probe measured. A rapid disconnect
                // followed by a new connection can reuse the same indexed profile, so
                // configuration identity alone may describe the replacement tunnel.
                var id = _config.IndexId;
                // A null generation makes the result below be discarded, as there is no core run
                // to match it against.
                var generation = CoreManager.Instance.GalvimexCoreRunFor(id);
                try
                {
                    var ms = await GalvimexLive.PingThroughTunnelAsync(AppManager.Instance.GetLocalPort(EInboundProtocol.socks),
                        _config.SpeedTestItem?.SpeedPingTestUrl ?? Global.SpeedPingTestUrls.First(), CancellationToken.None);
                    if (!_connected || _config.IndexId != id
                        || !generation.HasValue
                        || !CoreManager.Instance.GalvimexCoreRunMatches(id, generation.Value))
                    {
                        return;
                    }
                    OnUi(() =>
                    {
                        // Re-check on the dispatcher before applying — the disconnect path
                        // resets the ping to "—" on this same thread, and a late-landing
                        // ping must not repaint over that reset.
                        if (!_connected || _config.IndexId != id
                            || !CoreManager.Instance.GalvimexCoreRunMatches(id, generation.Value))
                        {
                            return;
                        }
                        // A non-positive result shows the dash, but the class is still set from
                        // the raw value.
                        LivePingText = ms > 0 ? $"{ms} {Loc.MsUnit}" : "—";
                        SetPingClass(ms);
                    });
                }
                finally
                {
                    _tunnelProbeGate.Release();
                    // Both are released in finally, so a failed or discarded probe never blocks
                    // later ticks.
                    Volatile.Write(ref _pingRunning, 0);
                }
            });
        }
        catch (Exception ex)
        {
            // Only the synchronous part of the tick is covered here; exceptions inside the
            // Task.Run body do not reach this catch.
            Logging.SaveLog("GalvimexHome: live tick failed (" + ex.GetType().Name + ")");
        }
    }

    // ── Tray-menu support ────────────────────────────────────

    public GalvimexTrayState TrayState()
    {
        // Builds a point-in-time snapshot; a connection that is still connecting counts as busy
        // rather than connected.
        var sb = StatusBarViewModel.Instance;
        return new GalvimexTrayState(
            Connected: IsConnected && !IsConnecting,
            Connecting: IsConnecting || IsBusy,
            HasSubscription: HasSubscription,
            AutoChoice: IsAutoChoice,
            Countries: Locations.Select(l => (l.Key, l.Title, l.IsSelected)).ToList(),
            SysProxyClear: sb.BlSystemProxyClear,
            SysProxySet: sb.BlSystemProxySet,
            SysProxyNothing: sb.BlSystemProxyNothing,
            NoConnection: _noConn);
    }

    public void DebugFakeConnected(bool idle = false)
    {
        _connected = true;
        // Sets the connection time 12 minutes in the past so that any elapsed-time display has a
        // value to show.
        _connectedAt = DateTime.Now.AddMinutes(-12);
        // Fabricated 60-sample trace so the UI harness captures a chart.
        var rnd = new Random(7);
        for (var i = 0; i < 60; i++)
        {
            // Idle values are 0–7 down and 0–3 up. Otherwise download is 300,000 +
            // 1,800,000·|sin(i/6)| + 0–199,999, so it stays below 2,300,000, and upload is
            // 20,000–259,999.
            _speed.Add(idle ? rnd.Next(0, 8) : (long)(300_000 + 1_800_000 * Math.Abs(Math.Sin(i / 6.0)) + rnd.Next(0, 200_000)),
                       idle ? rnd.Next(0, 4) : rnd.Next(20_000, 260_000));
        }
        var (d, u) = _speed.Snapshot();
        var (area, line) = GalvimexLive.GraphPaths(d, u);
        OnUi(() =>
        {
            IsConnected = true;
            StatusText = Loc.Connected;
            // d[^1] is the newest sample, matching how OnSpeedSample shows the latest value.
            LiveDownText = GalvimexLive.FormatSpeed(d[^1]);
            LiveUpText = GalvimexLive.FormatSpeed(u[^1]);
            LivePingText = "46 " + Loc.MsUnit;
            SetPingClass(46);
            GraphDownPath = area;
            GraphUpPath = line;
        });
    }

    // ── Pay inline modal ──
    [Reactive] public partial bool ShowPay { get; set; }
    /// <summary>
    /// Each dialog phase has its own boolean instead of one shared state value, so the code that
    /// changes phase must clear the flags it leaves.
    /// </summary>
    [Reactive] public partial bool PayLoading { get; set; }
    [Reactive] public partial bool PayBot { get; set; }
    [Reactive] public partial bool PayOffline { get; set; }
    [Reactive] public partial bool PayError { get; set; }
    [Reactive] public partial bool PayReady { get; set; }
    [Reactive] public partial bool PayWaiting { get; set; }
    [Reactive] public partial bool PayDone { get; set; }
    [Reactive] public partial bool PayProblem { get; set; }
    [Reactive] public partial bool PayCanStart { get; set; }
    [Reactive] public partial bool PayHasOffer { get; set; }
    /// <summary>
    /// These two strings have no initialiser, so they are null until first assigned.
    /// </summary>
    [Reactive] public partial string PayProblemText { get; set; }
    [Reactive] public partial string PayWaitText { get; set; }
    public ReactiveCommand<RxVoid, RxVoid> PayOpenCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> PayCloseCmd { get; private set; }
    public ReactiveCommand<RxVoid, RxVoid> PayStartCmd { get; private set; }
}
