namespace ServiceLib.Models;

/// <summary>
/// The proxies of the Clash API, with the JSON names as member names.
/// </summary>
public class ClashProxies
{
    public Dictionary<string, ProxiesItem>? proxies { get; set; }

    public class ProxiesItem
    {
        public string? name { get; set; }
        public string? type { get; set; }
        public string? now { get; set; }
    }
}
