/*
 * Starts Edge in app mode with a throwaway profile and resolver rules that send the website and
 * panel hosts to one given IP. It also builds an HttpClient that can reach only the panel host,
 * always dialling that same IP on port 443. One 15-minute lease token bounds every panel call, and
 * its expiry kills the browser. CheckPayment's first call records a baseline of completed orders,
 * and later calls import the plan when a new order appears. Dispose cancels the lease, releases
 * the handles and deletes the profile directory.
 */
using ServiceLib.Manager;
using ServiceLib.Services;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace ServiceLib.Minonia;

/// <summary>
/// Opens the purchase pages in Edge with the website and panel hosts mapped to
/// the given address, and talks to the panel over that same address. The lease
/// ends after 15 minutes and stops Edge. The browser process tree runs inside
/// a job object.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PurchaseRelay : IDisposable
{
    readonly HttpClient _panel;
    readonly Process _browser;
    readonly string _edge;
    readonly string _profile;
    readonly string _rules;
    readonly WindowsJobService _job;
    readonly CancellationTokenSource _lease = new(TimeSpan.FromMinutes(15));
    readonly CancellationTokenRegistration _expiry;
    bool _disposed;
    /// <summary>
    /// Stays null until the first CheckPayment and then holds that baseline.
    /// </summary>
    HashSet<string>? _completed;
    /// <summary>
    /// True once the lease has run out or been cancelled, or once the first Edge process has
    /// exited.
    /// </summary>
    public bool Ended => _lease.IsCancellationRequested || _browser.HasExited;
    public SubscribeInfo? UpdatedPlan { get; private set; }
    public PurchaseRelay(string address)
    {
        if (!IPAddress.TryParse(address, out var ip) || !OperatingSystem.IsWindows()) throw new InvalidOperationException();
        var panel = new Uri(MinoniaConfig.PanelUrl);
        var site = new Uri(MinoniaConfig.WebsiteUrl);
        // Both URLs must be HTTPS on the default port, because the connect callback always dials
        // port 443.
        if (new[] { panel, site }.Any(u => u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort)) throw new InvalidOperationException();
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectCallback = async (context, ct) =>
            {
                // Any host other than the panel, or any other port, fails before a socket opens.
                // Host-name checks on TLS still use the panel host, since only the TCP target is
                // replaced.
                if (context.DnsEndPoint.Host != panel.IdnHost || context.DnsEndPoint.Port != 443) throw new InvalidOperationException();
                var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await socket.ConnectAsync(ip, 443, ct);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };
        // The first msedge.exe that exists wins, searched in this folder order.
        try
        {
            _edge = new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.LocalApplicationData }
                        .Select(folder => Path.Combine(Environment.GetFolderPath(folder), "Microsoft", "Edge", "Application", "msedge.exe"))
                        .FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("Microsoft Edge");
        }
        catch { handler.Dispose(); _lease.Dispose(); throw; }
        // A new GUID-named profile per relay keeps its cookies apart from other sessions; Dispose
        // deletes it.
        _profile = Path.Combine(Path.GetTempPath(), "MinoNiaCheckout-" + Guid.NewGuid().ToString("N"));
        _rules = string.Join(", ", new[] { site.IdnHost, panel.IdnHost }.Distinct().Select(h => $"MAP {h} {ip}"));
        _panel = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
        // Dispose never runs for a constructor that throws, so each failure path releases what has
        // been created so far.
        try { _browser = LaunchPage(new Uri(MinoniaConfig.WebUrl("plan"))); }
        catch { _panel.Dispose(); _lease.Dispose(); throw; }
        try
        {
            _job = new WindowsJobService();
            // A browser that cannot join the job is killed rather than left outside it.
            if (!_job.AddProcess(_browser.Handle)) throw new InvalidOperationException();
        }
        catch { StopBrowser(); _job?.Dispose(); _browser.Dispose(); _panel.Dispose(); _lease.Dispose(); throw; }
        // This is registered last, so expiry can only fire once every field is set, and it kills
        // the browser when the lease ends.
        _expiry = _lease.Token.Register(StopBrowser);
    }
    Process LaunchPage(Uri page)
    {
        var p = new ProcessStartInfo(_edge) { UseShellExecute = false };
        foreach (var a in new[]
        {
            "--user-data-dir=" + _profile,
            "--no-first-run",
            "--no-proxy-server",
            "--disable-background-mode",
            "--disable-quic",
            "--host-resolver-rules=" + _rules,
            "--app=" + page.AbsoluteUri
        })
        {
            p.ArgumentList.Add(a);
        }
        return Process.Start(p) ?? throw new InvalidOperationException();
    }
    /// <summary>
    /// Launch a new page in the same job.
    /// </summary>
    public void RefreshPurchasePage()
    {
        if (Ended) throw new InvalidOperationException();
        // The using releases only the Process handle; the launched page keeps running.
        using var page = LaunchPage(MinoniaConfig.FreshPurchasePage());
        try
        {
            // A launcher that has already exited cannot join the job; that is not an error.
            if (!page.HasExited && !_job.AddProcess(page.Handle) && !page.HasExited) throw new InvalidOperationException();
        }
        catch (InvalidOperationException) when (page.HasExited)
        {
        }
        catch
        {
            // A page that is still running but not in the job is killed so it cannot outlive the
            // relay.
            if (!page.HasExited) page.Kill(entireProcessTree: true);
            throw;
        }
    }
    internal HttpClient PanelClient => _panel;
    internal async Task<string> ReadSubscription(string url, CancellationToken ct)
    {
        var uri = new Uri(url);
        var panel = new Uri(MinoniaConfig.PanelUrl);
        // The URL must point at the panel host over HTTPS on the default port with no user info.
        // Anything else throws here instead of failing in the connect callback.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.IdnHost != panel.IdnHost || !uri.IsDefaultPort || uri.UserInfo.Length > 0) throw new InvalidOperationException();
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("ralraRia/7.25.6");
        using var response = await _panel.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }
    /// <summary>
    /// The sync receives the relay itself, so it can use the pinned panel client, and it is bound
    /// to the lease.
    /// </summary>
    public Task<MinoniaSyncResult> SyncMember() => MinoniaSync.SyncAll(null, _lease.Token, this);
    public Task<List<Notice>> Notices(string auth)
        => XboardApi.FetchNotices(auth, _lease.Token, _panel);

    public async Task Login(string account, string password)
    {
        // The converted login name is sent, but the session is saved under the account as typed.
        MinoniaSession.SaveLogin(await XboardApi.Login(AccountName.ToLogin(account), password, _lease.Token, _panel), account);
    }

    public async Task<bool> CheckPayment(string auth)
    {
        var completed = await XboardApi.CompletedOrders(_panel, auth, _lease.Token);
        // Orders that were already complete at the first check never count as new; with baseline
        // {A}, a later {A, B} finds B.
        if (_completed == null) { _completed = completed; return false; }
        if (!completed.Except(_completed).Any()) return false;
        UpdatedPlan = await XboardApi.GetSubscribe(auth, _lease.Token, _panel);
        // A plan that is unavailable at the current Unix time returns false without importing,
        // though UpdatedPlan is still set.
        if (UpdatedPlan.UnavailableReason(DateTimeOffset.UtcNow.ToUnixTimeSeconds()) != null) return false;
        var sub = await ReadSubscription(UpdatedPlan.SubscribeUrl, _lease.Token);
        await MinoniaSync.ImportPurchasedNodes(UpdatedPlan, sub);
        return true;
    }
    void StopBrowser()
    {
        // Errors are swallowed because this runs from the expiry callback and from constructor
        // cleanup, where the process may already be gone or the kill may be refused.
        try { if (!_browser.HasExited) _browser.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        catch (AggregateException) { }
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling runs the expiry registration, which kills the browser before its Process
        // object is disposed below.
        _lease.Cancel();
        _expiry.Dispose();
        _job.Dispose();
        _browser.Dispose();
        _panel.Dispose();
        _lease.Dispose();
        try
        {
            // Deletion fails while Edge still holds files, and those errors are ignored.
            if (Directory.Exists(_profile)) Directory.Delete(_profile, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
