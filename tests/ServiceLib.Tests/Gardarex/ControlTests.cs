/*
 * Tests the control commands by hosting GardarexControlService on an endpoint in a fresh temporary
 * folder and calling it through GardarexControlLink, as the CLI would. Each test checks both the
 * answers and the state left in the shared app config and status bar. The constructor records the
 * control level, active server, TUN preference, kill switch and existing routings, then attaches
 * the shared connection service to this test's status bar and UI and raises the level to Control.
 * Dispose waits for any pending routing change before restoring all of these. ControlCliTests
 * covers parsing, language choice, printed text and exit codes without any service running.
 */
using System.Text.Json.Nodes;
using GardarexHost;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests.Gardarex;

/// <summary>The v2pnctl commands answered by GardarexControlService hosted in-process (as GardarexHost hosts it) over the real Unix socket.</summary>
[Collection("Gardarex control")]
public sealed class ControlTests : IDisposable
{
    /// <summary>
    /// This is the process-wide config that every test here mutates. The "Gardarex control"
    /// collection keeps xUnit from running these classes in parallel against it.
    /// </summary>
    private readonly Config _config = AppManager.Instance.Config;
    private readonly (EV2pnControlLevel Level, string IndexId, bool Tun, bool Kill) _saved;
    private readonly StatusBarViewModel _status = new(null);
    private readonly HostControlUi _ui;
    private readonly GardarexControlApp _app;
    /// <summary>
    /// Ids holds every routing present before the test. At Dispose, any routing outside this set is
    /// removed and Active becomes the active routing again.
    /// </summary>
    private readonly (HashSet<string?> Ids, string Active) _routings;

    public ControlTests()
    {
        _saved = (_config.UiItem.GardarexControl, _config.IndexId, _config.UiItem.GardarexPreferTun, GardarexKillSwitch.Item(_config).Enabled);
        // RoutingItems is awaited synchronously with .Result, and a null result counts as no
        // routings.
        _routings = ((AppManager.Instance.RoutingItems().Result ?? []).Select(r => r.Id).ToHashSet(), _config.RoutingBasicItem.RoutingIndexId);
        _ui = new HostControlUi(_config, _status, TextWriter.Null);
        // Attaching the singleton to this test's _status makes status and routing changes from
        // commands land where the assertions read them.
        GardarexConnectionService.Instance.Attach(_config, _status, _ui);
        _app = new GardarexControlApp(_config, _status, GardarexConnectionService.Instance, _ui);
        // Control allows the change commands. TheControlLevelRefusesWithExitCodeFour lowers the
        // level inside its own test.
        _config.UiItem.GardarexControl = EV2pnControlLevel.Control;
    }

    public void Dispose()
    {
        // the route commands pick routings on the status bar, which stores them in the background: let them land before putting things back
        _status.PendingRoutingChange.Wait();
        _config.UiItem.GardarexControl = _saved.Level;
        _config.IndexId = _saved.IndexId;
        _config.UiItem.GardarexPreferTun = _saved.Tun;
        GardarexKillSwitch.Item(_config).Enabled = _saved.Kill;
        // the route commands store the presets as routings and make one active: put the routings back as they were
        foreach (var item in (AppManager.Instance.RoutingItems().Result ?? []).Where(r => !_routings.Ids.Contains(r.Id)))
        {
            Handler.Data.ConfigDbHandler.RemoveRoutingItem(item).Wait();
        }
        _config.RoutingBasicItem.RoutingIndexId = _routings.Active;
        // The earlier routing is made the default again only if it can still be found.
        if (AppManager.Instance.GetRoutingItem(_routings.Active).Result is { } active)
        {
            ConfigHandler.SetDefaultRouting(_config, active).Wait();
        }
    }

    private (GardarexControlService Service, GardarexControlLink Link) Host()
    {
        // A unique folder gives each hosted service its own endpoint, so tests never reach another
        // test's service.
        var folder = Path.Combine(Path.GetTempPath(), "gx-ctl-" + Guid.NewGuid().ToString("N"));
        // Start can return null; the assertion turns that into a clear failure rather than a later
        // null dereference.
        var service = GardarexControlService.Start(_app, folder)!;
        Assert.NotNull(service);
        return (service, new GardarexControlLink(GardarexControlEndpoint.For(folder), () => false) { Folder = folder });
    }

