/*
 * Carries one-line UTF-8 commands between the command-line tool and the running app, over a named
 * pipe on Windows or a Unix domain socket elsewhere. GardarexControlServer listens and admits only
 * peers of the current user. It passes each received line to its handler and writes the reply back
 * as one line. GardarexControlClient connects, checks who owns the other end, sends one line and reads
 * one answer. Both sides frame messages with GardarexControlLineReader, which bounds a line at 1 MiB.
 * GardarexControlLink sits on the client: when nothing answers, it starts the app through its callback
 * and retries until StartWait runs out, and it turns every expected failure into a
 * GardarexControlAnswer.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>
/// POSIX file permissions that the BCL does not expose.
/// </summary>
internal static class GardarexControlUnix
{
    /// <summary>
    /// Exactly owner read, write and search. EnsurePrivateDirectory compares the directory's mode
    /// to this value for equality, so any extra group or other bit rejects the directory.
    /// </summary>
    private const UnixFileMode PrivateDirectory =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    [DllImport("libc", EntryPoint = "statx")]
    private static extern int Statx(int directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags,
        uint mask, out LinuxStatx stat);

    [DllImport("libc", EntryPoint = "getsockopt")]
    private static extern int GetSocketOption(SafeSocketHandle socket, int level, int option, out PeerCredentials peer, ref uint length);

    [DllImport("libc", EntryPoint = "getpeereid")]
    private static extern int GetPeerId(SafeSocketHandle socket, out uint uid, out uint gid);

    /// <summary>
    /// Only the three fields read here are mapped, at their offsets in the record statx fills in.
    /// The 256-byte size leaves room for the whole record the kernel writes back.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct LinuxStatx
    {
        [FieldOffset(0)]
        public uint Mask;
        [FieldOffset(20)]
        public uint Uid;
        [FieldOffset(28)]
        public ushort Mode;
    }

    /// <summary>
    /// Default sequential layout of three 32-bit fields. IsOwnPeer trusts Uid only when the kernel
    /// reports back exactly this many bytes.
    /// </summary>
    private struct PeerCredentials
    {
        public int Pid;
        // A uid_t. glibc publishes it as 32 bits on every platform it supports.
        public uint Uid;
        public uint Gid;
    }

    /// <summary>
    /// Makes the directory that holds the socket, and refuses it when it is a link, has other permissions
    /// or belongs to another user.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    internal static void EnsurePrivateDirectory(string socketPath)
    {
        var directory = Path.GetDirectoryName(socketPath)!;
        // CreateDirectory applies the mode only when it creates the directory. An existing
        // directory keeps its own mode, which is why the mode is read back on the next line.
        var info = Directory.CreateDirectory(directory, PrivateDirectory);
        var opened = System.IO.File.GetUnixFileMode(directory);

        // All three must hold: the path is not a symbolic link, its mode is exactly owner-only,
        // and on Linux the kernel confirms the owner. On other systems the owner is not checked
        // here.
        var trusted = info.LinkTarget is null && opened == PrivateDirectory
            && (!OperatingSystem.IsLinux() || OwnLinuxDirectory(directory));

        if (!trusted)
        {
            throw new UnauthorizedAccessException("The control socket directory is not private to this user.");
        }
    }

    private static bool OwnLinuxDirectory(string path)
    {
        const int atFdCwd = -100;
        const int atSymlinkNoFollow = 0x100;
        const uint basicStats = 0x1 | 0x8;

        // With the no-follow flag, statx describes the path itself and not a link target. The
        // check passes only when the call returns 0, Mask shows both requested fields were filled,
        // the type bits of Mode equal the one accepted type, and the owner equals the effective
        // uid.
        return Statx(atFdCwd, path, atSymlinkNoFollow, basicStats, out var stat) == 0
            && (stat.Mask & basicStats) == basicStats
            && (stat.Mode & 0xF000) == 0x4000
            && stat.Uid == GardarexControlAddress.EffectiveUid();
    }

    /// <summary>
    /// Asks the kernel whether the other end of a Unix socket runs as this user.
    /// </summary>
    internal static bool IsOwnPeer(Socket socket)
    {
        // Both platforms compare against the same effective uid. Any other platform returns false,
        // so no peer is accepted there.
        var expected = GardarexControlAddress.EffectiveUid();

        if (OperatingSystem.IsLinux())
        {
            // length goes in as the struct size and comes back as the number of bytes the kernel
            // filled, so a short reply fails the check.
            var length = checked((uint)Marshal.SizeOf<PeerCredentials>());
            return GetSocketOption(socket.SafeHandle, 1, 17, out var peer, ref length) == 0
                && length == Marshal.SizeOf<PeerCredentials>()
                && peer.Uid == expected;
        }

        // On macOS, getpeereid supplies the peer's uid; the group is discarded.
        return OperatingSystem.IsMacOS()
            && GetPeerId(socket.SafeHandle, out var userId, out _) == 0
            && userId == expected;
    }
}

/// <summary>
/// Listens on the control channel and answers each line with the reply of the handler.
/// </summary>
public sealed class GardarexControlServer : IDisposable
{
    /// <summary>
    /// Bounds each wait for a request line and each reply write. A silent client therefore gives up
    /// its connection after two minutes.
    /// </summary>
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Caps concurrent connections. On Windows it is the pipe instance limit; on Unix it is both
    /// the listen backlog and the count of _socketSlots.
    /// </summary>
    private const int MaxPipes = 8;

    private readonly GardarexControlEndpoint _endpoint;
    private readonly Func<string, Task<string>> _handle;
    private readonly Action<string> _log;
    /// <summary>
    /// Set only when Bind succeeds. Dispose uses it to decide whether the socket file is this
    /// server's to delete.
    /// </summary>
    private Socket? _socket;
    /// <summary>
    /// Cancelled once, by Dispose. Every accept loop, connection, read, write and retry delay
    /// watches its token.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Counts free Unix connection slots. AcceptSocketsAsync takes one without waiting, and
    /// ServeSocketAsync returns it when the connection ends.
    /// </summary>
    private readonly SemaphoreSlim _socketSlots = new(MaxPipes, MaxPipes);

    private GardarexControlServer(GardarexControlEndpoint endpoint, Func<string, Task<string>> handle, Action<string> log)
    {
        _endpoint = endpoint;
        _handle = handle;
        _log = log;
    }

    public GardarexControlEndpoint Endpoint => _endpoint;

    /// <summary>Returns null when the endpoint is taken by another program.</summary>
    public static GardarexControlServer? Start(GardarexControlEndpoint endpoint, Func<string, Task<string>> handle,
        Action<string> log)
    {
        var server = new GardarexControlServer(endpoint, handle, log);

        try
        {
            // Start returns as soon as the listener exists, and accepting runs on a background
            // task. An endpoint held by another listener makes CreatePipe or Bind throw, and the
            // catch turns that into a log line and null.
            if (endpoint.PipeName is not null && OperatingSystem.IsWindows())
            {
                var first = server.CreatePipe(true);
                _ = Task.Run(() => OperatingSystem.IsWindows() ? server.AcceptPipesAsync(first) : Task.CompletedTask);
            }
            else if (endpoint.SocketPath is not null && !OperatingSystem.IsWindows())
            {
                server._socket = server.Bind(endpoint.SocketPath);
                _ = Task.Run(server.AcceptSocketsAsync);
            }
            else
            {
                // An endpoint with nothing usable on this platform, such as only a pipe name on
                // Unix, yields null without logging.
                return null;
            }
        }
        catch (Exception ex)
        {
            log($"Gardarex control: cannot listen on {endpoint}: {ex.Message}");
            server.Dispose();
            return null;
        }

        return server;
    }

    /// <summary>
    /// Only the current user may use the pipe.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static PipeSecurity Security()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User!;

        var security = new PipeSecurity();
        // The user becomes the owner, which is what GardarexControlClient.IsOwnPipe checks on the
        // other end.
        security.SetOwner(user);
        // Stops inheritance, so the channel holds only the rule for this user.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // The rule grants data, attribute and permission access rather than full control. It
        // includes CreateNewInstance, which this user needs to open the further instances that
        // CreatePipe(false) makes.
        security.AddAccessRule(new PipeAccessRule(user,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance
            | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        return security;
    }

    [SupportedOSPlatform("windows")]
    private NamedPipeServerStream CreatePipe(bool first)
    {
        // FirstPipeInstance on the first instance makes creation fail if a pipe of this name
        // already exists. Start then reports the endpoint as taken instead of joining another
        // process's pipe.
        const PipeOptions Options = PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance;
        return NamedPipeServerStreamAcl.Create(
            _endpoint.PipeName!,
            PipeDirection.InOut,
            MaxPipes,
            PipeTransmissionMode.Byte,
            first ? Options : PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            Security());
    }

    [SupportedOSPlatform("windows")]
    private async Task AcceptPipesAsync(NamedPipeServerStream first)
    {
        // pipe holds the instance that is waiting for a client. null means a fresh instance must
        // be made on the next turn.
        var pipe = first;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                pipe ??= CreatePipe(false);
                await pipe.WaitForConnectionAsync(_stop.Token);

                // Handing the connected instance to ServeAsync and clearing pipe keeps the catch
                // blocks from disposing a stream that is being served. It also makes the loop
                // create a new instance to wait on.
                var served = pipe;
                pipe = null;
                _ = Task.Run(() => ServeAsync(served));
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                // Creating one instance more than MaxPipes while all are connected also throws.
                // The loop logs it and tries again after a second, until a connection closes.
                pipe?.Dispose();
                pipe = null;
                _log($"Gardarex control: the pipe failed: {ex.Message}");
                // The pause keeps a persistent failure from spinning. Delay returns early and
                // quietly when the server stops.
                await Delay(TimeSpan.FromSeconds(1));
            }
        }
    }

    [UnsupportedOSPlatform("windows")]
    private Socket Bind(string path)
    {
        // The directory is checked first, so the file examined and created below lies in a
        // directory that only this user can change.
        GardarexControlUnix.EnsurePrivateDirectory(path);

        if (File.Exists(path))
        {
            using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            try
            {
                // A file that nobody answers on is left over and is removed.
                probe.Connect(new UnixDomainSocketEndPoint(path));
                // Reached only when the probe connected, so a live listener holds the path. Start
                // turns this into null; socket errors other than a refused connection propagate
                // the same way.
                throw new IOException("another program answers on it");
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
            {
                File.Delete(path);
            }
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            socket.Bind(new UnixDomainSocketEndPoint(path));
            // Connecting through the file needs write permission on it.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // Listen comes after the mode change, so no client can connect before the file is
            // restricted to its owner.
            socket.Listen(MaxPipes);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private async Task AcceptSocketsAsync()
    {
        // The loop ends on cancellation, or when Dispose closes the listener, which surfaces as
        // ObjectDisposedException from AcceptAsync.
        while (!_stop.IsCancellationRequested && _socket is { } listener)
        {
            Socket client;
            try
            {
                client = await listener.AcceptAsync(_stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log($"Gardarex control: the socket failed: {ex.Message}");
                await Delay(TimeSpan.FromSeconds(1));
                continue;
            }

            // Only a peer of this user is served, and only while a slot is free.
            if (!GardarexControlUnix.IsOwnPeer(client) || !_socketSlots.Wait(0))
            {
                // The uid check runs first, so a refused peer never takes a slot. When Wait(0)
                // returns false no slot was taken, so nothing is released.
                client.Dispose();
                continue;
            }

            // Not awaited, so serving runs alongside the next accept. ServeAsync catches its own
            // failures.
            _ = ServeSocketAsync(client);
        }
    }

    private async Task ServeSocketAsync(Socket client)
    {
        try
        {
            await ServeAsync(new NetworkStream(client, ownsSocket: true));
        }
        finally
        {
            client.Dispose();
            // Releases the slot taken in AcceptSocketsAsync whether serving ended normally or by
            // an exception.
            _socketSlots.Release();
        }
    }

    /// <summary>
    /// Leaves when a connection is idle, so a program that dies does not hold Gardarex's socket.
    /// </summary>
    private async Task ServeAsync(Stream stream)
    {
        try
        {
            await using (stream)
            {
                // One reader per connection keeps the bytes that arrived after a newline for the
                // next ReadLineAsync. A line over 1 MiB raises InvalidDataException, which the
                // last catch logs.
                var reader = new GardarexControlLineReader(stream, 1024 * 1024);

                while (!_stop.IsCancellationRequested)
                {
                    // A fresh linked source per line restarts the two-minute idle clock, and it
                    // also ends the wait when the server stops.
                    using var link = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    link.CancelAfter(Idle);

                    var line = await reader.ReadLineAsync(link.Token);
                    // A blank line, or end of stream (null), closes the connection, so
                    // whitespace-only lines never reach the handler.
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        return;
                    }

                    // The handler has no timeout of its own; only reading and writing are bounded.
                    var answer = await _handle(line);

                    using var write = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    write.CancelAfter(Idle);
                    // WriteLineAsync flattens the reply to one line, so the client's single
                    // ReadLineAsync receives all of it.
                    await GardarexControlLineReader.WriteLineAsync(stream, answer, write.Token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Ours, when the app leaves.
        }
        catch (IOException)
        {
            // A program stopped writing mid-line; there is nobody to answer.
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, not its message.
            _log($"Gardarex control: a connection failed: {ex.GetType().Name}");
        }
    }

    private async Task Delay(TimeSpan time)
    {
        try
        {
            await Task.Delay(time, _stop.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Makes Dispose idempotent: only the first call cancels and cleans up.
        if (_stop.IsCancellationRequested)
        {
            return;
        }

        _stop.Cancel();
        // Closing the listener breaks a pending AcceptAsync. Pipe loops stop through the token
        // instead.
        _socket?.Dispose();

        // The file is removed only when this instance bound it. A server whose Bind failed leaves
        // another listener's file alone.
        if (_endpoint.SocketPath is { } path && _socket is not null)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                // Another copy of Gardarex has taken the channel over; its file is not ours.
            }
        }
    }
}

/// <summary>
/// The end that <c>v2pnctl</c> uses against a running Gardarex, or against the one that it starts itself.
/// </summary>
public static class GardarexControlClient
{
    /// <summary>
    /// Returns null only when ConnectAsync found nobody listening, before anything was sent. A
    /// connection that closes without a reply throws IOException instead. A single answerTimeout
    /// covers both writing the request and reading the reply.
    /// </summary>
    public static async Task<string?> ExchangeAsync(GardarexControlEndpoint endpoint, string line,
        TimeSpan connectTimeout, TimeSpan answerTimeout)
    {
        await using var stream = await ConnectAsync(endpoint, connectTimeout);
        if (stream is null)
        {
            return null;
        }

        using var timeout = new CancellationTokenSource(answerTimeout);

        await GardarexControlLineReader.WriteLineAsync(stream, line, timeout.Token);

        // The reader is created after writing and reads only the first reply line; anything after
        // it is dropped with the stream.
        var reader = new GardarexControlLineReader(stream, 1024 * 1024);
        return await reader.ReadLineAsync(timeout.Token)
            ?? throw new IOException("Gardarex closed the channel without an answer.");
    }

    /// <summary>
    /// A channel that somebody else owns could be used to change the proxy, or to read the answers of our
    /// own copy of Gardarex, so its owner is checked before the channel is used.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static bool IsOwnOwner(SecurityIdentifier? owner, SecurityIdentifier user, SecurityIdentifier defaultOwner)
    {
        // The default owner of this user's token also counts, as it owns what this user creates.
        return owner is not null && (owner == user || owner == defaultOwner);
    }

    [SupportedOSPlatform("windows")]
    private static bool IsOwnPipe(NamedPipeClientStream pipe)
    {
        // Reads the owner SID from the pipe's security descriptor and compares it with the token's
        // user and default owner. An owner that is not a SecurityIdentifier becomes null and
        // counts as foreign.
        using var identity = WindowsIdentity.GetCurrent();
        return IsOwnOwner(
            pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier,
            identity.User!, identity.Owner!);
    }

    private static async Task<Stream?> ConnectAsync(GardarexControlEndpoint endpoint, TimeSpan timeout)
    {
        if (endpoint.PipeName is not null && OperatingSystem.IsWindows())
        {
            var pipe = new NamedPipeClientStream(".", endpoint.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

            try
            {
                // ConnectAsync takes whole milliseconds: a zero or sub-millisecond timeout becomes
                // 1 ms, and a value beyond int.MaxValue throws OverflowException from the checked
                // cast.
                await pipe.ConnectAsync(checked((int)Math.Max(1, timeout.TotalMilliseconds)));
                // The owner is checked after connecting and before any byte is written, so a
                // foreign pipe never sees the request.
                if (!IsOwnPipe(pipe))
                {
                    throw new UnauthorizedAccessException("The control channel belongs to another user of this computer.");
                }

                return pipe;
            }
            catch (TimeoutException)
            {
                // A timeout means nobody is listening, so null lets the caller start the app.
                // Every other failure, including the owner check, is rethrown.
                await pipe.DisposeAsync();
                return null;
            }
            catch (Exception)
            {
                await pipe.DisposeAsync();
                throw;
            }
        }

        // A missing socket file means there is no server, which gives null at once without waiting
        // for the timeout.
        if (endpoint.SocketPath is { } path && File.Exists(path))
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            try
            {
                using var link = new CancellationTokenSource(timeout);
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), link.Token);

                if (!GardarexControlUnix.IsOwnPeer(socket))
                {
                    throw new UnauthorizedAccessException("The control socket belongs to another user of this computer.");
                }

                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                // A refused connection, such as to a stale file, and a timeout both count as
                // nobody listening. The UnauthorizedAccessException from the uid check falls to
                // the next catch and is rethrown.
                socket.Dispose();
                return null;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        // An endpoint with nothing usable on this platform is treated like nobody listening.
        return null;
    }
}

/// <summary>
/// Reads UTF-8 lines without the limits of <see cref="StreamReader"/>: the ends of one line may be separated between two
/// packets, and a line must be bounded while it is still in memory.
/// </summary>
public sealed class GardarexControlLineReader
{
    private readonly Stream _stream;
    private readonly int _maxBytes;
    /// <summary>
    /// Bytes between _start and _end have been read but not yet returned. They survive between
    /// calls, so the tail after one newline begins the next line.
    /// </summary>
    private readonly byte[] _buffer = new byte[16384];
    private int _start;
    private int _end;

    public GardarexControlLineReader(Stream stream, int maxBytes)
    {
        _stream = stream;
        _maxBytes = maxBytes;
    }

    public async Task<string?> ReadLineAsync(CancellationToken cancellationToken)
    {
        using var line = new MemoryStream();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // For packets "ab\ncd" and then "e\n": the first call finds the newline at index 2,
            // returns "ab" and leaves _start at 3. The second call copies "cd", reads again and
            // returns "cde".
            var boundary = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
            if (boundary >= 0)
            {
                line.Write(_buffer, _start, boundary - _start);
                _start = boundary + 1;
                return Decode(line);
            }

            line.Write(_buffer, _start, _end - _start);
            _start = _end = 0;

            // Checked after each copy, so memory holds at most _maxBytes plus one 16384-byte
            // buffer before the line is refused.
            if (line.Length > _maxBytes)
            {
                throw new InvalidDataException("The line is too long.");
            }

            // The whole buffer is free here, since _start and _end were just reset.
            var read = await _stream.ReadAsync(_buffer, cancellationToken);
            if (read == 0)
            {
                // End of stream returns a last unterminated line, or null when nothing at all was
                // pending.
                return line.Length > 0 ? Decode(line) : null;
            }

            _end = read;
        }
    }

    private string Decode(MemoryStream line)
    {
        // The newline path skips the check in ReadLineAsync, so the length is checked again before
        // decoding.
        if (line.Length > _maxBytes)
        {
            throw new InvalidDataException("The line is too long.");
        }

        // GetBuffer avoids a copy; only the first Length bytes are valid. Invalid UTF-8 becomes
        // replacement characters. TrimEnd removes every trailing carriage return, so "ok\r" and
        // "ok\r\r" both give "ok".
        return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');
    }

    /// <summary>
    /// Writes one line, with the line breaks inside it removed, and flushes it.
    /// </summary>
    public static async Task WriteLineAsync(Stream stream, string line, CancellationToken cancellationToken)
    {
        // "a\r\nb" becomes "a\nb", then "a b", and is sent with one newline. An empty line is sent
        // as a lone newline, which the server reads as the end of the connection.
        var data = Encoding.UTF8.GetBytes(line.Replace("\r", string.Empty).Replace("\n", " ") + '\n');
        await stream.WriteAsync(data, cancellationToken);
        // Flushing sends the line at once, because the peer waits for it before replying.
        await stream.FlushAsync(cancellationToken);
    }
}

/// <summary>
/// Makes the channel available for a command, starting Gardarex when it is installed but not running yet.
/// </summary>
public sealed class GardarexControlLink
{
    private GardarexControlEndpoint _endpoint;
    private Func<bool> _startGardarex;
    /// <summary>
    /// Shared by all calls on this link. Interlocked.Increment gives each request a distinct id,
    /// starting at 1.
    /// </summary>
    private long _nextId;

    public GardarexControlLink(GardarexControlEndpoint endpoint, Func<bool> startGardarex)
    {
        _endpoint = endpoint;
        _startGardarex = startGardarex;
    }

    public TimeSpan StartWait { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Named in the error when Gardarex is nowhere to be found.</summary>
    public string Folder { get; init; } = string.Empty;

    public async Task<GardarexControlAnswer> CallAsync(string command, JsonObject args, string source,
        GardarexControlText t = default)
    {
        var request = new GardarexControlRequest(Interlocked.Increment(ref _nextId), command, args, source, t.Code);

        // The use command gets six minutes for its answer; every other command gets two.
        var answerTimeout = command == "use" ? TimeSpan.FromMinutes(6) : TimeSpan.FromMinutes(2);

        try
        {
            var answer = await GardarexControlClient.ExchangeAsync(_endpoint, request.ToLine(),
                TimeSpan.FromSeconds(1.5), answerTimeout);

            // null means no connection was made and the request was never sent. Sending it again
            // after starting the app therefore cannot deliver the command twice.
            if (answer is null)
            {
                if (!_startGardarex())
                {
                    return GardarexControlAnswer.Failure(request.Id, "not_running",
                        t.T($"Gardarex is not running, and there is no Gardarex to start in {Folder}.",
                            $"Gardarex не запущен, и в папке {Folder} нет Gardarex, чтобы его запустить."));
                }

                // Retries every 400 ms, with a 1-second connect timeout, until an answer arrives
                // or StartWait (15 seconds unless set) has passed. A last try may begin just
                // before the limit and end after it.
                var waited = Stopwatch.StartNew();
                while (answer is null && waited.Elapsed < StartWait)
                {
                    await Task.Delay(400);
                    answer = await GardarexControlClient.ExchangeAsync(_endpoint, request.ToLine(),
                        TimeSpan.FromSeconds(1), answerTimeout);
                }

                if (answer is null)
                {
                    // The checked cast gives the whole seconds shown in the message, 15 by
                    // default; fractions are dropped.
                    var seconds = checked((int)StartWait.TotalSeconds);
                    return GardarexControlAnswer.Failure(request.Id, "not_running",
                        t.T($"Gardarex was started but did not answer within {seconds} seconds. " +
                            "If it is running, it may be a version without the command line.",
                            $"Gardarex запущен, но не ответил за {seconds} {GardarexControlText.Plural(seconds, "секунду", "секунды", "секунд")}. " +
                            "Если он работает, возможно, это версия без управления из командной строки."));
                }
            }

            return GardarexControlAnswer.Parse(answer, request.Id, t);
        }
        catch (UnauthorizedAccessException)
        {
            // Raised by either owner check in ConnectAsync; the request was not sent over that
            // channel.
            return GardarexControlAnswer.Failure(request.Id, "failed",
                t.T("The channel is not owned by this user, so v2pnctl did not use it.",
                    "Канал принадлежит другому пользователю, поэтому v2pnctl не стал через него работать."));
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException)
        {
            // Covers a connection that closed without a reply, an expired answerTimeout and an
            // over-long reply line. Other exceptions propagate to the caller.
            return GardarexControlAnswer.Failure(request.Id, "failed",
                t.T($"The exchange with Gardarex failed: {ex.Message}", $"Связь с Gardarex прервалась: {ex.Message}"));
        }
    }
}
