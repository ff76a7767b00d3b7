/*
 * Masks credential-shaped text with four regular-expression passes and deletes old .txt log files.
 * Mask runs the subscription-token, proxy-link, UUID and key=value passes in a fixed order, each
 * on the previous pass's output. PurgeOld removes files by last-write age, and PurgeOldLogs
 * applies it to the app log folder with the current UTC time and the default three-day window.
 */
using System.Text.RegularExpressions;
using ServiceLib.Common;

namespace ServiceLib.Services;

/// <summary>
/// Log hygiene for a proxy tool's own files: credential-shaped substrings are redacted before anything reaches
/// disk (a support ZIP gets shared, uploaded, pasted somewhere), and old log files are deleted so a forgotten
/// support session leaves nothing behind.
/// </summary>
public static partial class GalvimexLogPrivacy
{
    /// <summary>Logs inside this window are kept (days the user can still report a problem and send logs); older .txt files are deleted.</summary>
    public const int RetentionDays = 3;

    /// <summary>Mask credential-shaped material. Order matters and every re-run is idempotent.</summary>
    public static string Mask(string text)
    {
        if (text.IsNullOrEmpty())
        {
            return text;
        }

        var s = SubTokenRx().Replace(text, "$1***");
        s = ProxyLinkRx().Replace(s, "$1://***");
        s = UuidRx().Replace(s, "****-uuid-****");
        // Group 2 keeps the separator with its quotes and spaces. Values shorter than four
        // characters are left alone, so "pass=abc" stays but "password=hunter22" becomes
        // "password=***". Because "***" is itself too short to match, a second run changes
        // nothing.
        s = SecretFieldRx().Replace(s, "$1$2***");
        return s;
    }

    /// <summary>Delete .txt files older than <paramref name="days"/> in <paramref name="folder"/>; returns how many were removed.</summary>
    public static int PurgeOld(string folder, DateTime nowUtc, int days = RetentionDays)
    {
        int n = 0;
        try
        {
            if (!Directory.Exists(folder))
            {
                return 0;
            }

            foreach (var f in Directory.EnumerateFiles(folder, "*.txt"))
            {
                try
                {
                    // Age is measured from the last write, so a file written to within the window
                    // is kept. With days = 3, a file last written 3 days and 1 minute ago is
                    // deleted.
                    if (nowUtc - File.GetLastWriteTimeUtc(f) > TimeSpan.FromDays(days))
                    {
                        File.Delete(f);
                        n++;
                    }
                }
                catch
                {
                    // file in use by another tool / no access: leave it, never throw out of startup
                }
            }
        }
        catch
        {
            // the log folder being unreadable must not break startup
        }

        return n;
    }

    /// <summary>
    /// The count is discarded. Both the enumeration and each delete are caught inside PurgeOld, so
    /// a failure there does not escape to startup.
    /// </summary>
    public static void PurgeOldLogs() => PurgeOld(Utils.GetLogPath(), DateTime.UtcNow);

    // A Remnawave subscription link: the random token is the whole credential.
    [GeneratedRegex(@"(?i)(/(?:subscription|sub)/)[A-Za-z0-9_\-\.~%]{6,}")]
    private static partial Regex SubTokenRx();

    // vless://uuid@host:port... - exact per-user proxy connection strings seen in local sing-box logs.
    [GeneratedRegex(@"(?i)\b(vless|vmess|trojan|ssr?|hysteria2?|hy2|tuic|wireguard|socks5?)://[^\s""'<>]+")]
    private static partial Regex ProxyLinkRx();

    // Standalone VLESS/VMess id (only the id: the rest of a url stays visible for diagnostics).
    [GeneratedRegex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b")]
    private static partial Regex UuidRx();

    // key[":=]value - generic fallback for JSON-ish dumps and `auth: password`-style node notes.
    [GeneratedRegex(@"(?i)\b(password|passwd|pass|token|secret|pbk|publickey|privatekey|shortid|sid|auth|obfs-password|poll_secret|code)([""']?\s*[:=]\s*[""']?)([^\s""',&}\]]{4,})")]
    private static partial Regex SecretFieldRx();
}
