/*
 * Fingerprints VLESS XHTTP TLS profiles into SHA-256 keys, then uses those keys to map penalties
 * from a same-origin "/auto-hints" feed back onto profile ids. FetchAsync derives each hint URL
 * with HintUrl, fetches it under one shared two-second budget, validates the reply with Parse, and
 * keeps only penalties whose key matches exactly one profile in the feed's group. Selection and
 * SelectAsync re-check a caller-supplied currency predicate before and after each read or write,
 * so a choice that went stale meanwhile is dropped. GalvimexAutoProbeFreshness lets only one probe
 * sweep run at a time and treats a completed sweep as fresh for thirty seconds on the monotonic
 * clock.
 */
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace ServiceLib.Services;

/// <summary>Fail-closed XHTTP TLS ranking from a same-origin Galvimex pressure feed.</summary>
public static class GalvimexAutoPressure
{
    /// <summary>
    /// Deadline for a whole FetchAsync call, shared by every feed request together rather than
    /// applied to each one.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(2);

    public static string? ProfileKey(ProfileItem profile)
    {
        // Host names go through IDN ASCII mapping and lowercasing so Unicode and case variants of
        // one host give the same key; an invalid name throws ArgumentException, which is caught
        // below and yields no key.
        static string Host(string value) => new System.Globalization.IdnMapping().GetAscii(value).ToLowerInvariant();
        // Only VLESS over XHTTP with TLS on a valid port gets a key; any other profile returns
        // null and can never be matched to a hint.
        if (profile.ConfigType != EConfigType.VLESS || profile.Network != nameof(ETransport.xhttp)
            || profile.StreamSecurity != "tls" || profile.Port is < 1 or > 65535)
        {
            return null;
        }
        try
        {
            var transport = profile.GetTransportExtra();
            // Field order is part of the key; empty SNI falls back to the address, an empty path
            // to "/", and an empty mode to auto, so default and explicit settings hash alike.
            string[] parts =
            [
                "ter-auto-xhttp-tls-v1",
                Host(profile.Address),
                profile.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Host(string.IsNullOrEmpty(profile.Sni) ? profile.Address : profile.Sni),
                transport.Host ?? "",
                string.IsNullOrEmpty(transport.Path) ? "/" : transport.Path,
                string.IsNullOrEmpty(transport.XhttpMode) ? nameof(EXhttpMode.auto) : transport.XhttpMode.ToLowerInvariant()
            ];
            // Each part is written as a 4-byte big-endian length followed by its UTF-8 bytes, so
            // part boundaries are unambiguous: "ab" then "c" encodes differently from "a" then
            // "bc".
            using var material = new MemoryStream();
            Span<byte> length = stackalloc byte[sizeof(uint)];
            foreach (var part in parts)
            {
                var bytes = Encoding.UTF8.GetBytes(part);
                // A part over 4096 bytes yields no key at all instead of being hashed.
                if (bytes.Length > 4096)
                {
                    return null;
                }

                System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, checked((uint)bytes.Length));
                material.Write(length);
                material.Write(bytes);
            }
            // The key is 64 lowercase hex characters, the exact form Parse accepts for
            // profile_key.
            return Convert.ToHexString(SHA256.HashData(material.ToArray())).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Holds the id chosen earlier plus predicates saying whether that choice is still valid;
    /// StartedCurrent, when given, replaces Current for the startup check only.
    /// </summary>
    public sealed record Selection(
        string ExpectedIndexId,
        Func<bool> Current,
        Func<bool>? StartedCurrent = null)
    {
        public bool OwnsStartup() => (StartedCurrent ?? Current)();

        /// <summary>A pass whose state changed while it ran; it owns nothing.</summary>
        public static Selection Stale { get; } = new(string.Empty, static () => false);

        /// <summary>
        /// Checks currency before and after the read and requires the returned item to carry the
        /// same id, so a selection invalidated during the await, or a read returning another
        /// profile, yields null.
        /// </summary>
        public async Task<ProfileItem?> ResolveAsync(Func<string, Task<ProfileItem?>> read)
        {
            if (!Current())
            {
                return null;
            }
            var selected = await read(ExpectedIndexId);
            return Current() && selected?.IndexId == ExpectedIndexId ? selected : null;
        }
    }

    /// <summary>
    /// Writes intended as the default only while the existing selection is still current; the
    /// result is whether intended is current afterwards, so false means either the precondition
    /// failed or the write was overtaken.
    /// </summary>
    public static async Task<bool> SelectAsync(
        string? selected,
        string intended,
        Func<string, bool> current,
        Func<string, Task> write)
    {
        if (!current(selected!))
        {
            return false;
        }

        // Already selected, so no write is needed.
        if (selected == intended)
        {
            return true;
        }

        await write(intended);
        return current(intended);
    }

    /// <summary>
    /// Accepts only absolute https URLs without user info whose path starts with /subscription/;
    /// the result keeps origin and query, appends "/auto-hints" after trimming trailing slashes,
    /// and drops the fragment, so the path /subscription/x/ becomes /subscription/x/auto-hints.
    /// </summary>
    public static string? HintUrl(string feed)
    {
        if (!Uri.TryCreate(feed, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length != 0 || !uri.AbsolutePath.StartsWith("/subscription/", StringComparison.Ordinal))
        {
            return null;
        }
        return new UriBuilder(uri) { Path = uri.AbsolutePath.TrimEnd('/') + "/auto-hints", Fragment = "" }.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Fails closed: a wrong schema, bad time window or any structural error returns an empty map
    /// rather than partial results.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Parse(string json, DateTimeOffset now)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        try
        {
            using var document = JsonDocument.Parse(json ?? "");
            var root = document.RootElement;
            if (root.GetProperty("schema").GetInt32() != 1) return result;
            var generated = root.GetProperty("generated_at").GetDateTimeOffset();
            var expires = root.GetProperty("expires_at").GetDateTimeOffset();
            // The feed must already be generated, not yet expired, and valid for at most six
            // minutes; generated 12:00 and expiring 12:07 is rejected even when now is 12:01.
            if (generated > now || expires <= now || expires <= generated || expires - generated > TimeSpan.FromMinutes(6)) return result;
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in root.GetProperty("hints").EnumerateArray())
            {
                var key = item.GetProperty("profile_key").GetString();
                // Keys that are not exactly 64 lowercase hex characters are skipped and do not
                // count toward duplicate detection.
                if (key is not { Length: 64 } || key.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) continue;
                // Duplicate keys within one feed are ambiguous and dropped.
                if (!keys.Add(key)) { result.Remove(key); continue; }
                var observed = item.GetProperty("observed_at").GetDateTimeOffset();
                var pressure = item.GetProperty("pressure").GetString();
                var penalty = item.GetProperty("penalty_ms").GetInt32();
                // A hint counts only if observed no later than generation and within six minutes
                // of now, with one of two allowed pairs: normal with 0 or elevated with 50; a
                // rejected hint still occupies its key for duplicate detection.
                if (observed <= generated && now - observed <= TimeSpan.FromMinutes(6)
                    && ((pressure == "normal" && penalty == 0) || (pressure == "elevated" && penalty == 50)))
                {
                    result[key] = penalty;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
        {
            // One malformed hint voids the whole feed, including entries already accepted.
            result.Clear();
        }
        return result;
    }

    public sealed record Profile(string IndexId, string Group, string Key);

    public sealed record Feed(string Group, string Url);

    /// <summary>Current strict feeds may run together. <para>.</para>Only the first eight unambiguous feeds get a request in a start; later overflow is omitted.</summary>
    public static async Task<IReadOnlyDictionary<string, int>> FetchAsync(
        IReadOnlyList<Profile> profiles,
        IReadOnlyList<Feed> feeds,
        Func<bool> current,
        Func<string, CancellationToken, Task<string>> fetch,
        DateTimeOffset? now = null)
    {
        // One token source bounds all requests; once it fires, pending fetches end in
        // OperationCanceledException and the overall result is discarded.
        using var budget = new CancellationTokenSource(Budget);
        var result = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();
        if (!current())
        {
            return result;
        }
        // Groups named by more than one feed are skipped as ambiguous; at most eight of the
        // remaining feeds are fetched, concurrently.
        await Task.WhenAll(feeds.GroupBy(f => f.Group).Where(g => g.Count() == 1).Take(8).Select(async group =>
        {
            var feed = group.Single();
            var hint = HintUrl(feed.Url);
            // Empty strong keys never pin; one indexed profile key maps to at
            // most one public id. Duplicate coordinates already share one key.
            var candidates = profiles.Where(p => p.Group == feed.Group && p.Key is not null)
                .GroupBy(p => p.Key!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single().IndexId);
            // Nothing is fetched when the URL fails HintUrl or no profile in the group has a
            // unique key.
            if (hint is null || candidates.Count == 0) return;
            try
            {
                // WaitAsync enforces the budget even if fetch ignores the token.
                var parsed = Parse(await fetch(hint, budget.Token).WaitAsync(budget.Token), now ?? DateTimeOffset.UtcNow);
                // Penalties are discarded if the state stopped being current or the budget ran out
                // while the request was in flight.
                if (!current() || budget.IsCancellationRequested) return;
                foreach (var (key, penalty) in parsed)
                {
                    if (candidates.TryGetValue(key, out var id))
                    {
                        // A concurrent dictionary is used because feeds publish from parallel
                        // tasks.
                        result[id] = penalty;
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException) { }
        }));
        // Final re-check: a late loss of currency or an expired budget returns an empty map, so
        // results from a timed-out run are never used.
        return !current() || budget.IsCancellationRequested ? new Dictionary<string, int>() : result;
    }
}

/// <summary>Guards a full foreground Auto sweep against unbounded TestTimeout.</summary>
public sealed class GalvimexAutoProbeFreshness
{
    /// <summary>
    /// Age at which a completed sweep stops counting as fresh.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(30);
    private readonly TimeProvider _clock;
    /// <summary>
    /// _gate guards _completedAt and the caller's result clearing; _sweep allows one RefreshAsync
    /// at a time.
    /// </summary>
    private readonly object _gate;
    private readonly SemaphoreSlim _sweep;
    // Use the monotonic clock, not DateTime.UtcNow: a wall-clock step could
    // otherwise make an expired result look young or break elapsed checks.
    private long? _completedAt;

    public GalvimexAutoProbeFreshness(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _gate = new object();
        _sweep = new SemaphoreSlim(1, 1);
    }

    /// <summary>Return false only while a previous exact cycle proved Auto. <para>.</para>The union evidence contract also requires the selected account to have answered; direct selections keep historical latency display.</summary>
    public bool NeedsRefresh(bool auto, bool approvedHandoverTarget, bool selectedAnswered)
    {
        // Checked first, so an unanswered selection needs refresh even for direct selections.
        if (!selectedAnswered)
        {
            return true;
        }
        if (!auto || approvedHandoverTarget)
        {
            return false;
        }
        lock (_gate)
        {
            var completed = _completedAt;
            if (completed is null)
            {
                return true;
            }
            var age = _clock.GetElapsedTime(completed.Value);
            // A negative age is treated as stale too; completed 29 s ago is fresh, 30 s ago is
            // stale.
            return age < TimeSpan.Zero || age >= MaxAge;
        }
    }

    /// <summary>Serialize all probe runners in this process. <para>.</para>Callers must await the full background batch. <paramref name="clearResults"/> runs while holding the same gate under the sweep lock, so a queued cycle cannot erase a newer completion after the active one publishes; the completion time is observed only after the runner returns.</summary>
    public async Task RefreshAsync(Func<Task<bool>> probe, Action? clearResults = null)
    {
        await _sweep.WaitAsync();
        try
        {
            lock (_gate)
            {
                // Clearing under the gate before probing makes NeedsRefresh report stale for the
                // whole run and removes old results together with the timestamp.
                _completedAt = null;
                clearResults?.Invoke();
            }
            // Only a probe returning true records a completion; false or an exception leaves the
            // state stale.
            if (await probe())
            {
                lock (_gate)
                {
                    _completedAt = _clock.GetTimestamp();
                }
            }
        }
        finally
        {
            // Released in finally so a throwing probe cannot block later sweeps.
            _sweep.Release();
        }
    }
}
