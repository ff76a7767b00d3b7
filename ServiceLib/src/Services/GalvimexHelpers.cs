/*
 * The small Galvimex services the home screen leans on: the stored handover, subscription and
 * access identities, probe eligibility, connection presentation and start confirmation, local
 * proxy credentials, core file and hash checks, other-VPN detection, crash and perf notes, strict
 * masking for reports, update helpers (reveal, install gate, manifest checks) and the first-run
 * hardening of the local inbound.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace ServiceLib.Services;

/// <summary>The pending trial → account handover, persisted until it completes or is dropped.</summary>
public static class GalvimexHandoverStore
{
    private static readonly object _lock = new();
    private static string FilePath => Utils.GetConfigPath("galvimex-handover.json");

    public static GalvimexPendingHandover? Load()
    {
        lock (_lock)
        {
            try
            {
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<GalvimexPendingHandover>(File.ReadAllText(FilePath)) : null;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                return null;
            }
        }
    }

    public static void Save(GalvimexPendingHandover pending)
    {
        lock (_lock)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(pending));
            GalvimexUpdater.PrivateFile(FilePath);
        }
    }

    public static void Clear()
    {
        lock (_lock)
        {
            File.Delete(FilePath);
        }
    }

    /// <summary>A one-way tag of the trial code, so the stored handover never holds the code itself.</summary>
    public static string Identity(string trialCode) =>
        trialCode.IsNullOrEmpty() ? string.Empty
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("galvimex-trial:" + trialCode.Trim()))).ToLowerInvariant();
}

public static class GalvimexAccessIdentity
{
    /// <summary>The comparable form of a subscription link: trimmed, punycode host, no fragment.</summary>
    public static string SubscriptionUrl(string url)
    {
        var u = Utils.GetPunycode((url ?? string.Empty).TrimEx());
        var hash = u.IndexOf('#');
        return hash >= 0 ? u[..hash] : u;
    }
}

public static class GalvimexSubscriptionIdentity
{
    public static bool Matches(SubItem sub, string url, string? remarks) =>
        url.IsNotEmpty()
        && GalvimexAccessIdentity.SubscriptionUrl(sub.Url) == GalvimexAccessIdentity.SubscriptionUrl(url)
        && (remarks == null || sub.Remarks == remarks);
}

public static class GalvimexProbeEligibility
{
    /// <summary>Only the very profile that was copied for the run (same id and feed, not custom) is measured.</summary>
    public static bool CanMeasurePrivately(bool isCustom, string curSubId, string pSubId, string curId, string pId) =>
        !isCustom && curId.IsNotEmpty() && curId == pId && (curSubId ?? string.Empty) == (pSubId ?? string.Empty);
}

public static class GalvimexConnectionPresentation
{
    public static GalvimexConnectionState Resolve(bool connectedField, bool isConnected, bool connecting, bool disconnecting,
        bool noConn, bool expired, bool warn) =>
        disconnecting ? GalvimexConnectionState.Disconnecting
        : connecting ? GalvimexConnectionState.Connecting
        : !(connectedField || isConnected) ? (expired ? GalvimexConnectionState.NoAccess : GalvimexConnectionState.Off)
        : noConn ? GalvimexConnectionState.NoConnection
        : expired ? GalvimexConnectionState.NoAccess
        : warn ? GalvimexConnectionState.Error
        : GalvimexConnectionState.On;
}

public static class GalvimexConnectionStartup
{
    public static readonly TimeSpan RetryGap = TimeSpan.FromMilliseconds(1500);
    public const int Attempts = 3;

    /// <summary>
    /// Confirms a fresh start: the tunnel probe must pass while the same core run (start marker) is
    /// alive and the connect attempt (epoch) is still the current one.
    /// </summary>
    public static async Task<bool> ConfirmAsync<T>(Func<T?> startMarker, Func<Task<bool>> probe, Func<long, bool> epochCurrent, long epoch)
        where T : struct
    {
        var marker = startMarker();
        for (var i = 0; i < Attempts; i++)
        {
            if (marker is null || !epochCurrent(epoch) || !Nullable.Equals(startMarker(), marker))
            {
                return false;
            }
            if (await probe())
            {
                return Nullable.Equals(startMarker(), marker) && epochCurrent(epoch);
            }
            if (i < Attempts - 1)
            {
                await Task.Delay(RetryGap);
            }
        }
        return false;
    }
}

/// <summary>Credentials of the local SOCKS inbound, so only this app uses it.</summary>
public static class GalvimexLocalGuard
{
    private static InItem? Inbound => AppManager.Instance.Config.Inbound?.FirstOrDefault();

    public static string Pass => $"{Inbound?.User}:{Inbound?.Pass}";

    public static IWebProxy Proxy(int port)
    {
        var proxy = new WebProxy($"socks5://{Global.Loopback}:{port}");
        if (Inbound is { User: { Length: > 0 } user, Pass: { Length: > 0 } pass })
        {
            proxy.Credentials = new NetworkCredential(user, pass);
        }
        return proxy;
    }
}

public static class GalvimexSecurity
{
    /// <summary>The local inbound never listens for the LAN; on first run it also gets its own credentials.</summary>
    public static async Task ApplyHardenedDefaults(Config config, bool firstRun)
    {
        var inbound = config.Inbound?.FirstOrDefault();
        if (inbound == null)
        {
            return;
        }
        var changed = inbound.AllowLANConn;
        inbound.AllowLANConn = false;
        if (firstRun && (inbound.User.IsNullOrEmpty() || inbound.Pass.IsNullOrEmpty()))
        {
            inbound.User = "galvimex";
            inbound.Pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            changed = true;
        }
        if (changed)
        {
            await ConfigHandler.SaveConfig(config);
        }
    }
}

public static class GalvimexSubscriptionRefresh
{
    /// <summary>Raised when subscription refresh settings or results changed.</summary>
    public static event Action? Changed;

    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>Minutes between automatic refreshes of a panel feed (https …/subscription/…); 0 for other links.</summary>
    public static int DefaultInterval(string url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
        && u.AbsolutePath.Contains("/subscription/", StringComparison.OrdinalIgnoreCase) ? 360 : 0;

    /// <summary>Gives panel feeds that have no refresh interval the default one.</summary>
    public static async Task UpgradeExistingAsync(Config config)
    {
        var changed = false;
        foreach (var sub in await AppManager.Instance.SubItems() ?? [])
        {
            var interval = DefaultInterval(sub.Url);
            if (interval > 0 && sub.AutoUpdateInterval <= 0)
            {
                sub.AutoUpdateInterval = interval;
                await SQLiteHelper.Instance.ReplaceAsync(sub);
                changed = true;
            }
        }
        if (changed)
        {
            NotifyChanged();
        }
    }

    /// <summary>The newest successful update time among the given subscriptions.</summary>
    public static DateTimeOffset? LastSuccess(IEnumerable<string> subIds)
    {
        var ids = subIds.ToHashSet();
        var subs = Task.Run(() => AppManager.Instance.SubItems()).GetAwaiter().GetResult() ?? [];
        var last = subs.Where(s => ids.Contains(s.Id) && s.UpdateTime > 0).Select(s => s.UpdateTime).DefaultIfEmpty(0).Max();
        return last > 0 ? DateTimeOffset.FromUnixTimeSeconds(last) : null;
    }
}

public static class GalvimexCoreFiles
{
    /// <summary>Core files missing next to the app on Windows (null elsewhere).</summary>
    public static IReadOnlyList<string>? MissingOnWindows(bool tun)
    {
        if (!Utils.IsWindows())
        {
            return null;
        }
        List<string> need = ["xray.exe", "geosite.dat", "geoip.dat"];
        if (tun)
        {
            need.AddRange(["sing-box.exe", "wintun.dll"]);
        }
        var bin = Utils.GetBinPath(string.Empty);
        return need.Where(f => !File.Exists(Path.Combine(bin, f))
                               && !(Directory.Exists(bin) && Directory.EnumerateFiles(bin, f, SearchOption.AllDirectories).Any()))
            .ToList();
    }
}

public static class GalvimexCoreHashes
{
    /// <summary>The shipped list "sha256  file-name" beside the app.</summary>
    public static string ListPath => Path.Combine(Utils.StartupPath(), "core-hashes.txt");

    public static string? ExpectedFor(string exe)
    {
        try
        {
            if (!File.Exists(ListPath))
            {
                return null;
            }
            var name = Path.GetFileName(exe);
            foreach (var line in File.ReadLines(ListPath))
            {
                var parts = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length == 2 && parts[1] == name && parts[0].Length == 64 && parts[0].All(Uri.IsHexDigit))
                {
                    return parts[0].ToLowerInvariant();
                }
            }
        }
        catch (IOException)
        {
        }
        return null;
    }

    /// <summary>True only when the file's SHA-256 equals the expected one; no expectation fails.</summary>
    public static bool Verify(string exe, string? expected)
    {
        if (expected.IsNullOrEmpty() || !File.Exists(exe))
        {
            return false;
        }
        using var fs = File.OpenRead(exe);
        return Convert.ToHexString(SHA256.HashData(fs)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
}

public static class GalvimexOtherVpn
{
    private static readonly string[] VpnWords = ["vpn", "wireguard", "wg", "tap", "tun", "ppp", "openvpn", "ipsec", "utun"];
    private static readonly string[] OwnWords = ["singbox", "sing-box", "xray", "ralraria", "galvimex"];

    /// <summary>Names of VPN-like adapters that hold a default route (not this app's own TUN).</summary>
    public static Task<IReadOnlyList<string>> DetectAsync() => Task.Run<IReadOnlyList<string>>(() =>
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)))
                .Where(n => IsVpnLike(n.Name + " " + n.Description, n.NetworkInterfaceType))
                .Select(n => n.Name)
                .ToList();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GalvimexOtherVpn: adapter scan failed (" + ex.GetType().Name + ")");
            return [];
        }
    });

    public static bool IsVpnLike(string text, NetworkInterfaceType type)
    {
        var t = text.ToLowerInvariant();
        if (OwnWords.Any(t.Contains))
        {
            return false;
        }
        return type is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
               || t.Split(' ', '-', '_', '(', ')').Any(w => VpnWords.Any(v => w == v || w.StartsWith(v) && w[v.Length..].All(char.IsDigit)));
    }
}

/// <summary>Unhandled-crash note left by the app shell for the next start.</summary>
public static class GalvimexCrash
{
    public static string FilePath => Utils.GetLogPath("galvimex-crash.txt");

    public static string? Pending()
    {
        try
        {
            return File.Exists(FilePath) ? GalvimexDiagnostics.MaskStrict(File.ReadAllText(FilePath)) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static void Delete()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>Timing notes in the log, only when switched on.</summary>
public static class GalvimexPerf
{
    public static bool Enabled { get; set; }

    public static void Mark(string text)
    {
        if (Enabled)
        {
            Logging.SaveLog("perf " + text);
        }
    }

    public static IDisposable Measure(string name) => new Scope(name, Stopwatch.GetTimestamp());

    public static string Fmt(double ms) => ms.ToString("0.0", CultureInfo.InvariantCulture);

    private sealed class Scope(string name, long start) : IDisposable
    {
        public void Dispose() => Mark($"{name} {Fmt(Stopwatch.GetElapsedTime(start).TotalMilliseconds)}ms");
    }
}

public static partial class GalvimexDiagnostics
{
    /// <summary>The log mask plus addresses, e-mails and long tokens, for texts that leave the machine.</summary>
    public static string MaskStrict(string text)
    {
        if (text.IsNullOrEmpty())
        {
            return text ?? string.Empty;
        }
        var s = GalvimexLogPrivacy.Mask(text);
        s = UrlRx().Replace(s, m => m.Groups[1].Value + "://***");
        s = EmailRx().Replace(s, "***@***");
        s = Ipv4Rx().Replace(s, "*.*.*.*");
        s = Ipv6Rx().Replace(s, "****:****");
        s = TokenRx().Replace(s, "***");
        return s;
    }

    [GeneratedRegex(@"\b(https?)://[^\s""'<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRx();

    [GeneratedRegex(@"\b[\w.+-]+@[\w-]+(\.[\w-]+)+\b")]
    private static partial Regex EmailRx();

    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b")]
    private static partial Regex Ipv4Rx();

    [GeneratedRegex(@"\b(?:[0-9a-fA-F]{1,4}:){3,7}[0-9a-fA-F]{1,4}\b")]
    private static partial Regex Ipv6Rx();

    [GeneratedRegex(@"\b[A-Za-z0-9_\-]{24,}\b")]
    private static partial Regex TokenRx();
}

public static class GalvimexUpdateOpen
{
    /// <summary>Shows a file in the system file manager.</summary>
    public static void Reveal(string path)
    {
        try
        {
            var psi = Utils.IsWindows() ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                : Utils.IsMacOS() ? new ProcessStartInfo("/usr/bin/open", ["-R", path])
                : new ProcessStartInfo("xdg-open", [Path.GetDirectoryName(path) ?? path]);
            psi.UseShellExecute = false;
            using var p = Process.Start(psi);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GalvimexUpdateOpen: reveal failed (" + ex.GetType().Name + ")");
        }
    }
}

public static class GalvimexWinInstallGate
{
    /// <summary>Holds the install mutex while files are replaced; null when another install holds it.</summary>
    public static readonly Func<IDisposable?> TryEnterUpdate = () =>
    {
        var m = new Mutex(false, GalvimexTestHooks.MutexName + "-update");
        try
        {
            if (m.WaitOne(0))
            {
                return new Release(m);
            }
        }
        catch (AbandonedMutexException)
        {
            return new Release(m);
        }
        m.Dispose();
        return null;
    };

    private sealed class Release(Mutex m) : IDisposable
    {
        public void Dispose()
        {
            m.ReleaseMutex();
            m.Dispose();
        }
    }
}

public static class GalvimexUpdateManifest
{
    /// <summary>Downloads and source links must be https with a host and no credentials.</summary>
    public static bool IsSafeDownloadUrl(string url) => GalvimexHttp.IsSafeBrowserUrl(url);

    /// <summary>Base64 of exactly <paramref name="len"/> bytes, else null.</summary>
    public static byte[]? TryBase64(string text, int len)
    {
        try
        {
            var b = Convert.FromBase64String(text.Trim());
            return len < 0 || b.Length == len ? b : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
