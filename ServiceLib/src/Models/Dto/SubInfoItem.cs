namespace ServiceLib.Models.Dto;

/// <summary>
/// What Gardarex knows about one subscription beyond its row: the panel's headers from the last
/// update (<see cref="SubPanelInfo"/>), the outcome of the updates, and the user's own choices.
/// Times are Unix seconds.
/// </summary>
public sealed class SubInfoItem
{
    public string SubId { get; set; } = string.Empty;
    public string? PanelName { get; set; }
    public string? Announce { get; set; }
    public string? Notices { get; set; }
    public string? WebPageUrl { get; set; }
    public bool HasUserInfo { get; set; }
    public long Upload { get; set; }
    public long Download { get; set; }
    public long Total { get; set; }
    public long Expire { get; set; }

    /// <summary>Negative: the panel asked to hide the expiry note; positive: asked to show it; 0: said nothing.</summary>
    public int ExpiryNotice { get; set; }

    public string? ExpiryText { get; set; }
    public string? ExpiryButtonText { get; set; }
    public string? ExpiryButtonUrl { get; set; }
    public string? InfoText { get; set; }
    public string? InfoButtonText { get; set; }
    public string? InfoButtonUrl { get; set; }

    /// <summary>"attention", "info" or "ok".</summary>
    public string? InfoTone { get; set; }

    public bool Autoconnect { get; set; }
    public string? AutoconnectType { get; set; }
    public string? SortType { get; set; }
    public bool UpdateOnOpen { get; set; }
    public bool PingOnOpen { get; set; }
    public bool HideSettings { get; set; }
    public bool HideUrl { get; set; }

    /// <summary>The user's own choices, which win over the panel's unless the subscription is locked.</summary>
    public bool OwnAutoconnect { get; set; }
    public string? OwnSort { get; set; }

    /// <summary>Use the routing that came with the provider's configs (null: never chosen).</summary>
    public bool? ProviderRules { get; set; }

    public bool PartnerConnectionOff { get; set; }

    public EV2pnSubUpdateResult LastResult { get; set; }
    public string? LastResultDetail { get; set; }
    public long LastAttemptTime { get; set; }
    public long LastGoodTime { get; set; }
    public int FailedInRow { get; set; }
}
