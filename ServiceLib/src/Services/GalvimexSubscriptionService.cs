/*
 * Two immutable positional records that compare by value hold invitation data and payment history
 * entries.
 */
namespace ServiceLib.Services;

/// <summary>
/// ExpiresAt is nullable, so callers must handle an invite that has no expiry time.
/// </summary>
public sealed record GalvimexInvite(bool NeedsPayment, int PriceRub, decimal BalanceRub, string JoinUrl, DateTimeOffset? ExpiresAt);
public sealed record GalvimexPaymentItem(DateTimeOffset? Date, decimal Amount, string Currency, string Provider, string Kind, int PlanDays, string Status)
{
    public int? Id { get; init; }
}
