/*
 * Holds, in an immutable record set once through an object initializer and then only read, the
 * quota, expiry, links, notices and behaviour hints a subscription panel reports. Its defaults
 * decide what an unreported field looks like, so a reader must tell an absent value from a real
 * zero or false.
 */
namespace ServiceLib.Handler;

/// <summary>
/// As a record, two instances are equal when every property matches, and a with-expression yields a
/// changed copy instead of mutating this one. Omitting Title from an initializer does not compile.
/// Unset values stay zero, false or null, except InfoTone, which starts as "info". ExpiryNotice
/// alone is a nullable flag, so null can mark no stated policy apart from an explicit false. A zero
/// Total or Expire equals the default, so HasUserInfo should be checked before treating zero as a
/// real quota or expiry.
/// </summary>
public sealed record SubPanelInfo
{
    /// <summary>
    /// Required display title for the virtual subscription entry.
    /// </summary>
    public required string Title { get; init; }
    /// <summary>Whether the response exposes account quota usage/expiry.</summary>
    public bool HasUserInfo { get; init; }
    /// <summary>Used upload bytes from subscription-userinfo.</summary>
    public long Upload { get; init; }
    /// <summary>Used download bytes from subscription-userinfo.</summary>
    public long Download { get; init; }
    /// <summary>Total account quota bytes.</summary>
    public long Total { get; init; }
    /// <summary>Unix expiry timestamp from subscription-userinfo.</summary>
    public long Expire { get; init; }
    /// <summary>Optional panel refresh interval in hours.</summary>
    public int UpdateIntervalHours { get; init; }
    /// <summary>Provider support page.</summary>
    public string? SupportUrl { get; init; }
    /// <summary>Provider website page advertised by the panel when present.</summary>
    public string? WebPageUrl { get; init; }
    /// <summary>Optional provider announcement.</summary>
    public string? Announce { get; init; }
    /// <summary>Account-bound subscription token.</summary>
    public string? AccountToken { get; init; }
    /// <summary>Provider announcement URL.</summary>
    public string? AnnounceUrl { get; init; }
    /// <summary>Subscription panel notice text.</summary>
    public string? InfoText { get; init; }
    /// <summary>Notice style.</summary>
    public string? InfoTone { get; init; } = "info";
    /// <summary>Notice button text.</summary>
    public string? InfoButtonText { get; init; }
    /// <summary>Notice button URL.</summary>
    public string? InfoButtonUrl { get; init; }
    /// <summary>Provider-requested expiry notice policy.</summary>
    public bool? ExpiryNotice { get; init; }
    /// <summary>Subscription expiry notice text.</summary>
    public string? ExpiryText { get; init; }
    /// <summary>Expiry reminder link text.</summary>
    public string? ExpiryButtonText { get; init; }
    /// <summary>Expiry reminder link URL.</summary>
    public string? ExpiryButtonUrl { get; init; }
    /// <summary>Provider-requested open-time auto-select policy.</summary>
    public bool Autoconnect { get; init; }
    /// <summary>Provider-requested auto-select mode.</summary>
    public string? AutoconnectType { get; init; }
    /// <summary>Provider-requested server sort hint, e.g. delay/speed.</summary>
    public string? SortType { get; init; }
    /// <summary>Provider-requested open-time server speed test policy.</summary>
    public bool PingOnOpen { get; init; }
    /// <summary>Provider-requested speed backend hint.</summary>
    public string? PingType { get; init; }
    /// <summary>Provider domain/status endpoint.</summary>
    public string? CheckUrl { get; init; }
    /// <summary>Provider-requested open-time subscription update policy.</summary>
    public bool UpdateOnOpen { get; init; }
    /// <summary>Provider-published replacement page URL.</summary>
    public string? NewUrl { get; init; }
    /// <summary>Provider-published replacement domain/URL.</summary>
    public string? NewDomain { get; init; }
    /// <summary>Provider-requested hint to hide settings; not used as a security policy.</summary>
    public bool HideSettings { get; init; }
    /// <summary>Provider-requested hint to hide stored/real URLs in the UI; does not provide security.</summary>
    public bool HideUrl { get; init; }
}
