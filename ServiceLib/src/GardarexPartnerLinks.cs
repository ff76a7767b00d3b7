/*
 * Decides which links a partner may show by each link's host. A link passes when it is an absolute
 * https URL without user info. Its host must also lie at or under one of the partner's domains, or
 * under that domain's registrable root. Hosts in TelegramHosts pass regardless. Site finds the
 * root by walking a domain's labels down to the last name before a listed public suffix.
 */
using ServiceLib.Common;

namespace ServiceLib;

public static class GardarexPartnerLinks
{
    /// <summary>
    /// The root of the partner's own sites, for the check that names them inside someone else's copy of them.
    /// Public suffixes are read off the list; a host that is a suffix itself has no root.
    /// </summary>
    public static string? Site(string domain)
    {
        // A leading "*." is dropped and case is folded. For "*.shop.example.co.uk" the candidates
        // are shop.example.co.uk, then example.co.uk, then co.uk, a listed suffix that stops the
        // walk, so the root is example.co.uk.
        var labels = (domain.StartsWith("*.", StringComparison.Ordinal) ? domain[2..] : domain).ToLowerInvariant().Split('.');
        string? root = null;
        // The loop stops before a single label is left, so a bare top-level name never becomes a
        // root; a one-label domain, or one that is itself a listed suffix such as co.uk, returns
        // null.
        for (var from = 0; labels.Length - from >= 2; from++)
        {
            var candidate = string.Join('.', labels[from..]);
            if (Suffixes.Contains(candidate))
            {
                break;
            }
            root = candidate;
        }
        return root;
    }

    /// <summary>
    /// Whether a link a partner names is one of its own, by its host rather than its look.
    /// </summary>
    public static bool Allowed(string? url, IEnumerable<string> domains)
    {
        // Anything unparsable, relative, not https, or with a user part before the host is
        // refused.
        if (Utils.TryUri(url?.Trim() ?? string.Empty) is not { IsAbsoluteUri: true } uri
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0)
        {
            return false;
        }
        // IdnHost gives the ASCII form of an internationalised host, and the trailing dot of a
        // fully qualified name is trimmed, so both compare like the plain spelling.
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();

        // Telegram's links are always allowed.
        if (TelegramHosts.Contains(host))
        {
            return true;
        }

        return domains.Any(domain =>
        {
            var root = (domain.StartsWith("*.", StringComparison.Ordinal) ? domain[2..] : domain).ToLowerInvariant();
            return Within(host, root) || (Site(root) is { } site && Within(host, site));
        });
    }

    /// <summary>
    /// Matches the name itself or a subdomain on a label boundary: shop.example.com is within
    /// example.com, badexample.com is not.
    /// </summary>
    internal static bool Within(string name, string root)
        => name == root || name.EndsWith("." + root, StringComparison.Ordinal);

    /// <summary>Public suffixes under which a single partner never has a registrable share worth naming.</summary>
    public static readonly IReadOnlyList<string> PublicSuffixes = new[]
    {
        "com.ru", "net.ru", "org.ru", "pp.ru", "msk.ru", "spb.ru", "msk.su", "spb.su",
        "com.ua", "net.ua", "org.ua", "in.ua", "pp.ua", "kiev.ua",
        "com.by", "net.by", "org.by", "com.kz", "net.kz", "org.kz",
        "com.ge", "com.az", "com.kg", "com.tj", "com.uz", "co.uz", "com.am",
        "co.uk", "org.uk", "me.uk", "ltd.uk", "plc.uk", "ac.uk", "gov.uk",
        "com.br", "net.br", "org.br", "com.tr", "net.tr", "org.tr",
        "co.jp", "ne.jp", "or.jp", "com.au", "net.au", "org.au", "co.kr", "or.kr",
        "co.in", "net.in", "org.in", "com.cn", "net.cn", "org.cn", "com.hk", "com.tw", "com.sg",
        "co.nz", "co.za", "com.mx", "com.ar", "co.id", "com.my", "com.vn", "co.il",
        "com.pl", "co.th", "com.ph", "com.eg", "com.sa", "ae.org",
        "eu.org", "us.com", "uk.com", "eu.com",
        "github.io", "gitlab.io", "pages.dev", "workers.dev", "r2.dev", "vercel.app",
        "netlify.app", "herokuapp.com", "onrender.com", "fly.dev",
        "deno.dev", "web.app", "firebaseapp.com", "appspot.com", "azurewebsites.net",
        "cloudfront.net", "amazonaws.com", "s3.amazonaws.com", "trycloudflare.com",
        "ngrok.io", "ngrok-free.app", "duckdns.org", "ddns.net", "no-ip.org", "hopto.org",
        "sslip.io", "nip.io", "glitch.me", "replit.app", "blogspot.com",
    };

    /// <summary>
    /// Ordinal lookup is enough because Site lowercases before asking.
    /// </summary>
    private static readonly HashSet<string> Suffixes = new(PublicSuffixes, StringComparer.Ordinal);
    private static readonly string[] TelegramHosts = { "t.me", "telegram.me" };
}
