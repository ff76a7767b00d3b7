/*
 * Sends a raw DNS message to an upstream DNS server over TCP, tunnelled through a SOCKS5 proxy
 * that is reached without authentication. QueryAsync tries each configured upstream in list order
 * and gives each attempt its own timeout. For every attempt, QuerySingleServerAsync opens a fresh
 * proxy connection and sends the SOCKS5 greeting. It then sends a CONNECT built by
 * BuildSocksConnectRequest, consumes the reply in ReadSocksConnectResponseAsync, and exchanges one
 * length-prefixed DNS message. All reads go through ReadExactAsync, so a field is returned only
 * once all of its bytes have arrived.
 */
using System.Net;
using System.Net.Sockets;

namespace ServiceLib.Services;

public sealed class BrametiaDnsOverSocksResolver
{
    private readonly string _socksHost;
    private readonly int _socksPort;
    private readonly IReadOnlyList<IPEndPoint> _dnsServers;
    private readonly TimeSpan _timeout;

    public BrametiaDnsOverSocksResolver(string socksHost, int socksPort, IReadOnlyList<IPEndPoint> dnsServers, TimeSpan timeout)
    {
        _socksHost = socksHost;
        _socksPort = socksPort;
        _dnsServers = dnsServers.Count > 0
            ? dnsServers
            : new[] { new IPEndPoint(IPAddress.Parse("8.8.8.8"), 53) };
        // A zero or negative timeout falls back to five seconds. The value bounds each upstream
        // attempt separately, so with three upstreams a failing query can take about fifteen
        // seconds.
        _timeout = timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(5) : timeout;
    }

