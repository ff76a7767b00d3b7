/*
 * Sends API requests over one of two transports and falls back when the primary fails. The primary
 * connects to a fixed IP on port 8443, and the legacy transport uses port 443. SendAsync asks
 * SelectAsync which transport to use; SelectAsync probes the primary and caches the answer for 60
 * seconds. A failed primary send also updates that cache. Requests for other hosts always go
 * through the legacy client with their URI unchanged. Copy rebuilds each outgoing request so its
 * port matches the chosen transport.
 */
using System.Net;
using System.Net.Sockets;

namespace ServiceLib.Common;

public sealed class RalmeRiaApiHandler : HttpMessageHandler
{
    public const string ApiHost = "api.service.example";
    public const string PrimaryApiIp = "203.0.113.10";

    /// <summary>
    /// These clients wrap the handlers passed to the constructor, so disposing this handler also
    /// disposes those handlers through them.
    /// </summary>
    private readonly HttpClient _primary;
    private readonly HttpClient _legacy;
    private readonly HttpClient _other = new(new SocketsHttpHandler { UseCookies = false });
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds the Environment.TickCount64 of the last probe or fallback; zero means no probe has run
    /// yet, and _usePrimary holds the cached answer.
    /// </summary>
    private long _checkedAt;
    private bool _usePrimary = true;

    // Keep redirects off so token-bearing headers cannot follow a server redirect outside known endpoints.
    // Connect explicitly to the managed API IP while keeping the original host in SNI/Host.
    public static HttpClient CreateClient()
    {
        var singleAddress = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(6),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectCallback = async (context, cancellation) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    var endpoint = context.DnsEndPoint.Host == ApiHost
                        ? new DnsEndPoint(PrimaryApiIp, context.DnsEndPoint.Port)
                        : context.DnsEndPoint;
                    await socket.ConnectAsync(endpoint, cancellation);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // The socket is disposed here because no NetworkStream was created to take
                    // ownership of it.
                    socket.Dispose();
                    throw;
                }
            }
        };

        var legacy = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(6)
        };
        // The outer 30 second timeout wraps the 25 second timeout of each inner client.
        return new HttpClient(new RalmeRiaApiHandler(singleAddress, legacy)) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public RalmeRiaApiHandler(HttpMessageHandler primary, HttpMessageHandler legacy)
    {
        _primary = new HttpClient(primary) { Timeout = TimeSpan.FromSeconds(25) };
        _legacy = new HttpClient(legacy) { Timeout = TimeSpan.FromSeconds(25) };
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        // Only the API host triggers the probe, so requests to other hosts never wait on the gate.
        var preferPrimary = request.RequestUri?.Host == ApiHost && await SelectAsync(cancellation);
        try
        {
            return await (preferPrimary ? _primary : _legacy).SendAsync(Copy(request, preferPrimary), cancellation);
        }
        catch (Exception exception) when (preferPrimary && (exception is HttpRequestException or OperationCanceledException))
        {
            // A cancelled caller token is rethrown. Any other failure, including the inner 25
            // second timeout, turns the primary off for the next 60 seconds and retries once over
            // legacy.
            if (cancellation.IsCancellationRequested)
                throw;
            _usePrimary = false;
            _checkedAt = Environment.TickCount64;
            return await _legacy.SendAsync(Copy(request, false), cancellation);
        }
    }

    private static HttpRequestMessage Copy(HttpRequestMessage source, bool primary)
    {
        // Primary requests target port 8443 and legacy ones port 443. Only request headers are
        // copied; content headers stay with the shared content object.
        var uri = source.RequestUri!.Host == ApiHost ? new UriBuilder(source.RequestUri) { Port = primary ? 8443 : 443 }.Uri : source.RequestUri;
        var copy = new HttpRequestMessage(source.Method, uri) { Version = source.Version, Content = source.Content };
        foreach (var header in source.Headers)
            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return copy;
    }

    private async Task<bool> SelectAsync(CancellationToken cancellation)
    {
        // The gate makes concurrent requests wait for a single probe result instead of each
        // probing.
        await _gate.WaitAsync(cancellation);
        try
        {
            var now = Environment.TickCount64;
            // Cache transport support for 60 seconds so repeated requests do not re-probe after an
            // intermittent network miss.
            if (_checkedAt != 0 && (now - _checkedAt) < 60_000)
                return _usePrimary;

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(7));
            try
            {
                using var response = await _primary.GetAsync("https://api.service.example:8443/api/v1/tariffs", timeout.Token);
                // The primary counts as usable only if the probe returns a success status and a
                // JSON media type. A success response with any other content type turns it off.
                _usePrimary = response.IsSuccessStatusCode
                    && response.Content.Headers.ContentType?.MediaType == "application/json";
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
            {
                // A caller cancellation escapes without updating the cache. Only a network error
                // or the probe's own 7 second timeout records the primary as unusable.
                cancellation.ThrowIfCancellationRequested();
                _usePrimary = false;
            }

            _checkedAt = now;
            return _usePrimary;
        }
        finally
        {
            _gate.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _primary.Dispose();
            _legacy.Dispose();
            _other.Dispose();
            _gate.Dispose();
        }
        base.Dispose(disposing);
    }
}
