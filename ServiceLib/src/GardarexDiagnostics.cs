/*
 * Gathers a read-only support snapshot from the stored config, the profile database, the
 * subscription info cache and the core watcher, then renders it as short text. CollectAsync fills
 * an immutable Snapshot, and Format turns that Snapshot into lines without touching any other
 * state, so a snapshot can be formatted more than once or built by hand. The only mutable shared
 * state is the last network event, which NoteNetworkEvent sets and CollectAsync copies.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ServiceLib.Handler.Data;
using ServiceLib.Manager;

namespace ServiceLib;

/// A support snapshot: everything a helper asks for first, read without starting or stopping anything.
public static class GardarexDiagnostics
{
    /// <summary>
    /// Times are Unix seconds, where zero or less prints as "never". Expire, Total and Used are
    /// zero when the provider sent no usage data, and Format then leaves those parts out.
    /// </summary>
    public sealed record SubLine(
        EV2pnSubUpdateResult Result,
        string? Detail,
        long LastAttempt,
        long LastGood,
        long Expire,
        long Total,
        long Used,
        int Servers);

    public sealed record Snapshot
    {
        /// <summary>
        /// This default is overwritten in CollectAsync, so it only matters for snapshots built
        /// elsewhere.
        /// </summary>
        public string Version { get; init; } = GardarexInfo.DisplayVersion;
        public string Upstream { get; init; } = string.Empty;
        public bool Release { get; init; }
        public string? Partner { get; init; }
        public string Os { get; init; } = string.Empty;
        public string Arch { get; init; } = string.Empty;
        public string Runtime { get; init; } = string.Empty;
        public bool Admin { get; init; }

        public bool Connected { get; init; }
        public bool Tun { get; init; }
        public string? TunStack { get; init; }
        public ESysProxyType ProxyType { get; init; }
        public int LocalPort { get; init; }
        public string Route { get; init; } = string.Empty;
        public ECoreType? Core { get; init; }
        public EConfigType? ServerType { get; init; }
        public string? Transport { get; init; }
        public string? Security { get; init; }
        public EV2pnCoreState CoreState { get; init; }
        public EV2pnFailure Failure { get; init; }
        public EV2pnFailureCause FailureCause { get; init; }
        public int? LastExitCode { get; init; }

        public AvailabilityCheckResult? Check { get; init; }
        public DateTime? CheckedAt { get; init; }
        public bool CustomCheckUrl { get; init; }

        public (string Reason, DateTime At)? Network { get; init; }

        public int ServerCount { get; init; }
        public IReadOnlyList<SubLine> Subs { get; init; } = [];

        /// <summary>
        /// Every relative time in Format is measured from this one instant, fixed when the record
        /// is created, so all the "ago" values in one report agree.
        /// </summary>
        public DateTime Now { get; init; } = DateTime.UtcNow;
    }

    private static readonly HashSet<string> KnownTransports =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "tcp", "raw", "kcp", "ws", "h2", "http", "quic", "grpc", "httpupgrade", "xhttp", "splithttp"
        };

    private static readonly HashSet<string> KnownSecurity =
        new(StringComparer.OrdinalIgnoreCase) { "", "none", "tls", "reality" };

    private static readonly HashSet<string> KnownStacks =
        new(StringComparer.OrdinalIgnoreCase) { "system", "gvisor", "mixed" };

    /// <summary>
    /// Maps free-form config text onto a fixed vocabulary: null gives "-", a listed value is
    /// lowercased (for example "WS" gives "ws"), an empty listed value gives "none", and anything
    /// unlisted collapses to "other".
    /// </summary>
    internal static string Known(string? value, HashSet<string> known)
        => value is null ? "-" : known.Contains(value) ? (value.Length == 0 ? "none" : value.ToLowerInvariant()) : "other";

    /// <summary>
    /// Holds only the latest event, with the newest call overwriting the older one. It stays null
    /// until the first note.
    /// </summary>
    private static (string Reason, DateTime At)? _network;

    public static void NoteNetworkEvent(string reason) => _network = (reason, DateTime.UtcNow);

    /// <summary>
    /// The route and the check result come from the caller. Everything else is read at call time,
    /// so two calls can differ if the core or the subscriptions change in between.
    /// </summary>
    public static async Task<Snapshot> CollectAsync(Config config, AvailabilityCheckResult? check,
        DateTime? checkedAt, string route)
    {
        var profile = await ConfigDbQuery.GetProfileItem(config.IndexId);
        var subs = await ConfigDbQuery.SubItems() ?? [];
        // One pass over the server list, however many imports there are; the rows below only read their own
        // import's count. The list may be large, and none of it is held after this returns.
        var profiles = await ConfigDbQuery.ProfileItems(string.Empty) ?? [];
        // Profiles with no subscription id are grouped under the empty key. For example, three
        // profiles from "a" and one with no id give {"a": 3, "": 1}, and a subscription with no
        // profiles gets 0 from GetValueOrDefault.
        var counts = profiles.GroupBy(p => p.Subid ?? string.Empty).ToDictionary(g => g.Key, g => g.Count());
        // Each row falls back field by field when the info cache has no entry. The last good time
        // uses the cached value only when it is positive (a lifted comparison on null is false),
        // otherwise the subscription's own UpdateTime. Usage fields stay zero unless HasUserInfo
        // is set.
        var subLines =
            (from s in subs
                let info = SubInfoManager.Instance.Get(s.Id)
                select new SubLine(
                    info?.LastResult ?? EV2pnSubUpdateResult.None,
                    info?.LastResultDetail,
                    info?.LastAttemptTime ?? 0,
                    info?.LastGoodTime > 0 ? info.LastGoodTime : s.UpdateTime,
                    info?.HasUserInfo == true ? info.Expire : 0,
                    info?.HasUserInfo == true ? info.Total : 0,
                    info?.HasUserInfo == true ? info.Upload + info.Download : 0,
                    counts.GetValueOrDefault(s.Id)))
            .ToList();

        // The core type is reported only while the core process is alive, so a stale
        // RunningCoreType never shows as running.
        var snapshot = new Snapshot
        {
            Version = GardarexInfo.DisplayVersion,
            Upstream = GardarexInfo.UpstreamVersion,
            Release = GardarexInfo.IsRelease,
            Partner = GardarexEdition.Instance.Tab,
            Os = RuntimeInformation.OSDescription,
            Arch = RuntimeInformation.OSArchitecture.ToString(),
            Runtime = RuntimeInformation.FrameworkDescription,
            Admin = Utils.IsAdministrator(),

            Connected = !GardarexConnection.IsOff(config),
            Tun = config.TunModeItem.EnableTun,
            TunStack = config.TunModeItem.Stack,
            ProxyType = config.SystemProxyItem.SysProxyType,
            LocalPort = AppManager.Instance.GetLocalPort(EInboundProtocol.socks),
            Route = route,
            Core = CoreManager.Instance.IsCoreAlive ? AppManager.Instance.RunningCoreType : null,
            ServerType = profile?.ConfigType,
            Transport = profile?.GetNetwork(),
            Security = profile?.StreamSecurity,
            CoreState = GardarexCoreWatch.State,
            Failure = GardarexCoreWatch.Failure,
            FailureCause = GardarexCoreWatch.FailureCause,
            LastExitCode = GardarexCoreWatch.LastExitCode,

            Check = check,
            CheckedAt = checkedAt?.ToUniversalTime(),
            CustomCheckUrl = !Global.SpeedPingTestUrls.Contains(config.SpeedTestItem.SpeedPingTestUrl),

            Network = _network,

            ServerCount = profiles.Count,
            Subs = subLines
        };
        return snapshot;
    }

    /// One screen of text: the things a helper asks about first, nothing that identifies the user.
    public static string Format(Snapshot s)
    {
        // Bands: a negative span prints "just now", then seconds under a minute, minutes under an
        // hour, and hours up to two days. So 90 minutes gives "1 h ago", 30 hours gives "30 h
        // ago", and 50 hours gives "2 days ago".
        string Ago(DateTime utc)
        {
            var t = s.Now - utc;
            return t.TotalSeconds < 0 ? "just now" :
                t.TotalMinutes < 1 ? $"{(int)t.TotalSeconds} s ago" :
                t.TotalHours < 1 ? $"{(int)t.TotalMinutes} min ago" :
                t.TotalDays < 2 ? $"{(int)t.TotalHours} h ago" : $"{(int)t.TotalDays} days ago";
        }

        string AgoUnix(long unix) => unix <= 0 ? "never" : Ago(DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime);

        var sb = new StringBuilder();
        sb.AppendLine("Gardarex diagnostics");
        sb.AppendLine($"Generated: {s.Now:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine($"App: Gardarex {s.Version} (ralraRia {s.Upstream}), " +
                      $"{(s.Release ? "release" : "local build")}, " +
                      $"{(s.Partner is null ? "Gardarex tab" : "partner tab " + s.Partner)}");
        sb.AppendLine($"System: {s.Os}, {s.Arch}, {s.Runtime}, administrator: {(s.Admin ? "yes" : "no")}");

        // TUN takes precedence over the system proxy type. A proxy type outside the three named
        // cases prints its enum name.
        var mode = s.Connected
            ? (s.Tun ? $"VPN (TUN, stack {Known(s.TunStack, KnownStacks)})" :
               s.ProxyType == ESysProxyType.ForcedChange ? "proxy (system proxy)" :
               s.ProxyType == ESysProxyType.Pac ? "proxy (PAC)" :
               s.ProxyType == ESysProxyType.Unchanged ? "local proxy only" : s.ProxyType.ToString())
            : "off";
        sb.AppendLine($"Mode: {mode}; local port {s.LocalPort}; route {s.Route}");
        sb.AppendLine($"Server: {(s.ServerType is { } serverType
            ? $"{serverType}, transport {Known(s.Transport, KnownTransports)}, security {Known(s.Security, KnownSecurity)}"
            : "none selected")}");
        // Failure and cause are printed only when a failure is recorded. The exit code is printed
        // whenever one exists, even without a current failure.
        sb.Append($"Core: {s.Core?.ToString() ?? "not running"}, state {s.CoreState}");
        if (s.Failure != EV2pnFailure.None)
            sb.Append($", failure {s.Failure}, cause {s.FailureCause}");
        if (s.LastExitCode is { } code)
            sb.Append($", last exit code {code}");
        sb.AppendLine();

        // A null check and an Idle check both end in the "not checked yet" line, which still says
        // whether the check address is custom.
        if (s.Check is { State: not AvailabilityState.Idle } check)
        {
            sb.Append($"Check: {check.State}");
            if (check.HttpStatus is { } status)
                sb.Append($", HTTP {status}");
            // Time is printed only for a successful check, because it is the measured delay in
            // milliseconds.
            if (check.IsAvailable)
                sb.Append($", {check.Time} ms");
            if (check.CheckUrlFailed)
                sb.Append(", check address silent, second site answered");
            sb.Append($", {(s.CustomCheckUrl ? "custom" : "bundled")} check address");
            if (s.CheckedAt is { } checkedAt)
                sb.Append($", {Ago(checkedAt)}");
            sb.AppendLine();
        }
        else
        {
            sb.AppendLine($"Check: not checked yet, {(s.CustomCheckUrl ? "custom" : "bundled")} check address");
        }

        if (s.Network is { } network)
            sb.AppendLine($"Network: {network.Reason}, {Ago(network.At)}");

        sb.AppendLine($"Servers: {s.ServerCount}; subscriptions: {s.Subs.Count}");
        for (var i = 0; i < s.Subs.Count; i++)
        {
            var sub = s.Subs[i];
            // The detail is shown only when it is exactly "HTTP" plus three digits (for example
            // "HTTP 403") or "timeout". Any other text is dropped, not trimmed.
            var detail = sub.Detail is not null && SafeDetail.IsMatch(sub.Detail) ? " (" + sub.Detail + ")" : string.Empty;
            // Numbering follows the order SubItems returned, starting at 1.
            sb.Append($"  #{i + 1}: {sub.Servers} servers, last update {sub.Result}{detail} " +
                      $"{AgoUnix(sub.LastAttempt)}, servers from {AgoUnix(sub.LastGood)}");
            if (sub.Expire > 0)
            {
                // Remaining days are truncated toward zero, so 36 hours left prints "expires in 1
                // days". A past expiry prints no number at all.
                var left = DateTimeOffset.FromUnixTimeSeconds(sub.Expire).UtcDateTime - s.Now;
                sb.Append(left.TotalSeconds < 0
                    ? ", expired by the provider's data"
                    : $", expires in {(int)left.TotalDays} days");
            }
            if (sub.Total > 0)
                sb.Append($", traffic {Math.Min(100, sub.Used * 100 / sub.Total)}% used");
            sb.AppendLine();
        }

        // TrimEnd drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// Only the coarse results are safe to print; anything else arrived from outside and is left out.
    private static readonly Regex SafeDetail = new("^(HTTP \\d{3}|timeout)$", RegexOptions.CultureInvariant);
}
