/*
 * Holds one server's optional metadata and how it is combined and located. Matches ties a note to
 * a server by its remark or its host. Over merges this note onto a fallback field by field, so the
 * most specific note should be the one whose Over is called.
 */
using System.Text.Json.Serialization;
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// A server's metadata. Every field is optional, so a note states only what it has to say and leaves the
/// rest to whatever it is layered over.
/// </summary>
public sealed record GardarexServerNote(
    string? Name,
    string? Host,
    string? Group,
    string? Country,
    string? City,
    IReadOnlyList<string> Purposes,
    int? Priority,
    bool? Hidden,
    string? Note,
    int? Load = null,
    bool? Healthy = null)
{
    public bool IsHidden => Hidden == true;

    public bool HasPurpose(string purpose) => Purposes.Contains(purpose);

    /// <summary>
    /// Whether this node note annotates a server.
    /// A remark lines up against the note's name; an address lines up against the host, ignoring case and a
    /// trailing dot.
    /// </summary>
    public bool Matches(string? remarks, string? address)
    {
        // The name compare is exact and case-sensitive, and a null on either side never matches.
        var byName = Name is not null && remarks is not null && Name == remarks;
        // Only the address is trimmed of spaces and trailing dots before a case-insensitive
        // compare, so Host "de1.net" matches address " DE1.net. ", while Host is used as stored.
        var byHost = Host is not null && address.IsNotEmpty() && string.Equals(Host, address.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase);

        return byName || byHost;
    }

    /// <summary>
    /// Layer this note over a fallback, field by field.
    /// This note's fields win; wherever this note carries nothing, the fallback's value stands.
    /// </summary>
    public GardarexServerNote Over(GardarexServerNote? pack)
    {
        if (pack is null)
        {
            return this;
        }

        // An empty Purposes list counts as absent, so it cannot clear a fallback's purposes, while
        // an explicit Hidden false still overrides a fallback's true.
        return new(
            Name ?? pack.Name,
            Host ?? pack.Host,
            Group ?? pack.Group,
            Country ?? pack.Country,
            City ?? pack.City,
            Purposes.Count > 0 ? Purposes : pack.Purposes,
            Priority ?? pack.Priority,
            Hidden ?? pack.Hidden,
            Note ?? pack.Note,
            Load ?? pack.Load,
            Healthy ?? pack.Healthy);
    }
}
