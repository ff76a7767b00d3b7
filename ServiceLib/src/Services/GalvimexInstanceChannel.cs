/*
 * Lets one copy of the client ask an already running copy to show itself, over a named pipe that
 * only the current user can open. A starting copy calls TrySignalExisting, and success means
 * another copy is listening. Otherwise StartListener clears any leftover Unix socket file for the
 * name and runs ListenLoop in the background. That loop serves one connection at a time and
 * invokes the callback for each show command. Both sides derive the same default name from the
 * user name, so only copies run by one user meet.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace ServiceLib.Services;

public static class GalvimexInstanceChannel
{
    public const string ShowCommand = "show";
    private const int MaxCommandLength = 32;

    public static string DefaultPipeName
    {
        get
        {
            // Takes the first 8 hex digits of the SHA-256 of the user name, giving a name that is
            // stable per user without containing it.
            var raw = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName ?? string.Empty)))[..8].ToLowerInvariant();
            var test = GalvimexTestHooks.Instance;

            // When the test hook value is set, the -t suffix gives each hook value a pipe name
            // distinct from the default one.
            return test != null ? $"ter-ui-{raw}-t{test}" : $"ter-ui-{raw}";
        }
    }

    public static bool TrySignalExisting(string? pipeName = null, int timeoutMs = 1500)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".",
                pipeName ?? DefaultPipeName,
                PipeDirection.Out,
                PipeOptions.CurrentUserOnly);
            // Any failure, including finding no listener within the timeout, lands in the catch
            // and reports false.
            client.Connect(timeoutMs);
            using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            // WriteLine appends a newline, which the listener trims away before comparing.
            writer.WriteLine(ShowCommand);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Start the listener and return an IDisposable to stop it. Call with null pipeName
    /// for the default pipe; pass explicit name for tests.
    /// </summary>
    public static IDisposable StartListener(
        Action onShow,
        string? pipeName = null)
    {
        var name = pipeName ?? DefaultPipeName;
        var cts = new CancellationTokenSource();

        RemoveStaleSocket(name);

        _ = Task.Run(() => ListenLoop(name, onShow, cts.Token));
        // The caller receives a handle that cancels the token the background loop checks.
        return new ListenerHandle(cts);
    }

    private sealed class ListenerHandle(CancellationTokenSource cts) : IDisposable
    {
        public void Dispose()
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    private static async Task ListenLoop(string name, Action onShow, CancellationToken ct)
    {
        // Counts consecutive failures and is reset on every successful connection.
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A fresh server is created each iteration and only one may exist, so clients are
                // handled one after another.
                await using var server = new NamedPipeServerStream(name,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct);
                failures = 0;
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Bounds how long a connected client may stall before sending. This timeout is not
                // caller cancellation, so it is counted as a failure below.
                readCts.CancelAfter(TimeSpan.FromSeconds(2));
                var buf = new byte[MaxCommandLength];
                var read = await server.ReadAsync(buf.AsMemory(), readCts.Token);
                // Example: a client's "show\n" arrives as 5 bytes and trims to "show". Anything
                // longer than 32 bytes is cut off and will not match.
                var cmd = Encoding.UTF8.GetString(buf, 0, Math.Max(0, read)).Trim();
                if (cmd == ShowCommand)
                {
                    onShow();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Logging.SaveLog(nameof(GalvimexInstanceChannel), ex);
                failures++;
                // Five failures in a row end the loop for good, after back-off waits of 1, 2, 3
                // and 4 seconds.
                if (failures >= 5)
                {
                    return;
                }

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(failures), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// On Unix, if a previous instance died hard (SIGKILL, crash, OOM) the socket
    /// file may be left behind and creating the pipe server fails. Remove it before
    /// we start. No-op on Windows. Only ever unlinks our own pipe name.
    /// </summary>
    private static void RemoveStaleSocket(string name)
    {
        if (Utils.IsWindows())
        {
            return;
        }

        try
        {
            // This is where .NET on Unix places the socket for a pipe with a short name.
            var path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // no delete rights — fall through and let the listener try anyway
        }
    }
}
