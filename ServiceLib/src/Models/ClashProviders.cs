/*
 * Keeps ProvidersItem entries in a dictionary keyed by string; each item reuses
 * ClashProxies.ProxiesItem for its proxy list, and every field is nullable.
 */
namespace ServiceLib.Models;

public class ClashProviders
{
    public Dictionary<string, ProvidersItem>? providers { get; set; }

    public class ProvidersItem
    {
        public string? name { get; set; }
        public List<ClashProxies.ProxiesItem>? proxies { get; set; }
        public string? type { get; set; }
        public string? vehicleType { get; set; }
    }
}
