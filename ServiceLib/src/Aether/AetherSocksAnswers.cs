using System.Net.Sockets;

namespace ServiceLib.Aether;

/// <summary>
/// Probes a local SOCKS listener to tell whether an engine session answers on it.
/// </summary>
/// <remarks>
/// Concurrent callers for a port share one decision (<see cref="AnswersAsync"/>).  A connection
/// whose greeting goes unanswered is kept for the next probe of that port, replacing any
/// connection kept before it.
/// </remarks>
public sealed partial class AetherSocksAnswers
{
    private const byte SocksVersion = 5;
    private const byte NoAuthentication = 0;
    private const byte NoAcceptableMethod = 0xFF;

    // SOCKS5 greeting offering one method: no authentication.
    private static readonly byte[] Greeting = [SocksVersion, 1, NoAuthentication];

    private readonly object _gate = new();
    private readonly Dictionary<int, TcpClient> _waiting = new();

    /// <summary>
    /// The decision in flight for each port, shared by every caller asking while it runs.
    /// </summary>
    private readonly Dictionary<int, Task<bool>> _asking = new();
    private readonly TimeSpan _wait;
    private readonly TimeSpan _connectTimeout;

    public AetherSocksAnswers(TimeSpan wait, TimeSpan? connectTimeout = null)
    {
        _wait = wait;
        _connectTimeout = connectTimeout ?? wait;
    }

    /// <summary>
    /// True when the listener on <paramref name="port"/> answers the SOCKS greeting.
    ///
    /// Several callers may ask for the same port while one is still deciding; each sees the one
    /// outcome.  Cancelling one caller stops its own wait only; the decision runs to completion.
    /// </summary>
    public Task<bool> AnswersAsync(int port, CancellationToken ct = default)
    {
        TaskCompletionSource<bool>? question = null;
        Task<bool> task;
        lock (_gate)
        {
            if (!_asking.TryGetValue(port, out task!))
            {
                // Continuations run asynchronously so that waiters do not resume inside
                // AnswerAsync's finally block.
                question = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                task = question.Task;
                _asking[port] = task;
            }
        }

        if (question is not null)
        {
            // Not awaited: the decision runs on its own, and faults are logged inside AnswerAsync.
            _ = AnswerAsync(port, question);
        }

        // Cancelling ct ends only this caller's wait, never the shared task.
        return task.WaitAsync(ct);
    }

    /// <summary>
    /// Decides <paramref name="question"/> and clears its slot once, before the outcome becomes
    /// visible to its waiters.
    /// </summary>
    private async Task AnswerAsync(int port, TaskCompletionSource<bool> question)
    {
        var answered = false;
        try
        {
            answered = await AskAsync(port).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Any failure counts as not answered; the exception is not passed on to waiters.
            Logging.SaveLog($"AetherCore: the readiness probe of port {port} failed", e);
        }
        finally
        {
            lock (_gate)
            {
                // The slot is cleared before the result is set, so a caller woken by the result
                // who asks again starts a fresh probe instead of reusing the one that finished.
                _asking.Remove(port);
            }

            question.TrySetResult(answered);
        }
    }

    private async Task<bool> AskAsync(int port)
    {
        TcpClient? kept;
        lock (_gate)
        {
            _waiting.Remove(port, out kept);
        }

        // A kept connection is tried first; if it is still waiting it stays kept, and nothing new
        // is opened.
        if (kept is not null)
        {
            switch (await ReadAsync(kept).ConfigureAwait(false))
            {
                case Reply.Answered: return true;
                case Reply.Waiting: return Keep(port, kept);
            }
        }

        var client = await GreetAsync(port).ConfigureAwait(false);
        if (client is null)
        {
            return false;
        }

        switch (await ReadAsync(client).ConfigureAwait(false))
        {
            case Reply.Answered: return true;
            case Reply.Waiting: return Keep(port, client);
            default: return false;
        }
    }

    /// <summary>
    /// Connects and sends the greeting, returning the connection; null when the connect was
    /// refused, did not succeed in time, or reached this process itself.
    ///
    /// The connect is bounded so that a port nothing listens on cannot hold up the wait.
    /// </summary>
    private async Task<TcpClient?> GreetAsync(int port)
    {
        var client = new TcpClient();
        try
        {
            // The connect and the write each have their own bound: the connect timeout and the
            // wait.
            using (var connecting = new CancellationTokenSource(_connectTimeout))
            {
                await client.ConnectAsync("127.0.0.1", port, connecting.Token).ConfigureAwait(false);
            }

            // A connection onto itself is not a listener.
            if (AetherCoreLoad.IsSelfConnect(client.Client.LocalEndPoint, client.Client.RemoteEndPoint))
            {
                client.Dispose();
                return null;
            }

            using (var writing = new CancellationTokenSource(_wait))
            {
                await client.GetStream().WriteAsync(Greeting, writing.Token).ConfigureAwait(false);
            }

            return client;
        }
        catch (Exception e)
        {
            client.Dispose();
            // Connect and write failures, including timeouts, mean no listener; any other
            // exception propagates to AnswerAsync.
            if (e is OperationCanceledException or SocketException
                or System.IO.IOException or ObjectDisposedException)
            {
                return null;
            }

            throw;
        }
    }

    private bool Keep(int port, TcpClient client)
    {
        TcpClient? replaced;
        lock (_gate)
        {
            // Only one connection per port is kept; the one it replaces is disposed outside the
            // lock.
            _waiting.Remove(port, out replaced);
            _waiting[port] = client;
        }

        replaced?.Dispose();
        // A connection still waiting never counts as answered.
        return false;
    }

    private enum Reply
    {
        Answered,
        Waiting,
        Ended,
    }
}
