/*
 * Runs the DNS resolvers against servers built on loopback TCP listeners: a minimal SOCKS5 relay,
 * DNS-over-TCP servers and DoH servers, each answering an A query with a fixed address. Each
 * resolver is given the relay's port and an ordered list of upstreams. The tests check that it
 * moves past an unreachable or failing upstream, that it keeps the query ID, and that the local
 * UDP DNS proxy forwards through it. Every listener is recorded so that Dispose can stop it, which
 * also ends its accept loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using ServiceLib.Services;

namespace ServiceLib.Tests.Small.Brametia;

/// <summary>
/// DNS through the proxy: a loopback SOCKS5 no-auth relay (the core's inbound) in front of
/// loopback DNS-over-TCP and DoH upstreams that answer A queries with the address they are given.
/// </summary>
public class BrametiaDnsTests : IDisposable
{
    /// <summary>
    /// Holds every listener opened by Listen. Stopping one makes its pending AcceptTcpClientAsync
    /// throw, and that ends the background loop.
    /// </summary>
    private readonly List<TcpListener> _listeners = [];

    public void Dispose() => _listeners.ForEach(l => l.Stop());

    /// <summary>
    /// Binding to port 0 gets a free port, and the returned endpoint carries the real port. Each
    /// connection is served on its own task and disposed afterwards; its exceptions are swallowed
    /// so a broken exchange only shows up as the resolver's failure.
    /// </summary>
    private IPEndPoint Listen(Func<NetworkStream, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(async () => { using (c) try { await serve(c.GetStream()); } catch { } });
            }
        });
        return (IPEndPoint)listener.LocalEndpoint;
    }

    /// <summary>
    /// ReadExactlyAsync throws EndOfStreamException if the peer closes before n bytes arrive.
    /// </summary>
    private static async Task<byte[]> Read(Stream s, int n)
    {
        var b = new byte[n];
        await s.ReadExactlyAsync(b);
        return b;
    }

    /// <summary>
    /// The greeting is a version byte and a method count, so hello[1] says how many method bytes to
    /// skip before replying 5,0 (no authentication). The request header is version, command,
    /// reserved and address type. Type 4 reads a 16-byte IPv6 address, and any other type is read
    /// as 4 IPv4 bytes.
    /// </summary>
    private IPEndPoint Socks() => Listen(async s =>
    {
        var hello = await Read(s, 2);
        await Read(s, hello[1]);
        await s.WriteAsync(new byte[] { 5, 0 });
        var req = await Read(s, 4);
        var ip = new IPAddress(await Read(s, req[3] == 4 ? 16 : 4));
        // The port is big-endian: bytes 0x01,0xBB give 1<<8 | 187 = 443.
        var p = await Read(s, 2);
        var target = new TcpClient();
        // If the target cannot be reached, the relay replies with code 5 and closes. This is what
        // an upstream from Dead() produces.
        try { await target.ConnectAsync(ip, p[0] << 8 | p[1]); }
        catch { await s.WriteAsync(new byte[] { 5, 5, 0, 1, 0, 0, 0, 0, 0, 0 }); return; }
        await s.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 });
        using (target)
        {
            var up = target.GetStream();
            // WhenAny ends the relay as soon as either direction finishes; leaving the using block
            // then closes the target.
            await Task.WhenAny(s.CopyToAsync(up), up.CopyToAsync(s));
        }
    });

    /// <summary>
    /// Writes a 12-byte header: the ID big-endian, flags 0x0100 (recursion desired), one question
    /// and zero for every other count. Then each label is length-prefixed: "example.test" becomes
    /// 7,"example",4,"test". Last come the terminating zero, QTYPE 1 (A) and QCLASS 1 (IN).
    /// </summary>
    internal static byte[] Query(string name, ushort id)
    {
        var q = new List<byte> { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.')) { q.Add((byte)label.Length); q.AddRange(Encoding.ASCII.GetBytes(label)); }
        q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        return [.. q];
    }

    /// <summary>
    /// Starts from a copy of the query, so the ID and question are echoed. Sets the flags to 0x8180
    /// and the answer count to 1. Appends one record: a name pointer 0xC00C to offset 12, type A,
    /// class IN, TTL 60, length 4 and the address bytes.
    /// </summary>
    internal static byte[] Answer(byte[] query, IPAddress ip)
    {
        var a = query.ToArray();
        a[2] = 0x81; a[3] = 0x80; a[7] = 1;
        return [.. a, 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, .. ip.GetAddressBytes()];
    }

    /// <summary>
    /// This works because Answer puts the IPv4 address in the last four bytes.
    /// </summary>
    private static IPAddress AnsweredIp(byte[] answer) => new(answer[^4..]);

    /// <summary>
    /// DNS over TCP frames each message with a two-byte big-endian length, both for the query read
    /// here and for the reply written back.
    /// </summary>
    private IPEndPoint DnsOverTcp(IPAddress ip) => Listen(async s =>
    {
        var len = await Read(s, 2);
        var answer = Answer(await Read(s, len[0] << 8 | len[1]), ip);
        await s.WriteAsync(new byte[] { (byte)(answer.Length >> 8), (byte)answer.Length });
        await s.WriteAsync(answer);
    });

    /// <summary>
    /// Reads the header one byte at a time up to the blank line so that no body bytes are consumed,
    /// then reads exactly Content-Length bytes. The assertion requires the resolver to send a POST
    /// to /dns-query with that Host header, even though the connection goes to loopback. A status
    /// other than the default still returns a full answer body.
    /// </summary>
    private IPEndPoint Doh(IPAddress ip, string status = "200 OK") => Listen(async s =>
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)(await Read(s, 1))[0]);
        var length = int.Parse(Regex.Match(head.ToString(), @"Content-Length: (\d+)").Groups[1].Value);
        Assert.Contains("POST /dns-query HTTP/1.1\r\nHost: dns.google", head.ToString());
        var answer = Answer(await Read(s, length), ip);
        await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/dns-message\r\nContent-Length: {answer.Length}\r\n\r\n"));
        await s.WriteAsync(answer);
    });

    /// <summary>
    /// Opens and then stops a listener to get a loopback port that most likely has nothing
    /// listening, so a connection through the relay fails.
    /// </summary>
    private static IPEndPoint Dead()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var ep = (IPEndPoint)l.LocalEndpoint;
        l.Stop();
        return ep;
    }

    [Fact]
    public async Task DnsOverSocksMovesPastAnUpstreamTheProxyCannotReach()
    {
        var socks = Socks();
        // The dead upstream comes first, so the answer can only come from the second one.
        var resolver = new BrametiaDnsOverSocksResolver("127.0.0.1", socks.Port, [Dead(), DnsOverTcp(IPAddress.Parse("10.1.2.3"))], TimeSpan.FromSeconds(3));
        var answer = await resolver.QueryAsync(Query("example.test", 0x1234), default);
        // The reply must carry the query's ID 0x1234 unchanged.
        Assert.Equal((0x12, 0x34), (answer[0], answer[1]));
        Assert.Equal(IPAddress.Parse("10.1.2.3"), AnsweredIp(answer));

        var none = new BrametiaDnsOverSocksResolver("127.0.0.1", socks.Port, [Dead()], TimeSpan.FromSeconds(3));
        // With every upstream unreachable the resolver throws IOException, and an empty query is
        // refused with ArgumentException.
        await Assert.ThrowsAsync<IOException>(() => none.QueryAsync(Query("example.test", 1), default));
        await Assert.ThrowsAsync<ArgumentException>(() => none.QueryAsync([], default));
    }

    [Fact]
    public async Task DohOverSocksPostsTheMessageAndSkipsAFailingEndpoint()
    {
        var socks = Socks();
        // Stands in for the TLS stream factory and returns the raw socket stream, so the resolver
        // speaks plain HTTP to the loopback DoH servers.
        Task<Stream> Plain(TcpClient c, string host, CancellationToken ct) => Task.FromResult<Stream>(c.GetStream());
        var resolver = new BrametiaDohOverSocksResolver("127.0.0.1", socks.Port,
            [Doh(IPAddress.Parse("10.9.9.9"), "503 Service Unavailable"), Doh(IPAddress.Parse("10.4.5.6"))], TimeSpan.FromSeconds(3), Plain);
        // The first endpoint answers 503, so the address must come from the second.
        Assert.Equal(IPAddress.Parse("10.4.5.6"), AnsweredIp(await resolver.QueryAsync(Query("doh.test", 7), default)));

        var afterIpv6 = new BrametiaDohOverSocksResolver("127.0.0.1", socks.Port,
            [new IPEndPoint(IPAddress.IPv6Loopback, 443), Doh(IPAddress.Parse("10.4.5.7"))], TimeSpan.FromSeconds(3), Plain);
        Assert.Equal(IPAddress.Parse("10.4.5.7"), AnsweredIp(await afterIpv6.QueryAsync(Query("doh.test", 8), default)));
    }

    [Fact]
    public async Task LocalDnsProxyAnswersUdpQueriesThroughTheResolver()
    {
        var socks = Socks();
        var resolver = new BrametiaDnsOverSocksResolver("127.0.0.1", socks.Port, [DnsOverTcp(IPAddress.Parse("10.7.7.7"))], TimeSpan.FromSeconds(3));
        // Port 0 lets the proxy take a free port, which it reports as UdpPort.
        using var proxy = (await BrametiaLocalDnsProxyService.StartFirstAvailableAsync([IPAddress.Loopback], 0, resolver.QueryAsync, default))!;

        using var udp = new UdpClient(AddressFamily.InterNetwork);
        await udp.SendAsync(Query("local.test", 42), new IPEndPoint(IPAddress.Loopback, proxy.UdpPort));
        // The token makes a missing reply fail the test after 5 s instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var reply = await udp.ReceiveAsync(timeout.Token);
        Assert.Equal(IPAddress.Parse("10.7.7.7"), AnsweredIp(reply.Buffer));

        // Holding the requested port on the only candidate address makes StartFirstAvailableAsync
        // throw IOException rather than pick another port.
        var taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)taken.Client.LocalEndPoint!).Port;
        await Assert.ThrowsAsync<IOException>(() => BrametiaLocalDnsProxyService.StartFirstAvailableAsync([IPAddress.Loopback], port, resolver.QueryAsync, default));
        taken.Dispose();
    }
}
