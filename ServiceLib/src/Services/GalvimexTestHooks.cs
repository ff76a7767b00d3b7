/*
 * Holds the test-instance overrides, all read through Env, which returns null here, so every value
 * stays inert. Instance is null, ApiBase is null, and the flags are false. MutexName gives the
 * production name, and ApplyToConfig returns at once. Static fields start up in the order they are
 * written, and ApiBase reads Instance, so Instance must stay declared above it.
 */
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Configs;

namespace ServiceLib.Services;

/// <summary>
/// Opt-in seams for the isolated test rig only (never read in a normal run).
/// </summary>
public static class GalvimexTestHooks
{
    /// <summary>Environment read for the test seams; this build reads nothing.</summary>
    public static string? Env(string name) => null;

    /// <summary>RELEASE builds FORBID every test seam (process-integrity audit): invariant-gated.</summary>
    public static bool Compiled => false;

    // Test-only instance isolation: a distinguished user-data dir, mutex and apply-switch
    // detection, so a test run of the REAL APP never collides/fights with the user's
    // production Galvimex while still exercising this exact flow.
    public static readonly string? Instance = Clean(Env("TER_TEST_INSTANCE"));

    /// <summary>
    /// Validated TEST-ONLY command-base override: https, or http on a loopback host.
    /// Anything else (remote http host, malformed) is IGNORED (never a fallback to the env value).
    /// </summary>
    public static readonly string? ApiBase =
        SafeApiBase(Instance, Env("TER_TEST_API_BASE")?.Trim().TrimEnd('/'));

    public static string? SafeApiBase(string? instance, string? url)
    {
        // DEFENSE IN DEPTH (QG2008a91c R5/R6/B8): an override is meaningful ONLY under the
        // validated test-instance identity — never in a production/user process even if the
        // value passes the scheme/loopback validation below.
        if (instance is null || string.IsNullOrEmpty(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
                && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
        {
            return null;
        }
        return url;
    }

    /// <summary>
    /// Only the exact value "1" turns this on; "true" or " 1" leave it false.
    /// </summary>
    public static readonly bool NoOpen = Env("TER_TEST_NO_OPEN") == "1";

    public static readonly string? Tour = Env("TER_TEST_TOUR");

    public static readonly string? UpdateUrl = Env("TER_TEST_UPDATE_URL")?.Trim();

    public static readonly string? UpdatePubKey = Env("TER_TEST_UPDATE_PUBKEY")?.Trim();

    public static readonly string? UpdateTarget = Env("TER_TEST_UPDATE_TARGET")?.Trim();

    public static readonly string? ProbeSpec = Env("TER_TEST_PROBE")?.Trim();

    /// <summary>
    /// Single-instance mutex name: the production one, or a distinct one per test instance.
    /// </summary>
    public static string MutexName
        => Instance is null ? "ralraRia" : $"ralraRia-ter-test-{Instance}";

    static string? Clean(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }
        // Trims the value, keeps only ASCII letters and digits and caps it at 16 characters, so "
        // a-b c " becomes "abc"; the result is safe to embed in the mutex name, and input that is
        // filtered down to nothing gives null.
        var v = new string(s.Trim().Where(char.IsAsciiLetterOrDigit).Take(16).ToArray());
        return v.Length == 0 ? null : v;
    }

    /// <summary>
    /// Apply the test instance to the loaded config just before the core starts:
    /// keep the user's system proxy and TUN untouched, and bind an alternative port
    /// so the instance can run alongside a live production Galvimex.
    /// </summary>
    public static void ApplyToConfig(Config config)
    {
        // Without a test instance the config is left exactly as loaded.
        if (!IsTestInstance)
        {
            return;
        }

        // Each section is created if it is missing, so the assignments that follow never
        // dereference null.
        config.SystemProxyItem ??= new SystemProxyItem();
        config.SystemProxyItem.SysProxyType = ESysProxyType.Unchanged;
        config.TunModeItem ??= new TunModeItem();
        config.TunModeItem.EnableTun = false;
        config.GuiItem ??= new GUIItem();
        config.GuiItem.AutoRun = false;
        // Only the first inbound gets the alternative port; a null or empty inbound list is left
        // as it is.
        if (config.Inbound is { Count: > 0 })
        {
            config.Inbound.First().LocalPort = 31808;
        }

        Logging.SaveLog($"TER test instance '{Instance}': system proxy/TUN untouched");
    }

    public static bool IsTestInstance => Instance is not null;
}
