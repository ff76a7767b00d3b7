/*
 * Provides a tiny HTTP/1.1 server that tests point clients at, plus records for what it received
 * and what it should send. The constructor starts listening on a free loopback port and launches
 * the accept loop. Each connection is parsed as one request: the head is read byte by byte, the
 * body per Content-Length, the request is added to Requests and handed to the handler, and the
 * reply is written with Connection: close. Last lets a test pick the newest request by path
 * prefix.
 */
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace ServiceLib.Tests.Small;

/// <summary>A request as the loopback server saw it.</summary>
internal sealed record Seen(string Method, string PathAndQuery, string Body, WebHeaderCollection Headers);

/// <summary>An answer: status, body, content type and extra headers.</summary>
internal sealed record Reply(int Status, string Body = "", string ContentType = "application/json", params (string Name, string Value)[] Headers)
{
    /// <summary>
    /// Gives status 200 with the default JSON content type.
    /// </summary>
    public static Reply Json(string body) => new(200, body);
}

/// <summary>
/// Test-only HTTP/1.1 server on 127.0.0.1 standing in for the panels, shops and update sites the
/// clients talk to. Each request is recorded and answered by the test's handler; every answer
/// closes its connection.
/// </summary>
internal sealed class Loopback : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Func<Seen, Reply> _handler;
    /// <summary>
    /// Connection tasks append to this list concurrently, so access goes through a lock on it, as
    /// Last does.
    /// </summary>
    public List<Seen> Requests { get; } = [];
    public string Url { get; }

    public Loopback(Func<Seen, Reply> handler)
    {
        _handler = handler;
        _listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        // Dispose stops the listener, which makes the accept throw and ends this loop. An
        // IOException on one connection only drops that connection.
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await Answer(client.GetStream()); } catch (IOException) { }
                }
            });
        }
    }

    private async Task Answer(NetworkStream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        // Reading stops exactly at CRLFCRLF so that no body byte is taken with the head. If the
        // client closes first, nothing is recorded or answered.
        while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            if (await stream.ReadAsync(one) == 0) return;
            head.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString([.. head]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        var headers = new WebHeaderCollection();
        // Each header is split at its first colon, so values that contain colons, such as URLs,
        // stay whole.
        foreach (var line in lines.Skip(1)) headers.Add(line[..line.IndexOf(':')].Trim(), line[(line.IndexOf(':') + 1)..].Trim());
        // If Content-Length is missing or not a number, the body is read as empty.
        var body = new byte[int.TryParse(headers["Content-Length"], out var n) ? n : 0];
        await stream.ReadExactlyAsync(body);
        // From "POST /a?b=1 HTTP/1.1", parts[1] is the path and query "/a?b=1".
        var parts = lines[0].Split(' ');
        var seen = new Seen(parts[0], parts[1], Encoding.UTF8.GetString(body), headers);
        lock (Requests) Requests.Add(seen);
        Reply reply;
        try { reply = _handler(seen); }
        catch (Exception e) { reply = new Reply(500, e.Message, "text/plain"); }
        var bytes = Encoding.UTF8.GetBytes(reply.Body);
        // The reason phrase is the HttpStatusCode name, for example 404 gives "NotFound", and an
        // undefined code prints as its number. Content-Length counts UTF-8 bytes, not characters.
        var text = new StringBuilder($"HTTP/1.1 {reply.Status} {(HttpStatusCode)reply.Status}\r\nContent-Type: {reply.ContentType}\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n");
        foreach (var (name, value) in reply.Headers) text.Append($"{name}: {value}\r\n");
        await stream.WriteAsync(Encoding.UTF8.GetBytes(text.Append("\r\n").ToString()));
        await stream.WriteAsync(bytes);
    }

    public Seen Last(string path)
    {
        // The newest match by ordinal prefix. Enumerable.Last throws InvalidOperationException if
        // no request matched.
        lock (Requests) return Requests.Last(r => r.PathAndQuery.StartsWith(path, StringComparison.Ordinal));
    }

    public void Dispose() => _listener.Stop();
}
