namespace RalraRia.TunBridge;

/// <summary>
/// What the elevated TUN helper needs to run sing-box in front of the local SOCKS port; sent to it
/// as one JSON line over the bridge pipe (SingboxTunBridge.StartAsync).
/// </summary>
public sealed class TunBridgeOptions
{
    public int SocksPort { get; set; }
    public string WorkingDirectory { get; set; } = string.Empty;
    public int Mtu { get; set; } = 1500;
    public string Stack { get; set; } = "mixed";
    public bool AutoRoute { get; set; }
    public bool StrictRoute { get; set; }
    public bool Ipv6 { get; set; }
    public bool Sniff { get; set; }
    public string[] ExcludeAddresses { get; set; } = [];
    public string DnsServer { get; set; } = string.Empty;
    public int DnsPort { get; set; } = 53;
    public string DnsType { get; set; } = "udp";
    public string[] RealDomains { get; set; } = [];
}
