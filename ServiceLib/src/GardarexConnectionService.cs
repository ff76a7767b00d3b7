/*
 * One shared instance, wired by Attach to the config, the bound connection state and the UI
 * callbacks; until Attach runs, every request returns false or does nothing. Connect, SetMode and
 * Disconnect each bump a request counter first, and Connect and SetMode read it again after
 * awaiting tunnel permission, so only the latest request acts. Changes end in ApplySwitchesAsync,
 * which writes the tunnel flag and the proxy type to both config and state, and only when the
 * state is the status bar view model does it go on to apply, reload and save.
 */
namespace ServiceLib;

/// <summary>
/// What happens when the Gardarex switch or the mode is flipped. The tunnel and the system
/// proxy are different ways of going through the same engine; switching between them
/// changes the switches without a separate disconnect.
/// </summary>
public sealed class GardarexConnectionService
{
    public static GardarexConnectionService Instance { get; } = new();

    private Config? _config;
    private IV2pnConnectionState? _state;
    private IV2pnConnectionUi? _ui;
    private readonly GardarexAutoSwitch _autoSwitch = new();

    /// <summary>
    /// Counts every request. An asynchronous request that finds a newer one has arrived
    /// while it was waiting stands down and leaves the decision to the newer one.
    /// </summary>
    private long _requests;

    public void Attach(Config config, IV2pnConnectionState state, IV2pnConnectionUi ui)
    {
        _config = config;
        _state = state;
        _ui = ui;
    }

    /// <summary>
    /// Read atomically, so the comparison in the async methods sees increments made on other
    /// threads.
    /// </summary>
    public long Requests => Interlocked.Read(ref _requests);

    public bool IsConnected
    {
        get { return _state is { } s && IsOn(s); }
    }

    /// <summary>
    /// On means the tunnel is enabled or any proxy type other than ForcedClear is selected,
    /// including Unchanged.
    /// </summary>
    public static bool IsOn(IV2pnConnectionState s) => s.EnableTun || s.SystemProxySelected != (int)ESysProxyType.ForcedClear;

    /// <summary>The stored proxy method; when nothing is stored, the current system proxy type if it is
    /// <see cref="ESysProxyType.Unchanged"/> or <see cref="ESysProxyType.Pac"/>, else
    /// <see cref="ESysProxyType.ForcedChange"/>, which is then stored. A method of
    /// <see cref="ESysProxyType.ForcedClear"/>, or PAC outside Windows, is answered as ForcedChange.</summary>
    public static ESysProxyType ProxyMethod(Config config)
    {
        var method = config.UiItem.GardarexProxyMethod
            ??= (config.SystemProxyItem.SysProxyType is ESysProxyType.Unchanged or ESysProxyType.Pac
                ? config.SystemProxyItem.SysProxyType
                : ESysProxyType.ForcedChange);

        // The correction only changes the answer; the stored value stays as it was, so a stored
        // PAC comes back on Windows.
        if (method == ESysProxyType.ForcedClear || (method == ESysProxyType.Pac && !OperatingSystem.IsWindows()))
        {
            method = ESysProxyType.ForcedChange;
        }

        return method;
    }

    /// <summary>Turns one connection on: applies the preferred mode to the two switches.</summary>
    public async Task<bool> ConnectAsync()
    {
        // Counted before the checks, so even a request that fails early supersedes older ones
        // still waiting.
        var request = Interlocked.Increment(ref _requests);
        if (_config is not { } config || _state is not { } state || _ui is not { } ui)
        {
            return false;
        }

        // Only with a server chosen: a connection with nothing behind it connects to nothing.
        if (config.IndexId.IsNullOrEmpty())
        {
            ui.NoServerChosen();
            return false;
        }

        var wantTun = config.UiItem.GardarexPreferTun;
        // This may wait on the user; the proxy path has no await before the check below.
        if (wantTun && !await ui.EnsureTunAllowedAsync(synchronous: true))
        {
            return false;
        }

        if (request != Requests)
        {
            // a newer request came in while this one waited: it decides
            return false;
        }

        // Applies the preferred mode: the tunnel with the proxy cleared, or the method from
        // ProxyMethod with the tunnel off.
        await ApplyModeAsync(state, config, wantTun);
        return true;
    }

    /// <summary>Turns one connection off: no tunnel, no proxying.</summary>
    public void Disconnect()
    {
        // Bumping the counter makes any Connect or SetMode still waiting for tunnel permission
        // stand down.
        Interlocked.Increment(ref _requests);
        if (_config is not { } config || _state is not { } state)
        {
            return;
        }

        _ui?.Disconnecting();
        // Not awaited: the method returns before the save finishes.
        _ = ApplySwitchesAsync(state, config, false, ESysProxyType.ForcedClear);
    }

    /// <summary>Changes how Gardarex goes out. A running connection is switched over to the new mode
    /// without being turned off first.</summary>
    public async Task<bool> SetModeAsync(bool tun)
    {
        var request = Interlocked.Increment(ref _requests);
        if (_config is not { } config || _state is not { } state || _ui is not { } ui)
        {
            return false;
        }

        var connected = IsOn(state);
        // Permission is asked only when the switch would take effect now; while disconnected, the
        // choice is just saved.
        if (tun && connected && !await ui.EnsureTunAllowedAsync(synchronous: true))
        {
            return false;
        }

        if (request != Requests)
        {
            return false;
        }

        config.UiItem.GardarexPreferTun = tun;
        // State is read again because it may have changed during the await; when the tunnel
        // already matches, only the preference is saved.
        if (connected && IsOn(state) && tun != state.EnableTun)
        {
            await ApplyModeAsync(state, config, tun);
        }
        else
        {
            // otherwise the chosen mode is only saved and waits for the next Connect
            await ConfigTextHandler.SaveConfig();
        }

        return true;
    }

