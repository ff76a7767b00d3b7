/*
 * Turns one framed request line into one answer: it parses the request, checks the access level
 * and arguments, then runs the command against the app interface. Every change, every confirm and
 * every watchdog restore goes through a single one-permit gate, so they never overlap. A change
 * made with confirmWithin leaves a pending record holding the state before the change, the state
 * after it, a deadline and the source. TickAsync is called repeatedly from outside and puts the
 * earlier state back once that deadline has passed without a confirm. Answers to changes carry the
 * app's status, polled until it reports settled or the settle timeout runs out.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace ServiceLib;

// Acts on one command, whether it came from v2pnctl or from an AI agent speaking MCP: reads
// it, runs it against the app, and gives back the answer `v2pnctl` prints. Transport-agnostic.
// Every request carries its own source.
public sealed class GardarexControlHandler
{
    private IV2pnControlApp _app;
    private Func<DateTime> _utcNow;
    private Action<string> _log;
    /// <summary>
    /// One permit, so ChangeAsync, ConfirmAsync and the restoring part of TickAsync run strictly
    /// one after another.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Written only while the gate is held, but read without it by Waiting, StatusAsync and
    /// TickAsync's first check; volatile makes those reads see the latest record.
    /// </summary>
    private volatile Pending? _pending;

    public GardarexControlHandler(IV2pnControlApp app, Func<DateTime> utcNow, Action<string> log)
    {
        _app = app;
        _utcNow = utcNow;
        _log = log;
        // Settle defaults: wait up to 20 s, polling every 300 ms. Because these are init
        // properties, an object initializer runs after this constructor and can replace both
        // values.
        SettleTimeout = TimeSpan.FromSeconds(20);
        SettlePoll = TimeSpan.FromMilliseconds(300);
    }

    // Returned when the Settings switch is "Off".
    public static string DisabledMessage(GardarexControlText t) => t.T(
        "Control from the command line is off in Gardarex. To turn it on, open Gardarex: Settings > "
        + "General > Control from the command line and AI, and choose Read only or Control.",
        "Управление из командной строки в Gardarex выключено. Чтобы включить его, откройте "
        + "Gardarex: Настройки → Общие → «Управление из командной строки и ИИ» и выберите "
        + "«Только чтение» или «Управление».");

    // Returned when the switch is "Read only" and the request would change the connection.
    public static string ReadOnlyMessage(GardarexControlText t) => t.T(
        "Gardarex lets the command line only read. To let it change the connection, open Gardarex: "
        + "Settings > General > Control from the command line and AI, and choose Control.",
        "Gardarex разрешает командной строке только чтение. Чтобы она могла менять подключение, "
        + "откройте Gardarex: Настройки → Общие → «Управление из командной строки и ИИ» и "
        + "выберите «Управление».");

    // Added to the answer of a change made with confirmWithin.
    //
    // Names the request that came in: an AI reads its own answer, and "confirm" would mean
    // nothing to it, while a person who typed the command reads "v2pnctl confirm" most easily.
    public static string ConfirmNote(string message, int seconds, string source,
        GardarexControlText t)
    {
        // Only the exact source "mcp" gets the tool-call wording; any other source, including a
        // missing one, gets the command-line wording.
        var mcp = source == "mcp";
        var english = $"{message} "
            + (mcp ? "Call gardarex_confirm" : "Run \"v2pnctl confirm\"")
            + $" within {seconds} s to keep it; otherwise Gardarex puts back what was there "
            + "before.";
        return t.T(english,
            $"{message} Чтобы оставить изменение, "
            + (mcp ? "вызовите gardarex_confirm" : "выполните v2pnctl confirm")
            + $" в течение {seconds} сек, иначе Gardarex вернёт как было.");
    }

    // How long a command waits for the connection to settle before it answers. A test
    // shortens them, the program keeps these.
    public TimeSpan SettleTimeout { get; init; }
    public TimeSpan SettlePoll { get; init; }

    // A change made with confirmWithin is waiting for confirmation.
    public bool Waiting => _pending != null;

    // One framed line to one framed answer: a line that cannot be read comes back as a
    // refusal rather than disappearing into silence. (ru) разобрать строку и ответить одной строкой
    public async Task<string> HandleLineAsync(string line)
    {
        // On an unreadable line Parse returns null and fills refusal, which is sent back as the
        // answer.
        var request = GardarexControlRequest.Parse(line, out var refusal);
        if (request == null)
        {
            _log($"Gardarex control: refused a request ({refusal.ErrorCode})");
            return refusal.ToLine();
        }

        // HandleAsync catches every exception from running the command, so a readable line always
        // gets exactly one answer line.
        return (await HandleAsync(request)).ToLine();
    }

    public async Task<GardarexControlAnswer> HandleAsync(GardarexControlRequest request)
    {
        // Only a command we know becomes part of the log: `command` comes from the file, and
        // anything that can write into it could otherwise bury real lines in noise.
        var command = GardarexControlProtocol.IsKnown(request.Command)
            ? request.Command : "(unknown command)";
        // Normalised only for the log; the raw request.Source is what goes on to ConfirmNote, the
        // pending record and Announce.
        var source = request.Source == "mcp" ? "mcp" : "cli";
        GardarexControlAnswer answer;
        try
        {
            answer = await RunAsync(request);
        }
        catch (Exception exception)
        {
            // Only the exception type reaches the log, while the answer carries its message.
            _log($"Gardarex control: {command} from {source} failed: {exception.GetType().Name}");
            answer = GardarexControlAnswer.Failure(request.Id, "failed", request.Text.T(
                "Gardarex could not do it: " + exception.Message,
                "Gardarex не смог это сделать: " + exception.Message));
        }

        _log($"Gardarex control: {source} {command}: {(answer.Ok ? "done" : answer.ErrorCode)}");
        return answer;
    }

    // Built per answer, never kept: one Text is one interface language, and every run carries
    // its own.
    // (ru) «Gardarex не знает команду {Command}.»
    private static string Unknown(GardarexControlRequest r) => r.Text.T(
        "Gardarex does not know the command " + r.Command + ".",
        "Gardarex не знает команду " + r.Command + ".");

    private async Task<GardarexControlAnswer> RunAsync(GardarexControlRequest r)
    {
        var t = r.Text;
        // Level is read once, so every check below judges the request against the same value.
        var level = _app.Level;
        // The order of checks matters: when control is off, even an unknown command answers
        // "disabled", and an unknown command is reported before any "forbidden".
        if (level == EV2pnControlLevel.Off)
        {
            return GardarexControlAnswer.Failure(r.Id, "disabled", DisabledMessage(t));
        }

        if (!GardarexControlProtocol.IsKnown(r.Command))
        {
            return GardarexControlAnswer.Failure(r.Id, "unknown_command", Unknown(r));
        }

        if (GardarexControlProtocol.ControlCommands.Contains(r.Command)
            && level != EV2pnControlLevel.Control)
        {
            return GardarexControlAnswer.Failure(r.Id, "forbidden", ReadOnlyMessage(t));
        }

        int? revertIn = null;
        if (r.Args["confirmWithin"] is { } confirmNode)
        {
            // Long yields null when the value is not a number, and the range is inclusive: 4 and
            // 3601 are refused, while 5 and 3600 are accepted. A valid number on a command that
            // cannot be reverted, such as status, is refused as well.
            var within = GardarexControlJson.Long(confirmNode);
            if (!GardarexControlProtocol.RevertibleCommands.Contains(r.Command)
                || within is null or < 5 or > 3600)
            {
                // Held without saying why is the opposite of honest: a request that typoed
                // confirmWithin would otherwise change the connection with no watchdog behind it.
                return BadRequest(r, t.T(
                    $"confirmWithin is a number of seconds from {5} to {3600}, for connect, disconnect, use, mode and route.",
                    $"confirmWithin — число секунд от {5} до {3600}, только для connect, disconnect, use, mode и route."));
            }

            // The cast cannot overflow, because the value was just bounded to 3600.
            revertIn = (int)within.Value;
        }

        switch (r.Command)
        {
            case "status":
                return GardarexControlAnswer.Success(r.Id, await StatusAsync());

            case "servers":
            {
                // The country filter is trimmed and upper-cased, so " de " becomes "DE". A blank
                // value is passed on as null.
                var country = GardarexControlJson.String(r.Args["country"])?.Trim().ToUpperInvariant();
                return GardarexControlAnswer.Success(r.Id, await _app.ServersAsync(
                    string.IsNullOrEmpty(country) ? null : country));
            }

            case "subs":
                return GardarexControlAnswer.Success(r.Id, await _app.SubsAsync());

            case "diag":
                return GardarexControlAnswer.Success(r.Id,
                    new JsonObject { ["text"] = await _app.DiagnosticsAsync() });

            case "open":
                await _app.ShowWindowAsync();
                return GardarexControlAnswer.Success(r.Id, new JsonObject
                {
                    ["message"] = t.T("Gardarex's window is shown.", "Окно Gardarex открыто.")
                });

            case "check":
                // A false result from CheckAsync becomes the not_connected refusal instead of a
                // success.
                if (!await _app.CheckAsync())
                {
                    return GardarexControlAnswer.Failure(r.Id, "not_connected", t.T(
                        "Gardarex is not connected, so there is nothing to check.",
                        "Gardarex не подключён, проверять нечего."));
                }

                return GardarexControlAnswer.Success(r.Id, new JsonObject
                {
                    ["message"] = t.T("Checked.", "Проверено."),
                    ["status"] = await StatusAsync()
                });

            case "confirm":
                return await ConfirmAsync(r);

            case "connect":
                return await ChangeAsync(r, revertIn,
                    () => _app.ConnectAsync(t),
                    EV2pnControlNotice.Connected, settle: true);

            case "disconnect":
                // This is true only when the argument reads as boolean true; a missing or
                // non-boolean value passes false to the app.
                var confirmed = GardarexControlJson.Bool(r.Args["confirm"]) == true;
                // Disconnect uses settle: false, so its answer takes one status read with no
                // polling.
                return await ChangeAsync(r, revertIn,
                    () => _app.DisconnectAsync(confirmed, t),
                    EV2pnControlNotice.Disconnected, settle: false);

            case "use":
            {
                var fastest = GardarexControlJson.Bool(r.Args["fastest"]) == true;
                var server = GardarexControlJson.String(r.Args["server"])?.Trim();
                // Exactly one of the two must be given. For example, fastest true with server "x"
                // gives true == true, and fastest false with a blank server gives false == false;
                // both are refused.
                if (fastest == !string.IsNullOrEmpty(server))
                {
                    return BadRequest(r, t.T("use needs either a server (an id or a name) or fastest.",
                        "Для use нужен либо сервер (id или название), либо fastest."));
                }

                // Read the same way as the servers filter, and passed to UseAsync alongside the
                // chosen server or fastest.
                var near = GardarexControlJson.String(r.Args["country"])?.Trim().ToUpperInvariant();
                return await ChangeAsync(r, revertIn,
                    () => _app.UseAsync(server, fastest,
                        string.IsNullOrEmpty(near) ? null : near, t),
                    EV2pnControlNotice.ServerChanged, settle: true);
            }

            case "mode":
            {
                var mode = GardarexControlJson.String(r.Args["mode"]);
                // The match is exact and case-sensitive, so "VPN" is refused.
                if (mode is not ("proxy" or "vpn"))
                {
                    return BadRequest(r, t.T("mode is proxy or vpn.", "mode — это proxy или vpn."));
                }

                return await ChangeAsync(r, revertIn,
                    () => _app.SetModeAsync(mode == "vpn", t),
                    EV2pnControlNotice.ModeChanged, settle: true);
            }

            case "route":
            {
                var route = GardarexControlJson.String(r.Args["route"]);
                // Any other route string, or a missing one, maps to null and is refused below.
                EV2pnPreset? chosen = route switch
                {
                    "ru-direct" => EV2pnPreset.RussiaDirect,
                    "blocked-only" => EV2pnPreset.BlockedOnly,
                    "all" => EV2pnPreset.All,
                    _ => null
                };
                if (chosen is not { } preset)
                {
                    return BadRequest(r,
                        t.T("route is ru-direct, blocked-only or all.",
                            "route — это ru-direct, blocked-only или all."));
                }

                return await ChangeAsync(r, revertIn,
                    () => _app.SetRouteAsync(preset, t),
                    EV2pnControlNotice.RouteChanged, settle: true);
            }

            default:
                return GardarexControlAnswer.Failure(r.Id, "unknown_command", Unknown(r));
        }
    }

    private static GardarexControlAnswer BadRequest(GardarexControlRequest r, string message)
        => GardarexControlAnswer.Failure(r.Id, "bad_request", message);

    // Every change the serialization promises: only one runs at a time, and every restore a
    // watchdog makes goes through this same gate, so a late watchdog cannot reconnect after a
    // subsequent disconnect. The status itself is read outside the gate. What moves inside the
    // gate are the comparison that decides whether the answer gets held at all, reading the
    // state around the change, performing it, recording the pending set and reading the state
    // again.
    // The pending set is recorded here, as part of the same change, and not after it.
    // (ru) выполнить и записать отложенный откат
    private async Task<GardarexControlAnswer> ChangeAsync(GardarexControlRequest r, int? within,
        Func<Task<GardarexControlResult>> change, EV2pnControlNotice notice, bool settle)
    {
        // Set only when this call records a pending change. It is used after the gate is released
        // to decide whether the answer gets the confirm note.
        var waiting = false;
        await _gate.WaitAsync();
        GardarexControlResult result;
        GardarexControlState? after;
        try
        {
            // A change that joins one that is still inside its window rebuilds that window
            // from what was there when it first happened, so a chain of confirmWithin changes
            // can never keep a connection the person never agreed to.
            var before = within is null
                ? null
                : _pending?.Before ?? await _app.CaptureAsync();

            // The change runs while the gate is held. A failure returns at once, leaving _pending
            // untouched, and the finally block still releases the gate.
            result = await change();
            if (!result.Ok)
            {
                return GardarexControlAnswer.Failure(r.Id, result.Code ?? "failed", result.Message);
            }

            // A request that asks for no confirmation withdraws any that was waiting; a failed
            // one does not.
            if (within is null)
            {
                // This clears a waiting confirmation even when this change altered nothing.
                _pending = null;
            }

            // A command that does not move the connection keeps the cheap answer.
            after = result.Changed ? await _app.CaptureAsync() : null;

            // A request that changed nothing and found nothing pending gets no watchdog. When one
            // is recorded, the deadline restarts from now: a 60 s change followed at t=50 by a 10
            // s change ends at t=60.
            if (within is { } seconds && (result.Changed || _pending != null))
            {
                // A request joins the original baseline even when it does not change anything
                // itself.
                // (ru) записать текущее состояние как ожидающее подтверждения
                _pending = new Pending(before!, after ?? await _app.CaptureAsync(),
                    _utcNow().AddSeconds(seconds), r.Source);
                waiting = true;
            }

            if (result.Changed)
            {
                // Announced only for a real change, and still inside the gate, so notices come out
                // in the same order as the changes.
                _app.Announce(notice, r.Source, result.Detail);
            }
        }
        finally
        {
            _gate.Release();
        }

        // From here on, only the answer is built. Status polling happens after the gate is
        // released, so a slow settle does not hold up other changes or the watchdog.
        var data = new JsonObject { ["message"] = result.Message };
        if (waiting && within is { } held)
        {
            data["confirmWithin"] = held;
            // The note asks for a confirmation only when one is actually waiting.
            data["message"] = ConfirmNote(result.Message, held, r.Source, r.Text);
        }

        // The status is polled only when the connection actually moved and the command asked for
        // settling.
        var status = settle && result.Changed ? await SettledStatusAsync() : await StatusAsync();

        // A connection that holds but whose core did not come up means the command did not
        // really succeed: say so instead of answering with a calm success.
        if (settle && after is { Connected: true } && CoreDidNotStart(status))
        {
            return GardarexControlAnswer.Failure(r.Id, "core_failed",
                CoreFailedMessage(result.Message, status, waiting ? within : null, r.Text));
        }

        data["status"] = status;
        return GardarexControlAnswer.Success(r.Id, data);
    }

    // kill-switch is Gardarex's own answer to failed-to-start, not a fourth kind of it: the truth
    // is that the core did not start, and the message has to stop the caller from retrying a
    // connect that "succeeded". (ru) core-failed / core-stopped / kill-switch
    private static bool CoreDidNotStart(JsonObject status)
    {
        var verdict = GardarexControlJson.String(status["verdict"]);
        return verdict is "core-failed" or "core-stopped" or "kill-switch";
    }

    private static string CoreFailedMessage(string done, JsonObject status, int? revertIn,
        GardarexControlText t)
    {
        var killSwitch =
            GardarexControlJson.String(status["verdict"]) == "kill-switch";
        // When Describe returns null, the message simply goes without the parenthesised reason.
        var reason = GardarexCoreError.Describe(GardarexControlJson.String(status["failureReason"]), t);
        var detail = reason != null ? " (" + reason + ")" : string.Empty;
        var main = killSwitch
            ? t.T(done + " But the core did not start" + detail + ": the kill switch keeps the"
                + " internet closed.",
                done + " Но ядро не запустилось" + detail + ": kill switch держит интернет"
                + " закрытым.")
            : t.T(done + " But the core did not start" + detail + ", so Gardarex is not"
                + " connected.",
                done + " Но ядро не запустилось" + detail + ", поэтому Gardarex не подключён.");
        if (revertIn is not { } seconds)
        {
            return main;
        }

        return main + t.T($" Gardarex puts back what was there before within {seconds} s.",
            $" Gardarex вернёт как было в течение {seconds} сек.");
    }

    // Keeps the connection that is waiting, under the same gate as every change.
    // (ru) подтвердить ожидающее изменение
    private async Task<GardarexControlAnswer> ConfirmAsync(GardarexControlRequest r)
    {
        await _gate.WaitAsync();
        bool had;
        try
        {
            // Checking and clearing under the gate keeps a confirm from landing between the
            // watchdog's deadline check and its restore. Confirming when nothing waits is still a
            // success, with confirmed false.
            had = _pending != null;
            _pending = null;
        }
        finally
        {
            _gate.Release();
        }

        return GardarexControlAnswer.Success(r.Id, new JsonObject
        {
            ["confirmed"] = had,
            ["message"] = had
                ? r.Text.T("Kept: Gardarex will not put the change back.",
                    "Изменение оставлено: Gardarex не будет его возвращать.")
                : r.Text.T("Nothing was waiting for a confirmation.",
                    "Подтверждать нечего.")
        });
    }

    // One watchdog cycle. (ru) проверить закончившийся срок и вернуть как было
    public async Task TickAsync()
    {
        // A lock-free first look keeps the common tick, with nothing due, from touching the gate.
        var pending = _pending;
        if (pending is null || _utcNow() < pending.Deadline)
        {
            return;
        }

        await _gate.WaitAsync();
        try
        {
            // Checked again under the gate, because a confirm or a new change may have cleared or
            // replaced the record while this tick waited.
            if (_pending is not { } due || _utcNow() < due.Deadline)
            {
                return;
            }

            // The record is cleared before restoring, so a restore that throws is not tried again
            // on the next tick.
            _pending = null;
            // When the current state differs from the state recorded after the change, as
            // ChangedBySomeoneSince judges it, that later change is kept and nothing is restored.
            if ((await _app.CaptureAsync()).ChangedBySomeoneSince(due.After))
            {
                _log("Gardarex control: a change was not confirmed, but the connection was changed"
                    + " again since; it is left as it is");
                return;
            }

            _log("Gardarex control: a change from " + due.Source
                + " was not confirmed in time; putting back the connection as it was");
            await _app.RestoreAsync(due.Before);
            _app.Announce(EV2pnControlNotice.Reverted, due.Source, null);
        }
        catch (Exception exception)
        {
            // Failures are only logged, never rethrown, so the caller's watchdog loop keeps
            // running. The early returns above still pass through finally and release the gate.
            _log("Gardarex control: putting the connection back failed: " + exception.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    // The status the app gives, with the wait attached while one is on. (ru) статус и ожидание подтверждения
    private async Task<JsonObject> StatusAsync()
    {
        var status = await _app.StatusAsync();
        var pending = _pending;
        if (pending != null)
        {
            // The time left is rounded up and floored at zero: 2.3 s left shows 3, and a passed
            // deadline shows 0 until a tick clears the record.
            var secondsLeft = Math.Max(0,
                (int)Math.Ceiling((pending.Deadline - _utcNow()).TotalSeconds));
            // This adds the wait to the object the app returned, rather than to a copy.
            status["pendingConfirm"] = new JsonObject { ["secondsLeft"] = secondsLeft };
        }
        return status;
    }

    // The status once it no longer reports being unsettled, within the bound.
    private async Task<JsonObject> SettledStatusAsync()
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            var status = await StatusAsync();
            // A missing or non-boolean "settled" counts as settled. At least one read always
            // happens. Past the timeout, the last, possibly unsettled, status is returned, so the
            // worst case is about SettleTimeout plus one poll and one status read.
            if (GardarexControlJson.Bool(status["settled"]) != false
                || waited.Elapsed >= SettleTimeout)
            {
                return status;
            }

            await Task.Delay(SettlePoll);
        }
    }

    /// <summary>
    /// Before is what a restore puts back, After is the state right after the latest held change,
    /// Deadline is in UTC from _utcNow, and Source is used for the log and the Reverted notice.
    /// </summary>
    private sealed record Pending(
        GardarexControlState Before,
        GardarexControlState After,
        DateTime Deadline,
        string Source);
}
