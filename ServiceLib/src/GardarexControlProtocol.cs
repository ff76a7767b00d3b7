/*
 * Defines the wire format of a line-based JSON control channel and where it listens. A client
 * builds a GardarexControlRequest and sends its ToLine; the core rebuilds it with
 * GardarexControlRequest.Parse, which either returns the request or fills a refusal. The core's
 * GardarexControlAnswer travels back the same way and the client turns it into an exit code with
 * ExitCode. Both parsers read fields through GardarexControlJson, so missing or mistyped fields become
 * null instead of throwing, and GardarexControlText carries the asker's language across.
 * GardarexControlAddress turns a program folder into a short hash, so both sides reach the same pipe
 * name or socket path when they resolve the same folder.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib
{
    /// <summary>
    /// The control channel of a running core: one JSON request per line, one JSON answer per line.
    /// A CLI might be of a different build than the core it talks to, so the command names, the error codes,
    /// and above all the exit codes are the contract — a script that watches the exit code must keep working.
    /// </summary>
    public static class GardarexControlProtocol
    {
        /// <summary>The only version spoken. A request or answer without it, or with another one, is refused.</summary>
        public const int Version = 1;

        /// <summary>A line longer than this is not a request — it is a client that lost its boundaries.</summary>
        public const int MaxLineBytes = 1 << 20;

        /// <summary>
        /// The wire names of the commands. ReadCommands and ControlCommands below group them, and
        /// IsKnown accepts only names found in one of those two groups.
        /// </summary>
        public const string Status = "status";
        public const string Servers = "servers";
        public const string Subs = "subs";
        public const string Check = "check";
        public const string Diag = "diag";
        public const string Open = "open";
        public const string Connect = "connect";
        public const string Disconnect = "disconnect";
        public const string Use = "use";
        public const string Mode = "mode";
        public const string Route = "route";
        public const string Confirm = "confirm";

        /// <summary>Where a confirmation request may be bounded, in seconds.</summary>
        public const int MinConfirmWithin = 5;

        /// <summary>
        /// The upper end of the range that MinConfirmWithin opens: one hour.
        /// </summary>
        public const int MaxConfirmWithin = 3600;

        /// <summary>A tool-call that goes unanswered by the person gets the same minute as any other confirmation.</summary>
        public const int McpConfirmWithin = 60;

        /// <summary>
        /// GardarexControlRequest.Parse reads any src other than SourceMcp as this one, so a missing or
        /// misspelled source counts as the CLI.
        /// </summary>
        public const string SourceCli = "cli";

        public const string SourceMcp = "mcp";

        /// <summary>
        /// Used by GardarexControlRequest.Parse when the line is not a JSON object, names no command,
        /// or carries args that are not an object.
        /// </summary>
        public const string ErrBadRequest = "bad_request";

        /// <summary>
        /// Produced on both sides: by the core for a request of another version, and by the client
        /// for an answer of another version.
        /// </summary>
        public const string ErrVersion = "version";

        public const string ErrUnknownCommand = "unknown_command";

        /// <summary>
        /// Shares exit code 4 with ErrForbidden in ExitCode.
        /// </summary>
        public const string ErrDisabled = "disabled";

        /// <summary>The agent cap refuses this request outright; the answer says exactly that and nothing about a human to ask.</summary>
        public const string ErrForbidden = "forbidden";

        /// <summary>A change that needs the person to confirm it.</summary>
        public const string ErrNeedsConfirmation = "needs_confirmation";

        public const string ErrNotFound = "not_found";

        public const string ErrAmbiguous = "ambiguous";

        public const string ErrNoServer = "no_server";

        public const string ErrNotConnected = "not_connected";

        public const string ErrNoAnswer = "no_answer";

        public const string ErrFailed = "failed";

        public const string ErrCoreFailed = "core_failed";

        /// <summary>Only a CLI can meet it: the request never reached a running core.</summary>
        public const string ErrNotRunning = "not_running";

        public const int ExitOk = 0;

        /// <summary>Refused, unknown, or no answer from a program that declared itself running.</summary>
        public const int ExitError = 1;

        /// <summary>
        /// Exit codes 2, 3 and 4 are chosen only from ErrorCode in ExitCode; every other failure is
        /// 1.
        /// </summary>
        public const int ExitNeedsConfirmation = 2;

        public const int ExitNotRunning = 3;

        /// <summary>The agent cap: the request is refused and no confirmation would change that.</summary>
        public const int ExitForbidden = 4;

        /// <summary>Whether a command name is one this version can dispatch to.</summary>
        public static bool IsKnown(string command) => ReadCommands.Contains(command) || ControlCommands.Contains(command);

        /// <summary>
        /// The CLI's exit code for an answer: 0 for ok, 1 for every refusal or failure,
        /// 2 when a person can answer, 3 when nothing is running, 4 when the change is disabled or forbidden.
        /// </summary>
        public static int ExitCode(GardarexControlAnswer answer)
        {
            // A successful answer is never checked for an error code, even if one were set.
            if (answer.Ok)
            {
                return ExitOk;
            }

            // Example: "not_found" matches no arm and gives 1, while "disabled" and "forbidden"
            // both give 4. A code this build does not list, such as one from a newer core, also
            // falls through to 1.
            return answer.ErrorCode switch
            {
                ErrNeedsConfirmation => ExitNeedsConfirmation,
                ErrNotRunning => ExitNotRunning,
                ErrDisabled or ErrForbidden => ExitForbidden,
                _ => ExitError,
            };
        }

        /// <summary>
        /// Read commands and control commands together make up every name IsKnown accepts.
        /// </summary>
        public static readonly string[] ReadCommands = { Status, Servers, Subs, Check, Diag, Open };

        /// <summary>
        /// Confirm is a control command, but it is not in RevertibleCommands, so a confirmation is
        /// never itself waiting for one.
        /// </summary>
        public static readonly string[] ControlCommands = { Connect, Disconnect, Use, Mode, Route, Confirm };

        /// <summary>The changes a confirmation can decide — and so the only ones that may wait for it.</summary>
        public static readonly string[] RevertibleCommands = { Connect, Disconnect, Use, Mode, Route };

        /// <summary>Each route mode's name beside the settings string it is stored as.</summary>
        public static readonly (string Wire, string Setting)[] Routes =
        {
            ("ru-direct", "gardarex-ru-direct"),
            ("blocked-only", "gardarex-blocked-only"),
            ("all", "gardarex-all"),
        };

        /// <summary>
        /// Unindented output keeps each message on a single line, which the one-message-per-line
        /// framing depends on. JSON escapes any newline inside a string value.
        /// </summary>
        public static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

        /// <summary>Readable output: indented, and Cyrillic is not escaped.</summary>
        public static readonly JsonSerializerOptions Indented = new()
                                                                {
                                                                    WriteIndented = true,
                                                                    NewLine = "\n",
                                                                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                                                                };
    }

    /// <summary>The control channel's own words, in the language of the person who asked.
    /// <c>"ru"</c> rides with every request rather than living in the environment of the process that asked.</summary>
    public readonly record struct GardarexControlText(bool Ru)
    {
        /// <summary>The language code that selects Russian.</summary>
        public const string RussianCode = "ru";

        /// <summary>
        /// Leading whitespace is trimmed and case is ignored, so "RU", " ru-RU" and "ru" all give
        /// Russian. Null, empty or any other code gives English.
        /// </summary>
        public static GardarexControlText Of(string? lang) =>
            lang?.Trim().StartsWith(RussianCode, StringComparison.OrdinalIgnoreCase) == true ? Russian : English;

        /// <summary>Rides with a request only when it is Russian.</summary>
        public string? Code => Ru ? RussianCode : null;

        /// <summary>The English string stays the source of every translated one.</summary>
        public string T(string en, string ru) => Ru ? ru : en;

        /// <summary>CLDR's plural rule for Russian by the number's last digits.</summary>
        public static string Plural(long n, string one, string few, string many)
        {
            // Example: 21 gives last 1 and lastTwo 21, so "one". 11 fails the lastTwo check and
            // gives "many". 22 gives "few". 13 has lastTwo 13, inside 12–14, so "many". 0 and 5
            // give "many".
            var last = Math.Abs(n) % 10;
            var lastTwo = Math.Abs(n) % 100;
            return last switch
            {
                1 when lastTwo != 11 => one,
                >= 2 and <= 4 when lastTwo is < 12 or > 14 => few,
                _ => many,
            };
        }

        /// <summary>
        /// default(GardarexControlText) has Ru false and so equals English. That is the language
        /// GardarexControlAnswer.Parse uses when no t is passed.
        /// </summary>
        public static readonly GardarexControlText English = new(false);

        public static readonly GardarexControlText Russian = new(true);
    }

    /// <summary>One request line as a core reads it.</summary>
    /// <param name="Id">Echoed into the answer so a late one can never be mistaken for the next request's.</param>
    /// <param name="Command">One of <see cref="GardarexControlProtocol.ReadCommands" /> or <see cref="GardarexControlProtocol.ControlCommands" />.</param>
    /// <param name="Args">The command's arguments; <c>{}</c> when there are none.</param>
    /// <param name="Source"><see cref="GardarexControlProtocol.SourceCli" /> or <see cref="GardarexControlProtocol.SourceMcp" /> — decides whether the agent cap applies.</param>
    /// <param name="Lang">The asking person's language (<see cref="GardarexControlText.RussianCode" />); null for English.</param>
    public sealed record GardarexControlRequest(long Id, string Command, JsonObject Args, string Source, string? Lang = null)
    {
        /// <summary>
        /// Recomputed from Lang on every read, so Lang is the single stored form of the language.
        /// </summary>
        public GardarexControlText Text => GardarexControlText.Of(Lang);

        public string ToLine()
        {
            // Args is deep-cloned because a JsonNode can belong to only one parent. Adding it
            // directly would attach the request's own Args to this temporary tree.
            var node = new JsonObject
            {
                ["v"] = GardarexControlProtocol.Version,
                ["id"] = Id,
                ["cmd"] = Command,
                ["args"] = Args.DeepClone(),
                ["src"] = Source,
            };
            // lang is written only for Russian. An English request omits the field, and Parse
            // turns a missing lang back into English.
            var code = Text.Code;
            if (code != null)
            {
                node["lang"] = code;
            }
            return node.ToJsonString(GardarexControlProtocol.Compact);
        }

        /// <summary>Null when the line is not a valid request, and <paramref name="refusal" /> says why.</summary>
        public static GardarexControlRequest? Parse(string line, out GardarexControlAnswer? refusal)
        {
            refusal = null;

            JsonObject? root;
            try
            {
                // Malformed text throws JsonException. Valid JSON that is not an object, such as
                // an array or a number, becomes null through the "as" cast, so both end in the
                // same refusal.
                root = JsonNode.Parse(line) as JsonObject;
            }
            catch (JsonException)
            {
                root = null;
            }

            if (root == null)
            {
                // No id or language could be read yet, so this refusal carries id 0 and stays in
                // English.
                refusal = GardarexControlAnswer.Failure(0, GardarexControlProtocol.ErrBadRequest, "The request is not a JSON object.");
                return null;
            }

            // Read leniently, so an id sent as the string "7" still echoes as 7. A missing or
            // fractional id becomes 0, and every refusal below can still carry it.
            var id = GardarexControlJson.Long(root["id"]) ?? 0;

            // The language is read before the version check so that even the version refusal
            // speaks the asker's language.
            var t = GardarexControlText.Of(GardarexControlJson.String(root["lang"]));

            // A missing v reads as null, which is not equal to Version, so an unversioned request
            // is refused as well. A v of "1" sent as a string passes, because Long accepts numeric
            // strings.
            if (GardarexControlJson.Long(root["v"]) != GardarexControlProtocol.Version)
            {
                refusal = GardarexControlAnswer.Failure(id, GardarexControlProtocol.ErrVersion,
                                                    t.T($"This Gardarex speaks version {GardarexControlProtocol.Version} of the control channel and the request is version {GardarexControlJson.Long(root["v"])?.ToString() ?? "unknown"}. Use the v2pnctl that came with this Gardarex.",
                                                        $"Этот Gardarex знает версию {GardarexControlProtocol.Version} канала управления, а запрос пришёл {(GardarexControlJson.Long(root["v"]) == null ? "без версии" : $"в версии {GardarexControlJson.Long(root["v"])}")}. Используйте v2pnctl из папки этого Gardarex."));
                return null;
            }

            // Only presence is checked here. A non-empty name outside both command lists still
            // parses into a request.
            var command = GardarexControlJson.String(root["cmd"]);
            if (string.IsNullOrEmpty(command))
            {
                refusal = GardarexControlAnswer.Failure(id, GardarexControlProtocol.ErrBadRequest, t.T("The request names no command.", "В запросе нет команды."));
                return null;
            }

            JsonObject args;
            // The indexer gives null both when the key is absent and when it is JSON null, so both
            // cases become an empty object.
            if (root["args"] == null)
            {
                args = new JsonObject();
            }
            else if (root["args"] is JsonObject given)
            {
                // Cloning detaches args from root, so the request owns a tree without a parent
                // that ToLine can clone again.
                args = (JsonObject)given.DeepClone();
            }
            else
            {
                refusal = GardarexControlAnswer.Failure(id, GardarexControlProtocol.ErrBadRequest, t.T("The arguments are not a JSON object.", "Аргументы — не объект JSON."));
                return null;
            }

            // Only the exact string "mcp" is kept. Anything else, including "MCP" or a missing
            // field, becomes the CLI source.
            var source = GardarexControlJson.String(root["src"]) == GardarexControlProtocol.SourceMcp
                             ? GardarexControlProtocol.SourceMcp
                             : GardarexControlProtocol.SourceCli;

            // t.Code stores only "ru" or null, whatever variant was sent. For example, " ru-RU" is
            // kept as "ru".
            return new GardarexControlRequest(id, command, args, source, t.Code);
        }
    }

    /// <summary>One line from the core back to the client.</summary>
    /// <param name="Id">The request's, byte for byte.</param>
    /// <param name="Ok">Distinguishes a command that could not be carried out from data that was.</param>
    /// <param name="Data">The answer's fields when <paramref name="Ok" />.</param>
    /// <param name="ErrorCode">One of the <c>Err*</c> constants; null when <paramref name="Ok" />.</param>
    /// <param name="ErrorMessage">A sentence somebody can act on; null when <paramref name="Ok" />.</param>
    public sealed record GardarexControlAnswer(long Id, bool Ok, JsonNode? Data, string? ErrorCode, string? ErrorMessage)
    {
        public static GardarexControlAnswer Success(long id, JsonNode? data) => new(id, true, data, null, null);

        public static GardarexControlAnswer Failure(long id, string code, string message) => new(id, false, null, code, message);

        public JsonObject ToJson()
        {
            // A success carries only data and a failure carries only an error object, never both.
            var node = new JsonObject
            {
                ["v"] = GardarexControlProtocol.Version,
                ["id"] = Id,
                ["ok"] = Ok,
            };
            if (Ok)
            {
                // A null Data is still written, as "data": null.
                node["data"] = Data?.DeepClone();
            }
            else
            {
                node["error"] = new JsonObject
                {
                    ["code"] = ErrorCode,
                    ["message"] = ErrorMessage,
                };
            }
            return node;
        }

        public string ToLine()
        {
            return ToJson().ToJsonString(GardarexControlProtocol.Compact);
        }

        /// <summary>
        /// Never null: a line that does not parse, or speaks another version, is itself a failed answer.
        /// <paramref name="t" /> chooses the language of the words this side adds.
        /// </summary>
        public static GardarexControlAnswer Parse(string line, long expectedId, GardarexControlText t = default)
        {
            JsonObject? node;
            try
            {
                // The same lenient parse as for requests: malformed text and values that are not
                // objects both become null.
                node = JsonNode.Parse(line) as JsonObject;
            }
            catch (JsonException)
            {
                node = null;
            }

            if (node == null)
            {
                // The line's own id cannot be read, so the failure is labelled with the id the
                // caller expected.
                return Failure(expectedId, GardarexControlProtocol.ErrFailed, t.T("Gardarex's answer is not a JSON object.", "Ответ Gardarex — не объект JSON."));
            }

            var version = GardarexControlJson.Long(node["v"]);
            if (version != GardarexControlProtocol.Version)
            {
                return Failure(expectedId, GardarexControlProtocol.ErrVersion,
                               t.T($"This v2pnctl speaks version {GardarexControlProtocol.Version} of the control channel and Gardarex answered in version {version?.ToString() ?? "unknown"}. Use the v2pnctl that came with this Gardarex.",
                                   $"Этот v2pnctl знает версию {GardarexControlProtocol.Version} канала управления, а Gardarex ответил {(version == null ? "без версии" : $"в версии {version}")}. Используйте v2pnctl из папки этого Gardarex."));
            }

            // The id is taken from the line, not from expectedId. A mismatch stays visible to the
            // caller, and a missing id becomes 0.
            var id = GardarexControlJson.Long(node["id"]) ?? 0;

            // Only a JSON true counts as success. A missing ok, or the string "true", goes down
            // the failure path.
            if (GardarexControlJson.Bool(node["ok"]) == true)
            {
                return Success(id, node["data"]?.DeepClone());
            }

            // A missing or malformed error object still gives a failure, with code ErrFailed and a
            // localized message saying no reason was given.
            var error = node["error"] as JsonObject;
            return Failure(id,
                           GardarexControlJson.String(error?["code"]) ?? GardarexControlProtocol.ErrFailed,
                           GardarexControlJson.String(error?["message"]) ?? t.T("Gardarex gave no reason.", "Gardarex не назвал причину."));
        }
    }

    /// <summary>Lenient reads of a <see cref="System.Text.Json.Nodes.JsonNode" />: a field a client did not send is null, not a throw.</summary>
    public static class GardarexControlJson
    {
        public static string? String(JsonNode? node)
        {
            // Succeeds only for JSON strings. A number is not converted, so 42 gives null.
            return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
        }

        public static bool? Bool(JsonNode? node)
        {
            return node is JsonValue value && value.TryGetValue<bool>(out var b) ? b : null;
        }

        /// <summary>
        /// A number, or a number that arrived as a string — a hand-written one-liner is allowed to not be exact.
        /// The value is read as the kind it is stored as before it is tried as a <c>double</c>: <c>9007199254740993</c>
        /// (<c>2^53 + 1</c>) rounds to <c>9007199254740992</c> as a double.
        /// A fraction is not a number this channel has; it is null.
        /// </summary>
        public static long? Long(JsonNode? node)
        {
            // Objects, arrays and JSON null are not JsonValue, so they all give null.
            if (node is not JsonValue value)
            {
                return null;
            }

            if (value.TryGetValue<long>(out var i64))
            {
                return i64;
            }

            if (value.TryGetValue<int>(out var i32))
            {
                return i32;
            }

            // The upper bound is strict because long.MaxValue as a double is 2^63, which does not
            // fit in a long. NaN fails the range test. Example: 3.0 gives 3, while 3.5 fails the
            // floor test and falls through to the string read, which also fails, so the result is
            // null.
            if (value.TryGetValue<double>(out var real) && real is >= long.MinValue and < long.MaxValue && real == Math.Floor(real))
            {
                return (long)real;
            }

            // Example: "42" gives 42, but "42.0" does not parse as a long and gives null.
            return value.TryGetValue<string>(out var text) && long.TryParse(text, out var fromText) ? fromText : null;
        }
    }

    /// <summary>The two ways a client finds a running Gardarex on one machine.</summary>
    public static class GardarexControlAddress
    {
        /// <summary>The name of the program on Windows.</summary>
        public const string WindowsProgram = "Gardarex.exe";

        /// <summary>
        /// <c>_CS_DARWIN_USER_TEMP_DIR</c>: the per-user <c>confstr</c> parameter behind macOS's
        /// <c>NSTemporaryDirectory()</c>.
        /// </summary>
        private const int DarwinUserTempDir = 0x00010001;

        /// <summary>The calling user's id: part of the Linux socket's directory.</summary>
        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "geteuid")]
        internal static extern uint EffectiveUid();

        /// <summary><c>confstr(3)</c>; a return above the buffer's own length means the truth does not fit,
        /// and nothing about the user's temporary folder is then trusted.</summary>
        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "confstr")]
        private static extern nuint Confstr(int name, byte[] buffer, nuint length);

        /// <summary>
        /// Eight bytes of the MD5 of the folder's full path, lowercased on Windows: one program's channel can never be
        /// found by another's, and sixteen hex characters never exceed either OS's own name limits.
        /// </summary>
        public static string Key(string programFolder)
        {
            // Trailing separators are trimmed, so "C:\Gardarex\" and "C:\Gardarex" give the same key.
            // Windows paths are compared without case, so they are lowercased before hashing.
            var folder = Path.GetFullPath(programFolder).TrimEnd('/', '\\');

            if (OperatingSystem.IsWindows())
            {
                folder = folder.ToLowerInvariant();
            }

            // The first 16 hex characters are the first eight bytes of the digest.
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(folder));
            return Convert.ToHexStringLower(hash)[..16];
        }

        /// <summary>The Windows pipe's full name once prefixed with <c>\\.\pipe\</c>.</summary>
        public static string PipeName(string programFolder) => "Gardarex.control." + Key(programFolder);

        /// <summary>
        /// Linux: <c>/run/user/$UID/gardarex</c> when that runtime directory exists, and <c>/tmp/gardarex-$UID</c> when it does not.
        /// macOS: the per-user temporary folder. Anything else has no socket.
        /// </summary>
        public static string? SocketPath(string programFolder)
        {
            if (OperatingSystem.IsLinux())
            {
                // The effective uid keeps one user's socket directory apart from another's.
                var uid = EffectiveUid().ToString(CultureInfo.InvariantCulture);
                var runtime = Path.Combine("/run/user", uid);
                // Example: uid 1000 gives /run/user/1000/gardarex/<key>.sock when /run/user/1000
                // exists, and /tmp/gardarex-1000/<key>.sock when it does not. The choice is made on
                // every call.
                var directory = Directory.Exists(runtime) ? Path.Combine(runtime, "gardarex") : Path.Combine("/tmp", $"gardarex-{uid}");
                return Path.Combine(directory, Key(programFolder) + ".sock");
            }

            if (OperatingSystem.IsMacOS())
            {
                var temp = DarwinUserTempFolder();
                // A null or empty temporary folder means there is no socket at all, rather than a
                // relative path.
                return temp is { Length: > 0 } ? Path.Combine(temp, "gardarex", Key(programFolder) + ".sock") : null;
            }

            return null;
        }

        /// <summary>The per-user temporary folder on macOS, or null when it cannot be read.</summary>
        private static string? DarwinUserTempFolder()
        {
            try
            {
                var buffer = new byte[1024];
                // confstr returns the size the value needs, including its terminating NUL. 0 means
                // there is no value, and anything above the buffer size means the copy was cut
                // short.
                var length = Confstr(DarwinUserTempDir, buffer, (nuint)buffer.Length);
                if (length == 0 || length > (nuint)buffer.Length)
                {
                    return null;
                }

                // Subtracting one drops the terminating NUL that confstr counted.
                return Encoding.UTF8.GetString(buffer, 0, (int)length - 1);
            }
            catch (Exception)
            {
                // This also covers a libc where the call cannot be bound, which throws instead of
                // returning.
                return null;
            }
        }

        /// <summary>
        /// The folder the pipe's and the socket's names are computed from: the one the caller names when there is one,
        /// the program's own folder otherwise, and the installed copy's when the program is not there.
        /// Whatever the caller names is taken exactly — a path that is not there is simply one no core came from.
        /// </summary>
        public static string ResolveFolder(string? chosen, string selfFolder)
        {
            if (chosen is { Length: > 0 })
            {
                // Surrounding whitespace and quotes are stripped, so a pasted "C:\Program
                // Files\Gardarex" resolves like the bare path.
                var path = Path.GetFullPath(chosen.Trim().Trim('"'));

                if (OperatingSystem.IsWindows())
                {
                    // On Windows, only an existing .exe is replaced by its folder. Any other path
                    // is used as given, even one that does not exist.
                    return File.Exists(path) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(path)! : path;
                }

                // The checks below run in order: a named .app, then a folder holding Gardarex.app,
                // then a bundle folder itself, then a file, which gives its folder. The first
                // match wins.
                var trimmed = path.TrimEnd('/');

                // The picked Gardarex.app itself: the program runs inside Contents/MacOS.
                if (trimmed.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.Combine(trimmed, "Contents", "MacOS");
                }

                // … or the folder that holds it.
                if (Directory.Exists(Path.Combine(trimmed, "Gardarex.app")))
                {
                    return Path.Combine(trimmed, "Gardarex.app", "Contents", "MacOS");
                }

                if (Directory.Exists(Path.Combine(trimmed, "Contents", "MacOS")))
                {
                    return Path.Combine(trimmed, "Contents", "MacOS");
                }

                return File.Exists(trimmed) ? Path.GetDirectoryName(trimmed)! : trimmed;
            }

            // No folder was named, so the program's own folder decides, with a fixed fallback per
            // OS.
            var self = Path.GetFullPath(selfFolder);

            if (OperatingSystem.IsWindows())
            {
                // When Gardarex.exe is not beside this program, the per-user install folder
                // LocalApplicationData\Programs\Gardarex is used.
                return File.Exists(Path.Combine(self, WindowsProgram))
                           ? self
                           : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Gardarex");
            }

            // Run from inside the bundle: its Contents/MacOS. Anything else on macOS lands on the installed copy.
            if (OperatingSystem.IsMacOS())
            {
                // On macOS, Path.Combine gives ".app/Contents/MacOS", so this matches any bundle's
                // executable folder, not only Gardarex's.
                return self.TrimEnd('/').EndsWith(Path.Combine(".app", "Contents", "MacOS"), StringComparison.OrdinalIgnoreCase)
                           ? self
                           : "/Applications/Gardarex.app/Contents/MacOS";
            }

            // On Linux and every other OS, the program's own folder is used as is, with no
            // fallback.
            return self;
        }
    }
}
