/*
 * Diagnoses why a proxy connection fails by running timed probes and turning their results into
 * one verdict. RunAsync drives the sequence. When no tunnel is on, it tries direct HTTPS to two
 * groups of sites, a raw TCP connect to the server's port and, if foreign sites answered, a QUIC
 * handshake. When a proxy is given, it fetches a small URL and then a ranged large download
 * through that proxy. Every probe appends a GardarexProbe to a shared list that the report copies at
 * the end, and Decide is a pure function over the nullable results, where null means not run or
 * not applicable.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Quic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace ServiceLib;

/// Gardarex block-check — a diagnostic: it measures, it changes nothing.
///
/// Two questions, answered separately, because they call for different repairs:
///   - which sites does the line itself reach directly, and is the server's port open?
///   - does the PROXY carry a small request and a larger download intact?
///
/// Both halves are tested with the app's own HTTP machinery; the verdict is drawn from
/// the results by <see cref="Decide"/>.
public sealed class GardarexBlockCheck
{
    /// Reachable in the open, and inside a Russian whitelist.
    public static readonly string[] RussianUrls = ["https://ya.ru/", "https://vk.com/"];

    /// Outside any whitelist.
    public static readonly string[] ForeignUrls =
        ["https://www.google.com/generate_204", "https://github.com/", "https://www.wikipedia.org/"];

    /// Reachable everywhere, and small.
    public const string SmallUrl = "https://www.gstatic.com/generate_204";

    /// Larger downloads fetched through the proxy, tried in order.
    public static readonly string[] LargeUrls =
        [$"https://speed.cloudflare.com/__down?bytes={LargeBytes}", "https://proof.ovh.net/files/1Mb.dat"];

    /// How much of a large download must arrive through the proxy.
    public const int LargeBytes = 256 * 1024;

    /// Below this many bytes, a download through the proxy that stopped is read as a freeze.
    public const int FreezeCeiling = 96 * 1024;

    /// <summary>
    /// The profile whose address and port the raw connect targets; when it is null, the port probe
    /// is skipped and reports null.
    /// </summary>
    private readonly ProfileItem? _server;
    private readonly IWebProxy? _proxy;
    /// <summary>
    /// When true, a tunnel captures the traffic, so every direct probe is skipped and its result
    /// stays null.
    /// </summary>
    private readonly bool _tun;

    /// <summary>
    /// Bounds the connect and the wait for response headers in site probes and in the large
    /// download; it is also the handler's connect timeout.
    /// </summary>
    private static readonly TimeSpan SiteTimeout = TimeSpan.FromSeconds(7);
    /// <summary>
    /// Applies to each single read of the large body and restarts on every read, so a slow but
    /// steady transfer goes on and only one that goes quiet for 8 seconds is cut.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(8);

    /// Hosts tried in order for the QUIC probe.
    public static readonly string[] QuicHosts = ["cloudflare-quic.com", "www.google.com"];

    /// <summary>
    /// Filled by each probe in the order the probes run; nothing clears it, and RunAsync hands a
    /// copy to the report.
    /// </summary>
    private readonly List<GardarexProbe> _probes = [];

    public GardarexBlockCheck(ProfileItem? server, IWebProxy? proxy, bool tun)
    {
        _server = server;
        _proxy = proxy;
        _tun = tun;
    }

    /// Runs the direct checks (unless a tunnel is on) and the proxy checks (when a proxy is given).
    /// <param name="ct">Cancels the run; every read also has its own timeout.</param>
    public async Task<GardarexBlockReport> RunAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Each result stays null if its check is not run, and Decide reads null as unknown rather
        // than as failed.
        var russian = null as bool?;
        var foreign = null as bool?;
        var server = null as bool?;
        var quic = null as bool?;
        var small = null as bool?;
        var large = null as bool?;
        long largeBytes = 0;

        // Direct checks only mean something when no tunnel captures the traffic.
        if (!_tun)
        {
            progress?.Report("russian");
            russian = await AnyAsync("ru", RussianUrls, ct);
            progress?.Report("foreign");
            foreign = await AnyAsync("foreign", ForeignUrls, ct);
            progress?.Report("server");
            server = await ServerPortAsync(ct);

            // QUIC is only probed when some foreign site answered directly; its result goes into
            // the report but is not passed to Decide.
            if (foreign == true)
            {
                progress?.Report("quic");
                quic = await QuicAsync(ct);
            }
        }

        if (_proxy != null)
        {
            progress?.Report("proxy");
            small = await SiteAsync("proxy-small", SmallUrl, _proxy, ct);

            // The large download only runs after the small request succeeded, so a failed large
            // download points at size rather than at a dead proxy.
            if (small == true)
            {
                progress?.Report("large");
                (large, largeBytes) = await LargeAsync(ct);
            }
        }

        // largeBytes is passed so that Decide can tell a freeze from a cut that happened after
        // much data had arrived.
        return new GardarexBlockReport(Decide(!_tun, russian, foreign, server, small, large, largeBytes), !_tun, russian, foreign,
            server, quic, small, large, largeBytes, _probes.ToList());
    }

    /// What the numbers say. Kept apart from the collection, since it is the part with a
    /// way to be wrong.
    public static EV2pnBlockVerdict Decide(bool directChecked, bool? russian, bool? foreign, bool? server, bool? proxySmall,
        bool? proxyLarge, long largeBytes)
    {
        // A proxy that carries both downloads gives Fine, whatever the direct probes found.
        if (proxySmall == true && proxyLarge == true)
        {
            return EV2pnBlockVerdict.Fine;
        }

        if (directChecked)
        {
            // Both direct groups failed, so the line itself reaches nothing.
            if (russian == false && foreign == false)
            {
                return EV2pnBlockVerdict.NoInternet;
            }

            // Domestic sites answer but no foreign one does, the whitelist pattern.
            if (russian == true && foreign == false)
            {
                return EV2pnBlockVerdict.Whitelist;
            }

            // Foreign sites answer but the port connect failed; a skipped port probe is null and
            // never takes this branch.
            if (foreign == true && server == false)
            {
                return EV2pnBlockVerdict.ServerBlocked;
            }
        }

        // Example: 40 KB read is below the 98304-byte ceiling and gives Freeze, while 120 KB read
        // got past the ceiling and gives Unknown.
        if (proxySmall == true && proxyLarge == false)
        {
            return largeBytes >= FreezeCeiling ? EV2pnBlockVerdict.Unknown : EV2pnBlockVerdict.Freeze;
        }

        // The proxy fails even for a small request while the port is open or untested, so the cut
        // lies on the proxy path.
        if (proxySmall == false && server != false)
        {
            return EV2pnBlockVerdict.ProxyCut;
        }

        // No proxy to test, but the direct line reaches everything.
        if (proxySmall == null && directChecked && russian == true && foreign == true && server != false)
        {
            return EV2pnBlockVerdict.Fine;
        }

        // Every other mix, such as a tunnel run with no proxy, falls through to Unknown.
        return EV2pnBlockVerdict.Unknown;
    }

    /// Any yes is carried.
    private async Task<bool?> AnyAsync(string name, IEnumerable<string> urls, CancellationToken ct)
    {
        // Stops at the first URL that answers, so later URLs are not probed; returns false only
        // after every URL has failed.
        foreach (var url in urls)
        {
            if (await SiteAsync(name, url, null, ct) == true)
            {
                return true;
            }
        }

        return false;
    }

    private async Task<bool?> SiteAsync(string name, string url, IWebProxy? proxy, CancellationToken ct)
    {
        // A fresh client per probe means no connection is reused, so each timing includes its own
        // connect and TLS handshake.
        using var client = NewClient(proxy);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on the site timeout or on caller cancellation; the when filters
        // below tell the two apart.
        deadline.CancelAfter(SiteTimeout);
        var timer = Stopwatch.StartNew();

        try
        {
            // Only headers are awaited, and any status code counts as reached, a 404 or an
            // unfollowed redirect included; the body is never read.
            using var response =
                await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            _probes.Add(new GardarexProbe(name, true, (int)timer.ElapsedMilliseconds,
                $"{Host(url)} {(int)response.StatusCode}"));
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the site timeout fired; cancellation by the caller is not caught
            // and ends the whole run.
            _probes.Add(new GardarexProbe(name, false, (int)timer.ElapsedMilliseconds, $"{Host(url)} timeout"));
        }
        catch (HttpRequestException ex)
        {
            // DNS, connect and TLS failures arrive here, and Short reduces each to the innermost
            // socket error or exception type.
            _probes.Add(new GardarexProbe(name, false, (int)timer.ElapsedMilliseconds, $"{Host(url)} {Short(ex)}"));
        }

        return false;
    }

    /// A raw connect to the server's port: enough to tell "the address is gone" from "the
    /// proxy will not carry it".
    /// Skipped for UDP-ish transports: a TCP connect there proves nothing.
    private async Task<bool?> ServerPortAsync(CancellationToken ct)
    {
        // A skipped probe is still recorded, with a null result and 0 ms, and returning null keeps
        // Decide from reading it as blocked.
        if (_server == null || _server.Address.IsNullOrEmpty() || _server.Port <= 0 || UsesUdp(_server))
        {
            _probes.Add(new GardarexProbe("server", null, 0, null));
            return null;
        }

        var timer = Stopwatch.StartNew();
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(6));
            using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            // Only the TCP connect is tested; nothing is sent, and disposal closes the socket.
            await socket.ConnectAsync(_server.Address, _server.Port, deadline.Token);
            _probes.Add(new GardarexProbe("server", true, (int)timer.ElapsedMilliseconds, null));
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _probes.Add(new GardarexProbe("server", false, (int)timer.ElapsedMilliseconds, "timeout"));
        }
        catch (SocketException ex)
        {
            // The socket error name, for example ConnectionRefused or TimedOut, becomes the probe
            // detail.
            _probes.Add(new GardarexProbe("server", false, (int)timer.ElapsedMilliseconds, ex.SocketErrorCode.ToString()));
        }

        return false;
    }

    public static bool UsesUdp(ProfileItem server)
    {
        // True for the listed config types, or when the profile's network is quic or kcp; for
        // these a TCP connect to the port would say nothing.
        var net = server.ConfigType is EConfigType.WireGuard or EConfigType.Hysteria2 or EConfigType.TUIC
                  || server.ConfigType == EConfigType.Masque;
        return net || server.GetNetwork() is "quic" or "kcp";
    }

    /// Whether a QUIC handshake with a well-known host gets through.
    private async Task<bool?> QuicAsync(CancellationToken ct)
    {
        // Without platform QUIC support the probe is recorded as not run rather than as failed.
        if (!QuicConnection.IsSupported)
        {
            _probes.Add(new GardarexProbe("quic", null, 0, "unsupported"));
            return null;
        }

        foreach (var host in QuicHosts)
        {
            // Each host gets its own 6-second deadline, so a slow first host does not use up the
            // second host's time.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(6));
            var timer = Stopwatch.StartNew();
            try
            {
                // Success means the QUIC and TLS handshake with the h3 protocol completed; no
                // stream is opened, and the connection is disposed at once.
                await using var connection = await QuicConnection.ConnectAsync(new QuicClientConnectionOptions
                {
                    RemoteEndPoint = new DnsEndPoint(host, 443),
                    DefaultStreamErrorCode = 0,
                    DefaultCloseErrorCode = 0,
                    ClientAuthenticationOptions = new SslClientAuthenticationOptions
                    {
                        TargetHost = host,
                        ApplicationProtocols = [new SslApplicationProtocol("h3")]
                    }
                }, deadline.Token);
                _probes.Add(new GardarexProbe("quic", true, (int)timer.ElapsedMilliseconds, host));
                return true;
            }
            catch (Exception ex) when (ex is QuicException or OperationCanceledException or AuthenticationException or SocketException
                                        && !ct.IsCancellationRequested)
            {
                // A failure is recorded for each host before the loop moves on; a timeout is named
                // as such, and any other error by its exception type.
                _probes.Add(new GardarexProbe("quic", false, (int)timer.ElapsedMilliseconds,
                    $"{host} {(ex is OperationCanceledException ? "timeout" : ex.GetType().Name)}"));
            }
        }

        return false;
    }

    /// Tries each large URL until one answers; on no answer, reports the most bytes read.
    private async Task<(bool? Result, long Bytes)> LargeAsync(CancellationToken ct)
    {
        // best keeps the most bytes any attempt read, so a later attempt that failed sooner does
        // not hide a longer earlier read.
        long best = 0;
        foreach (var url in LargeUrls)
        {
            var (complete, read, answered) = await DownloadAsync(url, ct);
            best = Math.Max(best, read);
            if (complete)
            {
                return (true, read);
            }

            // Once a URL has sent headers, its result stands. Example: the first URL times out
            // before headers and the second stalls at 50 KB, giving (false, 51200).
            if (answered)
            {
                return (false, read);
            }
        }

        return (false, best);
    }

    private async Task<(bool Complete, long Bytes, bool Answered)> DownloadAsync(string url, CancellationToken ct)
    {
        using var client = NewClient(_proxy);
        var timer = Stopwatch.StartNew();
        long read = 0;
        var answered = false;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks only for bytes 0 to 262143; a server that ignores ranges is still cut off by the
        // read loop at the same cap.
        request.Headers.Range = new RangeHeaderValue(0, LargeBytes - 1);

        try
        {
            using var headers = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This deadline covers only the wait for headers; body reads use their own stall
            // tokens, linked to the caller token.
            headers.CancelAfter(SiteTimeout);

            using var response =
                await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token);
            // Set before the body is read, so a stall or a reset during the body still reports the
            // URL as answered.
            answered = true;
            if (!response.IsSuccessStatusCode)
            {
                // This path returns answered as false with zero bytes, so LargeAsync goes on to
                // the next URL.
                _probes.Add(new GardarexProbe("proxy-large", false, (int)timer.ElapsedMilliseconds,
                    $"{Host(url)} {(int)response.StatusCode}"));
                return (false, 0, false);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            // With full reads, 16 reads of 16 KB reach the 256 KB cap.
            var buffer = new byte[16 * 1024];
            while (read < LargeBytes)
            {
                // A new stall deadline for each read; a read that gets nothing within 8 seconds
                // throws and is caught below as a stall.
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                stall.CancelAfter(StallTimeout);
                var count = await stream.ReadAsync(buffer, stall.Token);
                // Zero bytes means the server ended the body, which can come before the cap.
                if (count == 0)
                {
                    break;
                }

                read += count;
            }

            // A read that ran to the cap, or to the whole of a stated length past the ceiling,
            // means nothing stalled.
            var complete = read >= LargeBytes || response.Content.Headers.ContentLength is { } length &&
                           read >= length && length > FreezeCeiling;
            // Example: a stated length of 200000 read in full counts as complete, and a stated
            // length of 50000 read in full does not, being under the ceiling. Sizes in the detail
            // are whole KB, rounded down.
            _probes.Add(new GardarexProbe("proxy-large", complete, (int)timer.ElapsedMilliseconds,
                $"{Host(url)} {read / 1024} KB"));
            return (complete, read, true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Stalled: nothing arrived within the timeout.
            _probes.Add(new GardarexProbe("proxy-large", false, (int)timer.ElapsedMilliseconds,
                $"{Host(url)} stalled at {read / 1024} KB"));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Covers a reset or broken connection during the body; the detail names the innermost
            // cause and how far the read got.
            _probes.Add(new GardarexProbe("proxy-large", false, (int)timer.ElapsedMilliseconds,
                $"{Host(url)} {Short(ex)} at {read / 1024} KB"));
        }

        // Reached after a stall or a transport error, and answered tells LargeAsync whether
        // headers had arrived first.
        return (false, read, answered);
    }

    private static HttpClient NewClient(IWebProxy? proxy)
    {
        // Redirects are off, so a 3xx is reported as it is; with no proxy, UseProxy false also
        // keeps any system proxy out of the direct probes.
        return new HttpClient(new SocketsHttpHandler
        {
            Proxy = proxy,
            UseProxy = proxy != null,
            AllowAutoRedirect = false,
            ConnectTimeout = SiteTimeout
        });
    }

    private static string Host(string url)
    {
        // Falls back to the raw string when the URL does not parse, so building a probe detail
        // never throws.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
    }

    /// `SocketException` names where a connect or a read stopped; all the rest don't.
    private static string Short(Exception ex)
    {
        // Walks to the innermost exception, since HttpRequestException usually wraps the socket or
        // TLS error that names the failure.
        var inner = ex;
        while (inner.InnerException is { } next)
        {
            inner = next;
        }

        return inner is SocketException socket ? socket.SocketErrorCode.ToString() : inner.GetType().Name;
    }
}

/// A bypass variant: a fragment setting and the transport built from it.
public sealed record GardarexBypassVariant(string Id, GardarexFragment Fragment)
{
    /// <summary>
    /// Built once per instance from Fragment and an empty collection, then only read.
    /// </summary>
    public GardarexTransport Transport { get; } = new(Fragment, []);
}
