using System.Net.Http;
using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler;

/// <summary>
/// Dalbedex: switches the active routeset to the built-in preset matching the user's country
/// on startup. Only when the user enabled it; never when already on the right country.
/// </summary>
public static class DalbedexAutoRouting
{
    private static readonly string _tag = "DalbedexAutoRouting";

    /// <summary>
    /// Returns true when the active routing was switched (caller should restart the core).
    /// </summary>
    public static async Task<bool> CheckAsync(Config config)
    {
        if (!config.UiItem.DalbedexAutoRouting)
        {
            return false;
        }

        var target = await PickAsync(config);
        // Short-circuits: SetDefaultRouting runs only for a found preset, and only a 0 result
        // counts as switched.
        return target != null && await ConfigHandler.SetDefaultRouting(config, target) == 0;
    }

    public static async Task<RoutingItem?> PickAsync(Config config)
    {
        var cc = await DetectCountryAsync();
        // The stored country is written only after a matching preset is found, so an unmatched
        // country is looked up again next startup.
        if (cc.IsNullOrEmpty() || cc == config.UiItem.DalbedexRoutingCountry)
        {
            return null;                     // cached: already resolved this country
        }

        var routings = await AppManager.Instance.RoutingItems();
        // Any country other than "ir" or "cn" gets the Global preset; a missing preset returns
        // null and leaves routing unchanged.
        RoutingItem? target = cc switch
        {
            "ir" => routings?.FirstOrDefault(t => t.Remarks.EndsWith("Iran direct (Dalbedex)")),
            "cn" => routings?.FirstOrDefault(t => t.Remarks.Contains("(Whitelist)")),
            _    => routings?.FirstOrDefault(t => t.Remarks.Contains("(Global)"))
        };
        if (target == null)
        {
            return null;
        }

        config.UiItem.DalbedexRoutingCountry = cc;
        await ConfigHandler.SaveConfig(config);
        Logging.SaveLog($"{_tag}: country {cc} -> {target.Remarks}");
        return target;
    }

    /// <summary>"ir" -> "Iran", "cn" -> "China", "tr" -> "Turkey", ... (null if unknown).</summary>
    public static string? CountryName(Config config)
    {
        try
        {
            var cc = config.UiItem.DalbedexRoutingCountry;
            if (cc is null || cc.Length != 2)
            {
                return null;
            }

            var name = new System.Globalization.RegionInfo(cc);
            var lang = config.UiItem.CurrentLanguage ?? "";
            // Persian UI languages get the localized name; every other language gets the English
            // name.
            return lang.StartsWith("fa") ? name.DisplayName : name.EnglishName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The public geo-IP lookups, tried in order: URL and the JSON field holding the country code.
    /// </summary>
    internal static (string url, string field)[] Providers { get; set; } =
    [
        ("https://ipwho.is/?fields=success,country_code", "country_code"),
        ("http://ip-api.com/json/?fields=countryCode", "countryCode")
    ];

    private static async Task<string?> DetectCountryAsync()
    {
        // UseProxy is off so the lookup sees the machine's own public address, not the proxy's
        // exit country; each provider gets at most 6 seconds.
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = TimeSpan.FromSeconds(6)
        };

        // Providers are tried in order; the first one returning a two-letter code wins, and any
        // failure or malformed reply falls through to the next.
        foreach (var (url, field) in Providers)
        {
            try
            {
                using var doc = JsonDocument.Parse(await http.GetStringAsync(url));
                // Only a string of exactly two characters is accepted, so a missing field, null or
                // "success": false reply moves on.
                if (doc.RootElement.TryGetProperty(field, out var v) && v.GetString() is { Length: 2 } cc)
                {
                    return cc.ToLowerInvariant();
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog($"{_tag}: lookup {new Uri(url).Host} failed", ex);
            }
        }

        // Last resort: the OS region setting.
        try
        {
            return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }
}
