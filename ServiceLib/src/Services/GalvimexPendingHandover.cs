/*
 * Holds a pairing's code, verifier and deadline, can rebuild a polling login session from them,
 * and carries the original sub and index ids plus optional trial data.
 */
using System.Text.Json.Serialization;

namespace ServiceLib.Services;

/// <summary>
/// An in-flight pairing kept across a client restart. The verifier and
/// <see cref="Code"/> are secrets, so <see cref="ToString"/> redacts them.
/// Expires by <see cref="Deadline"/>.
/// </summary>
public sealed record GalvimexPendingHandover(
    string Code,
    string BotUrl,
    DateTimeOffset Deadline,
    TimeSpan PollInterval,
    string Verifier,
    string OriginalSubId,
    string OriginalIndexId,
    string SubscriptionUrl = null,
    GalvimexTrialHandover Handover = null,
    bool TrialAttached = false,
    string TrialNote = null,
    string TrialIdentity = "")
{
    /// <summary>
    /// The pairing as a login session that polls with the stored verifier and is
    /// marked as a trial handover.
    /// </summary>
    [JsonIgnore]
    public GalvimexLoginSession Session => new(Code, BotUrl, Deadline, PollInterval)
    {
        PollVerifier = Verifier,
        TrialHandover = true
    };

    /// <summary>
    /// Replaces the record's generated ToString, which would print every member including Code and
    /// Verifier, with fixed text that is safe to log.
    /// </summary>
    public override string ToString() => "GalvimexPendingHandover { secrets redacted }";

    /// <summary>Remarks of the target subscription, when known (null matches any).</summary>
    public string? SubscriptionRemarks { get; init; }
}
