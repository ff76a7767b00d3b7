/*
 * What the reconnect guard needs to know about the network: a fingerprint of the active
 * adapters and their gateways (so a change of network is noticed), whether any network is up,
 * and probes that go only through the running core's local SOCKS port (never direct).
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace ServiceLib.Services;

public static class GalvimexNetwork
{
    /// <summary>Fingerprint when no adapter with a gateway is up.</summary>
    public const string None = "none";

    /// <summary>A short hash of the up adapters with gateways; "none" offline, "?" when it cannot be read.</summary>
    public static string Current()
    {
        try
        {
            var parts = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => (n.Id, Gw: n.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString()).Order().ToList()))
                .Where(x => x.Gw.Count > 0)
                .OrderBy(x => x.Id, StringComparer.Ordinal)
                .Select(x => x.Id + "=" + string.Join(",", x.Gw))
                .ToList();
            return parts.Count == 0 ? None
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(";", parts))))[..16];
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GalvimexNetwork: adapters unreadable (" + ex.GetType().Name + ")");
            return "?";
        }
    }

    /// <summary>A network is up unless the fingerprint says none; unknown counts as up.</summary>
    public static bool IsUp(string fingerprint) => fingerprint.IsNotEmpty() && fingerprint != None;

    /// <summary>True when <paramref name="url"/> answers through the local SOCKS port within the timeout.</summary>
    public static async Task<bool> ProbeThroughCoreAsync(int port, string url, TimeSpan timeout, CancellationToken ct = default)
    {
        if (port <= 0 || url.IsNullOrEmpty())
        {
            return false;
        }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var resp = await GalvimexHttp.ClientFor(port).SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return (int)resp.StatusCode is >= 200 and < 400;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Probes the configured ping URL, then the well-known ones, through the core; any answer is enough.</summary>
    public static async Task<bool> ProbeIndependentThroughCoreAsync(int port, CancellationToken ct)
    {
        var configured = AppManager.Instance.Config.SpeedTestItem?.SpeedPingTestUrl;
        var urls = new[] { configured }.Concat(Global.SpeedPingTestUrls).Where(u => u.IsNotEmpty()).Distinct().Take(3);
        foreach (var url in urls)
        {
            if (await ProbeThroughCoreAsync(port, url!, TimeSpan.FromSeconds(5), ct))
            {
                return true;
            }
        }
        return false;
    }
}
