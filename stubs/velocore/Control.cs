// Stand-in for velocore: the control pipe (length-prefixed JSON requests, responses and events).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace VeloStandIn;

public sealed class Control(Core core, string pipeName)
{
    private sealed class Connection(Stream stream)
    {
        public readonly Stream Stream = stream;
        public readonly SemaphoreSlim Lock = new(1, 1);
    }

    private readonly List<Connection> _clients = [];
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _runs = new();

    public async Task RunAsync()
    {
        Program.Log('I', "control pipe ready: " + pipeName);
        while (true)
        {
            var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await server.WaitForConnectionAsync();
            var connection = new Connection(server);
            lock (_clients) _clients.Add(connection);
            _ = Task.Run(() => ServeAsync(connection));
        }
    }

    private async Task ServeAsync(Connection connection)
    {
        Program.Log('I', "control client connected");
        await SendAsync(connection, new JsonObject { ["event"] = "hello", ["data"] = new JsonObject { ["protocol"] = 2, ["version"] = "stand-in" } });
        try
        {
            var prefix = new byte[4];
            while (true)
            {
                await connection.Stream.ReadExactlyAsync(prefix);
                var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
                if (length is <= 0 or > 4 * 1024 * 1024) break;
                var bytes = new byte[length];
                await connection.Stream.ReadExactlyAsync(bytes);
                if (JsonNode.Parse(bytes) is not JsonObject message) continue;
                _ = Task.Run(async () =>
                {
                    var id = message["id"]?.GetValue<long>();
                    JsonObject reply;
                    try
                    {
                        var data = await HandleAsync(message["method"]?.GetValue<string>(), message["params"] as JsonObject ?? []);
                        reply = new JsonObject { ["id"] = id, ["ok"] = true, ["data"] = data };
                    }
                    catch (Exception ex)
                    {
                        reply = new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = new JsonObject { ["message"] = ex.Message } };
                    }
                    await SendAsync(connection, reply);
                });
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException or System.Text.Json.JsonException)
        {
        }
        finally
        {
            lock (_clients) _clients.Remove(connection);
            await connection.Stream.DisposeAsync();
            Program.Log('I', "control client disconnected");
        }
    }

    private static async Task SendAsync(Connection connection, JsonObject message)
    {
        var payload = Encoding.UTF8.GetBytes(message.ToJsonString());
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await connection.Lock.WaitAsync();
        try
        {
            await connection.Stream.WriteAsync(frame);
            await connection.Stream.FlushAsync();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            connection.Lock.Release();
        }
    }

    private async Task EmitAsync(string name, JsonObject data)
    {
        Connection[] all;
        lock (_clients) all = [.. _clients];
        foreach (var connection in all)
        {
            await SendAsync(connection, new JsonObject { ["event"] = name, ["data"] = data.DeepClone() });
        }
    }

    private static string Str(JsonObject p, string key) => p[key]?.GetValue<string>() ?? throw new ArgumentException("missing " + key);

