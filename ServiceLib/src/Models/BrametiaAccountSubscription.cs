namespace ServiceLib.Models;

/// <summary>
/// The account's subscription as the account card shows it (BrametiaAccountFormatter): Status is
/// "active" while the plan runs; TariffName is empty when no plan is chosen.
/// </summary>
public class BrametiaAccountSubscription
{
    public string Status { get; set; } = "";
    public string? TariffName { get; set; }
}
