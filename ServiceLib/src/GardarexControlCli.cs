/*
 * Turns v2pnctl's arguments into a command name plus a JSON object of arguments for the running
 * Gardarex, and turns Gardarex's answers back into text a person can read. Language picks English or
 * Russian once. Parse and Format then take the same GardarexControlText, so error messages, help and
 * tables all come out in that language. Parse works in two passes: first it sorts flags from plain
 * words, then it checks the command and its flags against each other. Format sends each answer to
 * the matching table or status formatter, and all of these share Ago, Days and Table.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>
/// v2pnctl talks to a running copy of Gardarex, so it and the program must agree word for
/// word on what a command is called; <see cref="GardarexControlProtocol"/> is that agreement.
/// </summary>
public static class GardarexControlCli
{
    /// <summary>
    /// Parse answers help and version on its own, before any check against GardarexControlProtocol. Mcp
    /// is let through even though GardarexControlProtocol.IsKnown does not list it.
    /// </summary>
    public const string Help = "help";
    public const string VersionCommand = "version";
    public const string Mcp = "mcp";

    /// <summary>Forces a language regardless of the system's: "ru" or "en".</summary>
    public const string LanguageVariable = "GARDAREX_LANG";

    // The primary language id of Russian within a Windows UI language id.
    private const int WindowsRussian = 0x19;

    /// <summary>
    /// v2pnctl's own language: the system's, or the value that forces it. Windows keeps
    /// the console in the oem codepage, so the locale variables say nothing there; once
    /// that codepage can show Cyrillic, the decision comes from the Windows UI language.
    /// </summary>
    public static GardarexControlText Language(string? gardarexLang, bool windows, int windowsUiLanguage,
        string? lcAll, string? lcMessages, string? lang, bool consoleShowsCyrillic = true)
    {
        // GARDAREX_LANG wins over everything else, even a console that cannot show Cyrillic.
        // Surrounding spaces are trimmed, and an empty or blank value counts as not set.
        var forced = gardarexLang?.Trim();
        if (!string.IsNullOrEmpty(forced)) return GardarexControlText.Of(forced);
        // This check comes before the Windows one, so a Russian Windows whose console codepage
        // lacks Cyrillic still gets English rather than unreadable text.
        if (!consoleShowsCyrillic) return GardarexControlText.English;
        if (windows)
        {
            // The mask keeps the low ten bits, which is where a Windows language id keeps its
            // primary language. Every Russian sublanguage therefore matches, and any other
            // language falls back to English.
            return (windowsUiLanguage & 0x3ff) == WindowsRussian
                ? GardarexControlText.Russian : GardarexControlText.English;
        }

        // This takes the first non-blank of LC_ALL, LC_MESSAGES and LANG, in the POSIX order of
        // precedence. It passes null when all three are blank, and GardarexControlText.Of decides what
        // each value means.
        return GardarexControlText.Of(new[] { lcAll, lcMessages, lang }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)));
    }

    /// <summary>
    /// The English and Russian texts mirror each other section by section, and Usage chooses
    /// between them only by language. A command or exit code added to one belongs in the other too.
    /// </summary>
    private const string UsageEn =
        """
        v2pnctl: control Gardarex from a terminal or an AI assistant.

        Usage: v2pnctl [--instance <folder>] [--json] <command> [arguments]

        Reading:
          status                         Connected or not, the server, the mode, the route, the last check
          servers [--country XX]         The servers: name, country, last delay, favourite (no addresses)
          subs                           The subscriptions: name, last update, expiry, traffic (no links)
          check                          Check the connection again
          diag                           The diagnostics report
          open                           Show Gardarex's window

        Changing (Settings > General > Control from the command line and AI > Control):
          connect                        Connect with the chosen server, mode and route
          disconnect [--confirm]         Disconnect. --confirm is required when the Kill Switch is enabled
          use <name or id>               Choose a server; a connected Gardarex switches to it at once
          use --fastest [--country XX]   Test the servers and choose the quickest
          mode proxy|vpn                 Proxy mode or VPN mode
          route ru-direct|blocked-only|all
                                         Russian sites directly / only blocked sites through the server / everything
          confirm                        Keep a change made with --confirm-within

          --confirm-within <seconds>     With connect, disconnect, use, mode and route: Gardarex puts the change back
                                         by itself unless "v2pnctl confirm" comes in time. For a change that may
                                         cut off your own connection.

          mcp                            Run as an MCP server on standard input and output, for AI assistants

        Options:
          --instance <folder>            The copy of Gardarex to talk to (or GARDAREX_INSTANCE); by default the one
                                         v2pnctl came with
          --json                         Print Gardarex's answer as JSON

        Language: the system's. GARDAREX_LANG=en answers in English, GARDAREX_LANG=ru in Russian. MCP and --json are
        always in English.

        Exit codes: 0 done, 1 error, 2 needs a confirmation on the screen, 3 Gardarex is not running and could not
        be started, 4 not allowed by Gardarex's settings.
        """;

    private const string UsageRu =
        """
        v2pnctl: управление Gardarex из терминала и ИИ-ассистентов.

        Запуск: v2pnctl [--instance <папка>] [--json] <команда> [аргументы]

        Чтение:
          status                         Подключено или нет, сервер, режим, маршрут, последняя проверка
          servers [--country XX]         Серверы: название, страна, последний пинг, избранное (без адресов)
          subs                           Подписки: название, обновление, срок, трафик (без ссылок)
          check                          Проверить подключение ещё раз
          diag                           Диагностика для поддержки
          open                           Показать окно Gardarex

        Изменение (Настройки → Общие → «Управление из командной строки и ИИ» → «Управление»):
          connect                        Подключиться с выбранными сервером, режимом и маршрутом
          disconnect [--confirm]         Отключиться. При включённом Kill Switch нужен --confirm
          use <название или id>          Выбрать сервер; подключённый Gardarex сразу переключится на него
          use --fastest [--country XX]   Проверить серверы и выбрать самый быстрый
          mode proxy|vpn                 Режим прокси или режим VPN
          route ru-direct|blocked-only|all
                                         Российские сайты напрямую / только заблокированное / всё через VPN
          confirm                        Оставить изменение, сделанное с --confirm-within

          --confirm-within <секунды>     С connect, disconnect, use, mode и route: Gardarex сам вернёт как было,
                                         если «v2pnctl confirm» не придёт вовремя. Для изменения, которое
                                         может оборвать ваше же подключение.

          mcp                            Работать MCP-сервером для ИИ-ассистентов на стандартных вводе и выводе

        Параметры:
          --instance <папка>             С какой копией Gardarex работать (или GARDAREX_INSTANCE); по умолчанию с той,
                                         вместе с которой пришёл v2pnctl
          --json                         Вывести ответ Gardarex как JSON

        Язык: как в системе. GARDAREX_LANG=en — по-английски, GARDAREX_LANG=ru — по-русски. MCP и --json всегда
        по-английски.

        Коды выхода: 0 — готово, 1 — ошибка, 2 — нужно подтверждение на экране, 3 — Gardarex не запущен и запустить
        его не удалось, 4 — не разрешено настройками Gardarex.
        """;

    /// <summary>
    /// Returns the Russian text only when t.Ru is set, otherwise the English.
    /// </summary>
    public static string Usage(GardarexControlText t = default) => t.Ru ? UsageRu : UsageEn;

    /// <summary>
    /// Flags may stand anywhere among the words, so "v2pnctl --json status" and "v2pnctl status
    /// --json" parse the same. On any error the result is the help command, error holds the
    /// message, and instance and json keep whatever was read before the error.
    /// </summary>
    public static GardarexCtlCommandLine Parse(IReadOnlyList<string> argv, out string? error, GardarexControlText t = default)
    {
        error = null;
        string? instance = null;
        string? country = null;
        int? confirmWithin = null;
        var fastest = false;
        var json = false;
        var confirm = false;
        var words = new List<string>();

        // The local function reads instance and json when it is called, not when it is declared.
        // An early return therefore carries the options gathered up to that point.
        GardarexCtlCommandLine Empty() => new GardarexCtlCommandLine(Help, new JsonObject(), instance, json);

        for (var i = 0; i < argv.Count; i++)
        {
            var arg = argv[i];
            // --name=value is the same flag, so split it out before the comparison.
            string? inline = null;
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                // The '=' must come after at least one letter of the name. "--mode=x" splits into
                // "--mode" and "x", while "--=x" stays whole and later counts as an unknown
                // option.
                var equals = arg.IndexOf('=');
                if (equals > 2)
                {
                    inline = arg[(equals + 1)..];
                    arg = arg[..equals];
                }
            }

            // A value comes from "--name=value" if one was given, otherwise from the next
            // argument. In the second case i moves forward, so the loop does not read that
            // argument again as a word. At the end of argv it returns null, which each caller
            // treats as a missing value.
            string? Value()
            {
                if (inline != null) return inline;
                return i + 1 < argv.Count ? argv[++i] : null;
            }

            switch (arg)
            {
                case "--instance":
                    instance = Value();
                    if (string.IsNullOrWhiteSpace(instance))
                    {
                        error = t.T("--instance needs a folder.", "После --instance нужна папка.");
                        return Empty();
                    }
                    break;
                case "--country":
                    // The code is trimmed and upper-cased before the check, so " de " becomes
                    // "DE". A missing value, "DEU" or "D1" all fail, because exactly two letters
                    // from A to Z are required.
                    country = Value()?.Trim().ToUpperInvariant();
                    if (country is not { Length: 2 } || country.Any(c => c is < 'A' or > 'Z'))
                    {
                        error = t.T("--country needs a two-letter country code, such as DE.", "После --country нужен двухбуквенный код страны, например DE.");
                        return Empty();
                    }
                    break;
                case "--confirm-within":
                    // The range 5 to 3600 is inclusive. "60" passes, while "4", "3601" and "abc"
                    // all return the same error.
                    if (!int.TryParse(Value(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                            out var seconds) || seconds is < 5 or > 3600)
                    {
                        error = t.T($"--confirm-within needs a number of seconds from {5} to {3600}.", $"После --confirm-within нужно число секунд от {5} до {3600}.");
                        return Empty();
                    }
                    confirmWithin = seconds;
                    break;
                case "--fastest":
                    fastest = true;
                    break;
                // With an inline value, as in "--confirm=yes", this case does not match. The
                // argument then falls to the default case and is reported as an unknown option.
                case "--confirm" when inline == null:
                    confirm = true;
                    break;
                case "--json":
                    json = true;
                    break;
                case "--help" or "-h" or "-?" or "/?":
                    // Help goes in front of the words so it becomes the command. "v2pnctl use
                    // --help" then prints help, and the words after it are ignored.
                    words.Insert(0, Help);
                    break;
                case "--version":
                    words.Insert(0, VersionCommand);
                    break;
                default:
                    // A lone "--" or a single-dash argument is not a flag here. It is kept as a
                    // word, exactly as typed.
                    if (arg.StartsWith("--", StringComparison.Ordinal) && arg.Length > 2)
                    {
                        error = t.T("Unknown option " + arg + ".", "Неизвестный параметр " + arg + ".");
                        return Empty();
                    }
                    words.Add(argv[i]);
                    break;
            }
        }

        if (words.Count == 0) words.Add(Help);
        // Only the command is lowercased for matching. Error messages still quote words[0] as the
        // user typed it.
        var command = words[0].ToLowerInvariant();
        var rest = words.Skip(1).ToList();
        var args = new JsonObject();

        if (command is Help or VersionCommand)
        {
            return new GardarexCtlCommandLine(command, args, instance, json);
        }

        // Flag checks come after the command is known to exist, so an unknown command is reported
        // first, even when its flags would also be wrong.
        if (!GardarexControlProtocol.IsKnown(command) && command != Mcp)
        {
            error = t.T("Unknown command " + words[0] + ". Run \"v2pnctl help\" for the list.", "Неизвестная команда " + words[0] + ". Список команд: v2pnctl help.");
            return Empty();
        }

        if (confirmWithin != null && !GardarexControlProtocol.RevertibleCommands.Contains(command))
        {
            error = t.T("--confirm-within goes only with connect, disconnect, use, mode and route.", "--confirm-within работает только с connect, disconnect, use, mode и route.");
            return Empty();
        }

        if (confirm && command != "disconnect")
        {
            error = t.T("--confirm goes only with disconnect.", "--confirm работает только с disconnect.");
            return Empty();
        }
        if (fastest && command != "use")
        {
            error = t.T("--fastest goes only with use.", "--fastest работает только с use.");
            return Empty();
        }
        // --country is allowed with servers, and with use only when --fastest is also given. "use
        // --country DE Berlin" is rejected here.
        if (country != null && command != "servers" && !(command == "use" && fastest))
        {
            error = t.T("--country goes only with servers and use --fastest.", "--country работает только с servers и use --fastest.");
            return Empty();
        }

        switch (command)
        {
            case "servers":
                if (rest.Count > 0)
                {
                    error = t.T("servers takes no words; filter with --country XX.", "Команде servers аргументы не нужны; страну задаёт --country XX.");
                    return Empty();
                }
                if (country != null) args["country"] = country;
                break;
            case "use":
                // Exactly one of a name or --fastest; the program checks the rest.
                if (fastest == (rest.Count > 0))
                {
                    error = t.T("use needs a server's name or id, or --fastest.", "После use нужно название или id сервера либо --fastest.");
                    return Empty();
                }
                if (fastest)
                {
                    args["fastest"] = true;
                    if (country != null) args["country"] = country;
                }
                else args["server"] = string.Join(' ', rest);
                break;
            case "mode":
                if (rest.Count != 1 || rest[0].ToLowerInvariant() is not ("proxy" or "vpn"))
                {
                    error = t.T("mode needs proxy or vpn.", "После mode нужно proxy или vpn.");
                    return Empty();
                }
                args["mode"] = rest[0].ToLowerInvariant();
                break;
            case "route":
                // Valid routes are the Wire names of GardarexControlProtocol.Routes, compared with the
                // argument in lower case. So "ALL" is accepted and sent as "all".
                if (rest.Count != 1 || !GardarexControlProtocol.Routes.Any(r => r.Wire == rest[0].ToLowerInvariant()))
                {
                    error = t.T("route needs ru-direct, blocked-only or all.", "После route нужно ru-direct, blocked-only или all.");
                    return Empty();
                }
                args["route"] = rest[0].ToLowerInvariant();
                break;
            // All other commands, including connect, status and mcp, take no words.
            default:
                if (rest.Count > 0)
                {
                    error = t.T(command + " takes no words.", "Команде " + command + " аргументы не нужны.");
                    return Empty();
                }
                break;
        }

        // These flags were already checked against the command above, so they can be added for any
        // command that reached this point.
        if (confirmWithin is { } withinSeconds) args["confirmWithin"] = withinSeconds;
        if (confirm) args["confirm"] = true;
        return new GardarexCtlCommandLine(command, args, instance, json);
    }

    /// <summary>
    /// The answer a person reads when no --json was asked for.
    /// </summary>
    public static string Format(string command, GardarexControlAnswer answer, DateTime nowUtc, GardarexControlText t = default)
    {
        // For a failed answer, the error message comes first, then the error code, and only then a
        // generic "Failed.".
        if (!answer.Ok)
        {
            // The program's message reaches the person word for word.
            return answer.ErrorMessage ?? answer.ErrorCode ?? t.T("Failed.", "Не получилось.");
        }

        var data = answer.Data;
        // The when guards mean a status or list answer of an unexpected JSON shape falls to the
        // default case. That case prints only a message and any nested status.
        switch (command)
        {
            case "status" when data is JsonObject status:
                return FormatStatus(status, nowUtc, t);
            case "servers" when data is JsonArray servers:
                return FormatServers(servers, t);
            case "subs" when data is JsonArray subs:
                return FormatSubs(subs, nowUtc, t);
            case "diag":
                // The diagnostics report is printed as Gardarex sent it; a missing text gives an empty
                // string.
                return GardarexControlJson.String(data?["text"]) ?? string.Empty;
            default:
            {
                var sb = new StringBuilder();
                var message = GardarexControlJson.String(data?["message"]);
                if (!string.IsNullOrEmpty(message)) sb.AppendLine(message);
                // Changing commands may send back the status after the change, and it is printed
                // below their message in the same form as "v2pnctl status".
                if (data?["status"] is JsonObject state) sb.AppendLine(FormatStatus(state, nowUtc, t));
                return sb.ToString().TrimEnd();
            }
        }
    }

    /// <summary>
    /// The verdict on the connection, in words.
    /// </summary>
    private static string Verdict(string? verdict, GardarexControlText t) => verdict switch
    {
        "kill-switch" => t.T("Off: the connection fell, and the kill switch keeps the internet closed", "Отключено: соединение оборвалось, и kill switch держит интернет закрытым"),
        "core-stopped" => t.T("Off: the core kept stopping, and Gardarex gave up restarting it", "Отключено: ядро раз за разом останавливалось, и Gardarex перестал его перезапускать"),
        "core-failed" => t.T("Off: the core did not start", "Отключено: ядро не запустилось"),
        "off" => t.T("Off", "Отключено"),
        "reconnecting" => t.T("Reconnecting", "Переподключение"),
        "connecting" => t.T("Connecting", "Подключение"),
        "checking" => t.T("Checking the connection", "Проверка соединения"),
        "local-only" => t.T("On, the local proxy port only", "Подключено, только локальный порт"),
        "vpn-connected" => t.T("Connected in VPN mode", "Подключено в режиме VPN"),
        "proxy-connected" => t.T("Connected in proxy mode", "Подключено в режиме прокси"),
        "check-problem" => t.T("On, but the check of the connection did not pass", "Подключено, но проверка соединения не прошла"),
        _ => verdict ?? t.T("Unknown", "Неизвестно"),
    };

    private static string CheckState(string? state, long? httpStatus, GardarexControlText t)
    {
        // English prints the raw state name as sent. Only Russian translates it, and states it
        // does not know pass through unchanged.
        if (!t.Ru) return state ?? string.Empty;
        return state switch
        {
            "Available" => "работает",
            "Checking" => "идёт",
            "Unchecked" => "не проверено",
            "Unsupported" => "недоступна для этой конфигурации",
            "UnexpectedStatus" => httpStatus is { } code ? $"проверочный сайт вернул HTTP {code}" : "проверочный сайт ответил неожиданно",
            "Redirected" => "проверочный сайт перенаправил запрос",
            "TimedOut" => "истекло время проверки",
            "Unreachable" => "проверочный сайт недоступен",
            "NoResponse" => "сервер не отвечает",
            _ => state ?? string.Empty
        };
    }

    public static string FormatStatus(JsonObject status, DateTime nowUtc, GardarexControlText t = default)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Verdict(GardarexControlJson.String(status["verdict"]), t));

        // Any mode other than "vpn", including a missing one, is shown as proxy.
        var mode = GardarexControlJson.String(status["mode"]) == "vpn"
            ? "VPN"
            : t.T("proxy", "прокси");
        if (status["server"] is JsonObject server)
        {
            var country = GardarexControlJson.String(server["country"]);
            // A server without a country shows only its name, for example "Server: Berlin" instead
            // of "Server: Berlin (DE)".
            sb.AppendLine($"{t.T("Server", "Сервер")}: {GardarexControlJson.String(server["name"])}{(country != null ? " (" + country + ")" : string.Empty)}");
        }
        else sb.AppendLine(t.T("Server: none chosen", "Сервер: не выбран"));
        sb.AppendLine($"{t.T("Mode", "Режим")}: {mode}");
        sb.AppendLine($"{t.T("Route", "Маршрут")}: {RouteName(GardarexControlJson.String(status["route"]), t)}");

        if (status["check"] is JsonObject check)
        {
            // The pieces are added only when present. A full line reads like "Check: Available,
            // 120 ms, 3 min ago", and a missing time simply leaves off the last part.
            var line = t.T("Check", "Проверка") + ": " + CheckState(
                    GardarexControlJson.String(check["state"]), GardarexControlJson.Long(check["httpStatus"]), t);
            if (GardarexControlJson.Long(check["ms"]) is { } ms) line += $", {ms} {t.T("ms", "мс")}";
            // A time with no offset is taken as UTC, and one with an offset is converted to UTC.
            // Either way it can be subtracted from nowUtc.
            if (GardarexControlJson.String(check["at"]) is { } at &&
                DateTime.TryParse(at, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when))
            {
                line += ", " + Ago(nowUtc - when, t);
            }
            sb.AppendLine(line);
        }

        if (status["pendingConfirm"] is JsonObject pending)
        {
            // A missing secondsLeft prints as an empty gap in the sentence, not as zero.
            var left = GardarexControlJson.Long(pending["secondsLeft"]);
            sb.AppendLine(t.T($"Waiting for \"v2pnctl confirm\": {left} s left, then Gardarex puts the change back",
                $"Ждёт подтверждения (v2pnctl confirm): осталось {left} сек, потом Gardarex вернёт как было"));
        }

        // TrimEnd drops the newline left by the last AppendLine, so callers get no trailing blank
        // line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// A missing or unrecognised route shows as "none".
    /// </summary>
    private static string RouteName(string? route, GardarexControlText t) => route switch
    {
        "ru-direct" => t.T("Russian sites directly (ru-direct)", "Российские сайты напрямую (ru-direct)"),
        "blocked-only" => t.T("only blocked sites through the server (blocked-only)", "Только заблокированное (blocked-only)"),
        "all" => t.T("everything through the server (all)", "Всё через VPN (all)"),
        "custom" => t.T("a rule set of your own", "Свои правила"),
        _ => t.T("none", "не выбран"),
    };

    /// <summary>
    /// How long ago: "just now" for a few seconds, then seconds, minutes, hours and days.
    /// </summary>
    private static string Ago(TimeSpan span, GardarexControlText t)
    {
        // A time in the future gives a negative span and also counts as "just now". For example,
        // 90 s gives TotalMinutes of 1.5, which prints "1 min ago". Hours go up to 47, so 47 h
        // prints "47 h ago", and 50 h prints "2 days ago".
        if (span.TotalSeconds < 5) return t.T("just now", "только что");
        if (span.TotalMinutes < 1) return t.T($"{(int)span.TotalSeconds} s ago", $"{(int)span.TotalSeconds} сек назад");
        if (span.TotalHours < 1) return t.T($"{(int)span.TotalMinutes} min ago", $"{(int)span.TotalMinutes} мин назад");
        if (span.TotalDays < 2) return t.T($"{(int)span.TotalHours} h ago", $"{(int)span.TotalHours} ч назад");
        return t.T($"{(int)span.TotalDays} days ago", Days((int)span.TotalDays) + " назад");
    }

    private static string Days(int n)
    {
        // The three forms go to GardarexControlText.Plural in the order Russian needs: for one, for a
        // few, and for many.
        return $"{n} {GardarexControlText.Plural(n, "день", "дня", "дней")}";
    }

    public static string FormatServers(JsonArray servers, GardarexControlText t = default)
    {
        // The first row is always the header, so Table never receives an empty list.
        if (servers.Count == 0) return t.T("No servers.", "Серверов нет.");
        var rows = new List<string[]> { t.Ru
            ? [" ", "СТРАНА", "ПИНГ", "ИЗБР.", "НАЗВАНИЕ", "ID"]
            : [" ", "COUNTRY", "DELAY", "FAV", "NAME", "ID"] };
        // Entries that are not JSON objects are skipped.
        foreach (var node in servers.OfType<JsonObject>())
        {
            // A measured delay wins. Failing that, a failed test shows as failed, and an untested
            // server shows "-".
            var delay = GardarexControlJson.Long(node["delayMs"]) is { } ms ? $"{ms} {t.T("ms", "мс")}"
                : GardarexControlJson.String(node["test"]) == "failed" ? t.T("failed", "нет ответа") : "-";
            // ">" marks the server in use and "*" a favourite. The id comes last so that Table
            // leaves it unpadded.
            rows.Add([
                GardarexControlJson.Bool(node["active"]) == true ? ">" : " ",
                GardarexControlJson.String(node["country"]) ?? "-",
                delay,
                GardarexControlJson.Bool(node["favorite"]) == true ? "*" : "",
                GardarexControlJson.String(node["name"]) ?? string.Empty,
                GardarexControlJson.String(node["id"]) ?? string.Empty
            ]);
        }
        return Table(rows);
    }

    // A subscription's last-update outcome, in words.
    private static string SubResult(string result, GardarexControlText t) => t.Ru ? result switch
    {
        "Ok" => "успешно",
        "Unreachable" => "сайт недоступен",
        "Empty" => "серверов не прислали",
        "Invalid" => "это не подписка",
        "Failed" => "не обновилась",
        "DeviceLimit" => "лимит устройств",
        "DeviceNotAccepted" => "устройство не принято",
        _ => result
    } : result;

    public static string FormatSubs(JsonArray subs, DateTime nowUtc, GardarexControlText t = default)
    {
        // As with servers, the header row goes first and entries that are not objects are skipped.
        if (subs.Count == 0) return t.T("No subscriptions.", "Подписок нет.");
        var rows = new List<string[]> { t.Ru
            ? ["НАЗВАНИЕ", "СЕРВЕРОВ", "ОБНОВЛЕНА", "СРОК", "ТРАФИК"]
            : ["NAME", "SERVERS", "UPDATED", "EXPIRES", "TRAFFIC"] };
        foreach (var node in subs.OfType<JsonObject>())
        {
            string updated;
            if (GardarexControlJson.String(node["updated"]) is { } at &&
                DateTime.TryParse(at, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when))
            {
                updated = Ago(nowUtc - when, t);
            }
            else updated = t.T("never", "не обновлялась");
            // "None" means no update was tried, so it gets no outcome in parentheses.
            if (GardarexControlJson.String(node["lastResult"]) is { } result and not "None")
                updated += " (" + SubResult(result, t) + ")";

            var expires = "-";
            if (GardarexControlJson.String(node["expires"]) is { } end &&
                DateTime.TryParse(end, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
            {
                // Days are cut toward zero. An expiry 36 h away shows "in 1 days", and one 10 h
                // away shows "in 0 days". A date already passed shows "expired".
                var days = (int)(date - nowUtc).TotalDays;
                expires = date < nowUtc ? t.T("expired", "истекла") : t.T($"in {days} days", "через " + Days(days));
            }

            // A missing count is taken as zero. With a total, the cell reads "used of total GB".
            // With only usage, it reads "X GB used". With neither, it shows "-".
            var total = GardarexControlJson.Long(node["trafficTotalBytes"]) ?? 0;
            var used = GardarexControlJson.Long(node["trafficUsedBytes"]) ?? 0;
            var traffic = total > 0 ? t.T(Gb(used, t) + " of " + Gb(total, t) + " GB", Gb(used, t) + " из " + Gb(total, t) + " ГБ")
                : used > 0 ? t.T(Gb(used, t) + " GB used", "израсходовано " + Gb(used, t) + " ГБ") : "-";

            rows.Add([
                GardarexControlJson.String(node["name"]) ?? string.Empty,
                (GardarexControlJson.Long(node["servers"]) ?? 0).ToString(CultureInfo.InvariantCulture),
                updated, expires, traffic
            ]);
        }
        return Table(rows);
    }

    private static string Gb(long bytes, GardarexControlText t)
    {
        // Bytes are divided by 2^30 and shown with at most one decimal place. 1610612736 bytes
        // gives "1.5", and zero gives "0".
        var v = (bytes / (1024.0 * 1024 * 1024)).ToString("0.#", CultureInfo.InvariantCulture);
        // In Russian the decimal point becomes a comma, so the same value reads "1,5".
        return t.Ru ? v.Replace('.', ',') : v;
    }

    private static string Table(List<string[]> rows)
    {
        // The column widths are the longest cell in each; the last column keeps no
        // padding, so the lines end without trailing spaces.
        int[] widths = new int[rows[0].Length];
        foreach (var row in rows)
            for (var i = 0; i < row.Length; i++)
                widths[i] = Math.Max(widths[i], row[i].Length);

        var sb = new StringBuilder();
        foreach (var row in rows)
            sb.AppendLine(string.Join("  ", row.Select((cell, i) => i == row.Length - 1 ? cell : cell.PadRight(widths[i]))).TrimEnd());
        return sb.ToString().TrimEnd();
    }
}
