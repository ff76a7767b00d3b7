/*
 * Holds the referral link, site link, invited count and reward terms as one immutable value.
 */
namespace ServiceLib.Services;

/// <summary>The referral block — a personal link, the invited count and the reward terms.</summary>
public sealed record GalvimexReferrals(
    string Link,
    string SiteLink,
    int Invited,
    decimal BonusRub,
    int BonusDays,
    string Reward,
    decimal Percent,
    int DaysPerPayment)
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so only the exact lowercase "days" yields
    /// true.
    /// </summary>
    public bool RewardIsDays => Reward == "days";
}