    private async Task<ProfileItem> AddServerAsync(string name)
    {
        var server = new ProfileItem { ConfigType = EConfigType.SOCKS, Address = "127.0.0.1", Port = 1080, Remarks = name, Subid = string.Empty };
        Assert.Equal(0, await ConfigHandler.AddServer(_config, server));
        return server;
    }

    private static JsonObject Args(params (string Key, JsonNode? Value)[] pairs)
    {
        var o = new JsonObject();
        foreach (var (k, v) in pairs)
        {
            // A repeated key overwrites the earlier value, so the last pair wins.
            o[k] = v;
        }
        return o;
    }

    [Fact]
    public async Task ReadAndChangeCommandsAnswerOverTheSocket()
    {
        var (service, link) = Host();
        using var _ = service;
        var name = "gx-" + Guid.NewGuid().ToString("N")[..8];
        var server = await AddServerAsync(name);

        var status = await link.CallAsync("status", new(), "cli");
        Assert.True(status.Ok);
        // No connection has been made yet, so the verdict is "off".
        Assert.Equal("off", GardarexControlJson.String(status.Data!["verdict"]));

        var use = await link.CallAsync("use", Args(("server", name)), "cli");
        Assert.True(use.Ok, use.ErrorMessage);
        Assert.Equal(server.IndexId, _config.IndexId);
        // The second use passes the IndexId instead of the name, so both forms are exercised.
        // Choosing the server already in use succeeds with an "already" message.
        var again = await link.CallAsync("use", Args(("server", server.IndexId)), "cli");
        Assert.Contains("already", GardarexControlJson.String(again.Data!["message"]), StringComparison.OrdinalIgnoreCase);

        var rows = (await link.CallAsync("servers", new(), "cli")).Data!.AsArray();
        var row = rows.OfType<JsonObject>().Single(r => GardarexControlJson.String(r["id"]) == server.IndexId);
        Assert.True(GardarexControlJson.Bool(row["active"]));
        Assert.DoesNotContain("127.0.0.1", row.ToJsonString());

        var route = await link.CallAsync("route", Args(("route", "blocked-only")), "cli");
        Assert.True(route.Ok, route.ErrorMessage);
        // The blocked-only preset becomes the routing with id "gardarex-blocked-only", which the
        // status bar selects.
        Assert.Equal("gardarex-blocked-only", _status.SelectedRouting?.Id);
        Assert.Equal("blocked-only", GardarexControlJson.String(route.Data!["status"]!["route"]));

        var mode = await link.CallAsync("mode", Args(("mode", "vpn")), "cli");
        Assert.True(mode.Ok, mode.ErrorMessage);
        Assert.True(_config.UiItem.GardarexPreferTun);
        Assert.Equal("vpn", GardarexControlJson.String(mode.Data!["status"]!["mode"]));

        Assert.True((await link.CallAsync("subs", new(), "cli")).Ok);
        Assert.Contains("Gardarex", GardarexControlJson.String((await link.CallAsync("diag", new(), "cli")).Data!["text"]));
        Assert.True((await link.CallAsync("open", new(), "cli")).Ok);
        // check answers not_connected because nothing has been connected in this test.
        Assert.Equal("not_connected", (await link.CallAsync("check", new(), "cli")).ErrorCode);
        Assert.Equal("unknown_command", (await link.CallAsync("reboot", new(), "cli")).ErrorCode);
        // status with a confirmWithin argument is refused as bad_request.
        Assert.Equal("bad_request", (await link.CallAsync("status", Args(("confirmWithin", 30)), "cli")).ErrorCode);
        Assert.Equal("not_found", (await link.CallAsync("use", Args(("server", "no-such-" + name)), "cli")).ErrorCode);
    }

    [Fact]
    public async Task TheControlLevelRefusesWithExitCodeFour()
    {
        var (service, link) = Host();
        using var _ = service;

        // ReadOnly still answers status but refuses route as forbidden, which maps to exit code 4.
        _config.UiItem.GardarexControl = EV2pnControlLevel.ReadOnly;
        Assert.True((await link.CallAsync("status", new(), "cli")).Ok);
        var refused = await link.CallAsync("route", Args(("route", "all")), "cli");
        Assert.Equal("forbidden", refused.ErrorCode);
        Assert.Equal(4, GardarexControlProtocol.ExitCode(refused));

        _config.UiItem.GardarexControl = EV2pnControlLevel.Off;
        // Off refuses even status as disabled. Passing GardarexControlText.Russian makes the error
        // message come back in Russian.
        var off = await link.CallAsync("status", new(), "cli", GardarexControlText.Russian);
        Assert.Equal("disabled", off.ErrorCode);
        Assert.Contains("выключено", off.ErrorMessage);
        Assert.Equal(4, GardarexControlProtocol.ExitCode(off));
    }

