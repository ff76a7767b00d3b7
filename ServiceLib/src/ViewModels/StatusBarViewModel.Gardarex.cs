using System.Net.Http;

namespace ServiceLib.ViewModels;

/// <summary>
/// The status bar as the Gardarex connection service and control app see it: the two switches,
/// and the connectivity check of the active server through the local proxy.
/// </summary>
public partial class StatusBarViewModel : IV2pnConnectionState
{
    /// <summary>The last check; Unknown until one ran, or after <see cref="InvalidateAvailability"/>.</summary>
    public AvailabilityCheckResult CurrentAvailability { get; private set; } = new();

    public DateTime? AvailabilityCheckedAt { get; private set; }

    /// <summary>Every finished check completes the waiters of its round.</summary>
    public GardarexCheckWaiters<AvailabilityCheckResult> AvailabilityChecked { get; } = new();

    /// <summary>VPN mode needs the rights to create the tunnel.</summary>
    public bool AllowEnableTun() => Utils.IsAdministrator();

    public void InvalidateAvailability()
    {
        CurrentAvailability = new();
        AvailabilityCheckedAt = null;
    }

    /// <summary>One HTTP check of the test URL through the local proxy port.</summary>
    public async Task TestServerAvailability(bool silent)
    {
        CurrentAvailability = new() { State = AvailabilityState.Checking };
        var config = _config ?? AppManager.Instance.Config;
        var port = config.Inbound.FirstOrDefault()?.LocalPort ?? 10808;
        var url = config.SpeedTestItem.SpeedPingTestUrl.IsNullOrEmpty() ? "https://www.gstatic.com/generate_204" : config.SpeedTestItem.SpeedPingTestUrl;
        var timeout = TimeSpan.FromSeconds(Math.Max(3, config.SpeedTestItem.SpeedTestTimeout));
        var result = await CheckAsync(url, new WebProxy($"socks5://127.0.0.1:{port}"), timeout);
        CurrentAvailability = result;
        AvailabilityCheckedAt = DateTime.Now;
        AvailabilityChecked.Complete(result);
        if (!silent)
        {
            NoticeManager.Instance.SendMessageEx($"Gardarex check: {result.State}{(result.IsAvailable ? $" {result.Time} ms" : string.Empty)}");
        }
    }

    /// <summary>A 2xx answer (or 204) is available; a redirect or another status is the check site's problem.</summary>
    internal static async Task<AvailabilityCheckResult> CheckAsync(string url, IWebProxy proxy, TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            using var handler = new HttpClientHandler { Proxy = proxy, UseProxy = true, AllowAutoRedirect = false };
            using var client = new HttpClient(handler) { Timeout = timeout };
            using var answer = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            var code = (int)answer.StatusCode;
            var ms = (int)watch.ElapsedMilliseconds;
            return code switch
            {
                >= 200 and < 300 => new() { State = AvailabilityState.Available, IsAvailable = true, Time = ms, HttpStatus = code },
                >= 300 and < 400 => new() { State = AvailabilityState.Redirected, Time = ms, HttpStatus = code, CheckUrlFailed = true },
                _ => new() { State = AvailabilityState.UnexpectedStatus, Time = ms, HttpStatus = code, CheckUrlFailed = true },
            };
        }
        catch (TaskCanceledException)
        {
            return new() { State = AvailabilityState.TimedOut, Time = (int)watch.ElapsedMilliseconds, CanSearchForReplacement = true };
        }
        catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ProxyTunnelError)
        {
            // the local proxy answered, the server behind it did not
            return new() { State = AvailabilityState.NoResponse, Time = (int)watch.ElapsedMilliseconds, CanSearchForReplacement = true };
        }
        catch (HttpRequestException)
        {
            return new() { State = AvailabilityState.Unreachable, Time = (int)watch.ElapsedMilliseconds, CanSearchForReplacement = true };
        }
    }
}
