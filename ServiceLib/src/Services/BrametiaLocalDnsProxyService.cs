/*
 * Runs a local DNS listener on UDP and, when it can bind, on TCP at one address and port. It
 * passes each query's raw bytes to a resolver delegate and sends back what the delegate returns.
 * StartFirstAvailableAsync tries candidate addresses until one binds. StartAsync creates the
 * sockets and starts one receive loop per protocol, and each loop hands queries to background
 * tasks. Stop cancels the shared token source and closes the sockets, which ends the loops;
 * Dispose just calls Stop.
 */
using System.Net;
using System.Net.Sockets;
using ServiceLib.Common;

namespace ServiceLib.Services;

public sealed class BrametiaLocalDnsProxyService : IDisposable
{
    private readonly IPAddress _listenAddress;
    private readonly int _listenPort;
    private readonly Func<byte[], CancellationToken, Task<byte[]>> _resolver;
    /// <summary>
    /// Non-null while running; StartAsync and Stop both use it to tell whether the service has
    /// started.
    /// </summary>
    private CancellationTokenSource? _cts;
    private UdpClient? _udpClient;
    private TcpListener? _tcpListener;
    private Task? _udpLoopTask;
    private Task? _tcpLoopTask;

    public BrametiaLocalDnsProxyService(
        IPAddress listenAddress,
        int listenPort,
        Func<byte[], CancellationToken, Task<byte[]>> resolver)
    {
        _listenAddress = listenAddress;
        _listenPort = listenPort;
        _resolver = resolver;
    }

    /// <summary>
    /// Reports the port actually bound, which differs from the requested one when 0 lets the system
    /// choose. Before start or after Stop it falls back to the requested port.
    /// </summary>
    public int UdpPort => (_udpClient?.Client.LocalEndPoint as IPEndPoint)?.Port ?? _listenPort;
    public IPAddress ListenAddress => _listenAddress;

    /// <summary>
    /// A failed bind disposes that instance and is logged before the next address is tried; only
    /// socket and I/O errors move on to the next address. If every address fails, or the list is
    /// empty, an IOException is thrown, so the result is a started proxy or an exception.
    /// </summary>
    public static async Task<BrametiaLocalDnsProxyService?> StartFirstAvailableAsync(
        IReadOnlyList<IPAddress> listenAddresses,
        int listenPort,
        Func<byte[], CancellationToken, Task<byte[]>> resolver,
        CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        foreach (var address in listenAddresses)
        {
            var proxy = new BrametiaLocalDnsProxyService(address, listenPort, resolver);
            try
            {
                await proxy.StartAsync(cancellationToken);
                return proxy;
            }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                lastError = ex;
                proxy.Dispose();
                Logging.SaveLog($"Brametia local DNS proxy could not bind {address}:{listenPort}: {ex.Message}");
            }
        }

        throw new IOException("Could not bind local DNS proxy on any loopback address.", lastError);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second call while running does nothing and keeps the first token.
        if (_cts != null)
        {
            return Task.CompletedTask;
        }

        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A UDP bind failure throws out of StartAsync, which lets StartFirstAvailableAsync try
        // another address. The TCP listener below is optional, and its failure is only logged.
        _udpClient = new UdpClient(new IPEndPoint(_listenAddress, _listenPort));
        // Task.Run gets CancellationToken.None so the loop is not cancelled before it starts; the
        // loop stops through the linked token instead.
        _udpLoopTask = Task.Run(() => RunUdpLoopAsync(_cts.Token), CancellationToken.None);

