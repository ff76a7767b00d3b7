/*
 * Exposes build-time settings, read once from the assembly's AssemblyMetadata attributes whose
 * keys start with "Minonia", alongside fixed subscription constants. It also builds links into the
 * panel's hash-routed web pages.
 */
using System.Reflection;

namespace ServiceLib.Minonia;

/// <summary>
/// The deployment reads its values from the assembly's metadata attributes.
/// </summary>
public static class MinoniaConfig
{
    public const string SubscriptionUserAgent = "ralraRia/7.25.6";

    public const string SubscriptionRemarks = "MinoNiaProxy";

    /// <summary>
    /// How often a subscription refresh comes around, in minutes.
    /// </summary>
    public const int SubscriptionUpdateMinutes = 360;

    public static string? Relay1 => Meta("MinoniaRelay1");

    public static string? Relay2 => Meta("MinoniaRelay2");

    private static string Meta(string key)
    {
        // Values are trimmed, and a missing key gives an empty string rather than null.
        return _meta.TryGetValue(key, out var value) ? value.Trim() : string.Empty;
    }

    /// <summary>
    /// Trailing slashes are removed so that WebUrl can append "/#/" without doubling the slash.
    /// </summary>
    public static string? PanelUrl => Meta("MinoniaPanelUrl").TrimEnd('/');

    public static string? AccountSuffix => Meta("MinoniaAccountSuffix");

    public static string? AdminCodeSha256 => Meta("MinoniaAdminCodeSha256")?.ToLowerInvariant();

    public static string? WebsiteUrl => Meta("MinoniaWebsiteUrl").TrimEnd('/');

    public static string? SourceUrl => Meta("MinoniaSourceUrl");

    /// <summary>
    /// Always a fresh link to the panel's own purchase page.
    /// </summary>
    public static Uri FreshPurchasePage()
    {
        // The link is rejected unless it is https with no user info. If the panel URL is empty,
        // the Uri constructor itself throws.
        var safe = new Uri(WebUrl("plan"));
        if (safe.Scheme != Uri.UriSchemeHttps || safe.UserInfo.Length > 0)
        {
            throw new InvalidOperationException();
        }
        var builder = new UriBuilder(safe)
        {
            Query = "refresh=" + Guid.NewGuid().ToString("N")
        };
        return builder.Uri;
    }

    public static string WebUrl(string hashPath)
    {
        // A leading slash on hashPath is dropped, so both "plan" and "/plan" give PanelUrl +
        // "/#/plan".
        return PanelUrl + "/#/" + hashPath.TrimStart('/');
    }

    /// <summary>
    /// When a key appears more than once, GroupBy followed by Last keeps the value of the last
    /// attribute, and a null value becomes empty.
    /// </summary>
    internal static readonly Dictionary<string, string> _meta = typeof(MinoniaConfig).Assembly
        .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
        .Where(a => a.Key.StartsWith("Minonia", StringComparison.Ordinal))
        .GroupBy(a => a.Key)
        .ToDictionary(g => g.Key, g => g.Last().Value ?? string.Empty);
}
