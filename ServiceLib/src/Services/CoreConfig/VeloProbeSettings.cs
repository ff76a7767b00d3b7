/*
 * Picks the proxy probe URL. It uses the configured speed-test URL when that is an absolute
 * plain-http URL with no credentials and no quote, line-break or NUL characters; otherwise it uses
 * ProxyDefault.
 */
using ServiceLib.Models.Configs;

namespace ServiceLib.Services.CoreConfig;

/// <summary>Velo probe URLs for proxy and internet connectivity tests.</summary>
public static class VeloProbeSettings
{
    public const string ProxyDefault = "http://cp.cloudflare.com/generate_204";
    public const string InternetDefault = "http://connect.rom.miui.com/generate_204";

    public static string ProxyUrl(Config config)
    {
        // An https URL also falls back to ProxyDefault, because the scheme must be http.
        var value = config.SpeedTestItem.SpeedPingTestUrl;
        if (!string.IsNullOrEmpty(value)
            && value.IndexOfAny(['\r', '\n', '\0', '"']) < 0
            && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttp
            && string.IsNullOrEmpty(uri.UserInfo))
        {
            return uri.AbsoluteUri;
        }

        return ProxyDefault;
    }
}
