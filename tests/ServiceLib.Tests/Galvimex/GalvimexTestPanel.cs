/*
 * Runs a loopback HTTP server on a free port, and tests choose its answers per route. Tests
 * register handlers with On and point clients at Base or SubUrl. A background loop takes each
 * request in turn, adds it to Seen, and answers from the handler keyed by method and path, or with
 * 404 and "{}". Every answer is sent as JSON. Dispose stops the listener, which makes the loop's
 * wait throw and end.
 */
using System.Net;
using System.Text;

namespace ServiceLib.Tests.Galvimex;

/// <summary>
/// A loopback HTTP server for the tests: plays the subscription panel, support chat and update
/// feed. Each route answers from the handler the test gives; every request is recorded.
/// </summary>
public sealed class GalvimexTestPanel : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Func<Request, (int Status, string Body)>> _routes = new();

    public sealed record Request(string Method, string Path, string Query, string Body, string? Authorization);

    public List<Request> Seen { get; } = [];
    public string Base { get; }

    public GalvimexTestPanel()
    {
        // GetFreePort only finds a port that was free at that moment, so Start can still fail if
        // the port is taken. Attempts 0 to 4 catch the failure and try a fresh port; a sixth
        // failure escapes the constructor because the filter is then false.
        for (var attempt = 0; ; attempt++)
        {
            var port = Utils.GetFreePort();
            Base = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Clear();
            _listener.Prefixes.Add(Base + "/");
            try
            {
                _listener.Start();
                break;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
            }
        }
        // The loop runs unawaited for the server's lifetime and ends on its own once the listener
        // stops.
        _ = Task.Run(LoopAsync);
    }

    /// <summary>Subscription link whose panel endpoints this server answers.</summary>
    public string SubUrl(string token) => $"{Base}/subscription/{token}";

    /// <summary>
    /// The key is the method, a space and the path without the query, so query strings never affect
    /// matching. Registering the same key again replaces the earlier handler.
    /// </summary>
    public void On(string method, string path, Func<Request, (int, string)> handler) => _routes[method + " " + path] = handler;

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                // GetContextAsync throws once Dispose has stopped the listener; returning here is
                // the loop's only exit besides IsListening turning false.
                return;
            }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var req = new Request(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Request.Url.Query, body,
                ctx.Request.Headers["Authorization"]);
            // The test thread reads Seen while this loop adds to it, so the add happens under a
            // lock on the list itself.
            lock (Seen)
            {
                Seen.Add(req);
            }
            // Requests are served one at a time on the loop, so a slow handler holds back the next
            // request. For example, GET /other with no handler gets (404, "{}").
            var (status, text) = _routes.TryGetValue(req.Method + " " + req.Path, out var h) ? h(req) : (404, "{}");
            ctx.Response.StatusCode = status;
            if (status == 429)
            {
                // Only a 429 answer carries a Retry-After header, and it is always 7 seconds.
                ctx.Response.Headers["Retry-After"] = "7";
            }
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        // A second Dispose finds the listener already stopped and does nothing.
        if (!_listener.IsListening)
        {
            return;
        }
        _listener.Stop();
        _listener.Close();
    }
}
