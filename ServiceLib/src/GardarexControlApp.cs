/*
 * Carries out control requests against the running client: each public member runs its work
 * through _ui.InvokeAsync and reads the shared config, status bar and connection service. Queries
 * build their JSON or text through GardarexControlData and GardarexDiagnostics, and see only the servers
 * GardarexPartnerLive does not hide. Actions answer Already when nothing needs doing, Fail with a code
 * such as not_found or needs_confirmation, or Done. Switching a server or route is judged by
 * reading the state again afterwards. Capture and RestoreAsync save and put back connection, mode,
 * server and route, always applying route, then server, then mode, then connection.
 */
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Data;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;

namespace ServiceLib;

/// <summary>
/// Gardarex's control surface, shared by the command line and the local operator API. Every
/// action runs on the window's side and is judged by its result before it is reported.
/// </summary>
public sealed class GardarexControlApp : IV2pnControlApp
{
    /// <summary>
    /// IndexId is the selected server's id: ConnectAsync requires it to resolve to a profile, and
    /// UseAsync reads it again after selecting to see whether the switch took.
    /// </summary>
    private Config _config;
    private StatusBarViewModel _status;
    private GardarexConnectionService _connection;
    private IV2pnControlUi _ui;

    public GardarexControlApp(
        Config config,
        StatusBarViewModel status,
        GardarexConnectionService connection,
        IV2pnControlUi ui)
    {
        _config = config;
        _status = status;
        _connection = connection;
        _ui = ui;
    }

    /// <summary>
    /// Read from the config on every access, so a changed UiItem.GardarexControl applies without
    /// rebuilding this object.
    /// </summary>
    public EV2pnControlLevel Level => _config.UiItem.GardarexControl;

    public Task<JsonObject> StatusAsync() => _ui.InvokeAsync(async () =>
    {
        // The selected id may no longer have a profile; a null profile is passed on as it is and
        // no country is looked up for it.
        var profile = (await ConfigDbQuery.GetProfileItem(_config.IndexId));
        return GardarexControlData.Status(
            _ui.Snapshot(),
            _status.CurrentAvailability,
            _status.AvailabilityCheckedAt,
            _config.UiItem.GardarexPreferTun,
            profile,
            profile is null ? null : _ui.CountryOf(profile),
            _status.SelectedRouting?.Id,
            GardarexCoreWatch.CoreError);
    });

    /// <summary>
    /// A null query result counts as no servers; listing, counting, name lookup and the fastest
    /// test all go through this filter, so a hidden server is never offered or picked by them.
    /// </summary>
    internal static async Task<List<ProfileItem>> VisibleServersAsync()
        => ((await ConfigDbQuery.ProfileItems(string.Empty) ?? [])
                .Where(p => !GardarexPartnerLive.Instance.Hidden(p.Subid, p.Remarks, p.Address)))
            .ToList();

