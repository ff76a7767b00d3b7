/*
 * Small data shapes the home screen and the Galvimex services pass between them: time left on a
 * subscription, account/device/payment rows, support chat entries and state, update and
 * self-apply arguments, and the snapshot that ties a probe run to the profiles it measured.
 */
using System.Text.Json;

namespace ServiceLib.Services;

/// <summary>Time left until an end date, split into whole days and hours.</summary>
public readonly record struct GalvimexLeft(int Days, int Hours)
{
    public bool LessThanHour => Days == 0 && Hours == 0;
}

/// <summary>One device of the account card (value-keyed: used as its own key).</summary>
public sealed record GalvimexDeviceRow(string Name, string Meta, bool IsThis);

/// <summary>A device row of the account sheet, keyed by Id.</summary>
public sealed record GalvimexAcctDeviceRow(int Id, string Name, string Meta, bool IsThis, bool Manages, bool PaidSlot,
    bool Paused, bool MenuOpen, bool CanRemove, string ManageLabel);

/// <summary>A payment-history row of the account sheet.</summary>
public sealed record GalvimexAcctPayRow(string What, string Amount, string Caption, bool Problem);

/// <summary>One support chat message; Local marks an entry not yet confirmed by the server.</summary>
public sealed record GalvimexChatMessage
{
    public GalvimexChatMessage(string id, bool fromOperator, string text, long? at, bool local)
    {
        Id = id;
        FromOperator = fromOperator;
        Text = text;
        At = at;
        Local = local;
        From = fromOperator ? "operator" : "user";
    }

    public string Id { get; init; }
    public bool FromOperator { get; init; }
    public string Text { get; set; }
    public long? At { get; set; }
    public bool Local { get; init; }
    public string From { get; init; }
}

/// <summary>Per-subscription support watermarks, saved between runs.</summary>
public sealed class GalvimexSupportState
{
    public string SubId { get; set; } = string.Empty;
    public string? LastKnownId { get; set; }
    public string? LastOperatorIdSeenInFetch { get; set; }
    public string? LastSeenOperatorId { get; set; }
}

public sealed record GalvimexSendResult(GalvimexSendKind Kind, GalvimexChatMessage? Message, TimeSpan? RetryAfter);

public sealed record GalvimexSupportFetch(List<GalvimexChatMessage>? Messages, GalvimexSupportAvailability Availability);

public sealed record GalvimexSupportView(bool CanType, bool Offline, bool ChatVisible, bool BotVisible, bool Loading, bool Empty);

/// <summary>
/// Keeps one request id per (subscription, text), so a retried send of the same text reuses the id
/// and the server can drop the duplicate; a different text gets a new id.
/// </summary>
public sealed class GalvimexSupportRequestIdentity
{
    private readonly object _lock = new();
    public string? RequestId { get; private set; }
    public string? Fingerprint { get; private set; }

    public string For(string url, string text)
    {
        var fp = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(url + "\n" + text)));
        lock (_lock)
        {
            if (RequestId is null || Fingerprint != fp)
            {
                RequestId = Guid.NewGuid().ToString("N");
                Fingerprint = fp;
            }
            return RequestId;
        }
    }

    public void Restore(string? requestId, string? fingerprint)
    {
        lock (_lock)
        {
            (RequestId, Fingerprint) = requestId.IsNullOrEmpty() || fingerprint.IsNullOrEmpty() ? (null, null) : (requestId, fingerprint);
        }
    }

    public void Clear() => Restore(null, null);
}

public sealed class GalvimexLoginDevice
{
    public string Platform { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

/// <summary>An update offered by the signed manifest.</summary>
public sealed record GalvimexUpdateInfo(string Version, string Url, string Sha256, string NotesRu);

public sealed record GalvimexUpdateCheck(GalvimexUpdateStatus Status, GalvimexUpdateInfo? Info);

/// <summary>Arguments of the self-apply helper: the app folder and the pid to wait for.</summary>
public sealed record GalvimexApplyArgs(string AppDir, int OldPid);

/// <summary>
/// What a probe run measured: copies of the profiles, the subscriptions and the speed-test policy.
/// Results are applied only while the live data still equals it.
/// </summary>
public sealed class GalvimexProbeSnapshot
{
    private readonly Dictionary<string, string> _profiles;
    private readonly Dictionary<string, string> _subs;
    private readonly string _policy;

    public GalvimexProbeSnapshot(IEnumerable<ProfileItem> profiles, List<SubItem>? subs, string policy)
    {
        _profiles = profiles.GroupBy(p => p.IndexId).ToDictionary(g => g.Key, g => Print(g.First()));
        _subs = (subs ?? []).GroupBy(s => s.Id).ToDictionary(g => g.Key, g => Print(g.First()));
        _policy = policy ?? string.Empty;
    }

    private static string Print<T>(T o) => JsonSerializer.Serialize(o);

    public bool Matches(GalvimexProbeSnapshot other) =>
        other._policy == _policy && Same(_profiles, other._profiles) && Same(_subs, other._subs);

    private static bool Same(Dictionary<string, string> a, Dictionary<string, string> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v == kv.Value);

    public bool Contains(ProfileItem p) => _profiles.TryGetValue(p.IndexId, out var v) && v == Print(p);

    public bool MatchesFeed(string? subId, SubItem? sub) =>
        subId.IsNullOrEmpty() ? sub is null : sub is not null && _subs.TryGetValue(subId, out var v) && v == Print(sub);

    public bool MatchesPolicy(string policy) => _policy == policy;
}
