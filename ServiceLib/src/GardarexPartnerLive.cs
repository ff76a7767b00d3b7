/*
 * Keeps, for each partner id, the server notes last fetched from the partner's catalogue and when
 * a fetch was last tried, in one process-wide instance. Unless forced, RefreshAsync fetches at
 * most once per Every for each partner. It never runs two fetches for the same partner at once. It
 * raises Changed when fresh notes differ from the known ones. Describe and Hidden pass the partner
 * pack's own notes and these live ones to GardarexPartnerChoice, resolving the partner from a
 * subscription id when needed.
 */
using System.Collections.Concurrent;
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// What the catalogue says about a partner's servers, fetched once in a while.
/// </summary>
public sealed class GardarexPartnerLive
{
    /// <summary>
    /// The shortest gap between two unforced fetches for one partner.
    /// </summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Created on first use; Lazy's default mode builds it once even when several threads ask
    /// together.
    /// </summary>
    private static readonly Lazy<GardarexPartnerLive> _instance = new(() => new GardarexPartnerLive());
    public static GardarexPartnerLive Instance => _instance.Value;

    /// <summary>
    /// Keyed by partner id: the time of the last attempt and the notes it left, which stay the
    /// earlier notes when a fetch fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime At, IReadOnlyList<GardarexServerNote>? Notes)> _servers = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set of partner ids with a fetch in flight; the byte value carries nothing.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _busy = new(StringComparer.Ordinal);

    public event Action? Changed;

    /// <summary>The one fetch; overridable so a partner's server can be stood up in a test.</summary>
    public Func<GardarexPartner, string, CancellationToken, Task<IReadOnlyList<GardarexServerNote>?>> FetchServers { get; set; }
        = (partner, token, ct) => GardarexPartnerApi.GetServersAsync(partner, token, ct);

    /// <summary>
    /// What the catalogue last said about a partner's servers.
    /// </summary>
    public IReadOnlyList<GardarexServerNote>? Servers(string partnerId)
        => partnerId is not null && _servers.TryGetValue(partnerId, out var known) ? known.Notes : null;

    /// <summary>What the catalogue says about the node the client is about to add.</summary>
    public GardarexServerNote? Describe(GardarexPartner? partner, string? remarks, string? address)
    {
        if (partner is null)
        {
            return null;
        }
        return GardarexPartnerChoice.Describe(partner.Pack.ServerNotes, Servers(partner.Id), remarks, address);
    }

    /// <summary>By the subscription's id.</summary>
    public GardarexServerNote? Describe(string? subId, string? remarks, string? address)
    {
        var partner = GardarexLocks.Instance.PartnerOf(subId);
        return partner is null ? null : Describe(partner, remarks, address);
    }

    /// <summary>
    /// A node with no note is not hidden.
    /// </summary>
    public bool Hidden(string? subId, string? remarks, string? address)
        => Describe(subId, remarks, address)?.IsHidden ?? false;

    /// <summary>True only when a fetch brought notes that differ from the ones known before.</summary>
    public async Task<bool> RefreshAsync(GardarexPartner partner, string token, DateTime now, bool force = false, CancellationToken cancellationToken = default)
    {
        // Partners without an API URL, or whose listing does not allow "actions", are never
        // fetched.
        if (partner.Pack.ApiUrl is null || !partner.Listing.Allows("actions"))
        {
            return false;
        }
        // Unless forced, a partner tried less than Every ago is skipped: a try 20 minutes before
        // now gives 20 < 30 and returns false.
        if (!force && _servers.TryGetValue(partner.Id, out var known) && now - known.At < Every)
        {
            return false;
        }
        // A second call while a fetch for the same partner is running returns false at once
        // instead of waiting.
        if (!_busy.TryAdd(partner.Id, 0))
        {
            return false;
        }
        try
        {
            // Written before the fetch too, so a partner whose endpoint is down is tried once in
            // the window rather than once for every tile that holds it.
            var previous = Servers(partner.Id);
            _servers[partner.Id] = (now, previous);
            // A cancelled fetch escapes the catch below but leaves the new timestamp, so the next
            // attempt waits for the window or for force.
            var notes = await FetchServers(partner, token, cancellationToken);
            // A null answer keeps the earlier notes and counts as no change.
            if (notes is null)
            {
                return false;
            }
            _servers[partner.Id] = (now, notes);
            // The first notes ever fetched count as a change even when empty, since there is
            // nothing to compare them with.
            if (previous is not null && previous.SequenceEqual(notes, NoteComparer.Instance))
            {
                return false;
            }
            Changed?.Invoke();
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Logging.SaveLog(nameof(GardarexPartnerLive), e);
            return false;
        }
        finally
        {
            // Cleared after success, failure or cancellation alike, so a later call can fetch
            // again.
            _busy.TryRemove(partner.Id, out _);
        }
    }

    /// <summary>
    /// Dropping the entry lets the next RefreshAsync fetch at once, whatever the time.
    /// </summary>
    public void Forget(string partnerId) => _servers.TryRemove(partnerId, out _);

    /// <summary>
    /// Record equality compares Purposes with that collection's own Equals, which for arrays and
    /// lists is reference identity. Equals therefore blanks Purposes on both copies to compare the
    /// other members, then compares the Purposes items in order.
    /// </summary>
    private sealed class NoteComparer : IEqualityComparer<GardarexServerNote>
    {
        public static readonly NoteComparer Instance = new();

        public bool Equals(GardarexServerNote? x, GardarexServerNote? y)
            => ReferenceEquals(x, y) || (x is not null && y is not null
                && x with { Purposes = Array.Empty<string>() } == y with { Purposes = Array.Empty<string>() }
                && x.Purposes.SequenceEqual(y.Purposes));

        /// <summary>
        /// Uses only members that Equals also compares, so equal notes hash alike.
        /// </summary>
        public int GetHashCode(GardarexServerNote obj) => HashCode.Combine(obj.Name, obj.Host, obj.Load);
    }
}
