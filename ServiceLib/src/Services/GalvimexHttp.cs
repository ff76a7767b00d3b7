/*
 * Sends HTTP requests, preferring a local SOCKS proxy from GalvimexLocalGuard, and reports the
 * status and body together. SendAsync builds a fresh request per attempt on a cached client, caps
 * the body at MaxBody, and maps transport failures to a result with a null status. Only GET and
 * HEAD move on to a direct attempt after a proxy failure. The four cached clients are shared
 * static state behind _lock. IsSafeBrowserUrl and OpenUrl gate which links reach the default
 * browser.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ServiceLib.Common;

namespace ServiceLib.Services;

/// An HTTP outcome whose status and body travel together; a null status means transport failure.
public sealed record GalvimexHttpResult(int? Status, string? Body, TimeSpan? RetryAfter = null, string? TrialReason = null)
{
    /// <summary>
    /// Only 2xx counts as success, and a null status is never success.
    /// </summary>
    public bool IsSuccess => Status is { } s && s is >= 200 and < 300;
}

// Proxy-first, direct fallback on transport failure only, and only for GET/HEAD. A 4xx/5xx
// response is returned as-is (never re-requested through the fallback).
public static class GalvimexHttp
{
    private const string _tag = "GalvimexHttp";
    /// <summary>
    /// 256 KiB (262144 bytes) is the largest response body read into memory.
    /// </summary>
    private const int MaxBody = 256 * 1024;
    /// <summary>The Status of a result that got no HTTP reply at all.</summary>
    public static readonly int? NoHttpStatus = null;

    public static string UserAgent => Utils.GetVersion(false);

    /// <summary>
    /// _lock guards the direct clients and the proxied clients, each with and without redirects. A
    /// proxied entry is reused only for the same port and the same GalvimexLocalGuard.Pass;
    /// otherwise it is replaced.
    /// </summary>
    private static readonly object _lock = new();
    private static HttpClient _direct;
    private static HttpClient _noRedirectDirect;
    private static (int Port, string Pass, HttpClient Client)? _noRedirectSocks;
    private static (int Port, string Pass, HttpClient Client)? _socks;

    private static HttpClient NewClient(IWebProxy proxy, bool allowRedirects = true) =>
        new(new SocketsHttpHandler
        {
            Proxy = proxy,
            AllowAutoRedirect = allowRedirects,
            UseProxy = proxy is not null,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        })
        {
            // The client timeout is disabled because SendAsync enforces its own per-attempt
            // timeout through a linked token.
            Timeout = Timeout.InfiniteTimeSpan,
        };

    public static HttpClient ClientFor(int? socksPort) => Client(socksPort, true);

    /// <summary>
    /// A null, zero or negative port selects the direct client.
    /// </summary>
    private static HttpClient Client(int? socksPort, bool allowRedirects = true)
    {
        lock (_lock)
        {
            bool proxied = socksPort is > 0;
            if (!proxied)
            {
                return allowRedirects ? _direct ??= NewClient(null) : _noRedirectDirect ??= NewClient(null, false);
            }

            var cached = allowRedirects ? _socks : _noRedirectSocks;
            if (cached is { } c && c.Port == socksPort && c.Pass == GalvimexLocalGuard.Pass)
            {
                return c.Client;
            }

            HttpClient client = NewClient(GalvimexLocalGuard.Proxy(socksPort.Value), allowRedirects);
            if (allowRedirects)
            {
                _socks = (socksPort.Value, GalvimexLocalGuard.Pass, client);
            }
            else
            {
                _noRedirectSocks = (socksPort.Value, GalvimexLocalGuard.Pass, client);
            }

            return client;
        }
    }

    public static Task<GalvimexHttpResult> GetAsync(string url, int? socksPort, TimeSpan timeout, CancellationToken ct)
        => SendAsync(HttpMethod.Get, url, null, socksPort, timeout, ct);

    // Direct only, without following redirects.
    public static Task<GalvimexHttpResult> GetOriginBoundAsync(string url, TimeSpan timeout, CancellationToken ct)
        => SendAsync(HttpMethod.Get, url, null, null, timeout, ct, allowRedirects: false);

    public static Task<GalvimexHttpResult> PostJsonAsync<T>(string url, T body, int? socksPort, TimeSpan timeout, CancellationToken ct)
        => SendAsync(HttpMethod.Post, url, JsonSerializer.Serialize(body), socksPort, timeout, ct);

    public static async Task<GalvimexHttpResult> SendAsync(HttpMethod method, string url, string json, int? socksPort, TimeSpan timeout, CancellationToken ct, string userAgent = null, string loginVerifier = null, bool allowRedirects = true)
    {
        // With a port, for example 10808, the attempts are [10808, null], meaning the proxy first
        // and then direct. Without a port there is a single direct attempt.
        int?[] attempts = socksPort is > 0 ? [socksPort, null] : [null];
        foreach (var port in attempts)
        {
            // Each attempt gets its own timeout, linked so that the caller's token still cancels
            // it.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            try
            {
                using var req = new HttpRequestMessage(method, url);
                // TryParseAdd drops a malformed user agent instead of throwing.
                req.Headers.UserAgent.TryParseAdd(userAgent ?? UserAgent);
                req.Headers.Accept.ParseAdd("application/json");
                if (loginVerifier is not null)
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginVerifier);
                }

                if (json is not null)
                {
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                // ResponseHeadersRead returns before the body is read, so the size checks below
                // run before any body bytes are buffered.
                using var resp = await Client(port, allowRedirects).SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                // Bounded before any read: the buffer cap enforces MaxBody as well as Content-Length.
                string body = null;
                // With no Content-Length, LoadIntoBufferAsync throws HttpRequestException once the
                // body passes MaxBody. With a declared length over MaxBody the read is skipped and
                // the check below rejects the response.
                if (resp.Content.Headers.ContentLength is null or <= MaxBody)
                {
                    try
                    {
                        // A timeout during the body read is excluded by the catch filter, so it
                        // reaches the outer handlers as a cancellation.
                        await resp.Content.LoadIntoBufferAsync(MaxBody, cts.Token);
                        body = await resp.Content.ReadAsStringAsync(cts.Token);
                    }
                    catch (HttpRequestException) when (!cts.IsCancellationRequested)
                    {
                        // An oversized or broken body is a transport failure, never a 200 body.
                        return new GalvimexHttpResult(null, null);
                    }
                }

                if (resp.Content.Headers.ContentLength is > MaxBody)
                {
                    return new GalvimexHttpResult(null, null);
                }

                // Only the first X-Trial-Reason value is kept.
                string trialReason = resp.Headers.TryGetValues("X-Trial-Reason", out var trialValues) ? trialValues.FirstOrDefault() : null;
                // A 4xx or 5xx response is returned here with its body and is never retried.
                return new GalvimexHttpResult((int)resp.StatusCode, body, RetryAfterOf(resp), trialReason);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation by the caller is rethrown. A per-attempt timeout cancels cts
                // but not ct, so it falls through to the next catch and counts as a transport
                // failure.
                throw;
            }
            // Transport only (DNS, refused/RST, per-attempt timeout, TLS, protocol): a server that
            // answered with 4xx/5xx still returned.
            catch (Exception ex)
            {
                // Only the exception type name is logged, without its message or the URL.
                Logging.SaveLog($"{_tag}: request failed via {(port is null ? "direct" : "proxy")} ({ex.GetType().Name})");
                // Idempotent reads only: a failed POST may have reached the Worker, so replaying it
                // through the fallback could repeat it.
                if (method != HttpMethod.Get && method != HttpMethod.Head)
                {
                    // A POST or other non-read method ends after its first failed attempt.
                    return new GalvimexHttpResult(null, null);
                }
            }
        }

        // Reached only when every attempt of a GET or HEAD failed at the transport level.
        return new GalvimexHttpResult(null, null);
    }

    // Retry-After as a delay clamped to 0..600 seconds; null when absent.
    private static TimeSpan? RetryAfterOf(HttpResponseMessage resp)
    {
        var retryAfter = resp.Headers.RetryAfter;
        // A Retry-After date becomes the delay from now. A date 30 seconds in the past clamps to
        // 0, and a delta of 900 seconds clamps to 600.
        TimeSpan? delta = retryAfter?.Delta ?? (retryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : (TimeSpan?)null);
        return delta is { } d ? TimeSpan.FromSeconds(Math.Clamp(d.TotalSeconds, 0, 600)) : null;
    }

    /// Strict https-only target check for the browser: absolute, no control characters,
    /// no userinfo and a non-empty host.
    public static bool IsSafeBrowserUrl(string url) =>
        url is not null
        && !url.Any(char.IsControl)
        && Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.UserInfo.Length == 0
        && uri.Host.Length > 0;

    /// Opens an https URL with the user's default browser.
    public static bool OpenUrl(string url)
    {
        if (!IsSafeBrowserUrl(url))
        {
            Logging.SaveLog("GalvimexHttp: rejected non-https browser target");
            return false;
        }
        // Under the test hook nothing is launched, but true is returned as if the link opened.
        if (GalvimexTestHooks.NoOpen)
        {
            Logging.SaveLog("GalvimexHttp: open link suppressed (test instance, " + (GalvimexAccount.IsSafeRenewUrl(url) ? "our https link" : "other link") + ")");
            return true;
        }

        try
        {
            // The shell receives the URI's AbsoluteUri form rather than the raw string, and
            // UseShellExecute hands it to the system's default handler for https.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = new Uri(url).AbsoluteUri,
                UseShellExecute = true,
            };
            // The returned process handle is only disposed. Start can return null, which the using
            // statement tolerates.
            using var p = System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"GalvimexHttp: open link failed ({ex.GetType().Name})");
            return false;
        }
    }
}