        try
        {
            _tcpListener = new TcpListener(_listenAddress, _listenPort);
            _tcpListener.Start();
            _tcpLoopTask = Task.Run(() => RunTcpLoopAsync(_cts.Token), CancellationToken.None);
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"Brametia local DNS TCP listener skipped: {ex.Message}");
        }

        Logging.SaveLog($"Brametia local DNS proxy started on {_listenAddress}:{UdpPort}.");
        return Task.CompletedTask;
    }

    public void Stop()
    {
        if (_cts == null)
        {
            return;
        }

        try
        {
            // Cancelling and then disposing the UDP client and stopping the listener wakes any
            // waiting receive or accept call. The loops then exit through their cancellation or
            // disposal handlers.
            _cts.Cancel();
            _udpClient?.Dispose();
            _tcpListener?.Stop();
        }
        catch
        {
        }
        finally
        {
            // The fields are cleared whether or not shutdown threw, which returns the instance to
            // the not-started state.
            _udpClient = null;
            _tcpListener = null;
            _cts.Dispose();
            _cts = null;
            Logging.SaveLog("Brametia local DNS proxy stopped.");
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task RunUdpLoopAsync(CancellationToken cancellationToken)
    {
        // The null check lets the loop end once Stop has cleared the client.
        while (!cancellationToken.IsCancellationRequested && _udpClient != null)
        {
            try
            {
                var received = await _udpClient.ReceiveAsync(cancellationToken);
                // Each datagram is handled on its own task, so a slow upstream does not hold up
                // later queries. The handler logs its own failures.
                _ = Task.Run(() => HandleUdpQueryAsync(received, cancellationToken), CancellationToken.None);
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
                // Other receive errors are logged, and the loop keeps listening.
                Logging.SaveLog($"Brametia local DNS UDP receive failed: {ex.Message}");
            }
        }
    }

    private async Task HandleUdpQueryAsync(UdpReceiveResult received, CancellationToken cancellationToken)
    {
        // Stop clears the client, so a query handled after shutdown is dropped without a reply.
        if (_udpClient == null)
        {
            return;
        }

        try
        {
            var response = await _resolver(received.Buffer, cancellationToken);
            // The reply goes to the sender's endpoint as one datagram. If the resolver fails,
            // nothing is sent.
            await _udpClient.SendAsync(response, response.Length, received.RemoteEndPoint);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logging.SaveLog($"Brametia local DNS UDP query failed: {ex.Message}");
        }
    }

    private async Task RunTcpLoopAsync(CancellationToken cancellationToken)
    {
        if (_tcpListener == null)
        {
            return;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Each connection gets its own task, which may serve several queries in turn.
                var client = await _tcpListener.AcceptTcpClientAsync(cancellationToken);
                _ = Task.Run(() => HandleTcpClientAsync(client, cancellationToken), CancellationToken.None);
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
                Logging.SaveLog($"Brametia local DNS TCP accept failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Serves DNS over TCP on one connection. It reads a two-byte big-endian length and that many
    /// query bytes, then writes the reply framed the same way. This repeats until the client
    /// closes, sends a zero length, or cancellation is requested; bytes 0x00, 0x1D announce a
    /// 29-byte query.
    /// </summary>
    private async Task HandleTcpClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using var _ = client;
        await using var stream = client.GetStream();

        while (!cancellationToken.IsCancellationRequested)
        {
            var lengthBytes = await ReadExactOrNullAsync(stream, 2, cancellationToken);
            if (lengthBytes == null)
            {
                break;
            }

            var length = (lengthBytes[0] << 8) | lengthBytes[1];
            if (length <= 0)
            {
                break;
            }

            var query = await ReadExactOrNullAsync(stream, length, cancellationToken);
            if (query == null)
            {
                break;
            }

            var response = await _resolver(query, cancellationToken);
            await stream.WriteAsync(new[]
            {
                (byte)(response.Length >> 8),
                (byte)(response.Length & 0xff)
            }, cancellationToken);
            await stream.WriteAsync(response, cancellationToken);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the peer closes before all bytes arrive, so a normal
    /// disconnect ends the connection loop quietly.
    /// </summary>
    private static async Task<byte[]?> ReadExactOrNullAsync(NetworkStream stream, int length, CancellationToken cancellationToken)
    {
        var buffer = new byte[length];
        var offset = 0;
        while (offset < length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset, length - offset), cancellationToken);
            if (read == 0)
            {
                return null;
            }

            offset += read;
        }

        return buffer;
    }
}
