namespace ServiceLib.Services;

/// <summary>State of the Galvimex account card.</summary>
public sealed record GalvimexAccountStatus(
    GalvimexAccountState State,
    DateTimeOffset? Until,
    int? DaysLeft,
    long? TrafficUsed,
    long? TrafficTotal,
    string? Plan,
    int? DevicesUsed,
    int? DevicesAllowed,
    string? RenewUrl,
    IReadOnlyList<GalvimexDeviceRow> Devices)
{
    /// <summary>
    /// Days at or below which an active subscription counts as expiring soon.
    /// </summary>
    public const int WarnDays = 3;

    /// <summary>Remaining balance, if known.</summary>
    public decimal? Balance { get; init; }

    /// <summary>Top-up link.</summary>
    public string? TopupUrl { get; init; }

    /// <summary>Telegram contact.</summary>
    public string? Telegram { get; init; }
}

/// <summary>Outcome of one account API call.</summary>
public sealed record GalvimexAcctResult(
    GalvimexAcctKind Kind,
    string? Body = null,
    string? Detail = null);

/// <summary>A device row mapped for the page.</summary>
public sealed record GalvimexAcctDevice(
    int Id,
    string? Name,
    string? Platform,
    DateTimeOffset? LastSeen,
    bool IsThis,
    bool CanManage,
    bool PaidSlot,
    bool IsActive);
