using System.Net;

namespace LantaTix;

public class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener;
    private CachedData? _data;
    private CancellationTokenSource? _cts;
    private Task? _runTask;

    public LocalHttpServer()
    {
        _listener = new HttpListener();
        _listener.Prefixes.Add("http://127.0.0.1:9527/");
    }

    /// <summary>
    /// Returns true when already listening, in which case the call only swaps the data, and false
    /// if binding fails.
    /// </summary>
    public bool Start(CachedData? data = null)
    {
        if (data != null) _data = data;
        if (_listener.IsListening) return true;
        _cts = new CancellationTokenSource();
        try
        {
            _listener.Start();
        }
        catch (HttpListenerException)
        {
            // Port in use or binding failed.
            return false;
        }
        _runTask = Task.Run(() => RunLoop(_cts.Token));
        return true;
    }

    private async Task RunLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var ctx = await _listener.GetContextAsync();
                // Each request runs on its own task so a slow client does not hold up the accept
                // loop; HandleRequest catches its own exceptions.
                _ = Task.Run(() => HandleRequest(ctx));
            }
            catch (HttpListenerException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // Ignore and continue
            }
        }
    }

    private void HandleRequest(HttpListenerContext ctx)
    {
        try
        {
            var req = ctx.Request;
            var resp = ctx.Response;

            // Requests from a non-loopback address get 403 with no body, on top of the
            // loopback-only prefix.
            if (!System.Net.IPAddress.IsLoopback(req.RemoteEndPoint.Address))
            {
                resp.StatusCode = 403;
                resp.Close();
                return;
            }

            var path = req.Url?.AbsolutePath ?? "";

            if (!path.StartsWith("/sub/"))
            {
                resp.StatusCode = 404;
                WriteText(resp, "Not found");
                return;
            }

            // "/sub/2" gives index 2; "/sub/" or "/sub/1/x" fail the parse and get 400, and
            // "/sub/-1" parses but fails the range check and gets 404.
            var idxStr = path[("/sub/".Length)..];
            if (!int.TryParse(idxStr, out var pkgIdx))
            {
                resp.StatusCode = 400;
                WriteText(resp, "Invalid package index");
                return;
            }

            if (_data == null || pkgIdx < 0 || pkgIdx >= _data.Packages.Count)
            {
                resp.StatusCode = 404;
                WriteText(resp, "Package not found");
                return;
            }

            var pkg = _data.Packages[pkgIdx];
            // Any type other than "clash-meta" serves the ralraRia text.
            var type = req.QueryString["type"] ?? "ralraria";

            var (text, ct) = type == "clash-meta"
                ? (pkg.SubClash, "text/yaml; charset=utf-8")
                : (pkg.SubRalraRia, "text/plain; charset=utf-8");

            if (string.IsNullOrEmpty(text))
            {
                resp.StatusCode = 404;
                WriteText(resp, "No subscription data cached");
                return;
            }

            resp.StatusCode = 200;
            resp.ContentType = ct;
            // no-store makes the client fetch fresh data each time instead of reusing an older
            // copy.
            resp.Headers.Add("Cache-Control", "no-store");
            WriteText(resp, text);
        }
        catch
        {
            // This is best effort: if the response was already closed, the assignment throws and
            // the exception is swallowed.
            try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Sets Content-Length before writing and then closes the response, so callers must not touch
    /// resp afterwards.
    /// </summary>
    private static void WriteText(HttpListenerResponse resp, string text)
    {
        var buffer = System.Text.Encoding.UTF8.GetBytes(text);
        resp.ContentLength64 = buffer.Length;
        resp.OutputStream.Write(buffer, 0, buffer.Length);
        resp.Close();
    }

    public void Dispose()
    {
        // Cancelling first makes the listener exception raised by Stop count as a shutdown, so the
        // loop breaks instead of retrying.
        _cts?.Cancel();
        try { _listener.Stop(); } catch { }
        _cts?.Dispose();
    }
}
