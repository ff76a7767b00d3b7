/*
 * Serves fixed byte bodies over HTTP on a loopback port, so network code can be exercised without
 * leaving the machine. The constructor finds a free port, starts the HttpListener and launches a
 * background loop. The loop answers each request from the Files map and records every request in
 * Asked. Tests fill Files directly, through Put, or through ServePartners, which signs a partner
 * folder's published output and maps it under /feed. Dispose closes the listener, which ends the
 * loop through its catch or its IsListening check.
 */
using System.Net;
using System.Net.Sockets;

namespace ServiceLib.Tests.Gardarex;

/// <summary>A static HTTP server on 127.0.0.1 for the tests: path → (status, body); unknown paths answer 404.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keys are compared ordinally, so "/Feed/x" and "/feed/x" are different paths.
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// The serve loop appends to this under a lock on the list itself. Each entry is the path and
    /// query, plus a space and the Authorization header when one was sent, for example
    /// "/api/account Bearer user-token".
    /// </summary>
    public List<string> Asked { get; } = [];

    /// <summary>Headers every answer carries.</summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public LoopbackServer()
    {
        // Binding to port 0 lets the operating system pick a free port. The probe is stopped at
        // once so the HttpListener can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // The serve loop runs in the background. Its task is discarded, and the loop ends when the
        // listener closes.
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    public void Put(string path, string text) => Files[path] = System.Text.Encoding.UTF8.GetBytes(text);

    /// <summary>Publishes the partner folders under root/partners, signed with a new key, and serves them under /feed; the public key.</summary>
    public string ServePartners(string root, DateOnly today)
    {
        using var key = System.Security.Cryptography.ECDsa.Create();
        var (priv, pub) = GardarexPartnerSigning.NewKey();
        // Only the private PEM signs the output. The caller gets back just the public PEM, to
        // trust as a key.
        key.ImportFromPem(priv);
        GardarexPartnerPublisher.WriteOut(Path.Combine(root, "out"), GardarexPartnerPublisher.Publish(Path.Combine(root, "partners"), today, DateTimeOffset.UtcNow, local: true), key);
        foreach (var file in Directory.GetFiles(Path.Combine(root, "out")))
        {
            Files["/feed/" + Path.GetFileName(file)] = File.ReadAllBytes(file);
        }
        return pub;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }
            // The path with its query is tried first, so an entry registered with a query string
            // wins over the bare path.
            var path = context.Request.Url!.PathAndQuery;
            lock (Asked)
            {
                Asked.Add(path + (context.Request.Headers["Authorization"] is { } auth ? " " + auth : string.Empty));
            }
            foreach (var (name, value) in Headers)
            {
                context.Response.Headers[name] = value;
            }
            // If there is no exact match, "/sub/42?x=1" can still be answered by an entry for
            // "/sub/42".
            if (Files.TryGetValue(path, out var body) || Files.TryGetValue(context.Request.Url.AbsolutePath, out body))
            {
                context.Response.StatusCode = 200;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            // Close sends the response. An unknown path gets a 404 with an empty body.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