    public Task<JsonArray> ServersAsync(string? country) => _ui.InvokeAsync(async () =>
    {
        var servers = await VisibleServersAsync();
        // Several rows may share an IndexId; grouping keeps the first per server, so ToDictionary
        // does not throw on a duplicate key.
        var tests = (await ProfileExManager.Instance.GetProfileExs())
            .GroupBy(t => t.IndexId).ToDictionary(g => g.Key, g => g.First());
        // The index i is each subscription's position in the whole list, taken before duplicates
        // are dropped; for two rows with one Id only the first row's name is kept.
        var subs = (await ConfigDbQuery.SubItems() ?? [])
            .Select((s, i) => (s.Id, GardarexControlData.SubName(s, SubInfoManager.Instance.Get(s.Id), i)))
            .GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First().Item2);
        return GardarexControlData.Servers(servers, tests, subs, _ui.CountryOf, _config.IndexId, country);
    });

    public Task<JsonArray> SubsAsync() => _ui.InvokeAsync(async () =>
    {
        var subs = await ConfigDbQuery.SubItems();
        var visible = await VisibleServersAsync();
        // Servers without a subscription id are counted under the empty key, because a null
        // dictionary key would throw.
        var counts = visible.GroupBy(p => p.Subid ?? string.Empty)
            .ToDictionary(g => g.Key, g => g.Count());
        return GardarexControlData.Subs(subs ?? [], SubInfoManager.Instance.Get, counts);
    });

    public Task<string> DiagnosticsAsync() => _ui.InvokeAsync(async () =>
    {
        var routeId = _status.SelectedRouting?.Id;
        // A route id listed in GardarexControlProtocol.Routes is reported as it is, any other
        // non-empty id as custom, and a missing one as none.
        var route = GardarexControlProtocol.Routes.Any(r => r.Item2 == routeId)
            ? routeId!
            : routeId.IsNullOrEmpty() ? "none" : "custom";
        var snapshot = await GardarexDiagnostics.CollectAsync(
            _config, _status.CurrentAvailability, _status.AvailabilityCheckedAt, route);
        return GardarexDiagnostics.Format(snapshot);
    });

    public Task<bool> CheckAsync() => _ui.InvokeAsync(async () =>
    {
        // With no live connection nothing is tested and false is returned; false does not mean
        // that the server failed a test.
        if (!_connection.IsConnected)
        {
            return false;
        }

        // Awaited, so true is returned only after the test run, whatever its outcome.
        await _status.TestServerAvailability(false);
        return true;
    });

    public Task ShowWindowAsync() => _ui.InvokeAsync(() =>
    {
        _ui.ShowWindow();
        // The dummy result only gives the lambda the Task shape that InvokeAsync takes.
        return Task.FromResult(true);
    });

    // --- actions --------------------------------------------------------

    /// <summary>
    /// Connect the configured server. Never opens the window. A TUN connect without
    /// administrator rights raises the rights prompt and is refused until it is answered.
    /// </summary>
    public Task<GardarexControlResult> ConnectAsync(GardarexControlText t) => _ui.InvokeAsync(async () =>
    {
        // The checks go from cheapest to costliest: already connected, then a selected id that
        // resolves to a stored profile, then TUN rights, and only then a real connect.
        if (_connection.IsConnected)
        {
            return GardarexControlResult.Already(GardarexControlMessages.AlreadyConnected(t));
        }
        if (_config.IndexId.IsNullOrEmpty() || await ConfigDbQuery.GetProfileItem(_config.IndexId) is null)
        {
            return GardarexControlResult.Fail("no_server", GardarexControlMessages.NoServer(t));
        }
        // The rights check applies only when TUN is preferred; the prompt is raised with true here
        // and with false in SetModeAsync, and the caller must repeat the command after it is
        // answered.
        if (_config.UiItem.GardarexPreferTun && !_status.AllowEnableTun())
        {
            _ui.AskForTunRights(true);
            return GardarexControlResult.Fail("needs_confirmation", GardarexControlMessages.VpnRights(t));
        }

        // Done reflects only that the connection service accepted the connect, which is why it
        // carries the Connecting wording.
        return await _connection.ConnectAsync()
            ? GardarexControlResult.Done(GardarexControlMessages.Connecting(t))
            : GardarexControlResult.Fail("failed", GardarexControlMessages.DidNotConnect(t));
    });

    public Task<GardarexControlResult> DisconnectAsync(bool confirmed, GardarexControlText t) =>
        _ui.InvokeAsync(() =>
        {
            if (!_connection.IsConnected)
            {
                return Task.FromResult(GardarexControlResult.Already(GardarexControlMessages.AlreadyOff(t)));
            }
            // The Kill Switch setting is read from the config at call time, so a confirmation is
            // demanded only while it is on.
            var refused = DisconnectRefusal(confirmed, GardarexKillSwitch.On(_config), t);
            if (refused is not null)
            {
                return Task.FromResult(refused);
            }
            _connection.Disconnect();
            return Task.FromResult(GardarexControlResult.Done(GardarexControlMessages.Disconnected(t)));
        });

    /// <summary>
    /// The confirmation rule itself, pure: refuse to disconnect while the Kill Switch holds and
    /// nobody said they had confirmed.
    /// </summary>
    internal static GardarexControlResult? DisconnectRefusal(bool confirmed, bool killSwitchEnabled, GardarexControlText t)
        => confirmed || !killSwitchEnabled
            ? null
            : GardarexControlResult.Fail("needs_confirmation", t.T(
                "Disconnecting releases the Kill Switch block. Use v2pnctl disconnect --confirm or pass confirm: true to gardarex_disconnect.",
                "Отключение снимает блокировку Kill Switch. Выполните v2pnctl disconnect --confirm или передайте confirm: true в gardarex_disconnect."));

    /// <summary>
    /// Pick a server by name, or the fastest one by a real test. <c>country</c> narrows the
    /// fastest test to that country; a name is found anywhere regardless.
    /// </summary>
    public Task<GardarexControlResult> UseAsync(
        string? server, bool fastest, string? country, GardarexControlText t)
    {
        return _ui.InvokeAsync(async () =>
        {
            var servers = await VisibleServersAsync();
            string id;
            if (fastest)
            {
                // With no country every visible server takes part; otherwise the country
                // comparison ignores letter case.
                var scoped = servers
                    .Where(s => country is null
                        || string.Equals(_ui.CountryOf(s), country, StringComparison.OrdinalIgnoreCase))
                    .Select(s => s.IndexId).ToList();
                if (scoped.Count == 0)
                {
                    return GardarexControlResult.Fail("not_found", GardarexControlMessages.NoServers(country, t));
                }
                // A null id from the test is reported as no_answer, which is distinct from
                // not_found for an empty scope.
                var fastestId = await _ui.FastestAsync(scoped);
                if (fastestId is null)
                {
                    return GardarexControlResult.Fail("no_answer", GardarexControlMessages.NoneAnswered(t));
                }
                id = fastestId;
            }
            else
            {
                // Each visible server goes in as an (id, display name) pair; a null server name is
                // searched as an empty string, and a missing error code falls back to not_found.
                var (found, code, reason) = GardarexControlData.FindServer(
                    servers.Select(s => (s.IndexId, GardarexControlData.ServerName(s))).ToList(),
                    server ?? string.Empty, t);
                if (found is null)
                {
                    return GardarexControlResult.Fail(code ?? "not_found", reason);
                }
                id = found;
            }

            // First throws if the id is not in the visible list; both the fastest test and
            // FindServer were given ids from that list.
            var name = GardarexControlData.ServerName(servers.First(s => s.IndexId == id));
            if (id == _config.IndexId)
            {
                return GardarexControlResult.Already(GardarexControlMessages.AlreadyInUse(name, t));
            }
            // Success is judged by reading _config.IndexId again after the switch, so a switch the
            // window did not take is reported as failed under the server's name.
            await _ui.SelectServerAsync(id);
            if (_config.IndexId != id)
            {
                return GardarexControlResult.Fail("failed", GardarexControlMessages.DidNotSwitch(name, t));
            }
            // The server name goes back as the result value; the wording depends on whether the
            // switch applies now or on the next connect.
            return GardarexControlResult.Done(GardarexControlMessages.Switched(name, _connection.IsConnected, t), name);
        });
    }

    public Task<GardarexControlResult> SetModeAsync(bool tun, GardarexControlText t) => _ui.InvokeAsync(async () =>
    {
        // While connected the live mode counts, while off the stored preference; Already needs
        // both the current mode and the preference to match, so connected in TUN with proxy
        // preferred and tun true still proceeds.
        var connected = _connection.IsConnected;
        var current = connected ? _status.EnableTun : _config.UiItem.GardarexPreferTun;
        if (current == tun && _config.UiItem.GardarexPreferTun == tun)
        {
            return GardarexControlResult.Already(GardarexControlMessages.ModeAlready(tun, t));
        }
        // Rights are checked here only on a live connection; while off, ConnectAsync checks them
        // before a TUN connect.
        if (tun && connected && !_status.AllowEnableTun())
        {
            _ui.AskForTunRights(false);
            return GardarexControlResult.Fail("needs_confirmation", GardarexControlMessages.VpnRights(t));
        }

        // A false result is reported as needs_confirmation, the same as the rights case; on
        // success the value is vpn or proxy.
        var done = await _connection.SetModeAsync(tun);
        return done
            ? GardarexControlResult.Done(GardarexControlMessages.ModeSet(tun, connected, t), tun ? "vpn" : "proxy")
            : GardarexControlResult.Fail("needs_confirmation", GardarexControlMessages.VpnRights(t));
    });

    public Task<GardarexControlResult> SetRouteAsync(EV2pnPreset preset, GardarexControlText t) => _ui.InvokeAsync(async () =>
    {
        var id = GardarexControlData.RouteId(preset);
        var name = GardarexControlData.RouteName(id);
        // Compared with the route the status bar shows now, not with any stored setting.
        if (_status.SelectedRouting?.Id == id)
        {
            return GardarexControlResult.Already(GardarexControlMessages.RouteAlready(name, t));
        }
        var done = await _ui.SelectPresetAsync(preset);
        // Both the returned flag and a fresh read of the selected route id must agree, so a preset
        // that reports success but leaves another route active still fails.
        if (!done || _status.SelectedRouting?.Id != id)
        {
            return GardarexControlResult.Fail("failed", GardarexControlMessages.RouteFailed(t));
        }
        return GardarexControlResult.Done(GardarexControlMessages.RouteSet(name, t), name);
    });

    // --- waiting and restoring ------------------------------------------

    /// <summary>
    /// The connection, mode, server and route: the state a command can save and put back.
    /// </summary>
    private GardarexControlState Capture()
        => new(_connection.IsConnected,
            _connection.IsConnected ? _status.EnableTun : _config.UiItem.GardarexPreferTun,
            _config.IndexId,
            _status.SelectedRouting?.Id,
            _connection.Requests,
            GardarexCoreWatch.Failure != EV2pnFailure.None);

    /// <summary>
    /// The state now — what a <c>wait</c> compares itself against.
    /// </summary>
    public Task<GardarexControlState> CaptureAsync() => _ui.InvokeAsync(() => Task.FromResult(Capture()));

    /// <summary>
    /// Gets back to <paramref name="state"/>. VPN mode is restored on a live connection only
    /// when the administrator rights are already there, and a VPN connect is not repeated
    /// without them.
    /// </summary>
    public Task RestoreAsync(GardarexControlState state) => _ui.InvokeAsync(async () =>
    {
        // Each step below runs only for a field that differs from a fresh capture; an empty or
        // null saved route or server is left alone.
        var now = Capture();
        if (state.Route is { Length: > 0 } route && route != now.Route)
        {
            await _ui.ActivateRouteAsync(route);
        }
        // A saved server whose profile has since been deleted is skipped rather than selected.
        if (state.Server is { Length: > 0 } server && server != now.Server
            && await ConfigDbQuery.GetProfileItem(server) is not null)
        {
            await _ui.SelectServerAsync(server);
        }
        // decided is true when the target is proxy or rights already exist; e.g. saved TUN, now
        // proxy, connected, no rights: the mode stays proxy and no prompt is raised.
        var decided = !state.Tun || _status.AllowEnableTun();
        if (state.Tun != now.Tun && (decided || !_connection.IsConnected))
        {
            await _connection.SetModeAsync(state.Tun);
        }
        // The mode step ran first, so the reconnect uses the restored preference; with TUN
        // preferred and no rights it stays off rather than prompt.
        if (state.Connected && !_connection.IsConnected)
        {
            if (!_config.UiItem.GardarexPreferTun || _status.AllowEnableTun())
            {
                await _connection.ConnectAsync();
            }
        }
        else if (!state.Connected && _connection.IsConnected)
        {
            // Saved as off, so a live connection is ended without the Kill Switch confirmation
            // that DisconnectAsync asks for.
            _connection.Disconnect();
        }
        // The value only satisfies InvokeAsync's result type; callers learn the outcome by
        // capturing again.
        return true;
    });

    /// <summary>
    /// One line in the user's log, written through the window (<see cref="IV2pnControlUi.Announce"/>).
    /// </summary>
    public void Announce(EV2pnControlNotice notice, string source, string? detail)
        => _ui.Announce(notice, source, detail);
}