    [Fact]
    public async Task AChangeNotConfirmedInTimeIsPutBackAndAConfirmedOneStays()
    {
        var now = DateTime.UtcNow;
        // The handler is driven directly, without a socket. The clock delegate reads the captured
        // local now, so the test moves time by reassigning it. SettleTimeout is zero so no answer
        // waits to settle.
        var handler = new GardarexControlHandler(_app, () => now, _ => { }) { SettleTimeout = TimeSpan.Zero };
        async Task<GardarexControlAnswer> Send(string cmd, JsonObject args)
            => GardarexControlAnswer.Parse(await handler.HandleLineAsync(new GardarexControlRequest(1, cmd, args, "cli").ToLine()), 1);

        Assert.True((await Send("route", Args(("route", "all")))).Ok);
        // With confirmWithin 5 the change takes effect at once but is held for confirmation; the
        // answer echoes 5 and tells how to confirm.
        var held = await Send("route", Args(("route", "ru-direct"), ("confirmWithin", 5)));
        Assert.Equal(5, GardarexControlJson.Long(held.Data!["confirmWithin"]));
        Assert.Contains("v2pnctl confirm", GardarexControlJson.String(held.Data!["message"]));
        Assert.Equal("gardarex-ru-direct", _status.SelectedRouting?.Id);

        // Four seconds is inside the 5 s window, so the change is still waiting. At six seconds
        // the tick puts back the previous routing, gardarex-all.
        now = now.AddSeconds(4);
        await handler.TickAsync();
        Assert.True(handler.Waiting);
        now = now.AddSeconds(2);
        await handler.TickAsync();
        Assert.False(handler.Waiting);
        Assert.Equal("gardarex-all", _status.SelectedRouting?.Id);

        Assert.True((await Send("route", Args(("route", "blocked-only"), ("confirmWithin", 5)))).Ok);
        // Once confirmed, the change outlives its window: ten seconds later it is still in place.
        Assert.True(GardarexControlJson.Bool((await Send("confirm", new())).Data!["confirmed"]));
        now = now.AddSeconds(10);
        await handler.TickAsync();
        Assert.Equal("gardarex-blocked-only", _status.SelectedRouting?.Id);
    }

    [Fact]
    public async Task ConnectThenDisconnectAsksForConfirmationWhileTheKillSwitchIsOn()
    {
        var (service, link) = Host();
        using var _ = service;
        _config.UiItem.GardarexPreferTun = false;
        // The server is added and then made the active one, so connect has a server to use.
        await AddServerAsync("gx-connect-" + Guid.NewGuid().ToString("N")[..6]).ContinueWith(t => _config.IndexId = t.Result.IndexId);

        var connect = await link.CallAsync("connect", new(), "cli");
        Assert.True(connect.Ok, connect.ErrorMessage);
        Assert.True(GardarexConnectionService.Instance.IsConnected);

        // While the kill switch is on, a bare disconnect is refused with exit code 2. Only a call
        // with confirm set to true goes through.
        GardarexKillSwitch.Item(_config).Enabled = true;
        var refused = await link.CallAsync("disconnect", new(), "cli");
        Assert.Equal(2, GardarexControlProtocol.ExitCode(refused));
        var done = await link.CallAsync("disconnect", Args(("confirm", true)), "cli");
        Assert.True(done.Ok, done.ErrorMessage);
        Assert.False(GardarexConnectionService.Instance.IsConnected);
    }

