/*
 * Serves the Model Context Protocol over stdio by turning JSON-RPC lines into calls on Gardarex's
 * control channel. RunAsync reads one line at a time and HandleLineAsync parses it and answers
 * initialize, ping, tools/list and tools/call. A tool call goes through Request, which checks the
 * arguments and maps the tool to a control method and body, and then through CallToolAsync, which
 * sends it with the injected delegate and wraps the answer as a tool result. The one piece of
 * session state is the protocol version that initialize agrees on, and ToolResult reads it to
 * decide whether to add structuredContent.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>
/// The MCP side of <see cref="GardarexControlProtocol"/>: a stdio server that lets an AI client
/// read and change Gardarex. It never shows a server address, a subscription link or a key, and
/// every tool that changes something is marked as doing so.
/// </summary>
public sealed class GardarexControlMcp
{
    /// <summary>
    /// Protocol versions this server speaks, most recent first. A client asking for another
    /// one gets the most recent instead, and may decline.
    /// </summary>
    public static readonly string[] ProtocolVersions = ["2025-11-25", "2025-06-18", "2025-03-26", "2024-11-05"];

    /// <summary>
    /// Every tool call reaches Gardarex only through this delegate, which takes a control method name
    /// and a body. CallToolAsync turns any exception it throws into a tool error.
    /// </summary>
    private readonly Func<string, JsonObject?, Task<GardarexControlAnswer>> _call;
    private readonly string _serverVersion;

    /// <summary>
    /// Sent in the initialize result. The 60 seconds it promises must stay in step with
    /// confirmWithin in Request and with the tool descriptions.
    /// </summary>
    public const string Instructions =
        "Gardarex is the VPN client on this computer, and these tools read and change its connection. " +
        "Disconnecting, or switching the server, the mode or the route, may cut off your own network, " +
        "this conversation included. Every change reverts by itself after 60 seconds unless gardarex_confirm " +
        "is called: after a change, check that you can still reach the network, then call gardarex_confirm. " +
        "If you cannot reach it, do nothing and the connection comes back. Server addresses, " +
        "subscription links and keys are never shown.";

    public GardarexControlMcp(Func<string, JsonObject?, Task<GardarexControlAnswer>> call, string serverVersion)
    {
        _call = call;
        _serverVersion = serverVersion;
        // The session starts at the newest version, so a tools/call that arrives before initialize
        // still gets structuredContent.
        _protocol = ProtocolVersions[0];
    }

    /// <summary>The protocol version this session agreed on (the most recent until initialize runs).</summary>
    public string Protocol => _protocol;
    private string _protocol;

    /// <summary>
    /// Standard JSON-RPC error codes, used only for protocol-level failures; argument problems come
    /// back as tool results with isError set.
    /// </summary>
    private const int ParseError = -32700;
    private const int InvalidRequest = -32600;
    private const int MethodNotFound = -32601;
    private const int InvalidParams = -32602;

    /// <summary>
    /// ReadOnly, Destructive and Idempotent are sent unchanged as the readOnlyHint, destructiveHint
    /// and idempotentHint annotations in Tools().
    /// </summary>
    private sealed record Tool(string Name, string Title, string Description, JsonObject Schema,
        bool ReadOnly, bool Destructive, bool Idempotent);

    /// <summary>
    /// HandleLineAsync rejects any name missing from this list before Request runs, and Request
    /// needs a case for every name here. A new tool therefore needs both an entry here and a case
    /// there.
    /// </summary>
    private static readonly Tool[] All =
    [
        new("gardarex_status", "Gardarex status",
            "Whether Gardarex is connected now: the verdict, the server's name and country, Proxy or VPN mode, the route and the last check of the connection.",
            Schema(), ReadOnly: true, Destructive: false, Idempotent: true),
        new("gardarex_servers", "Gardarex servers",
            "The servers Gardarex has: id, name, country, last measured delay, favourite, which one is in use. No addresses.",
            Schema(("country", Text("Only servers of this country, a two-letter code such as DE."))),
            ReadOnly: true, Destructive: false, Idempotent: true),
        new("gardarex_subscriptions", "Gardarex subscriptions",
            "The subscriptions: name, number of servers, last update and its result, expiry and traffic. No links.",
            Schema(), ReadOnly: true, Destructive: false, Idempotent: true),
        new("gardarex_diagnostics", "Gardarex diagnostics",
            "Gardarex's diagnostics report: versions, system, mode, the state of the core and of the last check. No addresses or links.",
            Schema(), ReadOnly: true, Destructive: false, Idempotent: true),
        new("gardarex_check_connection", "Check the connection",
            "Runs Gardarex's check of the current connection again and returns the status with its result.",
            Schema(), ReadOnly: true, Destructive: false, Idempotent: true),
        new("gardarex_connect", "Connect Gardarex",
            "Connects with the chosen server, mode and route, and waits for the check. Reverts after 60 seconds unless gardarex_confirm is called.",
            Schema(), ReadOnly: false, Destructive: false, Idempotent: true),
        new("gardarex_use_server", "Choose a Gardarex server",
            "Chooses a server by its id or name (from gardarex_servers), or the fastest one, optionally of one country. A connected Gardarex switches to it at once. Reverts after 60 seconds unless gardarex_confirm is called.",
            Schema(("server", Text("The server's id or name.")),
                ("fastest", new JsonObject { ["type"] = "boolean", ["description"] = "Test the servers and choose the quickest instead." }),
                ("country", Text("With fastest: only servers of this country, a two-letter code such as DE."))),
            ReadOnly: false, Destructive: false, Idempotent: true),
        new("gardarex_set_mode", "Set Gardarex's mode",
            "Proxy mode (programs that use the system proxy) or VPN mode (the whole computer). VPN mode may need the person to confirm administrator rights on the screen. Reverts after 60 seconds unless gardarex_confirm is called.",
            Schema(("mode", Choice("proxy or vpn.", "proxy", "vpn"))),
            ReadOnly: false, Destructive: false, Idempotent: true),
        new("gardarex_set_route", "Set Gardarex's route",
            "Which sites go through the server: ru-direct (Russian sites directly, the rest through the server), blocked-only (only blocked sites through the server) or all. Reverts after 60 seconds unless gardarex_confirm is called.",
            Schema(("route", Choice("ru-direct, blocked-only or all.", "ru-direct", "blocked-only", "all"))),
            ReadOnly: false, Destructive: false, Idempotent: true),
        new("gardarex_disconnect", "Disconnect Gardarex",
            "Disconnects Gardarex. This may cut off your own network. Reverts after 60 seconds unless gardarex_confirm is called.",
            Schema(("confirm", new JsonObject { ["type"] = "boolean", ["description"] = "Set to true to release the block when the Kill Switch is enabled." })),
            ReadOnly: false, Destructive: true, Idempotent: true),
        new("gardarex_confirm", "Keep the last change",
            "Keeps the last change made by these tools, so Gardarex does not put it back. Call it once you have checked that the network still works.",
            Schema(), ReadOnly: false, Destructive: false, Idempotent: true),
    ];

    /// <summary>
    /// The schema lists no required properties, so every argument is optional to the client.
    /// Request enforces the combinations, and it ignores keys not handled in its case even though
    /// additionalProperties is false here.
    /// </summary>
    private static JsonObject Schema(params (string Name, JsonObject Schema)[] properties)
    {
        var props = new JsonObject();
        foreach (var (name, schema) in properties)
        {
            // A repeated name overwrites the earlier entry. Each helper call builds a fresh node
            // because a JsonNode can have only one parent.
            props[name] = schema;
        }
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = props,
            ["additionalProperties"] = false,
        };
    }

    private static JsonObject Text(string description) =>
        new() { ["type"] = "string", ["description"] = description };

    /// <summary>
    /// JsonValue.Create never returns null for a non-null string, which is why the null-forgiving
    /// operator is safe to apply here.
    /// </summary>
    private static JsonObject Choice(string description, params string[] values) =>
        new()
        {
            ["type"] = "string",
            ["enum"] = new JsonArray(values.Select(v => JsonValue.Create(v)!).ToArray()),
            ["description"] = description,
        };

    /// <summary>
    /// Builds the tools/list payload afresh on every call. openWorldHint is false for every tool
    /// because each one acts only on the local Gardarex.
    /// </summary>
    public static JsonArray Tools()
    {
        var tools = new JsonArray();
        foreach (var tool in All)
        {
            tools.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["title"] = tool.Title,
                ["description"] = tool.Description,
                ["inputSchema"] = tool.Schema.DeepClone(),
                ["annotations"] = new JsonObject
                {
                    ["title"] = tool.Title,
                    ["readOnlyHint"] = tool.ReadOnly,
                    ["destructiveHint"] = tool.Destructive,
                    ["idempotentHint"] = tool.Idempotent,
                    ["openWorldHint"] = false,
                },
            });
        }
        return tools;
    }

    /// <summary>Reads JSON-RPC messages from input, one per line, and writes the answers to output.</summary>
    public async Task RunAsync(TextReader input, TextWriter output, CancellationToken cancellationToken = default)
    {
        // ReadLineAsync returns null at the end of input, which ends the loop. The token only
        // cancels waiting for the next line.
        while (await input.ReadLineAsync(cancellationToken) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            // Messages are handled one after another, so answers leave in the order the requests
            // came in.
            var answer = await HandleLineAsync(line);
            if (answer is not null)
            {
                await output.WriteLineAsync(answer);
                // Flushes after every answer so the client gets it at once instead of waiting on a
                // buffer.
                await output.FlushAsync(cancellationToken);
            }
        }
    }

    /// <summary>One JSON-RPC message in, the answer out; null when there is nothing to answer (a notification).</summary>
    public async Task<string?> HandleLineAsync(string line)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(line);
        }
        catch (JsonException)
        {
            // The id cannot be read from text that failed to parse, so the error carries a null
            // id.
            return Error(null, ParseError, "Parse error");
        }
        // A batch array, a scalar, or any message whose jsonrpc is not exactly 2.0 gets Invalid
        // Request with a null id.
        if (node is not JsonObject message || GardarexControlJson.String(message["jsonrpc"]) != "2.0")
        {
            return Error(null, InvalidRequest, "Invalid Request");
        }
        var method = GardarexControlJson.String(message["method"]);
        // Presence is tested by key, so a message with "id": null still counts as a request and is
        // answered with a null id.
        var hasId = message.ContainsKey("id");
        var id = message["id"];

        // A notification carries no id and gets no answer.
        if (!hasId)
        {
            return null;
        }
        if (method is null)
        {
            return Error(id, InvalidRequest, "Invalid Request");
        }
        // Missing or non-object params become an empty object, so the lookups below yield null
        // instead of throwing.
        var parameters = message["params"] as JsonObject ?? [];

        switch (method)
        {
            case "initialize":
                var asked = GardarexControlJson.String(parameters["protocolVersion"]);
                // A listed version the client asks for is kept, and any other or missing version
                // falls back to ProtocolVersions[0]. Either way the version is echoed back.
                _protocol = asked is not null && ProtocolVersions.Contains(asked) ? asked : ProtocolVersions[0];
                return Result(id, new JsonObject
                {
                    ["protocolVersion"] = _protocol,
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                    ["serverInfo"] = new JsonObject { ["name"] = "gardarex", ["title"] = "Gardarex", ["version"] = _serverVersion },
                    ["instructions"] = Instructions,
                });
            case "ping":
                return Result(id, new JsonObject());
            case "tools/list":
                return Result(id, new JsonObject { ["tools"] = Tools() });
            case "tools/call":
                var name = GardarexControlJson.String(parameters["name"]);
                var arguments = parameters["arguments"] as JsonObject ?? [];
                // An unknown or missing name is a JSON-RPC InvalidParams error rather than a tool
                // result. A missing name gives the message "Unknown tool: " with nothing after it.
                if (name is null || All.All(t => t.Name != name))
                {
                    return Error(id, InvalidParams, "Unknown tool: " + name);
                }
                // From here on every outcome, failures included, is a successful JSON-RPC result
                // whose isError flag carries the verdict.
                var result = await CallToolAsync(name, arguments);
                return Result(id, result);
            default:
                return Error(id, MethodNotFound, "Method not found: " + method);
        }
    }

    /// <summary>The control request a tool call turns into, or an error naming what is wrong with the arguments.</summary>
    public static (string Method, JsonObject Body)? Request(string tool, JsonObject arguments, out string? error)
    {
        // Public and static, so the mapping can be used without a session. It returns null exactly
        // when it sets error.
        error = null;
        var body = new JsonObject();
        // Every tool that changes something sends this body, with a 60-second window to confirm.
        // The read-only tools and gardarex_confirm send the plain body, which carries no window.
        var changing = new JsonObject { ["confirmWithin"] = 60 };
        switch (tool)
        {
            case "gardarex_status":
                return ("status", body);
            case "gardarex_servers":
                // The indexer gives null both for an absent key and for JSON null, so both mean
                // that no country filter is sent.
                if (arguments["country"] is not null)
                {
                    if (Country(arguments) is not { } country)
                    {
                        error = "country must be a two-letter code such as DE.";
                        return null;
                    }
                    body["country"] = country;
                }
                return ("servers", body);
            case "gardarex_subscriptions":
                return ("subs", body);
            case "gardarex_diagnostics":
                return ("diag", body);
            case "gardarex_check_connection":
                return ("check", body);
            case "gardarex_connect":
                return ("connect", changing);
            case "gardarex_disconnect":
                // The confirm flag is passed on only when the argument reads as true. false, a
                // missing key, or anything Bool does not read as true leave it out.
                if (GardarexControlJson.Bool(arguments["confirm"]) == true)
                {
                    changing["confirm"] = true;
                }
                return ("disconnect", changing);
            case "gardarex_confirm":
                return ("confirm", body);
            case "gardarex_use_server":
                var fastest = GardarexControlJson.Bool(arguments["fastest"]) == true;
                var server = GardarexControlJson.String(arguments["server"])?.Trim();
                // Exactly one of the two choices is required. With {"fastest":true,"server":"x"},
                // true == true gives an error. With {"server":"  "}, the name trims to empty, so
                // false == false also gives an error. A null server makes the length test false.
                if (fastest == (server?.Length > 0))
                {
                    error = "Give either server (an id or a name from gardarex_servers) or fastest: true.";
                    return null;
                }
                if (fastest)
                {
                    changing["fastest"] = true;
                    // country counts only together with fastest. When a server is named, a country
                    // argument is ignored.
                    if (arguments["country"] is not null)
                    {
                        if (Country(arguments) is not { } onlyCountry)
                        {
                            error = "country must be a two-letter code such as DE.";
                            return null;
                        }
                        changing["country"] = onlyCountry;
                    }
                }
                else
                {
                    changing["server"] = server;
                }
                return ("use", changing);
            case "gardarex_set_mode":
                // Once the first test passes, the node is known to be non-null, so the second test
                // only binds it to mode.
                if (GardarexControlJson.String(arguments["mode"]) is not ("proxy" or "vpn") || arguments["mode"] is not { } mode)
                {
                    error = "mode must be proxy or vpn.";
                    return null;
                }
                changing["mode"] = GardarexControlJson.String(mode);
                return ("mode", changing);
            case "gardarex_set_route":
                var route = GardarexControlJson.String(arguments["route"]);
                // Accepted routes are exactly those in GardarexControlProtocol.Routes. The error text
                // and the enum in the gardarex_set_route schema must list the same names.
                if (!GardarexControlProtocol.Routes.Any(r => r.Wire == route))
                {
                    error = "route must be ru-direct, blocked-only or all.";
                    return null;
                }
                changing["route"] = route;
                return ("route", changing);
        }
        // Reached only by direct callers: HandleLineAsync filters unknown names against All before
        // this method is called.
        error = "Unknown tool: " + tool;
        return null;
    }

    /// <summary>
    /// The country given as a two-letter code (DE, NL), upper-cased, or null when what was given is not one.
    /// </summary>
    private static string? Country(JsonObject arguments)
    {
        // " de " becomes "DE" and is accepted. "DEU" fails the length test, and "d1" becomes "D1",
        // which fails the test that allows only the ASCII letters A to Z.
        var country = GardarexControlJson.String(arguments["country"])?.Trim().ToUpperInvariant();
        return country is { Length: 2 } && country.All(c => c is >= 'A' and <= 'Z') ? country : null;
    }

    private async Task<JsonObject> CallToolAsync(string tool, JsonObject arguments)
    {
        var request = Request(tool, arguments, out var error);
        if (request is null)
        {
            // A validation failure never reaches Gardarex. The client gets Request's message as an
            // error result.
            return ToolResult(error!, null, isError: true);
        }
        GardarexControlAnswer answer;
        try
        {
            answer = await _call(request.Value.Method, request.Value.Body);
        }
        catch (Exception ex)
        {
            // Any exception from the delegate, such as Gardarex not running, becomes a tool error that
            // carries the exception's message.
            return ToolResult("Gardarex could not be reached: " + ex.Message, null, isError: true);
        }
        if (!answer.Ok)
        {
            // The error text ends with the error code in parentheses, so a client can tell
            // failures apart even when the messages look alike.
            return ToolResult(answer.ErrorMessage + " (" + answer.ErrorCode + ")", null, isError: true);
        }
        // diag answers with a {"text":...} object whose text is a ready report, not a structure.
        var text = (request.Value.Method == "diag" ? GardarexControlJson.String(answer.Data?["text"]) : null)
            ?? answer.Data?.ToJsonString(GardarexControlProtocol.Indented) ?? "{}";
        // structuredContent has to be an object, so array data is wrapped under the method name:
        // servers data becomes {"servers":[...]}. Scalars and null data give no structured part,
        // and null data shows as "{}" in the text. The clone keeps the answer's own nodes
        // unparented.
        var structured = answer.Data switch
        {
            JsonObject obj => (JsonObject)obj.DeepClone(),
            JsonArray arr => new JsonObject { [request.Value.Method] = arr.DeepClone() },
            _ => null,
        };
        return ToolResult(text, structured, isError: false);
    }

    private JsonObject ToolResult(string text, JsonObject? structured, bool isError)
    {
        var result = new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = isError,
        };
        // The version strings share one fixed-width form with the most significant part first, so
        // ordinal order matches their order in ProtocolVersions. Only the first two listed get
        // structuredContent.
        if (structured is not null && string.CompareOrdinal(_protocol, "2025-06-18") >= 0)
        {
            result["structuredContent"] = structured;
        }
        return result;
    }

    /// <summary>
    /// The id is cloned because its node still belongs to the parsed request, and a node cannot
    /// take a second parent. A null id is written as JSON null.
    /// </summary>
    private static string Result(JsonNode? id, JsonObject result) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = result }.ToJsonString(GardarexControlProtocol.Compact);

    /// <summary>
    /// Built the same way as Result, with an error object in place of the result: the cloned id, or
    /// JSON null when there is none.
    /// </summary>
    private static string Error(JsonNode? id, int code, string message) =>
        new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        }.ToJsonString(GardarexControlProtocol.Compact);
}
