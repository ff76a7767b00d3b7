/*
 * Stored as a sqlite-net table row keyed by Id, with the subscription's URL, filter and update
 * settings.
 */
using SQLite;

namespace ServiceLib.Models.Entities;

/// <summary>
/// A subscription: the URL its servers come from and how it is updated.
/// </summary>
[Serializable]
public partial class SubItem
{
    /// <summary>
    /// The sqlite-net PrimaryKey attribute makes Id the row key, so two subscriptions cannot share
    /// an Id.
    /// </summary>
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;

    public string? Remarks { get; set; }
    public string Url { get; set; } = string.Empty;
    public string? MoreUrl { get; set; }
    /// <summary>
    /// Enabled starts as true and Url as empty, not null.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string? UserAgent { get; set; }
    public int Sort { get; set; }
    public string? Filter { get; set; }
    public int AutoUpdateInterval { get; set; }
    public long UpdateTime { get; set; }
    public string? ConvertTarget { get; set; }
    public string? PrevProfile { get; set; }
    public string? NextProfile { get; set; }
    public int? PreSocksPort { get; set; }
    public string? Memo { get; set; }
    public string? RequestHeaders { get; set; }
}
