/*
 * DNS settings for the core, with server lists kept as comma-separated strings; split DNS is off
 * by default, and when on it uses separate domestic and foreign lists.
 */
namespace ServiceLib.Models.Configs;

[Serializable]
public class VeloDNSItem
{
    public bool IncludeSystemDNS { get; set; } = true;

    public string Servers { get; set; } = "tcp://119.29.29.29, 223.5.5.5, 119.29.29.29";

    public string BootstrapDNS { get; set; } = string.Empty;

    public bool SplitDnsEnabled { get; set; }

    public string DomesticServers { get; set; } = "223.5.5.5, 119.29.29.29";

    public string ForeignServers { get; set; } = "https://dns.google/dns-query, https://1.1.1.1/dns-query";

    public string SplitDnsCustomRules { get; set; } = string.Empty;
}