    /// <summary>
    /// Returns the raw response bytes from the first upstream that answers. The length check
    /// matches the two-byte TCP length prefix, which cannot carry more than 65535.
    /// </summary>
    public async Task<byte[]> QueryAsync(byte[] dnsMessage, CancellationToken cancellationToken)
    {
        if (dnsMessage.Length == 0 || dnsMessage.Length > ushort.MaxValue)
        {
            throw new ArgumentException("DNS message length is invalid.", nameof(dnsMessage));
        }

        Exception? lastError = null;
        foreach (var dnsServer in _dnsServers)
        {
            try
            {
                // The linked source lets either a caller cancellation or the per-attempt timeout
                // cancel the attempt. Its disposal at the end of each iteration releases the
                // timer.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(_timeout);
                return await QuerySingleServerAsync(dnsServer, dnsMessage, timeoutCts.Token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or TimeoutException or OperationCanceledException)
            {
                lastError = ex;
                // A cancellation caused only by the timeout moves on to the next upstream. A
                // caller cancellation is rethrown rather than reported as an upstream failure.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
            }
        }

        // Reached once every upstream has failed; the inner exception is the last failure seen.
        throw new IOException("All DNS-over-SOCKS upstreams failed.", lastError);
    }

    private async Task<byte[]> QuerySingleServerAsync(
        IPEndPoint dnsServer,
        byte[] dnsMessage,
        CancellationToken cancellationToken)
    {
        // A new connection is made per attempt, and the using declarations close the stream and
        // client when the method exits, including by exception.
        using var client = new TcpClient();
        await client.ConnectAsync(_socksHost, _socksPort, cancellationToken);
        await using var stream = client.GetStream();

        // SOCKS5 greeting: version 5, one method offered, method 0 (no authentication). The reply
        // must echo version 5 and select method 0.
        await stream.WriteAsync(new byte[] { 0x05, 0x01, 0x00 }, cancellationToken);
        var methodResponse = await ReadExactAsync(stream, 2, cancellationToken);
        if (methodResponse[0] != 0x05 || methodResponse[1] != 0x00)
        {
            throw new IOException("SOCKS5 proxy refused no-auth mode.");
        }

        // The proxy's CONNECT reply must be fully consumed before DNS bytes are sent, or its bytes
        // would be read as the DNS length prefix.
        await stream.WriteAsync(BuildSocksConnectRequest(dnsServer), cancellationToken);
        await ReadSocksConnectResponseAsync(stream, cancellationToken);

        // DNS over TCP frames each message with a two-byte big-endian length; a 300-byte query
        // gives 0x01, 0x2C.
        var lengthPrefix = new[]
        {
            (byte)(dnsMessage.Length >> 8),
            (byte)(dnsMessage.Length & 0xff)
        };
        await stream.WriteAsync(lengthPrefix, cancellationToken);
        await stream.WriteAsync(dnsMessage, cancellationToken);

        // The response length is decoded the same way, so a reply is at most 65535 bytes, and a
        // zero length is rejected.
        var responseLengthBytes = await ReadExactAsync(stream, 2, cancellationToken);
        var responseLength = (responseLengthBytes[0] << 8) | responseLengthBytes[1];
        if (responseLength <= 0)
        {
            throw new IOException("DNS upstream returned an empty response.");
        }

        return await ReadExactAsync(stream, responseLength, cancellationToken);
    }

    /// <summary>
    /// Builds a SOCKS5 CONNECT request: version 5, command 1 (connect), reserved 0, then an address
    /// type (1 for IPv4, 4 for IPv6). The raw address bytes follow, then the port in big-endian
    /// order, so port 53 yields 0x00, 0x35. IPv4 requests are 10 bytes and IPv6 requests are 22.
    /// </summary>
    private static byte[] BuildSocksConnectRequest(IPEndPoint endpoint)
    {
        if (endpoint.Address.AddressFamily == AddressFamily.InterNetwork)
        {
            var ip = endpoint.Address.GetAddressBytes();
            return new[]
            {
                (byte)0x05,
                (byte)0x01,
                (byte)0x00,
                (byte)0x01,
                ip[0],
                ip[1],
                ip[2],
                ip[3],
                (byte)(endpoint.Port >> 8),
                (byte)(endpoint.Port & 0xff)
            };
        }

        if (endpoint.Address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var ip = endpoint.Address.GetAddressBytes();
            var request = new byte[4 + 16 + 2];
            request[0] = 0x05;
            request[1] = 0x01;
            request[2] = 0x00;
            request[3] = 0x04;
            Buffer.BlockCopy(ip, 0, request, 4, ip.Length);
            request[20] = (byte)(endpoint.Port >> 8);
            request[21] = (byte)(endpoint.Port & 0xff);
            return request;
        }

        // QueryAsync does not catch NotSupportedException, so an upstream of another address
        // family ends the whole query.
        throw new NotSupportedException("Only IPv4 and IPv6 SOCKS destinations are supported.");
    }

    /// <summary>
    /// The reply header is version, status, reserved and address type; any non-zero status is put
    /// in the exception. The bound address that follows has a length set by its type: 4 bytes for
    /// IPv4, 16 for IPv6, or a length byte followed by a name. It is read together with its two
    /// port bytes and discarded.
    /// </summary>
    private static async Task ReadSocksConnectResponseAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var header = await ReadExactAsync(stream, 4, cancellationToken);
        if (header[0] != 0x05 || header[1] != 0x00)
        {
            throw new IOException($"SOCKS5 connect failed with code {header[1]}.");
        }

        var bindLength = header[3] switch
        {
            0x01 => 4,
            0x03 => (await ReadExactAsync(stream, 1, cancellationToken))[0],
            0x04 => 16,
            _ => throw new IOException("SOCKS5 proxy returned an unknown address type.")
        };

        await ReadExactAsync(stream, bindLength + 2, cancellationToken);
    }

    /// <summary>
    /// Loops because a stream read can return fewer bytes than requested. A zero-byte read means
    /// the peer closed, and this throws instead of returning a short buffer.
    /// </summary>
    private static async Task<byte[]> ReadExactAsync(NetworkStream stream, int length, CancellationToken cancellationToken)
    {
        var buffer = new byte[length];
        var offset = 0;
        while (offset < length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset, length - offset), cancellationToken);
            if (read == 0)
            {
                throw new IOException("Connection closed before enough data was received.");
            }

            offset += read;
        }

        return buffer;
    }
}
