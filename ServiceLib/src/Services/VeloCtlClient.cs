/*
 * Talks to Velo's control endpoint over a named pipe using length-prefixed JSON frames. The
 * constructor starts ReadLoop at once, and ConnectAsync returns only after a "hello" event
 * announces protocol version 2 or higher. RequestAsync gives each call a rising id, registers a
 * pending completion and writes its frame under a lock. ReadLoop then completes that request when
 * a message carrying the same id arrives. Every other message that has an "event" field goes to
 * EventReceived. When the loop ends for any reason, it cancels the Disconnected token and fails
 * the hello wait and all pending requests with the same exception.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib.Services;

/// <summary>Thin, owner-cancelled client for Velo's authenticated local control pipe.</summary>
public sealed class VeloCtlClient : IAsyncDisposable
{
    /// <summary>
    /// Only incoming frame lengths are checked against this limit; outgoing frames are not.
    /// </summary>
    private const int MaxFrameBytes = 4 * 1024 * 1024;

    private readonly Stream _stream;
    /// <summary>
    /// Serializes writes so that frames from concurrent requests never interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Each entry is removed in RequestAsync's finally block, whatever the outcome of the request.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> _pending = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _reader;
    private readonly TaskCompletionSource _hello = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _nextId;
    /// <summary>
    /// Used as flags of 0 or 1 through Interlocked and Volatile, because the reader task and
    /// callers touch them from different threads.
    /// </summary>
    private int _disposed;
    private int _disconnected;
    public bool IsConnected => Volatile.Read(ref _disposed) == 0 && Volatile.Read(ref _disconnected) == 0;

    public event Action<string, JsonObject>? EventReceived;

    public JsonObject? Hello { get; private set; }

    /// <summary>
    /// A missing "proxies" or "groups" array is treated as empty; a null name also matches an item
    /// that has no "name".
    /// </summary>
    public static bool ContainsOutbound(JsonObject snapshot, string? name)
        => new[] { "proxies", "groups" }.Any(key => (snapshot[key] as JsonArray ?? []).Any(item
            => item?["name"]?.GetValue<string>() == name));

    public CancellationToken Disconnected { get; }

    /// <summary>Last terminal read failure, or the shutdown initiator when disposal won.</summary>
    internal string DisconnectReason { get; private set; } = "pending";

    public VeloCtlClient(Stream stream)
    {
        _stream = stream;
        Disconnected = _stop.Token;
        // Reading starts here, so a hello or other event can arrive before any EventReceived
        // handler is attached.
        _reader = ReadLoop();
    }

    /// <summary>
    /// Lowercases the full config path, hashes it with SHA-256 and keeps the first 24 hex
    /// characters (12 bytes), so paths differing only in letter case share one pipe name.
    /// </summary>
    public static string Endpoint(string configPath)
        => "ralraria-velo-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(configPath).ToLowerInvariant()))).Substring(0, 24);

    public static async Task<VeloCtlClient> ConnectAsync(string endpoint, CancellationToken token)
    {
        var pipe = new NamedPipeClientStream(".", endpoint, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(token);
            var client = new VeloCtlClient(pipe);
            // If the hello wait fails or is cancelled, the client is disposed, and the outer
            // handler then disposes the pipe as well.
            try
            {
                await client._hello.Task.WaitAsync(token);
                return client;
            }
            catch
            {
                await client.DisposeAsync();
                throw;
            }
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    public async Task<JsonObject> RequestAsync(string method, JsonObject? parameters = null, CancellationToken token = default)
    {
        var id = Interlocked.Increment(ref _nextId);
        var completion = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_stop.IsCancellationRequested)
        {
            throw new IOException("Velo ctl is disconnected.");
        }

        _pending[id] = completion;
        // Checked again after registering: if ReadLoop's cleanup ran between the first check and
        // the insert, its sweep may have missed this entry, which would then never complete.
        if (_stop.IsCancellationRequested)
        {
            _pending.TryRemove(id, out _);
            throw new IOException("Velo ctl is disconnected.");
        }

        // Caller cancellation completes the awaited task as cancelled; a response that arrives
        // later finds no entry and is treated as an event.
        using var cancellation = token.Register(() => completion.TrySetCanceled(token));
        try
        {
            var payload = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["id"] = id,
                ["method"] = method,
                ["params"] = parameters,
            }.ToJsonString());

            // Frame layout is a 4-byte little-endian length followed by UTF-8 JSON; a 30-byte
            // payload gives a 34-byte frame with the prefix 1E 00 00 00.
            var frame = new byte[checked(4 + payload.Length)];
            BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
            payload.CopyTo(frame, 4);

            await _writeLock.WaitAsync(token);
            try
            {
                await _stream.WriteAsync(frame, token);
                await _stream.FlushAsync(token);
            }
            finally
            {
                _writeLock.Release();
            }

            var response = await completion.Task;
            // Any "ok" value other than true becomes an IOException carrying error.message, or a
            // generic text when that is absent.
            if (response["ok"]?.GetValue<bool>() != true)
            {
                throw new IOException(response["error"]?["message"]?.GetValue<string>() ?? "Velo ctl request failed.");
            }

            return response["data"] as JsonObject ?? [];
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task ReadLoop()
    {
        // The default failure is used when the loop stops without an exception, for example after
        // cancellation.
        Exception failure = new IOException("Velo ctl disconnected.");
        try
        {
            var prefix = new byte[4];
            while (!_stop.IsCancellationRequested)
            {
                await _stream.ReadExactlyAsync(prefix, _stop.Token);
                var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
                // A zero, negative or oversized length ends the connection, because the stream
                // can't be resynchronized after a bad prefix.
                if (length is <= 0 or > MaxFrameBytes)
                {
                    throw new IOException("Invalid Velo ctl frame length.");
                }

                var bytes = new byte[length];
                await _stream.ReadExactlyAsync(bytes, _stop.Token);
                JsonObject? message;
                try
                {
                    message = JsonNode.Parse(bytes) as JsonObject;
                }
                catch (JsonException)
                {
                    continue;  // One malformed frame cannot hide later events or responses.
                }
                if (message is null)
                {
                    continue;
                }
                // Only an id that matches a pending request counts as a response; any other
                // message falls through to the event check.
                if (message["id"] is JsonValue { } responseId && responseId.TryGetValue<long>(out var id)
                    && _pending.TryGetValue(id, out var completion))
                {
                    completion.TrySetResult(message);
                    continue;
                }

                if (message["event"] is JsonValue { } eventName)
                {
                    var name = eventName.GetValue<string>();
                    var data = message["data"] as JsonObject ?? [];
                    if (name == "hello")
                    {
                        Hello = data;
                        // A missing protocol counts as 0; throwing here ends the loop, so
                        // ConnectAsync fails with this exception.
                        if ((data["protocol"]?.GetValue<int>() ?? 0) < 2)
                        {
                            throw new IOException("Velo ctl protocol v2 is required.");
                        }
                        _hello.TrySetResult();
                    }
                    // Handlers run on the reader loop, so a handler that throws ends the
                    // connection.
                    EventReceived?.Invoke(name, data);
                }
            }
        }
        catch (Exception e)
        {
            failure = e;
        }
        finally
        {
            // The reason is recorded and the flag set before the token is cancelled, so code
            // reacting to Disconnected already sees both.
            DisconnectReason = Volatile.Read(ref _disposed) == 0 ? failure.GetType().Name : "client-disposed";
            Interlocked.Exchange(ref _disconnected, 1);
            _stop.Cancel();
            _hello.TrySetException(failure);
            foreach (var completion in _pending.Values)
            {
                completion.TrySetException(failure);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does anything; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        // Closing the stream unblocks a pending read, and awaiting the reader ensures its cleanup
        // has run before _stop is disposed.
        await _stream.DisposeAsync();
        await _reader;
        _stop.Dispose();
    }
}
