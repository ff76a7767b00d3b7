namespace ServiceLib.Handler;

/// <summary>
/// Measures a connection through a proxy.
/// </summary>
public static partial class ConnectionHandler
{
    /// <summary>
    /// The time (ms) of an HTTP GET of the ping URL through the proxy, the better of two tries
    /// on one connection; -1 when neither got an answer within the timeout (seconds).
    /// </summary>
    public static async Task<int> GetRealPingTime(IWebProxy webProxy, int downloadTimeout)
        => await GetRealPingTime(AppManager.Instance.Config.SpeedTestItem.SpeedPingTestUrl, webProxy, downloadTimeout);

    public static async Task<int> GetRealPingTime(string url, IWebProxy webProxy, int downloadTimeout, CancellationToken token = default)
    {
        var best = -1;
        try
        {
            using var client = new HttpClient(new SocketsHttpHandler { Proxy = webProxy, UseProxy = true })
            {
                Timeout = TimeSpan.FromSeconds(downloadTimeout),
            };
            for (var i = 0; i < 2; i++)
            {
                var timer = Stopwatch.StartNew();
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
                var elapsed = (int)timer.ElapsedMilliseconds;
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }
                best = best < 0 ? Math.Max(elapsed, 1) : Math.Min(best, Math.Max(elapsed, 1));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            Logging.SaveLog($"GetRealPingTime: {ex.Message}");
        }
        return best;
    }
}