    [Fact]
    public async Task McpListsItsToolsAndCallsThemThroughTheChannel()
    {
        var (service, link) = Host();
        using var _ = service;
        // The MCP adapter forwards each tool call through the same link, marked with SourceMcp as
        // its source; a null argument object becomes an empty one.
        var mcp = new GardarexControlMcp((c, a) => link.CallAsync(c, a ?? new(), GardarexControlProtocol.SourceMcp), "9.9.9");

        var list = JsonNode.Parse((await mcp.HandleLineAsync("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}"""))!)!;
        var tools = list["result"]!["tools"]!.AsArray().Select(t => GardarexControlJson.String(t!["name"])).ToList();
        // tools/list reports exactly 11 tools, including gardarex_set_route.
        Assert.Equal(11, tools.Count);
        Assert.Contains("gardarex_set_route", tools);

        var call = JsonNode.Parse((await mcp.HandleLineAsync("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"gardarex_status"}}"""))!)!;
        Assert.False(GardarexControlJson.Bool(call["result"]!["isError"]));
        Assert.Contains("verdict", call["result"]!["content"]!.ToJsonString());

        // An invalid route comes back as a tool result with isError set to true, not as a JSON-RPC
        // error.
        var bad = JsonNode.Parse((await mcp.HandleLineAsync("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"gardarex_set_route","arguments":{"route":"moon"}}}"""))!)!;
        Assert.True(GardarexControlJson.Bool(bad["result"]!["isError"]));
    }
}

/// <summary>v2pnctl's own side: argument parsing, language, printed text in English and Russian, exit codes.</summary>
public sealed class ControlCliTests
{
    [Fact]
    public void ParsePrintAndExitCodes()
    {
        // The test uses both option forms, "--country=de" and "--confirm-within 30". The latter
        // arrives as the camel-case argument confirmWithin holding the number 30. "--json" is
        // taken out of the arguments into line.Json.
        var line = GardarexControlCli.Parse(["--json", "use", "--fastest", "--country=de", "--confirm-within", "30"], out var error);
        Assert.Null(error);
        Assert.Equal(("use", true), (line.Command, line.Json));
        Assert.True(GardarexControlJson.Bool(line.Args["fastest"]));
        Assert.Equal(30, GardarexControlJson.Long(line.Args["confirmWithin"]));

        // An unknown route is rejected, and the Russian error text lists valid routes such as
        // ru-direct.
        GardarexControlCli.Parse(["route", "moon"], out error, GardarexControlText.Russian);
        Assert.Contains("ru-direct", error);
        // "use x --fastest" gives both a server and --fastest, so parsing falls back to the help
        // command and sets an error.
        Assert.Equal("help", GardarexControlCli.Parse(["use", "x", "--fastest"], out error).Command);
        Assert.NotNull(error);

        // The locale string "ru_RU.UTF-8" alone selects Russian. An explicit "en" wins over the
        // same numeric argument that on its own selects Russian.
        Assert.True(GardarexControlCli.Language(null, false, 0, null, null, "ru_RU.UTF-8").Ru);
        Assert.False(GardarexControlCli.Language("en", true, 0x419, null, null, null).Ru);
        Assert.True(GardarexControlCli.Language(null, true, 0x419, null, null, null).Ru);

        var status = new JsonObject { ["verdict"] = "proxy-connected", ["mode"] = "proxy", ["route"] = "all", ["server"] = new JsonObject { ["name"] = "Berlin", ["country"] = "DE" } };
        var answer = GardarexControlAnswer.Success(1, status);
        Assert.Contains("Berlin (DE)", GardarexControlCli.Format("status", answer, DateTime.UtcNow));
        Assert.Contains("Подключено в режиме прокси", GardarexControlCli.Format("status", answer, DateTime.UtcNow, GardarexControlText.Russian));
        // Failure codes map to exit codes: not_running gives 3 and not_found gives 1.
        Assert.Equal(3, GardarexControlProtocol.ExitCode(GardarexControlAnswer.Failure(1, "not_running", "")));
        Assert.Equal(1, GardarexControlProtocol.ExitCode(GardarexControlAnswer.Failure(1, "not_found", "")));
        // 22 takes the "few" form.
        Assert.Equal("few", GardarexControlText.Plural(22, "one", "few", "many"));
    }

    [Fact]
    public async Task ALinkWithNobodyListeningAndNothingToStartSaysNotRunning()
    {
        var folder = Path.Combine(Path.GetTempPath(), "gx-none-" + Guid.NewGuid().ToString("N"));
        // Nothing listens at this folder's endpoint and the start delegate returns false. The link
        // answers not running (exit code 3), naming the folder in its message.
        var answer = await new GardarexControlLink(GardarexControlEndpoint.For(folder), () => false) { Folder = folder }.CallAsync("status", new(), "cli");
        Assert.Equal(3, GardarexControlProtocol.ExitCode(answer));
        Assert.Contains(folder, answer.ErrorMessage);
    }
}
