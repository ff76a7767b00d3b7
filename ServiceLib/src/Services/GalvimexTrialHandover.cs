using System.Text.Json.Serialization;

namespace ServiceLib.Services;

/// <summary>
/// A claimed trial the trial node's first consumer has not yet applied. Kept apart
/// from <see cref="GalvimexPendingHandover"/> for the same reason the pending record
/// drops its login session: both are consume-once secrets, and a trial login returns
/// the claim secret once too — holding either past the deadline would let a missing
/// profile be imported later over a server the customer has since changed by hand.
/// <para>
/// Valid only for the account the consuming client perceives as current
/// (<see cref="GalvimexPendingHandover.OriginalSubId"/>). <see cref="UpdatedAtUnix"/>
/// is the node's last metadata timestamp — recorded but not compared in v1, since
/// comparing it against the client clock misbehaves behind skew.
/// </para>
/// </summary>
public sealed record GalvimexTrialHandover(
    string ClaimSecret,
    string SubscriptionUrl,
    long UpdatedAtUnix,
    [property: JsonIgnore] GalvimexPendingHandover Recovery
);
