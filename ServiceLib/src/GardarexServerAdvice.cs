/*
 * Inspects one server profile and returns every advice flag its settings trigger, in a fixed
 * order. Group, Custom and Outbound profiles get none. TLS here means either tls or reality
 * security, and the UDP test comes from GardarexBlockCheck.
 */
namespace ServiceLib;

public static class GardarexServerAdvice
{
    private static readonly string[] BigBrands =
    {
        "microsoft.com", "apple.com", "icloud.com", "google.com", "googleapis.com",
        "cloudflare.com", "amazon.com", "aws.amazon.com", "yahoo.com", "bing.com",
        "live.com", "office.com", "facebook.com", "instagram.com", "whatsapp.com",
        "youtube.com", "twitter.com", "x.com", "netflix.com", "speedtest.net", "dl.google.com"
    };

    public static IReadOnlyList<EV2pnAdvice> Assess(ProfileItem server)
    {
        List<EV2pnAdvice> found = new();
        if (server.ConfigType.IsGroupType()
            || server.ConfigType is EConfigType.Custom or EConfigType.Outbound)
        {
            return found;
        }

        var udp = GardarexBlockCheck.UsesUdp(server);
        var hasTls = server.StreamSecurity is "tls" or "reality";

        // KnownProtocol and NoTls exclude each other. WireGuard, or Shadowsocks without TLS, gets
        // the first. The listed protocols without TLS over TCP get the second.
        if (server.ConfigType == EConfigType.WireGuard
            || (server.ConfigType == EConfigType.Shadowsocks && !hasTls))
        {
            found.Add(EV2pnAdvice.KnownProtocol);
        }
        else if (!hasTls && !udp && server.ConfigType
                     is EConfigType.VMess
                     or EConfigType.SOCKS
                     or EConfigType.VLESS
                     or EConfigType.Trojan
                     or EConfigType.HTTP)
        {
            found.Add(EV2pnAdvice.NoTls);
        }

        if (udp)
        {
            found.Add(EV2pnAdvice.Udp);
        }

        if (server.StreamSecurity == "reality" && server.GetNetwork() is "raw" or "tcp")
        {
            found.Add(EV2pnAdvice.RealityRawTcp);
        }

        if (hasTls && IsBigBrand(server.Sni))
        {
            found.Add(EV2pnAdvice.BigBrandSni);
        }

        // Example: TLS on port 8443 over TCP is flagged, while port 443 or port 0 is not.
        if (hasTls && !udp && server.Port is > 0 and not 443)
        {
            found.Add(EV2pnAdvice.NonStandardPort);
        }

        if (server.EchConfigList.IsNotEmpty())
        {
            found.Add(EV2pnAdvice.Ech);
        }

        return found;
    }

    public static bool IsBigBrand(string? sni)
    {
        var name = sni?.Trim().TrimEnd('.').ToLowerInvariant();
        if (name.IsNullOrEmpty())
        {
            return false;
        }

        return BigBrands.Any(b => name == b || name.EndsWith("." + b, StringComparison.Ordinal));
    }
}
