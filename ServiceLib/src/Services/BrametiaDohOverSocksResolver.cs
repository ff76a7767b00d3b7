/*
 * Sends a raw DNS message as a DNS-over-HTTPS POST to an upstream reached through a SOCKS5 proxy
 * with no authentication. QueryAsync tries each upstream in order with a per-attempt timeout.
 * QuerySingleServerAsync tunnels a proxy connection to the upstream with ConnectSocksAsync and
 * wraps the same TcpClient in a secure stream from the factory. It then writes a hand-built
 * HTTP/1.1 request and parses the response itself. The body is taken by Content-Length when
 * present; otherwise it is read until the server closes, which the request asks for with
 * Connection: close. The TLS name and Host header are fixed to dns.google whatever upstream
 * address is used.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace ServiceLib.Services;

public sealed class BrametiaDohOverSocksResolver
{
    private const string DnsGoogleHost = "dns.google";
    private readonly string _socksHost;
    private readonly int _socksPort;
    private readonly IReadOnlyList<IPEndPoint> _dohServers;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Turns the tunnelled TcpClient and a host name into the stream used for HTTP. The default
    /// performs a TLS handshake; a factory passed to the constructor replaces it entirely.
    /// </summary>
    private readonly Func<TcpClient, string, CancellationToken, Task<Stream>> _secureStreamFactory;

    public BrametiaDohOverSocksResolver(
        string socksHost,
        int socksPort,
        IReadOnlyList<IPEndPoint> dohServers,
        TimeSpan timeout,
        Func<TcpClient, string, CancellationToken, Task<Stream>>? secureStreamFactory = null)
    {
        _socksHost = socksHost;
        _socksPort = socksPort;
        _dohServers = dohServers.Count > 0
            ? dohServers
            : new[] { new IPEndPoint(IPAddress.Parse("8.8.8.8"), 443) };
        // A zero or negative timeout falls back to six seconds, applied separately to each
        // upstream attempt.
        _timeout = timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(6) : timeout;
        _secureStreamFactory = secureStreamFactory ?? CreateTlsStreamAsync;
    }

    public async Task<byte[]> QueryAsync(byte[] dnsMessage, CancellationToken cancellationToken)
    {
        if (dnsMessage.Length == 0 || dnsMessage.Length > ushort.MaxValue)
        {
            throw new ArgumentException("DNS message length is invalid.", nameof(dnsMessage));
        }

        Exception? lastError = null;
        foreach (var dohServer in _dohServers)
        {
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(_timeout);
                return await QuerySingleServerAsync(dohServer, dnsMessage, timeoutCts.Token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or TimeoutException or OperationCanceledException or AuthenticationException or NotSupportedException)
            {
                // The filter also accepts AuthenticationException from a failed TLS handshake and
                // NotSupportedException from a non-IPv4 upstream, so both move on to the next
                // server. A caller cancellation is still rethrown at once.
                lastError = ex;
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
            }
        }

        throw new IOException("All DNS-over-HTTPS upstreams failed.", lastError);
    }

    private async Task<byte[]> QuerySingleServerAsync(
        IPEndPoint dohServer,
        byte[] dnsMessage,
        CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(_socksHost, _socksPort, cancellationToken);
        await using var networkStream = client.GetStream();

        // The proxy handshake runs on the raw network stream before any TLS. The TLS session is
        // therefore with the upstream itself, and the proxy only relays encrypted bytes.
        await ConnectSocksAsync(networkStream, dohServer, cancellationToken);
        // The factory receives the TcpClient rather than networkStream. The default calls
        // GetStream again and opens SslStream with leaveInnerStreamOpen, so the socket is closed
        // by the using declarations above.
        await using var stream = await _secureStreamFactory(client, DnsGoogleHost, cancellationToken);

        // Content-Length equals the DNS message size, and the message is written unencoded right
        // after the blank line. Connection: close lets a response without Content-Length be read
        // to end of stream.
        var request =
            $"POST /dns-query HTTP/1.1\r\n" +
            $"Host: {DnsGoogleHost}\r\n" +
            $"Accept: application/dns-message\r\n" +
            $"Content-Type: application/dns-message\r\n" +
            $"Content-Length: {dnsMessage.Length}\r\n" +
            $"Connection: close\r\n" +
            $"\r\n";

        var headerBytes = System.Text.Encoding.ASCII.GetBytes(request);
        await stream.WriteAsync(headerBytes, cancellationToken);
        await stream.WriteAsync(dnsMessage, cancellationToken);
        // Flushes so that any data the secure stream holds is sent before the response is awaited.
        await stream.FlushAsync(cancellationToken);

        // Reading the headers can pull in the start of the body. Those bytes come back separately
        // and are placed ahead of the rest of the body below.
        var (rawResponse, bufferedBody) = await ReadHttpHeadersAsync(stream, cancellationToken);
        if (!IsSuccessStatus(rawResponse))
        {
            throw new IOException($"DNS-over-HTTPS returned an error: {rawResponse.Split("\r\n").FirstOrDefault()}");
        }

        // With a Content-Length, exactly that many bytes are returned: a length of 120 with 40
        // bytes already buffered reads 80 more. Without one, the buffered bytes plus everything
        // until the server closes form the body.
        var contentLength = TryGetContentLength(rawResponse);
        if (contentLength.HasValue)
        {
            return await ReadBodyWithLengthAsync(stream, bufferedBody, contentLength.Value, cancellationToken);
        }

        using var bodyStream = new MemoryStream();
        bodyStream.Write(bufferedBody);
        await stream.CopyToAsync(bodyStream, cancellationToken);
        return bodyStream.ToArray();
    }

    /// <summary>
    /// The default secure stream allows TLS 1.2 or 1.3 and uses the given name for SNI and
    /// certificate name checking. A failed handshake throws AuthenticationException.
    /// </summary>
    private static async Task<Stream> CreateTlsStreamAsync(
        TcpClient client,
        string targetHost,
        CancellationToken cancellationToken)
    {
        var sslStream = new SslStream(client.GetStream(), leaveInnerStreamOpen: true);
        await sslStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = targetHost,
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                                  System.Security.Authentication.SslProtocols.Tls13
        }, cancellationToken);
        return sslStream;
    }

    /// <summary>
    /// Performs the SOCKS5 greeting with no authentication, sends the CONNECT request and checks
    /// the reply header, whose status byte must be 0. The variable-length bound address (4 bytes
    /// for IPv4, 16 for IPv6, or a length byte plus a name) and its two port bytes are read and
    /// dropped. This leaves the stream positioned at the tunnelled data.
    /// </summary>
    private static async Task ConnectSocksAsync(NetworkStream stream, IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(new byte[] { 0x05, 0x01, 0x00 }, cancellationToken);
        var methodResponse = await ReadExactAsync(stream, 2, cancellationToken);
        if (methodResponse[0] != 0x05 || methodResponse[1] != 0x00)
        {
            throw new IOException("SOCKS5 proxy refused no-auth mode.");
        }

        await stream.WriteAsync(BuildSocksConnectRequest(endpoint), cancellationToken);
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
    /// Builds an IPv4 CONNECT: version 5, command 1, reserved 0, address type 1, four address bytes
    /// and the big-endian port, so 443 becomes 0x01, 0xBB. Other families throw
    /// NotSupportedException, which QueryAsync treats as a failed upstream.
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

        throw new NotSupportedException("Only IPv4 DoH endpoints are supported.");
    }

    /// <summary>
    /// Reads in 512-byte chunks until the blank line that ends the headers appears. All accumulated
    /// bytes are rescanned each time, so a terminator split across two reads is still found.
    /// Returns the header text without the terminator, plus any bytes that came after it.
    /// </summary>
    private static async Task<(string Headers, byte[] BufferedBody)> ReadHttpHeadersAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[512];
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read == 0)
            {
                throw new IOException("DNS-over-HTTPS response ended before headers.");
            }

            memory.Write(buffer, 0, read);
            var bytes = memory.ToArray();
            var headerEnd = IndexOfHeaderEnd(bytes);
            if (headerEnd >= 0)
            {
                var headers = System.Text.Encoding.ASCII.GetString(bytes, 0, headerEnd);
                var bufferedBody = bytes.Skip(headerEnd + 4).ToArray();
                return (headers, bufferedBody);
            }
        }
    }

    /// <summary>
    /// Returns the index of the first CR LF CR LF, or -1; with fewer than four bytes the loop does
    /// not run.
    /// </summary>
    private static int IndexOfHeaderEnd(byte[] bytes)
    {
        for (var i = 0; i <= bytes.Length - 4; i++)
        {
            if (bytes[i] == '\r' && bytes[i + 1] == '\n' && bytes[i + 2] == '\r' && bytes[i + 3] == '\n')
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Only the status line is checked, for 200 or 204 with a space on each side, as in HTTP/1.1
    /// 200 OK. Any other status fails the attempt.
    /// </summary>
    private static bool IsSuccessStatus(string headers)
    {
        var statusLine = headers.Split("\r\n").FirstOrDefault() ?? string.Empty;
        return statusLine.Contains(" 200 ", StringComparison.Ordinal) ||
               statusLine.Contains(" 204 ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the first Content-Length header, matched case-insensitively, whose value parses as a
    /// non-negative integer. Lines that fail to parse are skipped, and null means none was found.
    /// </summary>
    private static int? TryGetContentLength(string headers)
    {
        foreach (var line in headers.Split("\r\n"))
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(line.Split(':', 2)[1].Trim(), out var length) &&
                length >= 0)
            {
                return length;
            }
        }

        return null;
    }

    /// <summary>
    /// Buffered bytes beyond Content-Length are dropped, and only the shortfall is read from the
    /// stream.
    /// </summary>
    private static async Task<byte[]> ReadBodyWithLengthAsync(Stream stream, byte[] bufferedBody, int contentLength, CancellationToken cancellationToken)
    {
        using var memory = new MemoryStream();
        var buffered = Math.Min(bufferedBody.Length, contentLength);
        memory.Write(bufferedBody, 0, buffered);

        var remaining = contentLength - buffered;
        if (remaining > 0)
        {
            var chunk = await ReadExactAsync(stream, remaining, cancellationToken);
            memory.Write(chunk);
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Fills the whole buffer, or throws IOException if the stream ends first.
    /// </summary>
    private static async Task<byte[]> ReadExactAsync(Stream stream, int length, CancellationToken cancellationToken)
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