    /// <summary>Records the chosen system proxy method. While the system proxy is in effect
    /// without the tunnel, the selected method follows the choice at once.</summary>
    public void SetProxyMethod(ESysProxyType method)
    {
        if (_config is not { } config)
        {
            return;
        }

        config.UiItem.GardarexProxyMethod = method;

        // Example: tunnel off, Pac selected and ForcedChange chosen: the selection becomes
        // ForcedChange. With the tunnel on or the proxy cleared, only the stored method changes,
        // and nothing is saved here.
        if (_state is { } state && !state.EnableTun && (ESysProxyType)state.SystemProxySelected is not ESysProxyType.ForcedClear and var current && current != method)
        {
            state.SystemProxySelected = (int)method;
        }
    }

    /// <summary>Attached to this status bar with both switches down: its reload stops the core instead of starting it.</summary>
    public bool IsOffFor(StatusBarViewModel status) => ReferenceEquals(_state, status) && !IsOn(status);

    /// <summary>How long a first failed check waits to be checked again.</summary>
    public TimeSpan RecheckDelay { get; set; } = GardarexAutoSwitch.Confirm;

    /// <summary>The failover after the status bar's availability check: what <see cref="GardarexAutoSwitch"/>
    /// answers is carried out, a recheck after <see cref="RecheckDelay"/>, or a real ping of the other visible
    /// servers and a switch to the fastest of them.</summary>
    public async Task CheckedAsync(StatusBarViewModel status)
    {
        if (_config is not { } config || !ReferenceEquals(_state, status))
        {
            return;
        }
        switch (_autoSwitch.OnResult(GardarexAutoSwitch.Enabled(config), IsConnected, config.IndexId, status.CurrentAvailability, DateTime.Now))
        {
            case EV2pnAutoAction.RecheckSoon:
                await Task.Delay(RecheckDelay);
                await status.TestServerAvailability(true);
                await CheckedAsync(status);
                break;
            case EV2pnAutoAction.Search:
                _autoSwitch.Searched(DateTime.Now);
                var others = (await GardarexControlApp.VisibleServersAsync()).Where(p => p.IndexId != config.IndexId).ToList();
                await new SpeedtestService(config, _ => Task.CompletedTask, true, _ => Task.FromResult(true)).RunLoop(ESpeedActionType.Realping, others);
                if (GardarexServerPicker.PickFastest(others, p => ProfileExManager.Instance.GetTestDelay(p.IndexId),
                    p => GardarexDelayHistory.Flaky(GardarexDelayHistory.Instance.Get(p.IndexId))) is { } fastest)
                {
                    await ConfigHandler.SetDefaultServerIndex(config, fastest.IndexId);
                    status.ReloadRequested.Publish();
                }
                break;
        }
    }

    /// <summary>Disconnects a connection that is up once the profile list holds no server at all.</summary>
    public async Task DisconnectWhenNoServersAsync()
    {
        // Servers are counted only while connected, so a disconnected client skips the database
        // query.
        if (IsConnected && !await GardarexConnection.HasAnyServerAsync())
        {
            Disconnect();
        }
    }

    private static Task ApplyModeAsync(IV2pnConnectionState state, Config config, bool tun)
        => ApplySwitchesAsync(state, config, tun, tun ? ESysProxyType.ForcedClear : ProxyMethod(config));

    private static Task ApplySwitchesAsync(IV2pnConnectionState state, Config config, bool tun, ESysProxyType proxy)
    {
        // Compares both config and state, so a drift between them also counts as a change and is
        // reapplied.
        var proxyChanged = config.SystemProxyItem.SysProxyType != proxy || state.SystemProxySelected != (int)proxy;

        // Nothing to change - already in the state this would set: no save either.
        if (!proxyChanged && config.TunModeItem.EnableTun == tun && state.EnableTun == tun)
        {
            return Task.CompletedTask;
        }

        if (tun)
        {
            config.SystemProxyItem.SysProxyType = proxy;
            config.TunModeItem.EnableTun = true;
            state.SystemProxySelected = (int)proxy;
            state.EnableTun = true;
        }
        else
        {
            config.TunModeItem.EnableTun = false;
            config.SystemProxyItem.SysProxyType = proxy;
            state.EnableTun = false;
            state.SystemProxySelected = (int)proxy;
        }

        // For any other state implementation, the switches are set but nothing is applied,
        // reloaded or saved.
        if (state is not StatusBarViewModel status)
        {
            return Task.CompletedTask;
        }

        status.InvalidateAvailability();
        // Example: going from Pac to the tunnel sets ForcedClear and applies it; re-enabling the
        // tunnel with the proxy already cleared in both places skips this.
        if (proxyChanged)
        {
            // Only when the proxy method itself changes is it applied, through the status bar's own method.
            _ = status.ChangeSystemProxyAsync(proxy, true, updateActivated: false);
            NoticeManager.Instance.SendMessageEx($"{ResUI.TipChangeSystemProxy} - {proxy}");
        }

        status.ReloadRequested.Publish();
        return ConfigTextHandler.SaveConfig();
    }
}