    private async Task<JsonObject> HandleAsync(string method, JsonObject p)
    {
        var config = core.Config;
        switch (method)
        {
            case "status":
                return new() { ["mode"] = core.Mode, ["tunEnabled"] = false, ["tunAvailable"] = false };
            case "mode.set":
                var mode = Str(p, "mode");
                if (mode is not ("rule" or "global" or "direct")) throw new ArgumentException("unknown mode " + mode);
                core.Mode = mode;
                Program.Log('I', "mode set to " + mode);
                return new() { ["mode"] = mode };
            case "tun.enable":
                throw new IOException("tun unavailable on this platform");
            case "proxies.list":
                return new()
                {
                    ["groups"] = new JsonArray(config.Groups.Select(g => (JsonNode)new JsonObject
                    {
                        ["name"] = g.Name, ["type"] = g.Kind, ["now"] = g.Now, ["hidden"] = g.Opts.GetValueOrDefault("hidden") == "true",
                        ["all"] = new JsonArray(g.Members.Select(m => (JsonNode)m).ToArray())
                    }).ToArray()),
                    ["proxies"] = new JsonArray(config.Proxies.Select(x => (JsonNode)new JsonObject { ["name"] = x.Name, ["type"] = x.Type }).ToArray())
                };
            case "proxies.select":
                var group = config.Groups.FirstOrDefault(g => g.Name == Str(p, "group")) ?? throw new ArgumentException("unknown group");
                var member = Str(p, "member");
                if (!group.Members.Contains(member)) throw new ArgumentException("not a member of " + group.Name + ": " + member);
                group.Now = member;
                Program.Log('I', $"{group.Name} selects {member}");
                return new() { ["group"] = group.Name, ["now"] = member };
            case "proxies.delay":
                var name = Str(p, "name");
                if (!config.Exists(name)) throw new ArgumentException("unknown outbound " + name);
                return new() { ["delayMs"] = await core.DelayAsync(name, p["timeoutMs"]?.GetValue<int>() ?? 10_000, p["url"]?.GetValue<string>()) };
            case "proxies.groupDelay":
                return new() { ["delays"] = await GroupDelayAsync(Str(p, "group"), p["timeoutMs"]?.GetValue<int>() ?? 10_000) };
            case "proxies.groupDelay.cancel":
                if (_runs.TryRemove("group:" + Str(p, "group"), out var groupRun)) groupRun.Cancel();
                return [];
            case "proxies.egress":
                return await EgressAsync(Str(p, "name"), p["url"]?.GetValue<string>(), p["timeoutMs"]?.GetValue<int>() ?? 10_000);
            case "proxies.diagnose":
                var runId = Guid.NewGuid().ToString("N");
                var cts = _runs[runId] = new CancellationTokenSource();
                _ = Task.Run(() => DiagnoseAsync(runId, Str(p, "name"), Str(p, "test"), p["url"]?.GetValue<string>(), p["durationMs"]?.GetValue<int>() ?? 0, cts.Token));
                return new() { ["runId"] = runId };
            case "proxies.diagnose.cancel":
                if (_runs.TryRemove(Str(p, "runId"), out var run)) run.Cancel();
                return [];
            case "providers.update":
                var provider = config.Groups.FirstOrDefault(g => g.Name == Str(p, "name") && g.External != null);
                _ = Task.Run(async () =>
                {
                    var errors = config.Errors.Count;
                    if (provider != null) config.LoadProvider(provider);
                    var ok = provider != null && config.Errors.Count == errors;
                    if (ok) Program.Log('I', $"provider {provider.Name} updated");
                    await EmitAsync("provider.updated", new JsonObject { ["name"] = Str(p, "name"), ["kind"] = p["kind"]?.GetValue<string>(), ["ok"] = ok, ["reloaded"] = ok });
                });
                return [];
            case "config.validate":
                var parsed = VeloConfig.Parse(Str(p, "text"), core.BaseDir);
                return new()
                {
                    ["ok"] = parsed.Errors.Count == 0,
                    ["rules"] = parsed.Rules.Count,
                    ["errors"] = new JsonArray(parsed.Errors.Select(e => (JsonNode)new JsonObject { ["name"] = e.Name, ["reason"] = e.Reason }).ToArray())
                };
            case "config.reload":
                var path = Path.GetFullPath(Str(p, "path"), core.BaseDir);
                var text = await File.ReadAllTextAsync(path);
                var next = VeloConfig.Parse(text, core.BaseDir);
                var restart = new JsonArray();
                if (next.General.GetValueOrDefault("mixed-listen") != config.General.GetValueOrDefault("mixed-listen")) restart.Add("mixed-listen");
                if (next.TunEnable != config.TunEnable) restart.Add("tun");
                if (!core.Load(text, out var error))
                {
                    Program.Log('E', "config rejected: " + error);
                    throw new IOException(error);
                }
                Program.Log('I', "config reloaded from " + path);
                return new() { ["path"] = path, ["needRestart"] = restart };
            case "stats.traffic":
                return new()
                {
                    ["rows"] = new JsonArray(core.Traffic.Select(t => (JsonNode)new JsonObject
                    {
                        ["name"] = t.Key, ["today"] = new JsonArray(Interlocked.Read(ref t.Value[0]), Interlocked.Read(ref t.Value[1]))
                    }).ToArray())
                };
            default:
                throw new ArgumentException("unknown method " + method);
        }
    }

