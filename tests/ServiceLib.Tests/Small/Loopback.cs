using System.Text;
using System.Net;

namespace ServiceLib.Tests.Small;

/// <summary>A request as the loopback server saw it.</summary>
internal sealed record Seen(string Method, string PathAndQuery, string Body, WebHeaderCollection Headers);

/// <summary>An answer: status, body, content type and extra headers.</summary>
internal sealed record Reply(int Status, string Body = "", string ContentType = "application/json", params (string Name, string Value)[] Headers)
{
    public static Reply Json(string body) => new(200, body);
}

/// <summary>
/// Test-only HTTP server on 127.0.0.1 standing in for the panels, shops and update sites the
/// clients talk to. Each request is recorded and answered by the test's handler.
/// </summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<Seen, Reply> _handler;
    public List<Seen> Requests { get; } = [];
    public string Url { get; }

    public Loopback(Func<Seen, Reply> handler)
    {
        _handler = handler;
        for (var attempt = 0; ; attempt++)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            try
            {
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                break;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                _listener.Prefixes.Clear();
            }
        }
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(ctx.Request.InputStream);
            var seen = new Seen(ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, await reader.ReadToEndAsync(), (WebHeaderCollection)ctx.Request.Headers);
            lock (Requests) Requests.Add(seen);
            Reply reply;
            try { reply = _handler(seen); }
            catch (Exception e) { reply = new Reply(500, e.Message, "text/plain"); }
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.ContentType;
            foreach (var (name, value) in reply.Headers) ctx.Response.Headers[name] = value;
            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public Seen Last(string path)
    {
        lock (Requests) return Requests.Last(r => r.PathAndQuery.StartsWith(path, StringComparison.Ordinal));
    }

    public void Dispose() => _listener.Close();
}
