/*
 * Describes what reading another proxy client's config found and what importing added. Each
 * ForeignApp gathers subscriptions and raw links, counts unreadable entries and marks read-only
 * sources. ForeignImportResult sums up an import.
 */
namespace ServiceLib;

/// <summary>
/// One subscription entry found in a foreign client's config. Carries the display
/// name and the URL so the importer can create a ralraRia SubItem + subscription ref.
/// </summary>
public sealed record ForeignSub(string Name, string Url);

/// <summary>
/// Everything discovered in a foreign client's config tree: subscriptions plus the
/// raw share links already added manually. Same shape for Clash Verge Rev and Mihomo `.pre`.
/// </summary>
public sealed class ForeignApp
{
    public required string Name { get; init; }
    public required string Folder { get; init; }
    /// <summary>
    /// Getter-only, so callers fill these lists in place with Add instead of assigning new ones.
    /// </summary>
    public List<ForeignSub> Subscriptions { get; } = [];
    public List<string> Links { get; } = [];
    /// <summary>Entries that couldn't be parsed (unreadable file / malformed YAML). Surfaced so a
    /// mid-migration (half-written) config doesn't silently look like "nothing found".</summary>
    public int Skipped { get; set; }
    /// <summary>True for Mihomo `.pre` configs: ralraRia can't write to them, so importing is skipped.</summary>
    public bool Locked { get; init; }
    /// <summary>
    /// Skipped is ignored here, so an app whose entries all failed to parse reports false while
    /// Skipped is nonzero.
    /// </summary>
    public bool HasAny => Subscriptions.Count > 0 || Links.Count > 0;
}

public sealed record ForeignImportResult(List<string> NewSubIds, int ExistingSubs, int ServersAdded, int Skipped);