    private async Task<JsonObject> GroupDelayAsync(string name, int timeoutMs)
    {
        var group = core.Config.Groups.FirstOrDefault(g => g.Name == name) ?? throw new ArgumentException("unknown group " + name);
        using var cts = _runs["group:" + name] = new CancellationTokenSource();
        using var gate = new SemaphoreSlim(16);
        var delays = new ConcurrentDictionary<string, int>();
        await Task.WhenAll(group.Members.Distinct().Select(async member =>
        {
            await gate.WaitAsync(cts.Token);
            try
            {
                int delay;
                try { delay = await core.DelayAsync(member, timeoutMs).WaitAsync(cts.Token); }
                catch (Exception ex) when (ex is not OperationCanceledException || !cts.IsCancellationRequested)
                {
                    Program.Log('W', $"dial {member} failed: {Core.Reason(ex)}");
                    delay = 0;
                }
                delays[member] = delay;
                await EmitAsync("group.delay", new JsonObject { ["group"] = name, ["member"] = member, ["delayMs"] = delay });
            }
            finally
            {
                gate.Release();
            }
        }));
        _runs.TryRemove("group:" + name, out _);
        var result = new JsonObject();
        foreach (var member in group.Members.Distinct()) result[member] = delays.GetValueOrDefault(member);
        return result;
    }

    private async Task<JsonObject> EgressAsync(string name, string url, int timeoutMs)
    {
        using var timeout = new CancellationTokenSource(timeoutMs);
        var (status, body) = await core.HttpGetAsync(core.Resolve(name), url ?? throw new ArgumentException("missing url"), timeout.Token, 65536);
        var text = Encoding.UTF8.GetString(body).Trim();
        var json = status == 200 && text.StartsWith('{') ? JsonNode.Parse(text) as JsonObject : null;
        return new() { ["ip"] = json?["ip"]?.GetValue<string>() ?? text, ["country"] = json?["country"]?.GetValue<string>() };
    }

    private async Task DiagnoseAsync(string runId, string name, string test, string url, int durationMs, CancellationToken token)
    {
        Task Step(string msg, string level = "info", JsonObject progress = null) => EmitAsync("diag", new JsonObject
        {
            ["runId"] = runId, ["msg"] = msg, ["level"] = level, ["tsUs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000, ["progress"] = progress
        });
        JsonObject done;
        try
        {
            var outbound = core.Resolve(name);
            var proxy = core.Config.Proxies.FirstOrDefault(x => x.Name == outbound);
            await Step($"{test} via {outbound}");
            JsonObject result;
            switch (test)
            {
                case "latency" or "tcp":
                    result = [];
                    if (proxy != null)
                    {
                        var watch = Stopwatch.StartNew();
                        using (var client = new TcpClient())
                        {
                            await client.ConnectAsync(proxy.Host, proxy.Port, token);
                        }
                        result["connectMs"] = watch.Elapsed.TotalMilliseconds;
                        await Step($"connected to {proxy.Host}:{proxy.Port}", "ok");
                    }
                    if (proxy == null || proxy.Type == "socks5")
                    {
                        result["rttMs"] = await core.DelayAsync(outbound, 10_000, url);
                    }
                    break;
                case "download":
                    long bytes = 0;
                    var clock = Stopwatch.StartNew();
                    using (var limit = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        limit.CancelAfter(Math.Max(durationMs, 1000));
                        var target = url ?? core.Config.General.GetValueOrDefault("proxy-test-url");
                        using var ticker = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
                        var ticks = Task.Run(async () =>
                        {
                            while (await ticker.WaitForNextTickAsync())
                                await Step("download", "info", new JsonObject { ["bps"] = Interlocked.Read(ref bytes) / clock.Elapsed.TotalSeconds, ["interval"] = 0.5 });
                        });
                        try
                        {
                            while (!limit.IsCancellationRequested)
                                await core.HttpGetAsync(outbound, target, limit.Token, 64 * 1024 * 1024, n => Interlocked.Add(ref bytes, n));
                        }
                        catch (OperationCanceledException) when (!token.IsCancellationRequested)
                        {
                        }
                        ticker.Dispose();
                        await ticks;
                    }
                    result = new JsonObject { ["bps"] = bytes / clock.Elapsed.TotalSeconds, ["bytes"] = bytes };
                    break;
                default:
                    throw new NotSupportedException($"{test} is not available in the velocore stand-in");
            }
            done = new JsonObject { ["runId"] = runId, ["ok"] = true, ["result"] = result };
        }
        catch (Exception ex)
        {
            await Step(ex.Message, "error");
            done = new JsonObject { ["runId"] = runId, ["ok"] = false, ["error"] = token.IsCancellationRequested ? "cancelled" : ex.Message };
        }
        _runs.TryRemove(runId, out _);
        await EmitAsync("diag.done", done);
    }
}
