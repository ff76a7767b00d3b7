namespace ServiceLib;

public static partial class Global
{
    /// <summary>Aether profiles are shared as aether:// links and run behind Xray.</summary>
    static Global()
    {
        ProtocolShares[EConfigType.Aether] = "aether://";
        XraySupportConfigType.Add(EConfigType.Aether);
    }

    /// <summary>The ECH resolvers the Aether forms suggest, the default first.</summary>
    public static readonly IReadOnlyList<string> AetherEchDnsOptions =
        ["udp://1.1.1.1", "udp://8.8.8.8", "https://cloudflare-dns.com/dns-query", "https://dns.google/dns-query"];

    /// <summary>The ECH config domains the Aether forms suggest, the default first.</summary>
    public static readonly IReadOnlyList<string> AetherEchDomainOptions = ["cloudflare-ech.com", "crypto.cloudflare.com"];

    /// <summary>Outbound final masks (Xray <c>finalmask</c>): a TLS hello fragment, UDP noise.</summary>
    public static readonly IReadOnlyList<(string, string)> FinalMaskPresets =
    [
        ("Fragment", """{"tcp":[{"type":"fragment","settings":{"packets":"tlshello","lengths":["100-200"],"delays":["10-20"],"maxSplit":0}}]}"""),
        ("Noise", """{"udp":[{"type":"noise","settings":{"noise":[{"rand":"10-20","delay":"10-16"}]}}]}"""),
    ];

    /// <summary>TLS cipher lists, colon separated.</summary>
    public static readonly IReadOnlyList<(string, string)> CipherSuitesPresets =
    [
        ("TLS 1.3", "TLS_AES_128_GCM_SHA256:TLS_AES_256_GCM_SHA384:TLS_CHACHA20_POLY1305_SHA256"),
        ("ECDHE GCM", "TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256:TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256:TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384:TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384"),
    ];

    /// <summary>How an outbound dials its address: IPv4 first, IPv6 first, or both raced.</summary>
    public static readonly IReadOnlyList<(string, string)> DialModePresets =
    [
        ("IPv4 first", "ipv4-first"),
        ("IPv6 first", "ipv6-first"),
        ("Happy Eyeballs", "happy-eyeballs"),
    ];
}
